/*
 * Offers one action that edits the site's root web.config. It loads the file, requires a
 * configuration root element with a non-empty xmlns attribute, and finds
 * configuration/system.web/httpRuntime in that namespace. It then sets the element's
 * requestValidationMode attribute to 2.0. Each failed check, and any exception from loading or
 * saving, becomes the reason shown after the failure text; an empty reason shows success.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using System.IO;
using System.Xml;

namespace schoolUpdateSubPlate.Sys
{
    public class LccUpdate4 : System.Web.UI.Page
    {
        protected HtmlForm form1;
        protected Label lbUnitFullName;
        protected Label lbSN;
        protected Label lbUserName;
        protected HyperLink hlIndex;
        protected LinkButton lbnLogout;
        protected LinkButton lbnUpdate4;
        protected Label lbUpdate4Msg;

        protected void Page_Load(object sender, EventArgs e)
        {
            LccMethod.AssignUser_Check();  //验证登录

            if (!IsPostBack)
            {
                lbUserName.Text = LccMethod.CurrentAssignUserName;
                Random r = new Random();
                hlIndex.NavigateUrl = "LccIndex.aspx?RD=" + r.Next(1000000, 9999999);

                if (LccMethod.SetupHID > 0)
                {
                    lbUnitFullName.Text =LccMethod.SetupUnitFullName;
                    lbSN.Text = LccMethod.SN;
                }
            }
        }

        protected void lbnUpdate4_Click(object sender, EventArgs e)
        {
            string sErrorMsg = "";
            // ToolMethod.WebSitePath is joined with a backslash, so the file checked is the
            // web.config directly inside that folder.
            string sConfigFile = ToolMethod.WebSitePath + "\\web.config";
            if (!File.Exists(sConfigFile))
            {
                sErrorMsg = "根目录下web.config不存在！";
            }
            else
            {
                try
                {
                    XmlDocument xd = new XmlDocument();
                    // With no resolver, external DTDs or entities referenced by the file are not
                    // fetched while loading.
                    xd.XmlResolver = null;
                    xd.Load(sConfigFile);
                    if (xd.DocumentElement.LocalName != "configuration")
                    {
                        sErrorMsg = "web.config文件应该以configuration为根节点！";
                    }
                    else
                    {
                        if (xd.DocumentElement.GetAttribute("xmlns").Length <= 0)
                        {
                            sErrorMsg = "web.config文件的根节点缺少命名空间！";
                        }
                        else
                        {
                            string ns = xd.DocumentElement.GetAttribute("xmlns");
                            XmlNamespaceManager xnm = new XmlNamespaceManager(xd.NameTable);
                            // Elements in a default namespace cannot be matched by unprefixed
                            // XPath names, so the root's namespace is bound to prefix "a" for the
                            // query.
                            xnm.AddNamespace("a", ns);
                            XmlNode xn = xd.DocumentElement.SelectSingleNode("/a:configuration/a:system.web/a:httpRuntime", xnm);
                            if (xn == null)
                            {
                                sErrorMsg = "web.config文件的缺少httpRuntime节点！";
                            }
                            else
                            {
                                // The attribute is written only when it differs from "2.0", which
                                // includes the case where it is missing.
                                if (((XmlElement)xn).GetAttribute("requestValidationMode") != "2.0")
                                {
                                    ((XmlElement)xn).SetAttribute("requestValidationMode", "2.0");
                                }
                            }

                            xd.Save(sConfigFile);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, such as malformed XML or a file that cannot be written,
                    // replaces the reason with the exception's message.
                    sErrorMsg = ex.Message;
                }
            }

            // sErrorMsg stays empty only when every step succeeded.
            if (sErrorMsg.Length <= 0)
            {
                lbUpdate4Msg.Text = "设置成功！";
            }
            else
            {
                lbUpdate4Msg.Text = "设置失败！" + sErrorMsg;
            }
        }

        protected void lbnLogout_Click(object sender, EventArgs e)
        {
            LccMethod.AssignUser_Logout();
            Random r = new Random();
            Response.Redirect("LccLogin.aspx?RD=" + r.Next(1000000, 9999999));
        }
    }
}
