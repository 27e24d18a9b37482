/*
 * 替身（stand-in）：SQLCMD.EXE / sqlcmd。读取 -S -U -P -d -i -o 或标准输入，按 GO 行切分脚本，
 * 遇到 exit/quit 停止，每个批通过 SqlClient 发给给定的服务器，并像 sqlcmd 一样把行、影响行数
 * 和错误写到输出（-o 文件或标准输出）。
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace Stubs.SqlCmd
{
    class Program
    {
        static int Main(string[] args)
        {
            Dictionary<string, string> a = new Dictionary<string, string>();
            // Arguments are read strictly as option/value pairs with lowercased letters, so -s
            // means the server here, while real sqlcmd takes -S as the server and -s as the column
            // separator. A flag without a value, such as -E, shifts every later pair.
            for (int i = 0; i + 1 < args.Length; i += 2) a[args[i].ToLowerInvariant()] = args[i + 1];
            string v;
            string script = a.TryGetValue("-i", out v) ? File.ReadAllText(v) : Console.In.ReadToEnd();
            TextWriter output = a.TryGetValue("-o", out v) ? new StreamWriter(v, false, new UTF8Encoding(false)) : Console.Out;
            output.NewLine = "\r\n";

            SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder();
            cs.DataSource = a.TryGetValue("-s", out v) ? v : "127.0.0.1";
            if (a.TryGetValue("-u", out v)) cs.UserID = v;
            if (a.TryGetValue("-p", out v)) cs.Password = v;
            if (a.TryGetValue("-d", out v)) cs.InitialCatalog = v;
            cs.Pooling = false;

            int errors = 0;
            try
            {
                using (SqlConnection conn = new SqlConnection(cs.ConnectionString))
                {
                    conn.Open();
                    foreach (string batch in Batches(script))
                        errors += Run(conn, batch, output);
                }
            }
            catch (SqlException e)
            {
                Print(e, output);
                errors++;
            }
            output.Flush();
            if (output != Console.Out) output.Close();
            return errors > 0 ? 1 : 0;
        }

        /// <summary>按单独一行的 GO 切分；单独一行的 exit 或 quit 结束脚本</summary>
        static List<string> Batches(string script)
        {
            List<string> list = new List<string>();
            StringBuilder sb = new StringBuilder();
            foreach (string raw in script.Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Equals("exit", StringComparison.OrdinalIgnoreCase) || line.Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
                if (line.Equals("go", StringComparison.OrdinalIgnoreCase))
                {
                    if (sb.ToString().Trim().Length > 0) list.Add(sb.ToString());
                    sb.Clear();
                }
                else sb.Append(raw).Append('\n');
            }
            if (sb.ToString().Trim().Length > 0) list.Add(sb.ToString());
            return list;
        }

        static int Run(SqlConnection conn, string batch, TextWriter output)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(batch, conn))
                {
                    cmd.CommandTimeout = 0;
                    cmd.StatementCompleted += (s, e) => output.WriteLine(output.NewLine + "(" + e.RecordCount + " rows affected)");
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (r.FieldCount == 0) continue;
                            string[] names = new string[r.FieldCount];
                            for (int i = 0; i < names.Length; i++) names[i] = r.GetName(i);
                            output.WriteLine(string.Join(" ", names));
                            // Columns are joined by one space and not padded to a column width,
                            // unlike the fixed-width layout real sqlcmd prints.
                            output.WriteLine(string.Join(" ", Array.ConvertAll(names, n => new string('-', Math.Max(n.Length, 1)))));
                            while (r.Read())
                            {
                                string[] values = new string[r.FieldCount];
                                for (int i = 0; i < values.Length; i++) values[i] = r.IsDBNull(i) ? "NULL" : Convert.ToString(r.GetValue(i));
                                output.WriteLine(string.Join(" ", values));
                            }
                        } while (r.NextResult());
                    }
                }
                return 0;
            }
            catch (SqlException e)
            {
                Print(e, output);
                return 1;
            }
        }

        static void Print(SqlException e, TextWriter output)
        {
            foreach (SqlError err in e.Errors)
                output.WriteLine("Msg " + err.Number + ", Level " + err.Class + ", State " + err.State + ", Server " + err.Server + ", Line " + err.LineNumber + output.NewLine + err.Message);
        }
    }
}
