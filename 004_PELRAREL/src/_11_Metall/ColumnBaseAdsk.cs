/*
 * Places an ADSK-family column base (base plate, traverses, ribs and anchor bolts) from a computed
 * BasePlateResult, and adds fillet welds as solid geometry. Build reads the result and section
 * from SteelBuild and activates the plate and anchor symbols. It generates the welds, then places
 * every part through Plate or NewFamilyInstance. All parts share one SketchPlane cache keyed by
 * elevation, and each is tagged through Common and given a mass through c.W.AddExternal. Build
 * dereferences the symbols with !, so callers must first get true from Available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Steel;
using PelraRel.Steel.Calc;

namespace PelraRel._11_Metall;

/// <summary>
/// Устун асосини ADSK оилалари билан қуриш: пластина, траверсалар, қовурғалар ва анкерлар
/// ADSK_Лист_Прокат ва ADSK_БолтФундаментный оилаларидан, пайвандлар геометрия сифатида.
/// </summary>
internal static class ColumnBaseAdsk
{
    /// <summary>
    /// Tried in order by Symbol, so the first name found in the document wins.
    /// </summary>
    internal static readonly string[] PlateFamilies =
        {"ADSK_Лист_Прокат_ГОСТ 19903-2015_v4", "ADSK_Лист_Прокат_ГОСТ 19903-2015_v3", "ADSK_Лист_Прокат_ГОСТ 19903-2015_v2"};
    private static readonly string[] AnchorFamilies = { "ADSK_БолтФундаментный_Тип 1_ГОСТ 24379.1-2012" };

    /// <summary>
    /// True only when both a plate family and an anchor family are loaded.
    /// </summary>
    public static bool Available(Document doc) =>
        Symbol(doc, PlateFamilies) != null && Symbol(doc, AnchorFamilies) != null;

    /// <summary>CalcColumnBase натижасини ADSK оила экземплярлари ва пайвандлар билан қуриш.</summary>
    public static void Build(SteelBuild c, SteelMember col)
    {
        BasePlateResult r = c.Calc;
        ColumnSection sec = c.CalcSection;
        Document doc = c.Doc;
        FamilySymbol plate = Symbol(doc, PlateFamilies)!;
        FamilySymbol anchor = Symbol(doc, AnchorFamilies)!;
        if (!plate.IsActive) plate.Activate();
        if (!anchor.IsActive) anchor.Activate();

        // ey is ex turned 90° in plan (Z × ex), so ex, ey and up form the local frame of the base.
        XYZ o = c.BaseOrigin, ex = c.BaseEx, ey = XYZ.BasisZ.CrossProduct(ex).Normalize();
        XYZ up = XYZ.BasisZ;
        double W = r.PlateL, D = r.PlateB, P = r.PlateT;
        string grade = c.S.SteelGrade;
        // Welds are built before the plates and use the same frame and result, so their positions
        // must follow the same offsets as the parts below.
        Welds(c, o, ex, ey, sec, r);

        // Shared by every placement in this call so that parts at the same elevation reuse one
        // SketchPlane.
        var planes = new Dictionary<long, SketchPlane>();

        // асос пластинаси
        Plate(c, plate, planes, o - ex * Mm.ToFt(W / 2) - up * Mm.ToFt(P / 2), ex, W, D, P, false, grade,
            $"Пластина базаси Пл {Mm.F(P)}×{Mm.F(Math.Min(W, D))}×{Mm.F(Math.Max(W, D))}");

        // траверсалар
        if (r.TraverseHeight > 0)
        {
            // Traverses run the full plate length W along ex.
            double th = r.TraverseHeight, tk = r.TraverseThickness;
            // yB is how far the plate overhangs the column depth on each end, e.g. W=500, H=300
            // gives 100.
            double yB = (W - sec.H) / 2;
            // Height of the uncut part next to the column. For th=300, 0.35·300=105 exceeds 100,
            // so c1=105 and the cuts are 195 tall. c1 never exceeds th.
            double c1 = Math.Min(th, Math.Max(100, 0.35 * th));
            Cut[] cuts = yB > 30 && th - c1 > 10
                ? new[] { new Cut(1, th - c1, yB), new Cut(4, th - c1, yB) } : Array.Empty<Cut>();
            foreach (int sg in new[] { 1, -1 })
            {
                // Each traverse is offset sideways by B/2 + tk/2 so it sits against the flange
                // tips, starts at -W/2 and is raised by th/2.
                XYZ p = o + ey * Mm.ToFt(sg * (sec.B / 2 + tk / 2)) - ex * Mm.ToFt(W / 2) + up * Mm.ToFt(th / 2);
                Plate(c, plate, planes, p, ex, W, th, tk, true, grade, $"Траверса {Mm.F(tk)}×{Mm.F(th)}×{Mm.F(W)}", cuts);
            }
        }

        // қовурғалар
        if (r.RibHeight > 0)
        {
            // Ribs sit outside the traverses, so their reach yr is measured from the traverse
            // outer face to the plate edge.
            double rh = r.RibHeight, rt = r.RibThickness, tt = r.TraverseThickness;
            // E.g. D=500, B=300, tt=12 gives yr=88.
            double yr = D / 2 - sec.B / 2 - tt;
            double cR = Math.Min(rh, Math.Max(60, 0.3 * rh));
            double snip = Snip(r);
            // Corner 2 is always snipped so the rib clears the traverse-to-plate weld.
            var rcuts = new List<Cut> { new Cut(2, snip, snip) }; // пайванд учун бурчак скоси
            // With rh=200, cR=max(60,60)=60, so corner 4 is cut 140 tall by yr-20 wide, but only
            // if yr > 40.
            if (rh - cR > 10 && yr > 40) rcuts.Add(new Cut(4, rh - cR, yr - 20));
            // Four ribs, one per flange end and side, centred on the flange thickness and pointing
            // outward along ±ey.
            if (yr > 20)
                foreach (int sg in new[] { 1, -1 })
                foreach (int sgx in new[] { 1, -1 })
                {
                    XYZ p = o + ex * Mm.ToFt(sg * (sec.H / 2 - sec.Tf / 2)) + ey * Mm.ToFt(sgx * (sec.B / 2 + tt)) + up * Mm.ToFt(rh / 2);
                    Plate(c, plate, planes, p, ey * sgx, yr, rh, rt, true, grade, $"Қовурға {Mm.F(rt)}×{Mm.F(rh)}×{Mm.F(yr)}", rcuts.ToArray());
                }
        }

        // анкерлар: метиз чиқиши диаметрга қараб
        int dia = r.AnchorDiameter;
        // Projection is rounded up to 10 mm, e.g. dia 24 gives 20+50.4=70.4, which becomes 80. dia
        // 36 gives 25+75.6=100.6, which becomes 110.
        double len = Math.Ceiling(((dia <= 30 ? 20 : dia <= 42 ? 25 : 30) + 2.1 * dia) / 10) * 10;
        foreach (var (ax, ay) in r.Anchors)
        {
            XYZ p = o + ex * Mm.ToFt(ax) + ey * Mm.ToFt(ay);
            // The anchor faces the base origin in plan and falls back to ex when
            // SteelGeom.Horizontal returns null.
            XYZ hand = SteelGeom.Horizontal(o - p) ?? ex;
            var fi = doc.Create.NewFamilyInstance(p, anchor, hand, PlaneAt(doc, planes, p.Z), StructuralType.NonStructural);
            Set(fi, "d", dia);
            Set(fi, "L", r.AnchorLength);
            Set(fi, "ADSK_Выступ метиза", len);
            Common(c, fi, "Анкер M" + dia + "×" + Mm.F(r.AnchorLength) + " " + c.S.BoltClass);
            c.W.AddExternal(fi.Id, AnchorMassKg(dia, r.AnchorLength));
        }
    }

    // бурчак вырези: бурчак рақами ва икки томони
    internal struct Cut { public int Index; public double Side1, Side2;
        /// <summary>
        /// Index names one of the four corner-cut parameter sets of the plate family.
        /// </summary>
        public Cut(int i, double s1, double s2) { Index = i; Side1 = s1; Side2 = s2; } }

    /// <summary>Пайванд катетига қараб бурчак скоси, 5 мм га яхлитланади (камида 20 мм).</summary>
    internal static double Snip(BasePlateResult r) => Math.Max(20, Math.Ceiling((Math.Max(r.TraverseWeldLeg, r.WeldLeg) + 12) / 5) * 5);

    // ---------------- деталлар ----------------

    internal static void Plate(SteelBuild c, FamilySymbol sym, Dictionary<long, SketchPlane> planes, XYZ p, XYZ dir,
        double lengthMm, double widthMm, double thickMm, bool vertical, string grade, string description, Cut[]? cuts = null)
    {
        Document doc = c.Doc;
        // dir sets the length axis. p.Z selects the shared work plane.
        var fi = doc.Create.NewFamilyInstance(p, sym, dir, PlaneAt(doc, planes, p.Z), StructuralType.NonStructural);
        Set(fi, "ADSK_Размер_Длина", lengthMm);     // узунлик: ўқ бўйича
        Set(fi, "b", widthMm);                      // кенглик
        Set(fi, "a", thickMm);                      // қалинлик
        if (vertical)                               // тик жойлашувда кесимни буриш
        {
            Parameter? ang = fi.LookupParameter("Угол поворота сечения");
            // Skipped silently when the family lacks the parameter or it is read-only.
            if (ang != null && !ang.IsReadOnly) ang.Set(Math.PI / 2);
        }
        // бурчак вырезларини ўчириш
        for (int i = 1; i <= 4; i++) SetInt(fi, "Угловой вырез_" + i, 0);
        if (cuts != null)
            foreach (Cut cu in cuts)
            {
                SetInt(fi, "Угловой вырез_" + cu.Index, 1);
                Set(fi, "Угол " + cu.Index + "_Сторона 1", cu.Side1);
                Set(fi, "Угол " + cu.Index + "_Сторона 2", cu.Side2);
            }
        SetMaterial(doc, fi, grade);
        // Grade is appended, trimmed, only when present.
        Common(c, fi, description + (string.IsNullOrWhiteSpace(grade) ? "" : " " + grade.Trim()));
        // Mass is the volume in mm³ divided by 1e6 times 7.85, e.g. 500×500×20 gives 39.25.
        c.W.AddExternal(fi.Id, lengthMm * widthMm * thickMm / 1e6 * 7.85);
    }

    internal static void Common(SteelBuild c, FamilyInstance fi, string description)
    {
        // Written as integers, or as doubles when the parameter stores Double.
        SetInt(fi, "ADSK_Тип элемента КМ", c.W.KmType);
        SetInt(fi, "ADSK_Группа конструкций", c.W.KmGroup);
        Parameter? comment = fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        if (comment != null && !comment.IsReadOnly) comment.Set(description);
        // Links the instance to the current connection so it is handled together with the
        // connection's other parts.
        SteelStorage.LinkProxy(fi, c.W.ConnectionId);
    }

    // ---------------- пайванд деталлари ----------------

    private static void Welds(SteelBuild c, XYZ o, XYZ ex, XYZ ey, ColumnSection sec, BasePlateResult r)
    {
        XYZ z = XYZ.BasisZ;
        // Legs are at least 4 mm. The web leg falls back to WeldLeg and the traverse leg to lg
        // when their values are zero.
        double lg = Math.Max(4, r.WeldLeg), lgw = Math.Max(4, r.WeldLegWeb > 0 ? r.WeldLegWeb : r.WeldLeg), lgt = Math.Max(4, r.TraverseWeldLeg > 0 ? r.TraverseWeldLeg : lg);
        double H = sec.H, B = sec.B, tw = sec.Tw, tf = sec.Tf, W = r.PlateL, D = r.PlateB, hT = r.TraverseThickness;
        var g = new List<GeometryObject>();
        foreach (int sy in new[] { 1, -1 })
        {
            // sy mirrors each set of welds to the opposite flange or side.
            XYZ fy = ex * sy, pl = ey * sy;                 // полка ва стенка билан локал ўқлар
            // колонна → пластина
            czu(sy * H / 2, -B / 2, 0, ey, B, fy, z, lg);
            // The inner flange face is split by the web into two runs of (B-tw)/2 each.
            czu(sy * (H / 2 - tf), -B / 2, 0, ey, (B - tw) / 2, -fy, z, lg);
            czu(sy * (H / 2 - tf), tw / 2, 0, ey, (B - tw) / 2, -fy, z, lg);
            // Web welds run between the flanges, length H-2tf, on the side chosen by sy.
            czu(-(H / 2 - tf), sy * tw / 2, 0, ex, H - 2 * tf, pl, z, lgw);
            if (r.TraverseHeight > 0)
            {
                double th = r.TraverseHeight;
                // траверса → пластина
                czu(-W / 2, sy * B / 2, 0, ex, W, -pl, z, lgt);
                czu(-W / 2, sy * (B / 2 + hT), 0, ex, W, pl, z, lgt);
                foreach (int sg in new[] { 1, -1 })
                {
                    XYZ fx = ex * sg;
                    // Vertical welds join the traverse to the flange tip, outside and inside face,
                    // along the full traverse height.
                    czu(sg * H / 2, sy * B / 2, 0, z, th, fx, -pl, lgt);                    // колонна ташқи юзаси
                    czu(sg * (H / 2 - tf), sy * B / 2, 0, z, th, -fx, -pl, lgt);            // полка ички юзаси
                }
                // қовурғалар → пластина ва траверса
                if (r.RibHeight > 0)
                {
                    double yr = D / 2 - B / 2 - hT, snip = Snip(r), rt = r.RibThickness;
                    foreach (int sg in new[] { 1, -1 })
                    {
                        // edge is the rib centreline. The welds start after the snip so they clear
                        // the traverse weld.
                        double edge = sg * (H / 2 - tf / 2), band = rt, y0 = sy * (B / 2 + hT + snip);
                        foreach (int sx in new[] { 1, -1 })
                        {
                            double x = edge + sx * band / 2 * sg;
                            XYZ d = ex * (sx * sg);
                            // Horizontal rib-to-plate weld on each rib face (sx), outward along
                            // pl.
                            czu(x, y0, 0, pl, yr - snip, d, z, lgt);
                            // Vertical rib-to-traverse weld, starting at the snip height.
                            czu(x, sy * (B / 2 + hT), snip, z, r.RibHeight - snip, d, pl, lgt);
                        }
                    }
                }
            }
        }
        // All welds go in as one part and are not counted as external instances.
        c.W.Add(SteelPartKind.Weld, g, $"Пайванд: колонна, траверса, қовурға — пластина (kf {Mm.F(lg)}/{Mm.F(lgt)})", false);

        // бурчакли пайванд: учбурчак кесимли призма
        void czu(double x, double y, double zz, XYZ dir, double len, XYZ l1, XYZ l2, double k)
        {
            // Runs shorter than 5 mm are skipped, and prisms that fail to build are dropped
            // without error.
            if (len < 5) return;
            XYZ p = o + ex * Mm.ToFt(x) + ey * Mm.ToFt(y) + z * Mm.ToFt(zz);
            // Triangular section p, p+l1·k, p+l2·k, extruded along dir by len.
            try { g.Add(SteelSolids.Prism(new List<XYZ> { p, p + l1 * Mm.ToFt(k), p + l2 * Mm.ToFt(k) }, dir, Mm.ToFt(len))); } catch { }
        }
    }

    // ---------------- SketchPlane ----------------

    internal static SketchPlane PlaneAt(Document doc, Dictionary<long, SketchPlane> cache, double zFt)
    {
        // Key is the elevation in tenths of a millimetre, e.g. 0.5 ft gives 152.4 mm, which
        // becomes 1524. Planes within 0.05 mm share one entry.
        long key = (long)Math.Round(zFt * 304.8 * 10);
        if (!cache.TryGetValue(key, out SketchPlane? sp))
        {
            sp = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, zFt)));
            cache[key] = sp;
        }
        return sp;
    }

    internal static FamilySymbol? Symbol(Document doc, string[] names)
    {
        // Collected once so each name is searched in memory.
        var all = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
        foreach (string n in names)
        {
            FamilySymbol? fs = all.FirstOrDefault(x => x.FamilyName == n);
            if (fs != null) return fs;
        }
        return null;
    }

    internal static void Set(Element e, string name, double mm)
    {
        Parameter? p = e.LookupParameter(name);
        // Values arrive in millimetres and are stored in feet. Missing, read-only or non-double
        // parameters are left unchanged.
        if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) p.Set(Mm.ToFt(mm));
    }

    internal static void SetInt(Element e, string name, int v)
    {
        Parameter? p = e.LookupParameter(name);
        if (p == null || p.IsReadOnly) return;
        if (p.StorageType == StorageType.Integer) p.Set(v);
        else if (p.StorageType == StorageType.Double) p.Set((double)v);
    }

    /// <summary>Пўлат маркасини номида сақлаган материални ADSK_Материал параметрига ёзиш.</summary>
    internal static void SetMaterial(Document doc, Element e, string grade)
    {
        if (string.IsNullOrWhiteSpace(grade)) return;
        Parameter? mp = e.LookupParameter("ADSK_Материал");
        if (mp == null || mp.IsReadOnly || mp.StorageType != StorageType.ElementId) return;
        string g = grade.Trim().ToUpperInvariant();
        // g1 uses Latin C and g2 Cyrillic С, so a material name written with either letter still
        // matches.
        string g1 = g.Replace('С', 'C');            // кирилл/лотинча С бир ҳил
        string g2 = g.Replace('C', 'С');
        Material? m = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
            .FirstOrDefault(x => { string t = x.Name.ToUpperInvariant(); return t.Contains(g) || t.Contains(g1) || t.Contains(g2); });
        if (m != null) mp.Set(m.Id);
    }

    /// <summary>Анкер стерженининг массаси, кг.</summary>
    private static double AnchorMassKg(int d, double lenMm) => Math.PI * d * d / 4 / 1e6 * lenMm * 7.85;
}
