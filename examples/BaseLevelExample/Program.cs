// 005 的示例：base_zip、base_aes、base_stream 与 priviTec.welsaraUpdate，输入由本程序自己生成。
// doUpdatePack 通过 PATH 上的 sqlcmd（stubs/SqlCmd）在 SQL Server 替身上执行包中的脚本。
using System;
using System.Collections;
using System.IO;
using base_level;
using priviTec;

namespace BaseLevelExample
{
    class Program
    {
        static void Main(string[] args)
        {
            // An optional first argument replaces the default server, written in the host,port
            // form that SqlClient accepts; it is used only in the doUpdatePack call below.
            string server = args.Length > 0 ? args[0] : "127.0.0.1,14330";
            // The tick count gives each run a new work folder, so files from earlier runs cannot
            // mix into the package.
            string work = Path.Combine(Path.GetTempPath(), "base_level-example-" + DateTime.Now.Ticks);
            string src = Path.Combine(work, "src");
            Directory.CreateDirectory(Path.Combine(src, "WebSite", "bin"));
            Directory.CreateDirectory(Path.Combine(src, "Sql Script"));
            File.WriteAllText(Path.Combine(src, "WebSite", "default.htm"), "<h1>v2</h1>");
            // debug.log carries the .log extension that is handed to Create below as excluded, so
            // the output can show whether the filter held.
            File.WriteAllText(Path.Combine(src, "WebSite", "debug.log"), "left out");

            // base_aes 与 base_stream：脚本加密后写成 .dll
            base_aes aes = new base_aes();
            string sql = "create table if not exists example_t(id int, name nvarchar(20)); insert into example_t values (2, 'v2');";
            string encrypted = aes.AESEncrypt(sql);
            Console.WriteLine("base_aes.AESEncrypt: " + encrypted);
            Console.WriteLine("base_aes.AESDecrypt: " + aes.AESDecrypt(encrypted));
            base_stream stream = new base_stream();
            stream.Write(Path.Combine(src, "Sql Script", "001_example.dll"), encrypted);
            Console.WriteLine("base_stream.Read: " + stream.Read(Path.Combine(src, "Sql Script", "001_example.dll")).Length + " characters");
            // load.txt names the script 001_example.sql although the file written above ends in
            // .dll; getUpdateSequence later reads this list.
            stream.Write(Path.Combine(src, "Sql Script", "load.txt"), "001_example.sql\r\n");
            stream.Write(Path.Combine(src, "Sql Script", "name.txt"), "示例更新包 v2");

            // base_zip：打包（.log 不打入）、读 name.txt、解压并写报告、无密码压缩
            string packages = Path.Combine(work, "packages");
            Directory.CreateDirectory(packages);
            string zip = Path.Combine(packages, "2.example.zip");
            base_zip z = new base_zip();
            Console.WriteLine("base_zip.Create: " + z.Create(zip, src + Path.DirectorySeparatorChar, new ArrayList { ".log" }));
            Console.WriteLine("base_zip.NameTxt_Get: " + z.NameTxt_Get(zip));
            // backup ends with a separator because UnZipLog.txt is appended to it by plain string
            // concatenation below.
            string target = Path.Combine(work, "target"), backup = Path.Combine(work, "backup") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(backup);
            Console.WriteLine("base_zip.Extract: " + z.Extract(zip, target, backup));
            Console.WriteLine("UnZipLog.txt: " + File.ReadAllText(backup + "UnZipLog.txt").Replace(Environment.NewLine, " "));
            Console.WriteLine("base_zip.CompressWithoutPassword: " + z.CompressWithoutPassword(Path.Combine(target, "WebSite"), Path.Combine(work, "website.zip"))
                + ", " + new FileInfo(Path.Combine(work, "website.zip")).Length + " bytes");

            // priviTec.welsaraUpdate
            welsaraUpdate update = new welsaraUpdate();
            // ProcessStep is assigned rather than added to, so this lambda replaces any handler
            // set before.
            update.ProcessStep = (sender, step) => Console.WriteLine("ProcessStep: " + step);
            ArrayList list = new ArrayList();
            update.getPackageList(packages, ref list);
            // foreach casts each ArrayList item to package, so an item of any other type would
            // throw InvalidCastException.
            foreach (package p in list) Console.WriteLine("getPackageList: " + p.fileName);
            ArrayList sequence = new ArrayList();
            update.getUpdateSequence(Path.Combine(src, "Sql Script", "load.txt"), ref sequence);
            foreach (updateSequence s in sequence) Console.WriteLine("getUpdateSequence: " + s.sequenceName);
            string unzip = Path.Combine(work, "unzip");
            Console.WriteLine("doUpdatePack: " + update.doUpdatePack(zip, unzip, server, "example", "sa", "x", false));
            // sqlLog.txt is read from the unzip folder given to doUpdatePack, so the run expects
            // that call to leave its SQL log there.
            Console.WriteLine("sqlLog.txt: " + File.ReadAllText(Path.Combine(unzip, "sqlLog.txt")).Trim().Replace(Environment.NewLine, " "));
        }
    }
}
