/*
 * Checks an AI agent's Revit request after it has run and reports on it. The caller takes
 * snapshots before the request with WarningKeys, RebarIds and CategoryCounts, runs the actions,
 * and then passes those snapshots to CheckAndFix and StatsJson. CheckAndFix reports on new rebar
 * for each reinforce action and deletes new elements that coincide with another element in their
 * own transaction. It also compares level spacing with set_levels and lists new Revit warnings
 * that touch created elements. StatsJson turns the before/after category counts and the new bars,
 * grouped by host and diameter, into a JSON string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel.Core.Ai
{
    /// <summary>
    /// Plagindan keyingi tekshirish qatlami: agent yaratgan elementlarni ko'radi,
    /// bir joyda takrorlanganlarini o'chiradi va foydalanuvchiga modeldagi haqiqiy
    /// holatdan olingan xabarlarni beradi. Hisobot — bazadagi haqiqiy holat.
    /// </summary>
    internal static class AiVerify
    {
        /// <summary>
        /// Revit stores lengths in feet, so 304.8 converts between mm and feet. Tol is 2 mm in
        /// feet, about 0.00656 ft, and serves as the position tolerance for duplicates and the
        /// elevation cut-off for levels.
        /// </summary>
        private const double MmPerFt = 304.8;
        private const double Tol = 2.0 / MmPerFt;

        /// <summary>
        /// So'rovdan OLDIN — oxirida solishtirish uchun: keyin qo'shilgan
        /// har bir ogohlantirish shu ishning oqibati.
        /// </summary>
        internal static HashSet<string> WarningKeys(Document doc)
        {
            var keys = new HashSet<string>();
            // If GetWarnings throws, the set is returned as collected so far, possibly empty.
            // CheckAndFix would then treat every later warning on a created element as new.
            try
            {
                foreach (FailureMessage w in doc.GetWarnings()) keys.Add(Key(w));
            }
            catch { }
            return keys;
        }

        /// <summary>So'rovdan OLDIN modeldagi barcha Rebar elementlari (Id raqamlari).</summary>
        internal static HashSet<long> RebarIds(Document doc)
        {
            var ids = new HashSet<long>();
            try
            {
                // Ids are kept as their long Value so that later lookups compare plain numbers,
                // not ElementId objects.
                foreach (ElementId id in new FilteredElementCollector(doc)
                             .OfClass(typeof(Rebar)).ToElementIds())
                    ids.Add(id.Value);
            }
            catch { }
            return ids;
        }

        /// <param name="warningsBefore">So'rov boshlanishidan oldingi ogohlantirishlar kaliti.</param>
        /// <param name="rebarBefore">So'rov boshlanishidan oldingi Rebar Id lari (arm. buyruqlari Rebar yaratsa solishtiriladi).</param>
        internal static List<string> CheckAndFix(
            Document doc, List<ElementId> created, List<AiAction> actions,
            HashSet<string> warningsBefore, HashSet<long> rebarBefore = null)
        {
            // Notes are appended in a fixed order: rebar findings, then the duplicate cleanup,
            // then level spacing, then Revit warnings.
            var notes = new List<string>();

            // arm. modullari Rebar yaratadi — tekshirish: chiqdimi, nechta, qaysi diametr
            if (rebarBefore != null)
                try { notes.AddRange(CheckRebar(doc, actions, rebarBefore)); }
                catch (Exception ex) { notes.Add("⚠ арматура текширувида хато: " + ex.Message); }

            // Bir xil joyda takror chiqqan yangi elementlar o'chiriladi.
            var news = created.Distinct().Select(doc.GetElement).Where(e => e != null && e.IsValidObject).ToList();
            // The created list may hold repeats or ids whose elements are gone, so it is
            // deduplicated and filtered to valid elements before the duplicate search.
            var dups = FindDuplicates(doc, news);
            if (dups.Count > 0)
            {
                // Deletion needs an open transaction, and this one is separate. A failed delete
                // rolls back only this cleanup and becomes a note instead of an exception.
                using (var t = new Transaction(doc, "PelraRel AI — такрорларни ўчириш"))
                {
                    t.Start();
                    try
                    {
                        doc.Delete(dups);
                        t.Commit();
                        // Created is pruned only after a successful commit, so the warning filter
                        // below no longer matches deleted ids. On failure the ids stay in the
                        // list.
                        created.RemoveAll(dups.Contains);
                        notes.Add("↻ тузатилди: " + dups.Count + " та такрор элемент ўчирилди (шу жойда шундайи бор эди)");
                    }
                    catch (Exception ex)
                    {
                        if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                        notes.Add("⚠ " + dups.Count + " та такрор элемент бор, ўчириб бўлмади: " + ex.Message);
                    }
                }
            }

            // set_levels: sathlar soni va qavat balandliklari so'ralganiga mosmi.
            foreach (AiAction a in actions.Where(x => x.Name == "set_levels"))
            {
                // A missing or unparsable argument parses to 0. It then fails the guard below and
                // the action is skipped.
                int n = ParseInt(Arg(a, "levels_count"));
                double prefH = ParseNum(Arg(a, "height_mm"));
                if (n < 2 || prefH <= 0) continue;
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .Where(l => l.Elevation > -Tol).OrderBy(l => l.Elevation).ToList();
                // Levels below −2 mm are left out and the rest are sorted upward. Only the lowest
                // n are compared, so extra higher levels are ignored.
                if (levels.Count < n) { notes.Add("⚠ сатҳлар " + levels.Count + " та, кутилган " + n + " та"); continue; }
                for (int i = 1; i < n; i++)
                {
                    // For example, elevations of 0 and 9.84252 ft give 3000 mm. With height_mm
                    // 3000 the gap passes; a gap more than 1 mm off is reported, and only the
                    // first such gap is reported.
                    double mm = (levels[i].Elevation - levels[i - 1].Elevation) * MmPerFt;
                    if (Math.Abs(mm - prefH) > 1)
                    {
                        notes.Add("⚠ «" + levels[i - 1].Name + "» → «" + levels[i].Name + "» оралиғи " + mm.ToString("0")
                               + " мм, кутилган " + prefH.ToString("0") + " мм");
                        break;
                    }
                }
            }

            // Revit's own warnings, FILTERED to what this request did: anything present
            // BEFORE the request is not part of this report. Dedupe by message text.
            try
            {
                // A warning counts only if three things hold. Its key was absent before the
                // request, it is not a DuplicateValue failure, and one of its failing or
                // additional elements is still in created. Because the key holds only failing
                // elements, an old message that gains a new failing element counts as new.
                var fresh = new HashSet<ElementId>(created);
                // Identical texts are merged with their count, for example "text (2 та)", and at
                // most three distinct messages are reported.
                var msgs = doc.GetWarnings()
                    .Where(w => !warningsBefore.Contains(Key(w)))               // bu so'rov keltirgan
                    .Where(w => w.GetFailureDefinitionId() != BuiltInFailures.GeneralFailures.DuplicateValue)
                    .Where(w => w.GetFailingElements().Concat(w.GetAdditionalElements()).Any(fresh.Contains))
                    .Select(w => w.GetDescriptionText())
                    .GroupBy(t => t)
                    .Select(g => g.Key + (g.Count() > 1 ? " (" + g.Count() + " та)" : ""))
                    .Take(3)
                    .ToList();
                foreach (string m in msgs) notes.Add("⚠ Revit огоҳлантириши: " + m);
            }
            catch { }

            return notes;
        }

        // ─── арматура: ҳақиқий ҳолат ───

        // armatura buyruqlari → mezbon kategoriyalari
        private static readonly Dictionary<string, BuiltInCategory[]> RebarHosts = new Dictionary<string, BuiltInCategory[]>
        {
            { "reinforce_columns", new[] { BuiltInCategory.OST_StructuralColumns } },
            { "reinforce_beams",   new[] { BuiltInCategory.OST_StructuralFraming } },
            { "reinforce_slabs",   new[] { BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFoundation } },
            { "reinforce_walls",   new[] { BuiltInCategory.OST_Walls } }
        };

        /// <summary>
        /// Only "1" or a case-insensitive "true" yields true. A missing key or any other text
        /// yields false.
        /// </summary>
        private static bool Bool(AiAction a, string key)
        {
            string v = Arg(a, key);
            return v != null && (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Bu сўровда қўшилган стерженлар: мезбон тури × диаметр бўйича сони.</summary>
        internal static Dictionary<long, SortedDictionary<int, int>> NewRebarByHost(Document doc, HashSet<long> before)
        {
            // Keys are host category id values. For built-in categories these equal the
            // BuiltInCategory enum values, which is why callers look them up with (long)bic.
            var map = new Dictionary<long, SortedDictionary<int, int>>();
            foreach (Rebar r in new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>())
            {
                // Bars that existed before the request are skipped, so only this request's bars
                // are counted.
                if (before.Contains(r.Id.Value)) continue;
                Element host = doc.GetElement(r.GetHostId());
                var type = doc.GetElement(r.GetTypeId()) as RebarBarType;
                // Bars without a host, a host category or a bar type are left out of the
                // statistics without a note.
                if (host == null || host.Category == null || type == null) continue;
                // The nominal diameter is converted from feet to whole mm, for example 0.0524934
                // ft → 16.
                int d = (int)Math.Round(type.BarNominalDiameter * MmPerFt);
                if (!map.TryGetValue(host.Category.Id.Value, out var byD)) map[host.Category.Id.Value] = byD = new SortedDictionary<int, int>();
                // A bar set adds its Quantity, and a single bar adds at least 1. Counts for the
                // same diameter accumulate across all new bars on hosts of that category.
                byD[d] = (byD.TryGetValue(d, out int c) ? c : 0) + Math.Max(1, r.Quantity);
            }
            return map;
        }

        /// <summary>
        /// Статистика учун саналадиган категориялар: калит (JSON'даги номи) → категория.
        /// </summary>
        private static readonly KeyValuePair<string, BuiltInCategory>[] StatCategories = new[]
        {
            new KeyValuePair<string, BuiltInCategory>("grids",  BuiltInCategory.OST_Grids),
            new KeyValuePair<string, BuiltInCategory>("levels", BuiltInCategory.OST_Levels),
            new KeyValuePair<string, BuiltInCategory>("structural_columns", BuiltInCategory.OST_StructuralColumns),
            new KeyValuePair<string, BuiltInCategory>("structural_framing", BuiltInCategory.OST_StructuralFraming),
            new KeyValuePair<string, BuiltInCategory>("floors", BuiltInCategory.OST_Floors),
            new KeyValuePair<string, BuiltInCategory>("walls", BuiltInCategory.OST_Walls),
            new KeyValuePair<string, BuiltInCategory>("structural_foundations", BuiltInCategory.OST_StructuralFoundation),
            new KeyValuePair<string, BuiltInCategory>("rebar", BuiltInCategory.OST_Rebar),
            new KeyValuePair<string, BuiltInCategory>("sheets",    BuiltInCategory.OST_Sheets),
            new KeyValuePair<string, BuiltInCategory>("views",     BuiltInCategory.OST_Views),
            new KeyValuePair<string, BuiltInCategory>("viewports", BuiltInCategory.OST_Viewports),
            new KeyValuePair<string, BuiltInCategory>("schedules_on_sheets", BuiltInCategory.OST_ScheduleGraphics),
        };

        /// <summary>Ҳар бир категория бўйича моделдаги элементлар сони.</summary>
        internal static Dictionary<string, int> CategoryCounts(Document doc)
        {
            var map = new Dictionary<string, int>();
            foreach (var kv in StatCategories)
            {
                // A collector failure records 0 for that key rather than dropping it, so every
                // StatCategories key is present. Element types are excluded, so only instances are
                // counted.
                try { map[kv.Key] = new FilteredElementCollector(doc).OfCategory(kv.Value).WhereElementIsNotElementType().GetElementCount(); }
                catch { map[kv.Key] = 0; }
            }
            return map;
        }

        /// <summary>Масалан: {"created":{"levels":4,"structural_columns":48},"rebar":{"structural_columns":{"16":36}}}</summary>
        internal static string StatsJson(Document doc, Dictionary<string, int> before, HashSet<long> rebarBefore)
        {
            var after = CategoryCounts(doc);
            var created = new List<string>();
            foreach (var kv in StatCategories)
            {
                // A key missing from the snapshot defaults to 0. The difference can be negative
                // when elements were deleted, including the duplicates removed by CheckAndFix.
                before.TryGetValue(kv.Key, out int b); after.TryGetValue(kv.Key, out int a);
                created.Add("\"" + kv.Key + "\":" + (a - b));
            }
            var newRebar = NewRebarByHost(doc, rebarBefore);
            var rebar = new List<string>();
            foreach (var kv in StatCategories)
            {
                // Rebar appears only under hosts whose category is listed in StatCategories and
                // that received new bars. The diameters come out in ascending order through the
                // SortedDictionary.
                if (!newRebar.TryGetValue((long)kv.Value, out var byD)) continue;
                rebar.Add("\"" + kv.Key + "\":{" + string.Join(",", byD.Select(x => "\"" + x.Key + "\":" + x.Value)) + "}");
            }
            return "{\"created\":{" + string.Join(",", created) + "},\"rebar\":{" + string.Join(",", rebar) + "}}";
        }

        private static List<string> CheckRebar(Document doc, List<AiAction> actions, HashSet<long> before)
        {
            var notes = new List<string>();
            // Actions whose names are not reinforce_* keys are ignored. With no such actions, the
            // model is not scanned for new bars.
            var reinfOps = actions.Where(a => RebarHosts.ContainsKey(a.Name)).ToList();
            if (reinfOps.Count == 0) return notes;

            // New bars are gathered once for the whole request. Two actions of the same kind
            // therefore both see the combined totals, not their own share.
            var newByHost = NewRebarByHost(doc, before);
            foreach (AiAction op in reinfOps)
            {
                var hosts = RebarHosts[op.Name];
                var mix = new SortedDictionary<int, int>();
                // Slab actions merge bars hosted on floors and on structural foundations into one
                // diameter tally.
                foreach (var bic in hosts)
                    if (newByHost.TryGetValue((long)bic, out var byD))
                        foreach (var kv in byD) mix[kv.Key] = (mix.TryGetValue(kv.Key, out int c) ? c : 0) + kv.Value;
                // Any action name other than columns, beams or slabs gets the wall label, which
                // here can only be reinforce_walls.
                string where = op.Name == "reinforce_columns" ? "колонна" : op.Name == "reinforce_beams" ? "балка" : op.Name == "reinforce_slabs" ? "плита" : "девор";
                if (mix.Count == 0)
                {
                    notes.Add("⚠ " + where + " арматураси моделда топилмади (янги стержень йўқ)");
                    continue;
                }
                notes.Add("ℹ янги " + where + " арматураси: " + string.Join(", ", mix.Select(kv => "Ø" + kv.Key + " — " + kv.Value + " та")));

                // сўралмаган диаметр модулнинг охирги созламасидан олинганми
                if (!Bool(op, "use_last"))
                {
                    // Requested diameters are taken from every argument whose key ends in
                    // "_diameter", rounded to whole mm. Zero or unparsable values are dropped, and
                    // use_last skips this comparison entirely.
                    var asked = new HashSet<int>((op.Args ?? new List<AiArg>()).Where(x => x.Key != null && x.Key.EndsWith("_diameter", StringComparison.Ordinal))
                        .Select(x => (int)Math.Round(ParseNum(x.Value))).Where(d => d > 0));
                    if (asked.Count > 0)
                    {
                        // Any diameter found in the new bars but not requested is listed with its
                        // count.
                        var extra = mix.Where(kv => !asked.Contains(kv.Key)).Select(kv => "Ø" + kv.Key + " (" + kv.Value + " та)").ToList();
                        if (extra.Count > 0) notes.Add("⚠ сўралмаган диаметр: " + string.Join(", ", extra) + " — модулнинг охирги созламасидан олинди. Фойдаланувчига айтинг; бошқача керак бўлса, шу диаметрни аниқ бериб қайта арматураланг.");
                    }
                }
            }
            return notes;
        }

        /// <summary>
        /// Yangi element bilan bir xil joyda, bir xil tip va sathda turgan boshqa element
        /// (shu kategoriyadagi modeldagi hamma elementlar ichidan) — yangisi takror deb olinadi.
        /// </summary>
        private static List<ElementId> FindDuplicates(Document doc, List<Element> news)
        {
            var dups = new List<ElementId>();
            var newIds = new HashSet<ElementId>(news.Select(e => e.Id));
            // Candidates are grouped by category so that each category needs only one collector.
            // Elements without a category are never checked.
            foreach (var grp in news.Where(e => e.Category != null).GroupBy(e => e.Category.Id))
            {
                // shu kategoriyada MODELDAGI hamma element
                var all = new FilteredElementCollector(doc)
                    .OfCategoryId(grp.Key).WhereElementIsNotElementType().ToList();
                foreach (Element n in grp)
                {
                    // An element already marked for deletion is not tested again.
                    if (dups.Contains(n.Id)) continue;
                    foreach (Element o in all)
                    {
                        // For example, with new coincident elements 10, 11 and 12: element 10
                        // skips 11 and 12 because they have larger ids, so it is kept, while 11
                        // and 12 both match 10 and are deleted. Coinciding with a pre-existing
                        // element always marks the new one.
                        if (o.Id == n.Id || dups.Contains(o.Id)) continue;
                        if (newIds.Contains(o.Id) && o.Id.Value > n.Id.Value) continue; // juft har ikkitasi yangi — kattaroq Id li o'chiriladi
                        if (!Same(n, o)) continue;
                        dups.Add(n.Id);
                        break;
                    }
                }
            }
            return dups;
        }

        private static bool Same(Element a, Element b)
        {
            // Elements match only when they share a type and a level. After that the geometry test
            // depends on the location kind.
            if (a.GetTypeId() != b.GetTypeId() || a.LevelId != b.LevelId) return false;
            // nuqta
            if (a.Location is LocationPoint pa && b.Location is LocationPoint pb)
                return pa.Point.DistanceTo(pb.Point) < Tol;
            // chiziq (devor/beam) — uchlari bir xil bo'lsa (bir yo'nalishda o'tishi shart emas)
            if (a.Location is LocationCurve ca && b.Location is LocationCurve cb)
            {
                // Curve ends may match in either direction, so a wall drawn B→A duplicates one
                // drawn A→B.
                var p1 = ca.Curve.GetEndPoint(0); var p2 = ca.Curve.GetEndPoint(1);
                var q1 = cb.Curve.GetEndPoint(0); var q2 = cb.Curve.GetEndPoint(1);
                return (p1.DistanceTo(q1) < Tol && p2.DistanceTo(q2) < Tol)
                    || (p1.DistanceTo(q2) < Tol && p2.DistanceTo(q1) < Tol);
            }
            // plita/pol — bir xil chegaralovchi quti
            if (a is Floor && b is Floor)
            {
                // Floors are compared by their model bounding box (null view); the Min and Max
                // corners must each be within 2 mm. Any other combination of locations returns
                // false.
                var ba = a.get_BoundingBox(null); var bb = b.get_BoundingBox(null);
                return ba != null && bb != null
                    && ba.Min.DistanceTo(bb.Min) < Tol && ba.Max.DistanceTo(bb.Max) < Tol;
            }
            return false;
        }

        /// <summary>Ogohlantirish kaliti: xabar matni + qaysi elementlar.</summary>
        private static string Key(FailureMessage w)
        {
            // Failing ids are sorted, so the same warning gives the same key regardless of the
            // order in which elements are listed.
            return w.GetDescriptionText() + "|" + string.Join(",",
                w.GetFailingElements().Select(i => i.Value).OrderBy(v => v));
        }

        /// <summary>
        /// Returns the first argument whose key matches exactly (case-sensitive), or null if there
        /// is none or Args is null.
        /// </summary>
        private static string Arg(AiAction a, string key)
        {
            var args = a.Args;
            if (args == null) return null;
            return args.FirstOrDefault(x => x.Key == key)?.Value;
        }
        private static int ParseInt(string s) { return (int)Math.Round(ParseNum(s)); }
        private static double ParseNum(string s)
        {
            double v;
            // A comma is read as a decimal point, so "3,5" → 3.5 and "1,000" → 1. Unparsable or
            // null input gives 0, which callers treat as not given.
            return double.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
    }
}
