/*
 * Drives the update service end to end. ServiceFixture starts it with scripts/service.sh before
 * this class's tests and stops it afterwards. Run creates a task folder in BackUp the way the
 * update page does, then polls until the service writes ClearLog.txt into the finished .1 folder.
 * The tests read the stage logs (DownLog, UnZipLog, BakLog, SqlLog, ClearLog), the installed
 * files, the origin.zip backup and the database. They cover a normal download and install, a
 * missing version, a missing manual package, and scripts run without database settings.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Tests
{
    /// <summary>在测试的安装根目录上用 mono-service 运行更新服务</summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// xUnit creates one fixture for the class, so the service runs across all of this class's
        /// tests.
        /// </summary>
        public ServiceFixture() { Script("start"); }
        public void Dispose() { Script("stop"); }

        static void Script(string verb)
        {
            // Root is quoted so that a path with spaces reaches the script as one argument, and
            // waiting for exit ensures start and stop finish before the tests go on.
            using (Process p = Process.Start(new ProcessStartInfo("bash", "scripts/service.sh " + verb + " \"" + SiteTests.Root + "\"") { WorkingDirectory = SiteTests.Source, UseShellExecute = false }))
                p.WaitForExit();
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        static string BackUp { get { return Path.Combine(SiteTests.Root, "BackUp"); } }

        /// <summary>像更新页面一样建任务目录（target.zip 可先放入），等服务做完，返回 .1 目录</summary>
        static string Run(string subPlateVersionHid, byte[] handPlaced = null)
        {
            // The task name is date.sub-plate.version.HID.random, so "5.21.7" asks for publish 21
            // of sub-plate 5, the package that the first test places.
            string task = DateTime.Now.ToString("yyyyMMdd") + "." + subPlateVersionHid + "." + Guid.NewGuid().ToString("N").Substring(0, 4);
            string temp = Path.Combine(BackUp, task + ".tmp");
            // The folder is filled while it is still named .tmp and then renamed to .0, so
            // target.zip is already inside when the .0 folder appears.
            Directory.CreateDirectory(temp);
            if (handPlaced != null) File.WriteAllBytes(Path.Combine(temp, "target.zip"), handPlaced);
            Directory.Move(temp, Path.Combine(BackUp, task + ".0"));
            string done = Path.Combine(BackUp, task + ".1");
            // Waits at most 240 × 500 ms, two minutes, for ClearLog.txt to appear in the .1
            // folder.
            for (int i = 0; i < 240 && !File.Exists(Path.Combine(done, "ClearLog.txt")); i++) Thread.Sleep(500);
            Assert.True(File.Exists(Path.Combine(done, "ClearLog.txt")), "the service did not finish " + task);
            Thread.Sleep(300);
            return done;
        }

        static string Log(string dir, string name) { return File.ReadAllText(Path.Combine(dir, name)); }

        [Fact]
        public void PackageIsDownloadedInstalledAndItsScriptRun()
        {
            string site = Path.Combine(SiteTests.Root, "WebSite");
            // svc.txt is given old content so that origin.zip can be checked for it after the
            // update replaces the file.
            File.WriteAllText(Path.Combine(site, "svc.txt"), "old");
            File.SetLastWriteTime(Path.Combine(site, "svc.txt"), new DateTime(2020, 1, 1));
            byte[] package = Fixtures.Build("svc", "create table svc_t(id int); insert into svc_t values (21);");
            Fixtures.Put("5.教务", "21.服务测试.zip", package);

            // 上次中断的尝试留下了更长的 target.zip：下载后的文件与包逐字节相同
            string dir = Run("5.21.7", new byte[package.Length + 100]);
            Assert.Contains("下载成功", Log(dir, "DownLog.txt"));
            Assert.Equal(package, File.ReadAllBytes(Path.Combine(dir, "target.zip")));
            // The six files are svc.txt, bin/svc.dll, svc.json, name.txt, load.txt and the
            // encrypted script.
            Assert.Contains("AllCount=6", Log(dir, "UnZipLog.txt"));
            Assert.Contains("系统上线成功", Log(dir, "UnZipLog.txt"));
            Assert.True(File.Exists(Path.Combine(dir, "BakLog.txt")));
            Assert.Contains("SqlFileCount=1", Log(dir, "SqlLog.txt"));
            // Each script's log is named <position>.<name from load.txt>_SqlLog.txt.
            Assert.True(File.Exists(Path.Combine(dir, "1.001_svc.sql_SqlLog.txt")));
            Assert.Equal("", Log(dir, "ClearLog.txt").Trim());
            Assert.False(Directory.Exists(Path.Combine(dir, "Sql Script")));

            Assert.Equal("new svc", File.ReadAllText(Path.Combine(site, "svc.txt")));
            Assert.Equal("dll svc", File.ReadAllText(Path.Combine(site, "bin", "svc.dll")));
            Assert.True(File.Exists(Path.Combine(SiteTests.Root, "WebCore", "svc.json")));
            // app_offline.htm is removed once the site is back online.
            Assert.False(File.Exists(Path.Combine(site, "app_offline.htm")));
            using (ZipFile origin = new ZipFile(Path.Combine(dir, "origin.zip")))
            using (StreamReader r = new StreamReader(origin.GetInputStream(origin.FindEntry("WebSite/svc.txt", true))))
                Assert.Equal("old", r.ReadToEnd());

            // The script's table is read back from the school database, which shows that the
            // service ran the decrypted SQL.
            using (SqlConnection c = new SqlConnection("Server=" + DatabaseTests.Server + ";Database=school;User ID=sa;Password=school"))
            {
                c.Open();
                Assert.Equal(21, Convert.ToInt32(new SqlCommand("select max(id) from svc_t", c).ExecuteScalar()));
            }
            // 删除 app_offline.htm 之后，网站可能还要片刻才重新答出页面
            string info = null;
            // Polls up to 30 times, one second apart; BD is the .0 task name even though the
            // finished folder is .1.
            for (int i = 0; i < 30 && SiteTests.Hidden(info ?? "", "hdIsOver") == null; i++, Thread.Sleep(1000))
                info = SiteTests.Get("/Sys/UpdateInfo.aspx?BD=" + Path.GetFileNameWithoutExtension(dir) + ".0");
            Assert.Equal("1", SiteTests.Hidden(info, "hdIsOver"));
        }
    
        [Fact]
        public void MissingVersionOrPackageFailsTheTask()
        {
            // Publish 999 has no package, so the download fails and no UnZipLog.txt is written.
            string dir = Run("5.999.7");
            Assert.Contains("下载失败，原因：要更新的子平台版本不存在！", Log(dir, "DownLog.txt"));
            Assert.Contains("升级失败，原因：要更新的子平台版本不存在！", Log(dir, "ClearLog.txt"));
            Assert.False(File.Exists(Path.Combine(dir, "UnZipLog.txt")));

            // A task with sub-plate 0 and version 0 is treated as a manual install and fails when
            // no target.zip has been placed.
            dir = Run("0.0.7");
            Assert.Contains("缺少手动安装包", Log(dir, "DownLog.txt"));
            Assert.Contains("升级失败", Log(dir, "ClearLog.txt"));
        }

        [Fact]
        public void ScriptsNeedTheDatabaseSettings()
        {
            string config = Path.Combine(SiteTests.Root, "WebSite", "Web.config");
            string saved = File.ReadAllText(config);
            try
            {
                // Renaming the Database key hides the connection settings from the service;
                // finally restores the file.
                File.WriteAllText(config, saved.Replace("key=\"Database\"", "key=\"NoDatabase\""));
                string src = BaseLevelTests.NewDir("hand");
                Directory.CreateDirectory(Path.Combine(src, "Sql Script"));
                File.WriteAllText(Path.Combine(src, "Sql Script", "load.txt"), "001_hand.sql\r\n");
                File.WriteAllText(Path.Combine(src, "Sql Script", "001_hand.dll"), new base_level.base_aes().AESEncrypt("create table hand_t(id int);"));
                string zip = Path.Combine(BaseLevelTests.NewDir("zip"), "hand.zip");
                Assert.True(new base_level.base_zip().Create(zip, src + "/", new System.Collections.ArrayList()));

                // For a manual package that holds only a script, both the backup and the script
                // log the configuration error, yet SqlLog still counts one script file.
                string dir = Run("0.0.7", File.ReadAllBytes(zip));
                Assert.Contains("手动安装包置放成功", Log(dir, "DownLog.txt"));
                Assert.Contains("Database connection config is wrong.", Log(dir, "BakLog.txt"));
                Assert.Contains("Database connection config is wrong.", Log(dir, "1.001_hand.sql_SqlLog.txt"));
                Assert.Contains("SqlFileCount=1", Log(dir, "SqlLog.txt"));
            }
            finally
            {
                File.WriteAllText(config, saved);
            }
        }
    }
}
