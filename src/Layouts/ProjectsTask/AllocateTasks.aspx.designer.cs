namespace ProjectsTask.Layouts.ProjectsTask
{
    public partial class AllocateTasks
    {
        protected global::System.Web.UI.WebControls.Label lblMessage;
        protected global::System.Web.UI.WebControls.Label lblDocumentName;
        protected global::System.Web.UI.WebControls.Label lblDocumentNameValue;
        protected global::System.Web.UI.WebControls.Label lblReviewers;
        protected global::Microsoft.SharePoint.WebControls.PeopleEditor peReviewers;
        protected global::System.Web.UI.WebControls.Label lblEditors;
        protected global::Microsoft.SharePoint.WebControls.PeopleEditor peEditors;
        protected global::System.Web.UI.WebControls.Label lblReviewDeadline;
        protected global::Microsoft.SharePoint.WebControls.DateTimeControl dtReviewDeadline;
        protected global::System.Web.UI.WebControls.Label lblComments;
        protected global::Microsoft.SharePoint.WebControls.InputFormTextBox txtComments;
        protected global::System.Web.UI.WebControls.Label lblComplete;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divComplete;
        protected global::System.Web.UI.WebControls.TextBox txtPerComplete;
        protected global::System.Web.UI.WebControls.RangeValidator rvPerComplete;
        protected global::System.Web.UI.WebControls.ImageButton imbSubmit;
        protected global::System.Web.UI.WebControls.ImageButton imbCancel;
    }
}
