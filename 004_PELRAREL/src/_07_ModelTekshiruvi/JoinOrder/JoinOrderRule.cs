using Autodesk.Revit.DB;

namespace PelraRel._07_ModelTekshiruvi.JoinOrder;

/// <summary>
/// Устуворлик: Колонна > Ригель > Перекрытие > Бетон девор > Ғишт девор.
/// Юқори устуворликдаги элемент пастдагисини кесади.
/// </summary>
public static class JoinOrderRule
{
    /// <summary>Элемент устуворлиги; қўллаб-қувватланмаган элемент учун -1.</summary>
    public static int GetPriority(Element element)
    {
        if (element?.Category == null) return -1;
        switch (element.Category.BuiltInCategory)
        {
            case BuiltInCategory.OST_StructuralColumns: return 500;
            case BuiltInCategory.OST_StructuralFraming: return 400;
            case BuiltInCategory.OST_Floors: return 300;
            case BuiltInCategory.OST_Walls:
                // «Несущая» (конструктив) девор — бетон, қолгани — ғишт тўлдирувчи.
                Parameter p = element.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
                return p != null && p.AsInteger() == 1 ? 200 : 100;
            default: return -1;
        }
    }
}
