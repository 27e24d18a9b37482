/*
 * Lets a signed-in user pick a sub-plate that this setup may update, then one of that sub-plate's
 * published versions, and records the chosen update. Every request first passes
 * LccMethod.AssignUser_Check. On the first load InitSubPlate runs before InitVersion, because the
 * version query reads the selected sub-plate. Each list fill and the button click fetch the
 * allowed-update XML again from ToolMethod.AllowSubPlate_GetXD, so nothing is kept between
 * requests. The click reports its outcome through the hdState hidden field.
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
    public partial class LccUpdate : System.Web.UI.Page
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
                // A SetupHID of zero or less leaves both lists empty and the button disabled.
                if (LccMethod.SetupHID > 0)
                {//正常数据
                    lbUnitFullName.Text = LccMethod.SetupUnitFullName;
                    lbSN.Text = LccMethod.SN;

                    // WebSitePath is the folder above the application folder; a backslash is
                    // appended to it.
                    hdWebSitePath.Value = ToolMethod.WebSitePath+"\\";

                


                    InitSubPlate();
                    
                    InitVersion();
                }
                else
                {//无权限
                    
                    
                    btnDownAndDO.Enabled = false;
                }
            }
        }



        private void InitSubPlate()
        {
            XmlDocument xd = ToolMethod.AllowSubPlate_GetXD(LccMethod.SetupHID);
            XmlNodeList xnl;

            xnl = xd.DocumentElement.SelectNodes("//SubPlate");
            for (int i = 0; i < xnl.Count; i++)
            {
                // IDs 1 and 2 are left out because LccUpdateBase and LccUpdateSafe log their
                // updates under those IDs. Each kept item reads ID.Name, for example 5.Library,
                // and carries the ID as its value.
                if (xnl[i].Attributes["SubPlate_ID"].Value != "1" && xnl[i].Attributes["SubPlate_ID"].Value != "2")//去除基础平台和安全升级
                {
                    ListItem item = new ListItem();
                    item.Text = xnl[i].Attributes["SubPlate_ID"].Value + "." + xnl[i].Attributes["SubPlateName"].Value;
                    item.Value = xnl[i].Attributes["SubPlate_ID"].Value;
                    ddlSubPlate.Items.Add(item);
                }
            }
        }


        private void InitVersion()
        {
            // The list is cleared first because this runs again on every sub-plate change.
            ddlVersion.Items.Clear();

            if (ddlSubPlate.Items.Count > 0)
            {
                XmlDocument xd = ToolMethod.AllowSubPlate_GetXD(LccMethod.SetupHID);
                // SelectedValue is the first item's ID when nothing has been chosen yet. Each
                // version item reads PublishNo.PublishName(FileSize) and carries PublishNo as its
                // value.
                XmlNodeList xnl = xd.DocumentElement.SelectNodes("/Welsara/SubPlate[@SubPlate_ID=" + ddlSubPlate.SelectedValue + "]/Publish");
                for (int i = 0; i < xnl.Count; i++)
                {
                        this.ddlVersion.Items.Add(new ListItem(xnl[i].Attributes["PublishNo"].Value + "." + xnl[i].Attributes["PublishName"].Value + "(" + xnl[i].Attributes["FileSize"].Value + ")", xnl[i].Attributes["PublishNo"].Value));
                }
            }

            if (ddlVersion.Items.Count > 0)
                btnDownAndDO.Enabled = true;
            else
                btnDownAndDO.Enabled = false;

            // Shows the newest logged update for the selected sub-plate, or nothing when there are
            // no sub-plates.
            lbLog.Text = ddlSubPlate.Items.Count > 0 ? ToolMethod.LastUpdateLog_Get(int.Parse(ddlSubPlate.SelectedValue)) : "";
        }




        protected void ddlSubPlate_SelectedIndexChanged(object sender, EventArgs e)
        {
            InitVersion();
        }
        protected void ddlVersion_SelectedIndexChanged(object sender, EventArgs e)
        {
            
        }



        protected void btnDownAndDO_Click(object sender, EventArgs e)
        {
            // The controls stay disabled in the returned page, whatever the outcome.
            ddlSubPlate.Enabled = false;
            ddlVersion.Enabled = false;
            btnDownAndDO.Enabled = false;

            int SubPlate_ID = int.Parse(ddlSubPlate.SelectedValue);
            int PublishNo = int.Parse(ddlVersion.SelectedValue);

            XmlDocument xd = ToolMethod.AllowSubPlate_GetXD(LccMethod.SetupHID);
            // The chosen publish must still be offered in the freshly fetched XML; if it is gone,
            // hdState becomes 0 and nothing is logged.
            XmlNode xn = xd.DocumentElement.SelectSingleNode("//SubPlate[@SubPlate_ID=" + SubPlate_ID + "]/Publish[@PublishNo=" + PublishNo + "]");
            if (xn != null)
            {


                // hdBD names a folder under BackUp. BackupDir_Get returns null when that name
                // resolves outside BackUp, which also ends the click with hdState 0.
                string szDir = ToolMethod.BackupDir_Get(hdBD.Value);
                if (szDir == null)
                {
                    hdState.Value = "0";
                    return;
                }
                if (!System.IO.Directory.Exists(szDir)) System.IO.Directory.CreateDirectory(szDir);

                // The sub-plate name comes from the Publish node's parent SubPlate element.
                ToolMethod.UpdateLog_Add(SubPlate_ID, xn.ParentNode.Attributes["SubPlateName"].Value, int.Parse(xn.Attributes["PublishNo"].Value), xn.Attributes["PublishName"].Value, hdBD.Value);


                hdState.Value = "1";
            }
            else
            {
                hdState.Value = "0";
            }

        }

        protected void lbnLogout_Click(object sender, EventArgs e)
        {
            LccMethod.AssignUser_Logout();
            Random ran = new Random();
            Response.Redirect("LccLogin.aspx?RD=" + ran.Next(1000000, 9999999).ToString());
        }

    }
}
