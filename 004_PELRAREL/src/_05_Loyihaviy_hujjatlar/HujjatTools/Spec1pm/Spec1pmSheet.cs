/*
 * Puts the two schedules onto one sheet. Place finds the sheet by name, or creates it from the
 * title block type ranked best by Score, and writes the «КЖ» section value through WriteSection.
 * It places the specification near the title block's top-left corner, then the detail list to its
 * right, measured from the first placement's box after a regenerate. A footnote goes under the
 * specification unless the sheet already has one with the same text. Problems go to warnings and
 * progress lines to report; null is returned only when no sheet exists and no title block type is
 * available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel._09_Arxitektura.PolEksplikatsiya;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Spec1pm
{
    /// <summary>
    /// "Спецификация элементов на 1 п.м" listi: ADSK Форма 3 shtampi,
    /// spetsifikatsiya chapda, ведомость деталей o'ngda, ostida "*" izohi.
    /// </summary>
    public static class Spec1pmSheet
    {
        public const string SheetName = "Спецификация элементов на 1 п.м";
        public const string TitleFamily = "ADSK_ОсновнаяНадпись";
        public const string TitleType = "Форма 3";
        public const string Section = "КЖ";
        public const string Footnote = "* - см. ведомость деталей на данном листе";

        /// <summary>
        /// Creates or reuses the sheet, writes the section, places both
        /// schedules side by side and adds the footnote once.
        /// </summary>
        public static ViewSheet Place(Document doc, ViewSchedule spec, ViewSchedule det,
            List<string> warnings, List<string> report)
        {
            var sheet = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .FirstOrDefault(s => !s.IsPlaceholder && s.Name == SheetName);

            // Types are ranked by Score, lowest first, and ties keep the collector's order; title
            // is used only when a new sheet has to be made.
            var title = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType().Cast<FamilySymbol>()
                .OrderBy(Score).FirstOrDefault();
            bool created = false;
            if (sheet == null)
            {
                if (title == null) { warnings.Add(Core.Localization.Lang.Pick("Лист яратилмади: лойиҳада штамп (основная надпись) йўқ.", "Лист не создан: в проекте нет основной надписи.")); return null; }
                // Any rank above 0 means the exact ADSK «Форма 3» type was missing, so the
                // substitute's family and type are named in the warning.
                if (Score(title) > 0)
                    warnings.Add(Core.Localization.Lang.Pick($"«{TitleFamily}: {TitleType}» штампи топилмади — «{title.FamilyName}: {title.Name}» олинди.", $"Основная надпись «{TitleFamily}: {TitleType}» не найдена — взята «{title.FamilyName}: {title.Name}»."));
                sheet = ViewSheet.Create(doc, title.Id);
                try { sheet.Name = SheetName; } catch { }
                created = true;
                // Regenerates the new sheet before its title blocks are searched, written and
                // measured below.
                doc.Regenerate();
            }

            // «Раздел проекта» = КЖ on the sheet and its title block.
            var sectionSet = WriteSection(doc, sheet);
            // An empty list means no parameter took the value; names repeated across the sheet and
            // its title blocks are collapsed with Distinct in the report.
            if (sectionSet.Count == 0)
                warnings.Add(Core.Localization.Lang.Pick("Листда «Раздел проекта» параметри топилмади ёки ёзиб бўлмади — «КЖ» ёзилмади.", "На листе не найден или не записан параметр «Раздел проекта» — «КЖ» не записан."));
            else
                report.Add($"Раздел проекта = «КЖ» ({string.Join(", ", sectionSet.Distinct())}).");

            // Title block extents; A3 (420x297 mm) when there is none.
            var tPlc = new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType().FirstOrDefault();
            // Only the first title block instance on the sheet is measured; without one, the
            // origin and an A3 frame are assumed.
            var bbT = tPlc?.get_BoundingBox(sheet);
            double k = 1.0 / 304.8;
            var min = bbT != null ? bbT.Min : XYZ.Zero;
            var max = bbT != null ? bbT.Max : new XYZ(420 * k, 297 * k, 0);
            // Example without a title block: X1 = 0 + 25 mm and Yt1 = 297 − 10 = 287 mm, both
            // converted to feet by k.
            double X1 = min.X + 25 * k, Yt1 = max.Y - 10 * k;
            var inst = PlaceSchedule(doc, sheet, spec, new XYZ(X1, Yt1, 0), warnings);
            // Regenerates before reading the placed specification's bounding box, which the detail
            // list position depends on.
            doc.Regenerate();
            var bbi = inst?.get_BoundingBox(sheet);
            // The detail list starts 15 mm right of the specification; without that box it goes
            // 200 mm right of X1, e.g. 225 mm when there is no title block.
            double X2 = bbi != null ? bbi.Max.X + 15 * k : X1 + 200 * k;
            PlaceSchedule(doc, sheet, det, new XYZ(X2, Yt1, 0), warnings);
            // "*" footnote under the specification, only once per sheet.
            if (!new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(TextNote)).Cast<TextNote>()
                   .Any(t => (t.Text ?? "").Trim() == Footnote))
            {
                // Without the specification's box there is no anchor and no note is made;
                // otherwise it sits 4 mm below that box's lower-left corner in the default text
                // note type.
                if (bbi != null)
                {
                    try
                    {
                        var noteType = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                        var tn = TextNote.Create(doc, sheet.Id, new XYZ(bbi.Min.X, bbi.Min.Y - 4 * k, 0), Footnote, noteType);
                        _ = tn;
                    }
                    catch (Exception e) { warnings.Add(Core.Localization.Lang.Pick("Изоҳ матни қўйилмади: ", "Примечание не размещено: ") + e.Message); }
                }
            }
            // The report line says whether the sheet was created or reused, with its number and
            // name.
            report.Add(Core.Localization.Lang.Pick(created ? "Лист яратилди: «" : "Лист: «", created ? "Лист создан: «" : "Лист: «") + sheet.SheetNumber + " — " + sheet.Name + "»."); return sheet;
        }

        /// <summary>
        /// Writes «КЖ» to every writable text parameter with «раздел» in its
        /// name on the sheet and its title blocks, then to the known ADSK
        /// parameter names; returns the names written.
        /// </summary>
        internal static List<string> WriteSection(Document doc, ViewSheet sheet)
        {
            var written = new List<string>();
            var set = new List<Element> { sheet };
            set.AddRange(new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().ToElements());
            foreach (var inst in set)
                foreach (Parameter p in inst.Parameters)
                {
                    // Only writable string parameters whose lower-cased name contains «раздел»
                    // qualify, so «Раздел проекта» matches.
                    if (p.Definition == null || p.IsReadOnly) continue;
                    if (p.StorageType != StorageType.String) continue;
                    var nm = p.Definition.Name ?? "";
                    if (nm.ToLowerInvariant().IndexOf("раздел", StringComparison.Ordinal) < 0) continue;
                    // A value already equal to «КЖ» counts as written without calling Set; Set
                    // returning false or throwing leaves the name out.
                    try { if ((p.AsString() ?? "") == Section || p.Set(Section)) written.Add(nm); }
                    catch { }
                }
            // The second pass looks up the named ADSK parameters directly and skips any name
            // already written on any element.
            foreach (var inst in set)
                foreach (var nm in new[] { "ADSK_Штамп_Раздел проекта", "ADSK_Штамп Раздел проекта", "ADSK_Раздел проекта" })
                {
                    var p = inst.LookupParameter(nm);
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) continue;
                    if (written.Contains(nm)) continue;
                    try { if (p.Set(Section)) written.Add(nm); } catch { }
                }
            return written;
        }

        private static ScheduleSheetInstance PlaceSchedule(Document doc, ViewSheet sheet, ViewSchedule vs, XYZ at, List<string> warnings)
        {
            // A null schedule gives null without a warning.
            if (vs == null) return null;
            var ssi = new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>()
                .FirstOrDefault(i => i.ScheduleId == vs.Id && i.OwnerViewId == sheet.Id);
            // An existing placement of this schedule on this sheet is returned without being
            // moved, so reruns neither duplicate nor reposition it.
            if (ssi != null) return ssi;
            try { return ScheduleSheetInstance.Create(doc, sheet.Id, vs.Id, at); }
            catch (Exception e) { warnings.Add("«" + vs.Name + "» " + Core.Localization.Lang.Pick("листга қўйилмади: ", "не размещена на листе: ") + e.Message); return null; }
        }

        /// <summary>
        /// Title block rank: 0 — ADSK family and «Форма 3» type; 1 — «Форма 3»
        /// type; 2 — ADSK family; 3 — A3; 4 — A2; 5 — anything else.
        /// </summary>
        private static int Score(FamilySymbol t)
        {
            // Family names are compared without spaces or case and type names trimmed and
            // lower-cased, so «ADSK_Основная Надпись» still ranks as the ADSK family.
            string fam = (t.FamilyName ?? string.Empty).Replace(" ", "").ToLowerInvariant();
            string nm = (t.Name ?? string.Empty).Trim().ToLowerInvariant();
            bool f = fam == TitleFamily.ToLowerInvariant();
            if (f && nm == TitleType.ToLowerInvariant()) return 0;
            if (nm == TitleType.ToLowerInvariant()) return 1;
            if (f) return 2;
            // Latin A becomes Cyrillic А after upper-casing, so «A3» typed with either letter
            // matches; e.g. family «Штамп», type «A3 альбом» gives 3.
            string b = (t.FamilyName + " " + t.Name).ToUpperInvariant().Replace('A', 'А');
            if (b.Contains("А3")) return 3;
            if (b.Contains("А2")) return 4;
            return 5;
        }
    }
}
