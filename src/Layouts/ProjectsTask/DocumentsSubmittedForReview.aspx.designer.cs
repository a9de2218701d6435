namespace ProjectsTask.Layouts.ProjectsTask
{
    public partial class DocumentsSubmittedForReview
    {
        protected global::System.Web.UI.UserControl UCDocumentsSubmittedForReview;
    }
}
