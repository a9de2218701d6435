using System;
using System.Linq;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace ProjectsTask.EventReceiverDeleteList
{
    public class EventReceiverDeleteList : SPListEventReceiver
    {
        /// <summary>
        /// A list is being deleted.
        /// </summary>
        public override void ListDeleting(SPListEventProperties properties)
        {
            //This event runs whenever any list is deleted
            DocumentDeleted(properties);
            // Runs after the assignment clean-up, so deleting "Allocated Tasks" itself first
            // clears its own items, which are matched by its ID and title.
            FindDeletedLib(properties);
            base.ListDeleting(properties);
        }


        /// <summary>
        /// A list was deleted.
        /// </summary>
        public override void ListDeleted(SPListEventProperties properties)
        {
            base.ListDeleted(properties);
        }

        /// <summary>
        /// When the 'Allocated Tasks' list is being deleted, the 'Completed Tasks' list is deleted as well.
        /// </summary>
        /// <param name="properties"></param>
        public void FindDeletedLib(SPListEventProperties properties)
        {
            // Only the exact title "Allocated Tasks" triggers deletion of "Completed Tasks", and
            // only when that list is still there.
            if (properties.ListTitle == "Allocated Tasks")
            {
                using (SPSite sitecol = new SPSite(properties.Web.Url))
                {
                    using (SPWeb web = sitecol.OpenWeb())
                    {
                        web.AllowUnsafeUpdates = true;
                        if (web.Lists.Cast<SPList>().Any(list => string.Equals(list.Title, "Completed Tasks")))
                        {
                            SPList taskCompleteLst = web.Lists["Completed Tasks"];
                            taskCompleteLst.Delete();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// While deleting New Docunemt Library, all Attachments/Assigned tasks of document ahs to deleted from Allocated Tasks (Allocated Tasks)
        /// </summary>
        /// <param name="properties"></param>
        private void DocumentDeleted(SPListEventProperties properties)
        {
            try
            {
                using (SPSite sitecol = new SPSite(properties.Web.Url))
                {
                    using (SPWeb web = sitecol.OpenWeb())
                    {
                        web.AllowUnsafeUpdates = true;
                        // If "Allocated Tasks" is absent on this web, the indexer throws, the
                        // catch swallows it, and the deletion carries on.
                        SPList taskAllocateLst = web.Lists["Allocated Tasks"];
                        SPListItemCollection collSelected;
                        SPQuery queryTask = new SPQuery();
                        // The match needs both the library's ID and its title, so items saved
                        // under an old title of a renamed library are not removed.
                        queryTask.Query = "<Where><And><Eq><FieldRef Name=\"LibID\"/><Value Type=\"Guid\">"
                                + properties.ListId
                                + "</Value></Eq><Eq><FieldRef Name=\"LibName\"/><Value Type=\"Text\">"
                                 + System.Security.SecurityElement.Escape(properties.ListTitle.ToString())
                                + "</Value></Eq></And></Where>";
                        collSelected = taskAllocateLst.GetItems(queryTask);

                        // The loop relies on Delete removing the item from collSelected so that
                        // Count goes down. If Count did not go down, this would never end.
                        while (collSelected.Count > 0)
                        {
                            SPListItem currentItem = collSelected[0];
                            currentItem.Delete();
                        }
                    }
                }
            }
            catch { }
        }
    }
}
