/*
 * Builds the home menu. After the login check it shows the user, and only if bin\BasePlate.dll
 * exists under the application path does it set the register link and read LccMethod.RegErrorID. A
 * RegErrorID of zero fills the registration table and turns on every feature link with its active
 * image; a nonzero value leaves those links as the markup defines them and may show
 * LccMethod.RegErrorMsg. Licence warnings depend on LccMethod.LicenceErrorID, and all feature
 * links share one RD value drawn per request.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using System.IO;

namespace schoolUpdateSubPlate.Sys
{
    public class LccIndex : System.Web.UI.Page
    {
        protected HtmlForm form1;
        protected Label lbUnitFullName2;
        protected Label lbSN2;
        protected Label lbUserName;
        protected HyperLink hlIndex;
        protected LinkButton lbnLogout;
        protected HtmlTable tableRegInfo;
        protected Label lbUnit_ID;
        protected Label lbRegDate;
        protected Label lbUnitName;
        protected Label lbRegUserName;
        protected Label lbUnitFullName;
        protected Label lbGetDate;
        protected Label lbHID;
        protected Label lbLicenceDate;
        protected Label lbSN;
        protected Label lbErrorMsg;
        protected HtmlImage imgUpdateBase;
        protected Label lbUpdateBase;
        protected HtmlAnchor aReg;
        protected HtmlImage imgReg;
        protected Label lbReg;
        protected HtmlAnchor aGet;
        protected HtmlImage imgGet;
        protected HtmlAnchor aUpdate;
        protected HtmlImage imgUpdate;
        protected HtmlAnchor aMenu;
        protected HtmlImage imgMenu;
        protected HtmlAnchor aProxy;
        protected HtmlImage imgProxy;
        protected HtmlAnchor aVolume;
        protected HtmlImage imgVolume;
        protected HtmlAnchor aRobot;
        protected HtmlImage imgRobot;
        protected HtmlAnchor aSet;
        protected HtmlImage imgSet;
        protected HtmlAnchor aSafe;
        protected HtmlImage imgSafe;
        protected HtmlAnchor a;
        protected HtmlImage img1;

        /// <summary>
        /// Public random value appended to page links as RD; it is -1 until Page_Load sets it on
        /// every request, postbacks included.
        /// </summary>
        public int RD = -1;

        protected void Page_Load(object sender, EventArgs e)
        {
            LccMethod.AssignUser_Check();  //验证登录

            Random r = new Random();
            // One RD draw per request is shared by every feature link; the home link below takes a
            // separate draw.
            RD = r.Next(1000000, 9999999);

            if (!IsPostBack)
            {
                lbUserName.Text = LccMethod.CurrentAssignUserName;
                hlIndex.NavigateUrl = "LccIndex.aspx?RD=" + r.Next(1000000, 9999999);

                //注册平台
                if (File.Exists(ToolMethod.PathApplicationPhyFull + "bin\\BasePlate.dll"))
                {
                    // The register image and link are set only when BasePlate.dll is present in
                    // the bin folder; otherwise nothing below runs and the links keep their markup
                    // state.
                    imgReg.Src = "images/0_03.jpg";
                    aReg.HRef = "LccReg.aspx?RD=" + RD;
                    int regErrorID = LccMethod.RegErrorID;
                    // Only a RegErrorID of 0 shows the registration table and links every feature
                    // page.
                    if (regErrorID == 0)
                    {
                        lbUnitFullName2.Text = LccMethod.SetupUnitFullName;
                        lbSN2.Text = LccMethod.SN;
                        tableRegInfo.Visible = true;
                        lbUnit_ID.Text = LccMethod.SetupUnit_ID.ToString();
                        lbUnitName.Text = LccMethod.SetupUnitName;
                        // The second full-name and serial labels copy the values just placed in
                        // the header labels instead of reading LccMethod again.
                        lbUnitFullName.Text =lbUnitFullName2.Text;
                        lbHID.Text = LccMethod.SetupHID.ToString();
                        lbSN.Text = lbSN2.Text;
                        lbRegDate.Text = LccMethod.RegDate;
                        lbRegUserName.Text = LccMethod.RegUserName;
                        lbGetDate.Text = LccMethod.GetDate;
                        lbLicenceDate.Text = LccMethod.ExpireDate;

                        // Once registration info is shown, the register link caption changes to
                        // the re-register text.
                        lbReg.Text = "重新注册平台";
                        imgGet.Src = "images/0_06.jpg";
                        aGet.HRef = "LccGet.aspx?RD=" + RD;
                        imgUpdate.Src = "images/0_08.jpg";
                        aUpdate.HRef = "LccUpdate.aspx?RD=" + RD;
                        imgMenu.Src = "images/0_10.jpg";
                        aMenu.HRef = "LccMenu.aspx?RD=" + RD;

                        imgProxy.Src = "images/0_16.jpg";
                        aProxy.HRef = "LccProxy.aspx?RD=" + RD;
                        imgVolume.Src = "images/0_20.jpg";
                        aVolume.HRef = "LccVolume.aspx?RD=" + RD;
                        imgRobot.Src = "images/0_14.png";
                        aRobot.HRef = "LccRobot.aspx?RD=" + RD;
                        imgSet.Src = "images/0_12.jpg";
                        aSet.HRef = "LccSet.aspx?RD=" + RD;
                        imgSafe.Src = "images/0_22.png";
                        aSafe.HRef = "LccUpdateSafe.aspx?RD=" + RD;
                        img1.Src = "images/0_24.png";
                        a.HRef = "LccUpdate4.aspx?RD=" + RD;

                        int errorid = LccMethod.LicenceErrorID;
                        // Only licence error IDs 1 and 3 show LccMethod.LicenceErrorMsg; any other
                        // value, 0 included, leaves the message label unchanged.
                        if (errorid == 1 || errorid == 3)
                        {
                            lbErrorMsg.Text = LccMethod.LicenceErrorMsg;
                        }
                    }
                    else
                    {
                        // A RegErrorID of 1 shows no message here; any other nonzero value shows
                        // LccMethod.RegErrorMsg.
                        if (regErrorID != 1) lbErrorMsg.Text = LccMethod.RegErrorMsg;
                    }
                }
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
