/*
 * Builds a plain-text snapshot of the open Revit session for the AI: the version, document title
 * and flags, active view, levels, grids, per-category element counts, details of the selected
 * elements and grouped warnings. Build writes the header lines itself and then runs each section
 * through Safe in a fixed order, all into one shared StringBuilder. If a section throws, whatever
 * it had already appended stays in the text and the next section still runs. Lengths arrive in
 * feet and go through Mm. The finished text is cut to MaxChars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace PelraRel.Core.Ai
{
    /// <summary>
    /// AI учун Revit ҳолати: модел миқёси, танловдаги элементлар (параметрлари — арматура,
    /// колоннадан тортиб) ва огоҳлантиришлар. Ҳар қадам try/catch, натижа узунлиги чекланган.
    /// </summary>
    public static class AiContext
    {
        /// <summary>
        /// Revit stores lengths in feet, and one foot is exactly 304.8 mm, so 3.0 ft becomes 914.4
        /// and Mm rounds that to "914 мм".
        /// </summary>
        private const double MmPerFt = 304.8;
        /// <summary>
        /// Only the first 15 selected ids get a detail line, while the header still reports the
        /// full selection count.
        /// </summary>
        private const int MaxSelected = 15;
        /// <summary>
        /// After priority sorting, at most 14 name=value pairs are kept per element.
        /// </summary>
        private const int MaxParams = 14;
        /// <summary>
        /// Caps the final text. Anything longer is cut at this length, possibly mid-line, and an
        /// ellipsis is appended.
        /// </summary>
        private const int MaxChars = 11000;

        public static string Build(UIApplication app)
        {
            var sb = new StringBuilder();
            try
            {
                sb.AppendLine("Revit " + app.Application.VersionNumber);

                UIDocument uidoc = app.ActiveUIDocument;
                Document doc = uidoc?.Document;
                // The null-conditional covers a missing ActiveUIDocument, so with no open project
                // the text holds only the version line and this note.
                if (doc == null) { sb.AppendLine("Лойиҳа очилмаган."); return sb.ToString(); }

                sb.AppendLine("Лойиҳа: " + doc.Title
                    + (doc.IsFamilyDocument ? " (оила файли)" : "")
                    + (doc.IsWorkshared ? " (ҳамкорликда)" : ""));

                View view = doc.ActiveView;
                if (view != null)
                {
                    string lvl = view.GenLevel != null ? ", сатҳ: " + view.GenLevel.Name : "";
                    // The scale is shown only when it is positive.
                    string scale = view.Scale > 0 ? ", масштаб 1:" + view.Scale : "";
                    sb.AppendLine("Актив вид: " + view.Name + " (" + view.ViewType + lvl + scale + ")");
                }

                // Appended text is not rolled back when a section fails, so a half-written section
                // can precede the next one.
                Safe(() => AppendLevels(doc, sb));
                Safe(() => AppendGrids(doc, sb));
                Safe(() => AppendCounts(doc, sb));
                Safe(() => AppendSelection(uidoc, doc, sb));
                Safe(() => AppendWarnings(doc, sb));
            }
            catch (Exception ex)
            {
                sb.AppendLine("(модел маълумотини тўлиқ йиғиб бўлмади: " + ex.Message + ")");
            }

            string s = sb.ToString();
            // For example, 11,500 characters become the first 11,000 plus "…", which is 11,001
            // characters in all.
            return s.Length > MaxChars ? s.Substring(0, MaxChars) + "…" : s;
        }

        private static void Safe(Action a)
        {
            try { a(); }
            catch { /* ҳар қадам мустақил — биттасининг хатоси бошқаларини тўхтатмасин */ }
        }

        private static void AppendLevels(Document doc, StringBuilder sb)
        {
            // Levels are listed from lowest to highest elevation, at most 25 of them, and a
            // trailing "…" marks that more exist.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();
            if (levels.Count == 0) return;
            sb.Append("Сатҳлар (" + levels.Count + "): ");
            sb.AppendLine(string.Join("; ", levels.Take(25)
                .Select(l => l.Name + " " + Mm(l.Elevation))) + (levels.Count > 25 ? "; …" : ""));
        }

        private static void AppendGrids(Document doc, StringBuilder sb)
        {
            var grids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>()
                .Select(g => g.Name).OrderBy(n => n.Length).ThenBy(n => n, StringComparer.CurrentCulture).ToList();
            sb.AppendLine(grids.Count == 0
                ? "Ўқлар (Grids): йўқ."
                : "Ўқлар (" + grids.Count + "): " + string.Join(", ", grids.Take(60)) + (grids.Count > 60 ? ", …" : ""));
        }

        private static void AppendCounts(Document doc, StringBuilder sb)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            int scanned = 0;
            var col = new FilteredElementCollector(doc).WhereElementIsNotElementType().WhereElementIsViewIndependent();
            foreach (Element e in col)
            {
                // Scanning stops after 200,000 elements, so the counts on very large models cover
                // only part of them.
                if (++scanned > 200000) break;
                Category c = e.Category;
                // Only model categories are counted, keyed by category name with ordinal
                // comparison.
                if (c == null || c.CategoryType != CategoryType.Model) continue;
                counts.TryGetValue(c.Name, out int n);
                counts[c.Name] = n + 1;
            }

            // Sheets and rooms are counted by separate collectors because neither belongs to a
            // model category counted above.
            int sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).GetElementCount();
            int rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().GetElementCount();

            sb.Append("Модел элементлари: ");
            // The 25 most numerous categories are listed, with the largest first.
            sb.Append(string.Join("; ", counts.OrderByDescending(x => x.Value).Take(25)
                .Select(x => x.Key + " " + x.Value)));
            sb.AppendLine("; Листлар " + sheets + "; Помещения " + rooms);
        }

        private static void AppendSelection(UIDocument uidoc, Document doc, StringBuilder sb)
        {
            ICollection<ElementId> ids = uidoc.Selection.GetElementIds();
            if (ids.Count == 0) { sb.AppendLine("Танланган элементлар: йўқ."); return; }

            sb.AppendLine("Танланган элементлар: " + ids.Count + " та"
                + (ids.Count > MaxSelected ? " (биринчи " + MaxSelected + " таси)" : "") + ":");

            // Grid names come from the whole selection, not only the first MaxSelected, and
            // duplicates are removed.
            var selGrids = ids.Select(id => doc.GetElement(id) as Grid).Where(g => g != null)
                .Select(g => g.Name).Distinct().ToList();
            if (selGrids.Count > 0)
                sb.AppendLine("Танланган ўқлар (" + selGrids.Count + "): "
                    + string.Join(", ", selGrids.Take(60)) + (selGrids.Count > 60 ? ", …" : ""));

            // Each line reads "- [id] category: family : type, level, rebar data | parameters",
            // and any part that cannot be resolved is left out.
            foreach (ElementId id in ids.Take(MaxSelected))
            {
                Element e = doc.GetElement(id);
                if (e == null) continue;
                // If the element has no category, its .NET type name stands in.
                sb.Append("- [" + id.Value + "] " + (e.Category != null ? e.Category.Name : e.GetType().Name));

                if (e is Grid || e is Level) sb.Append(" «" + e.Name + "»");
                // When the element has an ElementType, its family and type names are used;
                // otherwise the element's own name is used.
                if (doc.GetElement(e.GetTypeId()) is ElementType et)
                    sb.Append(": " + (string.IsNullOrEmpty(et.FamilyName) ? "" : et.FamilyName + " : ") + et.Name);
                else if (!string.IsNullOrEmpty(e.Name))
                    sb.Append(": " + e.Name);

                if (doc.GetElement(e.LevelId) is Level lvl) sb.Append(", сатҳ " + lvl.Name);

                if (e is Rebar r) AppendRebar(doc, r, sb);

                string p = Params(e);
                if (p.Length > 0) sb.Append(" | " + p);
                sb.AppendLine();
            }
        }

        private static void AppendRebar(Document doc, Rebar r, StringBuilder sb)
        {
            try
            {
                // The nominal diameter is in feet and is rounded to whole millimetres, so
                // 0.0524934 ft gives Ø16.
                if (doc.GetElement(r.GetTypeId()) is RebarBarType bt)
                    sb.Append(", Ø" + Math.Round(bt.BarNominalDiameter * MmPerFt));
                sb.Append(", сони " + r.Quantity);
                sb.Append(", узунлиги " + Mm(r.TotalLength));
                if (doc.GetElement(r.GetShapeId()) is RebarShape sh) sb.Append(", шакл " + sh.Name);
                var host = doc.GetElement(r.GetHostId());
                // The host is named by id and category so that the AI can refer back to it.
                if (host != null) sb.Append(", хост [" + host.Id.Value + "] " + (host.Category != null ? host.Category.Name : ""));
            }
            catch { }
        }

        /// <summary>
        /// Parameters without a value or definition, names starting with "IFC" (any case), blank
        /// values and values longer than 80 characters are skipped. String parameters use AsString
        /// and all others use AsValueString, which gives the unit-formatted display text.
        /// </summary>
        private static string Params(Element e)
        {
            var list = new List<string>();
            foreach (Parameter p in e.Parameters)
            {
                try
                {
                    if (p == null || !p.HasValue || p.Definition == null) continue;
                    string n = p.Definition.Name;
                    if (string.IsNullOrEmpty(n) || n.StartsWith("IFC", StringComparison.OrdinalIgnoreCase)) continue;
                    string v = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                    if (string.IsNullOrWhiteSpace(v) || v.Length > 80) continue;
                    list.Add(n + "=" + v.Trim());
                }
                catch { }
            }
            // Муҳим параметрлар биринчи.
            return string.Join("; ", list.OrderBy(x => Priority(x)).ThenBy(x => x, StringComparer.CurrentCulture).Take(MaxParams));
        }

        /// <summary>
        /// An entry's position in this array is its sort rank. Matching is a prefix test on the
        /// whole "name=value" text, so "Width" also ranks any parameter whose name merely starts
        /// with "Width".
        /// </summary>
        private static readonly string[] Important =
        {
            "Марка", "Mark", "ADSK_Марка", "Ширина", "Высота", "Длина", "Толщина", "Width",
            "Height", "Length", "Защитный слой", "Rebar Cover", "Объем", "Volume", "Материал",
            "Material", "Смещение", "Offset", "Комментарии", "Comments"
        };

        /// <summary>
        /// Returns the index of the first entry that the pair starts with, ignoring case. For
        /// example, "Height=3000 мм" gets 8, and unmatched pairs get 20, so they sort after every
        /// match.
        /// </summary>
        private static int Priority(string nameValue)
        {
            for (int i = 0; i < Important.Length; i++)
                if (nameValue.StartsWith(Important[i], StringComparison.OrdinalIgnoreCase)) return i;
            return Important.Length;
        }

        private static void AppendWarnings(Document doc, StringBuilder sb)
        {
            try
            {
                // Warnings are grouped by description text, and the five most frequent groups are
                // listed with their counts.
                var warnings = doc.GetWarnings();
                if (warnings.Count == 0) return;
                sb.AppendLine("Огоҳлантиришлар (Revit): " + warnings.Count + " та. Кўп учрайдиганлари:");
                foreach (var g in warnings.GroupBy(w => w.GetDescriptionText()).OrderByDescending(g => g.Count()).Take(5))
                    sb.AppendLine("- " + g.Key + " (" + g.Count() + ")");
            }
            catch { }
        }

        /// <summary>
        /// Uses invariant formatting and Math.Round's default to-even rounding at exact halves. For
        /// example, 1.5 ft is 457.2 mm and prints as "457 мм".
        /// </summary>
        private static string Mm(double ft) => Math.Round(ft * MmPerFt).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " мм";
    }
}
