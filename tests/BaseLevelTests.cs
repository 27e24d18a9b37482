using System.Collections;
using System.IO;
using base_level;
using Xunit;

namespace Tests
{
    public class BaseLevelTests
    {
        // 在测试自己的临时目录中建一个目录树
        internal static string NewDir(string name)
        {
            string d = Path.Combine(Path.GetTempPath(), "lcc-tests", name + "-" + Path.GetRandomFileName());
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void CreateThenExtractWritesReport()
        {
            string src = NewDir("src");
            Directory.CreateDirectory(Path.Combine(src, "WebSite", "bin"));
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
            string report = File.ReadAllText(backup + "UnZipLog.txt");
            Assert.Contains("\"FailCount\": 0", report);
            // 密码压缩：没有密码不能读出内容
            var zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(zip);
            Assert.True(zf[zf.FindEntry("WebSite/bin/a.txt", true)].IsCrypted);
            zf.Close();
        }
    }
}
