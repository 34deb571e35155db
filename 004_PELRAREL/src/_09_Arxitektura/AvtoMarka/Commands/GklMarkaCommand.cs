/*
 * Places wall tags in the active Revit view on plasterboard-type walls and fills the ADSK_Марка
 * type mark for the wall types involved. After a license check and a view-type check, the walls
 * come from the current selection. If nothing suitable is selected, the command instead collects
 * walls in the view whose type name or layer materials contain one of the keywords. Walls already
 * referenced by any tag in the view are counted and skipped. Inside one transaction, FillMarks
 * numbers the wall types, the model is regenerated, and tags are created at the points Placement
 * computes. A dialog then reports the counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel._09_Arxitektura.Services;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;

namespace PelraRel._09_Arxitektura.AvtoMarka.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class GklMarkaCommand : IExternalCommand
{
    private const string Title = "PelraRel - ГКЛ деворлар маркаси";
    private const string Prefix = "П-";

    /// <summary>
    /// All keys are lowercase because HasKey lowercases the text before a substring search, which
    /// makes matching case-insensitive.
    /// </summary>
    private static readonly string[] GklKeys =
    {
        "гкл", "гвл", "гипсокартон", "гипсоволок", "гипсоплит",
        "кнауф", "knauf", "gypsum", "drywall", "plasterboard", "gkl",
    };

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // A denied license returns Cancelled before any document access, and no dialog is shown
        // here.
        if (!PelraRel.Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
        try
        {
            UIDocument? uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc == null) { return Result.Cancelled; }
            Document doc = uiDoc.Document;
            View? view = doc.ActiveView;
            // A missing active view and view types outside CanTagInView are both rejected with the
            // same dialog.
            if (view == null || !CanTagInView(view))
            {
                LTaskDialog.Show(Title, "Бу кўринишда тег қўйиб бўлмайди. План, кесим ёки фасад кўринишини очинг.");
                return Result.Cancelled;
            }

            // Selected non-wall elements become null through the cast and are dropped. Selected
            // walls only need to pass IsCandidate, so non-plasterboard walls can be marked this
            // way, as the empty-result message tells the user.
            var selected = uiDoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id) as Wall)
                .Where(w => w != null && IsCandidate(w)).ToList()!;

            bool fromSelection = selected.Count > 0;
            // The view-wide keyword scan runs only when the selection yields no candidate wall.
            List<Wall> walls = fromSelection
                ? selected!
                : new FilteredElementCollector(doc, view.Id).OfClass(typeof(Wall)).Cast<Wall>()
                    .Where(w => IsCandidate(w) && IsGkl(doc, w.WallType)).ToList();

            if (walls.Count == 0)
            {
                LTaskDialog.Show(Title,
                    "Бу кўринишда ГКЛ девор топилмади.\n\n" +
                    "ГКЛ девор — тури ёки қатлам материали номида «ГКЛ», «ГВЛ», «гипсокартон» ёки «Knauf» бор девор. " +
                    "Бошқа деворларни маркалаш учун уларни олдиндан танлаб, буйруқни қайта ишга туширинг.");
                return Result.Cancelled;
            }

            var already = new HashSet<ElementId>();
            // Every tag in the view is scanned regardless of its category. A tag that throws while
            // its ids are read is ignored, so one bad tag does not stop the scan.
            foreach (IndependentTag tag in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
                try { foreach (ElementId id in tag.GetTaggedLocalElementIds()) already.Add(id); } catch { }

            // numbered and noParam are assigned through FillMarks inside the transaction.
            int placed = 0, skipped = 0, failed = 0, numbered;
            bool noParam;
            using (Transaction t = new(doc, "PelraRel — ГКЛ деворлар маркаси"))
            {
                t.Start();
                // Marks are written for all target walls, including walls that are later skipped
                // as already tagged, before any tag is created in the same transaction.
                numbered = FillMarks(doc, walls, out noParam);
                doc.Regenerate();
                foreach (Wall wall in walls)
                {
                    if (already.Contains(wall.Id)) { skipped++; continue; }
                    // Placement returns false only for a wall without a location curve.
                    if (!Placement(view, wall, out XYZ? pt, out TagOrientation orient)) { failed++; continue; }
                    // TM_ADDBY_CATEGORY uses the wall tag type available for the category. Any
                    // exception, such as when no wall tag family is loaded, is counted as a
                    // failure rather than aborting the loop.
                    try { IndependentTag.Create(doc, view.Id, new Reference(wall), false, TagMode.TM_ADDBY_CATEGORY, orient, pt); placed++; }
                    catch { failed++; }
                }
                t.Commit();
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Тайёр.");
            sb.AppendLine((fromSelection ? "Танланган деворлар: " : "Топилган ГКЛ деворлар: ") + walls.Count.ToString());
            sb.AppendLine("Қўйилган марка: " + placed.ToString());
            if (skipped > 0) sb.AppendLine("Аллақачон тегланган (ўтказилди): " + skipped.ToString());
            if (numbered > 0) sb.AppendLine("ADSK_Марка тўлдирилди: " + numbered.ToString() + " та тур");
            if (noParam) sb.AppendLine("Деворларда ADSK_Марка параметри йўқ — аввал ADSK параметрларини лойиҳага қўшинг.");
            if (failed > 0)
            {
                sb.AppendLine("Қўйиб бўлмади: " + failed.ToString());
                sb.AppendLine("(Девор тег family'си юкланмаган бўлиши мумкин — аввал уни юкланг.)");
            }
            LTaskDialog.Show(Title, sb.ToString().TrimEnd());
            // Succeeded is returned even if no tag was placed, so the counts above are the only
            // report of failures.
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // An exception before Commit leaves the started transaction to be rolled back when the
            // using block disposes it.
            CrashReporter.Report("GklMarkaCommand", ex, "command", false);
            message = ex.Message;
            LTaskDialog.Show("PelraRel - Хато", ex.Message);
            return Result.Failed;
        }
    }

    // --- gipsokarton recognition ---
    private static bool IsCandidate(Wall w)
        => w != null && w.WallType != null && w.WallType.Kind == WallKind.Basic
           && (w.Location as LocationCurve) != null
           && !FinishTagService.IsFinishElement(w);

    private static bool IsGkl(Document doc, WallType type)
    {
        // Three checks run in order, and the first hit returns true: the type name, the type-name
        // parameter, then each layer's material name.
        if (type == null) return false;
        if (HasKey(type.Name) || HasKey(Str(type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME)))) return true;
        CompoundStructure cs = type.GetCompoundStructure();
        // A type without a compound structure can match only by name.
        if (cs == null) return false;
        foreach (CompoundStructureLayer layer in cs.GetLayers())
        {
            // Layers without a material are skipped rather than treated as non-matching for the
            // whole type.
            if (layer.MaterialId == null || layer.MaterialId == ElementId.InvalidElementId) continue;
            if (doc.GetElement(layer.MaterialId) is Material m && HasKey(m.Name)) return true;
        }
        return false;
    }

    private static bool HasKey(string? text)
    {
        // Null, empty or whitespace text never matches.
        if (string.IsNullOrWhiteSpace(text)) return false;
        // For example, "Перегородка ГКЛ 100" lowercases to text containing "гкл", so it returns
        // true.
        string t = text!.ToLowerInvariant();
        foreach (string k in GklKeys) if (t.Contains(k)) return true;
        return false;
    }

    // --- tagging view / side ---
    private static bool CanTagInView(View v)
    {
        switch (v.ViewType)
        {
            // Tags are allowed in plan, area plan, section, elevation and detail views. Any other
            // view type returns false.
            case ViewType.FloorPlan: case ViewType.CeilingPlan: case ViewType.Elevation:
            case ViewType.EngineeringPlan: case ViewType.AreaPlan:
            case ViewType.Section: case ViewType.Detail:
                return true;
            default:
                return false;
        }
    }

    private static bool IsPlan(View v)
        => v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan
        || v.ViewType == ViewType.EngineeringPlan || v.ViewType == ViewType.AreaPlan;

    /// <summary>Plan: beside the wall face, below it or to its right depending on the wall direction. Section/elevation: centre.</summary>
    private static bool Placement(View view, Wall wall, out XYZ? pt, out TagOrientation orient)
    {
        orient = TagOrientation.Horizontal;
        pt = null;
        LocationCurve? lc = wall.Location as LocationCurve;
        if (lc == null || lc.Curve == null) return false;
        // Offsets are measured along the view's own screen axes, so the tag lands below or to the
        // right as seen on the sheet.
        XYZ right = view.RightDirection, up = view.UpDirection;

        if (IsPlan(view))
        {
            Curve curve = lc.Curve;
            XYZ mid = curve.Evaluate(0.5, true);
            Transform d = curve.ComputeDerivatives(0.5, true);
            // The tangent at the curve midpoint gives the wall direction. A near-zero derivative
            // falls back to the view's right axis.
            XYZ dir = d.BasisX.GetLength() > 1e-9 ? d.BasisX.Normalize() : right;
            // This converts 4 mm on paper into model feet at the view scale. At 1:100 it is
            // 4*100/304.8 ≈ 1.31 ft, or 400 mm in the model.
            double deltaFt = 4 * Math.Max(view.Scale, 1) / 304.8;
            double half = wall.Width / 2.0;
            // A wall running closer to horizontal on screen gets a horizontal tag below it.
            // Otherwise the tag is vertical and placed to its right. For a 200 mm wall at 1:100,
            // the tag sits 100 + 400 = 500 mm from the centreline.
            if (Math.Abs(dir.DotProduct(right)) >= Math.Abs(dir.DotProduct(up))) pt = mid - up * (half + deltaFt);
            else { orient = TagOrientation.Vertical; pt = mid + right * (half + deltaFt); }
            return true;
        }

        // Section / elevation: the centre of the wall's bounding box, or the middle of its location line.
        BoundingBoxXYZ bb = wall.get_BoundingBox(null);
        // get_BoundingBox(null) returns the model-space box. When no box exists, the midpoint of
        // the location curve is used instead.
        pt = bb != null ? (bb.Min + bb.Max) * 0.5 : lc.Curve.Evaluate(0.5, true);
        return true;
    }

    /// <summary>
    /// Fills <c>ADSK_Марка</c> for wall types that lack one: reused from a wall of the same type, otherwise a
    /// new <c>П-n</c>. Returns how many wall types got a mark. <paramref name="noParam"/> is set if a type and its
    /// walls have no such parameter. Continues numbering after the highest existing <c>П-n</c> marks.
    /// </summary>
    private static int FillMarks(Document doc, List<Wall> walls, out bool noParam)
    {
        noParam = false;

        // Pass 1: determine the highest existing П-n mark in the project.
        var allWalls = new FilteredElementCollector(doc)
            .OfClass(typeof(Wall)).Cast<Wall>()
            .Where(w => w.WallType != null).ToList();

        // A non-blank type value takes precedence over the instance value.
        static string? Mark(Wall w)
        {
            string? type = Str(w.WallType.LookupParameter("ADSK_Марка"));
            if (!string.IsNullOrWhiteSpace(type)) return type;
            return Str(w.LookupParameter("ADSK_Марка"));
        }

        int maxN = 0;
        foreach (Wall w in allWalls)
        {
            // Every wall in the project is scanned, not just the target walls. For example, "п-7"
            // parses to 7 because the prefix test ignores case, while "П-7а" fails to parse and is
            // ignored.
            string m = (Mark(w) ?? string.Empty).Trim();
            if (m.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(m.Substring(Prefix.Length), out int n) && n > maxN) maxN = n;
        }

        // Pass 2: group all project walls by wall type.
        var byType = allWalls.GroupBy(w => w.WallType.Id).ToDictionary(g => g.Key, g => g.ToList());
        // Each distinct wall type among the target walls is handled once, but every project wall
        // of that type is included through byType.
        var types = walls.Select(w => w.WallType).GroupBy(t => t.Id).Select(g => g.First()).ToList();

        // Pass 3: assign the same mark to every wall of the same type.
        int filled = 0;
        // Sorting by width and then by name makes new numbers increase with wall thickness. With
        // maxN 3, types 100 mm and 125 mm wide receive П-4 and П-5.
        foreach (WallType type in types.OrderBy(t => t.Width).ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            List<Wall> group = byType.TryGetValue(type.Id, out List<Wall>? gw) ? gw : new List<Wall>();
            Parameter? tp = type.LookupParameter("ADSK_Марка");
            // A type whose ADSK_Марка already holds text is left untouched.
            if (tp == null || string.IsNullOrWhiteSpace(Str(tp)))
            {
                if (tp == null)
                {
                    // No type parameter: fall back to the instances. If they lack it too, report it.
                    if (group.All(w => w.LookupParameter("ADSK_Марка") == null)) { noParam = true; continue; }
                }

                // The first non-blank instance mark in the group is reused, so all walls of a type
                // converge on one value.
                string? existing = group.Select(w => Str(w.LookupParameter("ADSK_Марка"))).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                bool isNew = string.IsNullOrWhiteSpace(existing);
                string mark = isNew ? Prefix + (maxN + 1) : existing!.Trim();

                bool wrote = false;
                // A new mark goes into the type parameter. A reused mark, or a type without the
                // parameter, is written only into blank instance parameters, leaving existing
                // instance values unchanged.
                if (tp != null && isNew) wrote = Set(tp, mark);
                else
                    foreach (Wall w in group)
                    {
                        Parameter? p = w.LookupParameter("ADSK_Марка");
                        if (p != null && string.IsNullOrWhiteSpace(Str(p)) && Set(p, mark)) wrote = true;
                    }
                if (wrote)
                {
                    filled++;
                    // maxN advances only after a new mark was actually written, so a failed write
                    // leaves no gap in the numbering.
                    if (isNew) maxN++;
                }
            }
        }
        return filled;
    }

    /// <summary>
    /// Returns null for a missing parameter, an unset value or a non-string storage type.
    /// </summary>
    private static string? Str(Parameter? p)
        => p != null && p.HasValue && p.StorageType == StorageType.String ? p.AsString() : null;

    private static bool Set(Parameter p, string v)
    {
        // Read-only and non-string parameters are refused, and an exception from Set reports false
        // instead of propagating.
        if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return false;
        try { return p.Set(v); } catch { return false; }
    }
}
