using System;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace ProjectsTask.Example
{
    // Stands in for SharePoint's forms sign-in: an e-mail of the people directory in, its login as the forms name.
    public class SignIn : Page
    {
        protected TextBox txtEmail;
        protected Label lblError;

        protected void btnSignIn_Click(object sender, EventArgs e)
        {
            try
            {
                SPUser user = new SPSite(Global.WebApplicationUrl).RootWeb.EnsureUser(txtEmail.Text.Trim());
                FormsAuthentication.SetAuthCookie(user.LoginName, false);
                Response.Redirect(Request.QueryString["ReturnUrl"] ?? "/Documents/Forms/AllItems.aspx");
            }
            catch (SPException)
            {
                lblError.Text = "Nobody with that e-mail address is known.";
            }
        }
    }
}
