using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace ProjectsTask
{
    class TaskDueDateEmail
    {
        #region Class Variables
        bool status = false;
        string message = string.Empty;
        #endregion

        #region Methods

        /// <summary>        
        /// To Send Mail to Author(notify Author)
        /// </summary>
        /// <param name="to"></param>
        /// <param name="from"></param>
        /// <param name="taskName"></param>
        /// <param name="projectName"></param>
        /// <param name="reviewDeadline"></param>
        /// <param name="siteUrl"></param>
        /// <returns></returns>
        public bool SendMailToAuthor(string to, string from, string taskName, string projectName, string reviewDeadline, string siteUrl)
        {
            status = false;
            message = Msgbody(from, taskName, projectName, reviewDeadline);
            if (SendMail(to, from, "Task DueDate - Fabrikam User", message, siteUrl))
            {
                status = true;
            }

            return status;
        }

        /// <summary>
        /// Method to send mail
        /// </summary>
        /// <param name="to"></param>
        /// <param name="from"></param>
        /// <param name="subject"></param>
        /// <param name="message"></param>
        /// <param name="siteUrl"></param>
        /// <returns></returns>
        public bool SendMail(string to, string from, string subject, string message, string siteUrl)
        {
            // Returns false when SPUtility.SendEmail throws or reports that the mail was not sent.
            bool sendMailStatus = true;
            using (SPSite site = new SPSite(siteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    try
                    {
                        // The third argument, false, sends the message without HTML encoding. The
                        // body from Msgbody is HTML.
                        sendMailStatus = SPUtility.SendEmail(web, false, false, to, subject, message);
                    }
                    catch
                    {
                        sendMailStatus = false;
                    }
                }
            }

            return sendMailStatus;
        }

        /// <summary>
        /// To email Message of the Notification for Author        
        /// </summary>
        /// <returns></returns>
        protected string Msgbody(string from, string taskName, string projectName, string ReviewDeadline)
        {
            string message = string.Empty;
            message = message + @"<!DOCTYPE HTML PUBLIC ""-//W3C//DTD HTML 4.0 Transitional//EN""> ";
            message = message + @"<html><head><title> Send Request Mail </title>";
            message = message + @"<style type=""text/css""> .tr1 {width: 100px; height:auto; } .tr2 {width: 250px; height:auto; }</style></head>";
            message = message + @"<body><table width= ""100%"" cellpadding=""2"" cellspacing=""2"" style=""font-family:Tahoma; font-size:80%;"">";
            message = message + @"<tr><td class=""tr1"">&nbsp;</td><td>&nbsp;</td></tr> ";
            // Values are HTML-encoded, because the body is sent as HTML.
            message = message + @"<tr><td class=""tr1"">Task Name </td><td>" + System.Web.HttpUtility.HtmlEncode(taskName) + "</td></tr>";
            message = message + @"<tr><td class=""tr1"">Project Name </td><td>" + System.Web.HttpUtility.HtmlEncode(projectName) + "</td></tr>";
            message = message + @"<tr><td class=""tr1"">Sender</td><td>" + System.Web.HttpUtility.HtmlEncode(from) + "</td></tr>";
            message = message + @"<tr> <td class=""tr1"">Due Date</td><td>" + System.Web.HttpUtility.HtmlEncode(ReviewDeadline) + "</td> </tr>";
            message = message + @"<tr> <td class=""tr1""></td><td>&nbsp;&nbsp;&nbsp; </td></tr>";
            message = message + @"</tr></table></body></html>";

            return message;
        }
        #endregion
    }
}
