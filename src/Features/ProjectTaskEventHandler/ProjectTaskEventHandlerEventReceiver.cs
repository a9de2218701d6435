/*
 * Creates, when the feature is activated on a web, two lists: "Allocated Tasks" and "Completed
 * Tasks". "Allocated Tasks" has columns for the library, the document, reviewers, editors,
 * deadline, comments and % Complete, and "Completed Tasks" has a task ID and a user name.
 * FeatureActivated takes the web the feature belongs to and passes its URL to the two create
 * methods in turn. Each method opens its own site and web, does nothing if a list with that title
 * already exists, and swallows its own exceptions. Columns are added first, then adjusted one
 * field at a time, and the default view is reset last, because fields must exist before they can
 * be changed or shown.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using System.Linq;

namespace ProjectsTask.Features.ProjectTaskEventHandler
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("e820039c-4d1c-4e2f-820f-90fd245449e9")]
    public class ProjectTaskEventHandlerEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// This method run, when new project is created.. it will check the 'Allocated Tasks' list, if it is not exists,
        /// it will create new list as 'Allocated Tasks'
        /// Also creates 'Completed Tasks' list.
        /// </summary>
        /// <param name="properties"></param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Each create method catches its own exceptions, so a failure while building the first
            // list does not stop the second. Activation completes either way.
            try
            {
                // A web feature's parent is the web it is activated on, with or without a request.
                SPWeb parentWeb = (SPWeb)properties.Feature.Parent;
                CreateAllocationTasksList(parentWeb.Url);
                // The lists are paired. When "Allocated Tasks" is deleted, EventReceiverDeleteList
                // also deletes "Completed Tasks", and activating the feature again recreates
                // whichever list is missing.
                CreateCompletedTasksList(parentWeb.Url);
            }
            catch { }
        }

        private void CreateAllocationTasksList(string webUrl)
        {
            try
            {
                using (SPSite newSite = new SPSite(webUrl))
                {
                    using (SPWeb newWeb = newSite.OpenWeb())
                    {
                        //check list exists or not.
                        if (!newWeb.Lists.Cast<SPList>().Any(list => string.Equals(list.Title, "Allocated Tasks")))
                        {
                            newWeb.AllowUnsafeUpdates = true;
                            // A generic custom list that is looked up by title on the next line,
                            // so this title must match the one in the existence check above.
                            newWeb.Lists.Add("Allocated Tasks", "Document Libraries Allocation Details", SPListTemplateType.GenericList);
                            SPList lstTask = newWeb.Lists["Allocated Tasks"];
                            lstTask.OnQuickLaunch = false;
                            #region Adding Columns
                            if (lstTask != null)
                            {
                                // The third argument makes the column required at creation.
                                // Reviewers and Editors start as single-user fields and are made
                                // multi-valued further down.
                                lstTask.Fields.Add("LibID", SPFieldType.Guid, true);
                                lstTask.Fields.Add("LibName", SPFieldType.Text, true);
                                lstTask.Fields.Add("DocumentID", SPFieldType.Number, true);
                                lstTask.Fields.Add("Name", SPFieldType.Text, true);
                                lstTask.Fields.Add("Reviewers", SPFieldType.User, false);
                                lstTask.Fields.Add("Editors", SPFieldType.User, false);
                                lstTask.Fields.Add("Review Deadline", SPFieldType.DateTime, false);
                                lstTask.Fields.Add("Comments", SPFieldType.Text, false);
                                lstTask.Fields.Add("% Complete", SPFieldType.Number, false);
                                lstTask.Fields.Add("Document Author", SPFieldType.Text, false);
                                lstTask.Update();


                                // Chooses the group that the two people pickers draw from: the ID
                                // of a group whose name contains "Members" after its first
                                // character. For example, "Project A Members" matches at index 10,
                                // while "Members Only" gives 0 and is skipped. When several groups
                                // match, the last one in the collection wins; when none matches,
                                // id stays 0.
                                SPGroupCollection collGrp = newWeb.Groups;
                                //group name
                                string groupName;
                                int id = 0;
                                //members group
                                foreach (SPGroup oSPGroup in collGrp)
                                {
                                    groupName = oSPGroup.Name;
                                    if (groupName.IndexOf("Members") > 0)
                                        id = oSPGroup.ID;
                                }

                                // Each field is read back from the list and updated on its own.
                                // Setting ShowInEditForm to false keeps the library and document
                                // identifiers out of the edit form, so they cannot be changed
                                // there after the item is created.
                                SPField spLibID = lstTask.Fields["LibID"];
                                spLibID.Required = true;
                                spLibID.ShowInEditForm = false;
                                spLibID.Update();

                                SPField spLibName = lstTask.Fields["LibName"];
                                spLibName.Required = true;
                                spLibName.ShowInEditForm = false;
                                spLibName.Update();

                                SPField spDocID = lstTask.Fields["DocumentID"];
                                spDocID.Required = true;
                                spDocID.ShowInEditForm = false;
                                spDocID.Update();

                                SPField spDocName = lstTask.Fields["Name"];
                                spDocName.Required = true;
                                spDocName.ShowInEditForm = false;
                                spDocName.Update();

                                // Hidden from the edit form like the identifiers above, but left
                                // optional.
                                SPField spDocAuthor = lstTask.Fields["Document Author"];
                                spDocAuthor.ShowInEditForm = false;
                                spDocAuthor.Update();

                                // Title comes with the generic list template and is required by
                                // default. It is made optional so that items can be saved without
                                // one.
                                SPField spTitle = lstTask.Fields["Title"];
                                spTitle.Required = false;
                                spTitle.Update();


                                // AllowMultipleValues turns the field into a multi-user field, so
                                // a task can have several reviewers. PeopleOnly keeps groups out
                                // of the picker, and LookupField "EMail" makes the field show each
                                // person's e-mail address.
                                SPFieldUser reviewField = (SPFieldUser)lstTask.Fields["Reviewers"];

                                reviewField.SelectionMode = SPFieldUserSelectionMode.PeopleOnly;
                                reviewField.AllowMultipleValues = true;
                                reviewField.LookupField = "EMail";
                                reviewField.SelectionGroup = id;
                                reviewField.Update();



                                // Configured the same way as Reviewers, so editors come from the
                                // same group and also show as e-mail addresses.
                                SPFieldUser editField = (SPFieldUser)lstTask.Fields["Editors"];
                                editField.SelectionMode = SPFieldUserSelectionMode.PeopleOnly;
                                editField.AllowMultipleValues = true;
                                editField.LookupField = "EMail";
                                editField.SelectionGroup = id;
                                editField.Update();

                                // Shows only the date part of the review deadline.
                                SPFieldDateTime dtReviewDate = (SPFieldDateTime)lstTask.Fields["Review Deadline"];
                                dtReviewDate.DisplayFormat = SPDateTimeFieldFormatType.DateOnly;
                                dtReviewDate.Update();

                                // Created By is built into every list. It is also switched to show
                                // the e-mail address.
                                SPFieldUser createdByField = (SPFieldUser)lstTask.Fields["Created By"];
                                createdByField.LookupField = "EMail";
                                createdByField.Update();

                                lstTask.Update();
                                #endregion

                                #region Add View Fields
                                // Replaces the default view's columns with the ID, the library and
                                // document identifiers, the name and Created By. Reviewers,
                                // deadline and progress stay in the list but are not shown in this
                                // view.
                                SPView view = lstTask.DefaultView;
                                view.ViewFields.DeleteAll();
                                view.ViewFields.Add("ID");
                                view.ViewFields.Add("LibID");
                                view.ViewFields.Add("LibName");
                                view.ViewFields.Add("DocumentID");
                                view.ViewFields.Add("Name");
                                view.ViewFields.Add("Created By");
                                view.Update();
                                #endregion
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the second list the same way: it is skipped if it already exists, gets two
        /// required columns, and has a default view that shows only those two columns.
        /// </summary>
        private void CreateCompletedTasksList(string webUrl)
        {
            try
            {
                using (SPSite newSite = new SPSite(webUrl))
                {
                    using (SPWeb newWeb = newSite.OpenWeb())
                    {
                        if (!newWeb.Lists.Cast<SPList>().Any(list => string.Equals(list.Title, "Completed Tasks")))
                        {
                            newWeb.Lists.Add("Completed Tasks", "Add Completed Task", SPListTemplateType.GenericList);
                            newWeb.AllowUnsafeUpdates = true;
                            SPList lstTask = newWeb.Lists["Completed Tasks"];
                            lstTask.OnQuickLaunch = false;
                            #region Adding Columns
                            if (lstTask != null)
                            {
                                // TaskID is numeric and UserName is text, and both are required.
                                // No other custom columns are added.
                                lstTask.Fields.Add("TaskID", SPFieldType.Number, true);
                                lstTask.Fields.Add("UserName", SPFieldType.Text, true);
                                lstTask.Update();

                                #region Add View Fields
                                // The view is cleared first, so the template's default columns,
                                // Title among them, are not shown.
                                SPView view = lstTask.DefaultView;
                                view.ViewFields.DeleteAll();
                                view.ViewFields.Add("TaskID");
                                view.ViewFields.Add("UserName");
                                view.Update();
                                #endregion
                            }
                            #endregion
                        }
                    }
                }
            }
            catch { }
        }
    }
}
