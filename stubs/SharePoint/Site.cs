// Stand-in for SharePoint's site object model: site collections, webs, users, groups, roles,
// SPContext and SPSecurity. Every SPSite/SPWeb is a view on the farm's in-memory data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    internal sealed class SiteData
    {
        internal readonly Guid Id = Guid.NewGuid();
        internal readonly SPContentDatabase Db;
        internal readonly string Url;
        internal readonly WebData Web;
        internal readonly List<SPUser> Users = new List<SPUser>();
        internal readonly List<SPGroup> Groups = new List<SPGroup>();
        internal int NextPrincipalId = 1;
        internal string Owner;

        internal SiteData(SPContentDatabase db, string url, string title)
        {
            Db = db;
            Url = url;
            Web = new WebData { Title = title };
        }

        internal SPUser FindUser(string login)
        {
            return Users.FirstOrDefault(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal sealed class WebData
    {
        internal readonly Guid Id = Guid.NewGuid();
        internal string Title;
        internal readonly List<ListData> Lists = new List<ListData>();
        internal readonly List<SPEventReceiverDefinition> Receivers = new List<SPEventReceiverDefinition>();
    }

    public sealed class SPSite : IDisposable
    {
        internal readonly SiteData Data;
        // The account the site was opened as: the system account under elevation.
        internal readonly string UserName;

        public SPSite(string requestUrl)
            : this(SPFarm.Local.FindSite(requestUrl) ?? throw new FileNotFoundException("No site collection at " + requestUrl)) { }

        public SPSite(Guid id)
            : this(SPFarm.Local.WebApps.SelectMany(a => a.Db.SiteList).FirstOrDefault(s => s.Id == id)
                ?? throw new FileNotFoundException("No site collection with id " + id)) { }

        internal SPSite(SiteData data)
        {
            Data = data;
            UserName = SPSecurity.CurrentUserName();
        }

        public Guid ID { get { return Data.Id; } }
        public string Url { get { return Data.Url; } }
        public SPWebApplication WebApplication { get { return Data.Db.WebApplication; } }
        public SPWeb RootWeb { get { return new SPWeb(this, Data.Web); } }

        public SPWeb OpenWeb() { return RootWeb; }

        /// <summary>
        /// Only the root web exists in this stub, so any id other than the root web's throws,
        /// whereas SharePoint opens any web of the site collection by its id.
        /// </summary>
        public SPWeb OpenWeb(Guid id)
        {
            if (id != Data.Web.Id)
                throw new FileNotFoundException("No web with id " + id);
            return RootWeb;
        }

        // A URL that names no web still gives a web object, as SharePoint does; it only fails when used.
        public SPWeb OpenWeb(string strUrl)
        {
            string path = new Uri(Data.Url).AbsolutePath.TrimEnd('/');
            string url = strUrl.TrimEnd('/');
            bool root = url == "" || string.Equals(url, path, StringComparison.OrdinalIgnoreCase)
                || string.Equals(url, Data.Url, StringComparison.OrdinalIgnoreCase);
            return new SPWeb(this, root ? Data.Web : null);
        }

        // Nothing to release: the data stays in the farm.
        public void Dispose() { }

        public override string ToString() { return Url; }
    }

    public sealed class SPWeb : IDisposable
    {
        internal const string SystemAccount = "SHAREPOINT\\system";
        private readonly WebData data;

        internal SPWeb(SPSite site, WebData data)
        {
            Site = site;
            this.data = data;
        }

        internal WebData Data { get { return data ?? throw new FileNotFoundException("The web does not exist."); } }

        public SPSite Site { get; private set; }
        public Guid ID { get { return Data.Id; } }
        public string Title { get { return Data.Title; } }
        public string Url { get { return Site.Url; } }
        /// <summary>
        /// Only stored in this stub and never checked, whereas SharePoint refuses updates made
        /// during a GET request unless this is set.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }
        public SPListCollection Lists { get { return new SPListCollection(this); } }
        /// <summary>
        /// Gives every group of the site collection, the same list as SiteGroups, whereas
        /// SharePoint's SPWeb.Groups lists only the groups that have permissions on the web.
        /// </summary>
        public SPGroupCollection Groups { get { return new SPGroupCollection(Site.Data); } }
        public SPGroupCollection SiteGroups { get { return new SPGroupCollection(Site.Data); } }
        public SPUserCollection SiteUsers { get { return new SPUserCollection(Site.Data); } }
        /// <summary>
        /// The same list as SiteUsers in this stub, whereas SharePoint's AllUsers and SiteUsers are
        /// kept apart.
        /// </summary>
        public SPUserCollection AllUsers { get { return new SPUserCollection(Site.Data); } }
        public SPRoleDefinitionCollection RoleDefinitions { get { return new SPRoleDefinitionCollection(); } }
        public SPEventReceiverDefinitionCollection EventReceivers { get { return new SPEventReceiverDefinitionCollection(Data.Receivers); } }

        // The site user the web was opened as; a person of the directory becomes a site user on first visit.
        public SPUser CurrentUser
        {
            get
            {
                string name = Site.UserName;
                if (string.IsNullOrEmpty(name))
                    return null;
                SPUser user = Site.Data.FindUser(name);
                if (user == null && (name == SystemAccount || SPFarm.Local.FindPerson(name) != null))
                    user = EnsureUser(name);
                return user;
            }
        }

        public SPUser EnsureUser(string logonName)
        {
            SPUser person = logonName == SystemAccount
                ? new SPUser { LoginName = SystemAccount, Name = "System Account" }
                : SPFarm.Local.FindPerson(logonName);
            SPUser user = Site.Data.FindUser(person != null ? person.LoginName : logonName);
            if (user != null)
                return user;
            if (person == null)
                throw new SPException("The user does not exist or is not unique: " + logonName);
            user = new SPUser { ID = Site.Data.NextPrincipalId++, LoginName = person.LoginName, Name = person.Name, Email = person.Email };
            Site.Data.Users.Add(user);
            return user;
        }

        // Nothing to release: the data stays in the farm.
        public void Dispose() { }

        public override string ToString() { return Title; }
    }

    public sealed class SPContext
    {
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }

        // The web that the current request's URL falls in, as requested before any rewrite; null outside a request.
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null)
                    return null;
                SPContext context = http.Items["SPContext"] as SPContext;
                if (context == null)
                {
                    SiteData site = SPFarm.Local.FindSite(new Uri(http.Request.Url, http.Request.RawUrl).GetLeftPart(UriPartial.Path));
                    if (site == null)
                        return null;
                    context = new SPContext { Site = new SPSite(site) };
                    context.Web = context.Site.RootWeb;
                    http.Items["SPContext"] = context;
                }
                return context;
            }
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        [ThreadStatic]
        private static bool elevated;

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            bool was = elevated;
            // This stub only sets a per-thread flag that makes newly opened sites report the
            // system account, whereas SharePoint also runs the delegate under the application
            // pool's Windows identity.
            elevated = true;
            try { secureCode(); }
            finally { elevated = was; }
        }

        internal static string CurrentUserName()
        {
            if (elevated)
                return SPWeb.SystemAccount;
            HttpContext http = HttpContext.Current;
            IPrincipal principal = http != null && http.User != null ? http.User : Thread.CurrentPrincipal;
            return principal != null && principal.Identity != null ? principal.Identity.Name : null;
        }
    }

    public abstract class SPPrincipal
    {
        public int ID { get; internal set; }
        public string Name { get; internal set; }
    }

    public sealed class SPUser : SPPrincipal
    {
        public string LoginName { get; internal set; }
        public string Email { get; internal set; }
        public override string ToString() { return LoginName; }
    }

    public sealed class SPGroup : SPPrincipal
    {
        public override string ToString() { return Name; }
    }

    public sealed class SPUserCollection : IEnumerable<SPUser>
    {
        private readonly SiteData site;
        internal SPUserCollection(SiteData site) { this.site = site; }

        public SPUser this[string loginName]
        {
            get { return site.FindUser(loginName) ?? throw new SPException("User cannot be found: " + loginName); }
        }

        public SPUser GetByID(int id)
        {
            return site.Users.FirstOrDefault(u => u.ID == id) ?? throw new SPException("User cannot be found: " + id);
        }

        public string Xml
        {
            get
            {
                return new XElement("Users", site.Users.Select(u => new XElement("User",
                    new XAttribute("ID", u.ID), new XAttribute("Name", u.Name ?? ""),
                    new XAttribute("LoginName", u.LoginName), new XAttribute("Email", u.Email ?? "")))).ToString();
            }
        }

        public IEnumerator<SPUser> GetEnumerator() { return site.Users.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPGroupCollection : IEnumerable<SPGroup>
    {
        private readonly SiteData site;
        internal SPGroupCollection(SiteData site) { this.site = site; }

        public SPGroup this[string name]
        {
            get { return site.Groups.FirstOrDefault(g => g.Name == name) ?? throw new SPException("Group cannot be found: " + name); }
        }

        // Groups and users share one ID space in a site collection.
        public void Add(string name, SPPrincipal owner, SPUser defaultUser, string description)
        {
            // Ignores the owner, default user and description, and does not reject a name already
            // in use, whereas SharePoint throws an SPException on a duplicate group name.
            site.Groups.Add(new SPGroup { ID = site.NextPrincipalId++, Name = name });
        }

        public IEnumerator<SPGroup> GetEnumerator() { return site.Groups.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPRoleDefinition
    {
        internal SPRoleDefinition(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public sealed class SPRoleDefinitionCollection
    {
        /// <summary>
        /// A fixed set of four shared by every web in this stub, whereas SharePoint reads each
        /// web's own role definitions, including Limited Access and any custom ones.
        /// </summary>
        private static readonly SPRoleDefinition[] Definitions =
            { new SPRoleDefinition("Full Control"), new SPRoleDefinition("Design"), new SPRoleDefinition("Contribute"), new SPRoleDefinition("Read") };

        public SPRoleDefinition this[string name]
        {
            get { return Definitions.FirstOrDefault(d => d.Name == name) ?? throw new SPException("No role definition " + name); }
        }
    }

    public sealed class SPRoleDefinitionBindingCollection : IEnumerable<SPRoleDefinition>
    {
        private readonly List<SPRoleDefinition> bindings = new List<SPRoleDefinition>();
        public void Add(SPRoleDefinition roleDefinition) { bindings.Add(roleDefinition); }
        public IEnumerator<SPRoleDefinition> GetEnumerator() { return bindings.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPRoleAssignment
    {
        public SPRoleAssignment(SPPrincipal principal)
        {
            Member = principal;
            RoleDefinitionBindings = new SPRoleDefinitionBindingCollection();
        }

        public SPPrincipal Member { get; private set; }
        public SPRoleDefinitionBindingCollection RoleDefinitionBindings { get; private set; }
    }

    public sealed class SPRoleAssignmentCollection : IEnumerable<SPRoleAssignment>
    {
        private readonly List<SPRoleAssignment> assignments;
        internal SPRoleAssignmentCollection(List<SPRoleAssignment> assignments) { this.assignments = assignments; }

        public int Count { get { return assignments.Count; } }
        public void Add(SPRoleAssignment roleAssignment) { assignments.Add(roleAssignment); }
        public void Remove(int index) { assignments.RemoveAt(index); }
        public IEnumerator<SPRoleAssignment> GetEnumerator() { return assignments.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
