/*
 * Helpers for SharePoint pages that talk to the browser and to people pickers. MessageBox writes a
 * client script that shows an alert, can close the hosting dialog, and then reloads the page. The
 * other three methods turn a PeopleEditor's resolved entities into comma-separated logins or into
 * user field values, or turn stored user field text back into a comma-separated string. The class
 * holds no state, so each call stands alone.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Script.Serialization;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
namespace ProjectsTask
{
    public class Common
    {
        public void MessageBox(string msg, Page currentPage, bool isClose)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("<script language='javascript'>");
            // Serializing msg gives a quoted and escaped JavaScript string literal, so quotes or
            // line breaks in the message cannot end the alert call. A null message becomes an
            // empty one.
            sb.Append("alert(" + new JavaScriptSerializer().Serialize(msg ?? string.Empty) + ");");
            if (isClose)
            {
                sb.Append("window.frameElement.commitPopup();");
            }
            // Setting href to itself reloads the page with a GET request, so the form is not
            // posted a second time.
            sb.Append("window.location.href = window.location.href;");
            sb.Append("</script>");

            // The block is registered under this type and the key "MyScript". The
            // ClientScriptManager keeps only the first block for a key in each request, so a
            // second MessageBox call on the same page adds nothing.
            currentPage.ClientScript.RegisterClientScriptBlock(this.GetType(), "MyScript", sb.ToString());
        }

        public string GetPickerUserLogin(PeopleEditor peControl)
        {
            string UserName = string.Empty;
            string userLogins = string.Empty;
            int i = 0;
            // With no resolved entities the method returns an empty string.
            if (peControl.ResolvedEntities.Count > 0)
            {
                for (i = 0; i < peControl.ResolvedEntities.Count; i++)
                {
                    string strname = string.Empty;
                    PickerEntity pickerItem = (PickerEntity) peControl.ResolvedEntities[i];

                    strname = pickerItem.Key;
                    // A forms-based key keeps only the text after its last '|': a key ending in
                    // "f|sqlmember|user1" gives "user1". Any other key is used whole.
                    if (strname.Contains("f|sqlmember|"))
                    {
                        string loginPart = strname.Substring(strname.LastIndexOf('|'));
                        strname = (loginPart.Trim('|')).Trim();
                    }
                    else
                        strname = pickerItem.Key;

                    userLogins = userLogins + strname + ",";
                }
                // Only the trailing comma is removed, so two entities give "a,b".
                UserName = userLogins.TrimEnd(',');
            }
            return UserName;
        }

        public SPFieldUserValueCollection GetPeopleEditorUsers(SPWeb web, PeopleEditor peControl)
        {
            SPFieldUserValueCollection fieldUsers = new SPFieldUserValueCollection();
            // Builds one value per resolved entity, in picker order. An empty picker gives an
            // empty collection.
            for (int i = 0; i <= peControl.ResolvedEntities.Count - 1; i++)
            {
                PickerEntity user = (PickerEntity)peControl.ResolvedEntities[i];
                // EnsureUser adds a person who is not yet a user of the site, so the value gets
                // that user's real ID.
                fieldUsers.Add(new SPFieldUserValue(web, web.EnsureUser(user.Key).ID, user.Key));
            }
            return fieldUsers;
        }

        public string SetPeopleEditorUsers(SPWeb web, string usersList)
        {
            string sPerson = string.Empty;
            // The collection parses the stored user field text. The text form of each value's User
            // object is appended, followed by a comma.
            SPFieldUserValueCollection fieldUsers = new SPFieldUserValueCollection(web, usersList);
            foreach (SPFieldUserValue thisUser in fieldUsers)
            {
                sPerson = sPerson + thisUser.User + ",";
            }
            if (sPerson.Length == 0)
                return sPerson;
            // Only the final comma is removed. An empty collection returns the empty string at the
            // check above.
            return sPerson.Remove(sPerson.LastIndexOf(","), 1);
        }
    }

}
