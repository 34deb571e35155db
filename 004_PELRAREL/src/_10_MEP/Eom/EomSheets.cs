/*
 * Builds the EOM cable journal in a Revit document. It picks a title-block type by normalized name
 * matching and creates sheets numbered with the first free number under a prefix. It rebuilds an
 * itemized electrical-circuit schedule whose cable columns come from whichever configured
 * parameters are schedulable. It then lays that schedule out across sheets. PlaceSchedule deletes
 * earlier journal sheets, places the schedule once to measure it, and, when it is too tall, splits
 * it into segments set side by side, opening continuation sheets when a row is full. GetFrame
 * supplies the usable rectangle to PlaceSchedule, FitFormat and AlignTopLeft. None of these
 * methods starts a transaction, so the caller must have one open for the creates, deletes and
 * parameter sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using PelraRel._10_MEP.Common;

namespace PelraRel._10_MEP.Eom
{
    /// <summary>
    /// Generation of EOM sheets and the cable-journal schedule.
    /// </summary>
    public static class EomSheets
    {
        /// <summary>
        /// CreateJournal deletes any non-template schedule with this name or the older underscore
        /// name before recreating it, so changing this string changes which earlier journals get
        /// replaced.
        /// </summary>
        public const string JournalName = "Кабельный журнал ЭОМ (PelraRel)";

        /// <summary>Picks the text title-block type from the project.</summary>
        /// <remarks>
        /// Prefers a form-3 text sheet of the main title-block family;
        /// cover types are skipped unless nothing else is available.
        /// </remarks>
        public static ElementId PickTitleBlock(Document doc)
        {
            var all = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .OfType<FamilySymbol>().ToList();
            // With no title-block types, NewSheet passes this invalid id to ViewSheet.Create, and
            // GetFrame later finds no title block and uses its default frame.
            if (all.Count == 0) return ElementId.InvalidElementId;

            // Cover-like types are dropped by the combined "family type" text; if every type looks
            // like a cover, all of them stay candidates.
            var cand = all.Where(t => !IsCover(t.FamilyName + " " + t.Name)).ToList();
            if (cand.Count == 0) cand = all;

            // Priority chain over normalized text: for example, family "Основная_надпись" with
            // type "Ф.3 ЭОМ" normalizes to "основнаянадписьф3эом", which passes all three tests of
            // the first choice.
            FamilySymbol pick =
                cand.FirstOrDefault(t => IsMain(t) && IsForm3(t.FamilyName + " " + t.Name)
                                         && Has(t.Name, "ЭОМ"))
                ?? cand.FirstOrDefault(t => IsMain(t) && IsForm3(t.FamilyName + " " + t.Name))
                ?? cand.FirstOrDefault(t => IsMain(t))
                ?? cand.FirstOrDefault(t => IsForm3(t.FamilyName + " " + t.Name))
                ?? cand[0];
            return pick.Id;
        }

        /// <summary>
        /// Lowercases and removes spaces, underscores, dots and hyphens, so "Форма-3" and "форма 3"
        /// compare equal; null or empty input gives "".
        /// </summary>
        static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s.ToLowerInvariant())
            {
                if (c == ' ' || c == '_' || c == '.' || c == '-') continue;
                sb.Append(c);
            }
            return sb.ToString();
        }
        /// <summary>
        /// A substring test after normalizing both sides; an empty key therefore matches every
        /// string.
        /// </summary>
        static bool Has(string s, string k) { return Norm(s).Contains(Norm(k)); }
        static bool IsMain(FamilySymbol t) { return Has(t.FamilyName, "основнаянадпись"); }
        static bool IsForm3(string s)
        {
            var n = Norm(s);
            // The lookahead accepts "ф3" followed by a non-digit or the end, so "ф3эом" matches
            // but "ф31" does not; "ф03" is checked separately.
            return n.Contains("форма3") || n.Contains("ф03") || Regex.IsMatch(n, "ф3(?!\\d)");
        }
        static bool IsCover(string s)
        {
            var n = Norm(s);
            // Stems rather than full words, so any inflected ending of these words also counts as
            // a cover.
            return n.Contains("обложк") || n.Contains("титул") || n.Contains("разрешение");
        }

        /// <summary>Creates a sheet with a free number within the prefix.</summary>
        public static ViewSheet NewSheet(Document doc, string numberPrefix,
                                         string name)
        {
            // The sheet is created before the number search, which is why the new sheet's own id
            // is excluded from the used set.
            var s = ViewSheet.Create(doc, PickTitleBlock(doc));
            var used = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(x => x.Id != s.Id)
                    .Select(x => x.SheetNumber));
            // Counts up from 1. With "ЭОМ-КЖ-1" and "ЭОМ-КЖ-2" taken, the sheet gets "ЭОМ-КЖ-3"; a
            // zero-padded "ЭОМ-КЖ-01" is not treated as taken.
            int i = 1;
            while (used.Contains(numberPrefix + i)) i++;
            // Failures are swallowed, so the sheet keeps whatever number Revit assigned.
            try { s.SheetNumber = numberPrefix + i; } catch { }
            try { s.Name = name; } catch { }
            return s;
        }

        // ---------- schedule ----------

        /// <summary>Cable text of a circuit: a combined parameter or a mark/section pair.</summary>
        public static string CableText(Element es)
        {
            // The first combined parameter that is a non-blank string wins, trimmed.
            foreach (var name in EomRevit.CableParamNames)
            {
                var p = MepUtil.FindParam(es, name);
                if (p != null && p.StorageType == StorageType.String
                    && !string.IsNullOrWhiteSpace(p.AsString()))
                    return p.AsString().Trim();
            }
            // Either half of a pair is enough: mark "M" with an empty section gives "M", and "M"
            // with "3x2.5" gives "M 3x2.5".
            foreach (var pair in EomRevit.CableSplitParamNames)
            {
                var p1 = MepUtil.FindParam(es, pair[0]);
                var p2 = MepUtil.FindParam(es, pair[1]);
                string a = p1 != null && p1.StorageType == StorageType.String
                    ? (p1.AsString() ?? "").Trim() : "";
                string b = p2 != null && p2.StorageType == StorageType.String
                    ? (p2.AsString() ?? "").Trim() : "";
                if (a.Length + b.Length > 0) return (a + " " + b).Trim();
            }
            // Empty when no configured parameter holds text.
            return "";
        }

        /// <summary>
        /// Recreates the cable-journal schedule of electrical circuits.
        /// Cable parameters that could not be found are reported in <paramref name="missing"/>.
        /// </summary>
        public static ViewSchedule CreateJournal(Document doc, out List<string> missing)
        {
            missing = new List<string>();
            foreach (var old in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(v => !v.IsTemplate && (v.Name == JournalName || v.Name == "PelraRel_Кабельный журнал"))
                .ToList())
            {
                try { doc.Delete(old.Id); } catch { }
            }

            // The new schedule covers electrical circuits; fields are added in column order below.
            var vs = ViewSchedule.CreateSchedule(doc,
                new ElementId(BuiltInCategory.OST_ElectricalCircuit));
            try { vs.Name = JournalName; } catch { }
            var def = vs.Definition;
            // Every column is looked up in this list; parameters that are not schedulable give
            // null fields and are silently skipped.
            var all = def.GetSchedulableFields();

            var fPanel = AddBip(def, all, BuiltInParameter.RBS_ELEC_CIRCUIT_PANEL_PARAM, "Щит");
            var fNumber = AddBip(def, all, BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER, "№ группы");
            AddBip(def, all, BuiltInParameter.RBS_ELEC_CIRCUIT_NAME, "Наименование нагрузки");
            var fRating = AddBip(def, all, BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM, "Автомат, А");
            // Ratings are shown in amperes, rounded to whole units.
            if (fRating != null) SetUnits(fRating, UnitTypeId.Amperes, 1.0);

            // A combined cable parameter is preferred; the first schedulable one in the list ends
            // the search.
            bool cable = false;
            foreach (var name in EomRevit.CableParamNames)
            {
                if (AddNamed(doc, def, all, name, "Кабель") != null) { cable = true; break; }
            }
            if (!cable)
            {
                foreach (var pair in EomRevit.CableSplitParamNames)
                {
                    // A pair is used only when both halves are schedulable, so the journal never
                    // shows just one half.
                    if (all.Any(f => f.GetName(doc) == pair[0])
                        && all.Any(f => f.GetName(doc) == pair[1]))
                    {
                        AddNamed(doc, def, all, pair[0], "Марка кабеля");
                        AddNamed(doc, def, all, pair[1], "Жилы × сечение, мм²");
                        cable = true;
                        break;
                    }
                }
            }
            // Reports the first combined name and the first half of the first pair as the names
            // the project should provide.
            if (!cable)
                missing.Add(EomRevit.CableParamNames[0] + " / " + EomRevit.CableSplitParamNames[0][0]);

            var fLength = AddBip(def, all, BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM, "Длина, м");
            // Lengths are shown in metres to 0.1.
            if (fLength != null) SetUnits(fLength, UnitTypeId.Meters, 0.1);

            // Rows stay itemized, sorted by panel with a header row per panel and then by group
            // number; missing fields simply skip their sort level.
            def.IsItemized = true;
            def.ClearSortGroupFields();
            if (fPanel != null)
                def.AddSortGroupField(new ScheduleSortGroupField(fPanel.FieldId) { ShowHeader = true });
            if (fNumber != null)
                def.AddSortGroupField(new ScheduleSortGroupField(fNumber.FieldId));
            try { def.ShowGrandTotal = false; } catch { }
            return vs;
        }

        static ScheduleField AddBip(ScheduleDefinition def, IList<SchedulableField> all,
                                    BuiltInParameter bip, string heading)
        {
            // Built-in fields are matched by parameter id, independent of display language.
            var sf = all.FirstOrDefault(f => f.ParameterId == new ElementId(bip));
            if (sf == null) return null;
            var field = def.AddField(sf);
            try { field.ColumnHeading = heading; } catch { }
            return field;
        }

        static ScheduleField AddNamed(Document doc, ScheduleDefinition def,
                                      IList<SchedulableField> all, string name, string heading)
        {
            // Named fields match the display name exactly and case-sensitively; among duplicates
            // the first one listed is taken.
            var sf = all.FirstOrDefault(f => f.GetName(doc) == name);
            if (sf == null) return null;
            var field = def.AddField(sf);
            try { field.ColumnHeading = heading; } catch { }
            return field;
        }

        /// <summary>
        /// On any failure the column keeps the project's default formatting.
        /// </summary>
        static void SetUnits(ScheduleField f, ForgeTypeId unit, double accuracy)
        {
            try
            {
                var fo = new FormatOptions(unit) { UseDefault = false };
                fo.Accuracy = accuracy;
                f.SetFormatOptions(fo);
            }
            catch { }
        }

        /// <summary>
        /// Tried in order by FitFormat; the first one that exists, is writable and stores an
        /// integer is used.
        /// </summary>
        static readonly string[] FormatNames = { "A", "Формат А", "Формат", "ADSK_Формат" };

        // ---------- placing schedules on sheets ----------

        public sealed class Frame { public double L, R, T, B; }

        /// <summary>Frame from the title block; a default one as a fallback.</summary>
        public static Frame GetFrame(Document doc, ViewSheet s)
        {
            // Takes the first title-block instance owned by the sheet.
            var tb = new FilteredElementCollector(doc, s.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();
            var bb = tb?.get_BoundingBox(s);
            var f = new Frame();
            // A box wider than 100 mm counts as a real title block; the frame is inset 20 mm on
            // the left and 5 mm on the other sides. Otherwise a fixed 20–415 × 5–292 mm frame is
            // used.
            if (bb != null && (bb.Max.X - bb.Min.X) > MepUtil.FtFromMm(100))
            {
                f.L = bb.Min.X + MepUtil.FtFromMm(20);
                f.R = bb.Max.X - MepUtil.FtFromMm(5);
                f.B = bb.Min.Y + MepUtil.FtFromMm(5);
                f.T = bb.Max.Y - MepUtil.FtFromMm(5);
            }
            else
            {
                f.L = MepUtil.FtFromMm(20); f.R = MepUtil.FtFromMm(415);
                f.B = MepUtil.FtFromMm(5);  f.T = MepUtil.FtFromMm(292);
            }
            return f;
        }

        /// <summary>
        /// Lowers the format value and then raises the multiplier until the
        /// frame fits the needed size. True if the title block was changed.
        /// </summary>
        public static bool FitFormat(Document doc, ViewSheet s,
                                     double needWmm, double needHmm)
        {
            var tb = new FilteredElementCollector(doc, s.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();
            if (tb == null) return false;
            // Both parameters may be null, and each loop below is skipped when its parameter is
            // missing.
            Parameter pFmt = FormatNames.Select(n => tb.LookupParameter(n))
                .FirstOrDefault(p => p != null && !p.IsReadOnly
                                     && p.StorageType == StorageType.Integer);
            Parameter pMult = MultNames.Select(n => tb.LookupParameter(n))
                .FirstOrDefault(p => p != null && !p.IsReadOnly
                                     && p.StorageType == StorageType.Integer);
            // Regenerates first so the bounding box reflects the last parameter change. It needs
            // 10 mm spare each way plus either 65 mm of spare height or 195 mm of spare width. For
            // a 300×200 mm need and a 395×287 mm frame: 395 ≥ 310 and 287 ≥ 210, and 287 ≥ 265, so
            // it fits.
            Func<bool> fits = () =>
            {
                doc.Regenerate();
                var f = GetFrame(doc, s);
                double w = MepUtil.Mm(f.R - f.L), h = MepUtil.Mm(f.T - f.B);
                if (w < needWmm + 10 || h < needHmm + 10) return false;
                return h >= needHmm + 55 + 10 || w >= needWmm + 185 + 10;
            };
            // False here means nothing was touched.
            if (fits()) return false;
            bool changed = false;
            if (pFmt != null)
            {
                // Format values first; the width extension comes later via
                // the multiplier.
                for (int v = pFmt.AsInteger() - 1; v >= 0; v--)
                {
                    // Steps the format value down to 0, stopping at the first value that fits; a
                    // rejected Set ends the loop.
                    try { pFmt.Set(v); changed = true; } catch { break; }
                    if (fits()) return true;
                }
            }
            if (pMult != null)
            {
                // Starts one above the current multiplier, treating 0 as 1, so 0 or 1 both start
                // at 2, and stops at 5.
                for (int v = Math.Max(1, pMult.AsInteger()) + 1; v <= 5; v++)
                {
                    try { pMult.Set(v); changed = true; } catch { break; }
                    if (fits()) return true;
                }
            }
            // Can be true even when no tried value made the frame fit.
            return changed;
        }

        /// <summary>Puts the viewport at the title block's top-left corner.</summary>
        public static void AlignTopLeft(Document doc, ViewSheet s, Viewport vp)
        {
            // Regeneration makes the frame and outline reflect the current sheet state.
            doc.Regenerate();
            var f = GetFrame(doc, s);
            var o = vp.GetBoxOutline();
            // The shift moves the outline so its left edge is 5 mm inside the frame's left side
            // and its top edge 5 mm below the frame's top.
            var shift = new XYZ(
                (f.L + MepUtil.FtFromMm(5) - o.MinimumPoint.X),
                (f.T - MepUtil.FtFromMm(5) - o.MaximumPoint.Y),
                0);
            vp.SetBoxCenter(vp.GetBoxCenter() + shift);
        }

        /// <summary>
        /// Places the schedule across the sheets with splits by height and,
        /// if needed, new sheets by width.
        /// </summary>
        public static List<ViewSheet> PlaceSchedule(Document doc, ViewSchedule vs,
                                                    string name)
        {
            var result = new List<ViewSheet>();
            // Clean up previous generations of this same journal first, so
            // that repeated runs do not accumulate duplicate pages.
            foreach (var old in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(x => x.SheetNumber.StartsWith("ЭОМ-КЖ-") && x.Name.StartsWith("Кабельный журнал"))
                .ToList())
            {
                try { doc.Delete(old.Id); } catch { }
            }
            // Regenerating after the deletions lets NewSheet reuse the freed numbers.
            doc.Regenerate();
            var sheet = NewSheet(doc, "ЭОМ-КЖ-", name);
            result.Add(sheet);
            doc.Regenerate();
            var f = GetFrame(doc, sheet);

            // The whole schedule is placed at the frame's top-left first, only so it can be
            // measured.
            var first = ScheduleSheetInstance.Create(doc, sheet.Id, vs.Id,
                                                     new XYZ(f.L, f.T, 0));
            doc.Regenerate();
            var bb = first.get_BoundingBox(sheet);
            // Without a bounding box the unsplit placement is kept on a single sheet.
            if (bb == null) return result;
            double h = bb.Max.Y - bb.Min.Y;
            double w = bb.Max.X - bb.Min.X;
            // Usable height is the frame minus 60 mm, filled to 90%. A 287 mm frame gives 227 mm,
            // or 204.3 mm usable; a 500 mm schedule needs ceil(2.45) = 3 parts.
            double pageH = f.T - f.B - MepUtil.FtFromMm(60);
            int parts = (int)Math.Ceiling(h / (pageH * 0.90));
            if (parts <= 1) return result;

            // The measuring instance is removed before splitting, and every segment is then placed
            // separately by index.
            doc.Delete(first.Id);
            vs.Split(parts);
            doc.Regenerate();

            double gap = MepUtil.FtFromMm(10);
            // Columns per sheet from the unsplit width. A 395 mm frame, 180 mm schedule and 10 mm
            // gap give floor(405/190) = 2. The result is at least 1 even when the schedule is
            // wider than the frame.
            int perRow = Math.Max(1, (int)Math.Floor((f.R - f.L + gap) / (w + gap)));
            // The loop follows the schedule's actual segment count rather than the requested
            // parts.
            int total = vs.GetSegmentCount();
            for (int i = 0; i < total; i++)
            {
                int col = i % perRow;
                // When the column index wraps to 0, later segments go to a new continuation sheet,
                // and the frame is re-read from that sheet.
                if (i > 0 && col == 0)
                {
                    sheet = NewSheet(doc, "ЭОМ-КЖ-", name + " (продолжение)");
                    result.Add(sheet);
                    doc.Regenerate();
                    f = GetFrame(doc, sheet);
                }
                ScheduleSheetInstance.Create(doc, sheet.Id, vs.Id,
                    new XYZ(f.L + col * (w + gap), f.T, 0), i);
            }
            return result;
        }

        /// <summary>
        /// Multiplier parameter names, tried in order like FormatNames.
        /// </summary>
        static readonly string[] MultNames = { "x", "Кратность", "ADSK_Кратность" };
    }
}
