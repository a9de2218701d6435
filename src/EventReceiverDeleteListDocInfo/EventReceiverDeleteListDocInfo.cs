/*
 * Runs before an item in the list is deleted and removes the rows in the site's Allocated Tasks
 * list that point at it. A row matches on library id, library title, item id and item name.
 * ItemDeleting calls the cleanup first, while the item and its ID and Name can still be read, and
 * then calls the base handler. Errors in the cleanup are swallowed, so the deletion goes ahead
 * either way.
 */
using System;
using System.Security;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace ProjectsTask.EventReceiverDeleteListDocInfo
{
    /// <summary>
    /// List Item Events
    /// </summary>
    public class EventReceiverDeleteListDocInfo : SPItemEventReceiver
    {
        public override void ItemDeleting(SPItemEventProperties properties)
        {
            DocumentInfoDeleted(properties);
            base.ItemDeleting(properties);
        }

        /// <summary>
        /// Removes the allocated task entries of the document being deleted.
        /// </summary>
        private void DocumentInfoDeleted(SPItemEventProperties properties)
        {
            try
            {
                // Opens its own site and web from the event's web URL and disposes both when done.
                using (SPSite onsite = new SPSite(properties.Web.Url))
                {
                    using (SPWeb myweb = onsite.OpenWeb())
                    {
                        myweb.AllowUnsafeUpdates = true;
                        SPList mylist = myweb.Lists["Allocated Tasks"];
                        SPListItemCollection objItemCol;
                        SPQuery query = new SPQuery();
                        // All four conditions must hold. The title and name are XML-escaped, so a
                        // '&' or '<' in them keeps the CAML valid.
                        query.Query = "<Where><And><And><And><Eq><FieldRef Name=\"LibID\"/><Value Type=\"Guid\">" + properties.ListId + "</Value></Eq><Eq><FieldRef Name=\"LibName\"/><Value Type=\"Text\">" + SecurityElement.Escape(properties.ListTitle.ToString()) + "</Value></Eq></And><Eq><FieldRef Name=\"DocumentID\"/><Value Type=\"Number\">" + properties.ListItem.ID.ToString() + "</Value></Eq></And><Eq><FieldRef Name=\"Name\"/><Value Type=\"Text\">" + SecurityElement.Escape(properties.ListItem.Name.ToString()) + "</Value></Eq></And></Where>";
                        objItemCol = mylist.GetItems(query);
                        SPListItem currentItem;
                        // Each pass deletes the first item of the result. The loop stops when the
                        // collection reports no items.
                        while (objItemCol.Count > 0)
                        {
                            currentItem = objItemCol[0];
                            currentItem.Delete();
                        }
                    }
                }
            }
            catch
            {

            }
        }
    }
}
