// Stand-in for SharePoint's farm administration (SPFarm, web applications, content databases, timer
// jobs): one in-memory farm per process. AddWebApplication and AddPerson are the host's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public sealed class SPFarm
    {
        public static readonly SPFarm Local = new SPFarm();
        internal readonly List<SPWebApplication> WebApps = new List<SPWebApplication>();
        // The people directory: what the membership provider knows, by login.
        internal readonly List<SPUser> People = new List<SPUser>();

        public IEnumerable<SPWebApplication> WebApplications { get { return WebApps; } }

        public SPWebApplication AddWebApplication(string url)
        {
            SPWebApplication app = new SPWebApplication(url.TrimEnd('/'));
            WebApps.Add(app);
            return app;
        }

        public void AddPerson(string loginName, string name, string email)
        {
            People.Add(new SPUser { LoginName = loginName, Name = name, Email = email });
        }

        internal SPUser FindPerson(string account)
        {
            return People.FirstOrDefault(p => string.Equals(p.LoginName, account, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Email, account, StringComparison.OrdinalIgnoreCase));
        }

        internal SiteData FindSite(string url)
        {
            url = url.TrimEnd('/');
            return WebApps.SelectMany(a => a.Db.SiteList)
                .Where(s => url.StartsWith(s.Url, StringComparison.OrdinalIgnoreCase)
                    && (url.Length == s.Url.Length || url[s.Url.Length] == '/'))
                .OrderByDescending(s => s.Url.Length).FirstOrDefault();
        }
    }

    public class SPPersistedObject
    {
        public string Name { get; set; }
        public SPPersistedObject Parent { get; internal set; }
    }

    public class SPService : SPPersistedObject { }

    public class SPServer : SPPersistedObject { }

    public sealed class SPWebApplication : SPPersistedObject
    {
        internal readonly SPContentDatabase Db = new SPContentDatabase();
        internal readonly List<SPJobDefinition> Jobs = new List<SPJobDefinition>();

        internal SPWebApplication(string url)
        {
            Url = url;
            Db.WebApplication = this;
        }

        public string Url { get; private set; }
        public SPSiteCollection Sites { get { return Db.Sites; } }
        public SPContentDatabaseCollection ContentDatabases { get { return new SPContentDatabaseCollection(this); } }
        public SPJobDefinitionCollection JobDefinitions { get { return new SPJobDefinitionCollection(this); } }
    }

    public sealed class SPContentDatabase
    {
        internal readonly List<SiteData> SiteList = new List<SiteData>();
        internal SPWebApplication WebApplication;

        public Guid Id { get; } = Guid.NewGuid();
        public SPSiteCollection Sites { get { return new SPSiteCollection(this); } }
    }

    public sealed class SPContentDatabaseCollection : IEnumerable<SPContentDatabase>
    {
        private readonly SPWebApplication app;
        internal SPContentDatabaseCollection(SPWebApplication app) { this.app = app; }

        public SPContentDatabase this[Guid id]
        {
            get { return app.Db.Id == id ? app.Db : null; }
        }

        /// <summary>
        /// Yields only the web application's single database, so RunJobs executes each job once per
        /// tick; a SharePoint web application can hold several content databases.
        /// </summary>
        public IEnumerator<SPContentDatabase> GetEnumerator() { yield return app.Db; }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPSiteCollection
    {
        private readonly SPContentDatabase db;
        internal SPSiteCollection(SPContentDatabase db) { this.db = db; }

        public int Count { get { return db.SiteList.Count; } }
        public SPSite this[int index] { get { return new SPSite(db.SiteList[index]); } }

        // Creates a site collection at a server-relative or absolute URL with its root web.
        public SPSite Add(string siteUrl, string title, string ownerLogin)
        {
            string url = siteUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? siteUrl : db.WebApplication.Url + siteUrl;
            SiteData site = new SiteData(db, url.TrimEnd('/'), title) { Owner = ownerLogin };
            db.SiteList.Add(site);
            SPSite result = new SPSite(site);
            if (ownerLogin != null)
                result.RootWeb.EnsureUser(ownerLogin);
            return result;
        }
    }

    public enum SPJobLockType { None, ContentDatabase, Job }

    public class SPJobDefinition : SPPersistedObject
    {
        public SPJobDefinition() { }

        /// <summary>
        /// The server and lockType arguments are dropped in this stub; SharePoint keeps the lock
        /// type on the job and uses it to limit where the job runs.
        /// </summary>
        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
        {
            Name = name;
            Parent = service;
        }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
        {
            Name = name;
            Parent = webApplication;
        }

        public string Title { get; set; }
        public SPSchedule Schedule { get; set; }

        public virtual void Execute(Guid targetInstanceId) { }

        // Saves the job into its web application's job definitions.
        public void Update()
        {
            SPWebApplication app = Parent as SPWebApplication;
            // A job parented to a service throws here, while SharePoint's Update also saves jobs
            // that belong to a service.
            if (app == null)
                throw new SPException("The job has no web application.");
            if (!app.Jobs.Contains(this))
                app.Jobs.Add(this);
        }

        public void Delete()
        {
            SPWebApplication app = Parent as SPWebApplication;
            if (app != null)
                app.Jobs.Remove(this);
        }
    }

    public sealed class SPJobDefinitionCollection : IEnumerable<SPJobDefinition>
    {
        private readonly SPWebApplication app;
        internal SPJobDefinitionCollection(SPWebApplication app) { this.app = app; }

        // A copy is enumerated, so a job may be deleted while the loop runs.
        public IEnumerator<SPJobDefinition> GetEnumerator() { return app.Jobs.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Microsoft.SharePoint
{
    public abstract class SPSchedule { }

    public sealed class SPMinuteSchedule : SPSchedule
    {
        public int BeginSecond { get; set; }
        public int EndSecond { get; set; }
        public int Interval { get; set; }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
        public SPException(string message, Exception innerException) : base(message, innerException) { }
    }
}
