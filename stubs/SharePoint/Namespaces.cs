// Stand-in for SharePoint: namespaces that src/ names in using directives but calls nothing from.
namespace Microsoft.SharePoint.Security { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Workflow { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.WebPartPages { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Diagnostics { internal static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Navigation { internal static class NamespaceMarker { } }
