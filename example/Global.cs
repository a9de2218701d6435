using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ProjectsTask.Features.Feature;
using ProjectsTask.Features.ProjectTaskEventHandler;
using ProjectsTask.SqlServer;

namespace ProjectsTask.Example
{
    // SharePoint's part: builds the farm at start, starts the content database's stand-in, serves every web's /_layouts and /_CONTROLTEMPLATES
    // from the one deployed copy, shows list views and runs the registered timer jobs on their schedule.
    public class Global : HttpApplication
    {
        internal const string WebApplicationUrl = "http://localhost:8080";
        private const string Author = "i:0#.f|sqlmember|alice@fabrikam.com";
        private static readonly string Assembly = typeof(FeatureEventReceiver).Assembly.FullName;
        /// <summary>
        /// Kept in a static field so the Timer stays referenced and is not garbage-collected while
        /// the application runs.
        /// </summary>
        private static Timer timer;
        /// <summary>
        /// Counts timer ticks since start; RunJobs changes it only through Interlocked, because
        /// ticks run on pool threads and can overlap.
        /// </summary>
        private static int minutes;

        protected void Application_Start(object sender, EventArgs e)
        {
            SPWebApplication app = SPFarm.Local.AddWebApplication(WebApplicationUrl);
            SPFarm.Local.AddPerson(Author, "Alice Author", "alice@fabrikam.com");
            SPFarm.Local.AddPerson("i:0#.f|sqlmember|bob@fabrikam.com", "Bob Reviewer", "bob@fabrikam.com");
            SPFarm.Local.AddPerson("i:0#.f|sqlmember|carol@fabrikam.com", "Carol Editor", "carol@fabrikam.com");
            SPFarm.Local.AddPerson("i:0#.f|sqlmember|dave@fabrikam.com", "Dave Visitor", "dave@fabrikam.com");
            // AddProject replaces HttpContext.Current with a made-up request for each site, so the
            // start-up context is saved here and put back afterwards.
            HttpContext start = HttpContext.Current;
            AddProject(app, "/", "Fabrikam");
            AddProject(app, "/sites/proj1", "Project One");
            AddProject(app, "/sites/proj2", "Project Two");
            HttpContext.Current = start;
            // DataSource has the form "host,port". For example, "localhost,1433" gives
            // IndexOf(',') + 1 = 10, and Substring yields "1433", which is the port passed to
            // ContentDatabase.
            string server = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ASPNET_WSS_Content1"].ConnectionString).DataSource;
            new ContentDatabase(int.Parse(server.Substring(server.IndexOf(',') + 1))).Start();
            // The first tick comes 60000 ms after start and the rest every 60000 ms, each
            // receiving the web application as state.
            timer = new Timer(RunJobs, app, 60000, 60000);
        }

        // A site collection as its owner sets it up: the members group, the two features activated,
        // the receivers registered as the solution's manifests register them, and a document library.
        private static void AddProject(SPWebApplication app, string url, string title)
        {
            SPSite site = app.Sites.Add(url, title, Author);
            // Gives code that reads HttpContext.Current a request addressed to this site's
            // settings page, with the owner as its user.
            HttpContext.Current = new HttpContext(new HttpRequest("", site.Url + "/_layouts/settings.aspx", ""), new HttpResponse(TextWriter.Null));
            HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(Author), new string[0]);
            SPWeb web = new SPSite(site.Url).RootWeb;
            // EnsureUser gives the owner as an SPUser of the web, which the members group needs as
            // both owner and default user.
            SPUser owner = web.EnsureUser(Author);
            web.SiteGroups.Add(title + " Members", owner, owner, "");
            // The site feature is handed the site collection as its parent, and the web feature is
            // handed the root web.
            new FeatureEventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = site } });
            new ProjectTaskEventHandlerEventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = web } });
            // The class is only resolved when a list is deleted: Fire calls Type.GetType(class +
            // ", " + assembly, true), so a wrong name throws then, not here.
            web.EventReceivers.Add(SPEventReceiverType.ListDeleting, Assembly, "ProjectsTask.EventReceiverDeleteList.EventReceiverDeleteList");
            SPList library = web.Lists[web.Lists.Add("Documents", "", SPListTemplateType.DocumentLibrary)];
            library.EventReceivers.Add(SPEventReceiverType.ItemDeleting, Assembly, "ProjectsTask.EventReceiverDeleteListDocInfo.EventReceiverDeleteListDocInfo");
            // Saving a new item fires no receiver, so these first run when a document is later
            // updated or deleted.
            library.EventReceivers.Add(SPEventReceiverType.ItemUpdated, Assembly, "ProjectsTask.ProjectTaskPermissionEventHandler.ProjectTaskPermissionEventHandler");
            foreach (string name in new[] { "Project Plan.docx", "Budget.xlsx", "Requirements.docx" })
            {
                SPListItem document = library.Items.Add();
                // "Name" is found by column title and stored under FileLeafRef; Title gets the
                // name without extension, so "Budget.xlsx" gives "Budget".
                document["Name"] = name;
                document["Title"] = Path.GetFileNameWithoutExtension(name);
                // Each save of a new item takes the list's next ID, 1, 2 and 3 here, and sets
                // Author and Editor to the current user.
                document.Update();
            }
        }

        // The timer service: every minute, the jobs whose minute schedule is due run once per content database;
        // a run that fails is logged (fastcgi.log) as the timer service records it in the job's history.
        private static void RunJobs(object state)
        {
            SPWebApplication app = (SPWebApplication)state;
            // The counter makes the tick number: the fifth tick sees minute 5.
            int minute = Interlocked.Increment(ref minutes);
            foreach (SPJobDefinition job in app.JobDefinitions)
            {
                SPMinuteSchedule schedule = job.Schedule as SPMinuteSchedule;
                // Only jobs with a minute schedule run. An Interval of 0 or below counts as 1, so
                // the job runs every tick, while Interval 5 runs at minutes 5, 10 and 15. The
                // catch keeps one failing job from stopping the others.
                if (schedule != null && minute % Math.Max(schedule.Interval, 1) == 0)
                    foreach (SPContentDatabase db in app.ContentDatabases)
                        try { job.Execute(db.Id); }
                        catch (Exception ex) { Console.Error.WriteLine("Timer job " + job.Name + " failed: " + ex); }
            }
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            // For "/sites/proj1/_layouts/x.aspx", group 1 is "/_layouts/x.aspx"; the original
            // query is appended to it so the rewritten request carries the same parameters.
            Match shared = Regex.Match(Request.Path, "^/sites/[^/]+(/(_layouts|_CONTROLTEMPLATES)/.*)$", RegexOptions.IgnoreCase);
            if (shared.Success)
                Context.RewritePath(shared.Groups[1].Value + Request.Url.Query);
        }

        // SharePoint's list views, plainly: /WEB/LIBRARY/Forms/AllItems.aspx and /WEB/Lists/LIST/AllItems.aspx.
        protected void Application_PostAuthorizeRequest(object sender, EventArgs e)
        {
            // The lazy first group stops at the web: "/sites/proj1/Documents/Forms/AllItems.aspx"
            // gives "/sites/proj1" and "Documents", while "/Lists/Tasks/AllItems.aspx" gives ""
            // and "Tasks".
            Match view = Regex.Match(Request.Path, "^(.*?)/(Lists/)?([^/]+)/(Forms/)?AllItems\\.aspx$", RegexOptions.IgnoreCase);
            // Paths under "/_", such as the shared layouts, are left to their own pages.
            if (!view.Success || Request.Path.StartsWith("/_", StringComparison.Ordinal))
                return;
            SPWeb web = new SPSite(WebApplicationUrl + view.Groups[1].Value).OpenWeb();
            // The title must match exactly, with case; when no list matches, the request goes on
            // unchanged.
            SPList list = web.Lists.FirstOrDefault(l => l.Title == view.Groups[3].Value);
            if (list == null)
                return;
            Response.ContentType = "text/html";
            Response.Write(ListView(web, list));
            // Ends the pipeline after the view is written, so no page handler runs for the .aspx
            // path.
            CompleteRequest();
        }

        /// <summary>
        /// Builds a table whose columns are the default view's fields, resolved through the list's
        /// field indexer, which throws for an unknown name. Every title and value is HTML-encoded;
        /// user columns show their "id;#value" text.
        /// </summary>
        private static string ListView(SPWeb web, SPList list)
        {
            StringBuilder html = new StringBuilder("<!DOCTYPE html><html><head><title>" + HttpUtility.HtmlEncode(list.Title) + "</title></head><body>");
            html.Append("<h1>" + HttpUtility.HtmlEncode(web.Title + ": " + list.Title) + "</h1><table border=\"1\"><tr>");
            SPField[] fields = list.DefaultView.ViewFields.Select(name => list.Fields[name]).ToArray();
            foreach (SPField field in fields)
                html.Append("<th>" + HttpUtility.HtmlEncode(field.Title) + "</th>");
            html.Append("</tr>");
            foreach (SPListItem item in list.Items)
            {
                // A document library with the default view has four headers (Title, Author,
                // Editor, FileLeafRef) but five cells per row, the last holding the link.
                html.Append("<tr>");
                foreach (SPField field in fields)
                    html.Append("<td>" + HttpUtility.HtmlEncode(Convert.ToString(item[field.InternalName])) + "</td>");
                // The ribbon's Allocate Tasks button of the solution, for a document.
                if (list.BaseTemplate == SPListTemplateType.DocumentLibrary)
                    html.Append("<td><a href=\"" + HttpUtility.HtmlAttributeEncode(web.Url + "/_layouts/ProjectsTask/AllocateTasks.aspx?List=" + list.ID.ToString("B")
                        + "&ItemId=" + item.ID + "&ListUrl=" + HttpUtility.UrlEncode(list.Title)) + "\">Allocate Tasks</a></td>");
                html.Append("</tr>");
            }
            return html.Append("</table></body></html>").ToString();
        }
    }
}
