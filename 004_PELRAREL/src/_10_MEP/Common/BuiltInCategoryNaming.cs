using Autodesk.Revit.DB;

namespace PelraRel._10_MEP.Common;

/// <summary>Категория id сидан BuiltInCategory (ички категория id си — унинг рақами).</summary>
public static class BuiltInCategoryNaming
{
    public static BuiltInCategory FromId(ElementId id) =>
        id == null || id == ElementId.InvalidElementId ? BuiltInCategory.INVALID : (BuiltInCategory)id.Value;
}
