/*
 * Handles registration in two postbacks. lbnCheck_Click joins the five serial boxes with hyphens
 * and sends the result to LccMethod.SN_Check; when the check passes, it locks the boxes and
 * reveals the unit-name, full-name and register rows. lbnReg_Click then submits the same serial
 * with both names to LccMethod.HardInfo_Reg. The hdTitle hidden value is set on first load when
 * LccMethod.RegErrorID is 1 and carries across postbacks. It decides whether a successful
 * registration continues to LccGet.aspx or returns to LccIndex.aspx.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using System.Xml;

namespace schoolUpdateSubPlate.Sys
{
    public class LccReg : System.Web.UI.Page
    {
        protected HtmlForm form1;
        protected HtmlInputHidden hdTitle;
        protected Label lbUnitFullName;
        protected Label lbSN;
        protected Label lbUserName;
        protected HyperLink hlIndex;
        protected LinkButton lbnLogout;
        protected HtmlInputText tbSN1;
        protected HtmlInputText tbSN2;
        protected HtmlInputText tbSN3;
        protected HtmlInputText tbSN4;
        protected HtmlInputText tbSN5;
        protected LinkButton lbnCheck;
        protected Label lbCheckMsg;
        protected HtmlTableRow trUnitName;
        protected HtmlInputText tbUnitName;
        protected HtmlTableRow trUnitFullName;
        protected HtmlInputText tbUnitFullName;
        protected HtmlGenericControl spanUnitFullName;
        protected HtmlTableRow trReg;
        protected LinkButton lbnReg;
        protected Label lbRegMsg;

        /// <summary>
        /// Random value for the redirect query strings; it is redrawn on every request, postbacks
        /// included.
        /// </summary>
        public int RD = -1;

        protected void Page_Load(object sender, EventArgs e)
        {
            LccMethod.AssignUser_Check();  //验证登录

            Random r = new Random();
            RD = r.Next(1000000, 9999999);

            if (!IsPostBack)
            {
                lbUserName.Text = LccMethod.CurrentAssignUserName;
                hlIndex.NavigateUrl = "LccIndex.aspx?RD=" + r.Next(1000000, 9999999);

                if (LccMethod.SetupHID > 0)
                {
                    lbUnitFullName.Text =LccMethod.SetupUnitFullName;
                    lbSN.Text = LccMethod.SN;
                }

                // With RegErrorID 1 the hidden title gets the marker value that lbnReg_Click later
                // compares against, and the register button gets a different caption.
                if (LccMethod.RegErrorID == 1)
                {
                    hdTitle.Value = "注册平台";
                    lbnReg.Text = "注册并下一步";
                }
            }
        }

        protected void lbnCheck_Click(object sender, EventArgs e)
        {
            // Example: boxes "AB", " CD ", "EF", "GH", "IJ" give "AB-CD-EF-GH-IJ"; each part is
            // trimmed, and empty boxes still leave their hyphens.
            string sSN=tbSN1.Value.Trim() + "-" + tbSN2.Value.Trim() + "-" + tbSN3.Value.Trim() + "-" + tbSN4.Value.Trim() + "-" + tbSN5.Value.Trim();
            XmlDocument xd = LccMethod.SN_Check(sSN);
            string sErrorID = xd.DocumentElement.GetAttribute("ErrorID");
            // An absent or empty ErrorID attribute on the returned root counts as a failed check
            // and shows a fixed red message.
            if (sErrorID.Length <= 0)
            {
                lbCheckMsg.Text = "序列号检测失败！";
                lbCheckMsg.ForeColor = System.Drawing.Color.Red;
            }
            else
            {
                // A positive ErrorID shows the ErrorMsg attribute from the response; zero or a
                // negative value passes the check.
                if (int.Parse(sErrorID) > 0)
                {
                    lbCheckMsg.Text = xd.DocumentElement.GetAttribute("ErrorMsg");
                    lbCheckMsg.ForeColor = System.Drawing.Color.Red;
                }
                else
                {
                    lbCheckMsg.Text = "检测通过！";
                    lbCheckMsg.ForeColor = System.Drawing.Color.Green;

                    //设置输入禁用
                    tbSN1.Disabled = true;
                    tbSN2.Disabled = true;
                    tbSN3.Disabled = true;
                    tbSN4.Disabled = true;
                    tbSN5.Disabled = true;

                    trUnitName.Visible = true;
                    trUnitFullName.Visible = true;
                    trReg.Visible = true;

                    tbUnitFullName.Value = xd.DocumentElement.GetAttribute("UnitFullName");  //当前SN对应的机构全称
                    // A full name returned with the serial is locked in its box and the note span
                    // is hidden; without one the box stays editable and the span is shown.
                    if (tbUnitFullName.Value.Length > 0)
                    {
                        tbUnitFullName.Disabled = true;
                        spanUnitFullName.Visible = false;
                    }
                    else
                    {
                        tbUnitFullName.Disabled = false;
                        spanUnitFullName.Visible = true;
                    }
                }
            }
        }

        protected void lbnReg_Click(object sender, EventArgs e)
        {
            string sSN = tbSN1.Value.Trim() + "-" + tbSN2.Value.Trim() + "-" + tbSN3.Value.Trim() + "-" + tbSN4.Value.Trim() + "-" + tbSN5.Value.Trim();
            string sUnitName = tbUnitName.Value.Trim();
            string sUnitFullName = tbUnitFullName.Value.Trim();
            string sErrorMsg = "";

            // HardInfo_Reg reports failure by returning false with the reason in sErrorMsg, which
            // is shown in red; on success the hdTitle marker picks the redirect target.
            if (!LccMethod.HardInfo_Reg(sSN, sUnitName, sUnitFullName, out sErrorMsg))
            {
                lbRegMsg.Text = sErrorMsg;
                lbRegMsg.ForeColor = System.Drawing.Color.Red;
            }
            else
            {
                if (hdTitle.Value == "注册平台") Response.Redirect("LccGet.aspx?RD=" + RD);
                else Response.Redirect("LccIndex.aspx?RD=" + RD);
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
