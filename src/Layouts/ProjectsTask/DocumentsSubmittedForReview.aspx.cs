/*
 * Code-behind for a layouts page whose Page_Load does nothing, so its content comes entirely from
 * the UCDocumentsSubmittedForReview user control.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace ProjectsTask.Layouts.ProjectsTask
{
    public partial class DocumentsSubmittedForReview : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            

        }
    }
}
