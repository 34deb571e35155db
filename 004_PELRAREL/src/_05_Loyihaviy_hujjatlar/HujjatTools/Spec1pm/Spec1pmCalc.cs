/*
 * Builds a rebar specification, per metre of host length, for concrete hosts in a Revit model.
 * RebarByHost indexes Rebar and RebarInSystem elements by host id. Analyze turns one host into a
 * HostInfo holding its length, volume, concrete text, axis, axial span and classified BarPiece
 * list, plus a sorted signature and a readable summary. BuildRows then fills a MarkGroup's Rows
 * from all its hosts: one row per longitudinal bar type and one per transverse or bent detail.
 * Revit lengths come in feet and are converted to millimetres with 304.8.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Spec1pm;

public static class Spec1pmCalc
{
    /// <summary>
    /// Cap on the average bar length that BuildRows uses when it spreads a lap over a metre of
    /// host.
    /// </summary>
    public const double StockMm = 11700;

    /// <summary>
    /// Makes two collector passes, one for single Rebar and one for RebarInSystem. Within each host
    /// list, items keep collector order, and bars without a valid host are dropped in Add.
    /// </summary>
    public static Dictionary<ElementId, List<Element>> RebarByHost(Autodesk.Revit.DB.Document doc)
    {
        var d = new Dictionary<ElementId, List<Element>>();
        foreach (Element r in new FilteredElementCollector(doc).OfClass(typeof(Rebar)).WhereElementIsNotElementType())
            Add(d, ((Rebar)r).GetHostId(), r);
        foreach (Element rs in new FilteredElementCollector(doc).OfClass(typeof(RebarInSystem)).WhereElementIsNotElementType())
            Add(d, ((RebarInSystem)rs).GetHostId(), rs);
        return d;
    }

    static void Add(Dictionary<ElementId, List<Element>> d, ElementId host, Element r)
    {
        // Bars with no host, or with an invalid host id, are skipped, so they never reach any
        // HostInfo.
        if (host == null || host == ElementId.InvalidElementId) return;
        if (!d.TryGetValue(host, out var l)) d[host] = l = new();
        l.Add(r);
    }

    public static HostInfo Analyze(Autodesk.Revit.DB.Document doc, Element host,
        Dictionary<ElementId, List<Element>> byHost)
    {
        // HostLengthFt returns 0 when it finds no length source, so LenMm can be 0 here.
        var h = new HostInfo { E = host, LenMm = HostLengthFt(doc, host) * 304.8 };
        // Converts cubic feet to cubic metres; VolM3 keeps its default when the parameter is
        // missing.
        if (host.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED) is Autodesk.Revit.DB.Parameter vp && vp.HasValue)
            h.VolM3 = vp.AsDouble() * Math.Pow(0.3048, 3);
        h.ConcreteClass = Core.RebarNormsRevit.DetectConcreteClass(host);
        // A class above 0 means a class was detected; otherwise the text falls back to the first
        // material name, which may be empty.
        h.ConcreteText = h.ConcreteClass > 0 ? "Бетон кл.B" + h.ConcreteClass : "Бетон " + MaterialName(doc, host);
        var ax = HostAxis(doc, host);
        h.Axis = ax;
        // Must run after Axis is set, because HostSpan reads h.Axis. Piece below needs A0, A1 and
        // HasSpan, so this order is required.
        HostSpan(doc, host, h);
        if (byHost.TryGetValue(host.Id, out var rebars))
            foreach (var r in rebars)
            {
                var bp = Piece(doc, r, h);
                if (bp != null) h.Bars.Add(bp);
            }
        // Floors the length in metres at a tiny positive value, so a host with no length cannot
        // cause division by zero.
        var len = Math.Max(h.LenMm / 1000.0, 0.000001);
        var sig = new List<string>();
        var showLines = new List<string>();
        foreach (var grp in h.Bars.Where(b => b.Kind == BarKind.Long).GroupBy(b => b.TypeKey))
        {
            int n = LongCount(h, grp.Key);
            sig.Add("L|" + grp.Key + "|" + n);
            showLines.Add(n + "Ø" + grp.First().D.ToString("0.#", Inv));
        }
        foreach (var grp in h.Bars.Where(b => b.Kind != BarKind.Long).GroupBy(b => b.DetailKey))
        {
            // Rounds the count per metre to the nearest 0.5. For example, 13 stirrups on a 2.4 m
            // host gives 5.42, doubled to 10.83, rounded to 11 and halved to 5.5.
            double perM = Math.Round(grp.Sum(b => b.Count) / len * 2, MidpointRounding.AwayFromZero) / 2;
            sig.Add("T|" + grp.Key + "|" + perM.ToString("0.#", Inv));
            showLines.Add("Ø" + grp.First().D.ToString("0.#", Inv) + "×" + perM.ToString("0.#", Inv) + "/м");
        }
        // Ordinal sorting makes the signature independent of bar order, so hosts with the same
        // reinforcement produce equal strings.
        sig.Sort(StringComparer.Ordinal);
        h.Signature = string.Join(";", sig);
        h.Summary = showLines.Count == 0 ? "арматурасиз" : string.Join(", ", showLines);
        return h;
    }

    /// <summary>
    /// Hosts of 1 mm or less count as one bar. Otherwise the count is total bar length over host
    /// length, rounded with a minimum of 1; for example, 12000 mm of bar on a 3000 mm host gives 4.
    /// </summary>
    static int LongCount(double totalMm, double hostMm) =>
        hostMm <= 1 ? 1 : Math.Max(1, (int)Math.Round(totalMm / hostMm, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Returns 0 for a type this host lacks. It prefers summed axial overlap times Count over the
    /// span, so laps do not inflate the count: two 1800 mm bars lapped inside a 3000 mm span give
    /// 3600/3000, which rounds to 1.
    /// </summary>
    public static int LongCount(HostInfo h, string typeKey)
    {
        var group = h.Bars.Where(b => b.Kind == BarKind.Long && b.TypeKey == typeKey).ToList();
        if (group.Count == 0) return 0;
        double spanMm = h.SpanMm;
        double overlapMm = group.Sum(b => b.AxisOverlapMm * b.Count);
        if (h.HasSpan && spanMm > 1 && overlapMm > 1)
            return Math.Max(1, (int)Math.Round(overlapMm / spanMm, MidpointRounding.AwayFromZero));
        return LongCount(group.Sum(b => b.TotalLenMm), h.LenMm);
    }

    /// <summary>
    /// Sets A0 and A1 in feet along the axis, measured as dot products with it. Vertical hosts skip
    /// the location curve and fall to the bounding-box branch.
    /// </summary>
    static void HostSpan(Autodesk.Revit.DB.Document doc, Element e, HostInfo h)
    {
        var ax = h.Axis;
        if (ax == null) return;
        try
        {
            Curve? c = null;
            if (!IsVertical(e))
            {
                c = (e.Location as LocationCurve)?.Curve;
                if (c == null && e is WallFoundation wf)
                    c = (doc.GetElement(wf.WallId) as Wall)?.Location is LocationCurve l2 ? l2.Curve : null;
            }

            if (c is Line line && line.IsBound)
            {
                var p0 = line.GetEndPoint(0).DotProduct(ax);
                var p1 = line.GetEndPoint(1).DotProduct(ax);
                h.A0 = Math.Min(p0, p1);
                h.A1 = Math.Max(p0, p1);
                var hostFt = h.LenMm / 304.8;
                // When the stated host length is shorter than the projected line, the span shrinks
                // around its midpoint. For example, a 10 ft line with an 8 ft length becomes
                // midpoint ± 4 ft.
                if (hostFt > 0.000001 && hostFt < h.A1 - h.A0)
                {
                    var m = (h.A0 + h.A1) / 2;
                    h.A0 = m - hostFt / 2;
                    h.A1 = m + hostFt / 2;
                }
                h.HasSpan = h.A1 - h.A0 > 1e-6;
            }
            else if (c == null || c is Line)
            {
                var bb = e.get_BoundingBox(null);
                if (bb == null) return;
                if (Math.Abs(ax.Z) > 0.99) { h.A0 = bb.Min.Z; h.A1 = bb.Max.Z; }
                else if (Math.Abs(ax.X) > 0.99) { h.A0 = bb.Min.X; h.A1 = bb.Max.X; }
                else if (Math.Abs(ax.Y) > 0.99) { h.A0 = bb.Min.Y; h.A1 = bb.Max.Y; }
                else return;
                // For an axis pointing negative, the dot product negates coordinates, so the
                // interval is flipped and negated. For example, axis −X with a box spanning X 2..5
                // gives A0 = −5 and A1 = −2.
                if (ax.X + ax.Y + ax.Z < 0) (h.A0, h.A1) = (-h.A1, -h.A0);
                h.HasSpan = h.A1 - h.A0 > 1e-6;
            }
        }
        catch { h.HasSpan = false; }
    }

    /// <summary>
    /// Returns null when the type is not a RebarBarType, the diameter is not positive, or no length
    /// can be found. D is in mm, rounded to 0.1.
    /// </summary>
    static BarPiece? Piece(Autodesk.Revit.DB.Document doc, Element r, HostInfo h)
    {
        var ax = h.Axis;
        if (doc.GetElement(r.GetTypeId()) is not RebarBarType bt) return null;
        var d = Math.Round(BarDiameterFt(bt) * 304.8, 1);
        if (d <= 0) return null;
        var p = new BarPiece { Rebar = r, BarType = bt, D = d };
        p.Steel = Core.RebarNormsRevit.DetectSteelClass(bt, out p.Cold);
        p.Grade = GradeText(p.Steel, p.Cold);
        IList<Curve>? curves = null;
        try
        {
            if (r is Rebar reb)
            {
                p.Count = Math.Max(1, reb.Quantity);
                // Reads unadjusted centerline curves. API failures are swallowed, which leaves
                // Curves empty and pushes the length to the parameter fallbacks.
                curves = reb.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
            }
            else if (r is RebarInSystem rs1)
            {
                p.Count = Math.Max(1, rs1.Quantity);
                curves = rs1.GetCenterlineCurves(false, false, false);
            }
        }
        catch { }
        p.Curves = curves ?? new List<Curve>();
        p.TotalLenMm = ParamMm(r, BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH);
        p.BarLenMm = ParamMm(r, BuiltInParameter.REBAR_ELEM_LENGTH);
        // Length fallback chain: the element parameter, then the sum of curve lengths, then bar
        // length times Count for the total.
        if (p.BarLenMm <= 0) p.BarLenMm = p.Curves.Sum(c => c.Length) * 304.8;
        if (p.TotalLenMm <= 0) p.TotalLenMm = p.BarLenMm * p.Count;
        if (p.TotalLenMm <= 0) return null;
        var longCurve = p.Curves.OfType<Line>().OrderByDescending(c => c.Length).FirstOrDefault();
        // Requires the longest straight segment to be at least as long as every curve. The bar is
        // Long only if that segment lies within a 0.9 cosine of the host axis.
        var offAxis = longCurve != null && p.Curves.All(c => c.Length <= longCurve.Length + 1e-9);
        if (ax != null && offAxis && Math.Abs(longCurve!.Direction.DotProduct(ax)) > 0.9)
        {
            p.Kind = BarKind.Long;
            if (h.HasSpan)
            {
                double overlap = 0;
                foreach (var l in p.Curves.OfType<Line>())
                {
                    if (Math.Abs(l.Direction.DotProduct(ax)) <= 0.9) continue;
                    var a = l.GetEndPoint(0).DotProduct(ax);
                    var b = l.GetEndPoint(1).DotProduct(ax);
                    // Adds the clipped overlap of each axis-parallel segment with [A0, A1], never
                    // negative. This is per single bar; LongCount multiplies by Count.
                    overlap += Math.Max(0, Math.Min(Math.Max(a, b), h.A1) - Math.Max(Math.Min(a, b), h.A0));
                }
                p.AxisOverlapMm = overlap * 304.8;
            }
        }
        else if (p.Curves.Count == 0) { p.Kind = BarKind.Trans; p.ShapeSig = Mm5(p.BarLenMm).ToString(Inv); }
        else if (p.Curves.Count == 1 && p.Curves[0] is Line) { p.Kind = BarKind.Trans; p.ShapeSig = Mm5(p.BarLenMm).ToString(Inv); }
        else { p.Kind = BarKind.Bent; p.ShapeSig = ShapeSignature(p.Curves); }
        return p;
    }

    /// <summary>
    /// Math.Round's default rounding sends halves to even, so 62.5 mm becomes 12 × 5 = 60.
    /// </summary>
    static int Mm5(double mm) => (int)Math.Round(mm / 5.0) * 5;

    /// <summary>
    /// Produces one key for bent shapes that differ only in drawing direction or, when closed, in
    /// start segment. Segments are rounded to 5 mm, with arcs marked "r". A shape is closed when it
    /// has more than two curves and its ends lie within 50 mm. The ordinally smallest rotation or
    /// reversal wins.
    /// </summary>
    static string ShapeSignature(IList<Curve> curves)
    {
        var segs = curves.Select(c => Mm5(c.Length * 304.8).ToString(Inv) + (c is Line ? "" : "r")).ToList();
        bool closed = curves.Count > 2 && curves[0].GetEndPoint(0).DistanceTo(curves[curves.Count - 1].GetEndPoint(1)) < 0.05 / 0.3048;
        var candidates = new List<List<string>>();
        int shifts = closed ? segs.Count : 1;
        for (int k = 0; k < shifts; k++)
        {
            var fwd = segs.Skip(k).Concat(segs.Take(k)).ToList();
            candidates.Add(fwd);
            var rev = new List<string>(fwd);
            rev.Reverse();
            candidates.Add(rev);
        }
        return candidates.Select(v => string.Join("-", v)).OrderBy(x => x, StringComparer.Ordinal).First();
    }

    /// <summary>
    /// Rows are rebuilt from scratch. Concrete name and volume per metre come from the first host
    /// and summed volumes, and class 25 is assumed when no class was detected.
    /// </summary>
    public static void BuildRows(MarkGroup g)
    {
        g.Rows.Clear();
        double qtyAll = g.Hosts.Sum(h => h.LenMm);
        g.LenM = qtyAll / 1000.0;
        double lenM = Math.Max(g.LenM, 0.000001);
        var h0 = g.Hosts.FirstOrDefault();
        if (h0 != null)
        {
            g.ConcreteName = h0.ConcreteText;
            g.ConcretePerM = g.Hosts.Sum(h => h.VolM3) / lenM;
        }
        int concreteClass = h0 != null && h0.ConcreteClass > 0 ? h0.ConcreteClass : 25;
        var allBars = g.Hosts.SelectMany(h => h.Bars).ToList();
        foreach (var grp in allBars.Where(b => b.Kind == BarKind.Long).GroupBy(b => b.TypeKey))
        {
            var s = grp.First();
            var count = grp.Sum(b => b.TotalLenMm);
            // Averages LongCount over only the hosts that carry this type, then rounds it with a
            // minimum of 1.
            int elements = Math.Max(1, (int)Math.Round(g.Hosts.Where(h => h.Bars.Any(b => b.Kind == BarKind.Long && b.TypeKey == grp.Key))
                                                                            .Average(h => LongCount(h, grp.Key)), MidpointRounding.AwayFromZero));
            var hspans = g.Hosts.Where(h => h.Bars.Any(b => b.Kind == BarKind.Long && b.TypeKey == grp.Key));
            double span = hspans.Sum(h => h.LenMm);
            // A ratio above 1.02 means modelled laps or anchorages already add length, so that
            // excess is used directly. Otherwise one lap is spread over the average bar length;
            // for example, 1000 + 468·1000/11700 = 1040.
            double ratio = span > 0 ? count / (elements * span) : 1;
            double barMm;
            if (ratio > 1.02)
                barMm = 1000.0 * ratio;
            else
            {
                double fill = grp.Sum(b => b.BarLenMm * b.Count) / Math.Max(1, grp.Sum(b => b.Count));
                fill = Math.Min(fill > 0 ? fill : StockMm, StockMm);
                double lap = Core.RebarNorms.LapLength(s.D, concreteClass, s.Steel, true, s.Cold);
                barMm = 1000.0 + lap * 1000.0 / fill;
            }
            // Rounds up to the next 10; for example, 1042.7 becomes 1050.
            barMm = Math.Ceiling(barMm / 10.0) * 10.0;
            // kgm is the mass of one bar's length per metre. Izoh multiplies it by the bar count
            // after rounding it to two decimals.
            double kgm = barMm / 1000.0 * MassPerMeter(s.D);
            g.Rows.Add(new SpecRow
            {
                Kind = BarKind.Long,
                Sample = s,
                Rebars = grp.Select(b => b.Rebar).ToList(),
                PosKey = "L|" + s.TypeKey + "|" + barMm.ToString("0", Inv),
                Sort = "1|0|" + s.D.ToString("000.0", Inv) + "|" + s.Grade,
                Oboz = Gost(s), Nomi = BarName(s, barMm),
                Soni = elements.ToString(Inv), Massa = kgm.ToString("0.00", Inv),
                Izoh = (elements * Math.Round(kgm, 2)).ToString("0.00", Inv)
            });
        }
        // Transverse and bent pieces are grouped by DetailKey. Soni is the count per metre of all
        // hosts, and the length is the group average rounded to 5 mm.
        foreach (var grp in allBars.Where(b => b.Kind != BarKind.Long).GroupBy(b => b.DetailKey))
        {
            var s = grp.First();
            var total = grp.Sum(b => b.Count);
            var perM = total / lenM;
            double lenMm = Math.Round(grp.Average(b => b.BarLenMm) / 5.0) * 5.0;
            double kgm = lenMm / 1000.0 * MassPerMeter(s.D);
            g.Rows.Add(new SpecRow
            {
                Kind = s.Kind, Sample = s, Rebars = grp.Select(b => b.Rebar).ToList(),
                PosKey = (s.Kind == BarKind.Bent ? "B|" : "T|") + s.DetailKey + "|" + lenMm.ToString("0", Inv),
                Sort = "1|1|" + s.D.ToString("000.0", Inv) + "|" + s.Grade + "|" + lenMm.ToString("00000", Inv),
                Oboz = Gost(s), Nomi = BarName(s, lenMm),
                Soni = Math.Round(perM, 1).ToString("0.#", Inv), Massa = kgm.ToString("0.00", Inv),
                Izoh = (Math.Round(perM, 1) * Math.Round(kgm, 2)).ToString("0.00", Inv)
            });
        }
        // Long rows ("1|0|") sort before the others ("1|1|"). Zero-padded diameter and length keep
        // ordinal order numeric.
        g.Rows.Sort((a, b) => string.CompareOrdinal(a.Sort, b.Sort));
    }

    public static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Compares digit runs by value: leading zeros are stripped, then shorter wins, then ordinal
    /// order, so "K2" &lt; "K10" and "07" equals "7". Other characters compare case-insensitively.
    /// </summary>
    public sealed class Natural : IComparer<string>
    {
        public static readonly Natural Instance = new();
        public int Compare(string? a, string? b)
        {
            a ??= ""; b ??= "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    var na = a.Substring(si, i - si).TrimStart('0');
                    var nb = b.Substring(sj, j - sj).TrimStart('0');
                    int comp = na.Length != nb.Length ? na.Length.CompareTo(nb.Length)
                                                      : string.CompareOrdinal(na, nb);
                    if (comp != 0) return comp;
                }
                else
                {
                    int comp = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (comp != 0) return comp;
                    i++; j++;
                }
            }
            // When one string is a prefix of the other, the one with less left over comes first,
            // so "A1" < "A1b".
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }

    public static string BarName(BarPiece s, double lenMm)
    {
        return "Ø" + s.D.ToString("0.#", Inv) + s.Grade + ",  L= " + lenMm.ToString("0", Inv);
    }

    /// <summary>
    /// Steel up to 400 gets the first standard, cold-worked 500 the second, and everything else the
    /// third.
    /// </summary>
    public static string Gost(BarPiece s)
    {
        if (s.Steel <= 400) return "ГОСТ 5781-82*";
        if (s.Steel == 500 && s.Cold) return "ГОСТ Р 52544-2006";
        return "ГОСТ 34028-2016";
    }

    /// <summary>
    /// Class 500 gives a B or A prefix by cold working. Classes up to 240 collapse to A240, and the
    /// rest print as "A" plus the class number.
    /// </summary>
    public static string GradeText(int steel, bool cold)
    {
        if (steel == 500) return cold ? "B500C" : "A500C";
        if (steel <= 240) return "A240";
        return "A" + steel;
    }

    /// <summary>
    /// Table of kg per metre for listed diameters. Other diameters use d²/162, which matches the
    /// table at 10 mm: 100/162 = 0.617.
    /// </summary>
    public static double MassPerMeter(double d) => (int)Math.Round(d) switch
    {
        4 => 0.099, 5 => 0.154, 6 => 0.222, 8 => 0.395, 10 => 0.617, 12 => 0.888,
        14 => 1.21, 16 => 1.58, 18 => 2.00, 20 => 2.47, 22 => 2.98, 25 => 3.85,
        28 => 4.83, 32 => 6.31, 36 => 7.99, 40 => 9.87,
        _ => d * d / 162.0
    };

    /// <summary>
    /// Tries sources in a fixed order and returns the first positive value in feet: cut length,
    /// curve length, instance length, the host wall's length, a shared parameter, the location
    /// curve, then bounding-box height for vertical hosts. It returns 0 when none applies.
    /// </summary>
    public static double HostLengthFt(Autodesk.Revit.DB.Document doc, Element e)
    {
        if (Dbl(e.get_Parameter(BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH), out var v)) return v;
        if (Dbl(e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH), out var v1)) return v1;
        if (Dbl(e.get_Parameter(BuiltInParameter.INSTANCE_LENGTH_PARAM), out var v2)) return v2;
        if (e is WallFoundation wf)
        {
            var w = doc.GetElement(wf.WallId);
            if (w != null && Dbl(w.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH), out var v3)) return v3;
        }
        if (Dbl(e.LookupParameter("ADSK_Размер_Длина"), out var v4)) return v4;
        if (e.Location is LocationCurve lc && lc.Curve != null && lc.Curve.IsBound) return lc.Curve.Length;
        var bb = e.get_BoundingBox(null);
        if (bb != null && IsVertical(e)) return bb.Max.Z - bb.Min.Z;
        return 0;
    }

    /// <summary>
    /// Vertical hosts get Z. A line gives its direction, and a curve gives its tangent at the
    /// normalized midpoint. The bounding box's largest extent is the last resort, and null is
    /// returned only when there is no box.
    /// </summary>
    public static XYZ? HostAxis(Autodesk.Revit.DB.Document doc, Element e)
    {
        if (IsVertical(e)) return XYZ.BasisZ;
        var c = (e.Location as LocationCurve)?.Curve;
        if (c == null && e is WallFoundation wf)
            c = (doc.GetElement(wf.WallId) as Wall)?.Location is LocationCurve lc ? lc.Curve : null;
        if (c != null)
        {
            if (c is Line ln) return ln.Direction.Normalize();
            try
            {
                var td = c.IsBound ? c.ComputeDerivatives(0.5, true) : c.ComputeDerivatives(0, false);
                if (td.BasisX.GetLength() > 1e-9) return td.BasisX.Normalize();
            }
            catch { }
        }
        var bb = e.get_BoundingBox(null);
        if (bb == null) return null;
        var d = bb.Max - bb.Min;
        if (d.Z >= d.X && d.Z >= d.Y) return XYZ.BasisZ;
        return d.X >= d.Y ? XYZ.BasisX : XYZ.BasisY;
    }

    static bool IsVertical(Element e)
    {
        // A column counts as vertical unless its location is a line whose Z direction component is
        // below 0.7.
        if (e.Category != null && e.Category.Id.Value == -2001330L) // Structural Columns
            return e.Location is not LocationCurve lc || lc.Curve is not Line l || Math.Abs(l.Direction.Z) >= 0.7;
        return false;
    }

    static string MaterialName(Autodesk.Revit.DB.Document doc, Element e)
    {
        // Returns the first material that resolves. Any failure, or no material, gives an empty
        // string.
        try { foreach (var id in e.GetMaterialIds(false)) if (doc.GetElement(id) is Material m) return m.Name; } catch { }
        return "";
    }

    /// <summary>
    /// Rejects missing, non-double and near-zero values, so a zero length parameter lets
    /// HostLengthFt fall through to the next source.
    /// </summary>
    static bool Dbl(Autodesk.Revit.DB.Parameter? p, out double v)
    {
        v = 0;
        if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return false;
        v = p.AsDouble();
        return v > 1e-6;
    }

    /// <summary>
    /// A result of 0 signals "absent" to Piece, which then falls back to curve lengths.
    /// </summary>
    static double ParamMm(Element e, BuiltInParameter bip)
    {
        if (e.get_Parameter(bip) is Autodesk.Revit.DB.Parameter p && p.HasValue && p.StorageType == StorageType.Double)
            return p.AsDouble() * 304.8;
        return 0;
    }

    /// <summary>
    /// Tries the nominal diameter property first, then the diameter parameter, and returns 0 if
    /// neither gives a value.
    /// </summary>
    static double BarDiameterFt(RebarBarType bt)
    {
        try { if (bt.BarNominalDiameter > 0) return bt.BarNominalDiameter; } catch { }
        if (bt.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER) is Autodesk.Revit.DB.Parameter p && p.HasValue) return p.AsDouble();
        return 0;
    }

    /// <summary>
    /// Uses the model mark, or the shared mark parameter when the model mark is blank. The result
    /// is trimmed and may be empty.
    /// </summary>
    public static string MarkOf(Element e)
    {
        var mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";
        if (mark.Trim().Length == 0)
            mark = e.LookupParameter("ADSK_Марка")?.AsString() ?? "";
        return mark.Trim();
    }

    /// <summary>
    /// Matches keywords against the lowercased family and type name, checked in order, so an
    /// earlier keyword wins. It falls back to category ids, then the type name, then a fixed word.
    /// </summary>
    public static string GuessName(Autodesk.Revit.DB.Document doc, Element e)
    {
        var t = doc.GetElement(e.GetTypeId());
        var tn = ((t as ElementType)?.FamilyName + " " + t?.Name).ToLowerInvariant();
        if (tn.Contains("сердеч")) return "Сердечник монолитный";
        if (tn.Contains("перемыч")) return "Перемычка монолитная";
        if (tn.Contains("асп") || tn.Contains("пояс")) return "Антисейсмический пояс";
        if (e is WallFoundation || tn.Contains("лент")) return "Фундамент ленточный";
        if (e.Category != null)
        {
            var id = e.Category.Id.Value;
            if (id == -2001330L) return "Сердечник монолитный";
            if (id == -2001320L) return "Балка монолитная";
            if (id == -2001300L) return "Фундамент ленточный";
        }
        return t?.Name ?? "Элемент";
    }

}
