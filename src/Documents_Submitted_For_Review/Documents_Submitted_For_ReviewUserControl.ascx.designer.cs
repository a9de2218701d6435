namespace ProjectsTask.Documents_Submitted_For_Review
{
    public partial class Documents_Submitted_For_ReviewUserControl
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divTaskChkb;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divNoRec;

        protected global::System.Web.UI.UpdatePanel TaskGridUpdtPnl;

        protected global::System.Web.UI.WebControls.GridView dtgNotifactionDetails;
    }
}
