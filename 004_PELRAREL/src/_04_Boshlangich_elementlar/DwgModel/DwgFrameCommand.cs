/*
 * Reads floor-plan titles of the form "… на отм. …" from an imported DWG, turns their elevation
 * marks into a sorted list of floors, and builds a structural frame floor by floor. Floors parses
 * the titles, infers the typical storey height from adjacent marks and fills ranges written with
 * "...", "…", "÷" or ",," at that step. Run asks EnsureLevels for one level per floor plus a top
 * level, then hands each floor's pair of levels and its source title to
 * DwgModelCommand.RunForAgent. Execute drives this through a confirmation dialog, while
 * RunForAgent takes the same path and can instead return a preview that creates nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Localization;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel
{
    /// <summary>
    /// DWG (САПР) схемасидан ҚАВАТЛАР бўйича каркасни яратиш: DWG'нинг ўзидаги режа сарлавҳалари
    /// («… на отм. …») ҳар бир қаватни беради — сарлавҳадаги оралиқлар («…», «÷», «,,») типовой қават
    /// қадами бўйича тўлдирилади. Ҳар бир қават учун сатҳ яратилади ва Геометрия буйруғи (chain=false)
    /// қўлланилади.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DwgFrameCommand : IExternalCommand
    {
        /// <summary>
        /// Millimetres per foot: Revit elevations are in feet, so they are multiplied by this to
        /// get mm and mm values are divided by it to go back.
        /// </summary>
        private const double Ft = 304.8;

        private static string Title => Lang.Pick("PelraRel — DWG'дан каркас (қаватлар)", "PelraRel — Каркас из DWG (этажи)");

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
            var uidoc = commandData.Application.ActiveUIDocument;
            try
            {
                var import = DwgModelCommand.FindImport(uidoc, null);
                if (import == null)
                {
                    LTaskDialog.Show(Title, Lang.Pick(
                        "Лойиҳада DWG йўқ — аввал «Вставка → Импорт САПР» билан КЖ альбомини қўйинг.",
                        "В проекте нет DWG — сначала вставьте альбом КЖ через «Вставка → Импорт САПР»."));
                    return Result.Failed;
                }
                var doc = DwgModelCommand.LoadText(uidoc.Document, import, true, out _, out var loadErr);
                if (doc == null) { LTaskDialog.Show(Title, loadErr); return Result.Failed; }

                // A null filter makes Floors fall back to titles containing "Схема"; step receives
                // the inferred storey height and note explains an empty result.
                var floors = Floors(doc, null, out double step, out var note);
                if (floors.Count == 0)
                {
                    LTaskDialog.Show(Title, note);
                    return Result.Failed;
                }
                var td = new LTaskDialog(Title)
                {
                    MainInstruction = Lang.Pick("DWG'дан ўқилган қаватлар", "Этажи, прочитанные из DWG"),
                    MainContent = Describe(floors, step) + "\n" + Lang.Pick(
                        "Сатҳлар, ўқлар, колонналар ва деворлар яратилсинми?",
                        "Создать уровни, оси, колонны и стены?"),
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    DefaultButton = TaskDialogResult.Yes
                };
                if (td.Show() != TaskDialogResult.Yes) return Result.Cancelled;
                // Columns and walls are both requested here, and the created-id list is new, so
                // the ids it collects are not used afterwards.
                Run(uidoc, null, floors, step, true, true, new List<ElementId>(), out var result);
                LTaskDialog.Show(Title, result);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                message = ex.Message;
                LTaskDialog.Show(Title, ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>Агент (doc_dwg_frame): preview бўлса — яратмасдан қаватлар рўйхатини қайтаради; акс ҳолда яратади.</summary>
        public static bool RunForAgent(UIDocument uidoc, string dwgName, string views, bool columns, bool walls,
            bool preview, List<ElementId> created, out string result)
        {
            var import = DwgModelCommand.FindImport(uidoc, dwgName);
            if (import == null)
            {
                result = "лойиҳада DWG йўқ — фойдаланувчи КЖ альбомини «Вставка → Импорт САПР» билан қўйсин";
                return false;
            }
            var doc = DwgModelCommand.LoadText(uidoc.Document, import, true, out _, out var loadErr);
            if (doc == null) { result = loadErr; return false; }
            var floors = Floors(doc, views, out double step, out var note);
            if (floors.Count == 0) { result = note; return false; }
            // Preview returns only the Describe text, so no transaction is opened and nothing is
            // created.
            if (preview)
            {
                result = "ОЛДИНДАН КЎРИШ (ҳали яратилмади):\n" + Describe(floors, step);
                return true;
            }
            return Run(uidoc, dwgName, floors, step, columns, walls, created, out result);
        }

        /// <summary>
        /// Builds a summary: the floor count with the step rounded to whole mm, then one line per
        /// source title listing the labels of the floors taken from it, so floors filled in from
        /// one range title share a line.
        /// </summary>
        internal static string Describe(List<DwgFloor> floors, double step)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Қаватлар: " + floors.Count + " (типовой қават баландлиги " + step.ToString("0", CultureInfo.InvariantCulture) + " мм)");
            foreach (var grp in floors.GroupBy(f => f.View))
                sb.AppendLine("  " + string.Join(", ", grp.Select(f => f.Label)) + " ← «" + grp.Key + "»");
            return sb.ToString().TrimEnd();
        }

        /// <summary>DWG'дан қаватларни ўқиш: сарлавҳалардаги нишоналар, оралиқлар эса типовой қават қадами бўйича тўлдирилади.</summary>
        public static List<DwgFloor> Floors(DxfDocument d, string filter, out double step, out string note)
        {
            note = null;
            // Filter words are split on ',' or ';' and trimmed, e.g. "План, Схема ;" gives
            // ["План", "Схема"]. A text counts as a title only if it is shorter than 200
            // characters, mentions "отм", does not start with "3D", holds a filter word and
            // contains an elevation mark; titles are compared after whitespace is collapsed.
            string[] filt = (string.IsNullOrWhiteSpace(filter) ? "Схема" : filter)
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            // КЖ сарлавҳалари: "... на отм. +6.605"
            var titles = d.Texts.Where(t => t.Text.Length < 200
                && Regex.IsMatch(t.Text, "отм", RegexOptions.IgnoreCase)
                && !Regex.IsMatch(t.Text, @"^\s*3D", RegexOptions.IgnoreCase)
                && filt.Any(x => t.Text.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)
                && ElevRx.IsMatch(t.Text))
                .Select(t => Regex.Replace(t.Text.Replace('\n', ' '), @"\s+", " ").Trim()).Distinct().ToList();

            // ҳар бир сарлавҳа: ҳақиқий қаватлар = унинг ўзи + '...', '… …', ', ,' ёки '÷' / '…' «ораликлари» билан қўшилган нишоналар
            var parsed = new List<(string Title, List<double> Marks, List<bool> Gaps)>();
            // Collects the differences between directly adjacent marks of every title; they decide
            // the typical storey height below.
            var diffs = new List<double>();
            foreach (var t in titles)
            {
                // режа сарлавҳасининг элевация қисми — «... на отм. +X...»дан кейин
                int oi = t.IndexOf("отм", StringComparison.OrdinalIgnoreCase);
                // Only the part from "отм" onward is searched for marks, so numbers earlier in the
                // title are ignored.
                string seg = t.Substring(oi);
                int paren = seg.IndexOf('(');                 // «(= +1,200)» кузатув — режа эмас
                // Text from the first '(' is dropped, so a bracketed note such as "(= +1,200)"
                // adds no floor; a '(' at position 0 is not cut.
                if (paren > 0) seg = seg.Substring(0, paren);
                var ms = ElevRx.Matches(seg).Cast<Match>().ToList();
                // Each mark becomes mm after removing spaces and normalising the typographic minus
                // and decimal comma, e.g. "+6,605" → 6.605 → 6605 and "−0.050" → -50.
                var marks = ms.Select(m => double.Parse(m.Value.Replace(" ", "").Replace('−', '-').Replace(',', '.'),
                    CultureInfo.InvariantCulture) * 1000d).ToList();
                var gaps = new List<bool>();
                for (int i = 0; i < ms.Count; i++)
                {
                    // Two marks form a range when the text between them holds ",,", "...", "…" or
                    // "÷"; the last mark can never open a range, so a true gaps[i] always has a
                    // marks[i+1].
                    bool gap = i + 1 < ms.Count && RangeRx.IsMatch(seg.Substring(ms[i].Index + ms[i].Length,
                        ms[i + 1].Index - ms[i].Index - ms[i].Length));
                    gaps.Add(gap);
                    // Only non-range neighbours count: "+3.300, +6.600" adds 3300, while "+3.300 ÷
                    // +13.200" adds nothing.
                    if (i + 1 < ms.Count && !gap) diffs.Add(Math.Round(marks[i + 1] - marks[i]));
                }
                parsed.Add((t, marks, gaps));
            }

            // Picks the most frequent difference within 2400–6000 mm, the smaller one winning a
            // tie: diffs {3300, 3300, 3000, 3000, 9000} give 3000. With no difference in that band
            // FirstOrDefault yields 0, and 3300 is used instead.
            step = diffs.Where(x => x >= 2400 && x <= 6000).GroupBy(x => x).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => g.Key).FirstOrDefault();
            if (step <= 0) step = 3300;
            // The static keeps the step of the latest call to Floors.
            LastStep = step;
            // Keys are elevations rounded to whole mm, so one level named in several titles
            // becomes a single floor.
            var dict = new Dictionary<long, DwgFloor>();
            foreach (var (t, marks, gaps) in parsed)
            {
                var steps = new List<double>();
                for (int i = 0; i < marks.Count; i++)
                {
                    steps.Add(marks[i]);
                    // Ranges are filled at the step while staying more than half a step below the
                    // next mark: with step 3300, "+3.300 … +13.200" yields 3300, 6600, 9900, then
                    // 13200 itself; the margin stops a filled floor landing just under the closing
                    // mark.
                    if (gaps[i]) for (double k = marks[i] + step; k < marks[i + 1] - step / 2; k += step) steps.Add(Math.Round(k));
                }
                foreach (double m in steps)
                {
                    long k = (long)Math.Round(m);
                    // When titles share an elevation, the floor keeps the title giving the fewest
                    // floors, so a single-floor plan beats a range title; on a tie the title read
                    // first stays.
                    if (!dict.TryGetValue(k, out var cur) || cur.ViewFloors > steps.Count)
                        dict[k] = new DwgFloor { ElevationMm = k, View = t, ViewFloors = steps.Count };
                }
            }
            // note is set only when nothing was found, and callers show it when the list is empty.
            if (dict.Count == 0)
                note = "DWG'да «… на отм. …» сарлавҳали режалар топилмади (фильтр: " + string.Join(", ", filt) + ")";
            // Ascending order matters: Run pairs each floor with the next level up.
            return dict.Values.OrderBy(x => x.ElevationMm).ToList();
        }

        internal static double LastStep = 3300;

        /// <summary>
        /// An elevation in metres with three decimals: optional +, - or typographic minus, one
        /// optional space, 1–3 digits, a dot or comma, then exactly three digits, e.g. "+6.605" or
        /// "- 0,050".
        /// </summary>
        private static readonly Regex ElevRx = new Regex(@"[+\-−]?\s?\d{1,3}[.,]\d{3}");
        private static readonly Regex RangeRx = new Regex(@",\s*,|\.\.\.|…|÷");

        /// <summary>
        /// floors must be non-empty and ascending, since the top level comes from floors.Last()
        /// plus step and floor i uses levels[i] and levels[i+1]. created collects new levels, plan
        /// views and what each per-floor call adds; the result is true when at least one floor
        /// succeeded.
        /// </summary>
        internal static bool Run(UIDocument uidoc, string dwgName, List<DwgFloor> floors, double step, bool columns, bool walls,
            List<ElementId> created, out string result)
        {
            var doc = uidoc.Document;
            var levels = new List<Level>();
            int newLevels = 0;
            // One extra mark a step above the highest floor gives the last floor its top level, so
            // levels ends with floors.Count + 1 entries.
            var marks = floors.Select(x => x.ElevationMm).Concat(new[] { floors.Last().ElevationMm + step }).ToList();
            levels = EnsureLevels(doc, marks, created, out newLevels);

            var sb = new StringBuilder();
            sb.AppendLine("Каркас (DWG): " + floors.Count + " қават, " + newLevels + " та янги сатҳ (типовой баландлик " + step.ToString("0", CultureInfo.InvariantCulture) + " мм)");
            // The lowest floor's title is passed as alignView to every floor above it; the first
            // floor passes null.
            string shared = floors[0].View;
            int ok = 0;
            for (int i = 0; i < floors.Count; i++)
            {
                var f = floors[i];
                bool done;
                string r;
                try
                {
                    // барча қаватлар шу БИР файл ичида, масштаб 1:1
                    done = DwgModelCommand.RunForAgent(uidoc, dwgName, 1, f.View, levels[i], levels[i + 1],
                        (levels[i + 1].Elevation - levels[i].Elevation) * Ft, i == 0, columns, walls,
                        wallsStructural: true, slabThicknessMm: 0, foundation: false, placeSlab: null, created: created,
                        alignView: i == 0 ? null : shared, out r);
                }
                catch (Exception ex) { done = false; r = ex.Message; }
                if (done) ok++;
                sb.AppendLine((done ? "✓ " : "✗ ") + f.Label + ": " + Short(r));
            }
            result = sb.ToString().TrimEnd();
            return ok > 0;
        }

        /// <summary>Сатҳлар: 5 мм ичида мос келган мавжуд сатҳ олинади, акс ҳолда янгиси (режа кўриниши билан) яратилади.</summary>
        internal static List<Level> EnsureLevels(Document doc, List<double> marks, List<ElementId> created, out int newLevels)
        {
            newLevels = 0;
            var res = new List<Level>();
            using (var t = new Transaction(doc, Title + " — сатҳлар"))
            {
                t.Start();
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
                // Plan views use the first structural plan type, else the first floor plan type;
                // with neither, levels are created without views.
                var floorType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(v => v.ViewFamily == ViewFamily.StructuralPlan)
                    ?? new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(v => v.ViewFamily == ViewFamily.FloorPlan);
                foreach (double mm in marks)
                {
                    Level L = levels.FirstOrDefault(l => Math.Abs(l.Elevation * Ft - mm) < 5);
                    if (L == null)
                    {
                        L = Level.Create(doc, mm / Ft);
                        // For 3300 mm this gives "Отм. +3.300"; negatives get their sign from the
                        // format, e.g. -50 → "Отм. -0.050".
                        string name = "Отм. " + (mm >= 0 ? "+" : "") + (mm / 1000d).ToString("0.000", CultureInfo.InvariantCulture);
                        // The name is set only when no other level has it, and a rejected rename
                        // is ignored, so the level keeps the name it was created with.
                        if (!levels.Any(l => l.Name == name)) { try { L.Name = name; } catch { } }
                        levels.Add(L); created.Add(L.Id); newLevels++;
                        if (floorType != null)
                        {
                            // A failed plan view is ignored; the level itself is kept.
                            try { var vp = ViewPlan.Create(doc, floorType.Id, L.Id); created.Add(vp.Id); } catch { }
                        }
                    }
                    res.Add(L);
                }
                t.Commit();
            }
            return res;
        }

        /// <summary>
        /// Condenses one floor's report: null becomes empty, newlines become spaces, text from ";
        /// режа:" on is dropped and the rest is cut to 220 characters plus "…".
        /// </summary>
        private static string Short(string s)
        {
            s = (s ?? "").Replace('\n', ' ');
            int i = s.IndexOf("; режа:", StringComparison.Ordinal);
            if (i > 0) s = s.Substring(0, i);
            return s.Length <= 220 ? s : s.Substring(0, 220) + "…";
        }
    }
}
