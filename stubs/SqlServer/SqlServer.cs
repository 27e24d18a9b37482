/*
 * 替身（stand-in）：SQL Server。这里拿不到 SQL Server，本程序在 127.0.0.1 上监听 TDS 7.4，
 * 把 SQL 交给 SQLite（Mono.Data.Sqlite），每个数据库名一个文件，放在启动时给定的目录中。
 * 只做 001 的 Database/Database2 与 SQLCMD 替身所发送的内容：prelogin（不加密）、login、
 * SQL 批（USE 切换数据库）、CREATE PROCEDURE 与对存储过程的 RPC（含 DeriveParameters 的参数请求）。
 * 存储过程体在 SQLite 上执行，参数按名绑定；体内支持 “SET @p = 表达式” 与 “RETURN 表达式”。
 * 用法：mono SqlServer.exe <端口> <数据目录>
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace Stubs.SqlServer
{
    class Program
    {
        internal static string Folder;

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            Folder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(Folder);
            // Listens on loopback only, so other machines cannot reach it, unlike a SQL Server
            // configured for TCP.
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", databases in " + Folder);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread t = new Thread(() => new Session(client).Run());
                t.IsBackground = true;
                t.Start();
            }
        }
    }

    /// <summary>存储过程参数（来自 CREATE PROCEDURE 的声明）</summary>
    class ProcParam
    {
        public string Name, Type;
        public int Size;
        public bool Output;
    }

    /// <summary>RPC 传来的参数：名称、状态、原样的 TYPE_INFO 和值</summary>
    class RpcParam
    {
        public string Name;
        public byte Status;
        public byte[] TypeInfo;
        public object Value;
    }

    class SqlError : Exception
    {
        public int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    class Session
    {
        const byte SELECT = 0xC1, INSERT = 0xC3;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        TcpClient client;
        NetworkStream stream;
        int packetSize = 4096;
        string loginDatabase = "master", database;
        SqliteConnection db;
        MemoryStream output = new MemoryStream();

        public Session(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type, status;
                    byte[] message = ReadMessage(out type, out status);
                    if (message == null) break;
                    // On the reset-connection status bit the stub only switches back to the login
                    // database. SQL Server also resets the rest of the session state, such as SET
                    // options and temporary tables.
                    if ((status & 0x08) != 0 && database != loginDatabase) OpenDatabase(loginDatabase);
                    output.SetLength(0);
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(message); break;
                        case 0x01: Batch(message); break;
                        case 0x03: Rpc(message); break;
                        case 0x06: Done(0xFD, 0x20, 0, 0); break;
                        default: Done(0xFD, 0x02, 0, 0); break;
                    }
                    Send(0x04);
                }
            }
            catch (IOException) { }
            catch (Exception e) { Console.Error.WriteLine(e); }
            finally
            {
                if (db != null) db.Close();
                client.Close();
            }
        }

        // ---- 包的读写 ----

        byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream ms = new MemoryStream();
            type = 0; status = 0;
            byte[] header = new byte[8];
            do
            {
                if (!ReadFully(header, 8)) return null;
                type = header[0];
                status |= header[1];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadFully(body, body.Length)) return null;
                ms.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return ms.ToArray();
        }

        bool ReadFully(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        void Send(byte type)
        {
            byte[] data = output.ToArray();
            int max = packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(max, data.Length - offset);
                bool last = offset + n >= data.Length;
                byte[] packet = new byte[n + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                // Header bytes 4 and 5, the SPID, stay 0 in every packet, where SQL Server sends
                // the session id.
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
        }

        void B(int b) { output.WriteByte((byte)b); }
        void U16(int v) { B(v); B(v >> 8); }
        void U32(long v) { U16((int)(v & 0xFFFF)); U16((int)((v >> 16) & 0xFFFF)); }
        void U64(long v) { U32(v & 0xFFFFFFFFL); U32((v >> 32) & 0xFFFFFFFFL); }
        void Bytes(byte[] b) { output.Write(b, 0, b.Length); }
        void BVarChar(string s) { B(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        void USVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        void Done(byte token, int status, byte curCmd, long count)
        {
            B(token); U16(status); U16(curCmd); U64(count);
        }

        void Error(int number, string message, byte severity)
        {
            byte[] msg = Encoding.Unicode.GetBytes(message);
            byte[] server = Encoding.Unicode.GetBytes("stand-in");
            B(0xAA);
            U16(4 + 1 + 1 + 2 + msg.Length + 1 + server.Length + 1 + 4);
            U32(number); B(1); B(severity);
            U16(message.Length); Bytes(msg);
            B(8); Bytes(server);
            B(0);
            U32(1);
        }

        void EnvChange(byte type, string newValue, string oldValue)
        {
            byte[] n = Encoding.Unicode.GetBytes(newValue), o = Encoding.Unicode.GetBytes(oldValue);
            B(0xE3); U16(1 + 1 + n.Length + 1 + o.Length);
            B(type); B(newValue.Length); Bytes(n); B(oldValue.Length); Bytes(o);
        }

        // ---- 登录 ----

        void PreLogin()
        {
            // VERSION(6) ENCRYPTION(1: 不支持) INSTOPT(1) MARS(1)
            byte[] options = { 0x00, 0x01, 0x03, 0x04 };
            // The encryption option is answered as not supported, so a client that requires
            // encryption cannot connect, unlike SQL Server, which can encrypt the channel.
            byte[][] values = { new byte[] { 11, 0, 0x0B, 0xB8, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                B(options[i]); B(offset >> 8); B(offset); B(0); B(values[i].Length);
                offset += values[i].Length;
            }
            B(0xFF);
            foreach (byte[] v in values) Bytes(v);
        }

        /// <summary>
        /// Only the packet size and database name are read from the login. User name and password
        /// are ignored, so any credentials are accepted, unlike SQL Server, which checks them.
        /// </summary>
        void Login(byte[] m)
        {
            packetSize = BitConverter.ToInt32(m, 8);
            int ibDatabase = BitConverter.ToUInt16(m, 68), cchDatabase = BitConverter.ToUInt16(m, 70);
            string requested = Encoding.Unicode.GetString(m, ibDatabase, cchDatabase * 2);
            loginDatabase = requested.Length > 0 ? requested : "master";
            OpenDatabase(loginDatabase);
            EnvChange(1, loginDatabase, "master");
            B(0xE3); U16(1 + 1 + 5 + 1); B(7); B(5); Bytes(Collation); B(0);
            EnvChange(4, packetSize.ToString(), packetSize.ToString());
            byte[] prog = Encoding.Unicode.GetBytes("SQLite stand-in");
            B(0xAD); U16(1 + 4 + 1 + prog.Length + 4);
            B(1); B(0x74); B(0); B(0); B(4);
            B(prog.Length / 2); Bytes(prog);
            B(11); B(0); B(0x0B); B(0xB8);
            Done(0xFD, 0, 0, 0);
        }

        void OpenDatabase(string name)
        {
            if (db != null) db.Close();
            database = name;
            // Any name, whether from login or USE, opens or creates its own SQLite file, so an
            // unknown database is created rather than rejected as on SQL Server.
            string file = Path.Combine(Program.Folder, name.ToLowerInvariant() + ".db");
            db = new SqliteConnection("Data Source=" + file + ";Version=3;Default Timeout=30");
            db.Open();
            Exec("CREATE TABLE IF NOT EXISTS __procedures(name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT)", null);
        }

        // ---- SQL 批 ----

        void Batch(byte[] m)
        {
            int headers = BitConverter.ToInt32(m, 0);
            string sql = Encoding.Unicode.GetString(m, headers, m.Length - headers);
            Match proc = Regex.Match(sql, @"^\s*CREATE\s+PROC(EDURE)?\s+(?<name>[\w\.\[\]]+)\s*(?<params>.*?)\s+AS\s+(?<body>.*)$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            try
            {
                if (proc.Success)
                {
                    string parameters = string.Join("\n", ParseDeclaration(proc.Groups["params"].Value).ConvertAll(p => p.Name + "|" + p.Type + "|" + p.Size + "|" + p.Output));
                    // INSERT OR REPLACE silently overwrites an existing procedure of the same
                    // name, while SQL Server rejects CREATE PROCEDURE for a name already in use.
                    Exec("INSERT OR REPLACE INTO __procedures(name, params, body) VALUES (@n, @p, @b)",
                        new Dictionary<string, object> { { "@n", BareName(proc.Groups["name"].Value) }, { "@p", parameters }, { "@b", proc.Groups["body"].Value } });
                    Done(0xFD, 0, 0, 0);
                    return;
                }
                List<string> statements = Split(sql);
                for (int i = 0; i < statements.Count; i++)
                {
                    int more = i < statements.Count - 1 ? 1 : 0;
                    Match use = Regex.Match(statements[i], @"^\s*USE\s+(?<db>\S+)\s*$", RegexOptions.IgnoreCase);
                    if (use.Success)
                    {
                        string old = database;
                        OpenDatabase(BareName(use.Groups["db"].Value));
                        EnvChange(1, database, old);
                        Done(0xFD, more, 0, 0);
                    }
                    else Statement(statements[i], null, 0xFD, more);
                }
                if (statements.Count == 0) Done(0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                // Any failure ends the rest of the batch. Unless it is a SqlError, it is reported
                // as number 50000 with the SQLite message, whereas SQL Server uses its own error
                // numbers and continues after many statement-level errors.
                Error(e is SqlError ? ((SqlError)e).Number : 50000, e.Message, 16);
                Done(0xFD, 0x02, 0, 0);
            }
        }

        /// <summary>执行一条语句，写出它的结果集或影响行数</summary>
        void Statement(string sql, Dictionary<string, object> parameters, byte doneToken, int more)
        {
            // SET options are acknowledged with DONE but change nothing in the session.
            if (Regex.IsMatch(sql, @"^\s*SET\s+\w+(\s*,\s*\w+)*\s+(ON|OFF)\s*$", RegexOptions.IgnoreCase))
            {
                Done(doneToken, more, 0, 0);
                return;
            }
            using (SqliteCommand cmd = Command(sql, parameters))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                if (r.FieldCount > 0)
                {
                    List<object[]> rows = new List<object[]>();
                    while (r.Read())
                    {
                        object[] row = new object[r.FieldCount];
                        for (int i = 0; i < row.Length; i++) row[i] = Value(r, i);
                        rows.Add(row);
                    }
                    WriteResult(r, rows);
                    Done(doneToken, more | 0x10, SELECT, rows.Count);
                }
                else if (Regex.IsMatch(sql, @"^\s*(INSERT|UPDATE|DELETE|REPLACE)\b", RegexOptions.IgnoreCase))
                    Done(doneToken, more | 0x10, INSERT, r.RecordsAffected);
                else
                    Done(doneToken, more, 0, 0);
            }
        }

        static object Value(SqliteDataReader r, int i)
        {
            try { return r.GetValue(i); }
            catch (FormatException) { return r.GetString(i); }
        }

        SqliteCommand Command(string sql, Dictionary<string, object> parameters)
        {
            SqliteCommand cmd = db.CreateCommand();
            cmd.CommandText = sql;
            if (parameters != null)
                foreach (KeyValuePair<string, object> p in parameters)
                    if (Regex.IsMatch(sql, Regex.Escape(p.Key) + @"\b", RegexOptions.IgnoreCase))
                        cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            return cmd;
        }

        int Exec(string sql, Dictionary<string, object> parameters)
        {
            using (SqliteCommand cmd = Command(sql, parameters)) return cmd.ExecuteNonQuery();
        }

        object Scalar(string sql, Dictionary<string, object> parameters)
        {
            using (SqliteCommand cmd = Command(sql, parameters)) return cmd.ExecuteScalar();
        }

        // ---- 结果集 ----

        enum Kind { Int4, Int8, Float, Bit, DateTime, Text, Binary }

        void WriteResult(SqliteDataReader r, List<object[]> rows)
        {
            string[] names = new string[r.FieldCount];
            Kind[] kinds = new Kind[r.FieldCount];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = r.GetName(i);
                string decl = (r.GetDataTypeName(i) ?? "").ToUpperInvariant();
                List<object> values = rows.ConvertAll(row => row[i]).FindAll(v => v != null && !(v is DBNull));
                kinds[i] = KindOf(decl, values);
                if (kinds[i] == Kind.DateTime)
                    foreach (object[] row in rows)
                        if (row[i] is string) row[i] = System.DateTime.Parse((string)row[i], CultureInfo.InvariantCulture);
            }
            WriteMetaData(names, kinds);
            foreach (object[] row in rows)
            {
                B(0xD1);
                for (int i = 0; i < row.Length; i++) WriteValue(kinds[i], row[i]);
            }
        }

        static Kind KindOf(string decl, List<object> values)
        {
            if (values.Count == 0)
            {
                if (decl.Contains("DATE") || decl.Contains("TIME")) return Kind.DateTime;
                if (decl.Contains("BIGINT")) return Kind.Int8;
                if (decl.Contains("INT")) return Kind.Int4;
                if (decl.Contains("REAL") || decl.Contains("FLOA") || decl.Contains("DOUB")) return Kind.Float;
                return Kind.Text;
            }
            DateTime parsed;
            if (values.TrueForAll(v => v is DateTime)
                || (decl.Contains("DATE") || decl.Contains("TIME")) && values.TrueForAll(v => v is string && System.DateTime.TryParse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)))
                return Kind.DateTime;
            if (values.TrueForAll(v => v is bool)) return Kind.Bit;
            if (values.TrueForAll(v => v is long || v is int || v is short || v is byte))
                return !decl.Contains("BIGINT") && values.TrueForAll(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? Kind.Int4 : Kind.Int8;
            if (values.TrueForAll(v => v is long || v is int || v is double || v is float || v is decimal)) return Kind.Float;
            if (values.TrueForAll(v => v is byte[])) return Kind.Binary;
            return Kind.Text;
        }

        void WriteMetaData(string[] names, Kind[] kinds)
        {
            // Every column is sent as nullable, with a type inferred from the SQLite values (int,
            // bigint, float, bit, datetime, varbinary(max) or nvarchar(max)) rather than the
            // declared SQL Server type.
            B(0x81); U16(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                U32(0); U16(0x0001);
                switch (kinds[i])
                {
                    case Kind.Int4: B(0x26); B(4); break;
                    case Kind.Int8: B(0x26); B(8); break;
                    case Kind.Float: B(0x6D); B(8); break;
                    case Kind.Bit: B(0x68); B(1); break;
                    case Kind.DateTime: B(0x6F); B(8); break;
                    case Kind.Binary: B(0xA5); U16(0xFFFF); break;
                    default: B(0xE7); U16(0xFFFF); Bytes(Collation); break;
                }
                BVarChar(names[i]);
            }
        }

        void WriteValue(Kind kind, object v)
        {
            bool isNull = v == null || v is DBNull;
            switch (kind)
            {
                case Kind.Int4: if (isNull) B(0); else { B(4); U32(Convert.ToInt32(v)); } break;
                case Kind.Int8: if (isNull) B(0); else { B(8); U64(Convert.ToInt64(v)); } break;
                case Kind.Float: if (isNull) B(0); else { B(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture))); } break;
                case Kind.Bit: if (isNull) B(0); else { B(1); B(Convert.ToBoolean(v) ? 1 : 0); } break;
                case Kind.DateTime:
                    if (isNull) B(0);
                    else
                    {
                        DateTime d = (DateTime)v;
                        B(8); U32((d.Date - new DateTime(1900, 1, 1)).Days); U32((long)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                    }
                    break;
                case Kind.Binary: Plp(isNull ? null : (byte[])v); break;
                default: Plp(isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture))); break;
            }
        }

        void Plp(byte[] data)
        {
            if (data == null) { U64(-1); return; }
            U64(data.Length);
            if (data.Length > 0) { U32(data.Length); Bytes(data); }
            U32(0);
        }

        // ---- 存储过程 ----

        static string BareName(string name)
        {
            // Schema and server prefixes are dropped, so dbo.p and another schema's p name the
            // same procedure, unlike SQL Server, which keeps them apart.
            string[] parts = name.Split('.');
            return parts[parts.Length - 1].Trim('[', ']', '"');
        }

        static List<ProcParam> ParseDeclaration(string text)
        {
            List<ProcParam> list = new List<ProcParam>();
            text = text.Trim();
            if (text.StartsWith("(") && text.EndsWith(")")) text = text.Substring(1, text.Length - 2);
            int depth = 0, start = 0;
            List<string> parts = new List<string>();
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || text[i] == ',' && depth == 0) { parts.Add(text.Substring(start, i - start)); start = i + 1; }
                else if (text[i] == '(') depth++;
                else if (text[i] == ')') depth--;
            }
            foreach (string part in parts)
            {
                Match m = Regex.Match(part, @"^\s*(?<name>@\w+)\s+(AS\s+)?(?<type>\w+)\s*(\((?<size>\w+)(\s*,\s*\d+)?\))?(\s*=\s*\S+)?(?<out>\s+OUT(PUT)?)?\s*$", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                int size = 0;
                string s = m.Groups["size"].Value;
                if (s.Length > 0 && !int.TryParse(s, out size)) size = -1;
                list.Add(new ProcParam { Name = m.Groups["name"].Value, Type = m.Groups["type"].Value.ToLowerInvariant(), Size = size, Output = m.Groups["out"].Success });
            }
            return list;
        }

        List<ProcParam> LoadProc(string name, out string body)
        {
            body = null;
            using (SqliteCommand cmd = Command("SELECT params, body FROM __procedures WHERE name = @n", new Dictionary<string, object> { { "@n", name } }))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                if (!r.Read()) return null;
                body = r.GetString(1);
                List<ProcParam> list = new List<ProcParam>();
                foreach (string line in r.GetString(0).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] f = line.Split('|');
                    list.Add(new ProcParam { Name = f[0], Type = f[1], Size = int.Parse(f[2]), Output = bool.Parse(f[3]) });
                }
                return list;
            }
        }

        static readonly Dictionary<string, short> ManagedTypes = new Dictionary<string, short>
        {
            { "bigint", 0 }, { "binary", 1 }, { "bit", 2 }, { "char", 3 }, { "datetime", 4 }, { "decimal", 5 }, { "numeric", 5 },
            { "float", 6 }, { "image", 7 }, { "int", 8 }, { "money", 9 }, { "nchar", 10 }, { "ntext", 11 }, { "nvarchar", 12 },
            { "real", 13 }, { "uniqueidentifier", 14 }, { "smalldatetime", 15 }, { "smallint", 16 }, { "smallmoney", 17 },
            { "text", 18 }, { "timestamp", 19 }, { "tinyint", 20 }, { "varbinary", 21 }, { "varchar", 22 }, { "xml", 25 }, { "date", 31 }
        };

        void Rpc(byte[] m)
        {
            int pos = BitConverter.ToInt32(m, 0);
            int nameLength = BitConverter.ToUInt16(m, pos); pos += 2;
            string procName = nameLength == 0xFFFF ? "#" + BitConverter.ToUInt16(m, pos) : Encoding.Unicode.GetString(m, pos, nameLength * 2);
            pos += nameLength == 0xFFFF ? 2 : nameLength * 2;
            pos += 2;
            List<RpcParam> args = new List<RpcParam>();
            while (pos < m.Length && m[pos] != 0x80 && m[pos] != 0xFF) args.Add(ReadParam(m, ref pos));

            int returnStatus = 0;
            try
            {
                string name = BareName(procName);
                if (name.StartsWith("sp_procedure_params", StringComparison.OrdinalIgnoreCase))
                    ParamsRowset(args.Count > 0 ? BareName(Convert.ToString(args[0].Value)) : "");
                else
                    returnStatus = RunProc(name, args);
                B(0x79); U32(returnStatus);
                for (int i = 0; i < args.Count; i++)
                    if ((args[i].Status & 0x01) != 0) ReturnValue(i, args[i]);
                Done(0xFE, 0, 0, 0);
            }
            catch (Exception e)
            {
                Error(e is SqlError ? ((SqlError)e).Number : 50000, e.Message, 16);
                Done(0xFE, 0x02, 0, 0);
            }
        }

        /// <summary>回答 SqlCommandBuilder.DeriveParameters 的参数请求：@RETURN_VALUE 在前</summary>
        void ParamsRowset(string procName)
        {
            string body;
            List<ProcParam> list = LoadProc(procName, out body);
            string[] names = { "PARAMETER_NAME", "PARAMETER_TYPE", "MANAGED_DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH", "NUMERIC_PRECISION", "NUMERIC_SCALE" };
            B(0x81); U16(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                U32(0); U16(0x0001);
                if (i == 0) { B(0xE7); U16(256); Bytes(Collation); }
                else if (i == 3) { B(0x26); B(4); }
                else { B(0x26); B(2); }
                BVarChar(names[i]);
            }
            if (list != null)
            {
                list.Insert(0, new ProcParam { Name = "@RETURN_VALUE", Type = "int" });
                for (int i = 0; i < list.Count; i++)
                {
                    ProcParam p = list[i];
                    short type;
                    // Type names missing from ManagedTypes are reported as 12, the nvarchar entry.
                    if (!ManagedTypes.TryGetValue(p.Type, out type)) type = 12;
                    byte[] n = Encoding.Unicode.GetBytes(p.Name);
                    B(0xD1);
                    U16(n.Length); Bytes(n);
                    B(2); U16(i == 0 ? 4 : p.Output ? 2 : 1);
                    B(2); U16(type);
                    if (type == 12 || type == 22 || type == 10 || type == 3 || type == 21 || type == 1) { B(4); U32(p.Size < 0 ? 0 : p.Size); } else B(0);
                    // Decimal and numeric parameters are always reported with precision 18 and
                    // scale 0, whatever the declaration says.
                    if (type == 5) { B(2); U16(18); B(2); U16(0); } else { B(0); B(0); }
                }
            }
            Done(0xFF, 0x11, SELECT, list == null ? 0 : list.Count);
        }

        int RunProc(string name, List<RpcParam> args)
        {
            string body;
            List<ProcParam> declared = LoadProc(name, out body);
            if (declared == null) throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (ProcParam p in declared) values[p.Name] = null;
            string[] keys = new string[args.Count];
            for (int i = 0; i < args.Count; i++)
            {
                keys[i] = args[i].Name.Length > 0 ? args[i].Name : i < declared.Count ? declared[i].Name : "@" + i;
                values[keys[i]] = args[i].Value;
            }
            // Control flow such as IF, WHILE or DECLARE is not interpreted and goes to SQLite as
            // it stands, where SQL Server would run it.
            Match block = Regex.Match(body, @"^\s*BEGIN\b(?<inner>.*)\bEND\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (block.Success) body = block.Groups["inner"].Value;
            int status = 0;
            foreach (string statement in Split(body))
            {
                Match set = Regex.Match(statement, @"^\s*SET\s+(?<p>@\w+)\s*=\s*(?<e>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Match ret = Regex.Match(statement, @"^\s*RETURN\b(?<e>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (set.Success) values[set.Groups["p"].Value] = Scalar("SELECT " + set.Groups["e"].Value, values);
                else if (ret.Success)
                {
                    if (ret.Groups["e"].Value.Trim().Length > 0) status = Convert.ToInt32(Scalar("SELECT " + ret.Groups["e"].Value, values));
                    break;
                }
                else Statement(statement, values, 0xFF, 1);
            }
            for (int i = 0; i < args.Count; i++)
            {
                object v;
                if (values.TryGetValue(keys[i], out v)) args[i].Value = v;
            }
            return status;
        }

        // ---- RPC 参数的读与回写 ----

        static readonly Dictionary<byte, int> FixedSizes = new Dictionary<byte, int>
        {
            { 0x30, 1 }, { 0x32, 1 }, { 0x34, 2 }, { 0x38, 4 }, { 0x7F, 8 }, { 0x3B, 4 }, { 0x3E, 8 }, { 0x3D, 8 }, { 0x3A, 4 }, { 0x3C, 8 }, { 0x7A, 4 }
        };

        static bool IsText(byte t) { return t == 0xE7 || t == 0xEF || t == 0xA7 || t == 0xAF; }
        static bool IsShortLen(byte t) { return IsText(t) || t == 0xA5 || t == 0xAD; }

        static RpcParam ReadParam(byte[] m, ref int pos)
        {
            RpcParam p = new RpcParam();
            int len = m[pos++];
            p.Name = Encoding.Unicode.GetString(m, pos, len * 2); pos += len * 2;
            p.Status = m[pos++];
            int start = pos;
            byte t = m[pos++];
            ushort maxLen = 0;
            if (FixedSizes.ContainsKey(t)) { }
            else if (IsShortLen(t)) { maxLen = BitConverter.ToUInt16(m, pos); pos += 2; if (IsText(t)) pos += 5; }
            else if (t == 0x6A || t == 0x6C) pos += 3;
            else if (t == 0x28) { }
            else pos += 1;
            p.TypeInfo = new byte[pos - start];
            Buffer.BlockCopy(m, start, p.TypeInfo, 0, p.TypeInfo.Length);

            byte[] data;
            if (FixedSizes.ContainsKey(t)) { data = new byte[FixedSizes[t]]; Buffer.BlockCopy(m, pos, data, 0, data.Length); pos += data.Length; }
            else if (IsShortLen(t) && maxLen == 0xFFFF)
            {
                ulong total = BitConverter.ToUInt64(m, pos); pos += 8;
                MemoryStream ms = new MemoryStream();
                if (total != ulong.MaxValue)
                    for (int chunk = BitConverter.ToInt32(m, pos); ; chunk = BitConverter.ToInt32(m, pos))
                    {
                        pos += 4;
                        if (chunk == 0) break;
                        ms.Write(m, pos, chunk); pos += chunk;
                    }
                data = total == ulong.MaxValue ? null : ms.ToArray();
            }
            else if (IsShortLen(t))
            {
                int n = BitConverter.ToUInt16(m, pos); pos += 2;
                data = null;
                if (n != 0xFFFF) { data = new byte[n]; Buffer.BlockCopy(m, pos, data, 0, n); pos += n; }
            }
            else
            {
                int n = m[pos++];
                data = null;
                if (n > 0) { data = new byte[n]; Buffer.BlockCopy(m, pos, data, 0, n); pos += n; }
            }
            p.Value = data == null ? null : Decode(t, p.TypeInfo, data);
            return p;
        }

        static object Decode(byte t, byte[] typeInfo, byte[] d)
        {
            switch (t)
            {
                case 0xE7: case 0xEF: return Encoding.Unicode.GetString(d);
                case 0xA7: case 0xAF: return Encoding.UTF8.GetString(d);
                case 0xA5: case 0xAD: return d;
                case 0x6D: case 0x3B: case 0x3E: return d.Length == 4 ? (double)BitConverter.ToSingle(d, 0) : BitConverter.ToDouble(d, 0);
                case 0x68: case 0x32: return d[0] != 0 ? 1L : 0L;
                case 0x6F: case 0x3D: case 0x3A:
                    if (d.Length == 4) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(d, 0)).AddMinutes(BitConverter.ToUInt16(d, 2));
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, 4) / 0.3));
                case 0x6E: case 0x3C: case 0x7A:
                    long money = d.Length == 4 ? BitConverter.ToInt32(d, 0) : ((long)BitConverter.ToInt32(d, 0) << 32) | BitConverter.ToUInt32(d, 4);
                    return money / 10000.0;
                case 0x6A: case 0x6C:
                    decimal v = 0;
                    for (int i = d.Length - 1; i >= 1; i--) v = v * 256 + d[i];
                    for (int i = 0; i < typeInfo[3]; i++) v /= 10;
                    return (double)(d[0] == 1 ? v : -v);
                case 0x24: return new Guid(d).ToString();
                case 0x28: return new DateTime(1, 1, 1).AddDays(d[0] | d[1] << 8 | d[2] << 16);
                default:
                    long n = 0;
                    for (int i = d.Length - 1; i >= 0; i--) n = (n << 8) | d[i];
                    if (d.Length < 8) { int shift = 64 - 8 * d.Length; n = (n << shift) >> shift; }
                    return t == 0x30 || (t == 0x26 && d.Length == 1) ? n & 0xFF : n;
            }
        }

        /// <summary>按调用方给出的 TYPE_INFO 回写输出参数</summary>
        void ReturnValue(int ordinal, RpcParam p)
        {
            B(0xAC); U16(ordinal); BVarChar(p.Name); B(0x01); U32(0); U16(0);
            Bytes(p.TypeInfo);
            byte t = p.TypeInfo[0];
            object v = p.Value;
            bool isNull = v == null || v is DBNull;
            if (IsShortLen(t))
            {
                byte[] data = isNull ? null : v is byte[] ? (byte[])v : (t == 0xE7 || t == 0xEF ? Encoding.Unicode : Encoding.UTF8).GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                if (BitConverter.ToUInt16(p.TypeInfo, 1) == 0xFFFF) Plp(data);
                else if (data == null) U16(0xFFFF);
                else { U16(data.Length); Bytes(data); }
            }
            else if (isNull) B(0);
            else if (t == 0x26) { int n = p.TypeInfo[1]; B(n); for (int i = 0; i < n; i++) B((int)(Convert.ToInt64(v) >> (8 * i))); }
            else if (t == 0x68) { B(1); B(Convert.ToInt64(v) != 0 ? 1 : 0); }
            else if (t == 0x6D) { if (p.TypeInfo[1] == 4) { B(4); Bytes(BitConverter.GetBytes(Convert.ToSingle(v))); } else { B(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); } }
            else if (t == 0x6F && p.TypeInfo[1] == 8) WriteValue(Kind.DateTime, v is string ? System.DateTime.Parse((string)v, CultureInfo.InvariantCulture) : v);
            else if (t == 0x6A || t == 0x6C)
            {
                decimal d = Convert.ToDecimal(v);
                for (int i = 0; i < p.TypeInfo[3]; i++) d *= 10;
                d = Math.Round(d);
                B(17); B(d >= 0 ? 1 : 0);
                int[] bits = decimal.GetBits(Math.Abs(d));
                U32(bits[0]); U32(bits[1]); U32(bits[2]); U32(0);
            }
            else B(0);
        }

        // ---- 语句切分 ----

        /// <summary>按引号与注释之外的分号切分语句</summary>
        static List<string> Split(string sql)
        {
            List<string> list = new List<string>();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    char close = c == '[' ? ']' : c;
                    int j = i + 1;
                    while (j < sql.Length && sql[j] != close) j++;
                    sb.Append(sql, i, Math.Min(j + 1, sql.Length) - i);
                    i = j;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    sb.Append('\n');
                }
                else if (c == ';')
                {
                    if (sb.ToString().Trim().Length > 0) list.Add(sb.ToString());
                    sb.Clear();
                }
                else sb.Append(c);
            }
            if (sb.ToString().Trim().Length > 0) list.Add(sb.ToString());
            return list;
        }
    }
}
