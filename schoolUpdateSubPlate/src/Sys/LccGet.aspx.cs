/*
 * Shows the licence-retrieval page. After the login check, and only when LccMethod.SetupHID is
 * positive, it fills the header with the user, unit and serial number and lists the sub-plates
 * from LccMethod in a repeater. Clicking a sub-plate loads its detail XML into the Xml control.
 * The get button calls LccMethod.Licence_Get, clears LccMethod.LccCache on success and redirects
 * to LccUpdate.aspx.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using System.Xml;
using System.Data;

namespace schoolUpdateSubPlate.Sys
{
    public class LccGet : System.Web.UI.Page
    {
        protected HtmlForm form1;
        protected Label lbUnitFullName;
        protected Label lbSN;
        protected Label lbUserName;
        protected HyperLink hlIndex;
        protected LinkButton lbnLogout;
        protected HtmlInputHidden hdSubPlateCount;
        protected Repeater rpSubPlate;
        protected System.Web.UI.WebControls.Xml xmlSubPlateDetail;
        protected LinkButton lbnGet;
        protected Label lbGetMsg;

        protected void Page_Load(object sender, EventArgs e)
        {
            LccMethod.AssignUser_Check();  //验证登录

            if (!IsPostBack)
            {
                lbUserName.Text = LccMethod.CurrentAssignUserName;
                Random r = new Random();
                // The RD value, from 1000000 to 9999998, gives the home link a different query
                // string on each load.
                hlIndex.NavigateUrl = "LccIndex.aspx?RD=" + r.Next(1000000, 9999999);

                if (LccMethod.SetupHID > 0)
                {
                    lbUnitFullName.Text = LccMethod.SetupUnitFullName;
                    lbSN.Text = LccMethod.SN;
                    lbnGet.Enabled = true;

                    DataTable dt = LccMethod.SubPlate_GetList();
                    // The row count is kept in a hidden input on the page; with zero rows the
                    // repeater binds empty and the value is 0.
                    hdSubPlateCount.Value = dt.Rows.Count.ToString();
                    rpSubPlate.DataSource = dt;
                    rpSubPlate.DataBind();
                }
                else
                {
                    // Without a positive SetupHID the get button stays disabled and a red message
                    // is shown instead of the list.
                    lbnGet.Enabled = false;
                    lbGetMsg.Text = "请先注册平台！";
                    lbGetMsg.ForeColor = System.Drawing.Color.Red;
                }
            }
        }

        protected void rpSubPlate_ItemCommand(object sender, RepeaterCommandEventArgs e)
        {
            // Header and footer items have ItemIndex -1, so only data rows go on.
            if (e.Item.ItemIndex < 0) return;

            Label lbSubPlateID = (Label)e.Item.FindControl("lbSubPlateID");
            LinkButton lbnSubPlate = (LinkButton)e.Item.FindControl("lbnSubPlate");

            if (lbSubPlateID != null && lbnSubPlate != null)
            {
                // The sub-plate ID comes from the label text in the clicked row, and its name from
                // the link button text.
                int _SubPlate_ID = int.Parse(lbSubPlateID.Text);
                string _SubPlate_Name = lbnSubPlate.Text;

                XmlDocument xd = LccMethod.SubPlateDetail_GetXD(_SubPlate_ID);
                // The clicked name is added as a SubPlateName attribute on the returned document's
                // root, so the Xml control shows it with the details.
                xd.DocumentElement.SetAttribute("SubPlateName", _SubPlate_Name);
                xmlSubPlateDetail.XPathNavigator = xd.CreateNavigator();
                xmlSubPlateDetail.Visible = true;
            }
        }

        protected void lbnGet_Click(object sender, EventArgs e)
        {
            string sErrorMsg="";
            if (LccMethod.Licence_Get(out sErrorMsg))
            {
                // LccCache is cleared only after Licence_Get succeeds; on failure the error text
                // is shown in red and nothing is cleared.
                LccMethod.LccCache.ClearCache();
                Random r = new Random();
                Response.Redirect("LccUpdate.aspx?RD=" + r.Next(1000000, 9999999));
            }
            else
            {
                lbGetMsg.Text = sErrorMsg;
                lbGetMsg.ForeColor = System.Drawing.Color.Red;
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
