/*
 * Shows the signed-in user the open review tasks assigned to them across every project site, and
 * lets them mark a task complete. TaskNotoficationBind reads the site list from FindSiteUrl and
 * queries each site for tasks where the user is a reviewer or editor and % Complete is not 100. It
 * gathers the rows into one DataTable, which GridBind shows or replaces with a no-records panel.
 * RowDataBound stores each row's values on its checkbox, and on postback dtgCheckedChanged reads
 * them back, mails the author, saves the completion and rebinds.
 */
using System;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace ProjectsTask.Documents_Submitted_For_Review
{
    public partial class Documents_Submitted_For_ReviewUserControl : System.Web.UI.UserControl
    {
        /// <summary>
        /// Assigned in TaskNotoficationBind and in dtgCheckedChanged, and only reused by
        /// RowDataBound, so the grid must be bound after one of them has run in the same request.
        /// If it is null there, the catch in RowDataBound swallows the error and that row's
        /// checkbox stays unchecked.
        /// </summary>
        TaskNotiUtilityClass objUtility;
        TaskNotiEmailClass objMailFormate;

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // Binding runs only on the first request, and postbacks rely on view state for the
                // grid and panels. Both panels are hidden before binding, so if the bind throws,
                // the swallowed exception leaves neither panel visible.
                if (!IsPostBack)
                {
                    divTaskChkb.Visible = false;
                    divNoRec.Visible = false;
                    TaskNotoficationBind();
                }
            }
            catch { }
        }

        /// <summary>
        /// Method to Bind Added Task Data Grid with asssigned task from each projects.
        /// </summary>
        private void TaskNotoficationBind()
        {
            objUtility = new TaskNotiUtilityClass();
            DataSet dsSiteUrl = objUtility.FindSiteUrl();
            DataTable dtbl = objUtility.CreateDatable();
            // Each pass adds that site's matching tasks to the same dtbl, so the grid lists tasks
            // from all sites together.
            for (int d = 0; d < dsSiteUrl.Tables[0].Rows.Count; d++)
            {
                #region Set URL to SPSite and SPWeb

                string[] strWeb = SPContext.Current.Site.Url.Split('/');
                objUtility.Projecturl = strWeb[0] + @"//" + strWeb[2] + @"/" + dsSiteUrl.Tables[0].Rows[d]["FullUrl"].ToString();
                objUtility.ProjectTitle = dsSiteUrl.Tables[0].Rows[d]["Title"].ToString();
                objUtility.LoginName = objUtility.FindLoginUser();
                // Cached in session so that the checkbox handler can read the login name on a
                // later postback without looping over the projects again. If the session is lost,
                // that handler throws, and the user is told that the task could not be completed.
                Session["currLoginUser"] = objUtility.LoginName;
                using (SPSite site = new SPSite(objUtility.Projecturl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        #region Grid Binding

                        if (objUtility.ProjectListExists(objUtility.ProjectLibName))
                        {
                            SPList lstAllocatedTasks = web.Lists[objUtility.ProjectLibName];
                            SPQuery qTasks = new SPQuery();
                            // Matches items where the login name equals a Reviewers value or is
                            // contained in Editors, and % Complete is anything but 100. In the
                            // internal field name, _x0025_ and _x0020_ encode '%' and the space.
                            // The login name is XML-escaped so that characters such as & or <
                            // cannot break the query markup.
                            qTasks.Query = @"<Where><And><Or><Eq><FieldRef Name='Reviewers' /><Value Type='UserMulti'>"
                            + System.Security.SecurityElement.Escape(web.CurrentUser.LoginName)
                            + @"</Value></Eq><Contains><FieldRef Name='Editors' /><Value Type='UserMulti'>"
                            + System.Security.SecurityElement.Escape(web.CurrentUser.LoginName)
                            + @"</Value></Contains></Or><Neq><FieldRef Name='_x0025__x0020_Complete' /><Value Type='Number'>100</Value></Neq></And></Where>";

                            SPListItemCollection tasksCollection = lstAllocatedTasks.GetItems(qTasks);
                            // Rows are appended through the ref table rather than returned, which
                            // is how results from earlier sites are kept.
                            objUtility.CreateDataRows(tasksCollection, ref dtbl);
                        }
                        #endregion
                    }
                }
                #endregion
            }
            // Bound once, after every site has been read. With zero sites or zero matching tasks,
            // GridBind shows the no-records panel.
            GridBind(dtbl);
        }

        /// <summary>
        /// Method to Bind  grid based on New Data available or not.
        /// </summary>
        /// <param name="dtNotification"></param>
        private void GridBind(DataTable dtNotification)
        {
            // When there are no rows, the grid is not rebound and only the panel visibility
            // changes.
            if (dtNotification.Rows.Count > 0)
            {
                #region Grid Bind

                dtgNotifactionDetails.DataSource = dtNotification;
                dtgNotifactionDetails.DataBind();

                #endregion

                divTaskChkb.Visible = true;
                divNoRec.Visible = false;
            }
            else
            {
                divTaskChkb.Visible = false;
                divNoRec.Visible = true;
            }

        }

        protected void dtgNotifactionDetails_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            // The table is not kept between requests, so it is rebuilt first. The new page index
            // is then set and the grid bound again, so that the requested page is shown.
            TaskNotoficationBind();
            dtgNotifactionDetails.PageIndex = e.NewPageIndex;
            dtgNotifactionDetails.DataBind();
        }

        protected void dtgNotifactionDetails_RowDataBound(object sender, System.Web.UI.WebControls.GridViewRowEventArgs e)
        {
            try
            {
                if (e.Row.RowType == DataControlRowType.DataRow)
                {
                    DataRowView dvRow = (DataRowView)e.Row.DataItem;
                    CheckBox chkCompleted = (CheckBox)e.Row.FindControl("chkCompleted");
                    // Row values are kept as checkbox attributes so that dtgCheckedChanged can
                    // read them from the sender on postback without querying again. The keys used
                    // here must match the ones read there.
                    chkCompleted.Attributes.Add("ID", dvRow["ID"].ToString());
                    chkCompleted.Attributes.Add("Name", dvRow["Name"].ToString());
                    chkCompleted.Attributes.Add("UrlName", dvRow["UrlName"].ToString());
                    chkCompleted.Attributes.Add("CreatedBy", dvRow["CreatedBY"].ToString());
                    chkCompleted.Attributes.Add("Project", dvRow["Project"].ToString());
                    chkCompleted.Attributes.Add("ReviewDeadline", dvRow["Review Deadline"].ToString());

                    // Set for each row because rows come from different sites, so FindCheckedData
                    // runs against this row's site.
                    objUtility.Projecturl = dvRow["UrlName"].ToString();
                    if (objUtility.FindCheckedData(dvRow["ID"].ToString()))
                        chkCompleted.Checked = true;
                }
            }
            catch { }
        }

        protected void dtgCheckedChanged(object sender, EventArgs e)
        {
            try
            {
                CheckBox chk = (CheckBox)sender;
                string taskID = chk.Attributes["ID"];
                string docName = chk.Attributes["Name"];
                string urlName = chk.Attributes["UrlName"];
                string projectName = chk.Attributes["Project"];
                string reviewDueDate = chk.Attributes["ReviewDeadline"];
                string createdBy = chk.Attributes["CreatedBy"];
                objUtility = new TaskNotiUtilityClass();
                objMailFormate = new TaskNotiEmailClass();
                objUtility.LoginName = Session["currLoginUser"].ToString();
                objUtility.Projecturl = urlName;

                // Clearing a checkbox does nothing; only checking one can complete a task.
                if (chk.Checked)
                {
                    // The task must still be open, and the completion is saved only after the
                    // author's mail succeeds. The grid is then rebuilt and the thank-you alert
                    // shown. If the task is no longer open, nothing happens and no alert appears.
                    if (objUtility.IsOpenTask(taskID))
                    {
                        if (objMailFormate.SendMailToAuthor(createdBy, objUtility.LoginName, docName, projectName, reviewDueDate))
                        {
                            objUtility.SaveCheckedData(taskID);
                            TaskNotoficationBind();
                            LoadScript();
                        }
                        else
                            LoadFailureScript();
                    }
                }
            }
            catch
            {
                LoadFailureScript();
            }
        }

        /// <summary>
        /// To register script to alert message.
        /// </summary>
        private void LoadScript()
        {
            // Both alerts register under the same type and key, so at most one of them is emitted
            // in a request.
            ScriptManager.RegisterStartupScript(this.TaskGridUpdtPnl, typeof(string), "alertScript", "alert('Thank you for completing the assigned task.');", true);
        }

        /// <summary>
        /// To tell the user that the mail or the save failed, so the task was not completed.
        /// </summary>
        private void LoadFailureScript()
        {
            ScriptManager.RegisterStartupScript(this.TaskGridUpdtPnl, typeof(string), "alertScript", "alert('The task could not be completed. Please try again later.');", true);
        }
    }
}
