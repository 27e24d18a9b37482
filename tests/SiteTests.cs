/*
 * Tests the web pages over HTTP against the site started by tests/run.sh, taking the URL and
 * folders from environment variables or their defaults. Send builds every request without a proxy
 * and without following redirects, adds the fake operator cookie unless told otherwise, and
 * returns error responses instead of throwing them. Get requires status 200, PostBack replays a
 * page's hidden WebForms fields, and Hidden and Span extract values from the returned HTML with
 * regexes. The tests cover login and logout, registration and licence pages that the server
 * refuses, scheduling a base-plate update, the web.config request validation setting, task log
 * display and the referrer check on files.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>经 HTTP 测试由 tests/run.sh 启动的网站（nginx + fastcgi-mono-server4）</summary>
    public class SiteTests
    {
        /// <summary>
        /// Each setting can be overridden from the environment, and the default paths are relative
        /// to the working directory.
        /// </summary>
        internal static readonly string Url = Environment.GetEnvironmentVariable("LCC_SITE") ?? "http://127.0.0.1:8088";
        /// <summary>
        /// Root is the install root holding WebSite, WebCore, BackUp and the web.config that the
        /// tests rewrite.
        /// </summary>
        internal static readonly string Root = Environment.GetEnvironmentVariable("LCC_ROOT") ?? "run/root";
        internal static readonly string Source = Environment.GetEnvironmentVariable("LCC_SRC") ?? ".";
        /// <summary>
        /// Packages is the publish folder that Fixtures.Put writes into.
        /// </summary>
        internal static readonly string Packages = Environment.GetEnvironmentVariable("LCC_PACKAGES") ?? "run/packages";
        // 伪造的操作员 cookie：从这里开始的测试都在登录检查之后
        const string Operator = "AssignUser_ID=5; AssignUserName=op";

        /// <summary>
        /// cookie defaults to the operator, so callers pass null to act as a logged-out visitor.
        /// </summary>
        internal static HttpWebResponse Send(string path, string form = null, string cookie = Operator, string referer = null)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url + path);
            // With Proxy set to null, requests go straight to Url rather than through any default
            // proxy.
            req.Proxy = null;
            // Redirects are not followed, so tests can read the 302 Location and Set-Cookie
            // headers themselves.
            req.AllowAutoRedirect = false;
            // The cookie goes in as a raw header, so several name=value pairs travel in one
            // string.
            if (cookie != null) req.Headers["Cookie"] = cookie;
            if (referer != null) req.Referer = referer;
            if (form != null)
            {
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] body = Encoding.UTF8.GetBytes(form);
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            // Non-success statuses raise WebException; the when filter returns the attached
            // response instead, so only failures without any response propagate.
            try { return (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { return (HttpWebResponse)e.Response; }
        }

        internal static string Get(string path, string cookie = Operator)
        {
            // Any status other than 200 fails the test here, including a redirect.
            using (HttpWebResponse r = Send(path, null, cookie))
            using (StreamReader sr = new StreamReader(r.GetResponseStream()))
            {
                Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                return sr.ReadToEnd();
            }
        }

        /// <summary>带上页面的隐藏字段回发</summary>
        internal static string PostBack(string path, string page, string fields, string cookie = Operator)
        {
            StringBuilder form = new StringBuilder(fields);
            // Collects hidden fields whose names start with __, such as view state, and
            // URL-escapes their values; a name that already appears in fields is skipped, so
            // caller-supplied values such as __EVENTTARGET win.
            foreach (Match m in Regex.Matches(page, "<input type=\"hidden\" name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\""))
                if (!fields.Contains(m.Groups[1].Value + "="))
                    form.Append("&" + m.Groups[1].Value + "=" + Uri.EscapeDataString(m.Groups[2].Value));
            // A 302 becomes "redirect:" followed by Location and Set-Cookie joined with "|", and
            // the logout test searches that string.
            using (HttpWebResponse r = Send(path, form.ToString(), cookie))
            using (StreamReader sr = new StreamReader(r.GetResponseStream()))
                return r.StatusCode == HttpStatusCode.Found ? "redirect:" + r.Headers["Location"] + "|" + r.Headers["Set-Cookie"] : sr.ReadToEnd();
        }

        /// <summary>一个 input 的 value（属性顺序不限）</summary>
        internal static string Hidden(string html, string id)
        {
            // Matches the whole input tag that contains the id and then its value, so attribute
            // order does not matter; it returns null when there is no such tag and "" when the tag
            // has no value attribute.
            Match m = Regex.Match(html, "<input[^>]*id=\"" + id + "\"[^>]*>");
            return m.Success ? Regex.Match(m.Value, "value=\"([^\"]*)\"").Groups[1].Value : null;
        }

        internal static string Span(string html, string id)
        {
            // Captures the text after the element's opening tag up to the next '<', so only the
            // first run of text is returned.
            Match m = Regex.Match(html, "id=\"" + id + "\"[^>]*>([^<]*)<");
            return m.Success ? m.Groups[1].Value : null;
        }

        [Fact]
        public void LoginIsRefusedAndLogoutExpiresCookies()
        {
            // Fetched without a cookie so that the login page's own hidden fields can be posted
            // back.
            string login = Get("/Sys/LccLogin.aspx", null);
            // imgLogin.x and imgLogin.y are how an image button click arrives in the form.
            string after = PostBack("/Sys/LccLogin.aspx", login, "tbLoginID2=admin&tbPassword2=pw&imgLogin.x=1&imgLogin.y=1", null);
            Assert.Contains("拒绝 AssignUser_Login", Span(after, "lbMsg"));

            // Without a cookie, the index page redirects to login and passes the return path in
            // RD.
            using (HttpWebResponse r = Send("/Sys/LccIndex.aspx", null, null))
                Assert.Contains("LccLogin.aspx?RD=", r.Headers["Location"]);
            string index = Get("/Sys/LccIndex.aspx");
            // Logout posts back the lbnLogout link, and the reply is a redirect whose Set-Cookie
            // expires AssignUser_ID.
            string logout = PostBack("/Sys/LccIndex.aspx", index, "__EVENTTARGET=lbnLogout&__EVENTARGUMENT=");
            Assert.Contains("LccLogin.aspx?RD=", logout);
            Assert.Contains("AssignUser_ID=", logout);
            Assert.Contains("expires=", logout);
        }

        [Fact]
        public void IndexOffersRegistrationAndUpdates()
        {
            string index = Get("/Sys/LccIndex.aspx");
            Assert.Contains("href=\"LccReg.aspx?RD=", index);
            Assert.Contains("href=\"LccUpdateBase.aspx\"", index);
            // lbUserName shows op, the AssignUserName sent in the cookie.
            Assert.Equal("op", Span(index, "lbUserName"));
        }

        [Fact]
        public void SnCheckIsRefused()
        {
            string reg = Get("/Sys/LccReg.aspx");
            // All five 5-character groups are filled in, so the serial number goes to the server,
            // which refuses it.
            string after = PostBack("/Sys/LccReg.aspx", reg, "__EVENTTARGET=lbnCheck&__EVENTARGUMENT=&tbSN1=AAAAA&tbSN2=BBBBB&tbSN3=CCCCC&tbSN4=DDDDD&tbSN5=EEEEE");
            Assert.Contains("拒绝 SN_Check", Span(after, "lbCheckMsg"));
            // 序列号长度不对时不询问服务器
            after = PostBack("/Sys/LccReg.aspx", reg, "__EVENTTARGET=lbnCheck&__EVENTARGUMENT=&tbSN1=A");
            Assert.Equal("序列号检测失败！", Span(after, "lbCheckMsg"));
        }

        [Fact]
        public void GetPageAsksForRegistration()
        {
            // Without registration, the page asks for it and renders lbnGet disabled.
            string page = Get("/Sys/LccGet.aspx");
            Assert.Equal("请先注册平台！", Span(page, "lbGetMsg"));
            Assert.Contains("id=\"lbnGet\" class=\"aspNetDisabled\"", page);
        }

        [Fact]
        public void SubPlateUpdateNeedsRegistration()
        {
            string page = Get("/Sys/LccUpdate.aspx");
            // Without registration, the update button is disabled and no version options are
            // listed.
            Assert.Contains("id=\"btnDownAndDO\" class=\"aspNetDisabled\"", page);
            Assert.DoesNotContain("<option", page);
        }

        [Fact]
        public void BasePlateUpdateIsScheduledAndSafetyVersionsListed()
        {
            // The base-plate package goes under sub-plate 1 and the patch under sub-plate 2; each
            // page lists an option whose value is the publish number and whose text starts with
            // "number.name(".
            Fixtures.Put("1.基础平台", "3.v3.zip", Fixtures.Build("base"));
            Fixtures.Put("2.安全升级", "4.补丁.zip", Fixtures.Build("safe"));
            string page = Get("/Sys/LccUpdateBase.aspx");
            Assert.Contains("<option value=\"3\">3.v3(", page);
            Assert.Contains("<option value=\"4\">4.补丁(", Get("/Sys/LccUpdateSafe.aspx"));

            // The task name is date.1.3.-1.random.0: sub-plate 1 and version 3, with -1 in the HID
            // position.
            string task = DateTime.Now.ToString("yyyyMMdd") + ".1.3.-1." + Guid.NewGuid().ToString("N").Substring(0, 4) + ".0";
            string after = PostBack("/Sys/LccUpdateBase.aspx", page, "ddlVersion=3&hdBD=" + task + "&btnDownAndDO.x=1&btnDownAndDO.y=1");
            // hdState 1 means the task was scheduled: its folder exists under BackUp and
            // LccUpdateLog.config records it as BackupDir.
            Assert.Equal("1", Hidden(after, "hdState"));
            Assert.True(Directory.Exists(Path.Combine(Root, "BackUp", task)));
            Assert.Contains("BackupDir=\"" + task + "\"", File.ReadAllText(Path.Combine(Root, "WebSite", "Sys", "LccUpdateLog.config")));
            Directory.Delete(Path.Combine(Root, "BackUp", task));
            // 跳出 BackUp 的任务名被拒绝
            after = PostBack("/Sys/LccUpdateBase.aspx", page, "ddlVersion=3&hdBD=..%2F..%2Fx&btnDownAndDO.x=1&btnDownAndDO.y=1");
            // hdState 0 marks the rejected post.
            Assert.Equal("0", Hidden(after, "hdState"));
        }

        [Fact]
        public void RequestValidationModeIsSetAndItsErrorsShown()
        {
            // This is the root web.config, not WebSite's; finally copies it back from the source
            // tree.
            string config = Path.Combine(Root, "web.config");
            string page = Get("/Sys/LccUpdate4.aspx");
            string click = "__EVENTTARGET=lbnUpdate4&__EVENTARGUMENT=";
            try
            {
                // With a namespaced root and an httpRuntime node, the page writes
                // requestValidationMode="2.0".
                File.WriteAllText(config, "<configuration xmlns=\"urn:x\"><system.web><httpRuntime /></system.web></configuration>");
                Assert.Equal("设置成功！", Span(PostBack("/Sys/LccUpdate4.aspx", page, click), "lbUpdate4Msg"));
                Assert.Contains("requestValidationMode=\"2.0\"", File.ReadAllText(config));

                // Each following case takes away one requirement in turn (the root namespace, the
                // httpRuntime node, then the file itself), and each gets its own message.
                File.WriteAllText(config, "<configuration><system.web><httpRuntime /></system.web></configuration>");
                Assert.Equal("设置失败！web.config文件的根节点缺少命名空间！", Span(PostBack("/Sys/LccUpdate4.aspx", page, click), "lbUpdate4Msg"));
                File.WriteAllText(config, "<configuration xmlns=\"urn:x\"><system.web /></configuration>");
                Assert.Equal("设置失败！web.config文件的缺少httpRuntime节点！", Span(PostBack("/Sys/LccUpdate4.aspx", page, click), "lbUpdate4Msg"));
                File.Delete(config);
                Assert.Equal("设置失败！根目录下web.config不存在！", Span(PostBack("/Sys/LccUpdate4.aspx", page, click), "lbUpdate4Msg"));
            }
            finally
            {
                File.Copy(Path.Combine(Source, "schoolUpdateSubPlate/root/web.config"), config, true);
            }
        }

        [Fact]
        public void UpdateInfoShowsTaskLogs()
        {
            // The page is given BD ending in .0 and reads the logs from the matching .1 folder.
            string task = "20240101.5.2.7.info.1";
            string dir = Path.Combine(Root, "BackUp", task);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "DownLog.txt"), "下载成功\r\n");
            // UnZipLog's AllCount=1 is shown as "共1个文件", and a ClearLog holding only a newline
            // counts as finished, setting hdIsOver to 1.
            File.WriteAllText(Path.Combine(dir, "UnZipLog.txt"), "100 WebSite/a.txt(2024)\r\nAllCount=1\r\n");
            File.WriteAllText(Path.Combine(dir, "ClearLog.txt"), "\n");
            string page = Get("/Sys/UpdateInfo.aspx?BD=20240101.5.2.7.info.0");
            Assert.StartsWith("下载成功", Span(page, "lbDown"));
            Assert.StartsWith("共1个文件", Span(page, "lbUnZip"));
            Assert.Equal("文件整理完成", Span(page, "lbClear"));
            Assert.Equal("1", Hidden(page, "hdIsOver"));

            // A BD with no matching folder gets the not-found message.
            Assert.Contains("对不起，找不到指定的更新目录！", Get("/Sys/UpdateInfo.aspx?BD=20240101.9.9.9.none.0"));
        }

        [Fact]
        public void FileLinksNeedSameHostReferrer()
        {
            Directory.CreateDirectory(Path.Combine(Root, "WebSite", "file"));
            File.WriteAllText(Path.Combine(Root, "WebSite", "file", "doc.txt"), "content");
            // A request with no referrer and one from a foreign host are both refused, while a
            // referrer on the site's own Url receives the file.
            using (HttpWebResponse r = Send("/file/doc.txt", null, null))
                Assert.Contains("不能从外部链接", new StreamReader(r.GetResponseStream()).ReadToEnd());
            using (HttpWebResponse r = Send("/file/doc.txt", null, null, "http://elsewhere.example/page"))
                Assert.Contains("不能从外部链接", new StreamReader(r.GetResponseStream()).ReadToEnd());
            using (HttpWebResponse r = Send("/file/doc.txt", null, null, Url + "/Sys/LccIndex.aspx"))
                Assert.Equal("content", new StreamReader(r.GetResponseStream()).ReadToEnd());
        }
    }
}
