namespace schoolUpdateSubPlate.Sys
{
    public partial class LccUpdateBase
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label lbUnitFullName;
        protected global::System.Web.UI.WebControls.Label lbSN;
        protected global::System.Web.UI.WebControls.Label lbUserName;
        protected global::System.Web.UI.WebControls.HyperLink hlIndex;
        protected global::System.Web.UI.WebControls.LinkButton lbnLogout;
        protected global::System.Web.UI.WebControls.DropDownList ddlVersion;
        protected global::System.Web.UI.WebControls.ImageButton btnDownAndDO;
        protected global::System.Web.UI.WebControls.Label lbLog;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden hdWebSitePath;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden hdBD;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden hdState;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl ifStepInfo;
    }
}
