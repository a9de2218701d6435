// Stand-in for SharePoint's list items, files and user values. An item holds its own copy of the
// values until Update saves them; reading a user column gives "id;#value" as SharePoint does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.SharePoint
{
    internal sealed class ItemData
    {
        internal int Id;
        internal Dictionary<string, object> Values = new Dictionary<string, object>();
        // Null while the item inherits the list's permissions.
        internal List<SPRoleAssignment> Roles;
    }

    public sealed class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly SPList list;
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, IEnumerable<ItemData> data)
        {
            this.list = list;
            items = data.Select(d => new SPListItem(list, d, this)).ToList();
        }

        public int Count { get { return items.Count; } }
        public SPListItem this[int index] { get { return items[index]; } }

        public SPListItem Add() { return new SPListItem(list, null, this); }

        internal void Remove(SPListItem item) { items.Remove(item); }

        public IEnumerator<SPListItem> GetEnumerator() { return items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPListItem
    {
        private ItemData data;
        private readonly SPListItemCollection owner;
        private readonly Dictionary<string, object> values;

        internal SPListItem(SPList list, ItemData data, SPListItemCollection owner)
        {
            ParentList = list;
            this.data = data;
            this.owner = owner;
            values = data == null ? new Dictionary<string, object>() : new Dictionary<string, object>(data.Values);
        }

        public SPList ParentList { get; private set; }
        public SPWeb Web { get { return ParentList.ParentWeb; } }
        public int ID { get { return data == null ? 0 : data.Id; } }
        public SPFieldCollection Fields { get { return ParentList.Fields; } }
        public string Name { get { return (Stored(Field("FileLeafRef")) ?? Stored(Field("Title")) ?? "").ToString(); } }
        public SPFile File { get { return ParentList.BaseTemplate == SPListTemplateType.DocumentLibrary ? new SPFile(this) : null; } }
        public bool HasUniqueRoleAssignments { get { return data.Roles != null; } }
        public SPRoleAssignmentCollection RoleAssignments { get { return new SPRoleAssignmentCollection(data.Roles ?? ParentList.Data.Roles); } }

        public object this[string fieldName]
        {
            get { return Display(Field(fieldName, true)); }
            set
            {
                SPField field = Field(fieldName, true);
                values[field.InternalName] = ToStored(field, value);
            }
        }

        private SPField Field(string name, bool required = false)
        {
            SPField field = ParentList.Fields.Find(name);
            if (field == null && required)
                throw new ArgumentException("Column does not exist: " + name);
            return field;
        }

        internal object Stored(SPField field)
        {
            if (field == null)
                return null;
            if (field.InternalName == "ID")
                return ID;
            object value;
            return values.TryGetValue(field.InternalName, out value) ? value : null;
        }

        private object Display(SPField field)
        {
            object value = Stored(field);
            List<int> ids = value as List<int>;
            if (ids == null)
                return value;
            string lookup = ((SPFieldUser)field).LookupField;
            return string.Join(";#", ids.Select(id =>
            {
                SPUser user = Web.SiteUsers.FirstOrDefault(u => u.ID == id);
                // Unless the column looks up EMail, the text after ;# is the login name in this
                // stub; SharePoint gives the person's display name by default.
                return id + ";#" + (user == null ? "" : lookup == "EMail" ? user.Email : user.LoginName);
            }));
        }

        private static object ToStored(SPField field, object value)
        {
            if (value == null || value as string == "")
                return null;
            switch (field.Type)
            {
                case SPFieldType.Number:
                    return value is string ? double.Parse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case SPFieldType.Integer:
                case SPFieldType.Counter:
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case SPFieldType.Guid:
                    return value is Guid ? value : new Guid(value.ToString());
                case SPFieldType.DateTime:
                    return value is DateTime ? value : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
                case SPFieldType.User:
                    return UserIds(value);
                default:
                    return value;
            }
        }

        // A user value is given as SPFieldUserValue(Collection), SPUser, an id, or "id;#value;#id;#value".
        private static List<int> UserIds(object value)
        {
            if (value is SPFieldUserValueCollection)
                return ((SPFieldUserValueCollection)value).Select(v => v.LookupId).ToList();
            if (value is SPFieldUserValue)
                return new List<int> { ((SPFieldUserValue)value).LookupId };
            if (value is SPUser)
                return new List<int> { ((SPUser)value).ID };
            if (value is int)
                return new List<int> { (int)value };
            string[] parts = value.ToString().Split(new[] { ";#" }, StringSplitOptions.None);
            return parts.Where((p, i) => i % 2 == 0).Select(int.Parse).ToList();
        }

        // The string form of every value, by internal name, as event properties and file properties carry it.
        internal Hashtable StringValues()
        {
            Hashtable table = new Hashtable();
            foreach (SPField field in ParentList.Data.Fields)
            {
                object value = Display(field);
                if (value != null)
                    table[field.InternalName] = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return table;
        }

        // Saves the values; a new item gets its ID and its author, an existing one fires ItemUpdated.
        public void Update()
        {
            // Saving a new item fires no event in this stub, while SharePoint raises ItemAdding
            // and ItemAdded.
            if (data == null)
            {
                SPUser user = Web.CurrentUser;
                if (user != null && !values.ContainsKey("Author"))
                    values["Author"] = new List<int> { user.ID };
                if (user != null && !values.ContainsKey("Editor"))
                    values["Editor"] = new List<int> { user.ID };
                data = new ItemData { Id = ParentList.Data.NextId++, Values = new Dictionary<string, object>(values) };
                ParentList.Data.Items.Add(data);
                return;
            }
            // An existing item keeps its Editor here; SharePoint's Update sets Editor and Modified
            // to the current user.
            Hashtable before = new SPListItem(ParentList, data, null).StringValues();
            data.Values = new Dictionary<string, object>(values);
            SPItemEventProperties properties = EventProperties();
            properties.BeforeProperties = new SPItemEventDataCollection(before);
            properties.AfterProperties = new SPItemEventDataCollection(StringValues());
            SPEventReceiverDefinition.Fire<SPItemEventReceiver>(ParentList.Data.Receivers, SPEventReceiverType.ItemUpdated, r => r.ItemUpdated(properties));
        }

        // Fires ItemDeleting first; the item then leaves its list and the collection it was taken from.
        public void Delete()
        {
            SPItemEventProperties properties = EventProperties();
            SPEventReceiverDefinition.Fire<SPItemEventReceiver>(ParentList.Data.Receivers, SPEventReceiverType.ItemDeleting, r => r.ItemDeleting(properties));
            ParentList.Data.Items.Remove(data);
            if (owner != null)
                owner.Remove(this);
        }

        private SPItemEventProperties EventProperties()
        {
            SPUser user = Web.CurrentUser;
            return new SPItemEventProperties
            {
                ListItem = this, ListId = ParentList.ID, ListTitle = ParentList.Title, Web = Web,
                CurrentUserId = user == null ? 0 : user.ID
            };
        }

        public void BreakRoleInheritance(bool copyRoleAssignments)
        {
            if (data.Roles == null)
                data.Roles = copyRoleAssignments ? ParentList.Data.Roles.ToList() : new List<SPRoleAssignment>();
        }

        public void ResetRoleInheritance() { data.Roles = null; }
    }

    public sealed class SPFile
    {
        public enum SPCheckOutStatus { None, LongTerm, ShortTerm }

        internal SPFile(SPListItem item) { Item = item; }

        public SPListItem Item { get; private set; }
        public string Name { get { return Item.Name; } }
        public string Title { get { return Item["Title"] as string; } }
        // Documents of the stand-in are never checked out.
        public SPCheckOutStatus CheckOutStatus { get { return SPCheckOutStatus.None; } }

        public Hashtable Properties
        {
            get
            {
                Hashtable properties = Item.StringValues();
                SPUser author = new SPFieldUserValue(Item.Web, Item["Author"] as string).User;
                if (author != null)
                    properties["vti_author"] = author.LoginName;
                return properties;
            }
        }
    }

    public class SPFieldUserValue
    {
        /// <summary>
        /// The value argument is dropped and there is no LookupValue, unlike SharePoint's class,
        /// which keeps the text after the id.
        /// </summary>
        public SPFieldUserValue(SPWeb web, int id, string value)
        {
            Web = web;
            LookupId = id;
        }

        // Reads the id of "id;#value".
        public SPFieldUserValue(SPWeb web, string fieldValue)
        {
            Web = web;
            if (string.IsNullOrEmpty(fieldValue))
                return;
            string[] parts = fieldValue.Split(new[] { ";#" }, StringSplitOptions.None);
            LookupId = int.Parse(parts[0]);
        }

        internal SPWeb Web;
        public int LookupId { get; private set; }
        public SPUser User { get { return Web.SiteUsers.FirstOrDefault(u => u.ID == LookupId); } }
    }

    public class SPFieldUserValueCollection : List<SPFieldUserValue>
    {
        public SPFieldUserValueCollection() { }

        // Parses "id;#value;#id;#value".
        public SPFieldUserValueCollection(SPWeb web, string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue))
                return;
            string[] parts = fieldValue.Split(new[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i + 1 < parts.Length; i += 2)
                Add(new SPFieldUserValue(web, int.Parse(parts[i]), parts[i + 1]));
        }
    }
}
