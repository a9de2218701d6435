// Stand-in for SharePoint's SPUtility: mail goes through System.Net.Mail with the configured SMTP settings.
using System;
using System.Net.Mail;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        public static bool SendEmail(SPWeb web, bool fAppendHtmlTag, bool fHtmlEncode, string to, string subject, string htmlBody)
        {
            try
            {
                string body = fHtmlEncode ? HttpUtility.HtmlEncode(htmlBody) : htmlBody;
                MailMessage message = new MailMessage
                {
                    Subject = subject,
                    Body = fAppendHtmlTag ? "<html><body>" + body + "</body></html>" : body,
                    IsBodyHtml = true
                };
                foreach (string address in to.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    message.To.Add(address.Trim());
                // Takes its server and sender from the application's mail configuration, not from
                // the web application's outgoing mail settings that SharePoint uses.
                new SmtpClient().Send(message);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
