/*
 * Mirrors LccUpdateBase for the versions from ToolMethod.SafetyPromotePublish_GetXD; the
 * last-update label and the log entry both use sub-plate ID 2. Every request passes
 * LccMethod.AssignUser_Check first, the list is built only on the first load, and the click
 * reports 0 or 1 in hdState.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;

namespace schoolUpdateSubPlate.Sys
{
    public partial class LccUpdateSafe : System.Web.UI.Page
    {



        protected void Page_Load(object sender, EventArgs e)
        {
            LccMethod.AssignUser_Check();
            if (!IsPostBack)
            {
                
                //登陆用户
                lbUserName.Text = LccMethod.CurrentAssignUserName;
                Random ran = new Random();
                hlIndex.NavigateUrl = "LccIndex.aspx?RD=" + ran.Next(1000000, 9999999).ToString();
                if (LccMethod.SetupHID > 0)
                {//正常数据
                    lbUnitFullName.Text = LccMethod.SetupUnitFullName;
                    lbSN.Text = LccMethod.SN;

                }

                hdWebSitePath.Value = ToolMethod.WebSitePath+"\\";

                InitVersion();

                lbLog.Text = ToolMethod.LastUpdateLog_Get(2);
            }
        }

        private void InitVersion()
        {          
                XmlDocument xd = ToolMethod.SafetyPromotePublish_GetXD();
                XmlNodeList xnl = xd.DocumentElement.SelectNodes("/Welsara/Publish");
                for (int i = 0; i < xnl.Count; i++)
                {
                    this.ddlVersion.Items.Add(new ListItem(xnl[i].Attributes["PublishNo"].Value + "." + xnl[i].Attributes["PublishName"].Value + "(" + xnl[i].Attributes["FileSize"].Value + ")", xnl[i].Attributes["PublishNo"].Value));
                }

                // With no versions the button stays disabled, as happens when the fetch fails and
                // the empty Welsara fallback comes back.
                if (ddlVersion.Items.Count > 0)
                    btnDownAndDO.Enabled = true;
                else
                    btnDownAndDO.Enabled = false;
            
        }


        protected void ddlVersion_SelectedIndexChanged(object sender, EventArgs e)
        {
            
        }



        protected void btnDownAndDO_Click(object sender, EventArgs e)
        {
            ddlVersion.Enabled = false;
            btnDownAndDO.Enabled = false;

            int PublishNo = int.Parse(ddlVersion.SelectedValue);
            string szBaseName = ddlVersion.SelectedItem.Text;
            // Same parsing as LccUpdateBase: the name is the text between the first '.' and the
            // last '(' of PublishNo.PublishName(FileSize).
            szBaseName = szBaseName.Substring(szBaseName.IndexOf('.') + 1, szBaseName.LastIndexOf('(') - szBaseName.IndexOf('.') - 1);

            // A null folder means hdBD resolved outside BackUp; then no directory is created and
            // nothing is logged.
            string szDir = ToolMethod.BackupDir_Get(hdBD.Value);
            if (szDir == null)
            {
                hdState.Value = "0";
                return;
            }
            if (!System.IO.Directory.Exists(szDir)) System.IO.Directory.CreateDirectory(szDir);

            // ID 2 matches LastUpdateLog_Get(2) in Page_Load, and it is one of the IDs that
            // LccUpdate leaves out of its list.
            ToolMethod.UpdateLog_Add(2, "安全升级", PublishNo, szBaseName, hdBD.Value);


            hdState.Value = "1";

        }

        protected void lbnLogout_Click(object sender, EventArgs e)
        {
            LccMethod.AssignUser_Logout();
            Random ran = new Random();
            // Logs out and returns to the login page with a random RD value.
            Response.Redirect("LccLogin.aspx?RD=" + ran.Next(1000000, 9999999).ToString());
        }

    }
}
