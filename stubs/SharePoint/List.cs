// Stand-in for SharePoint's lists: lists, fields, views and CAML queries over in-memory data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101 }

    public enum SPFieldType { Integer = 1, Text = 2, DateTime = 4, Counter = 5, Number = 9, Guid = 14, User = 20 }

    public enum SPFieldUserSelectionMode { PeopleOnly = 0, PeopleAndGroups = 1 }

    public enum SPDateTimeFieldFormatType { DateOnly = 0, DateTime = 1 }

    internal sealed class ListData
    {
        internal readonly Guid Id = Guid.NewGuid();
        internal string Title;
        internal bool OnQuickLaunch = true;
        internal SPListTemplateType Template;
        internal readonly List<SPField> Fields = new List<SPField>();
        internal readonly List<ItemData> Items = new List<ItemData>();
        internal readonly List<SPRoleAssignment> Roles = new List<SPRoleAssignment>();
        internal readonly List<SPEventReceiverDefinition> Receivers = new List<SPEventReceiverDefinition>();
        internal List<string> ViewFields = new List<string>();
        internal int NextId = 1;
    }

    public sealed class SPListCollection : IEnumerable<SPList>
    {
        internal SPListCollection(SPWeb web) { Web = web; }

        public SPWeb Web { get; private set; }
        public int Count { get { return Web.Data.Lists.Count; } }

        public SPList this[string title]
        {
            get { return Wrap(Web.Data.Lists.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)), title); }
        }

        public SPList this[Guid id]
        {
            get { return Wrap(Web.Data.Lists.FirstOrDefault(l => l.Id == id), id.ToString()); }
        }

        private SPList Wrap(ListData list, string name)
        {
            if (list == null)
                throw new ArgumentException("List does not exist: " + name);
            return new SPList(Web, list);
        }

        // Creates a list with the built-in columns of its template.
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            if (Web.Data.Lists.Any(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)))
                throw new SPException("A list with the title " + title + " already exists.");
            ListData list = new ListData { Title = title, Template = templateType };
            // Only these columns are created in this stub; SharePoint lists also get others, such
            // as Created and Modified.
            list.Fields.Add(new SPField { Title = "ID", InternalName = "ID", Type = SPFieldType.Counter });
            list.Fields.Add(new SPField { Title = "Title", InternalName = "Title", Type = SPFieldType.Text, Required = true });
            list.Fields.Add(new SPFieldUser { Title = "Created By", InternalName = "Author", Type = SPFieldType.User });
            list.Fields.Add(new SPFieldUser { Title = "Modified By", InternalName = "Editor", Type = SPFieldType.User });
            if (templateType == SPListTemplateType.DocumentLibrary)
                list.Fields.Add(new SPField { Title = "Name", InternalName = "FileLeafRef", Type = SPFieldType.Text, Required = true });
            list.ViewFields = list.Fields.Skip(1).Select(f => f.InternalName).ToList();
            Web.Data.Lists.Add(list);
            return list.Id;
        }

        public IEnumerator<SPList> GetEnumerator() { return Web.Data.Lists.Select(l => new SPList(Web, l)).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPList
    {
        internal readonly ListData Data;

        internal SPList(SPWeb web, ListData data)
        {
            ParentWeb = web;
            Data = data;
            OnQuickLaunch = data.OnQuickLaunch;
        }

        public SPWeb ParentWeb { get; private set; }
        public Guid ID { get { return Data.Id; } }
        public string Title { get { return Data.Title; } }
        public SPListTemplateType BaseTemplate { get { return Data.Template; } }
        public bool OnQuickLaunch { get; set; }
        public SPFieldCollection Fields { get { return new SPFieldCollection(Data, ParentWeb.Site); } }
        public SPListItemCollection Items { get { return new SPListItemCollection(this, Data.Items); } }
        public SPView DefaultView { get { return new SPView(Data); } }
        public SPRoleAssignmentCollection RoleAssignments { get { return new SPRoleAssignmentCollection(Data.Roles); } }
        public SPEventReceiverDefinitionCollection EventReceivers { get { return new SPEventReceiverDefinitionCollection(Data.Receivers); } }

        public void Update() { Data.OnQuickLaunch = OnQuickLaunch; }

        public SPListItemCollection GetItems(SPQuery query)
        {
            // Only the <Where> is read, so an <OrderBy> in the query is ignored and items come in
            // stored order, whereas SharePoint sorts by it.
            XElement where = Caml.Where(query.Query);
            return new SPListItemCollection(this, Data.Items.Where(i => Caml.Matches(where, new SPListItem(this, i, null))));
        }

        public SPListItem GetItemById(int id)
        {
            ItemData item = Data.Items.FirstOrDefault(i => i.Id == id);
            if (item == null)
                throw new ArgumentException("Item does not exist: " + id);
            return new SPListItem(this, item, null);
        }

        // Fires ListDeleting on the web's receivers first, as SharePoint does.
        public void Delete()
        {
            SPListEventProperties properties = new SPListEventProperties { ListId = ID, ListTitle = Title, Web = ParentWeb };
            SPEventReceiverDefinition.Fire<SPListEventReceiver>(ParentWeb.Data.Receivers, SPEventReceiverType.ListDeleting, r => r.ListDeleting(properties));
            ParentWeb.Data.Lists.Remove(Data);
            SPEventReceiverDefinition.Fire<SPListEventReceiver>(ParentWeb.Data.Receivers, SPEventReceiverType.ListDeleted, r => r.ListDeleted(properties));
        }
    }

    public class SPField
    {
        internal ListData List;

        public string Title { get; internal set; }
        public string InternalName { get; internal set; }
        public SPFieldType Type { get; internal set; }
        public bool Required { get; set; }
        public bool ShowInEditForm { get; set; } = true;

        // Saves this copy's settings as the list's column.
        public void Update()
        {
            int index = List.Fields.FindIndex(f => f.InternalName == InternalName);
            List.Fields[index] = Copy(null);
        }

        internal SPField Copy(ListData list)
        {
            SPField copy = (SPField)MemberwiseClone();
            copy.List = list;
            return copy;
        }
    }

    public sealed class SPFieldUser : SPField
    {
        public SPFieldUserSelectionMode SelectionMode { get; set; }
        public bool AllowMultipleValues { get; set; }
        public string LookupField { get; set; }
        public int SelectionGroup { get; set; }
    }

    public sealed class SPFieldDateTime : SPField
    {
        public SPDateTimeFieldFormatType DisplayFormat { get; set; }
    }

    public sealed class SPFieldCollection
    {
        private readonly ListData list;
        private readonly SPSite site;
        internal SPFieldCollection(ListData list, SPSite site) { this.list = list; this.site = site; }

        internal SPField Find(string name)
        {
            return list.Fields.FirstOrDefault(f => f.Title == name) ?? list.Fields.FirstOrDefault(f => f.InternalName == name);
        }

        public SPField this[string name]
        {
            get
            {
                SPField field = Find(name);
                if (field == null)
                    throw new ArgumentException("Column does not exist: " + name);
                return field.Copy(list);
            }
        }

        public bool ContainsField(string name) { return Find(name) != null; }

        // The internal name is the display name encoded as SharePoint does ("% Complete" -> _x0025__x0020_Complete).
        // Managing columns needs the Manage Lists right: the site collection's owner, or the system
        // account through a site opened under elevation.
        public string Add(string displayName, SPFieldType type, bool required)
        {
            if (site.UserName != SPWeb.SystemAccount && !string.Equals(site.UserName, site.Data.Owner, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Access denied: " + site.UserName + " may not manage the columns of " + list.Title + ".");
            if (ContainsField(displayName))
                throw new SPException("A column named " + displayName + " already exists.");
            SPField field = type == SPFieldType.User ? new SPFieldUser()
                : type == SPFieldType.DateTime ? new SPFieldDateTime() : new SPField();
            field.Title = displayName;
            // The encoded name is not shortened here, while SharePoint cuts internal names to 32
            // characters.
            field.InternalName = XmlConvert.EncodeName(displayName);
            field.Type = type;
            field.Required = required;
            list.Fields.Add(field);
            return field.InternalName;
        }
    }

    public sealed class SPView
    {
        private readonly ListData list;

        internal SPView(ListData list)
        {
            this.list = list;
            ViewFields = new SPViewFieldCollection(list.ViewFields);
        }

        public SPViewFieldCollection ViewFields { get; private set; }

        public void Update() { list.ViewFields = ViewFields.Names.ToList(); }
    }

    public sealed class SPViewFieldCollection : IEnumerable<string>
    {
        internal readonly List<string> Names;
        internal SPViewFieldCollection(IEnumerable<string> names) { Names = names.ToList(); }

        public void Add(string strField) { Names.Add(strField); }
        public void DeleteAll() { Names.Clear(); }
        public IEnumerator<string> GetEnumerator() { return Names.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPQuery
    {
        public string Query { get; set; }
    }

    // Evaluates the <Where> of a CAML query: And, Or, Eq, Neq, Contains. As in SharePoint, the query is
    // the inner XML of <Query>: a <Where> that is not at its top (inside a <Query> tag) filters nothing.
    internal static class Caml
    {
        internal static XElement Where(string query)
        {
            return string.IsNullOrEmpty(query) ? null : XElement.Parse("<Root>" + query + "</Root>").Elements("Where").FirstOrDefault();
        }

        internal static bool Matches(XElement where, SPListItem item)
        {
            return where == null || Eval(where.Elements().First(), item);
        }

        private static bool Eval(XElement e, SPListItem item)
        {
            switch (e.Name.LocalName)
            {
                case "And": return e.Elements().All(c => Eval(c, item));
                case "Or": return e.Elements().Any(c => Eval(c, item));
                case "Eq": return Compare(e, item, false);
                case "Neq": return !Compare(e, item, false);
                case "Contains": return Compare(e, item, true);
                // Gt, Lt, IsNull and the other comparisons that SharePoint's CAML accepts throw
                // here.
                default: throw new SPException("The query element " + e.Name + " is not supported.");
            }
        }

        private static bool Compare(XElement e, SPListItem item, bool contains)
        {
            string name = (string)e.Element("FieldRef").Attribute("Name");
            XElement valueElement = e.Element("Value");
            string type = (string)valueElement.Attribute("Type");
            string text = valueElement.Value;
            SPField field = item.ParentList.Fields.Find(name);
            if (field == null)
                throw new SPException("One or more field types are not installed properly: " + name);
            object value = item.Stored(field);
            if (value == null)
                return false;
            switch (type)
            {
                case "Number":
                case "Integer":
                case "Counter":
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture) == double.Parse(text, CultureInfo.InvariantCulture);
                case "Guid":
                    return new Guid(value.ToString()) == new Guid(text);
                case "User":
                case "UserMulti":
                    return ((List<int>)value).Select(id => item.Web.SiteUsers.FirstOrDefault(u => u.ID == id)).Any(u => u != null
                        && (string.Equals(u.LoginName, text, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(u.Email, text, StringComparison.OrdinalIgnoreCase) || u.ID.ToString() == text));
                // DateTime and other types compare the stored value's ToString with the text,
                // ignoring case, whereas SharePoint compares DateTime values as dates.
                default:
                    string s = value.ToString();
                    return contains ? s.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 : string.Equals(s, text, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
