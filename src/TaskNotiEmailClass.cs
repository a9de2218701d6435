/*
 * Builds an HTML notice that a task is finished and sends it by SMTP, returning whether sending
 * worked. SendMailToAuthor builds the body with Msgbody, then hands it to SendMail with a fixed
 * subject; SendMail turns any exception while building or sending the message into a false result.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using System.Net.Mail;
namespace ProjectsTask
{
    class TaskNotiEmailClass
    {

        #region Varibale Declaration
        /// <summary>
        /// Both fields are overwritten on every SendMailToAuthor call, so one instance should not
        /// serve two sends at once.
        /// </summary>
        private bool status = false;
        private string message = string.Empty;
        #endregion
        #region Send Mail

        /// <summary>
        /// this function is used to send mail to the author to the task has beedn completed
        /// </summary>
        public bool SendMailToAuthor(string to, string from, string taskName, string projectName,string reviewDeadline)
        {
            status = false;
            message = Msgbody(from, taskName, projectName, reviewDeadline);
            // The subject is fixed; only the body varies with the task values.
            if (SendMail(to, from, "Task Completed - Fabrikam User", message))
            {
                status = true;
            }           
            return status;
        }
       
        /// <summary>
        /// SmtpClient is created with no arguments, so the host and port come from the
        /// application's mail settings; an invalid address or a send failure returns false instead
        /// of throwing.
        /// </summary>
        public bool SendMail(string to, string from, string subject, string message)
        {
            // This local hides the field of the same name, so SendMail never changes the
            // instance's status.
            bool status = true;
            try
            {
                using (MailMessage objMail = new MailMessage())
                using (SmtpClient client = new SmtpClient())
                {
                    objMail.From = new MailAddress(from);
                    objMail.To.Add(new MailAddress(to));
                    objMail.Subject = subject;
                    objMail.Body = message;
                    objMail.IsBodyHtml = true;
                    client.Send(objMail);
                }
            }
            catch (Exception ex)
            {
                status = false;
            }
            return status;
        }

       

        #endregion

        #region Draft Email Body
        /// <summary>
        /// Every value is HTML-encoded because the body is sent as HTML.
        /// </summary>
        protected string Msgbody(string from, string taskName, string projectName, string ReviewDeadline)
        {
            // The page is built by string concatenation, one table row per value: task name,
            // sender, project and due date.
            string info = string.Empty;
            info = info + "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\"> ";
            info = info + "<html><head><title> Send Request Mail </title>";
            info = info + "<style type=\"text/css\"> .tr1 {width: 100px; height:auto; } .tr2 {width: 250px; height:auto; }</style></head>";
            info = info + "<body><table width= \"100%\" cellpadding=\"2\" cellspacing=\"2\" style=\"font-family:Tahoma; font-size:80%;\">";
            info = info + "<tr><td class=\"tr1\">&nbsp;</td><td>&nbsp;</td></tr> ";
            info = info + "<tr><td class=\"tr1\">Task Name </td><td>" + System.Web.HttpUtility.HtmlEncode(taskName) + "</td></tr>";
            info = info + "<tr><td class=\"tr1\">Sender</td><td>" + System.Web.HttpUtility.HtmlEncode(from) + "</td></tr>";
            info = info + "<tr><td class=\"tr1\">Project</td><td> " + System.Web.HttpUtility.HtmlEncode(projectName) + "</td></tr>";
            info = info + "<tr> <td class=\"tr1\">Due Date</td><td>" + System.Web.HttpUtility.HtmlEncode(ReviewDeadline) + "</td> </tr>";
            info = info + "<tr> <td class=\"tr1\"></td><td>&nbsp;&nbsp;&nbsp; </td></tr>";
            info = info + "</tr></table></body></html>";
            return info;

        }
        #endregion


    }
}
