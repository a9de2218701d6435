using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectsTask.Tests
{
    // Builds a farm as the host would and reads the mail the SMTP server received.
    internal static class TestFarm
    {
        private static int count;

        // Each test gets a web application of its own, so a job or a query sees only that test's sites.
        internal static SPWebApplication NewWebApplication()
        {
            return SPFarm.Local.AddWebApplication("http://farm" + Interlocked.Increment(ref count) + ".test");
        }

        // A project site with its owner, signed in, and a "... Members" group.
        internal static SPSite NewProject(string title, string ownerLogin)
        {
            SignIn(ownerLogin);
            SPSite site = NewWebApplication().Sites.Add("/sites/" + title.ToLowerInvariant(), title, ownerLogin);
            SPUser owner = site.RootWeb.EnsureUser(ownerLogin);
            site.RootWeb.SiteGroups.Add(title + " Members", owner, owner, "");
            return site;
        }

        // A person of the directory with a unique address; returns the forms login.
        internal static string AddPerson(string name)
        {
            string email = name.ToLowerInvariant() + Guid.NewGuid().ToString("N").Substring(0, 8) + "@fabrikam.com";
            SPFarm.Local.AddPerson("i:0#.f|sqlmember|" + email, name, email);
            return "i:0#.f|sqlmember|" + email;
        }

        internal static string Email(string login)
        {
            return login.Substring(login.LastIndexOf('|') + 1);
        }

        internal static void SignIn(string login)
        {
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(login), new string[0]);
        }

        // A request for a page under the given web, as SharePoint has one while it activates a web feature.
        internal static void Request(string url)
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/");
            HttpContext.Current = url == null ? null : new HttpContext(new HttpRequest("", url + "/_layouts/settings.aspx", ""), new HttpResponse(TextWriter.Null));
        }

        internal sealed class Mail
        {
            internal string From, To, Subject, Body;
        }

        // Messages the SMTP server stored in its Maildir that this address sent or received.
        internal static List<Mail> Mails(string address)
        {
            string dir = Path.Combine(Environment.GetEnvironmentVariable("PROJECTSTASK_MAILDIR") ?? "/tmp/projectstask-mail", "new");
            if (!Directory.Exists(dir))
                return new List<Mail>();
            return Directory.GetFiles(dir).Select(f => Parse(File.ReadAllText(f)))
                .Where(m => (m.To + " " + m.From).IndexOf(address, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        private static Mail Parse(string raw)
        {
            raw = raw.Replace("\r\n", "\n");
            int split = raw.IndexOf("\n\n", StringComparison.Ordinal);
            string headers = Regex.Replace(raw.Substring(0, split), @"\n[ \t]+", " ");
            string body = raw.Substring(split + 2);
            Func<string, string> header = name => Regex.Match(headers, "^" + name + ": *(.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value.Trim();
            string encoding = header("Content-Transfer-Encoding").ToLowerInvariant();
            if (encoding == "base64")
                body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\n", "")));
            else if (encoding == "quoted-printable")
                body = Regex.Replace(body.Replace("=\n", ""), "=([0-9A-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
            return new Mail { From = header("From"), To = header("To"), Subject = header("Subject"), Body = body };
        }
    }
}
