/*
 * Exercises base_zip and welsaraUpdate against real files on disk. Each test builds its inputs in
 * a fresh directory from NewDir and packs them, either with base_zip.Create, whose entries come
 * out encrypted, or with the Zip helper, whose entries are plain with the given names and text. It
 * then runs Extract, Extract2, NameTxt_Get, CompressWithoutPassword or doUpdatePack and checks the
 * resulting tree, the backup directory and the UnZipLog.txt report written there. Backup paths
 * carry a trailing "/" because report paths are built by plain string concatenation. The last test
 * also needs a database reachable at DatabaseTests.Server.
 */
using System;
using System.Collections;
using System.IO;
using System.Data.SqlClient;
using base_level;
using ICSharpCode.SharpZipLib.Zip;
using priviTec;
using Xunit;

namespace Tests
{
    public class BaseLevelTests
    {
        // 在测试自己的临时目录中建一个目录树
        internal static string NewDir(string name)
        {
            // GetRandomFileName gives each call its own directory, so tests and repeated runs
            // never share inputs even when they pass the same name; the directories are left in
            // place afterwards.
            string d = Path.Combine(Path.GetTempPath(), "lcc-tests", name + "-" + Path.GetRandomFileName());
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void CreateThenExtractWritesReport()
        {
            string src = NewDir("src");
            Directory.CreateDirectory(Path.Combine(src, "WebSite", "bin"));
            // An empty directory and a .log file are included so the test can show that Create
            // keeps empty directories and drops files whose extension is in the exclusion list.
            Directory.CreateDirectory(Path.Combine(src, "Empty"));
            File.WriteAllText(Path.Combine(src, "WebSite", "bin", "a.txt"), "A");
            File.WriteAllText(Path.Combine(src, "skip.log"), "L");
            string zip = Path.Combine(NewDir("zip"), "p.zip");
            Assert.True(new base_zip().Create(zip, src + "/", new ArrayList { ".log" }));

            string target = NewDir("target"), backup = NewDir("backup") + "/";
            Assert.True(new base_zip().Extract(zip, target, backup));
            Assert.Equal("A", File.ReadAllText(Path.Combine(target, "WebSite", "bin", "a.txt")));
            Assert.False(File.Exists(Path.Combine(target, "skip.log")));
            Assert.True(Directory.Exists(Path.Combine(target, "Empty")));
            // A FailCount of 0 in the report means no entry failed to extract.
            string report = File.ReadAllText(backup + "UnZipLog.txt");
            Assert.Contains("\"FailCount\": 0", report);
            // 密码压缩：没有密码不能读出内容
            var zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(zip);
            // FindEntry with ignoreCase true returns the index of the entry, and IsCrypted on that
            // entry shows Create wrote it with a password.
            Assert.True(zf[zf.FindEntry("WebSite/bin/a.txt", true)].IsCrypted);
            zf.Close();

            // 目录名带点（NewDir 的随机名）、末尾没有分隔符：同样打入其中全部文件
            string zip2 = Path.Combine(NewDir("zip"), "p2.zip");
            // The random part of the NewDir name contains a dot, so this call checks that a dotted
            // directory name with no trailing separator is still packed in full.
            Assert.True(new base_zip().Create(zip2, src, null));
            using (ZipFile z = new ZipFile(zip2))
                Assert.True(z.FindEntry("WebSite/bin/a.txt", true) >= 0);
        }
    
        /// <summary>
        /// The arguments are taken as pairs: element i is an entry name and element i + 1 its UTF-8
        /// text, so an odd count throws an index error. The entries are written without a password.
        /// </summary>
        static string Zip(params string[] nameAndContent)
        {
            string zip = Path.Combine(NewDir("zip"), "p.zip");
            using (ZipOutputStream z = new ZipOutputStream(File.Create(zip)))
                for (int i = 0; i < nameAndContent.Length; i += 2)
                {
                    // Every entry gets the same fixed timestamp, which is later than the write
                    // time the tests set on the existing files they expect to be replaced.
                    z.PutNextEntry(new ZipEntry(nameAndContent[i]) { DateTime = new DateTime(2024, 1, 1) });
                    byte[] b = System.Text.Encoding.UTF8.GetBytes(nameAndContent[i + 1]);
                    z.Write(b, 0, b.Length);
                }
            return zip;
        }

        [Fact]
        public void ExtractRedirectsToOrgBacksUpAndRefusesEscapes()
        {
            string target = NewDir("target"), backup = NewDir("backup") + "/";
            // Because site/bin.org already exists, the test expects the entry site/bin/x.dll to
            // land in bin.org instead, with no site/bin file, and to be counted as OrgCount 1.
            Directory.CreateDirectory(Path.Combine(target, "site", "bin.org"));
            File.WriteAllText(Path.Combine(target, "site", "a.txt"), "old");
            // The old file is dated earlier than the entry, and the test expects its old text to
            // be copied to backup/site/a.txt.old and counted as BackUpCount 1.
            File.SetLastWriteTime(Path.Combine(target, "site", "a.txt"), new DateTime(2020, 1, 1));
            string zip = Zip("site/bin/x.dll", "x", "site/a.txt", "new");
            Assert.True(new base_zip().Extract(zip, target, backup));
            Assert.Equal("x", File.ReadAllText(Path.Combine(target, "site", "bin.org", "x.dll")));
            Assert.False(File.Exists(Path.Combine(target, "site", "bin", "x.dll")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "site", "a.txt")));
            Assert.Equal("old", File.ReadAllText(backup + "site/a.txt.old"));
            string report = File.ReadAllText(backup + "UnZipLog.txt");
            Assert.Contains("\"OrgCount\": 1", report);
            Assert.Contains("\"BackUpCount\": 1", report);

            // The entry name "../escape.txt" resolves outside the target. Extract must return
            // false, write nothing beside the target, and leave a report with FailCount 1.
            Assert.False(new base_zip().Extract(Zip("../escape.txt", "e"), target, backup));
            Assert.False(File.Exists(Path.Combine(target, "..", "escape.txt")));
            Assert.Contains("\"FailCount\": 1", File.ReadAllText(backup + "UnZipLog.txt"));
        }

        [Fact]
        public void ExtractKeepsTheOriginalWhenAWriteFails()
        {
            string target = NewDir("target"), backup = NewDir("backup") + "/";
            Directory.CreateDirectory(Path.Combine(target, "site"));
            File.WriteAllText(Path.Combine(target, "site", "a.txt"), "old");
            File.SetLastWriteTime(Path.Combine(target, "site", "a.txt"), new DateTime(2020, 1, 1));
            string zip = Zip("site/a.txt", "new");
            // 压缩数据的块类型改为保留值 11：每次尝试都在截断目标文件之后读失败
            byte[] b = File.ReadAllBytes(zip);
            // A local file header has 30 fixed bytes, followed by the file name (its length is
            // stored at offset 26) and the extra field (its length at offset 28). That sum is
            // therefore the offset of the first compressed byte; for "site/a.txt" it is 30 + 10
            // plus the extra length. OR-ing 0x06 into that byte sets both block-type bits of the
            // first deflate block.
            b[30 + BitConverter.ToUInt16(b, 26) + BitConverter.ToUInt16(b, 28)] |= 0x06;
            File.WriteAllBytes(zip, b);

            // Although extraction reports failure, the target must still hold the old text and the
            // backup must hold its copy.
            Assert.False(new base_zip().Extract(zip, target, backup));
            Assert.Equal("old", File.ReadAllText(Path.Combine(target, "site", "a.txt")));
            Assert.Equal("old", File.ReadAllText(backup + "site/a.txt.old"));
        }

        [Fact]
        public void Extract2BringsTheSiteBackOnlineWhenAnEntryThrows()
        {
            string root = NewDir("root"), backup = NewDir("task") + "/";
            Directory.CreateDirectory(Path.Combine(root, "WebSite"));
            // 目录条目与已写出的文件同名，建目录时抛出
            string zip = Zip("WebSite/a.txt", "a", "WebSite/a.txt/", "");
            // Extract2 lets the IOException escape instead of returning false. The log must still
            // show WebSite going offline, and app_offline.htm must not be left behind.
            Assert.ThrowsAny<IOException>(() => new base_zip().Extract2(zip, root, backup, 5));
            Assert.Contains("WebSite系统下线成功", File.ReadAllText(backup + "UnZipLog.txt"));
            Assert.False(File.Exists(Path.Combine(root, "WebSite", "app_offline.htm")));
        }

        [Fact]
        public void Extract2KeepsProtectedFilesAndTakesTheSiteOffline()
        {
            string root = NewDir("root"), backup = NewDir("task") + "/";
            Directory.CreateDirectory(Path.Combine(root, "WebSite"));
            // Web.config and default.aspx already exist with local content, which must survive
            // even though the package carries both files; page.aspx is expected to be overwritten.
            File.WriteAllText(Path.Combine(root, "WebSite", "Web.config"), "mine");
            File.WriteAllText(Path.Combine(root, "WebSite", "default.aspx"), "mine");
            File.WriteAllText(Path.Combine(root, "WebSite", "page.aspx"), "old");
            string zip = Path.Combine(NewDir("zip"), "p.zip");
            string src = NewDir("src");
            Directory.CreateDirectory(Path.Combine(src, "WebSite"));
            foreach (string f in new[] { "Web.config", "default.aspx", "page.aspx", "new.txt" }) File.WriteAllText(Path.Combine(src, "WebSite", f), "package");
            Assert.True(new base_zip().Create(zip, src + "/", null));

            new base_zip().Extract2(zip, root, backup, 5);
            Assert.Equal("mine", File.ReadAllText(Path.Combine(root, "WebSite", "Web.config")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(root, "WebSite", "default.aspx")));
            Assert.Equal("package", File.ReadAllText(Path.Combine(root, "WebSite", "page.aspx")));
            Assert.Equal("package", File.ReadAllText(Path.Combine(root, "WebSite", "new.txt")));
            string log = File.ReadAllText(backup + "UnZipLog.txt");
            Assert.Contains("WebSite系统下线成功", log);
            Assert.Contains("系统上线成功", log);
            // AllCount=4 counts all four entries in the package, the two kept protected files
            // included.
            Assert.Contains("AllCount=4", log);
            Assert.False(File.Exists(Path.Combine(root, "WebSite", "app_offline.htm")));
            // 被替换的 page.aspx 打进 origin.zip，备份目录随后删除
            Assert.True(File.Exists(backup + "origin.zip"));
            // Only origin.zip is expected to remain of the backup; the WebSite copy under the task
            // directory must be gone.
            Assert.False(Directory.Exists(backup + "WebSite"));
        }

        [Fact]
        public void NameTxtAndCompressWithoutPassword()
        {
            string zip = Path.Combine(NewDir("zip"), "named.zip");
            File.WriteAllBytes(zip, Fixtures.Build("named"));
            Assert.Equal("named", new base_zip().NameTxt_Get(zip));
            Assert.Equal("", new base_zip().NameTxt_Get(Zip("other.txt", "o")));

            string dir = NewDir("plain");
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            File.WriteAllText(Path.Combine(dir, "bin", "f.txt"), "f");
            string plain = Path.Combine(NewDir("out"), "plain.zip");
            Assert.Equal(base_zip.CompressResult.Success, new base_zip().CompressWithoutPassword(dir, plain));
            Assert.False(Directory.Exists(dir));
            using (ZipFile z = new ZipFile(plain))
                foreach (ZipEntry e in z)
                {
                    Assert.False(e.IsCrypted);
                    Assert.StartsWith(Path.GetFileName(dir) + "/", e.Name);
                }
            Assert.Equal(base_zip.CompressResult.UnExistDir, new base_zip().CompressWithoutPassword(dir, plain));
        }

        [Fact]
        public void UpdatePackRunsScriptsInLoadOrder()
        {
            string src = NewDir("src");
            Directory.CreateDirectory(Path.Combine(src, "Sql Script"));
            base_aes aes = new base_aes();
            base_stream stream = new base_stream();
            // load.txt lists b.sql before a.sql and never mentions c, and each script is stored
            // AES-encrypted under a .dll name.
            stream.Write(Path.Combine(src, "Sql Script", "load.txt"), "b.sql\r\na.sql\r\n");
            stream.Write(Path.Combine(src, "Sql Script", "a.dll"), aes.AESEncrypt("insert into seq_t values ('a');"));
            // Script b creates seq_t and empties it, so only the rows of this run are counted. Run
            // in the order b, a, c, the rows read back as "b,a,c".
            stream.Write(Path.Combine(src, "Sql Script", "b.dll"), aes.AESEncrypt("create table if not exists seq_t(v text); delete from seq_t; insert into seq_t values ('b');"));
            stream.Write(Path.Combine(src, "Sql Script", "c.dll"), aes.AESEncrypt("insert into seq_t values ('c');"));
            string packages = NewDir("packages");
            // The package sits alone in its directory, so getPackageList returns it as element 0.
            string zip = Path.Combine(packages, "1.p.zip");
            Assert.True(new base_zip().Create(zip, src + "/", null));

            welsaraUpdate update = new welsaraUpdate();
            ArrayList list = new ArrayList(), sequence = new ArrayList();
            Assert.True(update.getPackageList(packages, ref list));
            Assert.Equal("1.p.zip", ((package)list[0]).fileName);
            Assert.True(update.getUpdateSequence(Path.Combine(src, "Sql Script", "load.txt"), ref sequence));
            Assert.Equal("b.sql", ((updateSequence)sequence[0]).sequenceName);

            ArrayList steps = new ArrayList();
            // Each progress message is collected in order. The expected list shows the unzip step
            // first, then the scripts named in load.txt in listed order, then the unlisted c.
            update.ProcessStep = (sender, step) => steps.Add(step);
            string unzip = NewDir("unzip");
            Assert.True(update.doUpdatePack(zip, unzip, DatabaseTests.Server, "unittest", "sa", "x", false));
            Assert.Equal(new object[] { "解压文件... 1.p.zip", "执行脚本... b", "执行脚本... a", "执行脚本... c" }, steps.ToArray());
            using (SqlConnection c = new SqlConnection("Server=" + DatabaseTests.Server + ";Database=unittest;User ID=sa;Password=x"))
            {
                c.Open();
                Assert.Equal("b,a,c", new SqlCommand("select group_concat(v) from (select v from seq_t order by rowid)", c).ExecuteScalar());
            }
            // sqlLog.txt in the unzip directory is expected to carry the rows-affected output of
            // the executed scripts.
            Assert.Contains("(1 rows affected)", File.ReadAllText(Path.Combine(unzip, "sqlLog.txt")));
        }
    }
}
