using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.ComponentModel;

namespace ProjectsTask.Documents_Submitted_For_Review
{
    [ToolboxItemAttribute(false)]
    public class Documents_Submitted_For_Review : System.Web.UI.WebControls.WebParts.WebPart
    {
        // Visual Studio might automatically update this path when you change the Visual Web Part project item.
        private const string _ascxPath = @"~/_CONTROLTEMPLATES/ProjectsTask/Documents Submitted For Review/Documents Submitted For ReviewUserControl.ascx";

        // Mono's WebPart throws from Direction when it renders; the part has no direction of its own.
        public override ContentDirection Direction { get { return ContentDirection.NotSet; } set { } }

        /// <summary>
        /// The user control at _ascxPath holds the entire UI. This part only hosts it.
        /// </summary>
        protected override void CreateChildControls()
        {
            Control control = Page.LoadControl(_ascxPath);
            Controls.Add(control);
        }
    }
}
