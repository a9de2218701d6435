/*
 * A timer job that mails the author of each open entry in a root web's Allocated Tasks list on the
 * day its review deadline falls. It handles one content database per run. Execute walks the site
 * collections and uses ProjectListExists to check for the list. CheckTaskDueDate then queries the
 * items whose completion value is not 100. FindTheTask checks each item's deadline against today
 * through CompareDateTime and sends through TaskDueDateEmail. The author's address is taken from
 * the Author field text by FindAuthorEmailID.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using System.Data.SqlClient;
using System.Data;

namespace ProjectsTask
{
    class ProjectTskDueDateTimerJob : SPJobDefinition
    {
        /// <summary>
        /// The parameterless constructor lets the job be deserialized from the configuration
        /// database.
        /// </summary>
        public ProjectTskDueDateTimerJob() : base() { }

        public ProjectTskDueDateTimerJob(string jobName,
                SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        {
        }


        /// <summary>
        /// The ContentDatabase lock type makes the timer service call Execute once for each content
        /// database of the web application, with that database's id.
        /// </summary>
        public ProjectTskDueDateTimerJob(string jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.ContentDatabase)        {
            this.Title = "Project Task DueDate Timer Job";
        }

        public override void Execute(Guid contentDbId)
        {
            // A site that fails is skipped so that the others still get their mails; the first
            // failure is then thrown, so that the timer service records the run as failed.
            Exception failure = null;
            SPWebApplication webApplication = this.Parent as SPWebApplication;
            SPContentDatabase contentDb = webApplication.ContentDatabases[contentDbId];
            for (int siteIndex = 0; siteIndex < contentDb.Sites.Count; siteIndex++)
            {
                try
                {
                    using (SPSite site = contentDb.Sites[siteIndex])
                    {
                        // Sites whose text form is empty are skipped.
                        if (!string.IsNullOrEmpty(site.ToString()))
                        {
                            if (ProjectListExists(site.RootWeb.Site.Url))
                            {
                                // The root web's text form is what the mail shows as the project
                                // title.
                                CheckTaskDueDate(site.RootWeb.Lists["Allocated Tasks"], site.RootWeb.Lists.Web.ToString(), site.RootWeb.Site.Url);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    failure = failure ?? ex;
                }
            }
            if (failure != null)
                throw failure;
        }
        
        internal bool ProjectListExists(string projecturl)
        {
            using (SPSite site = new SPSite(projecturl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // The title must match exactly, including case.
                    return web.Lists.Cast<SPList>().Any(list => string.Equals(list.Title, "Allocated Tasks"));
                }
            }
        }

        public void CheckTaskDueDate(SPList objList, string projectTitle, string siteUrl)
        {
            SPListItemCollection objItemcoll;
            SPQuery query = new SPQuery();
            // Only items whose value in this field differs from 100 are returned.
            query.Query = "<Where><Neq><FieldRef Name='_x0025__x0020_Complete'/><Value Type='Number'>100</Value></Neq></Where>";
            objItemcoll = objList.GetItems(query);
            FindTheTask(objItemcoll, projectTitle, siteUrl);
        }

        internal void FindTheTask(SPListItemCollection objItemcoll, string projectTitle, string siteUrl)
        {
            string Name = string.Empty;
            string authorEmail = string.Empty;

            TaskDueDateEmail email = new TaskDueDateEmail();
            foreach (SPListItem spLstItem in objItemcoll)
            {
                Name = string.Empty;
                if (!string.IsNullOrEmpty(Convert.ToString(spLstItem["Name"])))
                {
                    Name = (spLstItem["Name"]).ToString();
                }
                authorEmail = FindAuthorEmailID(spLstItem);
                // Mail goes out only on the deadline day itself. Earlier days give -1, and later
                // days or unreadable dates give 1.
                if (CompareDateTime(spLstItem) == 0) // 0 means both date are equal
                {
                    string strdate = DateTime.Now.ToShortDateString();
                    // The author's address is passed both as the recipient and as the sender
                    // argument. The date is today's, in the server's short date format.
                    email.SendMailToAuthor(authorEmail, authorEmail, Name, projectTitle, strdate,siteUrl);
                }
            }
        }

        /// <summary>
        /// Comparing Review day with current date
        /// result == -1 then current date is smaller than review date
        /// result ==0 then current date  is equal to review date
        /// if result ==1 current date is greator than review date
        /// </summary>
        /// <param name="spLstItem"></param>
        /// <returns></returns>
        private int CompareDateTime(SPListItem spLstItem)
        {
            // The result starts at 1, so a missing or unreadable deadline counts as past and sends
            // nothing. A null value formats as "", and Convert.ToInt32("") throws into the catch
            // below.
            int result = 1;
            try
            {
                // Round-trips the date through "d/M/yyyy" and splits on '/'. The invariant culture
                // keeps '/' as the separator whatever the server's culture.
                string[] dateArray = string.Format(CultureInfo.InvariantCulture, "{0:d/M/yyyy}", spLstItem["Review Deadline"]).Split('/');
                int day = Convert.ToInt32(dateArray[0]);
                int month = Convert.ToInt32(dateArray[1]);
                int year = Convert.ToInt32(dateArray[2]);
                DateTime TaskDate = new DateTime(year, month, day);
                // Both sides drop the time of day, so a deadline later today still compares as 0.
                DateTime CurrentDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                result = DateTime.Compare(TaskDate, CurrentDate);
            }
            catch { }
            return result;
        }
        private string FindAuthorEmailID(SPListItem item)
        {
            // Forms logins are split on ',' and '|', and other values on ',' and '#'. The last
            // token containing '@' wins. If no token has one, the raw field text is returned.
            string AuthorName = item["Author"].ToString();
            if (item["Author"].ToString().Contains("f|sqlmember|"))
            {
                string[] strArr = item["Author"].ToString().Split(',', '|');
                foreach (string value in strArr)
                {
                    if (value.Contains("@"))
                    {
                        AuthorName = value;
                    }
                }
            }
            else
            {
                string[] strArr = item["Author"].ToString().Split(',', '#');
                foreach (string value in strArr)
                {
                    if (value.Contains("@"))
                    {
                        AuthorName = value;
                    }
                }
            }

            return AuthorName;
        }
    } // end of class ProjectTskDueDateTimerJob
}
