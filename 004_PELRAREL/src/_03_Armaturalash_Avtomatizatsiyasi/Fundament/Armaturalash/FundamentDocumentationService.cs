/*
 * Holds the ids of the source schedules that foundation or slab documentation builds on, plus a
 * record of what that documentation creates. FundamentScheduleSources.Resolve fills its four
 * ElementId fields once per instance through the column documentation service. It takes the
 * reinforcement and concrete schedules from a pick dialog, and it tries an automatic name search
 * for the element list and steel consumption schedules before falling back to the dialog.
 * FundamentDocumentationResult collects the created sheet and schedule ids, a view count and
 * warnings.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash
{
    /// <summary>
    /// The source schedules for the foundation (or slab): reinforcement,
    /// concrete volume, «Ведомость элементов» and ВРС — found automatically
    /// or picked through the shared ChooseSchedule dialog.
    /// </summary>
    public class FundamentScheduleSources
    {
        /// <summary>
        /// Resolved is set after the first Resolve whether or not any schedule was found, so later
        /// calls return at once without asking the user again; clear it to resolve anew.
        /// </summary>
        public bool Resolved;

        /// <summary>
        /// Slab mode: resolve the slab schedules instead of the foundation ones.
        /// </summary>
        public bool SlabMode;

        public void Resolve(Document doc)
        {
            if (Resolved) return;
            // SlabMode is read only here, so it must be set before the first Resolve; changing it
            // afterwards has no effect while Resolved stays true.
            if (SlabMode) { ResolveSlab(doc); Resolved = true; return; }
            var svc = new PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna.ColumnDocumentationService(doc);
            Rebar = svc.ChooseSchedule(
                "PelraRel — Фундамент арматура спецификацияси",
                "Фундамент арматураси учун тайёр Revit жадвалини танланг. Нусхаси фундамент маркаси бўйича фильтрланади (бекор қилсангиз — оддий спецификация яратилади).",
                new[] { "специф", "армат" },
                new[] { "фундамент", "жб", "конструкц" });
            Concrete = svc.ChooseSchedule(
                "PelraRel — Фундамент бетони ҳажми",
                "Фундамент бетони ҳажми учун тайёр Revit жадвалини танланг (Volume/Объем майдони бўлиши керак). Бекор қилсангиз — бетон жадвалисиз.",
                new[] { "бетон", "объем", "объём", "volume", "материал" },
                new[] { "фундамент" });
            // The element list is searched for automatically first, and the dialog is shown only
            // when the search returns InvalidElementId.
            Elements = svc.FindElementSchedule("фундамент");
            if (Elements == ElementId.InvalidElementId)
                Elements = svc.ChooseSchedule(
                    "PelraRel — Фундамент: ведомость элементов",
                    "«Ведомость элементов» жадвали автоматик топилмади. Тайёр жадвални танланг (бекор қилсангиз — ведомость элементовсиз).",
                    new[] { "ведомость", "элемент", "детал" },
                    new[] { "(НА)", "фундамент", "жб" });
            Vrs = svc.FindVrsSchedule("фундамент");
            if (Vrs == ElementId.InvalidElementId)
                Vrs = svc.ChooseSchedule(
                    "PelraRel — Фундамент: ВРС",
                    "«Ведомость расхода стали» (ВРС) жадвали автоматик топилмади. Тайёр жадвални танланг (бекор қилсангиз — ВРСсиз).",
                    new[] { "расход", "стали" },
                    new[] { "врс", "фундамент" });
            Resolved = true;
        }

        private void ResolveSlab(Document doc)
        {
            var svc = new PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna.ColumnDocumentationService(doc);
            Rebar = svc.ChooseSchedule(
                "PelraRel — Плита арматура спецификацияси",
                "Плита арматураси учун тайёр Revit жадвалини танланг. Нусхаси плита маркаси бўйича фильтрланади (бекор қилсангиз — оддий спецификация яратилади).",
                new[] { "специф", "армат" },
                new[] { "плит", "перекр", "жб", "конструкц" });
            Concrete = svc.ChooseSchedule(
                "PelraRel — Плита бетони ҳажми",
                "Плита бетони ҳажми учун тайёр Revit жадвалини танланг (Volume/Объем майдони бўлиши керак). Бекор қилсангиз — бетон жадвалисиз.",
                new[] { "бетон", "объем", "объём", "volume", "материал" },
                new[] { "плит", "перекр" });
            // Slab schedules are searched for under two keywords in turn, and the dialog appears
            // only when both searches come back with InvalidElementId; the ВРС lookup below uses
            // the same order.
            Elements = svc.FindElementSchedule("плит");
            if (Elements == ElementId.InvalidElementId)
                Elements = svc.FindElementSchedule("перекр");
            if (Elements == ElementId.InvalidElementId)
                Elements = svc.ChooseSchedule(
                    "PelraRel — Плита: ведомость элементов",
                    "«Ведомость элементов» жадвали автоматик топилмади. Тайёр жадвални танланг (бекор қилсангиз — ведомость элементовсиз).",
                    new[] { "ведомость", "элемент", "детал" },
                    new[] { "(НА)", "плит", "перекр", "жб" });
            Vrs = svc.FindVrsSchedule("плит");
            if (Vrs == ElementId.InvalidElementId)
                Vrs = svc.FindVrsSchedule("перекр");
            if (Vrs == ElementId.InvalidElementId)
                Vrs = svc.ChooseSchedule(
                    "PelraRel — Плита: ВРС",
                    "«Ведомость расхода стали» (ВРС) жадвали автоматик топилмади. Тайёр жадвални танланг (бекор қилсангиз — ВРСсиз).",
                    new[] { "расход", "стали" },
                    new[] { "врс", "плит", "перекр" });
        }
        /// <summary>
        /// All four ids start as InvalidElementId, so a schedule that is neither found nor picked
        /// stays InvalidElementId.
        /// </summary>
        public ElementId Rebar    = ElementId.InvalidElementId;
        public ElementId Concrete = ElementId.InvalidElementId;
        public ElementId Elements = ElementId.InvalidElementId;
        public ElementId Vrs      = ElementId.InvalidElementId;
    }

    /// <summary>
    /// What got created (the sheet + the spec schedule).
    /// </summary>
    public class FundamentDocumentationResult
    {
        /// <summary>
        /// Both ids default to InvalidElementId, so a result with nothing created still holds
        /// comparable ids rather than null.
        /// </summary>
        public ElementId        SheetId    { get; set; } = ElementId.InvalidElementId;
        public ElementId        ScheduleId { get; set; } = ElementId.InvalidElementId;
        public int              Views      { get; set; }
        /// <summary>
        /// The list is created with the object and has no setter, so warnings are added to it
        /// rather than replaced.
        /// </summary>
        public List<string>     Warnings   { get; } = new();
    }
}
