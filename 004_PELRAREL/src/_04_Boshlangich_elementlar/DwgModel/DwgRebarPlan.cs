/*
 * Holds reinforcement data for a plan (zones, frames, dowels, hoops, transverse bars and an edge
 * longitudinal run) and turns it into a total mass and a text report. The small record classes are
 * filled from outside. DwgRebarPlan owns lists of them, plus check rows that pair a count from the
 * drawing (DwgCount) with a computed count (OurCount). MassKg and Summary both price bars through
 * the shared static Mass, so their kilogram figures agree. Summary uses PosKey to sort most check
 * rows by the number inside a position label.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

public sealed class DwgRebarZone
{
    public string View, Steel;
    public bool Top, AlongX;
    public string Pos;
    public int DiameterMm;
    public double SpacingMm;               // шаг
    public int Count;                      // дона сони
    public double LengthMm;                // бир стерженнинг узунлиги
    public P2 A, B;                        // зона чегаралари
    public double DistStart;
    public double DistEnd;
    /// <summary>
    /// Length and spacing are rounded to whole numbers with the invariant culture, so the text does
    /// not depend on the machine's decimal separator.
    /// </summary>
    public override string ToString() => $"{View} поз.{Pos} Ø{DiameterMm} L={LengthMm.ToString("0", CultureInfo.InvariantCulture)} шаг {SpacingMm.ToString("0", CultureInfo.InvariantCulture)} × {Count}";
}

public sealed class DwgRebarViewCheck
{
    public string View, Pos;
    public int DiameterMm;
    public int DwgCount, OurCount;
    public double LengthMm, MassKg;
}

public sealed class DwgRebarFrame
{
    public string Pos, Steel;
    public int DiameterMm;
    public P2 A, B;               // каркаснинг юқориси
    public P2 FootDir;            // пастга йўналиш бирлик вектори
    public double FootMm;         // оёқчанинг узунлиги, мм
    public double SpecLengthMm;   // спецификациядаги узунлик
}

public sealed class DwgDowel
{
    public string Pos, Steel;
    public int DiameterMm;
    public P2 At;
    public P2 FootDir;               // оёқча йўналиши
    public double FootMm;            // оёқча узунлиги, мм
    public double LengthMm;
    public bool FootGuessed;
}

public sealed class DwgDowelGroup
{
    public string Mark;
    public int DiameterMm;
    public List<P2> Pts = [];
}

public sealed class DwgHoop
{
    public string Pos, Steel, Mark;
    public int DiameterMm, Layers;
    public double StepMm;
    public double SpecLengthMm;
    /// <summary>
    /// Sums P2.Dist over consecutive vertices and, for a closed polyline with more than two
    /// vertices, adds the closing segment; e.g. a closed square of four 100 mm sides gives 300 +
    /// 100 = 400. With zero or one vertex the range is empty and the result is 0.
    /// </summary>
    public double LengthMm          // полилин узунлиги
        => Enumerable.Range(0, Math.Max(Pts.Count - 1, 0)).Sum(i => P2.Dist(Pts[i], Pts[i + 1]))
           + (Closed && Pts.Count > 2 ? P2.Dist(Pts[^1], Pts[0]) : 0);
    public bool Closed;
    public List<P2> Pts = [];           // полилин вершиналари
}

public sealed class DwgTransverse
{
    public string Pos, Steel;
    public int DiameterMm;
    public bool EdgeU;
    public P2 At, Edge, Inner;
    public double SpecLengthMm;
    public double UnitKg;
    /// <summary>
    /// A positive UnitKg overrides the computed mass; otherwise the mass comes from the diameter
    /// and SpecLengthMm.
    /// </summary>
    public double Kg => UnitKg > 0 ? UnitKg : DwgRebarPlan.Mass(DiameterMm, SpecLengthMm);
}

public sealed class DwgRebarPlan
{
    public List<DwgTransverse> Transverse = [];
    public List<DwgRebarViewCheck> TransverseChecks = [];
    public List<DwgDowelGroup> DowelGroups = [];
    public List<DwgHoop> Hoops = [];
    public List<DwgRebarViewCheck> HoopChecks = [];
    public List<DwgDowel> Dowels = [];
    public List<DwgRebarViewCheck> DowelChecks = [];
    public List<DwgRebarFrame> Frames = [];
    public List<DwgRebarZone> Zones = [];
    public List<DwgRebarViewCheck> Checks = [];
    public List<string> Notes = [], Views = [];
    public string EdgeLongPos, EdgeLongSteel;
    public int EdgeLongDiameterMm;
    public double EdgeLongTotalM;
    public string TransverseView, DowelsView;
    public int FramesDwgCount = 0;
    public string FramesView;

    /// <summary>
    /// Frames use their specification length. Hoops fall back to polyline length when SpecLengthMm
    /// is not positive and are multiplied by Layers. The edge run is stored in metres, so it is
    /// scaled to millimetres before Mass; a zero diameter makes that term zero.
    /// </summary>
    public double MassKg
    => Zones.Sum(z => Mass(z.DiameterMm, z.LengthMm) * z.Count)
     + Frames.Sum(f => Mass(f.DiameterMm, f.SpecLengthMm))
     + Dowels.Sum(w => Mass(w.DiameterMm, w.LengthMm))
     + Hoops.Sum(h => Mass(h.DiameterMm, h.SpecLengthMm > 0 ? h.SpecLengthMm : h.LengthMm) * h.Layers)
     + Transverse.Sum(t => t.Kg)
     + Mass(EdgeLongDiameterMm, EdgeLongTotalM * 1000);

    /// <summary>
    /// Cross-section area in m² (π·d²/4 divided by 1e6) times length in metres times 7850; for d =
    /// 12 and 1000 mm: 1.131e-4 × 1 × 7850 ≈ 0.89 kg.
    /// </summary>
    public static double Mass(int d, double lenMm) => 3.141592653589793 * d * d / 4e6 * lenMm / 1000 * 7850;

    /// <summary>
    /// Writes one section per zone view, then one per non-empty group. A check row gets a tick when
    /// the drawing count is positive and equals the computed count.
    /// </summary>
    public string Summary(int max = 6000)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var g in Zones.GroupBy(z => z.View))
        {
            sb.AppendLine($"• {g.Key}: {g.Count()} зона, {g.Sum(z => z.Count)} стержень, {g.Sum(z => Mass(z.DiameterMm, z.LengthMm) * z.Count):F0} кг");
            // Here a zero DwgCount is reported as absent from the DWG specification; in the other
            // groups it is simply omitted.
            foreach (var c in Checks.Where(c => c.View == g.Key).OrderBy(c => PosKey(c.Pos)))
                sb.AppendLine($"   поз.{c.Pos} Ø{c.DiameterMm} L={c.LengthMm:0}: {c.OurCount} та"
                              + (c.DwgCount > 0 ? (c.DwgCount == c.OurCount ? $" (DWG: {c.DwgCount} ✓)" : $" (DWG: {c.DwgCount})") : " (DWG спецификациясида йўқ)"));
        }
        if (Frames.Count > 0)
        {
            // The line describes all frames using the first frame's position, diameter, top length
            // and foot length.
            var f = Frames[0]; sb.AppendLine($"• {FramesView}: {Frames.Count} та каркас {f.Pos} Ø{f.DiameterMm}"
                + (FramesDwgCount > 0 ? (FramesDwgCount == Frames.Count ? $" (DWG: {FramesDwgCount} ✓)" : $" (DWG: {FramesDwgCount})") : "")
                + $", юқориси {P2.Dist(f.A, f.B):F0} мм, оёқчаси {f.FootMm:F0} мм");
        }
        if (Dowels.Count > 0)
        {
            sb.AppendLine($"• {DowelsView}: {Dowels.Count} та выпуск, {Dowels.Sum(w => Mass(w.DiameterMm, w.LengthMm)):F0} кг");
            foreach (var c in DowelChecks.OrderBy(c => PosKey(c.Pos))) sb.AppendLine($"   поз.{c.Pos} Ø{c.DiameterMm} L={c.LengthMm:0}: {c.OurCount} та" + (c.DwgCount > 0 ? (c.DwgCount == c.OurCount ? $" (DWG: {c.DwgCount} ✓)" : $" (DWG: {c.DwgCount})") : ""));
        }
        if (Hoops.Count > 0)
        {
            sb.AppendLine($"• Выпусклар хомутлари ва шпилькалари: {Hoops.Sum(h => h.Layers)} та, {Hoops.Sum(h => Mass(h.DiameterMm, h.SpecLengthMm > 0 ? h.SpecLengthMm : h.LengthMm) * h.Layers):F0} кг");
            // Hoop checks sort by the raw Pos string rather than PosKey, so "10" comes before "9".
            foreach (var c in HoopChecks.OrderBy(c => c.Pos)) sb.AppendLine($"   {c.Pos} Ø{c.DiameterMm} L={c.LengthMm:0}: {c.OurCount} та" + (c.DwgCount > 0 ? (c.DwgCount == c.OurCount ? $" (DWG: {c.DwgCount} ✓)" : $" (DWG: {c.DwgCount})") : ""));
        }
        if (EdgeLongTotalM > 0) sb.AppendLine($"   поз.{EdgeLongPos} Ø{EdgeLongDiameterMm} чет бўйлама: жами {EdgeLongTotalM:0} п.м (DWG) — плита контури бўйлаб, П-стерженлар ичида");
        if (Transverse.Count > 0)
        {
            sb.AppendLine($"• {TransverseView}: {Transverse.Count} та, {Transverse.Sum(t => t.Kg):F0} кг");
            foreach (var c in TransverseChecks) sb.AppendLine($"   {c.Pos} Ø{c.DiameterMm} L={c.LengthMm:0}: {c.OurCount} та" + (c.DwgCount > 0 ? (c.DwgCount == c.OurCount ? $" (DWG: {c.DwgCount} ✓)" : $" (DWG: {c.DwgCount})") : ""));
        }
        // The grand count adds hoop layers, not hoop objects, and leaves out the edge longitudinal
        // run, which has no piece count.
        sb.AppendLine($"Жами: {Zones.Sum(z => z.Count) + Frames.Count + Dowels.Count + Hoops.Sum(h => h.Layers) + Transverse.Count} стержень, {MassKg:F0} кг");
        // Duplicate notes are printed once, and at most 15 are shown.
        foreach (var n in Notes.Distinct().Take(15)) sb.AppendLine("! " + n);
        var s = sb.ToString();
        // Output longer than max is cut to max characters plus an ellipsis, so the result can be
        // max + 1 characters long.
        return s.Length <= max ? s : s[..max] + "…";
    }

    /// <summary>
    /// Takes the first run of digits in the label, e.g. "12а" gives 12. A null label, a label
    /// without digits, or a digit run too large for int gives 999, which sorts after positions
    /// below 999.
    /// </summary>
    internal static int PosKey(string p) { var m = Regex.Match(p ?? "", @"\d+").Value; return int.TryParse(m, out var v) ? v : 999; }
}
