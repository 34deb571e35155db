using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Localization;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Utilitalar;

/// <summary>
/// Танлашдан олдинги текширув: спецификация, лист ёки шаблон фаол бўлса модель элементини
/// кўрсатиб бўлмайди, PickObjects чақирилмайди.
/// </summary>
internal static class PickGuard
{
    public static bool CanPick(View view)
        => view != null && !view.IsTemplate && !(view is ViewSchedule) && !(view is ViewSheet);

    /// <summary>Фаол кўринишда танлаб бўлмаса — фойдаланувчига айтади ва false қайтаради.</summary>
    public static bool Ensure(UIDocument uidoc, string title)
    {
        if (CanPick(uidoc?.ActiveView)) return true;
        LTaskDialog.Show(title, Lang.Pick(
            "Фаол кўринишда элемент танлаб бўлмайди. План, кесим ёки 3D кўринишни очиб қайта босинг.",
            "В активном виде нельзя выбрать элементы. Откройте план, разрез или 3D-вид и повторите."));
        return false;
    }
}
