/*
 * Exercises LccMethod's registration and licence checks. Each [Fact] runs its static ...In method
 * in a fresh AppDomain through Fixtures.InOwnSite, with new caches and an HttpContext on a new
 * site folder. The fixtures write reg.config and lcc.config, and the checks then read them. When
 * the licence has expired, belongs to another HID or is missing, LccMethod asks the remote server
 * through the configured proxy, and that server refuses. The last test reads publish versions from
 * the package folder through ToolMethod's private AllowSubPlate_GetXD.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Xsl;
using schoolUpdateSubPlate;
using Xunit;

namespace Tests
{
    /// <summary>登录检查之后的授权逻辑，在测试自己的站点目录中用夹具 reg.config/lcc.config 运行</summary>
    public class LicenceTests
    {
        /// <summary>
        /// The [Fact] only passes the name of the matching ...In method to InOwnSite, and the
        /// assertions run in the other domain.
        /// </summary>
        [Fact]
        public void LicenceChecksReadLocalFilesAndRefreshFromServer() { Fixtures.InOwnSite(nameof(LicenceChecksReadLocalFilesAndRefreshFromServerIn)); }

        public static void LicenceChecksReadLocalFilesAndRefreshFromServerIn(string site)
        {
            // Without reg.config, SetupHID is -1 and no sub-plate is licensed.
            Assert.Equal(-1, LccMethod.SetupHID);
            Assert.False(LccMethod.LCCheckSubPlate(5));

            Fixtures.WriteReg(site, 7);
            Fixtures.WriteLcc(site, 7, "2099-12-31");
            Assert.Equal(7, LccMethod.SetupHID);
            Assert.Equal("2026-01-02", LccMethod.RegDate);
            Assert.Equal("2099-12-31", LccMethod.ExpireDate);
            // SubPlateIDs "1,2,5" admits 5 but not 6, yet LCCheckSubPlate(10000) and
            // LCCheckModule(2560000) pass without being listed, so the checks are not pure list
            // lookups.
            Assert.True(LccMethod.LCCheckSubPlate(5));
            Assert.False(LccMethod.LCCheckSubPlate(6));
            Assert.True(LccMethod.LCCheckSubPlate(10000));
            Assert.True(LccMethod.LCCheckBoard(52));
            Assert.False(LccMethod.LCCheckBoard(53));
            Assert.True(LccMethod.LCCheckModule(1281));
            // LCCheckRight(1280, 1) holds while module 1280 is in ModuleIDs.
            Assert.True(LccMethod.LCCheckRight(1280, 1));
            Assert.False(LccMethod.LCCheckModule(1282));
            Assert.True(LccMethod.LCCheckModule(2560000));

            // 授权过期：从授权服务器刷新，替身拒绝，许可全部失效
            Fixtures.WriteLcc(site, 7, "2020-01-01");
            // An expired licence triggers a refresh from the server; the refusal leaves
            // LicenceErrorID at 3 and a message that names Licence_Get.
            Assert.False(LccMethod.LCCheckSubPlate(5));
            Assert.Equal(3, LccMethod.LicenceErrorID);
            Assert.Contains("拒绝 Licence_Get", LccMethod.LicenceErrorMsg);

            // 授权文件属于另一个平台时同样向服务器获取
            Fixtures.WriteLcc(site, 8, "2099-12-31");
            // HID 8 in lcc.config does not match registration HID 7, so after the failed refresh
            // module 1281, allowed a moment ago, is refused.
            Assert.False(LccMethod.LCCheckModule(1281));
        }

        [Fact]
        public void RegistrationNeedsMatchingHardware() { Fixtures.InOwnSite(nameof(RegistrationNeedsMatchingHardwareIn)); }

        public static void RegistrationNeedsMatchingHardwareIn(string site)
        {
            // A ServerName that differs from this host invalidates the registration, giving
            // SetupHID -1, RegErrorID 3 and a message about the server name.
            Fixtures.WriteReg(site, 7, "another-server");
            Assert.Equal(-1, LccMethod.SetupHID);
            Assert.Equal(3, LccMethod.RegErrorID);
            Assert.Contains("服务器名称", LccMethod.RegErrorMsg);

            // An En value that is not Base64 gives RegErrorID 2, and RegCache has to be cleared by
            // hand because this write bypasses WriteReg.
            File.WriteAllText(site + "BasePlate/#system#/reg.config", "<Welsara En=\"not base64\"/>");
            LccMethod.RegCache.ClearCache();
            Assert.Equal(2, LccMethod.RegErrorID);
        }

        [Fact]
        public void RegisterAndLicenceAreRefused() { Fixtures.InOwnSite(nameof(RegisterAndLicenceAreRefusedIn)); }

        public static void RegisterAndLicenceAreRefusedIn(string site)
        {
            string msg;
            // The server refuses the registration, and the refusal leaves no reg.config behind.
            Assert.False(LccMethod.HardInfo_Reg("AAAAA-BBBBB-CCCCC-DDDDD-EEEEE", "一中", "第一中学", out msg));
            Assert.Contains("拒绝 HardInfo_Reg", msg);
            Assert.False(File.Exists(site + "BasePlate/#system#/reg.config"));
            // Licence_Get checks the registration first and stops with the register-first message.
            Assert.False(LccMethod.Licence_Get(out msg));
            Assert.Equal("请先注册平台！", msg);
        }

        [Fact]
        public void LicensedSubPlatesAndDetail() { Fixtures.InOwnSite(nameof(LicensedSubPlatesAndDetailIn)); }

        public static void LicensedSubPlatesAndDetailIn(string site)
        {
            Fixtures.WriteReg(site, 7);
            Fixtures.WriteLcc(site, 7, "2099-12-31");
            DataTable dt = LccMethod.SubPlate_GetList();
            // SubPlate_GetList yields one row per licensed sub-plate, in the order of SubPlateIDs.
            Assert.Equal(new object[] { 1, 2, 5 }, new object[] { dt.Rows[0]["ID"], dt.Rows[1]["ID"], dt.Rows[2]["ID"] });

            XmlDocument xd = LccMethod.SubPlateDetail_GetXD(5);
            Assert.Equal(2, xd.SelectNodes("/Welsara/Board").Count);
            Assert.Equal(2, xd.SelectNodes("/Welsara/Module").Count);
            // 页面的 XSLT 列出板块与模块
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(Path.Combine(SiteTests.Source, "schoolUpdateSubPlate/src/Sys/SubPlateDetail.xslt"), XsltSettings.Default, new XmlUrlResolver());
            StringWriter sw = new StringWriter();
            XmlWriterSettings ws = xslt.OutputSettings.Clone();
            // Fragment conformance lets the transform write table markup that has no single root
            // element.
            ws.ConformanceLevel = ConformanceLevel.Fragment;
            using (XmlWriter w = XmlWriter.Create(sw, ws)) xslt.Transform(new XmlNodeReader(xd), null, w, new XmlUrlResolver());
            Assert.Contains("<td>51</td>", sw.ToString());
            Assert.Contains("<td>1281</td>", sw.ToString());
        }

        [Fact]
        public void SubPlateVersionsComeFromPublishServer() { Fixtures.InOwnSite(nameof(SubPlateVersionsComeFromPublishServerIn)); }

        public static void SubPlateVersionsComeFromPublishServerIn(string site)
        {
            // A 3-byte package for publish 12 under sub-plate 5 must be listed with FileSize 3;
            // AllowSubPlate_GetXD is private, so it is called for HID 7 through reflection.
            Fixtures.Put("5.教务", "12.春季版.zip", new byte[] { 1, 2, 3 });
            XmlDocument xd = (XmlDocument)typeof(ToolMethod).GetMethod("AllowSubPlate_GetXD", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { 7 });
            XmlElement p = (XmlElement)xd.SelectSingleNode("/Welsara/SubPlate[@SubPlate_ID=5]/Publish[@PublishNo=12]");
            Assert.Equal("3", p.GetAttribute("FileSize"));
            Assert.Null(xd.SelectSingleNode("//SubPlate[@SubPlate_ID=1]"));
        }
    }
}
