// Stand-in for Revit's API (Revit namespaces the add-in imports): Revit is a host program and is not rebuilt here.
// Each namespace holds what its importers call; the parts that use them add their types beside these.
namespace Autodesk.Revit.DB.ExternalService { internal static class NamespaceAnchor { } }
namespace Autodesk.Revit.DB.DirectContext { internal static class NamespaceAnchor { } }
namespace Autodesk.Revit.DB.Analysis { internal static class NamespaceAnchor { } }
