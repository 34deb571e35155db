/*
 * Splits straight Revit walls into sandwich-panel Parts, measures each resulting piece from its
 * solid geometry, numbers identical pieces, writes their parameters, builds the panel schedules
 * and places tags in elevation or section views. ProcessWall creates and divides the Parts of one
 * wall and appends a measured SpPanel for each final piece to a list owned by the caller;
 * CollectModelPanels rebuilds the same kind of list from walls that already have Parts.
 * AssignMarks must run on that list before EnsureSchedule, because it stores the template schedule
 * that EnsureSchedule then reuses. TagInView depends on the Center, Normal and WallId that Measure
 * puts on each panel. It also keeps two caches for the life of the engine: the plan segments of
 * every wall, and the first view tagged for each view direction, which later views with the same
 * direction copy tags from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.SendvichPanel;

/// <summary>
/// Сэндвич-панель ҳисоби: ҳар деворни Revit Part'ларига бўлиш (модул ёки грид ўқлари бўйича),
/// ҳар бўлакнинг ўлчовини геометриядан олиш, маркалаш, ведомостлар ва фасадда марка қўйиш.
/// </summary>
internal sealed class SendvichEngine
{
    /// <summary>Шу йўналишдаги кўринишда аввал қўйилган маркалар (нусха олиш учун).</summary>
    private sealed class Twin
    {
        /// <summary>
        /// View holding the tags that later views with the same view direction copy.
        /// </summary>
        public View View;
        /// <summary>
        /// Maps a panel Part id to the id of its tag in View; it holds both the tags kept in that
        /// view and the tags created there.
        /// </summary>
        public Dictionary<ElementId, ElementId> TagOf;
    }

    /// <summary>Бошқа девор кесмаси: унинг орқасида қолган панель кўринмайди.</summary>
    private sealed class Blocker
    {
        /// <summary>
        /// One straight plan segment of a wall, used by Occluded. A straight wall gives one segment
        /// and a curved wall gives one segment per tessellation step, and all of them carry the
        /// wall's own id.
        /// </summary>
        public ElementId Id;
        public double Ax, Ay, Bx, By;          // сегмент (фут), Z дан қатъи назар
        public double Half;                     // девор ярми
        /// <summary>
        /// Vertical range of the wall's bounding box; a panel centre outside this range is never
        /// hidden by this wall.
        /// </summary>
        public double ZMin, ZMax;
    }

    /// <summary>
    /// Revit stores lengths in feet, so millimetre settings are multiplied by MmFt. For example,
    /// 1200 mm becomes about 3.937 ft, and FtMm converts back.
    /// </summary>
    private const double MmFt = 1.0 / 304.8;
    private const double FtMm = 304.8;
    private const double Ext = 1000.0 / FtMm;     // кесиш чизиқлари девордан 1000 мм чиқиб туради
    private const double EdgeTol = 600.0 / FtMm;  // девор учига 600 мм дан яқин грид ҳисобга олинмайди

    /// <summary>
    /// Only stores the document and settings; all work happens in the public methods, which change
    /// the model and so need an open transaction.
    /// </summary>
    public SendvichEngine(Document doc, SendvichSettings s)
    {
        _doc = doc;
        _s = s;
    }

    private readonly Document _doc;
    private readonly SendvichSettings _s;

    /// <summary>Спецификация учун ҳар панелга ёзиладиган хусусий параметрлар.</summary>
    public const string PDesignation = "PelraRel_Обозначение";
    public const string PGroup = "PelraRel_Наименование";
    public const string PMass = "PelraRel_Масса";
    public const string PArea = "PelraRel_Площадь";
    /// <summary>
    /// Set at the start of the first EnsureSpecParams call, so the parameter setup is attempted
    /// only once per engine, whether or not it succeeds.
    /// </summary>
    private bool _paramsReady;
    /// <summary>Лойиҳадаги сэндвич-панель ведомости: Mark бўйича «бошланади» фильтри бор бўлса,
    /// унинг префикси маркага ёзилади.</summary>
    private ViewSchedule _templateSchedule;

    /// <summary>
    /// Name of the schedule this engine creates. FindTemplateSchedule skips it so that the engine's
    /// own schedule is never taken for a template.
    /// </summary>
    public const string ScheduleName = "PelraRel — Ведомость сэндвич-панелей";

    /// <summary>Сэндвич-панеллар спецификацияси — шу номдаги кўриниш бор бўлса, у тегилмайди.</summary>
    public const string SpecName = "Спецификация стеновых сэндвич-панелей";

    /// <summary>
    /// Built lazily by Blockers on first use and then reused, so walls changed later in the same
    /// engine's life are not picked up.
    /// </summary>
    private List<Blocker> _blockers;
    /// <summary>
    /// Keyed by the view direction rounded to three decimals, so parallel views facing the same way
    /// share one entry.
    /// </summary>
    private readonly Dictionary<string, Twin> _twins = new Dictionary<string, Twin>();
    /// <summary>
    /// Milliseconds accumulated per stage label by Lap and reported by TimingReport.
    /// </summary>
    private readonly Dictionary<string, long> _times = new Dictionary<string, long>();

    // ------------------------------------------------------------ девор

    public SpWallResult ProcessWall(Wall wall, List<SpPanel> panelsOut)
    {
        // Returns a result with a panel count, spans and thickness, or with a Skipped reason. Each
        // early return leaves panelsOut unchanged, and panels are appended only after division has
        // finished.
        var res = new SpWallResult { WallName = WallName(wall) };
        // Wall width is in feet; for example, a width of 0.656 ft gives 200 mm.
        res.ThickMm = Math.Round(wall.Width * FtMm);

        // Only walls whose location is a straight Line are handled, because the wall frame below
        // assumes one fixed direction.
        if (wall.Location is not LocationCurve { Curve: Line ln })
        {
            res.Skipped = "эгри девор (фақат тўғри деворлар)";
            return res;
        }

        // Walls that already have Parts are left alone unless re-division is requested in the
        // settings.
        if (PartUtils.HasAssociatedParts(_doc, wall.Id))
        {
            if (!_s.Redo)
            {
                res.Skipped = "деворда аллақачон Parts бор («Қайта бўлиш» белгиланмаган)";
                return res;
            }

            // Қайта бўлиш: эски PartMaker ўчирилади.
            var maker = PartUtils.GetAssociatedPartMaker(_doc, wall.Id);
            // The existing PartMaker is deleted before new Parts are created. Regenerate lets the
            // validity check below see the wall without it.
            if (maker != null)
                _doc.Delete(maker.Id);
            _doc.Regenerate();
        }

        // The PartUtils calls take collections, so the single wall id is wrapped in a list that is
        // reused for the check and for the creation.
        var case1 = new List<ElementId> { wall.Id };
        if (!PartUtils.AreElementsValidForCreateParts(_doc, case1))
        {
            res.Skipped = "бу девордан Parts яратиб бўлмайди";
            return res;
        }

        // CreateParts makes one Part per layer of the wall's compound structure. Regenerate is
        // needed before the new Parts can be read back.
        PartUtils.CreateParts(_doc, case1);
        _doc.Regenerate();

        // асл (баргли) бўлаклар
        var parts = LeafParts(wall.Id);
        // An empty result means Revit produced no Parts for this wall, so there is nothing to
        // measure.
        if (parts.Count == 0)
        {
            res.Skipped = "Parts яратилмади";
            return res;
        }

        // The layers are merged only when the setting asks for it, when there is more than one
        // layer Part and when Revit accepts the merge. The leaf list is read again because the
        // merged Part has a new id.
        if (_s.MergeLayers && parts.Count > 1 && PartUtils.ArePartsValidForMerge(_doc, parts))
        {
            // Девор қатламлари битта панелга бирлаштирилади.
            PartUtils.CreateMergedPart(_doc, parts);
            _doc.Regenerate();
            // After the merge the individual layer Parts have children, so LeafParts returns only
            // the merged Part.
            parts = LeafParts(wall.Id);
        }

        // девор ўлчамлари
        var x0 = new XYZ(ln.GetEndPoint(0).X, ln.GetEndPoint(0).Y, 0);
        var d = (new XYZ(ln.GetEndPoint(1).X, ln.GetEndPoint(1).Y, 0) - x0).Normalize();
        var n = d.CrossProduct(XYZ.BasisZ).Normalize();

        // u is the distance along d from x0 in feet, and z is absolute height. Together they give
        // the rectangle that all Parts of the wall cover.
        double uMin = double.MaxValue, uMax = double.MinValue, zMin = double.MaxValue, zMax = double.MinValue;
        foreach (var id in parts)
            foreach (var p in Points(_doc.GetElement(id)))
            {
                double u = (p - x0).DotProduct(d);
                if (u < uMin) uMin = u;
                if (u > uMax) uMax = u;
                if (p.Z < zMin) zMin = p.Z;
                if (p.Z > zMax) zMax = p.Z;
            }

        // Extents under 100 mm mean no usable geometry was read. With no points at all, uMax −
        // uMin is MinValue − MaxValue, which is negative, so that case is caught here too.
        if (uMax - uMin < 100.0 / FtMm || zMax - zMin < 100.0 / FtMm)
        {
            res.Skipped = "девор геометрияси ўқилмади";
            return res;
        }

        // Both settings are converted from mm to feet, because every position below is measured in
        // feet along the wall frame.
        double module = _s.ModuleMm * MmFt;
        double maxLen = _s.MaxLengthMm * MmFt;
        var xs = new List<double>();
        var ys = new List<double>();

        // In horizontal layout, horizontal seams are spaced one module apart from the bottom and
        // the top strip takes the remainder; a seam within 1 mm of the top is dropped. For
        // example, with a height of 3000 mm and a module of 1000 mm, seams fall at 1000 and 2000
        // mm only.
        if (_s.Layout == SpLayout.Horizontal)
        {
            // панеллар ётиқ: баландлик бўйича модул қадами билан чоклар
            for (double z = zMin + module; z < zMax - MmFt; z += module)
                ys.Add(z);

            // тик чоклар грид ўқларида, панель узунлиги максимумдан ошмайди
            var crossings = _s.JointsAtGrids ? GridCrossings(x0, d, uMin, uMax) : new List<double>();
            // Math.Max makes every panel span at least one grid bay, even when the setting is zero
            // or negative.
            xs.AddRange(HorizontalJoints(crossings, uMin, uMax, maxLen, Math.Max(1, _s.BaysPerPanel)));

            // оралиқлар (мм) — грид ўқлари ёки чоклар орасидаги масофалар
            var ckx = new List<double> { uMin };
            // When grids cross the wall, Spans reports grid bay widths rather than panel lengths;
            // otherwise it reports the distances between joints. For example, grids at 6 m and 12
            // m on a 18 m wall give spans of 6000, 6000 and 6000.
            ckx.AddRange(crossings.Count > 0 ? crossings : xs);
            ckx.Add(uMax);
            // Sorting keeps the spans positive, because joints and crossings are both ascending
            // but are added between the wall ends.
            ckx.Sort();
            for (int i = 1; i < ckx.Count; i++)
                res.Spans.Add(Math.Round((ckx[i] - ckx[i - 1]) * FtMm));
        }
        else
        {
            // Vertical layout: vertical joints are spaced one module apart, from the wall start or
            // from the wall end, and the last panel takes the remainder. A joint within 1 mm of
            // the opposite end is dropped.
            if (_s.StartFromEnd)
            {
                // модул девор охиридан бошлаб тарқатилади
                for (double x = uMax - module; x > uMin + MmFt; x -= module)
                    xs.Add(x);
            }
            else
                for (double x = uMin + module; x < uMax - MmFt; x += module)
                    xs.Add(x);

            // баланд деворда панеллар баландлик бўйича тенг бўлинади
            double total = zMax - zMin;
            // The height is split into n2 equal panels only when it exceeds the maximum length by
            // more than 1 mm. For example, 13000 mm with a 6000 mm maximum gives ceil(2.167) = 3,
            // with seams at 4333 and 8667 mm; the −1e-9 keeps 12000/6000 at 2 panels.
            if (total > maxLen + MmFt)
            {
                int n2 = (int)Math.Ceiling(total / maxLen - 1e-9);
                for (int i = 1; i < n2; i++)
                    ys.Add(zMin + total * i / n2);
            }
        }

        // Division runs only when there is at least one seam; otherwise the undivided leaf Parts
        // are measured as they are.
        if (xs.Count + ys.Count > 0)
        {
            // ҳар чок девор бўйи ёки узунлиги бўйлаб тўлиқ кесади
            var graphics = new List<Curve>();
            // Each vertical cut line runs from Ext below zMin to Ext above zMax, so it crosses the
            // whole wall height.
            foreach (double x in xs)
                graphics.Add(Line.CreateBound(x0 + d * x + XYZ.BasisZ * (zMin - Ext),
                                              x0 + d * x + XYZ.BasisZ * (zMax + Ext)));
            // Each horizontal cut line runs from Ext before uMin to Ext past uMax, so it crosses
            // the whole wall length.
            foreach (double z in ys)
                graphics.Add(Line.CreateBound(x0 + d * (uMin - Ext) + XYZ.BasisZ * z,
                                              x0 + d * (uMax + Ext) + XYZ.BasisZ * z));

            // The Parts created above stay in the model when this check fails and the wall is
            // reported as skipped.
            if (!PartUtils.ArePartsValidForDivide(_doc, parts))
            {
                res.Skipped = "Parts'ни бўлиб бўлмайди";
                return res;
            }

            // This vertical plane through x0 with normal n contains both d and Z, so every cut
            // line lies on it.
            var plane = SketchPlane.Create(_doc, Plane.CreateByNormalAndOrigin(n, x0));
            // DivideParts returns the PartMaker of the division, which SetDivisionGap uses to try
            // to set the joint width.
            var empty = PartUtils.DivideParts(_doc, parts, new List<ElementId>(), graphics, plane.Id);
            SetDivisionGap(empty, _s.GapMm * MmFt);
            _doc.Regenerate();

            // бўлингач, бўлаклар янги Part ID'ларида
            parts = LeafParts(wall.Id);
        }

        // Pieces for which Measure finds no solid or no volume are neither added nor counted.
        foreach (var part in parts)
        {
            var p = Measure(_doc.GetElement(part), wall.Id, x0, d, n);
            if (p != null)
            {
                panelsOut.Add(p);
                res.Panels++;
            }
        }

        return res;
    }

    /// <summary>Девордан ҳосил бўлган охирги (баргли) Part'лар.</summary>
    private List<ElementId> LeafParts(ElementId hostId)
    {
        // The false argument leaves out Parts that have children and the true argument walks all
        // descendants, so only the final pieces come back. A null answer is treated as no Parts.
        var assoc = PartUtils.GetAssociatedParts(_doc, hostId, false, true);
        if (assoc == null) return new List<ElementId>();

        // Only ids that resolve to a Part element are kept.
        return assoc.Where(i => _doc.GetElement(i) is Part).ToList();
    }

    /// <summary>Грид ўқлари билан девор ўқининг кесишувлари (девор бўйлаб параметр, фут).</summary>
    private List<double> GridCrossings(XYZ p0, XYZ d, double uMin, double uMax)
    {
        // Returns the along-wall parameters, in feet from x0, where straight grids cross the
        // wall's infinite line, sorted and with near duplicates merged.
        var xs = new List<double>();
        foreach (Grid g in new FilteredElementCollector(_doc).OfClass(typeof(Grid)).Cast<Grid>())
        {
            // Arc and other curved grids are ignored.
            if (g.Curve is not Line l) continue;
            var a = new XYZ(l.GetEndPoint(0).X, l.GetEndPoint(0).Y, 0);
            var b = new XYZ(l.GetEndPoint(1).X, l.GetEndPoint(1).Y, 0);
            var gd = b - a;
            // A grid whose plan length is almost zero has no direction and is skipped.
            if (gd.GetLength() < 1e-6) continue;
            // After normalising, grids whose direction is within 60° of the wall's (|cos| > 0.5)
            // are treated as parallel and skipped.
            gd = gd.Normalize();

            // деворга параллелга яқин гридлар ҳисобга олинмайди
            if (Math.Abs(gd.DotProduct(d)) > 0.5) continue;

            // [p0,d] девор ва [a,gd] грид чизиғининг кесишуви (2D)
            double det = d.X * gd.Y - d.Y * gd.X;
            // det is the 2D cross product of the wall and grid directions; near zero means the
            // lines never meet.
            if (Math.Abs(det) < 1e-9) continue;
            double dx = a.X - p0.X, dy = a.Y - p0.Y;
            // Solves p0 + t·d = a + s·gd with Cramer's rule: t is the distance along the wall, and
            // s is the distance along the grid from its first endpoint.
            double t = (dx * gd.Y - dy * gd.X) / det;      // девор параметри
            double s = (dx * d.Y - dy * d.X) / det;        // грид параметри
            double len = (b - a).GetLength();
            // The crossing must lie on the grid or within 3000 mm beyond either of its ends.
            if (s < -3000.0 / FtMm || s > len + 3000.0 / FtMm) continue;   // грид девордан узоқда тугайди
            // The range check uses the Part extent uMin..uMax rather than the wall line ends, so
            // crossings within 600 mm of either panel edge produce no joint.
            if (t <= uMin + EdgeTol || t >= uMax - EdgeTol) continue;      // девор учига жуда яқин
            xs.Add(t);
        }
        // Sorting first lets the merge below compare each crossing only with the last one kept.
        xs.Sort();

        // 10 мм дан яқин кесишувлар битта ҳисобланади
        var distinct = new List<double>();
        // Crossings closer than 10 mm to the previous kept one are dropped. For example, 5000,
        // 5005 and 5020 mm become 5000 and 5020.
        foreach (double x in xs)
            if (distinct.Count == 0 || x - distinct[distinct.Count - 1] > 10.0 / FtMm)
                distinct.Add(x);
        return distinct;
    }

    /// <summary>Тик чоклар: ҳар панель камида <paramref name="bays"/> та грид оралиғини қоплайди,
    /// узунлиги <paramref name="maxLen"/> дан ошса, оралиқ ичида тенг бўлинади.</summary>
    internal static List<double> HorizontalJoints(
        List<double> crossings, double uMin, double uMax, double maxLen, int bays)
    {
        // Walks from uMin towards uMax, placing each joint as far ahead as the bay count and
        // maxLen allow. With grids at 6, 12 and 18 m on a 24 m wall, 2 bays and a 12.5 m maximum,
        // the result is [12 m]; with a 10 m maximum it becomes [6, 12, 18 m].
        var xs = new List<double>();
        double pos = uMin;
        // The guard caps the loop at 10000 steps, so the walk ends even if pos stops advancing.
        int guard = 0;
        while (guard++ < 10000)
        {
            // Only crossings strictly ahead of the current joint count; the 1e-6 ft margin keeps
            // the joint just placed from being picked again.
            var after = crossings.Where(c => c > pos + 1e-6).ToList();

            // far is the crossing that completes the required number of bays, or the wall end when
            // fewer crossings remain ahead.
            double far = after.Count >= bays ? after[bays - 1] : uMax;
            if (far - pos <= maxLen + 1e-6)
            {
                // Reaching the wall end finishes the walk without adding a joint there.
                if (far >= uMax - 1e-6) break;
                xs.Add(far);
                pos = far;
                continue;
            }

            var inside = after.Where(c => c <= pos + maxLen + 1e-6).ToList();
            // When the full bay count is too long, the farthest crossing still within maxLen
            // becomes the joint.
            if (inside.Count > 0)
            {
                pos = inside[inside.Count - 1];
                xs.Add(pos);
            }
            else
            {
                // максимал узунлик ичида грид йўқ — оралиқ тенг бўлинади
                double nextX = after.Count > 0 ? after[0] : uMax;
                // With no grid within maxLen, the distance to the next crossing or to the wall end
                // is split into m equal pieces. For example, 25 m with a 12 m maximum gives m = 3
                // and joints at 8.33 and 16.67 m.
                int m = (int)Math.Ceiling((nextX - pos) / maxLen - 1e-9);
                double ew = (nextX - pos) / Math.Max(1, m);
                for (int i = 1; i < m; i++) xs.Add(pos + ew * i);
                if (nextX >= uMax - 1e-6) break;
                xs.Add(nextX);
                pos = nextX;
            }
        }

        return xs;
    }

    /// <summary>Бўлиш оралиғини (чок кенглигини) API орқали ўрнатишга уриниш.</summary>
    private static void SetDivisionGap(PartMaker maker, double gapFt)
    {
        // Does nothing without a PartMaker or with a zero or negative gap, so the division keeps
        // Revit's default gap.
        if (maker == null || gapFt <= 0.0) return;

        try
        {
            // Looks up a public static PartUtils method by name through reflection, calls it with
            // the maker's document and id, and sets a writable DivisionGap on the returned object.
            // If the method or the property is absent, nothing changes; any exception is
            // swallowed, leaving the default gap.
            var method = typeof(PartUtils).GetMethod("GetPartMakerMethodToDivideVolumeFW",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?
                .Invoke(null, new object[] { maker.Document, maker.Id });
            var prop = method?.GetType().GetProperty("DivisionGap");
            if (prop != null && prop.CanWrite)
                prop.SetValue(method, gapFt);
        }
        catch { }
    }

    /// <summary>Part геометриясидан панель ўлчовлари: узунлик, эни, қалинлик, юза ва марка нуқтаси.</summary>
    private SpPanel Measure(Element part, ElementId wallId, XYZ p0, XYZ d, XYZ n)
    {
        // Returns null for a missing element, for an element without tessellated points and for
        // one whose total solid volume is near zero; callers skip those pieces.
        if (part == null) return null;

        // Extents are measured in the same wall frame ProcessWall uses: u along d, w along n, and
        // z as absolute height.
        double uMin = double.MaxValue, uMax = double.MinValue;
        double zMin = double.MaxValue, zMax = double.MinValue;
        double wMin = double.MaxValue, wMax = double.MinValue;   // девор қалинлиги бўйича
        double volume = 0;
        bool any = false;

        var solids = Solids(part).ToList();
        foreach (var s in solids)
        {
            volume += s.Volume;

            // Tessellating the edges approximates curved edges with points, so the extents
            // describe a bounding box of the Part in the wall frame.
            foreach (Edge e in s.Edges)
                foreach (var pt in e.Tessellate())
                {
                    any = true;
                    var v = pt - p0;

                    double u = v.DotProduct(d);
                    double w = v.DotProduct(n);
                    if (u < uMin) uMin = u;
                    if (u > uMax) uMax = u;
                    if (w < wMin) wMin = w;
                    if (w > wMax) wMax = w;
                    if (pt.Z < zMin) zMin = pt.Z;
                    if (pt.Z > zMax) zMax = pt.Z;
                }
        }

        if (!any || volume < 1e-9) return null;

        double lenFt = uMax - uMin;
        double hFt = zMax - zMin;
        // widFt is the thickness across the wall and serves as the divisor for the face area
        // below.
        double widFt = wMax - wMin;

        // ҳажм / қалинлик = ҳақиқий юза; тўртбурчакдан кичик бўлса — панель кесилган
        double peek = volume / Math.Max(widFt, 1e-9);
        // The 1% tolerance absorbs tessellation and rounding error in full rectangular panels.
        bool cut = peek < lenFt * hFt * 0.99;

        var p = new SpPanel
        {
            Id = part.Id,
            ThickMm = Math.Round(widFt * FtMm),
            AreaM2 = Math.Round(peek * 0.09290304, 2),   // фут² → м²
            Cut = cut,
            // кесилган панелда марка нуқтаси панель ичидан изланади
            Center = cut
                ? SolidPoint(part, p0, d, n, uMin, uMax, zMin, zMax, wMin, wMax)
                : p0 + d * ((uMin + uMax) / 2) + n * ((wMin + wMax) / 2) + XYZ.BasisZ * ((zMin + zMax) / 2),
            Material = MaterialName(part),
            Normal = (_doc.GetElement(wallId) as Wall)?.Orientation ?? n
        };

        // узунлик — катта томон, эни — кичик томон (10 мм гача яхлитланган)
        p.LengthMm = Math.Max(R10(lenFt * FtMm), R10(hFt * FtMm));
        p.WidthMm = Math.Min(R10(lenFt * FtMm), R10(hFt * FtMm));
        p.WallId = wallId;
        // The vertical range is stored on the panel, while Center carries the point used for tags
        // and occlusion.
        p.ZMin = zMin;
        p.ZMax = zMax;
        // Panels get the same mark when their keys match: length, width, thickness and material.
        // Cut panels must also match their area to 0.01 m², while uncut panels leave that part
        // empty. Invariant culture keeps the keys independent of the decimal separator.
        p.Key = string.Join("|",
            p.LengthMm.ToString(CultureInfo.InvariantCulture),
            p.WidthMm.ToString(CultureInfo.InvariantCulture),
            p.ThickMm.ToString(CultureInfo.InvariantCulture),
            p.Material,
            p.Cut ? p.AreaM2.ToString("0.00", CultureInfo.InvariantCulture) : "");
        return p;
    }

    /// <summary>Кесилган панель ичида атрофи ҳам панель ичида бўлган нуқта.</summary>
    private static XYZ SolidPoint(Element part, XYZ p0, XYZ d, XYZ n,
                                  double uMin, double uMax, double zMin, double zMax, double wMin, double wMax)
    {
        // All probe points sit at mid-thickness, which is also the depth of the returned point.
        double w = (wMin + wMax) / 2;
        var solids = Solids(part).ToList();

        // The us fractions run from the middle outward, alternating sides, and the vs fractions
        // are three heights. The first probe that passes wins, so central points are preferred.
        double[] us = { 0.5, 0.15, 0.85, 0.30, 0.70, 0.08, 0.92 };
        double[] vs = { 0.5, 0.30, 0.70 };
        // The neighbourhood checked around a probe is at most 300 mm along the wall and 150 mm in
        // height, but never more than a quarter of the panel's extent.
        double du = Math.Min(300.0 / FtMm, (uMax - uMin) / 4);
        double dz = Math.Min(150.0 / FtMm, (zMax - zMin) / 4);

        foreach (var v in vs)
            foreach (var u in us)
            {
                // uu and zz turn the fractions into frame coordinates inside the panel's bounding
                // box.
                double uu = uMin + (uMax - uMin) * u, zz = zMin + (zMax - zMin) * v;
                if (!Inside(solids, p0, d, n, uu, zz, wMin, wMax)) continue;

                // марка учун атрофдаги тўрт нуқта ҳам панель ичида бўлиши керак
                if (Inside(solids, p0, d, n, uu - du, zz - dz, wMin, wMax) &&
                    Inside(solids, p0, d, n, uu + du, zz - dz, wMin, wMax) &&
                    Inside(solids, p0, d, n, uu - du, zz + dz, wMin, wMax) &&
                    Inside(solids, p0, d, n, uu + du, zz + dz, wMin, wMax))
                    return p0 + d * uu + n * w + XYZ.BasisZ * zz;
            }

        // When no probe passes, the bounding-box centre is used, even though it may fall in an
        // opening.
        return p0 + d * ((uMin + uMax) / 2) + n * w + XYZ.BasisZ * ((zMin + zMax) / 2);
    }

    /// <summary>Қалинлик бўйлаб ўтган чизиқ панель жисмини кесадими.</summary>
    private static bool Inside(List<Solid> solids, XYZ p0, XYZ d, XYZ n, double u, double z, double wMin, double wMax)
    {
        // The probe line crosses the whole thickness and extends 0.1 ft past both faces, so that
        // it starts and ends outside the solid.
        var l = Line.CreateBound(p0 + d * u + XYZ.BasisZ * z + n * (wMin - 0.1),
                                 p0 + d * u + XYZ.BasisZ * z + n * (wMax + 0.1));
        foreach (var s in solids)
        {
            try
            {
                // A probe counts as inside when any solid returns at least one segment of the line
                // lying inside it. Exceptions from one solid are ignored and the next solid is
                // tried.
                var r = s.IntersectWithCurve(l, new SolidCurveIntersectionOptions
                {
                    ResultType = SolidCurveIntersectionMode.CurveSegmentsInside
                });
                if (r != null && r.SegmentCount > 0) return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>10 мм гача яхлитлаш.</summary>
    private static double R10(double mm)
    {
        // Math.Round rounds halves to even by default. So 1195 mm gives 119.5, then 120, then 1200
        // mm, while 1185 mm gives 118.5, then 118, then 1180 mm.
        return Math.Round(mm / 10.0) * 10.0;
    }

    /// <summary>Part материалининг номи.</summary>
    private string MaterialName(Element part)
    {
        try
        {
            // The built-in parameter is parsed from its enum name at runtime. An empty name is
            // returned when that member is absent, the parameter is missing, the id is invalid or
            // any call throws.
            if (Enum.TryParse("DPART_MATERIAL_ID_PARAM", out BuiltInParameter bip))
            {
                var id = part.get_Parameter(bip)?.AsElementId();
                if (id != null && id != ElementId.InvalidElementId)
                    return _doc.GetElement(id)?.Name ?? "";
            }
        }
        catch { }
        return "";
    }

    /// <summary>Бир хил панелларга бир хил марка: ADSK_Позиция, Mark, ADSK_Примечание (RAL) ва
    /// спецификация параметрлари ёзилади.</summary>
    public void AssignMarks(List<SpPanel> panels)
    {
        // Must run before EnsureSchedule, which reuses the template schedule stored here. The
        // prefix is used only when a template was found.
        var schedule = FindTemplateSchedule(out string prefix);
        _templateSchedule = schedule;

        // The PelraRel parameters are bound before any value is written, so WriteSpec can find
        // them on the Parts.
        EnsureSpecParams();

        // бутун панеллар олдин, кейин узунлик, эни ва сони бўйича
        var numbered = panels
            .GroupBy(p => p.Key)
            .Select(g => g.ToList())
            .OrderBy(g => g[0].Cut ? 1 : 0)
            .ThenByDescending(g => g[0].LengthMm)
            .ThenByDescending(g => g[0].WidthMm)
            .ThenByDescending(g => g.Count)
            .ToList();

        // Numbering restarts at 1 on every call, so marks depend only on the list passed in.
        int number = 1;
        foreach (var group in numbered)
        {
            string mark = _s.Prefix + number++;
            foreach (var p in group)
            {
                // Mark is stored on the panel object even when its element no longer exists, so
                // later steps still see the mark.
                p.Mark = mark;
                var e = _doc.GetElement(p.Id);
                if (e == null) continue;

                var pos = e.LookupParameter("ADSK_Позиция");
                // ADSK_Позиция is written only when it exists as a writable text parameter.
                bool hasPos = pos != null && !pos.IsReadOnly && pos.StorageType == StorageType.String;
                if (hasPos)
                    SetString(pos, mark);

                // Mark: ведомость шаблони бўлса — унинг префикси, позиция бўлса — «Панель», акс ҳолда марка
                string content = schedule != null ? prefix
                    : hasPos ? "Панель"
                    : mark;
                SetString(e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK), content);

                // ADSK_Примечание — материал номидаги RAL коди
                var note = e.LookupParameter("ADSK_Примечание");
                // The note receives the RAL code that SpRal finds in the material name, or an
                // empty string when none is found.
                if (note != null && !note.IsReadOnly)
                    SetString(note, SpRal.CodeInName(p.Material) ?? "");

                // Specification values are written even when the position or Mark parameters are
                // missing.
                WriteSpec(e, p);
            }
        }
    }

    /// <summary>PelraRel_* хусусий параметрларини (Parts тоифаси учун) лойиҳага қўшади.</summary>
    public void EnsureSpecParams()
    {
        // The early flag means a second call does nothing, even when the first call failed
        // part-way.
        if (_paramsReady) return;
        _paramsReady = true;

        var wanted = new List<KeyValuePair<string, ForgeTypeId>>
        {
            new(PDesignation, SpecTypeId.String.Text),
            new(PGroup,       SpecTypeId.String.Text),
            new(PMass,        SpecTypeId.Number),
            new(PArea,        SpecTypeId.Number),
        };
        // Names already bound in the project are removed from the list, so existing definitions
        // are never bound again.
        wanted.RemoveAll(kv => ParamId(kv.Key) != ElementId.InvalidElementId);
        if (wanted.Count == 0) return;

        var app = _doc.Application;
        string old = app.SharedParametersFilename;
        // Uses a fixed file in the temp folder, creating it empty when it does not exist;
        // definitions created earlier in it are found again by name.
        string path = Path.Combine(Path.GetTempPath(), "PelraRel_sendvich_params.txt");
        try
        {
            // вақтинча Shared параметрлар файли, кейин асл файл қайтарилади
            if (!File.Exists(path)) File.WriteAllText(path, "");
            // The application's shared parameter file is switched to the temp file only for the
            // duration of this method; the finally block restores it.
            app.SharedParametersFilename = path;
            var def = app.OpenSharedParameterFile();
            if (def == null) return;

            // Reuses the PelraRel group when it exists, and otherwise creates it.
            var group = def.Groups["PelraRel"] ?? def.Groups.Create("PelraRel");

            var cats = _doc.Application.Create.NewCategorySet();
            // The bindings target only the Parts category, which is what the schedules and tags
            // work on.
            cats.Insert(Category.GetCategory(_doc, BuiltInCategory.OST_Parts));

            foreach (var kv in wanted)
            {
                var def2 = group.Definitions[kv.Key] ??
                           group.Definitions.Create(new ExternalDefinitionCreationOptions(kv.Key, kv.Value));
                // Each definition becomes an instance parameter under the Data group. If one
                // binding throws, the catch leaves the bindings already made in place.
                _doc.ParameterBindings.Insert(def2,
                    _doc.Application.Create.NewInstanceBinding(cats),
                    GroupTypeId.Data);
            }
        }
        catch { }
        finally
        {
            // A null original path is restored as an empty string, and a failure while restoring
            // is ignored.
            try { app.SharedParametersFilename = old ?? ""; } catch { }
        }
    }

    /// <summary>Панелга обозначение, наименование, масса ва юзани ёзади.</summary>
    private void WriteSpec(Element e, SpPanel p)
    {
        // The area comes from the rounded length and width rather than the measured area. For
        // example, 6000×1190 mm gives 7.14 m², and the mass is 7.14 × the catalogue mass per m²,
        // rounded to 0.1.
        double m2 = p.LengthMm * p.WidthMm / 1e6;
        SetString(e.LookupParameter(PDesignation), SpCatalog.Designation(p.LengthMm, p.WidthMm, p.ThickMm));
        SetString(e.LookupParameter(PGroup), SpCatalog.GroupName(p.ThickMm));
        SetDouble(e.LookupParameter(PMass), Math.Round(m2 * SpCatalog.MassPerM2(p.ThickMm), 1));
        SetDouble(e.LookupParameter(PArea), Math.Round(m2, 2));
    }

    private static void SetDouble(Parameter prm, double value)
    {
        // Missing, read-only or non-Double parameters are skipped, and a failed Set is ignored, so
        // a single bad parameter never stops marking.
        if (prm == null || prm.IsReadOnly || prm.StorageType != StorageType.Double) return;
        try { prm.Set(value); } catch { }
    }

    private static void SetString(Parameter prm, string value)
    {
        // Same rule for text parameters: only a writable String parameter is set, and failures are
        // ignored.
        if (prm == null || prm.IsReadOnly || prm.StorageType != StorageType.String) return;
        try { prm.Set(value); } catch { }
    }

    /// <summary>Лойиҳадаги сэндвич-панель ведомостини излайди: Parts тоифаси, Mark бўйича
    /// «бошланади» фильтри — шу фильтр қиймати префикс бўлади.</summary>
    private ViewSchedule FindTemplateSchedule(out string prefix)
    {
        // Candidates are non-template schedules whose name contains the substring, ignoring case,
        // excluding the engine's own schedule, tried shortest name first.
        prefix = null;
        var catId = new ElementId(BuiltInCategory.OST_Parts);
        var markParam = new ElementId(BuiltInParameter.ALL_MODEL_MARK);

        foreach (var sc in new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                     .Where(v => !v.IsTemplate && v.Name != ScheduleName &&
                                 v.Name.IndexOf("сэндвич", StringComparison.OrdinalIgnoreCase) >= 0)
                     .OrderBy(v => v.Name.Length))
        {
            var def = sc.Definition;
            // Only schedules of the Parts category qualify.
            if (def.CategoryId != catId) continue;
            foreach (var f in def.GetFilters())
            {
                // The first BeginsWith filter on the Mark field with a non-empty text value gives
                // the prefix and selects this schedule.
                if (def.GetField(f.FieldId).ParameterId != markParam) continue;
                if (f.FilterType != ScheduleFilterType.BeginsWith || !f.IsStringValue) continue;
                var v = f.GetStringValue();
                if (string.IsNullOrEmpty(v)) continue;
                prefix = v;
                return sc;
            }
        }
        prefix = null;
        return null;
    }

    /// <summary>Панеллар ведомости: шаблон бўлса — уни позиция бўйича гуруҳлайди,
    /// акс ҳолда ўз ведомостини топади ёки яратади.</summary>
    public ViewSchedule EnsureSchedule()
    {
        // The specification is created first and any exception from it is ignored, so this panel
        // schedule is still produced.
        try { EnsureSpecSchedule(); } catch { }

        // With a template, only a position grouping is added and no new schedule is created.
        if (_templateSchedule != null)
        {
            EnsurePositionGrouping(_templateSchedule);
            return _templateSchedule;
        }

        var exist = new FilteredElementCollector(_doc)
            .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
            .FirstOrDefault(v => !v.IsTemplate && v.Name == ScheduleName);
        // An existing schedule with the engine's name is returned unchanged, even if its fields
        // differ.
        if (exist != null) return exist;

        var vs = ViewSchedule.CreateSchedule(_doc, new ElementId(BuiltInCategory.OST_Parts));
        try { vs.Name = ScheduleName; } catch { }

        var def = vs.Definition;
        var all = def.GetSchedulableFields();

        // AddField returns null when the position parameter is not bound or not schedulable.
        var fPos = AddField(def, all, ParamId("ADSK_Позиция"));
        var fMark = AddField(def, all, new ElementId(BuiltInParameter.ALL_MODEL_MARK));

        // Part ўлчовлари
        foreach (var name in new[] { "DPART_LENGTH_COMPUTED", "DPART_HEIGHT_COMPUTED", "DPART_AREA_COMPUTED" })
        {
            if (Enum.TryParse(name, out BuiltInParameter bip))
                AddField(def, all, new ElementId(bip));
        }

        // The Count field gives the number of pieces in each row once itemising is off.
        var counted = all.FirstOrDefault(f => f.FieldType == ScheduleFieldType.Count);
        if (counted != null) def.AddField(counted);

        // Sorting and filtering use the position field when it exists, because AssignMarks then
        // writes the mark there and writes a fixed word to Mark.
        var key = fPos ?? fMark;
        if (key != null)
        {
            def.AddSortGroupField(new ScheduleSortGroupField(key.FieldId));
            // The BeginsWith filter on the settings prefix keeps only panels marked by the engine;
            // if adding it throws, the schedule has no filter.
            try { def.AddFilter(new ScheduleFilter(key.FieldId, ScheduleFilterType.BeginsWith, _s.Prefix)); }
            catch { }
        }

        // позиция бўлса, Mark устуни яширилади
        if (fPos != null && fMark != null) fMark.IsHidden = true;

        // Non-itemised rows merge panels with the same sort value, so each mark shows as one row
        // with its count.
        def.IsItemized = false;
        def.ShowGrandTotal = true;
        def.ShowGrandTotalCount = true;
        return vs;
    }

    /// <summary>Сэндвич-панеллар спецификацияси: гуруҳ (наименование) бўйича сарлавҳа,
    /// позиция, обозначение, сони, масса, юза ва изоҳ.</summary>
    public ViewSchedule EnsureSpecSchedule()
    {
        var exist = new FilteredElementCollector(_doc)
            .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
            .FirstOrDefault(v => !v.IsTemplate && v.Name == SpecName);
        // An existing specification is returned as it is, and nothing is changed in it.
        if (exist != null) return exist;

        var posId = ParamId("ADSK_Позиция");
        // Without the position and designation bindings, no specification is created and null is
        // returned.
        if (posId == ElementId.InvalidElementId || ParamId(PDesignation) == ElementId.InvalidElementId)
            return null;   // керакли параметрлар йўқ

        var vs = ViewSchedule.CreateSchedule(_doc, new ElementId(BuiltInCategory.OST_Parts));
        try { vs.Name = SpecName; } catch { }

        var def = vs.Definition;
        var all = def.GetSchedulableFields();

        var fGroup = AddField(def, all, ParamId(PGroup));
        var fPos = AddField(def, all, posId);
        var fDesig = AddField(def, all, ParamId(PDesignation));
        var fCount = all.FirstOrDefault(f => f.FieldType == ScheduleFieldType.Count);
        // AddField matches by parameter id, so the Count field, which has no parameter, is added
        // directly.
        var fQty = fCount != null ? def.AddField(fCount) : null;
        var fMass = AddField(def, all, ParamId(PMass));
        var fArea = AddField(def, all, ParamId(PArea));
        var fNote = AddField(def, all, ParamId("ADSK_Примечание"));

        // устун сарлавҳалари
        Heading(fPos, "Марка, поз.");
        Heading(fDesig, "Обозначение");
        Heading(fQty, "Кол., шт.");
        Heading(fMass, "Масса, кг");
        Heading(fArea, "Площадь, м²");
        Heading(fNote, "Примечание");

        // масса ва юза йиғиндиси
        Totals(fMass);
        Totals(fArea);

        // устун кенглиги (мм)
        Width(fPos, 20);
        Width(fDesig, 65);
        Width(fQty, 15);
        Width(fMass, 20);
        Width(fArea, 20);
        Width(fNote, 25);

        // The group field is hidden as a column and shown as a sort header, so each thickness
        // group gets its own titled block.
        if (fGroup != null)
        {
            fGroup.IsHidden = true;   // гуруҳ устун эмас, сарлавҳа сифатида кўринади
            var sg = new ScheduleSortGroupField(fGroup.FieldId) { ShowHeader = true };
            def.AddSortGroupField(sg);
        }

        if (fPos != null)
        {
            // Sorting by position inside each group and filtering by the prefix mirror the panel
            // schedule.
            def.AddSortGroupField(new ScheduleSortGroupField(fPos.FieldId));
            try { def.AddFilter(new ScheduleFilter(fPos.FieldId, ScheduleFilterType.BeginsWith, _s.Prefix)); }
            catch { }
        }

        // Not itemised, with grand totals, title and count shown; the title text is set only if
        // Revit accepts it.
        def.IsItemized = false;
        def.ShowGrandTotal = true;
        def.ShowGrandTotalTitle = true;
        def.ShowGrandTotalCount = true;
        try { def.GrandTotalTitle = "Итого:"; } catch { }

        return vs;
    }

    private static void Heading(ScheduleField f, string text)
    {
        // Null fields are ignored and a rejected heading is left as it was.
        if (f == null) return;
        try { f.ColumnHeading = text; } catch { }
    }

    private static void Width(ScheduleField f, double mm)
    {
        if (f == null) return;
        // For example, 20 mm becomes about 0.0656 ft.
        try { f.GridColumnWidth = mm / FtMm; } catch { }
    }

    private static void Totals(ScheduleField f)
    {
        if (f == null) return;
        // Null fields are ignored and a failure leaves the column's display type unchanged.
        try { f.DisplayType = ScheduleFieldDisplayType.Totals; } catch { }
    }

    /// <summary>Шаблон ведомостда ADSK_Позиция бўйича гуруҳлаш биринчи ўринда бўлмаса, қўшади
    /// (тўртта гуруҳлаш бўлса, биринчиси олиб ташланади).</summary>
    private void EnsurePositionGrouping(ViewSchedule vs)
    {
        try
        {
            // Does nothing when the project has no position binding or the template has no
            // position field.
            var def = vs.Definition;
            var posId = ParamId("ADSK_Позиция");
            if (posId == ElementId.InvalidElementId) return;

            ScheduleField posField = null;
            for (int i = 0; i < def.GetFieldCount(); i++)
            {
                var f = def.GetField(i);
                if (f.ParameterId != posId) continue;
                posField = f;
                break;
            }
            if (posField == null) return;

            // позиция бўйича гуруҳлаш аллақачон бор
            for (int i = 0; i < def.GetSortGroupFieldCount(); i++)
                if (def.GetSortGroupField(i).FieldId == posField.FieldId) return;

            // When four sort/group fields already exist, the first is removed before position is
            // inserted at the top.
            if (def.GetSortGroupFieldCount() >= 4) def.RemoveSortGroupField(0);

            // Inserting at index 0 makes position the first sort and grouping key of the template.
            def.InsertSortGroupField(new ScheduleSortGroupField(posField.FieldId), 0);
        }
        catch { }
    }

    /// <summary>Лойиҳага боғланган параметрнинг номи бўйича id'си.</summary>
    private ElementId ParamId(string name)
    {
        // Returns the id of the first bound InternalDefinition with this exact name, or
        // InvalidElementId when none is found.
        var it = _doc.ParameterBindings.ForwardIterator();
        while (it.MoveNext())
        {
            if (it.Key is InternalDefinition d && d.Name == name)
                return d.Id;
        }
        return ElementId.InvalidElementId;
    }

    private static ScheduleField AddField(ScheduleDefinition def,
                                          IList<SchedulableField> all, ElementId paramId)
    {
        // Prefers the instance version of the field and falls back to any field with the same
        // parameter. Returns null when nothing matches or when adding throws.
        if (paramId == null || paramId == ElementId.InvalidElementId) return null;
        var sf = all.FirstOrDefault(f => f.FieldType == ScheduleFieldType.Instance && f.ParameterId == paramId)
              ?? all.FirstOrDefault(f => f.ParameterId == paramId);
        if (sf == null) return null;
        try { return def.AddField(sf); }
        catch { return null; }
    }

    // ------------------------------------------------------------ маркалар

    /// <summary>Фасад ёки разрезда кўринадиган панелларга марка қўяди; жойида турган эски маркалар
    /// сақланади, қолганлари ўчирилади. Шу йўналишдаги бошқа кўринишдан маркалар нусха олинади.</summary>
    public int TagInView(View view, List<SpPanel> panels, out string note)
    {
        // Only non-template elevation and section views are tagged; for any other view note
        // explains the reason and 0 is returned.
        note = null;
        if (view == null || view.IsTemplate ||
            (view.ViewType != ViewType.Elevation && view.ViewType != ViewType.Section))
        {
            note = "Тег қўйилмади: актив кўриниш фасад ёки разрез эмас.";
            return 0;
        }

        // марка оиласи: Part марказлари, бўлмаса мультикатегория
        var symbols = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_PartTags).Cast<FamilySymbol>().ToList();
        var fam = symbols.FirstOrDefault(f => f.Name.IndexOf("Позиция", StringComparison.OrdinalIgnoreCase) >= 0)
               ?? symbols.FirstOrDefault(f => f.Name.IndexOf("Марка", StringComparison.OrdinalIgnoreCase) >= 0)
               ?? symbols.FirstOrDefault();
        var typeId = fam?.Id;
        if (typeId == null || typeId == ElementId.InvalidElementId)
        {
            // Without Part tags, a multi-category tag type is used, preferring one whose name
            // contains Позиция.
            var multi = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_MultiCategoryTags).Cast<FamilySymbol>().ToList();
            var f = multi.FirstOrDefault(x => x.Name.IndexOf("Позиция", StringComparison.OrdinalIgnoreCase) >= 0) ?? multi.FirstOrDefault();
            typeId = f?.Id;
        }
        if (typeId == null || typeId == ElementId.InvalidElementId)
        {
            note = "Тег қўйилмади: лойиҳада «Марки частей» (Part Tag) ёки мультикатегория марка оиласи йўқ.";
            return 0;
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();

        // ViewDirection points towards the viewer, so a wall whose exterior faces the viewer has a
        // normal close to it.
        var mirror = view.ViewDirection;

        // Regenerating first lets the view collector see Parts created in this transaction.
        _doc.Regenerate();

        // A collector scoped to the view returns only the Parts visible in it.
        var shown = new HashSet<ElementId>(
            new FilteredElementCollector(_doc, view.Id).OfCategory(BuiltInCategory.OST_Parts).ToElementIds());
        Lap("кўринадиган панеллар", sw);

        var visibility = new Dictionary<ElementId, SpPanel>();
        foreach (var p in panels)
        {
            // Each panel is considered once, even when the list contains it twice.
            if (!shown.Contains(p.Id) || visibility.ContainsKey(p.Id)) continue;
            // A dot product of at least 0.9 means the wall faces within about 26° of the viewer.
            if (p.Normal != null && p.Normal.DotProduct(mirror) < 0.9) continue;   // кўринишга қарамаган девор
            if (Occluded(p, mirror)) continue;
            visibility[p.Id] = p;
        }
        Lap("яширин панеллар", sw);

        // фақат сэндвич-панелларнинг маркалари кўриб чиқилади
        var partIds = new HashSet<ElementId>(panels.Select(x => x.Id));

        var marks = new FilteredElementCollector(_doc, view.Id).OfClass(typeof(IndependentTag))
            .Cast<IndependentTag>().ToList();

        // жойида турган (тури тўғри, панель марказида) марка сақланади, қолганлари ўчирилади
        var kept = new Dictionary<ElementId, ElementId>();
        var discard = new List<ElementId>();
        foreach (var tag in marks)
        {
            ElementId target;
            // Takes the first tagged element that is one of the panels; tags that cannot report
            // their elements are skipped.
            try { target = tag.GetTaggedLocalElementIds().FirstOrDefault(partIds.Contains); }
            catch { continue; }
            if (target == null || target == ElementId.InvalidElementId) continue;

            bool stays = false;
            // A tag stays only when its panel is visible here, no other tag of that panel has been
            // kept and its type matches the selected tag type.
            if (visibility.TryGetValue(target, out var p) && !kept.ContainsKey(target) &&
                tag.GetTypeId() == typeId)
            {
                try
                {
                    // The offset along the view direction is removed, so only the on-screen
                    // distance counts; it must be under 0.5 ft, about 152 mm.
                    var off = tag.TagHeadPosition - p.Center;
                    off -= mirror.Multiply(off.DotProduct(mirror));
                    stays = off.GetLength() < 0.5;
                }
                catch { }
            }

            if (stays) kept[target] = tag.Id;
            else discard.Add(tag.Id);
        }

        // Deletes moved, duplicate and wrong-type tags, and tags on panels that are no longer
        // visible or that face away.
        if (discard.Count > 0)
            _doc.Delete(discard);
        Lap("эски маркалар", sw);

        int existing = kept.Count;
        var pending = visibility.Values.Where(p => !kept.ContainsKey(p.Id)).ToList();
        // When every visible panel already has a tag, only the kept count is returned.
        if (pending.Count == 0) return existing;

        // шу йўналишдаги бошқа кўринишдан маркалар нусхаси
        var axis = $"{Math.Round(mirror.X, 3)}|{Math.Round(mirror.Y, 3)}|{Math.Round(mirror.Z, 3)}";
        // Copying is tried only from a different, earlier view with the same direction.
        if (_twins.TryGetValue(axis, out var twin) && twin.View.Id != view.Id)
        {
            var take = pending.Where(p => twin.TagOf.ContainsKey(p.Id)).Select(p => twin.TagOf[p.Id]).ToList();
            if (take.Count > 0)
            {
                try
                {
                    // Copying is all or nothing. A partial copy is deleted, and all pending panels
                    // then get new tags.
                    var copies = ElementTransformUtils.CopyElements(twin.View, take, view, Transform.Identity, new CopyPasteOptions());
                    if (copies != null && copies.Count == take.Count)
                    {
                        existing += copies.Count;
                        // After a full copy, the panels covered by the twin are no longer pending,
                        // and the rest get new tags below.
                        pending = pending.Where(p => !twin.TagOf.ContainsKey(p.Id)).ToList();
                    }
                    else if (copies != null && copies.Count > 0)
                        _doc.Delete(copies);
                }
                catch { }
            }
            Lap("нусха", sw);
        }

        var created = new Dictionary<ElementId, ElementId>();
        foreach (var p in pending)
        {
            try
            {
                // Each new tag has no leader, is horizontal and sits at the panel's Center; panels
                // whose tag fails are skipped.
                var tag = IndependentTag.Create(_doc, typeId, view.Id, new Reference(_doc.GetElement(p.Id)),
                    false, TagOrientation.Horizontal, p.Center);
                created[p.Id] = tag.Id;
                if (created.Count == 1) Lap("биринчи марка", sw);
            }
            catch { }
        }
        Lap("марка яратиш", sw);

        // шу йўналиш учун биринчи кўриниш эслаб қолинади
        if (!_twins.ContainsKey(axis) && created.Count > 0)
        {
            var full = new Dictionary<ElementId, ElementId>(kept);
            foreach (var kv in created) full[kv.Key] = kv.Value;
            _twins[axis] = new Twin { View = view, TagOf = full };
        }

        // The total counts kept, copied and newly created tags.
        return existing + created.Count;
    }

    private void Lap(string name, System.Diagnostics.Stopwatch sw)
    {
        // Adds the time since the last lap to this stage's total and restarts the watch, so equal
        // labels add up across calls.
        _times[name] = _times.TryGetValue(name, out var v) ? v + sw.ElapsedMilliseconds : sw.ElapsedMilliseconds;
        sw.Restart();
    }

    /// <summary>Босқичлар бўйича сарфланган вақт (сония).</summary>
    public string TimingReport() =>
        string.Join(", ", _times.Select(kv => kv.Key + " " + (kv.Value / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " с"));

    private List<Blocker> Blockers()
    {
        // Collects every wall in the model, including the one the panel belongs to, which Occluded
        // skips by id.
        if (_blockers != null) return _blockers;
        _blockers = new List<Blocker>();
        foreach (Wall w in new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>())
        {
            var curve = (w.Location as LocationCurve)?.Curve;
            var bb = w.get_BoundingBox(null);
            // Walls without a location curve or bounding box cannot block and are skipped.
            if (curve == null || bb == null) continue;

            IList<XYZ> pts;
            // A line gives one segment; a tessellated curve with k points gives k−1 segments.
            if (curve is Line) pts = new List<XYZ> { curve.GetEndPoint(0), curve.GetEndPoint(1) };
            else pts = curve.Tessellate();

            for (int i = 0; i + 1 < pts.Count; i++)
                _blockers.Add(new Blocker
                {
                    Id = w.Id,
                    Ax = pts[i].X, Ay = pts[i].Y,
                    Bx = pts[i + 1].X, By = pts[i + 1].Y,
                    Half = w.Width / 2,
                    ZMin = bb.Min.Z, ZMax = bb.Max.Z
                });
        }
        return _blockers;
    }

    /// <summary>Панел марказидан кўрувчи томон (план бўйича) бошқа девор тўсадими.</summary>
    private bool Occluded(SpPanel p, XYZ view)
    {
        // Casts a ray in plan from the panel centre towards the viewer and reports whether another
        // wall's segment is crossed.
        var c = p.Center;
        if (c == null) return false;
        double vx = view.X, vy = view.Y;
        double vl = Math.Sqrt(vx * vx + vy * vy);
        // A vertical view direction has no plan component, so nothing is treated as occluded.
        if (vl < 1e-6) return false;
        vx /= vl;
        vy /= vl;

        foreach (var b in Blockers())
        {
            // The panel's own wall is always crossed by the ray and is ignored.
            if (b.Id == p.WallId) continue;
            // Walls whose bounding box does not reach the centre's height are ignored.
            if (c.Z < b.ZMin || c.Z > b.ZMax) continue;

            double sx = b.Bx - b.Ax, sy = b.By - b.Ay;
            double den = vx * sy - vy * sx;
            // den is the 2D cross product of the ray and segment directions; near zero means they
            // are parallel.
            if (Math.Abs(den) < 1e-9) continue;

            double ox = b.Ax - c.X, oy = b.Ay - c.Y;
            // Solves c + r·v = A + t·s with Cramer's rule; r is the distance along the ray towards
            // the viewer, in feet.
            double r = (ox * sy - oy * sx) / den;  // панелдан девоигача масофа
            double t = (ox * vy - oy * vx) / den;  // девор сегментидаги параметр
            // The hit must lie between the segment's endpoints.
            if (t < 0 || t > 1) continue;
            // Hits behind the panel, or within the blocker's half-width plus 0.05 ft, are ignored
            // so that walls joined at the panel do not hide it. For example, with Half = 0.49 ft a
            // hit at r = 0.4 ft is ignored, while one at r = 3 ft occludes the panel.
            if (r <= b.Half + 0.05) continue;

            return true;
        }
        return false;
    }

    // ------------------------------------------------------------ материал (RAL)

    /// <summary>«Сэндвич-панель RAL ...» материалини топади ёки яратади (асос материалдан нусха)
    /// ва рангини ҳамда яхлит тўлдириш намунасини ўрнатади.</summary>
    public ElementId EnsureRalMaterial(RalColor ral, ElementId baseMaterialId)
    {
        // The name is built from the RAL code, so calling again with the same code finds and
        // updates the same material.
        string name = "Сэндвич-панель " + ral.Code;
        var existing = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>()
            .FirstOrDefault(m => m.Name == name);

        Material mat;
        if (existing != null)
        {
            mat = existing;
        }
        else
        {
            // A new material copies the base material when one is given and valid, and otherwise
            // starts from a fresh material.
            var src = baseMaterialId != null && baseMaterialId != ElementId.InvalidElementId
                ? _doc.GetElement(baseMaterialId) as Material
                : null;
            mat = src != null
                ? src.Duplicate(name)
                : _doc.GetElement(Material.Create(_doc, name)) as Material;
        }

        // The colour is set every time, even for an existing material.
        var rgb = new Autodesk.Revit.DB.Color(ral.R, ral.G, ral.B);
        mat.Color = rgb;

        // The surface foreground pattern is set only when a solid drafting fill exists, using the
        // same colour.
        var solid = SolidFillId();
        if (solid != null && solid != ElementId.InvalidElementId)
        {
            mat.SurfaceForegroundPatternId = solid;
            mat.SurfaceForegroundPatternColor = rgb;
        }
        return mat.Id;
    }

    private ElementId SolidFillId()
    {
        var f = new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>()
            .FirstOrDefault(x => x.GetFillPattern().IsSolidFill &&
                                 x.GetFillPattern().Target == FillPatternTarget.Drafting);
        // Returns the first solid drafting fill found, or InvalidElementId when there is none.
        return f?.Id ?? ElementId.InvalidElementId;
    }

    /// <summary>Part'ларга материал беради: аввал «асл материал бўйича» ўчирилади, кейин материал ёзилади.
    /// Қайтаради: материал берилган Part'лар сони.</summary>
    public int ApplyMaterial(IEnumerable<ElementId> partIds, ElementId materialId)
    {
        var ids = partIds.ToList();

        // Both built-in parameters are parsed by enum name at runtime.
        Enum.TryParse("DPART_MATERIAL_BY_ORIGINAL", out BuiltInParameter bpOrig);
        Enum.TryParse("DPART_MATERIAL_ID_PARAM", out BuiltInParameter bpMat);

        // The first pass turns off material-by-original on every Part, because only then can the
        // material parameter be written.
        foreach (var id in ids)
        {
            var el = _doc.GetElement(id);
            var prm = el?.get_Parameter(bpOrig);
            if (prm != null && !prm.IsReadOnly && prm.AsInteger() != 0)
                prm.Set(0);
        }

        // Regenerate applies the flag changes before the material is set.
        _doc.Regenerate();

        int done = 0;
        foreach (var id in ids)
        {
            var prm = _doc.GetElement(id)?.get_Parameter(bpMat);
            // Set returns false when it fails, so done counts only the Parts whose material
            // actually changed.
            if (prm != null && !prm.IsReadOnly && prm.Set(materialId)) done++;
        }
        return done;
    }

    /// <summary>Моделдаги Part'ли тўғри деворлардан барча панелларни ўлчаб йиғади.</summary>
    public List<SpPanel> CollectModelPanels()
    {
        var list = new List<SpPanel>();
        foreach (Wall w in new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>())
        {
            // Only walls that already have Parts are read; nothing is created or divided here.
            if (!PartUtils.HasAssociatedParts(_doc, w.Id)) continue;

            if (w.Location is not LocationCurve { Curve: Line ln }) continue;

            // Uses the same wall frame as ProcessWall, so the measurements and keys match those
            // from splitting.
            var x0 = new XYZ(ln.GetEndPoint(0).X, ln.GetEndPoint(0).Y, 0);
            var d = (new XYZ(ln.GetEndPoint(1).X, ln.GetEndPoint(1).Y, 0) - x0).Normalize();
            var n = d.CrossProduct(XYZ.BasisZ).Normalize();

            foreach (var pid in LeafParts(w.Id))
            {
                var p = Measure(_doc.GetElement(pid), w.Id, x0, d, n);
                if (p != null) list.Add(p);
            }
        }
        return list;
    }

    /// <summary>Part манбалари бўйлаб юқорига чиқиб, асл деворни топади.</summary>
    public Wall HostWall(Element part)
    {
        // Climbs through at most 20 source levels, following the first source link that has a host
        // id at each level.
        Element cur = part;
        for (int i = 0; i < 20 && cur is Part p; i++)
        {
            ElementId host = ElementId.InvalidElementId;
            foreach (var l in p.GetSourceElementIds())
            {
                host = l.HostElementId;
                if (host != ElementId.InvalidElementId) break;
            }
            // Returns null when a Part has no source link with a valid host id.
            if (host == ElementId.InvalidElementId) return null;
            cur = _doc.GetElement(host);
        }
        // Returns null when the element reached is not a wall, including when a Part remains after
        // 20 steps.
        return cur as Wall;
    }

    /// <summary>Девор турининг энг қалин қатлами материали.</summary>
    public static ElementId WallCoreMaterial(Wall w)
    {
        try
        {
            // Returns InvalidElementId when the wall type has no compound structure or no layers,
            // or when a call throws.
            var cs = w?.WallType?.GetCompoundStructure();
            if (cs == null) return ElementId.InvalidElementId;
            // When two layers tie for the largest width, OrderByDescending keeps their order and
            // the first one is taken.
            return cs.GetLayers()
                     .OrderByDescending(l => l.Width)
                     .FirstOrDefault()?.MaterialId ?? ElementId.InvalidElementId;
        }
        catch { return ElementId.InvalidElementId; }
    }

    /// <summary>Барча фасадларда ва актив кўринишда (шаблони билан) фақат Part'ларни кўрсатади ва
    /// Parts тоифасини очади. Қайтаради: ўзгартирилган кўринишлар сони.</summary>
    public int ShowPartsInElevations(View active)
    {
        // Takes every non-template elevation, plus the active view whatever its type.
        var views = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate && (v.ViewType == ViewType.Elevation ||
                                          (active != null && v.Id == active.Id))).ToList();
        var changed = new HashSet<ElementId>();

        var catId = new ElementId(BuiltInCategory.OST_Parts);

        foreach (var v in views)
        {
            var tid = v.ViewTemplateId;
            var tmpl = tid != ElementId.InvalidElementId ? _doc.GetElement(tid) as View : null;
            // The template is handled before the view, because the template may control these
            // settings; failures on either are ignored.
            var tryTargets = tmpl != null ? new[] { tmpl, v } : new[] { v };
            foreach (var target in tryTargets)
            {
                // A template shared by several views is changed and counted only once.
                if (changed.Contains(target.Id)) continue;

                bool did = false;
                try
                {
                    // Sets the view to show Parts only, hiding the walls the Parts came from.
                    if (target.PartsVisibility != PartsVisibility.ShowPartsOnly)
                    {
                        target.PartsVisibility = PartsVisibility.ShowPartsOnly;
                        did = true;
                    }
                }
                catch { }

                try
                {
                    // The Parts category is unhidden only where Revit allows hiding it.
                    if (target.CanCategoryBeHidden(catId) && target.GetCategoryHidden(catId))
                    {
                        target.SetCategoryHidden(catId, false);
                        did = true;
                    }
                }
                catch { }

                // The result counts distinct views and templates that changed, not the elevations
                // found.
                if (did) changed.Add(target.Id);
            }
        }
        return changed.Count;
    }

    // ------------------------------------------------------------ геометрия

    /// <summary>Элементнинг ҳажмли жисмлари (инстанс ичидагилари ҳам).</summary>
    private static IEnumerable<Solid> Solids(Element e)
    {
        // Fine detail is requested so that the solids match what is drawn in the views.
        var opt = new Options { DetailLevel = ViewDetailLevel.Fine };
        var g = e.get_Geometry(opt);
        if (g == null) yield break;

        foreach (GeometryObject go in g)
        {
            // Solids under about 1e-9 cubic feet are dropped, both directly and inside instances.
            if (go is Solid s && s.Volume > 1e-9) { yield return s; continue; }

            // Instance geometry is returned already transformed to model coordinates, so all
            // points share one frame.
            if (go is GeometryInstance gi)
                foreach (GeometryObject sub in gi.GetInstanceGeometry())
                    if (sub is Solid s2 && s2.Volume > 1e-9) yield return s2;
        }
    }

    private static IEnumerable<XYZ> Points(Element e)
    {
        // Corners shared by several edges are returned once per edge; only the extents computed
        // from them matter.
        foreach (Solid s in Solids(e))
            foreach (Edge ed in s.Edges)
                foreach (var pt in ed.Tessellate())
                    yield return pt;
    }

    /// <summary>
    /// Uses the type name, or a fallback word when there is no type, followed by the element id in
    /// brackets, for example "Type [12345]".
    /// </summary>
    internal static string WallName(Wall w) =>
        (w.WallType?.Name ?? "Девор") + " [" + w.Id + "]";
}
