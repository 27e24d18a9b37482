/*
 * Builds the inputs that the site, licence and service tests need: update packages zipped with
 * base_zip, package files placed in the publish folder, and encrypted reg.config and lcc.config
 * files. InOwnSite runs one static LicenceTests method in a fresh AppDomain. There, Runner sets a
 * default web proxy, the application path and an HttpContext on a new site directory, so licence
 * state starts empty for that test. WriteReg and WriteLcc clear the LccMethod caches after
 * writing, so the next check reads the new file rather than a cached result. Both files are stored
 * as Aes ciphertext in the En attribute of a one-element document.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using base_level;
using schoolUpdateSubPlate;

namespace Tests
{
    /// <summary>测试自己的夹具：更新包、发布目录、注册与授权文件</summary>
    static class Fixtures
    {
        /// <summary>用 base_zip.Create 打一个更新包：WebSite/、WebCore/ 和 Sql Script/（load.txt、name.txt、base_aes 加密的脚本）</summary>
        internal static byte[] Build(string name, string sql = null)
        {
            string src = BaseLevelTests.NewDir("pkg");
            Directory.CreateDirectory(Path.Combine(src, "WebSite", "bin"));
            Directory.CreateDirectory(Path.Combine(src, "WebCore"));
            Directory.CreateDirectory(Path.Combine(src, "Sql Script"));
            // A package built with sql holds six files: the WebSite text and dll, the WebCore
            // json, name.txt, load.txt and the encrypted script, which is why the service test
            // expects AllCount=6.
            File.WriteAllText(Path.Combine(src, "WebSite", name + ".txt"), "new " + name);
            File.WriteAllText(Path.Combine(src, "WebSite", "bin", name + ".dll"), "dll " + name);
            File.WriteAllText(Path.Combine(src, "WebCore", name + ".json"), "{}");
            File.WriteAllText(Path.Combine(src, "Sql Script", "name.txt"), name);
            if (sql != null)
            {
                // load.txt lists the script as 001_name.sql while the encrypted file itself ends
                // in .dll; the service names its log 1.001_name.sql_SqlLog.txt after the listed
                // name.
                File.WriteAllText(Path.Combine(src, "Sql Script", "load.txt"), "001_" + name + ".sql\r\n");
                File.WriteAllText(Path.Combine(src, "Sql Script", "001_" + name + ".dll"), new base_aes().AESEncrypt(sql));
            }
            string zip = Path.Combine(BaseLevelTests.NewDir("zip"), name + ".zip");
            // Create reports failure by returning false, which is turned into an IOException so
            // the calling test fails at once.
            if (!new base_zip().Create(zip, src + "/", new ArrayList())) throw new IOException("Create failed");
            return File.ReadAllBytes(zip);
        }

        internal static void Put(string subPlateDir, string fileName, byte[] data)
        {
            // Callers lay packages out as <sub-plate id>.<name>/<publish no>.<name>.zip, for
            // example 5.教务/21.服务测试.zip.
            string dir = Path.Combine(SiteTests.Packages, subPlateDir);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, fileName), data);
        }

        /// <summary>
        /// 在新的 AppDomain 中运行 LicenceTests 的一个静态方法，参数是测试自己的站点目录：
        /// HttpContext 指向它，授权缓存是新的，厂商的服务器与网站一样经代理由替身回答。
        /// </summary>
        internal static void InOwnSite(string method)
        {
            // The new domain shares the test assembly folder and config file, so Runner and the
            // system.net settings load there as well.
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            AppDomain domain = AppDomain.CreateDomain("site", null, setup);
            try
            {
                // Runner derives from MarshalByRefObject, so the object returned is a proxy and
                // Run executes inside the new domain.
                Runner runner = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
                runner.Run(method, BaseLevelTests.NewDir("site") + "/");
            }
            finally
            {
                // Unloading the domain drops its static state, including HttpContext and the
                // LccMethod caches, so no state carries over to the next test.
                AppDomain.Unload(domain);
            }
        }

        class Runner : MarshalByRefObject
        {
            public void Run(string method, string site)
            {
                // The licence files live in BasePlate/#system#, which WriteReg and WriteLcc write
                // into.
                Directory.CreateDirectory(site + "BasePlate/#system#");
                // 先用程序自己的配置载入 system.net：有了 HttpContext 之后，Mono 改读站点的 web.config
                System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("http://127.0.0.1:18080", true);
                System.Net.WebRequest.Create("http://lcc.example/");
                System.Net.ServicePointManager.Expect100Continue = true;
                // .appPath and .appVPath make the domain look like an application rooted at site,
                // so the HttpContext below resolves its paths there.
                AppDomain.CurrentDomain.SetData(".appPath", site);
                AppDomain.CurrentDomain.SetData(".appVPath", "/");
                HttpContext.Current = new HttpContext(new SimpleWorkerRequest("/", site, "Sys/LccIndex.aspx", "", new StringWriter()));
                try
                {
                    // Each ...In method is static and takes the site path as its only argument.
                    typeof(LicenceTests).GetMethod(method).Invoke(null, new object[] { site });
                }
                catch (TargetInvocationException e)
                {
                    // The inner exception's full text becomes the new message, so the reported
                    // failure shows the real assertion instead of the reflection wrapper.
                    throw new Exception(e.InnerException.ToString());
                }
            }
        }

        /// <summary>写入注册文件 reg.config，硬件信息取自本机（serverName 不为空时换成它）</summary>
        internal static void WriteReg(string site, int hid, string serverName = null)
        {
            // Reads this machine's hardware XML through the private HardInfo_GetXD, so the
            // registration matches the host unless serverName overrides ServerName.
            XmlDocument hard = (XmlDocument)typeof(LccMethod).GetMethod("HardInfo_GetXD", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            if (serverName != null) hard.DocumentElement.SetAttribute("ServerName", serverName);
            // LicenceTests reads HID and RegDate back from these attributes as SetupHID and
            // RegDate.
            string xml = "<Welsara HID=\"" + hid + "\" SN=\"AAAAA-BBBBB-CCCCC-DDDDD-EEEEE\" Unit_ID=\"3\" UnitName=\"一中\" UnitFullName=\"第一中学\" RegDate=\"2026-01-02\" RegUser_ID=\"5\" RegUserName=\"op\">"
                + hard.DocumentElement.OuterXml + "</Welsara>";
            Save(site + "BasePlate/#system#/reg.config", Welsara.Cryptographer.Aes.Encrypt(xml, "REG_KEY_PLACEHOLDER"));
            // Both caches are cleared because the licence checks also depend on the registration.
            LccMethod.RegCache.ClearCache();
            LccMethod.LccCache.ClearCache();
        }

        /// <summary>写入授权文件 lcc.config</summary>
        internal static void WriteLcc(string site, int hid, string expireDate)
        {
            // SubPlateIDs, BoardIDs and ModuleIDs are the comma-separated lists that the LCCheck
            // methods test against.
            string xml = "<Welsara HID=\"" + hid + "\" GetDate=\"2026-01-03\" ExpireDate=\"" + expireDate + "\" TrialEndDate=\"0\" SubPlateIDs=\"1,2,5\" BoardIDs=\"11,51,52\" ModuleIDs=\"1,1280,1281\"/>";
            Save(site + "BasePlate/#system#/lcc.config", Welsara.Cryptographer.Aes.Encrypt(xml, "LCC_KEY_PLACEHOLDER"));
            LccMethod.LccCache.ClearCache();
        }

        static void Save(string path, string en)
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml("<Welsara/>");
            xd.DocumentElement.SetAttribute("En", en);
            xd.Save(path);
        }
    }
}
