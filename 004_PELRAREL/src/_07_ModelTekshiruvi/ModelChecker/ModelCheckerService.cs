/*
 * Runs a series of quality checks over the document's rebar and structural elements and returns
 * them as a sorted list of ModelIssue entries. Run gathers all Rebar once and passes it to the
 * host, duplicate and stale checks. It then derives the set of host elements for the
 * concrete-class and mark checks and runs the vertical-alignment and Revit-warning checks on the
 * whole model. Each check runs inside Guard, so one that throws adds a line to Skipped and the
 * remaining checks still run. Geometry is read in Revit's internal feet and converted with 304.8
 * mm per foot for tolerances and messages.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core;
using PelraRel.Core.Localization;
using PelraRel.Core.Storage;

namespace PelraRel._07_ModelTekshiruvi.ModelChecker;

public sealed class ModelCheckerService
{
    /// <summary>
    /// Document every check reads from; the class only reads the model and never changes it.
    /// </summary>
    private readonly Document _doc;

    /// <summary>
    /// Horizontal offsets at or below this are treated as aligned; VerticalAlignment converts it to
    /// about 0.0164 ft.
    /// </summary>
    private const double AxisToleranceMm = 5;

    /// <summary>
    /// Largest vertical distance between the lower element's top and the upper element's bottom for
    /// them to count as stacked, about 0.492 ft.
    /// </summary>
    private const double StackGapMm = 150;

    public ModelCheckerService(Document doc)
    {
        _doc = doc;
    }

    /// <summary>
    /// These localized names appear as each issue's Check value, are used as the secondary sort
    /// key, and prefix the Skipped messages.
    /// </summary>
    public static string CheckHostless => Lang.Pick("Хостсиз арматура", "Арматура без основы");
    public static string CheckDuplicate => Lang.Pick("Устма-уст арматура", "Дублирующая арматура");
    public static string CheckStale => Lang.Pick("Эскирган арматура", "Устаревшая арматура");
    public static string CheckConcrete => Lang.Pick("Бетон синфи йўқ", "Не задан класс бетона");
    public static string CheckMark => Lang.Pick("Марка берилмаган", "Не задана марка");
    public static string CheckRevit => Lang.Pick("Revit огоҳлантиришлари", "Предупреждения Revit");
    public static string CheckAxis => Lang.Pick("Вертикал элементлар соосмас", "Несоосность вертикальных элементов");

    /// <summary>
    /// Receives one "name: message" line for each collection or check that threw, so a caller can
    /// tell a partial run from a clean one.
    /// </summary>
    public List<string> Skipped { get; } = new();

    public List<ModelIssue> Run()
    {
        var issues = new List<ModelIssue>();
        // If the rebar query fails, the checks below run on an empty list instead of aborting.
        var rebars = Safe(() => new FilteredElementCollector(_doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList(), "Rebar") ?? new List<Rebar>();

        Guard(CheckHostless, () => Hostless(rebars, issues));
        Guard(CheckDuplicate, () => Duplicates(rebars, issues));
        Guard(CheckStale, () => Stale(issues));

        var hostIds = new HashSet<ElementId>();
        foreach (var r in rebars)
            try { var h = r.GetHostId(); if (h != ElementId.InvalidElementId) hostIds.Add(h); } catch { }
        var hosts = hostIds.Select(id => _doc.GetElement(id)).Where(e => e != null).ToList();
        Guard(CheckConcrete, () => Concrete(hosts, issues));
        Guard(CheckMark, () => Marks(hosts, issues));
        Guard(CheckAxis, () => VerticalAlignment(issues));
        Guard(CheckRevit, () => RevitWarnings(issues));
        // Issues are ordered by the IssueLevel value, then alphabetically by the localized check
        // name.
        return issues.OrderBy(i => i.Level).ThenBy(i => i.Check).ToList();
    }

    // ------------------------------------------------------------------ tekshiruvlar

    private void Hostless(List<Rebar> rebars, List<ModelIssue> issues)
    {
        // A bar whose GetHostId throws is handled like a bar with no host: hostId stays invalid
        // and the bar is reported as an error.
        foreach (var r in rebars)
        {
            var hostId = ElementId.InvalidElementId;
            try { hostId = r.GetHostId(); } catch { }
            if (hostId == ElementId.InvalidElementId || _doc.GetElement(hostId) == null)
            {
                issues.Add(new ModelIssue
                {
                    Level = IssueLevel.Error, Check = CheckHostless,
                    Text = Lang.Pick(
                        "Арматуранинг хост элементи йўқ — жадвал ва ВРСда марка бўйича тушмайди.",
                        "У арматуры нет основы — не попадёт в спецификации и ВРС по марке."),
                    Elements = { r.Id }
                });
            }
        }
    }

    private void Duplicates(List<Rebar> rebars, List<ModelIssue> issues)
    {
        // Groups bars by a key made of host id, type id, quantity and the bounding-box corners
        // rounded to whole millimetres; any group with two or more bars becomes one issue listing
        // all of them.
        var groups = new Dictionary<string, List<ElementId>>();
        foreach (var r in rebars)
        {
            BoundingBoxXYZ? bb = null;
            try { bb = r.get_BoundingBox(null); } catch { }
            // Bars with no readable box cannot form a key and are never reported as duplicates.
            if (bb == null) continue;
            string key;
            try
            {
                // Rounding makes tiny float differences disappear: a corner at 1.0 ft and one at
                // 1.0001 ft both give Mm = 305.
                key = r.GetHostId().Value + "|" + r.GetTypeId().Value + "|" + r.Quantity + "|"
                    + Mm(bb.Min.X) + "," + Mm(bb.Min.Y) + "," + Mm(bb.Min.Z) + "|"
                    + Mm(bb.Max.X) + "," + Mm(bb.Max.Y) + "," + Mm(bb.Max.Z);
            }
            catch { continue; }
            if (!groups.TryGetValue(key, out var list)) groups[key] = list = new List<ElementId>();
            list.Add(r.Id);
        }
        foreach (var g in groups.Values.Where(x => x.Count > 1))
        {
            issues.Add(new ModelIssue
            {
                Level = IssueLevel.Error, Check = CheckDuplicate,
                Text = Lang.Pick(
                    $"{g.Count} та бир хил стержень бир жойда — ортиқчасини ўчиринг (арматура сарфи ошиб кетади).",
                    $"{g.Count} одинаковых стержня в одном месте — удалите лишние (завышается расход стали)."),
                Elements = g
            });
        }
    }

    private void Stale(List<ModelIssue> issues)
    {
        // Only elements carrying an entity of the RebarJobStore schema are examined, and
        // RebarSync.IsStale decides which are reported.
        var stale = new FilteredElementCollector(_doc)
            .WherePasses(new ExtensibleStorageFilter(RebarJobStore.SchemaGuid))
            .ToElements()
            .Where(RebarSync.IsStale)
            .ToList();

        foreach (var element in stale)
        {
            issues.Add(new ModelIssue
            {
                Level = IssueLevel.Warning, Check = CheckStale,
                Text = Lang.Pick(
                    "Элемент арматуралангандан кейин ўзгарган — арматуралаш буйруғида «Таҳрирлаш» билан янгиланг.",
                    "Элемент изменён после армирования — обновите через «Редактировать» в команде армирования.")
                + $" ({Describe(element)})",
                Elements = { element.Id }
            });
        }
    }

    private void Concrete(List<Element> hosts, List<ModelIssue> issues)
    {
        foreach (var host in hosts)
        {
            var cls = 0;
            // A class that cannot be found or whose lookup throws ends up as 0, and any value of 0
            // or less is reported.
            try { cls = RebarNormsRevit.DetectConcreteClass(host); } catch { }
            if (cls <= 0)
            {
                issues.Add(new ModelIssue
                {
                    Level = IssueLevel.Warning, Check = CheckConcrete,
                    Text = Lang.Pick(
                               "Материал номидан бетон синфи аниқланмади (масалан «Бетон B25») — нахлест ва анкеровка сукут бўйича ҳисобланади. ",
                               "Класс бетона не определён по имени материала (например «Бетон B25») — нахлёст и анкеровка считаются по умолчанию. ")
                           + $"({Describe(host)})",
                    Elements = { host.Id }
                });
            }
        }
    }

    private void Marks(List<Element> hosts, List<ModelIssue> issues)
    {
        foreach (var host in hosts)
        {
            string? mark = null;
            // A missing Mark parameter, an empty value and a whitespace-only value are all
            // reported the same way.
            try { mark = host.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(); } catch { }
            if (string.IsNullOrWhiteSpace(mark))
            {
                issues.Add(new ModelIssue
                {
                    Level = IssueLevel.Warning, Check = CheckMark,
                    Text = Lang.Pick(
                               "Арматураланган элементда марка йўқ — ВРС ва спецификацияда гуруҳланмайди. ",
                               "У армированного элемента нет марки — не группируется в ВРС и спецификациях. ")
                           + $"({Describe(host)})",
                    Elements = { host.Id }
                });
            }
        }
    }

    private void RevitWarnings(List<ModelIssue> issues)
    {
        // Only the first 1000 warnings are turned into Info issues, one each; ids come from both
        // the failing and the additional lists, and duplicates are removed.
        foreach (var w in _doc.GetWarnings().Take(1000))
        {
            var ids = new List<ElementId>();
            try { ids.AddRange(w.GetFailingElements()); } catch { }
            try { ids.AddRange(w.GetAdditionalElements()); } catch { }
            issues.Add(new ModelIssue
            {
                Level = IssueLevel.Info, Check = CheckRevit,
                Text = w.GetDescriptionText(),
                Elements = ids.Distinct().ToList()
            });
        }
    }

    private void VerticalAlignment(List<ModelIssue> issues)
    {
        // Each column is stored as a plan box; Thick is its smaller plan side, so a 300×600 mm
        // column gets 300 mm.
        var cols = new List<Vert>();

        foreach (Element e in new FilteredElementCollector(_doc)
                     .OfCategory(BuiltInCategory.OST_StructuralColumns)
                     .WhereElementIsNotElementType())
        {
            var v = Box(e);
            if (v == null) continue;
            v.Thick = Math.Min(v.MaxX - v.MinX, v.MaxY - v.MinY);
            cols.Add(v);
        }

        var walls = new List<Vert>();
        foreach (Wall w in new FilteredElementCollector(_doc).OfClass(typeof(Wall)))
        {
            bool structural = false;
            // Walls whose StructuralUsage cannot be read are treated as non-bearing and skipped.
            try { structural = w.StructuralUsage != StructuralWallUsage.NonBearing; } catch { }
            if (!structural) continue;
            // Only walls placed on a straight line are checked; the endpoints are flattened to Z =
            // 0 so the offsets below are purely horizontal.
            if (!(w.Location is LocationCurve lc) || lc.Curve is not Line line) continue;
            var v = Box(w);
            if (v == null) continue;
            v.P0 = new XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, 0);
            v.P1 = new XYZ(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, 0);
            v.Thick = w.Width;
            walls.Add(v);
        }

        const double axisTol = AxisToleranceMm / 304.8;
        const double gap = StackGapMm / 304.8;

        // Every ordered pair is tried, and Stacked decides which one is upper. The offset is the
        // plan distance between box centres.
        foreach (var up in cols)
        foreach (var low in cols)
            {
                if (ReferenceEquals(up, low) || !Stacked(up, low, gap)) continue;
                double dx = (up.MinX + up.MaxX) / 2 - (low.MinX + low.MaxX) / 2;
                double dy = (up.MinY + up.MaxY) / 2 - (low.MinY + low.MaxY) / 2;
                double off = Math.Sqrt(dx * dx + dy * dy);
                // Reports only offsets between the tolerance and the thicker element, for example
                // 20 mm with a 400 mm column. Offsets at or below 5 mm are accepted, and offsets
                // as large as the thickness are left alone.
                if (off <= axisTol || off >= Math.Max(up.Thick, low.Thick)) continue;
                AddAxisIssue(issues, up, low, off, Lang.Pick("Колонна", "Колонна"));
            }

        foreach (var up in walls)
        foreach (var low in walls)
            {
                if (ReferenceEquals(up, low) || !Stacked(up, low, gap)) continue;
                var ud = up.P1 - up.P0;
                var ld = low.P1 - low.P0;
                if (ud.GetLength() < 1e-6 || ld.GetLength() < 1e-6) continue;
                ud = ud.Normalize();
                ld = ld.Normalize();
                // Walls must be parallel: the cross product of the unit directions may be at most
                // 0.01, which is roughly 0.57°.
                if (Math.Abs(ud.CrossProduct(ld).Z) > 0.01) continue;

                var mid = (up.P0 + up.P1) / 2;
                var nrm = new XYZ(-ld.Y, ld.X, 0);
                // The offset is the distance from the upper wall's midpoint to the lower wall's
                // line, measured along the lower wall's plan normal.
                double off = Math.Abs((mid - low.P0).DotProduct(nrm));
                if (off <= axisTol || off >= Math.Max(up.Thick, low.Thick)) continue;

                double s0 = (up.P0 - low.P0).DotProduct(ld);
                double s1 = (up.P1 - low.P0).DotProduct(ld);
                double len = (low.P1 - low.P0).GetLength();
                // Projects the upper wall's ends onto the lower wall's axis; the two segments must
                // overlap somewhere inside [0, len], otherwise they are parallel walls side by
                // side and not stacked.
                if (Math.Max(s0, s1) <= 0 || Math.Min(s0, s1) >= len) continue;

                AddAxisIssue(issues, up, low, off, Lang.Pick("Девор", "Стена"));
            }
    }

    /// <summary>
    /// Upper must not start below lower, its bottom must lie within gap of lower's top, and the
    /// plan boxes must overlap strictly. Boxes that only touch do not count.
    /// </summary>
    private static bool Stacked(Vert up, Vert low, double gap)
    {
        if (up.Bottom < low.Bottom) return false;
        if (Math.Abs(up.Bottom - low.Top) > gap) return false;
        return up.MinX < low.MaxX && up.MaxX > low.MinX
            && up.MinY < low.MaxY && up.MaxY > low.MinY;
    }

    /// <summary>
    /// Returns null when the box is missing or reading it throws. P0, P1 and Thick are left for the
    /// caller to fill.
    /// </summary>
    private static Vert? Box(Element e)
    {
        BoundingBoxXYZ? bb = null;
        try { bb = e.get_BoundingBox(null); } catch { }
        if (bb == null) return null;
        return new Vert
        {
            E = e,
            MinX = bb.Min.X, MinY = bb.Min.Y,
            MaxX = bb.Max.X, MaxY = bb.Max.Y,
            Bottom = bb.Min.Z, Top = bb.Max.Z
        };
    }

    private void AddAxisIssue(List<ModelIssue> issues, Vert up, Vert low, double offFt, string kind)
    {
        // offFt is in feet and is rounded to whole millimetres for the message; both elements are
        // attached, upper first.
        issues.Add(new ModelIssue
        {
            Level = IssueLevel.Warning, Check = CheckAxis,
            Text = Lang.Pick(
                       $"{kind} пастдагисига нисбатан {Math.Round(offFt * 304.8)} мм силжиган — ўқларни текширинг (арматура выпусклари тушмаслиги мумкин). ",
                       $"{kind} смещена относительно нижней на {Math.Round(offFt * 304.8)} мм — проверьте оси (выпуски арматуры могут не совпасть). ")
                   + $"({Describe(up.E)} / {Describe(low.E)})",
            Elements = { up.E.Id, low.E.Id }
        });
    }

    // ------------------------------------------------------------------ helpers

    private string Describe(Element e)
    {
        // Gives "Category, ID n", or just "ID n" when the element has no category.
        string cat = e.Category != null ? e.Category.Name : "";
        return (cat.Length > 0 ? cat + ", " : "") + "ID " + e.Id.Value;
    }

    /// <summary>
    /// Converts feet to rounded millimetres, for example 0.5 ft gives 152.
    /// </summary>
    private static long Mm(double ft) => (long)Math.Round(ft * 304.8);

    /// <summary>
    /// Catches any exception from a check, records it in Skipped and reports it without notifying
    /// the user, so the next check still runs.
    /// </summary>
    private void Guard(string name, Action a)
    {
        try { a(); }
        catch (Exception ex)
        {
            Skipped.Add($"{name}: {ex.Message}");
            PelraRel.Core.Feedback.CrashReporter.Report($"ModelChecker.{name}", ex, "check", notify: false);
        }
    }

    /// <summary>
    /// Like Guard but returns a value: on failure it records the name and message and returns null,
    /// which the caller must replace.
    /// </summary>
    private T? Safe<T>(Func<T> f, string name) where T : class
    {
        try { return f(); }
        catch (Exception ex) { Skipped.Add($"{name}: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Working record for one vertical element. P0 and P1 are set only for walls, and Thick is set
    /// by the caller after Box.
    /// </summary>
    private sealed class Vert
    {
        public Element E = null!;
        public double MinX, MinY, MaxX, MaxY, Bottom, Top;
        public XYZ P0 = null!, P1 = null!;
        public double Thick;
    }
}
