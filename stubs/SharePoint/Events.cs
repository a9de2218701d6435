// Stand-in for SharePoint's event and feature receivers: receivers registered in code are fired
// synchronously by the object-model calls that cause them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    public enum SPEventReceiverType { ItemDeleting = 3, ItemUpdated = 10002, ListDeleting = 104, ListDeleted = 10104 }

    public sealed class SPEventReceiverDefinition
    {
        public SPEventReceiverType Type { get; internal set; }
        public string Assembly { get; internal set; }
        public string Class { get; internal set; }

        internal static void Fire<T>(List<SPEventReceiverDefinition> definitions, SPEventReceiverType type, Action<T> call)
        {
            foreach (SPEventReceiverDefinition definition in definitions.Where(d => d.Type == type).ToList())
                call((T)Activator.CreateInstance(System.Type.GetType(definition.Class + ", " + definition.Assembly, true)));
        }
    }

    public sealed class SPEventReceiverDefinitionCollection
    {
        private readonly List<SPEventReceiverDefinition> definitions;
        internal SPEventReceiverDefinitionCollection(List<SPEventReceiverDefinition> definitions) { this.definitions = definitions; }

        public void Add(SPEventReceiverType receiverType, string assembly, string className)
        {
            definitions.Add(new SPEventReceiverDefinition { Type = receiverType, Assembly = assembly, Class = className });
        }
    }

    public class SPItemEventReceiver
    {
        public virtual void ItemDeleting(SPItemEventProperties properties) { }
        public virtual void ItemUpdated(SPItemEventProperties properties) { }
    }

    public class SPListEventReceiver
    {
        public virtual void ListDeleting(SPListEventProperties properties) { }
        public virtual void ListDeleted(SPListEventProperties properties) { }
    }

    public sealed class SPItemEventDataCollection
    {
        private readonly Hashtable values;
        internal SPItemEventDataCollection(Hashtable values) { this.values = values; }
        public object this[string fieldName] { get { return values[fieldName]; } }
    }

    /// <summary>
    /// These properties carry no Status or Cancel, so an ItemDeleting or ListDeleting receiver
    /// cannot stop the deletion; in SharePoint it can cancel with an error.
    /// </summary>
    public sealed class SPItemEventProperties
    {
        public SPListItem ListItem { get; internal set; }
        public Guid ListId { get; internal set; }
        public string ListTitle { get; internal set; }
        public SPWeb Web { get; internal set; }
        public int CurrentUserId { get; internal set; }
        public SPItemEventDataCollection BeforeProperties { get; internal set; }
        public SPItemEventDataCollection AfterProperties { get; internal set; }

        public SPWeb OpenWeb() { return new SPSite(Web.Site.ID).OpenWeb(Web.ID); }
    }

    public sealed class SPListEventProperties
    {
        public Guid ListId { get; internal set; }
        public string ListTitle { get; internal set; }
        public SPWeb Web { get; internal set; }
    }

    // A feature activated on its parent (an SPSite for site features, an SPWeb for web features).
    public sealed class SPFeature
    {
        public object Parent { get; set; }
    }

    public sealed class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
    }
}
