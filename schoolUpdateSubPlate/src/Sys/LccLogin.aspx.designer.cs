namespace schoolUpdateSubPlate.Sys
{
    public partial class LccLogin
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.HtmlControls.HtmlInputText tbLoginID;
        protected global::System.Web.UI.HtmlControls.HtmlInputText tbLoginID2;
        protected global::System.Web.UI.HtmlControls.HtmlInputText tbPassword;
        protected global::System.Web.UI.HtmlControls.HtmlInputPassword tbPassword2;
        protected global::System.Web.UI.WebControls.ImageButton imgLogin;
        protected global::System.Web.UI.WebControls.Label lbMsg;
    }
}
