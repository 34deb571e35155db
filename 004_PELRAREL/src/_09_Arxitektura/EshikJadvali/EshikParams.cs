/*
 * Writes door schedule data onto door elements and removes old helper parameters. WriteNotes
 * copies each row's note to its doors but leaves hand-written values alone. WriteFloors numbers
 * building-story levels, writes each door's floor and returns the first door column per floor.
 * RemoveOld deletes shared parameters carrying the current schedule kind's prefix. Problems are
 * counted into the shared warnings list rather than thrown.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel.Core.Localization;

namespace PelraRel._09_Arxitektura.EshikJadvali
{
    /// <summary>
    /// Эшикларга «ADSK_Примечание» ва «Уровень элемента» параметрларини ёзиш,
    /// эски ёрдамчи параметрларни ўчириш.
    /// </summary>
    public static class EshikParams
    {
        public const string Note = "ADSK_Примечание";
        public const string FloorParam = "Уровень элемента";

        /// <summary>Дастур ёзган изоҳ белгиси: шу билан бошланган қиймат қайта ёзилиши мумкин.</summary>
        private const string GeneratedNotePrefix = "–";

        /// <summary>ADSK_Примечание — қатор изоҳини ёзади; қўлда ёзилган қиймат ўзгартирилмайди.</summary>
        public static int WriteNotes(List<MarkRow> rows, List<string> warnings)
        {
            // Only done is returned; failed and manual feed warnings, and hasParam records whether
            // any door had the parameter.
            int done = 0, failed = 0, manual = 0; bool hasParam = false;
            foreach (var r in rows)
                foreach (var d in r.Doors)
                {
                    var p = d.El?.LookupParameter(Note);
                    if (p == null) continue;
                    hasParam = true;
                    string cur = (p.AsString() ?? string.Empty).Trim();
                    string want = r.Note ?? string.Empty;
                    // Values are compared trimmed, so a difference only in surrounding spaces is
                    // not rewritten or counted.
                    if (cur == want.Trim()) continue;
                    // Бўш ёки дастур ёзган қийматни ўзгартирамиз, қўлда ёзилганини — йўқ.
                    if (cur.Length > 0 && !cur.StartsWith(GeneratedNotePrefix, System.StringComparison.Ordinal))
                    {
                        manual++;
                        continue;   // қўлда ёзилган қиймат — ўзгартирилмайди
                    }
                    // Read-only or non-text parameters count as failures instead of throwing.
                    if (p.IsReadOnly || p.StorageType != StorageType.String) { failed++; continue; }
                    try { if (p.Set(want)) done++; else failed++; }
                    catch { failed++; }
                }
            // Warned only when there were rows yet no door exposed the parameter.
            if (!hasParam && rows.Count > 0)
                warnings.Add("«ADSK_Примечание» параметри йўқ (ADSK шаблони керак) — «Примечание» устуни бўш қолади.");
            if (failed > 0)
                warnings.Add(failed + " та элементга «ADSK_Примечание» ёзилмади (группа ичида ёки ёзиб бўлмайди).");
            if (manual > 0)
                warnings.Add(manual + " та элементда «ADSK_Примечание» қўлда ёзилган — ўзгартирилмади.");
            return done;
        }

        /// <summary>
        /// Уровень элемента — этаж рақами: ±0.000 дан юқори сатҳлар 1 дан, пастдагилари -1 дан.
        /// Қайтаради: этаж рақами → шу этаждаги биринчи эшикнинг устуни.
        /// </summary>
        public static Dictionary<int, string> WriteFloors(Autodesk.Revit.DB.Document doc, List<MarkRow> rows, List<string> warnings)
        {
            // Only building-story levels are numbered; a level lacking that parameter yields null,
            // which is not 0, so it is kept.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Where(l => l.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY)?.AsInteger() != 0)
                .OrderBy(l => l.Elevation).ToList();
            var num = new Dictionary<string, int>();
            int up = 0;
            // With a 0.01 ft tolerance, levels at -3.0, 0.0 and 3.3 ft get -1, 1 and 2. Keys are
            // names, so duplicate names take the later number.
            foreach (var l in levels.Where(x => x.Elevation >= -0.01)) num[l.Name] = ++up;
            int dn = 0;
            foreach (var l in levels.Where(x => x.Elevation < -0.01).OrderByDescending(x => x.Elevation)) num[l.Name] = --dn;

            var term = new Dictionary<int, string>();
            int failed = 0;
            foreach (var r in rows)
                foreach (var d in r.Doors)
                {
                    // Doors with no element or a level name that was not numbered are skipped
                    // silently.
                    if (d.El == null || !num.TryGetValue(d.LevelName ?? string.Empty, out int n)) continue;
                    var p = d.El.LookupParameter(FloorParam);
                    if (p == null) continue;
                    if (!SetNumber(p, n)) { failed++; continue; }
                    // Only the first door per floor whose write succeeded is kept, in row order.
                    if (!term.ContainsKey(n)) term[n] = d.Column;
                }
            if (failed > 0)
                warnings.Add(failed + " та элементга «Уровень элемента» ёзилмади (группа ичида ёки ёзиб бўлмайди).");
            return term;
        }

        /// <summary>
        /// An equal value returns true without writing, so read-only parameters already holding n
        /// are not failures; other storage types and exceptions give false.
        /// </summary>
        private static bool SetNumber(Autodesk.Revit.DB.Parameter p, int n)
        {
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Integer: return p.AsInteger() == n || (!p.IsReadOnly && p.Set(n));
                    case StorageType.Double:  return System.Math.Abs(p.AsDouble() - n) < 1e-6 || (!p.IsReadOnly && p.Set((double)n));
                    case StorageType.String:
                        string t = n.ToString();
                        return p.AsString() == t || (!p.IsReadOnly && p.Set(t));
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Жадвал турининг префикси билан бошланган эски умумий параметрларни лойиҳадан ўчиради.
        /// </summary>
        public static int RemoveOld(Autodesk.Revit.DB.Document doc, List<string> warnings, List<string> report)
        {
            string prefix = JadvalKind.Current.ParamPrefix;
            var ids = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement))
                .Where(e => (e.Name ?? string.Empty).StartsWith(prefix, System.StringComparison.Ordinal)).Select(e => e.Id).ToList();
            if (ids.Count == 0) return 0;
            // All matches are deleted in one call; on failure nothing is counted and 0 is
            // returned.
            try { doc.Delete(ids); report.Add(Lang.Pick("Эски ёрдамчи параметрлар ўчирилди: " + ids.Count + " та (" + prefix + "…).", "Удалены старые вспомогательные параметры: " + ids.Count + " шт. (" + prefix + "…).")); return ids.Count; }
            catch (System.Exception ex) { warnings.Add("Эски " + prefix + "… параметрлари ўчирилмади: " + ex.Message); return 0; }
        }
    }
}
