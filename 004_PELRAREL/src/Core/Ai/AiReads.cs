/*
 * Answers read-only queries from an AI agent against the open Revit document and returns each
 * answer as plain text. Run takes a batch of AiRead requests and dispatches each one through
 * RunOne by its Name to a query method. It turns any exception into an error string and cuts
 * output that is longer than MaxChars. Knows lets a caller check a name before sending it. The
 * query methods share small helpers: Arg, Bool, Int, List and Ids parse the string arguments,
 * TryCategory maps category keys, and Mm, M2 and M3 turn Revit's internal feet into metric text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PelraRel._04_Boshlangich_elementlar.DwgModel;
using PelraRel._07_ModelTekshiruvi.NormCheck;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace PelraRel.Core.Ai;

/// <summary>
/// AI агентнинг кузатув воситалари — маҳаллий MCP сервер чақирадиган
/// «get_elements», «get_warnings», «export_image» каби функциялар шу ерда
/// бажарилади.
/// </summary>
public static class AiReads
{
    /// <summary>
    /// Conversion factors from Revit internal units: 1 ft = 304.8 mm, 1 ft³ ≈ 0.0283 m³, and 1 ft²
    /// ≈ 0.0929 m².
    /// </summary>
    private const double MmPerFt = 304.8;
    private const double M3PerFt3 = 0.0283168466;
    private const double M2PerFt2 = 0.09290304;
    /// <summary>
    /// Used only by the theoretical mass formula in GetRebarSummary.
    /// </summary>
    private const double SteelDensity = 7850; // кг/м³
    /// <summary>
    /// Limit on each result's Content. Run cuts longer text to this many characters and appends a
    /// truncation marker.
    /// </summary>
    private const int MaxChars = 11000;

    /// <summary>
    /// Holds the same eleven names that RunOne dispatches, so true means RunOne will not return its
    /// unknown-tool message. Matching is exact and case-sensitive, and both switches must change
    /// together when a tool is added.
    /// </summary>
    public static bool Knows(string name)
    {
        switch (name)
        {
            case "get_elements": case "get_warnings": case "export_image":
            case "get_element_info": case "get_quantities": case "get_rebar_summary":
            case "check_annotations": case "get_views": case "get_types":
            case "check_norms": case "dwg_info":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Produces one AiToolResult per request, in request order, and copies Id and Name back so the
    /// caller can pair each answer with its call. A null list gives an empty result.
    /// </summary>
    public static List<AiToolResult> Run(UIApplication app, List<AiRead> reads)
    {
        var results = new List<AiToolResult>();
        var uidoc = app.ActiveUIDocument;
        // With no open document, every request gets the same not-open message instead of running.
        var doc = uidoc?.Document;
        foreach (var r in reads ?? new List<AiRead>())
        {
            string text;
            try
            {
                text = doc == null
                    ? "Лойиҳа очилмаган."
                    : RunOne(uidoc!, doc, r);
            }
            catch (Exception ex)
            {
                // A failure in one query does not stop the batch; the exception message becomes
                // that request's content.
                text = "Хато: " + ex.Message;
            }
            // Example: a 15000-character answer keeps its first 11000 characters plus the marker,
            // so the final text is slightly longer than MaxChars.
            if (text != null && text.Length > MaxChars)
                text = text.Substring(0, MaxChars) + "\n… (қисқартирилди)";
            results.Add(new AiToolResult { Id = r.Id, Name = r.Name, Content = text });
        }
        return results;
    }

    /// <summary>
    /// check_annotations finds its view with the same view_id, name and active-view rules that
    /// export_image uses. dwg_info passes its filter and dwg arguments through unchanged.
    /// </summary>
    private static string RunOne(UIDocument uidoc, Document doc, AiRead r)
    {
        switch (r.Name)
        {
            case "get_elements": return GetElements(uidoc, doc, r);
            case "get_element_info": return GetElementInfo(doc, r);
            case "get_quantities": return GetQuantities(doc, r);
            case "get_rebar_summary": return GetRebarSummary(uidoc, doc, r);
            case "get_warnings": return GetWarnings(doc, r);
            case "get_views": return GetViews(doc, r);
            case "get_types": return GetTypes(doc, r);
            case "export_image": return ExportImage(uidoc, doc, r);
            case "check_annotations": return Core.Annotation.AnnotationLayout.Check(doc, ResolveView(uidoc, doc, r));
            case "check_norms": return CheckNorms(doc, r);
            case "dwg_info": return DwgModelCommand.DwgInfoForAgent(uidoc, Arg(r, "filter"), Arg(r, "dwg"));
            default: return "Бу плагин версияси «" + r.Name + "» воситасини билмайди.";
        }
    }

    // Қўшимча категория калитлари
    private static readonly Dictionary<string, BuiltInCategory> Extra =
        new(StringComparer.OrdinalIgnoreCase)
        {
            { "roofs",           BuiltInCategory.OST_Roofs },
            { "ceilings",        BuiltInCategory.OST_Ceilings },
            { "generic_models",  BuiltInCategory.OST_GenericModel },
            { "openings",        BuiltInCategory.OST_ShaftOpening },
        };

    /// <summary>
    /// Category keys that get_quantities sums when its category is all_structural. Each key must
    /// resolve through TryCategory, otherwise the call returns an unknown-category message.
    /// </summary>
    private static readonly string[] StructuralKeys =
    {
        "structural_columns", "structural_framing", "floors", "walls", "structural_foundations"
    };

    /// <summary>
    /// Looks in AiActions.Categories first, then in the local Extra map, which ignores case. A null
    /// key is treated as empty, so it fails instead of throwing.
    /// </summary>
    private static bool TryCategory(string key, out BuiltInCategory bic) =>
        AiActions.Categories.TryGetValue(key ?? "", out bic)
            ? true
            : Extra.TryGetValue(key ?? "", out bic);

    /// <summary>
    /// Returns only placed instances of the category, never type elements.
    /// </summary>
    private static IEnumerable<Element> Instances(Document doc, BuiltInCategory bic) =>
        new FilteredElementCollector(doc).OfCategory(bic)
            .WhereElementIsNotElementType().ToElements();

    /// <summary>
    /// A blank name returns null. Otherwise AiActions.FindLevel decides the match over every level
    /// in the document, and a null result makes callers list the level names that exist.
    /// </summary>
    private static Level ResolveLevel(Document doc, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        return AiActions.FindLevel(new FilteredElementCollector(doc)
            .OfClass(typeof(Level)).Cast<Level>().ToList(), name);
    }

    /// <summary>
    /// Filters run in this order: category (required), current selection, level, and a
    /// case-insensitive substring of the family-and-type title. The query stays lazy until ToList,
    /// so the total count reflects every filter.
    /// </summary>
    private static string GetElements(UIDocument uidoc, Document doc, AiRead r)
    {
        if (!TryCategory(Arg(r, "category"), out var bic))
            return "Номаълум категория «" + Arg(r, "category") + "».";
        IEnumerable<Element> q = Instances(doc, bic);
        if (Bool(r, "selected_only"))
        {
            // Selection ids are stored as long values so each element check is a hash lookup.
            var sel = new HashSet<long>(uidoc.Selection.GetElementIds().Select(i => i.Value));
            q = q.Where(e => sel.Contains(e.Id.Value));
        }
        var levelName = Arg(r, "level");
        if (!string.IsNullOrWhiteSpace(levelName))
        {
            var lvl = ResolveLevel(doc, levelName);
            // An unknown level ends the call with the list of existing levels, so the agent can
            // retry with a valid name.
            if (lvl == null) return "«" + levelName + "» сатҳи топилмади. Мавжуд сатҳлар: " + LevelNames(doc);
            q = q.Where(e => AiActions.LevelOf(e) == lvl.Id);
        }
        var typeFilter = Arg(r, "type_contains");
        if (!string.IsNullOrWhiteSpace(typeFilter))
            q = q.Where(e => TypeTitle(doc, e).IndexOf(typeFilter,
                    StringComparison.OrdinalIgnoreCase) >= 0);

        var all = q.ToList();
        // limit defaults to 50 and is clamped to 1..200. A request for 500 prints 200 lines, but
        // the total still counts every match.
        int limit = Clamp(Int(r, "limit", 50), 1, 200);
        var sb = new StringBuilder();
        sb.AppendLine("Жами: " + all.Count + " та" + (all.Count > limit ? " (биринчи " + limit + " таси кўрсатилди)" : "") + ".");
        if (all.Count > 0)
        {
            // турлар бўйича гуруҳлаш
            var groups = all.GroupBy(e => TypeTitle(doc, e)).OrderByDescending(g => g.Count()).Take(15);
            // The type breakdown covers every match, not only the printed lines, but it keeps just
            // the 15 most frequent types.
            sb.AppendLine("Турлар: " + string.Join("; ", groups.Select(g => g.Key + " ×" + g.Count())));
        }
        foreach (var e in all.Take(limit))
            sb.AppendLine("- " + Summary(doc, e));
        return sb.ToString();
    }

    /// <summary>
    /// Builds one line: the id, the type title, the level and mark when present, then measurements
    /// chosen by element kind, and finally the computed volume when it is positive. Lengths go
    /// through Mm, so a wall 3.5 ft long prints as L=1067.
    /// </summary>
    private static string Summary(Document doc, Element e)
    {
        var sb = new StringBuilder();
        sb.Append("[" + e.Id.Value + "] " + TypeTitle(doc, e));
        var levelId = AiActions.LevelOf(e);
        // LevelOf may return InvalidElementId, or an id that does not resolve to a Level; in both
        // cases the level is left out.
        if (levelId != ElementId.InvalidElementId
            && doc.GetElement(levelId) is Level lvl)
            sb.Append(", сатҳ " + lvl.Name);
        var mark = ParamText(e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK));
        if (!string.IsNullOrEmpty(mark)) sb.Append(", марка " + mark);
        if (e is Wall wall)
        {
            sb.Append(", L=" + Mm(ParamDouble(e, BuiltInParameter.CURVE_ELEM_LENGTH)) + ", t=" + Mm(wall.Width));
            // Height is printed only when positive. ParamDouble gives 0 when the parameter is
            // missing or is not a double.
            var height = ParamDouble(e, BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            if (height > 0) sb.Append(", H=" + Mm(height));
        }
        else if (e is Floor)
            sb.Append(", A=" + M2(ParamDouble(e, BuiltInParameter.HOST_AREA_COMPUTED))
                      + " м², t=" + Mm(ParamDouble(e, BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)));
        else if (e is Rebar rebar)
        {
            // Diameter is printed in whole millimetres; a bar type with a nominal diameter of
            // 0.0394 ft shows as Ø12.
            if (doc.GetElement(rebar.GetTypeId()) is RebarBarType barType)
                sb.Append(", Ø" + Math.Round(barType.BarNominalDiameter * MmPerFt));
            // TotalLength covers every bar in the set, so L is the combined length, not the length
            // of one bar.
            sb.Append(", сони " + rebar.Quantity + ", L=" + Mm(rebar.TotalLength));
            if (doc.GetElement(rebar.GetHostId()) is Element host)
                sb.Append(", хост [" + host.Id.Value + "]");
        }
        else
        {
            // Other elements get their curve length when they are line-based, plus their
            // bounding-box extents. get_BoundingBox(null) gives axis-aligned model extents, so a
            // rotated element reports a box larger than its true size.
            if (e.Location is LocationCurve lc && lc.Curve != null)
                sb.Append(", L=" + Mm(lc.Curve.Length));
            var bb = e.get_BoundingBox(null);
            if (bb != null)
            {
                var d = bb.Max - bb.Min;
                sb.Append(", габарит " + Mm(d.X) + "×" + Mm(d.Y) + "×" + Mm(d.Z));
            }
        }
        // Volume is appended for any kind with a positive HOST_VOLUME_COMPUTED, walls and floors
        // included.
        var volume = ParamDouble(e, BuiltInParameter.HOST_VOLUME_COMPUTED);
        if (volume > 0) sb.Append(", V=" + M3(volume) + " м³");
        return sb.ToString();
    }

    /// <summary>
    /// Parses ids separated by commas or semicolons, drops non-numeric or non-positive entries, and
    /// handles at most the first 20. Each element gets its category and Summary line, then its
    /// instance and type parameters through AppendParams.
    /// </summary>
    private static string GetElementInfo(Document doc, AiRead r)
    {
        var ids = Ids(r, "ids").Take(20).ToList();
        if (ids.Count == 0) return "ids берилмаган.";
        var filters = List(r, "params"); // ихтиёрий — фақат шу номни ўз ичига олганларни қолдириш
        var sb = new StringBuilder();
        foreach (var id in ids)
        {
            var e = doc.GetElement(new ElementId(id));
            // A missing id is reported on its own line and the remaining ids are still processed.
            if (e == null) { sb.AppendLine("[" + id + "] топилмади."); continue; }
            sb.AppendLine("[" + id + "] " + (e.Category != null ? e.Category.Name : e.GetType().Name) + ": " + Summary(doc, e));
            if (e is Rebar rb)
            {
                // Layout and spacing are read on a best-effort basis. Any exception from these
                // properties is swallowed, so the parameter listing still follows.
                try
                {
                    sb.AppendLine("  Жойлашув: " + rb.LayoutRule + (rb.LayoutRule != RebarLayoutRule.Single
                        ? ", қадам " + Mm(rb.MaxSpacing) : ""));
                }
                catch { }
            }
            AppendParams(sb, "  Экземпляр: ", e, filters);
            // Type parameters come from the element's type, when it has one, filtered the same way
            // as the instance parameters.
            var et = doc.GetElement(e.GetTypeId());
            if (et != null) AppendParams(sb, "  Тур: ", et, filters);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Collects name = value rows for parameters that have a value and non-blank text. When filters
    /// are given, it keeps only names that contain any filter substring, ignoring case. Nothing is
    /// written when no row remains.
    /// </summary>
    private static void AppendParams(StringBuilder sb, string title, Element e,
        List<string> filters)
    {
        var rows = new List<string>();
        foreach (Parameter p in e.Parameters)
        {
            if (p == null || p.Definition == null || !p.HasValue) continue;
            var name = p.Definition.Name;
            if (filters.Count > 0 && !filters.Any(f =>
                    name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
            var text = ParamText(p);
            if (string.IsNullOrWhiteSpace(text)) continue;
            rows.Add(name + " = " + text);
        }
        if (rows.Count == 0) return;
        // Rows are sorted by current culture before the cap, so the cap drops names that sort
        // late, not arbitrary ones. The cap is 40 rows when filtered and 60 otherwise.
        rows = rows.OrderBy(x => x, StringComparer.CurrentCulture).Take(filters.Count > 0 ? 40 : 60).ToList();
        sb.AppendLine(title + string.Join("; ", rows));
    }

    /// <summary>
    /// Sums count, volume, area and curve length per bucket and in total. The all_structural
    /// category expands to StructuralKeys and skips walls and floors that are neither flagged
    /// structural nor made of concrete. group_by defaults to type and also accepts level, category
    /// and material; any other value falls to the type bucket.
    /// </summary>
    private static string GetQuantities(Document doc, AiRead r)
    {
        var category = Arg(r, "category");
        bool allStructural = string.Equals(category, "all_structural",
            StringComparison.OrdinalIgnoreCase);
        // A null category becomes a one-item list holding null, which TryCategory rejects with the
        // unknown-category message.
        var keys = allStructural ? StructuralKeys.ToList() : new List<string> { category };
        int nonStructural = 0;
        var groupBy = string.IsNullOrWhiteSpace(Arg(r, "group_by"))
            ? "type" : Arg(r, "group_by").ToLowerInvariant();
        Level level = null;
        if (!string.IsNullOrWhiteSpace(Arg(r, "level")))
        {
            level = ResolveLevel(doc, Arg(r, "level"));
            if (level == null)
                return "«" + Arg(r, "level") + "» сатҳи топилмади. Мавжуд сатҳлар: " + LevelNames(doc);
        }
        // калит — {сони, ҳажм, юза, узунлик}
        var rows = new Dictionary<string, double[]>(StringComparer.Ordinal);
        // total has the same layout as a row: count, volume in ft³, area in ft², and length in ft.
        // It stays in internal units until Row formats it.
        var total = new double[4];
        foreach (var key in keys)
        {
            // An unknown key stops the whole query and drops the sums gathered for earlier keys.
            if (!TryCategory(key, out var bic))
                return "Номаълум категория «" + key + "».";
            foreach (var e in Instances(doc, bic))
            {
                if (level != null && AiActions.LevelOf(e) != level.Id) continue;
                // Only walls and floors are screened. Columns, framing and foundations under
                // all_structural are always counted.
                if (allStructural && (e is Wall || e is Floor)
                    && !IsStructuralOrConcrete(doc, e))
                {
                    // Skipped elements are counted so the report can say how many were left out.
                    nonStructural++;
                    continue;
                }
                var volume = ParamDouble(e, BuiltInParameter.HOST_VOLUME_COMPUTED);
                var area = ParamDouble(e, BuiltInParameter.HOST_AREA_COMPUTED);
                double length = 0;
                if (e.Location is LocationCurve lc && lc.Curve != null)
                    length = lc.Curve.Length;
                string bucket;
                // In material mode, an element that has materials adds each material's own volume
                // to that material's row, with no count, area or length. The total still gets the
                // element's full values. Elements without materials fall through to the
                // no-material bucket.
                if (groupBy == "material")
                {
                    ICollection<ElementId> mids = null;
                    // An error while reading materials is treated the same as having no materials.
                    try { mids = e.GetMaterialIds(false); } catch { }
                    if (mids != null && mids.Count > 0)
                    {
                        foreach (var mid in mids)
                        {
                            double mv = 0;
                            // A material whose volume cannot be read adds 0.
                            try { mv = e.GetMaterialVolume(mid); } catch { }
                            var mat = doc.GetElement(mid) as Material;
                            // Materials that do not resolve all share a single '?' row.
                            Add(rows, mat?.Name ?? "?", 0, mv, 0, 0);
                        }
                        Add(total, 1, volume, area, length);
                        continue;
                    }
                }
                switch (groupBy)
                {
                    case "level":
                        // When the level id does not resolve to a Level, the element goes into the
                        // no-level bucket.
                        bucket = doc.GetElement(AiActions.LevelOf(e)) is Level ln ? ln.Name : "(сатҳсиз)";
                        break;
                    case "category":
                        // The category name falls back to the request key when the element has no
                        // category.
                        bucket = e.Category != null ? e.Category.Name : key;
                        break;
                    case "material":
                        bucket = "(материалсиз)";
                        break;
                    default:
                        // The type bucket is prefixed with the category name, so types with the
                        // same name in different categories stay separate.
                        bucket = (e.Category != null ? e.Category.Name + ": " : "") + TypeTitle(doc, e);
                        break;
                }
                Add(rows, bucket, 1, volume, area, length);
                Add(total, 1, volume, area, length);
            }
        }
        var sb = new StringBuilder();
        // The header names the grouping, the level filter and the units, and says whether V is per
        // material or for the whole element.
        sb.AppendLine("Гуруҳ: " + groupBy + (level != null ? ", сатҳ " + level.Name : "")
            + ". Бирликлар: V м³, A м², L м."
            + (groupBy == "material" ? " Материал қаторларида — фақат шу материал ҳажми."
                : " V — элементнинг бутун ҳажми (барча қатламлари), бетон алоҳида керак бўлса group_by=material."));
        if (nonStructural > 0)
            sb.AppendLine("Ҳисобга олинмади: " + nonStructural + " та ноконструктив девор/плита (ғишт, пардевор, пол пироги).");
        // Rows are ordered by volume, largest first, then by name, and at most 60 are printed. The
        // total below still covers every row.
        foreach (var kv in rows.OrderByDescending(x => x.Value[1]).ThenBy(x => x.Key).Take(60))
            sb.AppendLine("- " + kv.Key + ": " + Row(kv.Value));
        if (rows.Count > 60) sb.AppendLine("… яна " + (rows.Count - 60) + " гуруҳ");
        sb.AppendLine("ЖАМИ: " + Row(total));
        return sb.ToString();
    }

    /// <summary>
    /// An element qualifies if its structural flag parameter (the wall or floor variant, chosen by
    /// element kind) is the integer 1. Otherwise it qualifies if any material's lower-cased name or
    /// class contains a concrete keyword in Cyrillic, Latin or English spelling. A read error at
    /// either step counts as no match, so the method returns false instead of throwing.
    /// </summary>
    private static bool IsStructuralOrConcrete(Document doc, Element e)
    {
        var spName = e is Wall
            ? BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT
            : BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL;
        try
        {
            var p = e.get_Parameter(spName);
            if (p != null && p.HasValue && p.StorageType == StorageType.Integer && p.AsInteger() == 1)
                return true;
        }
        catch { }
        try
        {
            foreach (var mid in e.GetMaterialIds(false))
                if (doc.GetElement(mid) is Material mat)
                {
                    // Name and class are joined, so a match in either one counts.
                    var hay = ((mat.Name ?? "") + " " + mat.MaterialClass).ToLowerInvariant();
                    if (hay.Contains("бетон") || hay.Contains("beton") || hay.Contains("concrete"))
                        return true;
                }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Formats a count, ft³, ft², ft array as metric text and leaves out zero parts. For example,
    /// {2, 35.3147, 0, 32.8084} gives '2 та, V=1, L=10'.
    /// </summary>
    private static string Row(double[] v)
    {
        var parts = new List<string>();
        if (v[0] > 0) parts.Add(v[0].ToString("0", CultureInfo.InvariantCulture) + " та");
        // The 1e-9 threshold keeps tiny leftovers from floating-point sums from being printed.
        if (v[1] > 1e-9) parts.Add("V=" + M3(v[1]));
        if (v[2] > 1e-9) parts.Add("A=" + M2(v[2]));
        if (v[3] > 1e-9) parts.Add("L=" + (v[3] * MmPerFt / 1000).ToString("0.##",
            CultureInfo.InvariantCulture));
        return parts.Count == 0 ? "0" : string.Join(", ", parts);
    }

    /// <summary>
    /// Creates the four-slot row the first time a key is used, then adds into it.
    /// </summary>
    private static void Add(Dictionary<string, double[]> rows, string key,
        double n, double v, double a, double l)
    {
        if (!rows.TryGetValue(key, out var row)) rows[key] = row = new double[4];
        Add(row, n, v, a, l);
    }

    /// <summary>
    /// Adds in place to an existing four-slot array. It is used for both bucket rows and the grand
    /// total.
    /// </summary>
    private static void Add(double[] row, double n, double v, double a, double l)
    {
        row[0] += n; row[1] += v; row[2] += a; row[3] += l;
    }

    /// <summary>
    /// Sums Rebar elements by diameter, host or mark, giving bar count, length in metres and
    /// theoretical mass in kg per bucket. It also gives a per-diameter mass list and grand totals.
    /// The filters on host category, host level, host ids and selection are all optional and
    /// combine with AND.
    /// </summary>
    private static string GetRebarSummary(UIDocument uidoc, Document doc, AiRead r)
    {
        var hosts = new HashSet<long>(Ids(r, "host_ids"));
        // selected_only keeps a rebar when either the rebar itself or its host is selected.
        HashSet<long> selected = Bool(r, "selected_only")
            ? new(uidoc.Selection.GetElementIds().Select(i => i.Value)) : null;
        // INVALID means no host-category filter. A category that is given but not recognised stops
        // the call with a message.
        BuiltInCategory hostCat = BuiltInCategory.INVALID;
        if (!string.IsNullOrWhiteSpace(Arg(r, "host_category"))
            && !TryCategory(Arg(r, "host_category"), out hostCat))
            return "Номаълум категория «" + Arg(r, "host_category") + "».";
        Level level = null;
        if (!string.IsNullOrWhiteSpace(Arg(r, "level")))
        {
            level = ResolveLevel(doc, Arg(r, "level"));
            if (level == null)
                return "«" + Arg(r, "level") + "» сатҳи топилмади. Мавжуд сатҳлар: " + LevelNames(doc);
        }
        var groupBy = string.IsNullOrWhiteSpace(Arg(r, "group_by"))
            ? "diameter" : Arg(r, "group_by").ToLowerInvariant();
        var rows = new Dictionary<string, double[]>(StringComparer.Ordinal); // {сони, L м, масса кг}
        var byDiameter = new Dictionary<string, double>(StringComparer.Ordinal);
        double bars = 0, length = 0, mass = 0;
        int included = 0;
        foreach (var rebar in new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>())
        {
            var host = doc.GetElement(rebar.GetHostId());
            // Compares the host's category id with the enum's numeric value. A rebar with no host
            // fails every host-based filter.
            if (hostCat != BuiltInCategory.INVALID && host?.Category?.Id.Value != (long)hostCat) continue;
            if (level != null && (host == null || AiActions.LevelOf(host) != level.Id)) continue;
            if (hosts.Count > 0 && (host == null || !hosts.Contains(host.Id.Value))) continue;
            if (selected != null && !selected.Contains(rebar.Id.Value)
                                 && (host == null || !selected.Contains(host.Id.Value))) continue;
            var type = doc.GetElement(rebar.GetTypeId()) as RebarBarType;
            // Diameter is rounded to whole millimetres and is 0 when the bar type is not found,
            // which also gives that rebar zero mass.
            double dia = type != null ? Math.Round(type.BarNominalDiameter * MmPerFt) : 0;
            double lm = rebar.TotalLength * MmPerFt / 1000.0;
            // Cross-section area times length times steel density. Example: d=12 mm, L=10 m gives
            // π·0.012²/4 ≈ 1.131e-4 m², times 10 ≈ 1.131e-3 m³, times 7850 ≈ 8.88 kg.
            double kg = Math.PI * Math.Pow(dia / 1000.0, 2) / 4 * lm * SteelDensity;
            string bucket;
            switch (groupBy)
            {
                case "host":
                    bucket = host != null ? "[" + host.Id.Value + "] " + TypeTitle(doc, host)
                                          : "(хостсиз)";
                    break;
                case "mark":
                    var mark = ParamText(rebar.get_Parameter(BuiltInParameter.ALL_MODEL_MARK));
                    // Marked bars are split further by diameter, so one mark with two diameters
                    // gives two rows.
                    bucket = string.IsNullOrEmpty(mark) ? "(маркасиз)" : mark + " Ø" + dia;
                    break;
                default: // diameter
                    bucket = "Ø" + dia;
                    break;
            }
            // Each row holds bars, metres and kg. Quantity counts the bars in the set, while
            // length and mass already cover the whole set through TotalLength.
            if (!rows.TryGetValue(bucket, out var row)) rows[bucket] = row = new double[3];
            row[0] += rebar.Quantity; row[1] += lm; row[2] += kg;
            var dKey = "Ø" + dia;
            // TryGetValue leaves dMass at 0 for a new diameter, so the next line both creates and
            // adds to the entry.
            byDiameter.TryGetValue(dKey, out var dMass);
            byDiameter[dKey] = dMass + kg;
            bars += rebar.Quantity; length += lm; mass += kg;
            included++;
        }
        // Only elements of class Rebar are collected, which the message points out when nothing
        // matches.
        if (included == 0)
            return "Мос арматура топилмади (фақат Rebar элементлари ҳисобланади; Area/Path Reinforcement ичидагилар кирмайди).";
        var sb = new StringBuilder();
        sb.AppendLine("Арматура элементлари: " + included + " та, стерженлар: "
            + bars.ToString("0", CultureInfo.InvariantCulture) + " та. Масса = π·d²/4 · L · 7850 кг/м³ (назарий).");
        // Keys sort ordinally, so text order applies and Ø10 comes before Ø8. At most 80 rows are
        // printed.
        foreach (var kv in rows.OrderBy(x => x.Key, StringComparer.Ordinal).Take(80))
            sb.AppendLine("- " + kv.Key + ": " + kv.Value[0].ToString("0", CultureInfo.InvariantCulture)
                + " та, L=" + kv.Value[1].ToString("0.##", CultureInfo.InvariantCulture)
                + " м, " + kv.Value[2].ToString("0.#", CultureInfo.InvariantCulture) + " кг");
        // The per-diameter mass line is added only when the rows are not already grouped by
        // diameter.
        if (groupBy != "diameter")
            sb.AppendLine("Диаметр бўйича: " + string.Join("; ", byDiameter.OrderBy(x => x.Key, StringComparer.Ordinal)
                .Select(x => x.Key + " " + x.Value.ToString("0.#", CultureInfo.InvariantCulture) + " кг")));
        // The total mass is also shown in tonnes.
        sb.AppendLine("ЖАМИ: L=" + length.ToString("0.##", CultureInfo.InvariantCulture)
            + " м, " + mass.ToString("0.#", CultureInfo.InvariantCulture) + " кг ("
            + (mass / 1000).ToString("0.###", CultureInfo.InvariantCulture) + " т)");
        return sb.ToString();
    }

    /// <summary>
    /// Groups document warnings by description text and prints the most frequent groups up to limit
    /// (default 20, clamped to 1..50). Each group lists up to 8 distinct failing element ids.
    /// </summary>
    private static string GetWarnings(Document doc, AiRead r)
    {
        var warnings = doc.GetWarnings();
        if (warnings.Count == 0) return "Огоҳлантиришлар йўқ.";
        int limit = Clamp(Int(r, "limit", 20), 1, 50);
        var sb = new StringBuilder();
        sb.AppendLine("Жами огоҳлантиришлар: " + warnings.Count + ".");
        foreach (var g in warnings.GroupBy(w => w.GetDescriptionText()).OrderByDescending(g => g.Count()).Take(limit))
        {
            var ids = g.SelectMany(w => w.GetFailingElements()).Select(i => i.Value).Distinct().Take(8).ToList();
            sb.AppendLine("- ×" + g.Count() + ": " + g.Key +
                (ids.Count > 0 ? " (элементлар: " + string.Join(", ", ids) + ")" : ""));
        }
        return sb.ToString();
    }

    /// <summary>
    /// kind picks sheets (the default), schedules, or any other value for all remaining views.
    /// name_contains is a case-insensitive substring filter; for sheets it is also checked against
    /// the sheet number. Counts cover every match, but only up to limit lines are listed (default
    /// 100, clamped to 1..300).
    /// </summary>
    private static string GetViews(Document doc, AiRead r)
    {
        var kind = (Arg(r, "kind") ?? "sheets").ToLowerInvariant();
        var filter = Arg(r, "name_contains");
        int limit = Clamp(Int(r, "limit", 100), 1, 300);
        Func<string, bool> match = n => string.IsNullOrWhiteSpace(filter)
            || ((n ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
        var sb = new StringBuilder();
        switch (kind)
        {
            case "sheets":
                // Placeholder sheets are left out. Each printed sheet shows up to 8 names of views
                // placed on it.
                var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>().Where(s => !s.IsPlaceholder
                        && (match(s.Name) || match(s.SheetNumber)))
                    .OrderBy(s => s.SheetNumber, StringComparer.CurrentCulture).ToList();
                sb.AppendLine("Листлар: " + sheets.Count + " та.");
                foreach (var s in sheets.Take(limit))
                {
                    var vs = s.GetAllPlacedViews().Select(id => doc.GetElement(id) as View)
                        .Where(v => v != null).Select(v => v.Name).Take(8).ToList();
                    sb.AppendLine("- [" + s.Id.Value + "] " + s.SheetNumber + " — " + s.Name
                        + (vs.Count > 0 ? " (видлар: " + string.Join(", ", vs) + ")" : ""));
                }
                break;
            case "schedules":
                // Templates, title-block revision schedules and internal keynote schedules are
                // excluded.
                var schedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule
                        && !v.IsInternalKeynoteSchedule && match(v.Name))
                    .OrderBy(v => v.Name, StringComparer.CurrentCulture).ToList();
                sb.AppendLine("Жадваллар: " + schedules.Count + " та.");
                foreach (var v in schedules.Take(limit))
                    sb.AppendLine("- [" + v.Id.Value + "] " + v.Name);
                break;
            default: // all
                // This listing leaves out templates, sheets, schedules, and browser or internal
                // views. It is ordered by view type name and then by view name.
                var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && !(v is ViewSheet) && !(v is ViewSchedule)
                        && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser
                        && v.ViewType != ViewType.Internal
                        && match(v.Name))
                    .OrderBy(v => v.ViewType.ToString(), StringComparer.CurrentCulture)
                    .ThenBy(v => v.Name, StringComparer.CurrentCulture).ToList();
                sb.AppendLine("Видлар: " + views.Count + " та.");
                foreach (var v in views.Take(limit))
                    sb.AppendLine("- [" + v.Id.Value + "] " + v.ViewType + ": " + v.Name
                        + (v.GenLevel != null ? " (сатҳ " + v.GenLevel.Name + ")" : "")
                        + (v.Scale > 0 ? ", 1:" + v.Scale : ""));
                break;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Lists the type elements of a category, most-used first, then by family and type name, up to
    /// 120. Each line adds a diameter or thickness where the type kind has one.
    /// </summary>
    private static string GetTypes(Document doc, AiRead r)
    {
        if (!TryCategory(Arg(r, "category"), out var bic))
            return "Номаълум категория «" + Arg(r, "category") + "».";
        // Maps each type id to the number of instances that use it. Types with no instances print
        // 0, because TryGetValue leaves inModel at 0.
        var usage = Instances(doc, bic).GroupBy(e => e.GetTypeId().Value)
            .ToDictionary(g => g.Key, g => g.Count());
        var types = new FilteredElementCollector(doc).OfCategory(bic)
            .WhereElementIsElementType().OfType<ElementType>().ToList();
        var sb = new StringBuilder();
        sb.AppendLine("Турлар: " + types.Count + " та.");
        foreach (var t in types.OrderByDescending(t => usage.TryGetValue(t.Id.Value, out var c) ? c : 0)
                               .ThenBy(t => t.FamilyName + t.Name).Take(120))
        {
            usage.TryGetValue(t.Id.Value, out var inModel);
            var extra = "";
            if (t is RebarBarType bar) extra = ", Ø" + Math.Round(bar.BarNominalDiameter * MmPerFt);
            else if (t is FloorType ft) extra = ", t=" + Mm(ParamDouble(ft, BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM));
            else if (t is WallType wt) extra = ", t=" + Mm(wt.Width);
            sb.AppendLine("- [" + t.Id.Value + "] "
                + (string.IsNullOrEmpty(t.FamilyName) ? "" : t.FamilyName + " : ")
                + t.Name + extra + " — моделда " + inModel + " та");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns 'Family : Type' when the element's type has a family name, only the type name when
    /// the family name is empty, and the element's own name when no type is found.
    /// </summary>
    private static string TypeTitle(Document doc, Element e)
    {
        var et = doc.GetElement(e.GetTypeId()) as ElementType;
        return et != null
            ? (string.IsNullOrEmpty(et.FamilyName) ? "" : et.FamilyName + " : ") + et.Name
            : (e.Name ?? "");
    }

    /// <summary>
    /// Returns at most 40 level names, lowest elevation first, for use in error messages.
    /// </summary>
    private static string LevelNames(Document doc) =>
        string.Join(", ", new FilteredElementCollector(doc).OfClass(typeof(Level))
            .Cast<Level>().OrderBy(l => l.Elevation).Select(l => l.Name).Take(40));

    /// <summary>
    /// Returns the raw internal value (ft, ft² or ft³). It returns 0 when the parameter is missing,
    /// has no value, is not a double, or throws; callers treat 0 as absent.
    /// </summary>
    private static double ParamDouble(Element e, BuiltInParameter bip)
    {
        try
        {
            var p = e.get_Parameter(bip);
            return p != null && p.HasValue && p.StorageType == StorageType.Double ? p.AsDouble() : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Strings come back as stored. Element ids use their display string, or the numeric id when
    /// that string is empty. Other kinds use the formatted display value. Any exception gives an
    /// empty string.
    /// </summary>
    private static string ParamText(Parameter p)
    {
        if (p == null || !p.HasValue) return "";
        try
        {
            switch (p.StorageType)
            {
                case StorageType.String: return p.AsString() ?? "";
                case StorageType.ElementId:
                    var vs = p.AsValueString();
                    return string.IsNullOrEmpty(vs)
                        ? p.AsElementId().Value.ToString(CultureInfo.InvariantCulture) : vs;
                default: return p.AsValueString() ?? "";
            }
        }
        catch { return ""; }
    }

    /// <summary>
    /// Rounds to whole millimetres: 1 ft gives 305.
    /// </summary>
    private static string Mm(double ft) => Math.Round(ft * MmPerFt).ToString("0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Keeps up to two decimals: 10 ft² gives 0.93.
    /// </summary>
    private static string M2(double ft2) => (ft2 * M2PerFt2).ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Keeps up to three decimals: 10 ft³ gives 0.283.
    /// </summary>
    private static string M3(double ft3) => (ft3 * M3PerFt3).ToString("0.###", CultureInfo.InvariantCulture);

    // ===== Кўриниш топиш ва визуал кузатув (расм қайтарувчи восита) =====
    // агент номи ёки id орқали кўриниш танлайди

    public static View ResolveView(UIDocument? uidoc, Document doc, AiRead r)
    {
        // Tries a numeric view_id first, then name, then the active view. A view_id that parses
        // but is not a view throws instead of falling through to the name.
        var idArg = Arg(r, "view_id");
        if (!string.IsNullOrWhiteSpace(idArg)
            && long.TryParse(idArg.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var vid))
        {
            if (doc.GetElement(new ElementId(vid)) is View iv) return iv;
            throw new InvalidOperationException("ID " + vid + " — кўриниш эмас.");
        }
        var name = Arg(r, "name");
        if (!string.IsNullOrWhiteSpace(name))
        {
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate).ToList();
            // Name matching tries an exact case-insensitive view name, then an exact sheet number,
            // then the first view whose name contains the text. Templates never match.
            var found = views.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? views.OfType<ViewSheet>().FirstOrDefault(v => string.Equals(v.SheetNumber, name, StringComparison.OrdinalIgnoreCase))
                ?? views.FirstOrDefault(v => (v.Name ?? "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            if (found != null) return found;
            throw new InvalidOperationException("«" + name + "» номли кўриниш ёки лист топилмади.");
        }
        // With neither id nor name, the active view is used. If there is none, it throws, and Run
        // turns that into an error message.
        if (uidoc == null || uidoc.ActiveView == null)
            throw new InvalidOperationException("Актив кўриниш йўқ.");
        return uidoc.ActiveView;
    }

    /// <summary>
    /// Writes a PNG of the resolved view to a temp folder. It returns 'IMAGE:' plus the file path,
    /// followed by a line describing the view, so the caller can pick up the file. Schedules are
    /// refused.
    /// </summary>
    private static string ExportImage(UIDocument uidoc, Document doc, AiRead r)
    {
        var view = ResolveView(uidoc, doc, r);
        if (view is ViewSchedule)
            throw new InvalidOperationException("Жадвални расм қилиб бўлмайди — у жойлашган листни беринг.");
        // Pixel size defaults to 1800 and is clamped to 600..4000.
        int px = Clamp(Int(r, "pixels", 1800), 600, 4000);
        var dir = Path.Combine(Path.GetTempPath(), "PelraRel", "mcp");
        Directory.CreateDirectory(dir);
        // 2 соатдан эски расмларни ўчириш
        foreach (var old in Directory.GetFiles(dir, "*.png"))
        {
            // Files that cannot be read or deleted are skipped, so cleanup does not stop the
            // export.
            try { if (File.GetLastWriteTime(old) < DateTime.Now.AddHours(-2)) File.Delete(old); }
            catch { }
        }
        // The time of day with milliseconds keeps repeated exports of one view from sharing a base
        // name. The search below uses a wildcard after the base name, so a suffix added by the
        // export is still found.
        var baseName = "v" + view.Id.Value + "_" + DateTime.Now.ToString("HHmmssfff", CultureInfo.InvariantCulture);
        var opts = new ImageExportOptions
        {
            ExportRange = ExportRange.SetOfViews,
            FilePath = Path.Combine(dir, baseName),
            HLRandWFViewsFileType = ImageFileType.PNG,
            ShadowViewsFileType = ImageFileType.PNG,
            ImageResolution = ImageResolution.DPI_150,
            ZoomType = ZoomFitType.FitToPage,
            FitDirection = FitDirectionType.Horizontal,
            PixelSize = px,
        };
        // Only this one view or sheet is exported.
        opts.SetViewsAndSheets(new List<ElementId> { view.Id });
        doc.ExportImage(opts);
        // The newest file matching the base name is taken. If there is none, the export produced
        // nothing and the call throws.
        var file = Directory.GetFiles(dir, baseName + "*.png")
            .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
        if (file == null)
            throw new InvalidOperationException("Расм файли яратилмади.");
        var what = view is ViewSheet
            ? "Лист " + ((ViewSheet)view).SheetNumber + " — " + view.Name
            : view.ViewType + ": " + view.Name + (view.Scale > 0 ? ", 1:" + view.Scale : "");
        return "IMAGE:" + file + "\n" + what + " [ID " + view.Id.Value + "]";
    }

    // ===== Норма назорати (NormCheck) — PELRAREL MCP билим пакетидан =====

    private static string CheckNorms(Document doc, AiRead r)
    {
        // Rules are loaded on every call, and an empty rule set returns a knowledge-pack message.
        // Check filters by category and building type and also returns the rules it skipped. Empty
        // results together with an empty skipped list means no rule applies.
        var rules = NormCheckService.LoadRules(out var rulesSource);
        if (rules.Count == 0) return "Норматив қоидалар топилмади (PELRAREL MCP билим пакети ўрнатилмаган).";
        var building = Arg(r, "building_type");
        var results = NormCheckService.Check(doc, rules, Arg(r, "category"), building, out var skipped);
        if (results.Count == 0 && skipped.Count == 0)
            return "Бу категория учун норматив қоида йўқ.";
        return NormCheckService.ToText(results, skipped, building, rulesSource, 8);
    }

    // ===== Аргументлар =====

    private static string? Arg(AiRead r, string key) =>
        r.Args?.FirstOrDefault(x => x != null && x.Key == key)?.Value;

    /// <summary>
    /// Only the text 'true', in any case, is true. A missing argument or any other value is false.
    /// </summary>
    private static bool Bool(AiRead r, string key) =>
        string.Equals(Arg(r, key), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parses as a float with invariant culture and truncates toward zero, so '49.9' gives 49. A
    /// missing or unparsable argument gives def.
    /// </summary>
    private static int Int(AiRead r, string key, int def) =>
        double.TryParse(Arg(r, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? (int)v : def;

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    private static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);

    /// <summary>
    /// Splits on commas and semicolons, trims each part, and drops empty ones. A missing argument
    /// gives an empty list.
    /// </summary>
    private static List<string> List(AiRead r, string key) =>
        (Arg(r, key) ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

    /// <summary>
    /// Lazily yields positive numeric entries as longs with any fraction cut off. For example, '12,
    /// abc, -3, 7.9' yields 12 and 7.
    /// </summary>
    private static IEnumerable<long> Ids(AiRead r, string key)
    {
        foreach (var s in List(r, key))
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0)
                yield return (long)v;
    }
}
