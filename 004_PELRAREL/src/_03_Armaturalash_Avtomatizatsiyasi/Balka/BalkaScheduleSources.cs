/*
 * Holds the Revit schedule ids used for the drawings, plus a result record for one documentation
 * run. Resolve fills all four ids through ColumnDocumentationService and then sets Resolved, so
 * later calls return at once and keep the earlier choices.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka
{
    /// <summary>
    /// Балка чизмаларини ясаш учун тайёр Revit жадваллари. Бир марта ҳал этилиб,
    /// кейин қайта фойдаланилади.
    /// </summary>
    public class BalkaScheduleSources
    {
        /// <summary>
        /// Each id starts as InvalidElementId and keeps that value until Resolve assigns it.
        /// </summary>
        public Autodesk.Revit.DB.ElementId Rebar = ElementId.InvalidElementId;
        public Autodesk.Revit.DB.ElementId Concrete = ElementId.InvalidElementId;
        public Autodesk.Revit.DB.ElementId Elements = ElementId.InvalidElementId;
        public Autodesk.Revit.DB.ElementId Vrs = ElementId.InvalidElementId;
        public bool Resolved;

        public void Resolve(Document doc)
        {
            // Resolved is set only after all four lookups finish, so the choices are asked once
            // per instance, and a new instance asks again.
            if (Resolved) return;
            var svc = new ColumnDocumentationService(doc);
            Rebar = svc.ChooseSchedule(
                "PelraRel — Балка арматура спецификацияси",
                "Балка арматураси учун тайёр Revit жадвалини танланг. Нусхаси балка маркаси бўйича фильтрланади (бекор қилсангиз — оддий спецификация яратилади).",
                new[] { "специф", "армат" },
                new[] { "балк", "жб", "конструкц" });
            Concrete = svc.ChooseSchedule(
                "PelraRel — Балка бетони ҳажми",
                "Балка бетони ҳажми учун тайёр Revit жадвалини танланг (Volume/Объем майдони бўлиши керак). Бекор қилсангиз — бетон жадвалисиз.",
                new[] { "бетон", "объем", "объём", "volume", "материал" },
                new[] { "балк" });
            Elements = svc.FindElementSchedule("балк");
            Vrs = svc.FindVrsSchedule("балк");
            Resolved = true;
        }
    }

    public class BalkaDocumentationResult
    {
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ScheduleId { get; set; } = ElementId.InvalidElementId;
        public int Views { get; set; }
        /// <summary>
        /// This list is getter-only and created up front, so callers append warnings to it rather
        /// than replacing it.
        /// </summary>
        public List<string> Warnings { get; } = new();
    }
}
