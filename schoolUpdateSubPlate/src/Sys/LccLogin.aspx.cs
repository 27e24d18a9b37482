/*
 * Handles the login form. The trimmed tbLoginID2 and tbPassword2 values go to
 * LccMethod.AssignUser_Login, which either succeeds, sending the user on to LccIndex.aspx, or
 * fills a message that lbMsg shows.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace schoolUpdateSubPlate.Sys
{
    public partial class LccLogin : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }

        protected void imgLogin_Click(object sender, EventArgs e)
        {
            string szUserName = this.tbLoginID2.Value.Trim();
            string szPassword = this.tbPassword2.Value.Trim();
            string szMessage = "";

            if (LccMethod.AssignUser_Login(szUserName, szPassword, out szMessage))
            {
                Random ran=new Random();
                // RD is a random seven-digit number from 1000000 to 9999998, so each redirect URL
                // differs.
                Response.Redirect("LccIndex.aspx?RD=" + ran.Next(1000000, 9999999));
            }
            else
                lbMsg.Text = szMessage;
        }
    }
}
