/*
 * Rebuilds a document's item-level permissions when its Editors or Reviewers columns change, then
 * mails the people named there. ItemUpdated compares the two columns before and after the update.
 * If both are now empty, the item goes back to the library's permissions. Otherwise
 * SetNewPermissions rebuilds unique permissions from the file's stored values, and GetUserEmaiID
 * sends the notification. Each helper reads the site and web IDs in the caller's context, then
 * reopens them inside RunWithElevatedPrivileges so the work runs with elevated rights while caller
 * details are captured first.
 */
namespace ProjectsTask.ProjectTaskPermissionEventHandler
{
    using Microsoft.SharePoint;
    using System;
    using System.Linq;
    using System.Xml.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Only ItemUpdated is overridden, so the receiver acts after an update is committed and never
    /// cancels it.
    /// </summary>
    public class ProjectTaskPermissionEventHandler : SPItemEventReceiver
    {
        /// <summary>
        /// An item was updated.
        /// </summary>
        public override void ItemUpdated(SPItemEventProperties properties)
        {
            // Items lacking either people column are ignored entirely.
            if (properties.ListItem.Fields.ContainsField("Editors") && properties.ListItem.Fields.ContainsField("Reviewers"))
            {
                // Updates to a checked-out file are skipped, leaving permissions and mail
                // untouched.
                if (properties.ListItem.File.CheckOutStatus == SPFile.SPCheckOutStatus.None)
                {
                    // Missing or null column values come back as empty strings, and the
                    // comparisons below rely on that.
                    string BEditors = FindBeforePropertiesValu(properties, "Editors");
                    string BReviewers = FindBeforePropertiesValu(properties, "Reviewers");

                    string AEditors = FindAfterPropertiesValu(properties, "Editors");
                    string AReviewers = FindAfterPropertiesValu(properties, "Reviewers");

                    // Example: before Editors "3;#UserA" and after both empty restores
                    // inheritance. If the columns are empty both before and after, neither branch
                    // runs.
                    if ((BEditors != "" || BReviewers != "") && (AEditors == "" && AReviewers == ""))
                    {
                        InheritLibraryPermission(properties);
                    }
                    else
                    {
                        // Any non-empty new value rebuilds permissions whatever the earlier values
                        // were, so saving with an unchanged non-empty column still resets the
                        // grants and resends mail.
                        if ((AEditors != "" || AReviewers != ""))
                        {

                            // Mail is sent only if SetNewPermissions returns normally. Exceptions
                            // from either call are discarded and never propagate out of the
                            // receiver.
                            try
                            {

                                SetNewPermissions(properties);

                                GetUserEmaiID(properties);

                            }
                            catch
                            {
                            }

                        }


                    }

                }
            }
        }

        /// <summary>
        /// before properties are found it return strng of approver users.
        /// </summary>
        private string FindBeforePropertiesValu(SPItemEventProperties properties, string userType)
        {
            string users = string.Empty;
            try
            {
                // A missing key yields null, and ToString on it throws. The empty catch turns that
                // into the empty default.
                users = properties.BeforeProperties[userType].ToString();
            }
            catch { }
            return users;
        }
        
        /// <summary>
        /// after properties are found it return string of approver users.
        /// </summary>
        private string FindAfterPropertiesValu(SPItemEventProperties properties, string userType)
        {
            string users = string.Empty;
            try
            {
                // Same null handling as FindBeforePropertiesValu, but reading the incoming values.
                users = properties.AfterProperties[userType].ToString();
            }
            catch { }
            return users;
        }

        /// <summary>
        /// inherit document library permission for files without approver only
        /// </summary>
        private void InheritLibraryPermission(SPItemEventProperties properties)
        {
            Guid siteID;
            Guid webID;
            Guid listID = properties.ListId;
            int itemID = properties.ListItem.ID;
            string callingUserID;

            // IDs are read from the event's web, which is disposed here, because the elevated
            // block must open its own SPSite to run under elevated rights.
            using (SPWeb web = properties.OpenWeb())
            {
                siteID = web.Site.ID;
                webID = web.ID;
            }
            // Read outside the elevated block so it still names the user who made the change.
            callingUserID = properties.CurrentUserId.ToString();

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteID))
                {
                    using (SPWeb web = site.OpenWeb(webID))
                    {
                        // get the List and the Item
                        SPList list = web.Lists[listID];
                        SPListItem listItem = list.GetItemById(itemID);

                        // Discards the item's unique permissions so it inherits from the library
                        // again.
                        listItem.ResetRoleInheritance();

                        // Sets Editor to the caller's ID so the saved item names the caller rather
                        // than the account the elevated block runs under.
                        listItem["Editor"] = callingUserID;

                        listItem.Update();

                    }

                }
            });
        }

        /// <summary>
        /// set new permissions according to properties.
        /// </summary>
        private void SetNewPermissions(SPItemEventProperties properties)
        {
            Guid siteID;
            Guid webID;
            Guid listID = properties.ListId;
            int itemID = properties.ListItem.ID;

            using (SPWeb web = properties.OpenWeb())
            {
                siteID = web.Site.ID;
                webID = web.ID;
            }

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteID))
                {
                    using (SPWeb web = site.OpenWeb(webID))
                    {
                        // get the List and the Item
                        SPList list = web.Lists[listID];
                        SPListItem listItem = list.GetItemById(itemID);

                        // Passing false copies no assignments from the parent; the loop below
                        // clears any assignments that remain.
                        listItem.BreakRoleInheritance(false);

                        SPRoleDefinitionCollection roleDefs = web.RoleDefinitions;
                        SPRoleAssignmentCollection roles = listItem.RoleAssignments;



                        SPUserCollection allUser = web.AllUsers;
                        int totalUserPermission;

                        // Walks from the last index down so each removal leaves the indices still
                        // to visit unchanged; a forward loop would skip entries.
                        for (totalUserPermission = listItem.RoleAssignments.Count - 1; totalUserPermission >= 0; totalUserPermission--)
                        {
                            listItem.RoleAssignments.Remove(totalUserPermission);
                        }

                        // Editors, Reviewers and the author each sit in their own try, so a
                        // failure in one still lets the others grant access. Within a block, one
                        // failing ID stops the rest of that block's IDs.
                        try
                        {
                            // Reads the values stored on the file, not the event's
                            // AfterProperties.
                            if (listItem.File.Properties["Editors"].ToString() != "")
                            {
                                foreach (String approvalGroup in getUserIDsFromPeopleColumn(listItem.File.Properties["Editors"].ToString()))
                                {
                                    // A non-numeric entry makes int.Parse throw, which ends this
                                    // block.
                                    int nGroupUsers = int.Parse(approvalGroup);

                                    Boolean IsGroup = false;

                                    // IDs that match a site group are skipped, so groups named in
                                    // the column get no grant here. The loop scans every group
                                    // even after a match.
                                    foreach (SPGroup retieveGrp in web.SiteGroups)
                                    {
                                        if (retieveGrp.ID == nGroupUsers)
                                        {
                                            IsGroup = true;
                                        }
                                    }

                                    // An ID that is no longer a user of the web is skipped, so the
                                    // remaining editors still get their grant.
                                    if (!IsGroup && allUser.Cast<SPUser>().Any(u => u.ID == nGroupUsers))
                                    {
                                        SPUser user = allUser.GetByID(nGroupUsers);

                                        SPRoleAssignment newRoleAssignment = new SPRoleAssignment(user);
                                        SPRoleDefinitionBindingCollection roleDefBindings = newRoleAssignment.RoleDefinitionBindings;

                                        // Editors get Contribute; reviewers below get Read.
                                        roleDefBindings.Add(roleDefs["Contribute"]);

                                        roles.Add(newRoleAssignment);


                                    }

                                }

                            }

                        }
                        catch
                        {

                        }

                        try
                        {
                            if (listItem.File.Properties["Reviewers"].ToString() != "")
                            {
                                foreach (String approvalGroup in getUserIDsFromPeopleColumn(listItem.File.Properties["Reviewers"].ToString()))
                                {
                                    int nGroupUsers = int.Parse(approvalGroup);

                                    Boolean IsGroup = false;

                                    foreach (SPGroup retieveGrp in web.SiteGroups)
                                    {
                                        if (retieveGrp.ID == nGroupUsers)
                                        {
                                            IsGroup = true;
                                        }
                                    }

                                    // Same group and existence checks as for editors.
                                    if (!IsGroup && allUser.Cast<SPUser>().Any(u => u.ID == nGroupUsers))
                                    {
                                        SPUser user = allUser.GetByID(nGroupUsers);

                                        SPRoleAssignment newRoleAssignment = new SPRoleAssignment(user);
                                        SPRoleDefinitionBindingCollection roleDefBindings = newRoleAssignment.RoleDefinitionBindings;

                                        roleDefBindings.Add(roleDefs["Read"]);

                                        roles.Add(newRoleAssignment);
                                    }

                                }
                            }
                        }
                        catch
                        {

                        }

                        try
                        {
                            if (listItem.File.Properties["vti_author"].ToString() != "")
                            {
                                // The vti_author value is treated as a login name and resolved to
                                // a numeric ID through the web's user list.
                                string nAuthorUser = GetAuthorUserID(properties, listItem.File.Properties["vti_author"].ToString());
                                int nAuthorUserID = int.Parse(nAuthorUser);
                                // Unlike editors, the author is not checked against AllUsers
                                // first. An unknown ID makes GetByID throw, and the catch absorbs
                                // it.
                                SPUser AuthorUser = allUser.GetByID(nAuthorUserID);

                                SPRoleAssignment newRoleAssignment = new SPRoleAssignment(AuthorUser);
                                SPRoleDefinitionBindingCollection roleDefBindings = newRoleAssignment.RoleDefinitionBindings;

                                roleDefBindings.Add(roleDefs["Contribute"]);

                                roles.Add(newRoleAssignment);
                            }
                        }
                        catch
                        {

                        }

                    }

                }
            });

        }

        /// <summary>
        /// get the author of the file.
        /// </summary>
        /// <param name="authortLoginName"></param>
        /// <returns></returns>
        private string GetAuthorUserID(SPItemEventProperties properties, string authortLoginName)
        {
            Guid siteID;
            Guid webID;
            string userId=string.Empty;
            using (SPWeb web = properties.OpenWeb())
            {
                siteID = web.Site.ID;
                webID = web.ID;
            }

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteID))
                {
                    using (SPWeb web = site.OpenWeb(webID))
                    {

                        // Expects a Users root whose children carry LoginName and ID attributes;
                        // the first match's ID is returned as a string.
                        XDocument xmlDoc = XDocument.Parse(web.AllUsers.Xml);
                        // Matches the whole login name, ignoring case as SharePoint does. No match
                        // makes element[0] throw.
                        var element = (from doc in xmlDoc.Elements("Users").Elements()
                                       where string.Equals((string)doc.Attribute("LoginName"), authortLoginName, StringComparison.OrdinalIgnoreCase)
                                       select (string)doc.Attribute("ID")).ToList();

                        userId = element[0].ToString();
                    }

                }
            });

            return userId;
        }

        /// <summary>
        /// Function to return an array of user account names from the supplied
        /// PeopleEditor control field.
        /// </summary>
        /// <param name="rawUsers"></param>
        /// <returns>Array of user account names</returns>
        private string[] getUserIDsFromPeopleColumn(string rawUsers)
        {
            // Convert the PeopleEditor control style names into a collection of
            // SharePoint style groups and user account names

            rawUsers = "#" + rawUsers;

            // Stored values look like "12;#UserA;#7;#GroupB". With the added "#", splitting on ';'
            // gives "#12", "#UserA", "#7", "#GroupB", so every segment starts with a "#" that
            // Substring(1) drops.
            string[] allUsers = rawUsers.Split(';');
            string allUsersWithoutDetails = string.Empty;

            foreach (string user in allUsers)
            {
                // The value alternates "id;#name": only the segments that are whole numbers are IDs,
                // whatever character a name begins with.

                if (Regex.IsMatch(user.Substring(1), @"^[0-9]+$"))
                {
                    // Example: "12" and "7" match, building "12;7;". Any segment made only of
                    // digits counts as an ID.
                    allUsersWithoutDetails += user.Substring(1) + ";";
                }
            }
            // Trims the trailing ';' to "12;7", which splits to ["12","7"]. With no numeric
            // segment the string is empty and Substring throws ArgumentOutOfRangeException to the
            // caller.
            allUsersWithoutDetails = allUsersWithoutDetails.Substring(0, allUsersWithoutDetails.Length - 1);

            string[] userIDs = allUsersWithoutDetails.Split(';');

            // Do not return the original array -- since it's got all those
            // #0.123| ID values and stuff in it.
            return userIDs;
        }

        /// <summary>
        /// Collect the email ids of editors and reviewers and send them a notification.
        /// </summary>
        private void GetUserEmaiID(SPItemEventProperties properties)
        {
            Guid siteID;
            Guid webID;
            Guid listID = properties.ListId;
            int itemID = properties.ListItem.ID;
            string[] vieweUser=null;
            string allUsers = string.Empty;
            string name = string.Empty;
            string title = string.Empty;
            string comments = string.Empty;
            string reviewDeadline = string.Empty;
            string percentComplete = string.Empty;

            string strCurrentUser;
            using (SPWeb web = properties.OpenWeb())
            {
                siteID = web.Site.ID;
                webID = web.ID;
                // Resolved here, outside the elevated block, so it reads the calling user's login
                // rather than the elevated account.
                strCurrentUser = Get_CurrentUser(web.Site.Url);
            }

            // Any failure, including a missing Editors or Reviewers property whose ToString
            // throws, cancels the mail silently.
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(siteID))
                    {
                        using (SPWeb web = site.OpenWeb(webID))
                        {


                            // get the List and the Item
                            SPList list = web.Lists[listID];
                            SPListItem listItem = list.GetItemById(itemID);

                            if (listItem.File.Properties["Editors"].ToString() != "")
                            {
                                // Splitting on both '|' and ';' breaks claims-style logins and
                                // "id;#name" pairs into tokens. Only tokens containing "@" are
                                // kept as addresses.
                                vieweUser = listItem.File.Properties["Editors"].ToString().Split('|', ';');
                                // Try get email ID
                                foreach (string user in vieweUser)
                                {
                                    if (user.Contains("@"))
                                    {
                                        allUsers += user + ";";
                                    }

                                }
                            }
                            if (listItem.File.Properties["Reviewers"].ToString() != "")
                            {
                                vieweUser = listItem.File.Properties["Reviewers"].ToString().Split('|', ';');
                                // Try get email ID
                                foreach (string user in vieweUser)
                                {
                                    if (user.Contains("@"))
                                    {
                                        // Reviewers go into the same string as editors, so a
                                        // person listed in both columns appears twice.
                                        allUsers += user + ";";
                                    }

                                }
                            }

                            // A non-empty allUsers always ends with ';', so the array ends with an
                            // empty entry. With no addresses at all, it is a single empty string.
                            string[] emailStr = allUsers.Split(';');
                            if (listItem.File.Name != null)
                            {
                                name = listItem.File.Name;
                            }
                            if (listItem.File.Title != null)
                            {
                                title = listItem.File.Title;
                            }
                            // Each text value stays empty when its field is null, so the mail call
                            // always receives non-null strings.
                            if (listItem.File.Item["Comments"] != null)
                            {
                                comments = listItem.File.Item["Comments"].ToString();
                            }
                            if (listItem.File.Item["Review Deadline"] != null)
                            {
                                reviewDeadline = listItem.File.Item["Review Deadline"].ToString();
                            }
                            if (listItem.File.Item["PercentComplete"] != null)
                            {
                                percentComplete = listItem.File.Item["PercentComplete"].ToString();
                            }

                            // Mail goes out unless PercentComplete reads exactly "1". An unset
                            // field leaves the value empty, which still sends.
                            if (percentComplete != "1")
                            {
                                TaskEventHandlerEmailClass email = new TaskEventHandlerEmailClass();
                                // Gets the elevated web's URL and emailStr as built, including its
                                // trailing empty entry; percentComplete itself is not passed.
                                email.SendMailToRevewerAndEditor(strCurrentUser, name, title, comments, reviewDeadline, web.Url, emailStr);
                            }

                        }

                    }


                });
            }
            catch
            { }
        }

        /// <summary>
        /// Get the current user.
        /// </summary>
        private string Get_CurrentUser(string Url)
        {
            string strCurrentUser = string.Empty;
            // Opened without elevation, so CurrentUser is the user whose update raised the event.
            using (SPSite oSPsite = new SPSite(Url))
            {
                using (oSPsite.OpenWeb("Website_URL"))
                {
                    using (SPWeb web = oSPsite.RootWeb)
                    {
                        // Split the same way as the columns. The last token containing "@" wins,
                        // and the result stays empty if none does.
                        string[] currentLgn = web.CurrentUser.LoginName.Split('|', ';');

                        foreach (string lgn in currentLgn)
                        {

                            if (lgn.Contains("@"))
                            {
                                strCurrentUser = lgn;
                            }
                        }

                    }
                }
            }

            return strCurrentUser;
        }
    }
}
