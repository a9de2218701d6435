/*
 * Builds an HTML notice about a document to review and mails it from the current user to the
 * reviewers and editors given. SendMailToRevewerAndEditor builds the body with Msgbody, sends it
 * with SendMail and reports success as a bool. Any failure while sending gives false, with no
 * detail.
 */
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using System.Net.Mail;
using System.Web;

namespace ProjectsTask
{
    class TaskEventHandlerEmailClass
    {
        /// <summary>
        /// status and message are instance fields that each call resets. Two concurrent calls on
        /// one instance would overwrite each other's values.
        /// </summary>
        bool status = false;
        string message = string.Empty;
        public bool SendMailToRevewerAndEditor(string strCurrentUser, string name, string title, string comments, string reviewDeadline, string Url, string[] AllVieweUser)
        {
            status = false;
            message = Msgbody(strCurrentUser, name, title, comments, reviewDeadline, Url);
            if (SendMail(AllVieweUser, strCurrentUser, "Notification Mail To Review RIC Document", message))
                status = true;
            return status;
        }
        private bool SendMail(string[] to, string from, string subject, string message)
        {
            bool result = true;
            try
            {

                using (MailMessage msgEmail = new MailMessage())
                {
                    // strCurrentUser must be a well-formed address. Otherwise MailAddress throws
                    // and the method returns false.
                    msgEmail.From = new MailAddress(from);
                    foreach (string recipient in to)
                    {
                        // Empty strings are skipped. A null entry still reaches MailAddress, which
                        // throws, so the whole send fails.
                        if (recipient != "")
                            msgEmail.To.Add(new MailAddress(recipient));

                    }

                    msgEmail.Subject = subject;
                    msgEmail.Body = message;
                    msgEmail.IsBodyHtml = true;
                    // Without arguments, SmtpClient takes its host and port from the application's
                    // mail settings configuration.
                    using (SmtpClient smtpClient = new SmtpClient())
                    {
                        smtpClient.Send(msgEmail);
                    }
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }
        private string Msgbody(string mailFrom, string name, string title, string comment, string deadline, string url)
        {
            string emailBody = string.Empty;

            emailBody += "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\"> ";
            emailBody += "<html><head><title> Send Request Mail </title>";
            emailBody += "<style type=\"text/css\"> .tr1 {width: 100px; height:auto; } .tr2 {width: 250px; height:auto; }</style></head>";
            emailBody += "<body><table width= \"100%\" cellpadding=\"2\" cellspacing=\"2\" style=\"font-family:Tahoma; font-size:80%;\">";
            emailBody += "<tr><td class=\"tr1\">&nbsp;</td><td>&nbsp;</td></tr> ";
            // Every value is HTML-encoded, so markup in a name or comment shows as plain text.
            emailBody = emailBody + "<tr><td class=\"tr1\">Task Name </td><td>" + HttpUtility.HtmlEncode(name) + "</td></tr>";
            emailBody = emailBody + "<tr><td class=\"tr1\">Sender</td><td>" + HttpUtility.HtmlEncode(mailFrom) + "</td></tr>";
            emailBody = emailBody + "<tr><td class=\"tr1\">Title</td><td> " + HttpUtility.HtmlEncode(title) + "</td></tr>";
            emailBody = emailBody + "<tr> <td class=\"tr1\">Comments</td><td>" + HttpUtility.HtmlEncode(comment) + "</td></tr>";
            emailBody = emailBody + "<tr> <td class=\"tr1\">Deadline</td><td>" + HttpUtility.HtmlEncode(deadline) + "</td> </tr>";
            emailBody += "<tr> <td class=\"tr1\"></td><td>&nbsp;&nbsp;&nbsp; </td></tr>";
            // The URL is attribute-encoded, so a quote in it cannot close the href.
            emailBody = emailBody + "<tr><td class=\"tr1\">&nbsp; </td><td class=\"tr2\">To review  the item <a href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\" >Click here...</a> </td></tr>";
            emailBody += "</tr></table></body></html>";
            return emailBody;
        }



    } // end of class
}
