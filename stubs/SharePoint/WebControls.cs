// Stand-in for SharePoint's web controls: plain input controls that keep what is typed.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : Page { }

    public class PickerEntity
    {
        public string Key { get; set; }
        public Hashtable EntityData { get; } = new Hashtable();
    }

    // A text box of comma-separated accounts, resolved against the current web's people.
    public class PeopleEditor : TextBox
    {
        public int SharePointGroupID { get; set; }

        // The logins of the accounts that resolve; set, the accounts to show.
        public string CommaSeparatedAccounts
        {
            get { return string.Join(",", ResolvedEntities.Cast<PickerEntity>().Select(e => e.Key)); }
            set { Text = value; }
        }

        public ArrayList ResolvedEntities
        {
            get
            {
                ArrayList entities = new ArrayList();
                foreach (string account in Text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()))
                {
                    SPUser user;
                    try { user = SPContext.Current.Web.EnsureUser(account); }
                    catch (SPException) { continue; }
                    PickerEntity entity = new PickerEntity { Key = user.LoginName };
                    entity.EntityData["SPUserID"] = user.ID;
                    entities.Add(entity);
                }
                return entities;
            }
        }

        // Keeps only the accounts that resolve.
        public void Validate()
        {
            Text = CommaSeparatedAccounts;
        }
    }

    public class DateTimeControl : TextBox
    {
        public bool IsDateEmpty { get { return string.IsNullOrWhiteSpace(Text); } }

        public DateTime SelectedDate
        {
            get { return IsDateEmpty ? DateTime.MinValue : DateTime.Parse(Text, CultureInfo.InvariantCulture); }
            set { Text = value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        }
    }

    public class InputFormTextBox : TextBox { }
}
