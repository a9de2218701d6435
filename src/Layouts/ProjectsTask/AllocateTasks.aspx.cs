/*
 * Lets a user assign review work for one document in a list. The page stores reviewers, editors, a
 * deadline, comments and a percent complete in the "Allocated Tasks" list, then emails the people
 * chosen. On first load, Page_Load copies the list GUID, list URL and item id from the query
 * string into ViewState. FetchInputFileDetails then adds the document's name, author email and
 * title, and PopulateDocumentDetails fills the form from any existing task for that document. On
 * submit, imbSubmit_Click reads those ViewState values back, saves the task, mirrors the
 * percentage onto the document and, unless it is "100", sends mail, so a submit depends on the
 * first request having stored them.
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
    public partial class AllocateTasks : LayoutsPageBase
    {
        #region Variable Declaration
        /// <summary>
        /// These fields hold values read from the form during a single submit; a new page instance
        /// serves each request, so anything that must survive to the postback is kept in ViewState
        /// instead.
        /// </summary>
        string reviewer;
        string editor;
        string comments;
        string complete;
        string taskAllocatedBy;
        DateTime reviewDeadline;
        Common objCommon;
        #endregion

        #region Page Load
        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs only on the first request; on postbacks the controls keep their own state and
            // the document details come back from ViewState.
            if (!IsPostBack)
            {
                try
                {
                    objCommon = new Common();
                    string id = "";
                    string itemId = "";

                    // A missing "List" or "ItemId" parameter makes ToString throw here, which the
                    // catch below absorbs, leaving the form unfilled.
                    id = Request.QueryString["List"].ToString();
                    itemId = Request.QueryString["ItemId"].ToString();


                    this.ViewState["ListId"] = id;
                    this.ViewState["ListName"] = Request.QueryString["ListUrl"].ToString();

                    this.ViewState["DocumentId"] = itemId;
                    // The literal text "null" is treated as no single document selected; only the
                    // message is shown, and no document details are stored in ViewState.
                    if (itemId == "null")
                    {
                        objCommon.MessageBox("Please select a single document.", this, true);
                    }
                    else
                    {
                        // Must run before the next line and before PopulateDocumentDetails,
                        // because it stores the DocumentName both depend on; if no item matches,
                        // DocumentName stays unset and the ToString below throws, ending the load.
                        FetchInputFileDetails();

                        lblDocumentNameValue.Text = this.ViewState["DocumentName"].ToString();

                        using (SPSite site = new SPSite(SPContext.Current.Web.Url))
                        {
                            using (SPWeb web = site.OpenWeb())
                            {
                                SPGroupCollection col = web.Groups;


                                int groupId = 0;
                                // The picker scope is assigned on every pass, so both pickers end
                                // with the ID of the last group whose name contains "Members"
                                // after its first character, or 0 if none does; a group named
                                // "Members" itself gives IndexOf 0 and is not picked.
                                foreach (SPGroup group in col)
                                {
                                    if (group.Name.IndexOf("Members") > 0)
                                        groupId = group.ID;

                                    peReviewers.SharePointGroupID = groupId;
                                    peEditors.SharePointGroupID = groupId;
                                }

                            }
                        }

                        // Fills the form from a saved task, so reopening the page for a document
                        // shows its earlier allocation.
                        PopulateDocumentDetails();

                    }
                }
                catch (Exception ex)
                {

                }
            }

        }

        /// <summary>
        /// Looks up the selected item by its ID in the list given by the query string and stores
        /// its name, creator email and title in ViewState; if several items matched, the last one's
        /// values would win.
        /// </summary>
        private void FetchInputFileDetails()
        {
            Guid id = new Guid(Request.QueryString["List"].ToString());
            using (SPSite site = new SPSite(SPContext.Current.Web.Url))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPList list = web.Lists[id];
                    SPListItemCollection items;
                    SPQuery oQuery = new SPQuery();
                    // The item id is XML-escaped because it is placed inside the CAML text.
                    oQuery.Query = "<Where><Eq><FieldRef Name=\"ID\"/><Value Type=\"Integer\">" + System.Security.SecurityElement.Escape(Request.QueryString["ItemId"].ToString()) + "</Value></Eq></Where>";
                    items = list.GetItems(oQuery);

                    if (items.Count > 0)
                    {

                        for (int listIndex = 0; listIndex < items.Count; listIndex++)
                        {
                            SPListItem item = items[listIndex];
                            if (item["Name"] != null)
                                this.ViewState["DocumentName"] = item["Name"].ToString();

                            if (item["Created By"] != null)
                            {
                                // "Created By" holds a user lookup string of the form id;#name,
                                // which SPFieldUserValue parses to reach the user and their email.
                                SPFieldUserValue spFieldValue = new SPFieldUserValue(item.Web, item["Created By"] as string);
                                this.ViewState["Author"] = spFieldValue.User.Email;
                            }

                            // Title is always set, to an empty string when missing, so later
                            // ToString calls on it do not fail.
                            if (item["Title"] != null)
                                this.ViewState["Title"] = item["Title"].ToString();
                            else
                                this.ViewState["Title"] = string.Empty;
                        }
                    }


                }
            }

        }
        #endregion

        #region imbSubmit_Click
        /// <summary>
        /// Saves the allocation as an insert-or-update keyed on library GUID, library URL, document
        /// id and name, then mirrors "% Complete" onto the document and mails the assignees; it
        /// relies on ViewState written by the first page load.
        /// </summary>
        protected void imbSubmit_Click(object sender, ImageClickEventArgs e)
        {
            try
            {
                objCommon = new Common();
                Guid id = new Guid(this.ViewState["ListId"].ToString());
                // GetPickerUserLogin is only compared with "" below to decide whether to clear a
                // field; the accounts actually saved come from the pickers'
                // CommaSeparatedAccounts.
                reviewer = objCommon.GetPickerUserLogin(peReviewers);
                editor = objCommon.GetPickerUserLogin(peEditors);
                reviewDeadline = dtReviewDeadline.SelectedDate;
                comments = txtComments.Text;
                complete = txtPerComplete.Text;

                using (SPSite site = new SPSite(SPContext.Current.Web.Url))
                {

                    using (SPWeb web = site.OpenWeb())
                    {
                        // Allows the item updates below to run on this web during the postback.
                        web.AllowUnsafeUpdates = true;

                        // The list is found by title; if no "Allocated Tasks" list exists, the
                        // lookup throws and the save ends in the catch at the bottom.
                        SPList list = web.Lists["Allocated Tasks"];

                        SPQuery oQuery = new SPQuery();
                        // CAML And takes exactly two operands, so the four equality tests are
                        // nested three deep; the text values are XML-escaped before being put into
                        // the query.
                        oQuery.Query = "<Where><And><And><And><Eq><FieldRef Name=\"LibID\"/><Value Type=\"Guid\">" + id + "</Value></Eq><Eq><FieldRef Name=\"LibName\"/><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(this.ViewState["ListName"].ToString()) + "</Value></Eq></And><Eq><FieldRef Name=\"DocumentID\"/><Value Type=\"Number\">" + System.Security.SecurityElement.Escape(this.ViewState["DocumentId"].ToString()) + "</Value></Eq></And><Eq><FieldRef Name=\"Name\"/><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(this.ViewState["DocumentName"].ToString()) + "</Value></Eq></And></Where>";
                        SPListItemCollection items = list.GetItems(oQuery);

                        // An existing task for this document is overwritten in place; otherwise
                        // the else branch adds one with the same field values.
                        if (items.Count > 0)
                        {
                            for (int listIndex = 0; listIndex < items.Count; listIndex++)
                            {
                                SPListItem item = items[listIndex];
                                item["LibID"] = id;
                                item["LibName"] = this.ViewState["ListName"].ToString();
                                item["DocumentID"] = Convert.ToInt32(this.ViewState["DocumentId"].ToString());
                                item["Name"] = this.ViewState["DocumentName"].ToString();
                                if (reviewer == "")
                                {
                                    item["Reviewers"] = "";
                                }
                                else
                                {
                                    // Each account is added to the web if needed and then read
                                    // back from SiteUsers; an account that fails either step is
                                    // skipped, so the saved collection can hold fewer users than
                                    // the picker showed.
                                    string[] accounts = peReviewers.CommaSeparatedAccounts.Split(',');
                                    SPFieldUserValueCollection valuesR = new SPFieldUserValueCollection();
                                    foreach (string account in accounts)
                                    {
                                        try
                                        {
                                            web.EnsureUser(account);
                                            SPUser user = web.SiteUsers[account];
                                            SPFieldUserValue value = new SPFieldUserValue(web, user.ID, user.LoginName);
                                            valuesR.Add(value);
                                        }
                                        catch (Exception ex)
                                        { }
                                    }
                                    item["Reviewers"] = valuesR;
                                }

                                if (editor == "")
                                {
                                    item["Editors"] = "";
                                }
                                else
                                {
                                    string[] accounts = peEditors.CommaSeparatedAccounts.Split(',');
                                    SPFieldUserValueCollection valuesE = new SPFieldUserValueCollection();
                                    foreach (string account in accounts)
                                    {
                                        try
                                        {
                                            web.EnsureUser(account);
                                            SPUser user = web.SiteUsers[account];
                                            SPFieldUserValue value = new SPFieldUserValue(web, user.ID, user.LoginName);
                                            valuesE.Add(value);
                                        }
                                        catch (Exception ex)
                                        { }
                                    }
                                    item["Editors"] = valuesE;
                                }
                                // The deadline is written only when a date was chosen, so an empty
                                // control keeps an existing task's deadline unchanged.
                                if (!dtReviewDeadline.IsDateEmpty)
                                    item["Review Deadline"] = reviewDeadline;
                                item["Comments"] = comments;
                                item["% Complete"] = complete;
                                // Author must have been stored by FetchInputFileDetails; when the
                                // document had no creator value, this throws and the save ends in
                                // the catch below.
                                item["Document Author"] = this.ViewState["Author"].ToString();
                                item["Title"] = this.ViewState["Title"].ToString();
                                item.Update();

                                // The allocator's email comes from the task item's creator, so on
                                // an update it names whoever first created the task, not the
                                // current user.
                                SPFieldUserValue fieldValue = new SPFieldUserValue(item.Web, item["Created By"] as string);
                                taskAllocatedBy = fieldValue.User.Email;

                            }
                        }
                        else
                        {
                            #region Add Item
                            // New task for a document with no matching entry; the field values
                            // mirror the update branch above.
                            SPListItem item = list.Items.Add();
                            item["LibID"] = id;
                            item["LibName"] = this.ViewState["ListName"].ToString();
                            item["DocumentID"] = Convert.ToInt32(this.ViewState["DocumentId"].ToString());
                            item["Name"] = this.ViewState["DocumentName"].ToString();
                            if (reviewer == "")
                            {
                                item["Reviewers"] = "";
                            }
                            else
                            {
                                string[] accounts = peReviewers.CommaSeparatedAccounts.Split(',');
                                SPFieldUserValueCollection valuesR = new SPFieldUserValueCollection();
                                foreach (string account in accounts)
                                {
                                    try
                                    {
                                        web.EnsureUser(account);
                                        SPUser user = web.SiteUsers[account];
                                        SPFieldUserValue value = new SPFieldUserValue(web, user.ID, user.LoginName);
                                        valuesR.Add(value);
                                    }
                                    catch (Exception ex)
                                    { }
                                }
                                item["Reviewers"] = valuesR;
                            }

                            if (editor == "")
                            {
                                item["Editors"] = "";
                            }
                            else
                            {
                                string[] accounts = peEditors.CommaSeparatedAccounts.Split(',');
                                SPFieldUserValueCollection valuesE = new SPFieldUserValueCollection();
                                foreach (string account in accounts)
                                {
                                    try
                                    {
                                        web.EnsureUser(account);
                                        SPUser user = web.SiteUsers[account];
                                        SPFieldUserValue value = new SPFieldUserValue(web, user.ID, user.LoginName);
                                        valuesE.Add(value);
                                    }
                                    catch (Exception ex)
                                    { }
                                }
                                item["Editors"] = valuesE;
                            }
                            if (!dtReviewDeadline.IsDateEmpty)
                                item["Review Deadline"] = reviewDeadline;
                            item["Comments"] = comments;
                            item["% Complete"] = complete;
                            item["Document Author"] = this.ViewState["Author"].ToString();
                            item["Title"] = this.ViewState["Title"].ToString();
                            item.Update();

                            SPFieldUserValue fieldValue = new SPFieldUserValue(item.Web, item["Created By"] as string);
                            taskAllocatedBy = fieldValue.User.Email;
                            #endregion

                        }

                        // Opened with the current user's rights; it is only written to after the
                        // elevated block has ensured the "% Complete" column exists.
                        SPList documentLib = web.Lists[id];
                        // Adding a field and changing the default view need more than contributor
                        // rights, so this runs elevated, on the library opened again inside the
                        // elevated code: objects opened before keep the user's rights.
                        Guid siteID = web.Site.ID;
                        SPSecurity.RunWithElevatedPrivileges(delegate()
                            {
                                using (SPSite elevatedSite = new SPSite(siteID))
                                {
                                    using (SPWeb elevatedWeb = elevatedSite.OpenWeb(web.ID))
                                    {
                                        SPList elevatedLib = elevatedWeb.Lists[id];
                                        // The column is added, and placed in the default view,
                                        // only the first time, so later submits leave the library
                                        // schema and view unchanged.
                                        bool blnPerComplete = elevatedLib.Fields.ContainsField("% Complete");
                                        if (!blnPerComplete)
                                        {

                                            elevatedLib.Fields.Add("% Complete", SPFieldType.Number, false);
                                            elevatedLib.Update();
                                            SPView view = elevatedLib.DefaultView;
                                            view.ViewFields.Add("% Complete");
                                            view.Update();
                                        }
                                    }
                                }
                            });
                        SPQuery documentQuery = new SPQuery();
                        // Finds the document itself by its ID so the percentage entered can be
                        // copied onto it.
                        documentQuery.Query = "<Where><Eq><FieldRef Name=\"ID\"/><Value Type=\"Integer\">" + System.Security.SecurityElement.Escape(this.ViewState["DocumentId"].ToString()) + "</Value></Eq></Where>";
                        SPListItemCollection documentItems = documentLib.GetItems(documentQuery);

                        if (documentItems.Count > 0)
                        {
                            for (int listIndex = 0; listIndex < documentItems.Count; listIndex++)
                            {
                                SPListItem item = documentItems[listIndex];
                                // The text from the form is assigned as entered to the column
                                // created above as a Number field.
                                item["% Complete"] = complete;
                                item.Update();

                            }
                        }


                        // Mail is skipped only when the text is exactly "100"; for example "100.0"
                        // or " 100" still send.
                        if (complete != "100")
                        {
                            //To send email

                            string[] accounts = (reviewer + ',' + editor).Split(',');

                            // The recipient array joins the reviewer and editor strings with a
                            // comma and splits them again; when one side is empty, an empty entry
                            // is included.
                            TaskEventHandlerEmailClass email = new TaskEventHandlerEmailClass();
                            email.SendMailToRevewerAndEditor(taskAllocatedBy, this.ViewState["DocumentName"].ToString(), this.ViewState["Title"].ToString(), comments, reviewDeadline.ToString(), (SPContext.Current.Web.Url + "/" + this.ViewState["ListName"].ToString()), accounts);
                        }
                    }
                }

                // Reached only when every step above succeeded; the startup script then commits
                // the SharePoint dialog hosting this page.
                lblMessage.Text = "Allocation details have been saved successfully.";
                ScriptManager.RegisterStartupScript(this, typeof(System.String), "CloseWindow", "window.frameElement.commitPopup();", true);
            }
            catch (Exception ex)
            {
                // Any failure in the whole save lands here; steps that finished before it, such as
                // an item.Update, are not undone.
                lblMessage.Text = "Allocation details could not be saved. Please try again later.";
            }
        }
        #endregion

        #region Populate Ducument Detail

        /// <summary>
        /// Fills the pickers, deadline, comments and percentage from the task matching the same
        /// four-field key used on submit; nothing is filled when no task exists.
        /// </summary>
        private void PopulateDocumentDetails()
        { 
            Guid id = new Guid(Request.QueryString["List"].ToString());

            objCommon = new Common();
            using (SPSite site = new SPSite(SPContext.Current.Web.Url))
            {

                using (SPWeb web = site.OpenWeb())
                {
                    web.AllowUnsafeUpdates = true;

                    SPList list = web.Lists["Allocated Tasks"];
                    SPListItemCollection items;
                    SPQuery oQuery = new SPQuery();
                    oQuery.Query = "<Where><And><And><And><Eq><FieldRef Name=\"LibID\"/><Value Type=\"Guid\">" + id + "</Value></Eq><Eq><FieldRef Name=\"LibName\"/><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(this.ViewState["ListName"].ToString()) + "</Value></Eq></And><Eq><FieldRef Name=\"DocumentID\"/><Value Type=\"Number\">" + System.Security.SecurityElement.Escape(this.ViewState["DocumentId"].ToString()) + "</Value></Eq></And><Eq><FieldRef Name=\"Name\"/><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(this.ViewState["DocumentName"].ToString()) + "</Value></Eq></And></Where>";
                    items = list.GetItems(oQuery);

                    if (items.Count > 0)
                    {

                        for (int listIndex = 0; listIndex < items.Count; listIndex++)
                        {
                            SPListItem item = items[listIndex];
                            if (item["Reviewers"] != null)
                            {
                                // The stored user field text is converted by
                                // Common.SetPeopleEditorUsers into the picker's comma-separated
                                // form, and Validate is called so the picker checks those entries.
                                peReviewers.CommaSeparatedAccounts = objCommon.SetPeopleEditorUsers(web, item["Reviewers"].ToString());
                                peReviewers.Validate();
                            }
                            if (item["Editors"] != null)
                            {
                                peEditors.CommaSeparatedAccounts = objCommon.SetPeopleEditorUsers(web, item["Editors"].ToString());
                                peEditors.Validate();
                            }
                            if (item["Review Deadline"] != null)
                            {
                                // The stored deadline is converted with Convert.ToDateTime before
                                // being shown in the date control.
                                dtReviewDeadline.SelectedDate = Convert.ToDateTime(item["Review Deadline"]);
                            }
                            if (item["Comments"] != null)
                            {
                                txtComments.Text = item["Comments"].ToString();
                            }
                            if (item["% Complete"] != null)
                            {
                                txtPerComplete.Text = item["% Complete"].ToString();
                            }

                        }
                    }


                }
            }
        }
        #endregion
    }
}
