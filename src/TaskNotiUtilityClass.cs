/*
 * Finds the open tasks in a project's Allocated Tasks list where the current login is a reviewer
 * or editor, and tracks which tasks that login has marked done in a Completed Tasks list. Callers
 * set LoginName, Projecturl and ProjectTitle before the list methods run. CreateDatable makes the
 * table and CreateDataRows fills it from a query result. FindCheckedData, SaveCheckedData and
 * IsOpenTask read or write completion rows keyed by task id and login. Each of those three first
 * cuts Projecturl to its site part through MakeProjectUrl, which also overwrites the stored value.
 * User values are read as text, and only tokens containing '@' are kept.
 */
#region USING DIRECTIVES

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security;
using System.Web.Configuration;
using System.Configuration;
using Microsoft.SharePoint;
using System.Linq;
using Microsoft.SharePoint.WebControls;

#endregion

namespace ProjectsTask
{
    internal class TaskNotiUtilityClass
    {
        private string _loginName;
        private string _projecturl;
        private string _projectTitle;

        #region properties
        internal string ProjectTitle
        {
            get { return _projectTitle; }
            set { _projectTitle = value; }
        }

        /// <summary>
        /// This path is appended after a library name to link to that library's default view.
        /// </summary>
        internal string TaskListUrl
        {
            get { return "/Forms/AllItems.aspx"; }            
        }

        internal string LoginName
        {
            get { return _loginName; }
            set { _loginName = value; }
        }

        internal string Projecturl
        {
            get { return _projecturl; }
            set { _projecturl = value; }
        }

        internal string ProjectLibName
        {
            get { return "Allocated Tasks"; }
        }

        internal string CheckedListName
        {
            get { return "Completed Tasks"; }
        }
        #endregion

        /// <summary>
        /// Calls the stored procedure proc_WebUrlList with the current user's login and fills a
        /// DataSet from it. Every error is swallowed, so a failure returns an empty or partly
        /// filled DataSet. A missing connection string throws inside the try, and closing the
        /// connection that was never opened is harmless.
        /// </summary>
        internal DataSet FindSiteUrl()
        {
            SqlCommand objSqlcommand;
            DataSet ds = new DataSet();
            string UserLogin;
            SqlConnection con = new SqlConnection();
            try
            {
                SPWeb currentWeb = SPContext.Current.Web;
                UserLogin = currentWeb.CurrentUser.LoginName;
                con = new SqlConnection(ConfigurationManager.ConnectionStrings["ASPNET_WSS_Content1"].ConnectionString);
                objSqlcommand = new SqlCommand("proc_WebUrlList", con);
                objSqlcommand.Parameters.AddWithValue("@UserName", UserLogin);
                objSqlcommand.CommandType = CommandType.StoredProcedure;
                con.Open();
                SqlDataAdapter objAdp = new SqlDataAdapter();
                objAdp.SelectCommand = objSqlcommand;
                objAdp.Fill(ds);
            }
            catch
            {
            }
            finally
            {
                con.Close();
            }
            return ds;
        }

        /// <summary>
        /// Opens the web at the current Projecturl. The parameter hides the property of the same
        /// name, so the title searched for is whatever the caller passes.
        /// </summary>
        internal bool ProjectListExists(string ProjectLibName)
        {
            using (SPSite site = new SPSite(Projecturl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    return web.Lists.Cast<SPList>().Any(list => string.Equals(list.Title, ProjectLibName));
                }
            }
        }

        internal string FindLoginUser()
        {
            string LoginName = string.Empty;
            using (SPSite site = new SPSite(Projecturl))
            {
                using (SPWeb RootWeb = site.RootWeb)
                {
                   // Splits the login on '|' and ';' and keeps the last token containing '@'. If
                   // no token has one, the result is the empty string.
                   string[] UserCollArr = RootWeb.CurrentUser.LoginName.Split('|',';');
                   foreach (string strLogin in UserCollArr)
                   {
                       if (strLogin.Contains("@"))
                           LoginName = strLogin;
                   }
                }
            }
            return LoginName;
        }

        /// <summary>
        /// Collects distinct email-like tokens from a user field value. Forms-login values are
        /// split on ',', '|' and ';'; other values are split on ',', '#' and ';'. Order of first
        /// appearance is kept, and tokens without "@" are dropped.
        /// </summary>
        internal List<string> FindRevEditLoginName(string userValue)
        {
            List<string> lstString = new List<string>();
            bool status;
            if (userValue.Contains("f|sqlmember|"))
            {
                string[] strArr = userValue.Split(',', '|', ';');
                foreach (string value in strArr)
                {
                    if (value.Contains("@"))
                    {
                        // The comparison is exact, so two tokens that differ only in case are both
                        // kept.
                        status = lstString.Exists(delegate(string element) { return element == value; });
                        if (!status)
                            lstString.Add(value);
                    }
                }
            }
            else
            {
                string[] strArr = userValue.Split(',', '#', ';');
                foreach (string value in strArr)
                {
                    if (value.Contains("@"))
                    {
                        status = lstString.Exists(delegate(string element) { return element == value; });
                        if (!status)
                            lstString.Add(value);
                    }
                }

            }
            return lstString;
        }

        internal string FindAuthorEmailID(SPListItem item)
        {
            // Forms logins are split on ',' and '|', and other values on ',' and '#'. The last
            // token containing '@' wins. If no token has one, the raw Author text is returned.
            string AuthorName = item["Author"].ToString();
            if (item["Author"].ToString().Contains("f|sqlmember|"))
            {
                string[] strArr = item["Author"].ToString().Split(',','|');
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

        private string MakeProjectUrl()
        {
            string[] arr = Projecturl.Split('/');
            string NewProjecturl = arr[0] + "//" + arr[2] + "/" + arr[3] + "/" + arr[4];
            // The result is stored back, so ProjectListExists and later calls open the same
            // shortened web, and a second call returns the same value.
            Projecturl = NewProjecturl;
            return NewProjecturl;
        }

        /// <summary>
        /// Method for finding if this task is in completed task list then only retrun true ([true means completed task no need send mail])
        /// </summary>
        /// <param name="taskID"></param>
        /// <returns></returns>
        internal bool FindCheckedData(string taskID)
        {
            bool isCompleted = false; //([true means completed task and ur loginname is in completed task list no need to send mail])
            try
            {
                using (SPSite site = new SPSite(MakeProjectUrl()))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        // ProjectListExists reads Projecturl, which MakeProjectUrl has already
                        // shortened above.
                        if (ProjectListExists(CheckedListName))
                        {
                            SPList splst = web.Lists[CheckedListName];
                            SPListItemCollection objItemcoll;
                            SPQuery query = new SPQuery();
                            query.Query = "<Where><And><Eq><FieldRef Name='TaskID' /><Value Type='Number'>" + SecurityElement.Escape(taskID) + "</Value></Eq><Eq><FieldRef Name='UserName' /><Value Type='Text'>" + SecurityElement.Escape(LoginName) + "</Value></Eq></And></Where>";
                            objItemcoll = splst.GetItems(query);
                            foreach (SPListItem listitem in objItemcoll)
                            {
                                // Each returned row is checked again by exact string comparison
                                // before it counts.
                                if (listitem["TaskID"].ToString() == taskID && listitem["UserName"].ToString()==LoginName)
                                    isCompleted = true;//this task has previously been completed so no need to send mail
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Any error, a too-short URL included, leaves false, so the task counts as not
            // completed.
            return isCompleted;
        }

        /// <summary>
        /// Adds one completion row per call with no duplicate check. Calling it twice for the same
        /// task and user stores two rows. A failure is thrown to the caller.
        /// </summary>
        internal void SaveCheckedData(string ID)
        {
            using (SPSite site = new SPSite(MakeProjectUrl()))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    web.AllowUnsafeUpdates = true;
                    // If the web has no Completed Tasks list, nothing is written and no error is
                    // raised.
                    if (ProjectListExists(CheckedListName))
                    {
                        SPList splst = web.Lists[CheckedListName];
                        SPListItem iteminfo = splst.Items.Add();
                        iteminfo["TaskID"] = ID;
                        iteminfo["UserName"] = LoginName.ToString();
                        iteminfo.Update();
                    }
                }
            }
        }

        public bool  IsOpenTask(string ID)
        {
            // The task stays open unless a completion row matches the task and login. A missing
            // list also means open. Unlike FindCheckedData, errors are passed to the caller.
            bool isOpen = true;
            using (SPSite site = new SPSite(MakeProjectUrl()))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    if (ProjectListExists(CheckedListName))
                    {
                        web.AllowUnsafeUpdates = true;
                        SPList splst = web.Lists[CheckedListName];
                        SPListItemCollection objItemcol;
                        SPQuery query = new SPQuery();
                        query.Query = "<Where><And><Eq><FieldRef Name=\"TaskID\"/><Value Type=\"Number\">" + SecurityElement.Escape(ID) + "</Value></Eq><Eq><FieldRef Name=\"UserName\"/><Value Type=\"Text\">" + SecurityElement.Escape(LoginName.ToString()) + "</Value></Eq></And></Where>";

                        objItemcol = splst.GetItems(query);
                        if (objItemcol.Count > 0)
                            isOpen = false;
                    }
                }
            }
            return isOpen;
            // end of using
        }

        internal DataTable CreateDatable()
        {
            // These column names must match the keys that CreateDataRows writes.
            DataTable dtNotification = new DataTable()
            {
                Columns =
                {
                    {"ID", typeof(string)},
                    {"Name", typeof(string)},
                    {"UrlName", typeof(string)},
                    {"CreatedBY", typeof(string)},
                    {"Project", typeof(string)},
                    {"Review Deadline", typeof(string)}
                }
            };
            return dtNotification;
        }

        /// <summary>
        ///  This is only function to combine both reviewr and editor also!! (Very very important)
        ///  This function for finding user role ie..rev or edit
        /// </summary>
        /// <param name="spLstItem"></param>
        /// <returns></returns>
        private List<string> FindRevEditUsers(SPListItem spLstItem)
        {
            string strRevEdit = string.Empty;
            try
            {
                strRevEdit = spLstItem["Reviewers"].ToString();
            }
            catch
            {
            }
            try
            {
                // Reviewers and Editors are joined with ';'. A missing field or null value throws
                // into its catch and is skipped. The forms-login check looks at the whole joined
                // string, so one forms value makes both parts split on '|'.
                strRevEdit = strRevEdit + ";" + spLstItem["Editors"].ToString();
            }
            catch { }
            return FindRevEditLoginName(strRevEdit);
        }

        /// <summary>
        /// LoginName must be set, or the comparison below throws. ProjectTitle and Projecturl are
        /// copied into the rows as they are.
        /// </summary>
        internal void CreateDataRows(SPListItemCollection objItemcoll, ref DataTable dtNotification)
        {
            foreach (SPListItem spLstItem in objItemcoll)
            {
                List<string> lstString = FindRevEditUsers(spLstItem);
                string percentage = string.Empty;
                try
                {
                    // A missing or null value leaves the empty string, and the item then counts as
                    // open.
                    percentage = spLstItem["% Complete"].ToString();
                }
                catch { }

                foreach (string itemValue in lstString)
                {
                    // The login list holds no duplicates, so each item adds at most one row.
                    if (itemValue == LoginName.ToString())
                    {
                        if (percentage != "100")
                        {
                            DataRow dtRow = dtNotification.NewRow();
                            if (!string.IsNullOrEmpty((spLstItem["ID"]).ToString()))
                            {
                                dtRow["ID"] = (spLstItem["ID"]).ToString();
                            }
                            if (!string.IsNullOrEmpty((spLstItem["Name"]).ToString()))
                            {
                                dtRow["Name"] = (spLstItem["Name"]).ToString();
                            }
                            // Builds Projecturl + "/" + the item's LibName +
                            // "/Forms/AllItems.aspx".
                            dtRow["UrlName"] = Projecturl + "/" + spLstItem["LibName"] + TaskListUrl;
                            dtRow["CreatedBY"] = FindAuthorEmailID(spLstItem); ;
                            dtRow["Project"] = ProjectTitle;
                            if (spLstItem["Review Deadline"] != null)
                            {
                                // No culture is given, so '/' in this custom format is replaced by
                                // the current culture's date separator. The timer job formats its
                                // dates with the invariant culture instead.
                                dtRow["Review Deadline"] = string.Format("{0:d/M/yyyy}", spLstItem["Review Deadline"]);
                            }
                            dtNotification.Rows.Add(dtRow);
                        }
                    }
                }
            }
            // End of foreach item in itemcollection
        }
    }
}
