/*
 * Sizes a steel column base plate for an I-section column and checks it against every load case.
 * Calculate validates the input, then tries anchor diameters from the allowed series in series
 * order. For each one, TryGeometry builds a plate geometry, and Calculate keeps the first geometry
 * whose anchor check passes, or else the last one that could be built. The chosen result then
 * goes, in a fixed order, through plate thickness, traverse (when the node has one), column weld,
 * friction shear and anchor length; each step appends checks and warnings to the shared result,
 * and later steps read PlateL, PlateB, PlateT and TraverseThickness set by earlier ones. Mass,
 * worst ratio and overall status are derived last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraRel.Steel.Calc;

public class BasePlateCalculator
{
    /// <summary>
    /// Caps how many RoundStep increments TryGeometry may add to L and B for one diameter before
    /// returning null for it.
    /// </summary>
    private const int MaxGrowSteps = 200;

    public BasePlateResult Calculate(BasePlateInput input)
    {
        Validate(input);
        var st = input.Settings;
        var col = input.Section;

        // Pinned and rigid bases have separate minimum anchor diameters, and only series entries
        // at or above that minimum are tried. Each tuple supplies the diameter and the value
        // passed on as abn.
        int minD = st.Kind == BaseKind.Rigid ? st.MinAnchorDiameterRigid : st.MinAnchorDiameterPinned;
        var diameters = NormsKmk.AnchorSeries.Where(x => x.Item1 >= minD).ToArray();
        int[] perSides = { st.Kind == BaseKind.Rigid ? 2 : 1 }; // rigidda ikki qator (2+2)

        // result keeps the last geometry that could be built. If no diameter passes the anchor
        // check, the last buildable one is carried on, and its failed anchor check later appears
        // in Status.
        BasePlateResult result = null;
        bool geometryDone = false;
        foreach (int perSide in perSides)
        {
            foreach (var (d, abn) in diameters)
            {
                var r = TryGeometry(input, d, abn, perSide);
                if (r == null) continue;
                result = r;
                if (AnchorsOk(r)) { geometryDone = true; break; }
            }
            if (geometryDone) break;
        }
        // Null here means every tried diameter hit the growth cap in TryGeometry, or no series
        // entry met the minimum diameter.
        if (result == null)
            throw new InvalidOperationException("Geometriya tuzib bo'lmadi: kesim o'lchamlarini tekshiring.");

        // Order matters here. PlateThickness sets PlateT, which Weld and AnchorLength read, and
        // Traverse sets TraverseHeight and the rib sizes used in the mass below.
        PlateThickness(input, result);
        if (st.NodeType != BaseNodeType.Plate) Traverse(input, result);
        Weld(input, result);
        Shear(input, result);
        AnchorLength(input, result);

        // Plita massasi
        double volPlate = result.PlateL * result.PlateB * result.PlateT * 7.85e-6;
        // Stiffener volume counts two traverses over the full plate length plus four ribs spanning
        // from the traverse face to the plate edge; it is zero for a bare plate node. Each volume
        // in mm³ is multiplied by 7.85e-6 to give mass.
        double volStiff = st.NodeType == BaseNodeType.Plate ? 0
            : 2 * result.PlateL * result.TraverseHeight * result.TraverseThickness * 7.85e-6
            + 4 * ((result.PlateB / 2 - col.B / 2 - result.TraverseThickness) * result.RibHeight * result.RibThickness * 7.85e-6);
        result.PlateMass = volPlate + volStiff;

        // MaxRatio is the largest Ratio among all collected checks, or zero when there are none.
        result.MaxRatio = result.Checks.Count > 0 ? result.Checks.Max(c => c.Ratio) : 0;
        // Warnings starting with "!" fail the result just like a failed check, while other
        // warnings leave Ok untouched.
        result.Ok = result.Checks.All(c => c.Ok) && !result.Warnings.Any(w => w.StartsWith("!"));
        // Status joins the failed check names, then the "!" warnings with their marker, leading
        // spaces and trailing periods stripped, all separated by semicolons.
        result.Status = result.Ok ? "OK"
            : string.Join("; ",
                result.Checks.Where(c => !c.Ok).Select(c => c.Name)
                    .Concat(result.Warnings.Where(w => w.StartsWith("!")).Select(w => w.TrimStart('!', ' ').TrimEnd('.'))));
        return result;
    }

    /// <summary>Bitta (d, perSide) bo'yicha geometriya: boshlang'ich o'lchamlar va qadam bo'yicha oshirib tekshirish.</summary>
    private BasePlateResult TryGeometry(BasePlateInput input, int d, double abn, int perSide)
    {
        var st = input.Settings;
        var col = input.Section;
        var m = input.Materials;

        // Edge distance and anchor-to-flange clearance are each the larger of a diameter multiple
        // and a fixed minimum. For example, factor 2, minimum 60 and d = 24 give max(48, 60) = 60
        // mm.
        double edge = Math.Max(st.AnchorEdgeFactor * d, st.AnchorEdgeMin);
        double toFlange = Math.Max(st.AnchorToFlangeFactor * d, st.AnchorToFlangeMin);
        // A bare plate node has no traverse, so no traverse thickness is added to the width.
        double txr = st.NodeType == BaseNodeType.Plate ? 0 : st.TraverseThickness;

        var result = new BasePlateResult
        {
            Kind = st.Kind, NodeType = st.NodeType,
            AnchorDiameter = d, AnchorEdgeDistance = edge, TraverseThickness = txr
        };

        // Boshlang'ich o'lchamlar
        double b = 2 * (col.B / 2 + txr + toFlange + edge);
        // Rigid bases need room for anchors beyond both flanges along L, while pinned bases add
        // only a fixed overhang on each side.
        double L = st.Kind == BaseKind.Rigid
            ? col.H + 2 * (toFlange + edge)
            : col.H + 2 * st.OverhangLPinned;
        result.AnchorCount = st.Kind == BaseKind.Rigid ? 4 : 2;

        // Starting sizes are snapped up to the rounding grid so the growth loop keeps them on it.
        // With step 10, 412 becomes 420, and 420 stays 420 because the small epsilon in RoundUp
        // stops float noise from pushing an exact multiple up a step.
        L = RoundUp(L, st.RoundStep);
        b = RoundUp(b, st.RoundStep);

        double rb = NormsKmk.ConcreteRb(m.Concrete);

        // Oshirib tekshirish: yuklardan biri bajarilmasa — L va B oshiriladi
        int guard = 0;
        // Grows L and B together by one RoundStep until no load case's peak bearing stress exceeds
        // the local concrete resistance. RbLoc is recomputed on each pass because the confinement
        // factor depends on the plate size.
        while (true)
        {
            bool bearingOk = true;
            foreach (var lc in input.Loads)
                if (Stresses(lc, L, b).sMax > RbLoc(rb, L, b, st)) { bearingOk = false; break; }
            if (bearingOk) break;
            // After more than MaxGrowSteps enlargements this diameter yields no geometry, and
            // Calculate skips the null result.
            if (++guard > MaxGrowSteps) return null;
            L += st.RoundStep;
            b += st.RoundStep;
        }

        result.PlateL = L;
        result.PlateB = b;

        // Ancoralar plan bo'yicha
        double ux = L / 2 - edge;
        double uy = b / 2 - edge;
        // Rigid bases get four corner anchors, while pinned bases get two on the L = 0 axis, so
        // their L spacing is zero.
        if (st.Kind == BaseKind.Rigid)
        {
            result.AnchorSpacingL = 2 * ux;
            result.AnchorSpacingB = 2 * uy;
            result.Anchors.AddRange(new[] { (ux, uy), (-ux, uy), (ux, -uy), (-ux, -uy) });
        }
        else
        {
            result.AnchorSpacingL = 0;
            result.AnchorSpacingB = 2 * uy;
            result.Anchors.AddRange(new[] { (0.0, uy), (0.0, -uy) });
        }

        // ---------------- Tekshiruvlar
        CheckItem worstBearing = null, worstLocal = null;
        // Only the worst bearing case and the worst overall local-compression case, by ratio, are
        // kept, each tagged with its load case.
        foreach (var lc in input.Loads)
        {
            var (sMax, sMin) = Stresses(lc, L, b);
            double rbLoc = RbLoc(rb, L, b, st);
            var bearing = new CheckItem
            {
                Name = "Plita ostida betonning ezilishi", LoadCase = lc.Name,
                Formula = "σmax = N/(B·L) + 6M/(B·L²) ≤ Rb,loc = φb·Rb, φb = ∛(Aloc2/Aloc1) ≤ 2,5",
                NormRef = "KMK 2.03.01-96 (mahalliy siqilish)", Demand = sMax, Capacity = rbLoc, Unit = "MPa"
            };
            if (worstBearing == null || bearing.Ratio > worstBearing.Ratio) worstBearing = bearing;

            // Umumiy siqilish: tekis epyurada ψ = 1,0, notekisda ψ = 0,75
            if (lc.N > 0)
            {
                // Equal extreme stresses mean a uniform diagram with no moment, which earns ψ =
                // 1.0; any moment gives 0.75. Dividing MPa·mm² by 1000 turns the capacity into kN.
                double psi = Math.Abs(sMax - sMin) < 1e-9 ? 1.0 : 0.75;
                var local = new CheckItem
                {
                    Name = "Mahalliy siqilish (umumiy kuch)", LoadCase = lc.Name,
                    Formula = "N ≤ ψ·Rb,loc·Aloc1, ψ = 0,75 (notekis) yoki 1,0",
                    NormRef = "KMK 2.03.01-96", Demand = lc.N, Capacity = psi * rbLoc * L * b / 1000, Unit = "kN"
                };
                if (worstLocal == null || local.Ratio > worstLocal.Ratio) worstLocal = local;
            }
        }
        if (worstBearing != null) result.Checks.Add(worstBearing);
        if (worstLocal != null) result.Checks.Add(worstLocal);

        // Ancorlar
        double ra = NormsKmk.AnchorStrength(m.AnchorSteel, d) * abn * st.GammaC / 1000; // kN
        CheckItem worstAnchor = null;
        // Net tension is shared by the anchors on the tension side: perSide of them on a rigid
        // base, or both anchors of a pinned base under uplift.
        int rowsCount = st.Kind == BaseKind.Rigid ? perSide : 2;

        foreach (var lc in input.Loads)
        {
            // The net tension on the tension-side anchors is divided by rowsCount to get the
            // per-anchor demand checked against ra.
            double Znet = AnchorTension(lc, L, b, edge, st.Kind, result);
            var a = new CheckItem
            {
                Name = $"Anker boltlar (M{d}, cho'zilgan tomonda {rowsCount} dona)",
                LoadCase = lc.Name,
                Formula = st.Kind == BaseKind.Rigid ? "Z = (M − N·a)/y; Z/n ≤ Rba·Abn·γc"
                                                    : "Z = −N (ko'tarilish); Z/n ≤ Rba·Abn·γc",
                NormRef = "ShNQ 2.03.05-13; GOST 24379.1-2012",
                Demand = Znet / rowsCount, Capacity = ra, Unit = "kN"
            };
            if (worstAnchor == null || a.Ratio > worstAnchor.Ratio) worstAnchor = a;
        }
        // Validate guarantees at least one load case, so worstAnchor is set here. AnchorsOk finds
        // this check by its "Anker" name prefix.
        result.Checks.Add(worstAnchor);
        return result;
    }

    /// <summary>Bitta (d, n) geometriyada barcha ancor tekshiruvlari o'tdimi.</summary>
    private static bool AnchorsOk(BasePlateResult r) => r.Checks.Where(c => c.Name.StartsWith("Anker")).All(c => c.Ok);

    // ---------------------------------------------------------------- kuchlanish epyuralari

    /// <summary>Plita ostidagi kuchlanishlar: σ = N/A ± M/W (MPa).</summary>
    private static (double sMax, double sMin) Stresses(LoadCase lc, double L, double B)
    {
        // Uses the full B×L area and the elastic modulus about the L direction, scaling N (kN) and
        // M (kN·m) so the results are in MPa. The moment sign is dropped, so sMax is never below
        // sMin. For example, L = 400, B = 300, N = 600 and M = 60 give 5 ± 7.5, that is 12.5 and
        // −2.5 MPa.
        double A = B * L, W = B * L * L / 6;
        double npos = lc.N * 1000 / A;
        double mpos = Math.Abs(lc.M) * 1e6 / W;
        return (npos + mpos, npos - mpos);
    }

    /// <summary>Betonning lokal siqilishga qarshiligi</summary>
    private static double RbLoc(double rb, double L, double B, BasePlateSettings s)
    {
        // Without foundation top dimensions the factor stays 1, so the resistance equals Rb.
        double phi = 1.0;
        if (s.FoundationTopL > 0 && s.FoundationTopB > 0)
        {
            // c is the smaller free margin of foundation around the plate, never negative, and A2
            // adds that margin on all sides. For example, a 600×500 top under a 400×300 plate
            // gives c = 100, A2/A1 = 2.5 and φ = ∛2.5 ≈ 1.36, with φ clamped to the range 1 to
            // 2.5.
            double c = Math.Max(0, Math.Min((s.FoundationTopL - L) / 2, (s.FoundationTopB - B) / 2));
            double A2 = (L + 2 * c) * (B + 2 * c);
            phi = Math.Min(2.5, Math.Max(1.0, Math.Pow(A2 / (L * B), 1.0 / 3.0)));
        }
        return phi * rb;
    }

    /// <summary>Cho'zilgan tomondagi ancorlarga tushadigan kuch (kN). Sharnirli bazada — ko'tarilish kuchi −N.</summary>
    private static double AnchorTension(LoadCase lc, double L, double B, double edge, BaseKind kind, BasePlateResult r)
    {
        var (sMax, sMin) = Stresses(lc, L, B);
        // M is converted to kN·mm so that dividing it by a lever arm in mm gives kN.
        double M = Math.Abs(lc.M) * 1000, Np = lc.N, a = 0;

        if (kind == BaseKind.Pinned)
        {
            // A pinned base adds the lift-off "!" warning at most once, skipping it when any
            // warning already contains "moment". Its anchor demand is only the uplift −N, which is
            // zero under compression.
            if (Math.Abs(lc.M) > 1e-6 && sMin < 0 && !r.Warnings.Any(w => w.Contains("moment")))
                r.Warnings.Add("! Sharnirli bazaga moment berilgan va plita ajraladi — qattiq baza tanlang.");
            return Math.Max(0, -Np);
        }

        // On a rigid base, a plate with no tension anywhere leaves the anchors unloaded.
        if (sMin >= 0) return 0;                    // plita L bo'ylab to'liq siqilgan — ancor yuklanmaydi
        // When the whole plate is in tension, the demand is −N/2 plus the moment over the lever L
        // − 2·edge between the anchor lines.
        if (sMax <= 0) return Math.Max(0, -Np / 2 + M / (L - 2 * edge));

        // qisman ajralish — siqilgan qism uchburchak epyura
        double c = L * sMax / (sMax - sMin);
        double g = L / 2 - c / 3;
        a = L - c / 3 - edge;
        return Math.Max(0, (M - Np * g) / a);
    }

    // ---------------------------------------------------------------- plita qalinligi

    /// <summary>
    /// Plita qalinligi — konsol va kontur bo'yicha tayangan uchastkalarning eng katta momenti bo'yicha
    /// </summary>
    private void PlateThickness(BasePlateInput input, BasePlateResult r)
    {
        var st = input.Settings;
        var col = input.Section;
        double L = r.PlateL, B = r.PlateB;
        // mMax, gov and govCase track the largest moment per unit plate width over all regions and
        // load cases, together with the region description and load case behind it.
        double mMax = 0;
        string gov = "";
        string govCase = "";

        void Consider(double mm, string desc, string lcName)
        {
            if (mm > mMax) { mMax = mm; gov = desc; govCase = lcName; }
        }

        double txr = r.TraverseThickness;
        // overhang is the plate projection beyond each flange along L.
        double overhang = (L - col.H) / 2;

        foreach (var lc in input.Loads)
        {
            double sMax = Stresses(lc, L, B).sMax;
            // A load case with no compression under the plate loads no region, so it is skipped.
            if (sMax <= 0) continue;

            // A bare plate checks the cantilever beyond the flange and the three-sided panel
            // beside the web. Traverse nodes check the four-sided panel inside the column, the
            // three-sided strip beyond the flange, and the strip outside the traverse, which is
            // treated as a panel between ribs or as a cantilever.
            if (st.NodeType == BaseNodeType.Plate)
            {
                Consider(sMax * overhang * overhang / 2, $"konsol, c = {overhang:0} mm", lcName: lc.Name);
                var panel = Galerkin(sMax, col.H - 2 * col.Tf, (B - col.Tw) / 2);
                Consider(panel.m, panel.desc, lc.Name);
            }
            else
            {
                // 4 tomoni tayangan uchastka
                double ca = col.H - 2 * col.Tf, cb = (col.B - col.Tw) / 2;
                // The coefficient is looked up from the long-to-short side ratio and multiplies
                // the short side squared.
                double beta = NormsKmk.GalerkinAlpha(Math.Max(ca, cb) / Math.Min(ca, cb));
                Consider(beta * sMax * Math.Min(ca, cb) * Math.Min(ca, cb),
                    $"4 tomoni tayangan, {ca:0}×{cb:0} mm, α = {beta:0.000}", lc.Name);

                // 3 tomoni tayangan uchastka
                var strip = Galerkin(sMax, col.B, overhang);
                Consider(strip.m, strip.desc, lc.Name);

                // extUnsupp is the plate width left outside the traverse on each side.
                double extUnsupp = B / 2 - col.B / 2 - txr;
                if (st.NodeType == BaseNodeType.TraverseRibs)
                {
                    var cell = Galerkin(sMax, col.H - col.Tf, extUnsupp);
                    Consider(cell.m, cell.desc + " (qovurg'alar orasida)", lc.Name);
                }
                else
                {
                    Consider(sMax * extUnsupp * extUnsupp / 2, $"traversadan konsol, c = {extUnsupp:0} mm", lc.Name);
                }
            }
        }

        // Ry qalinlikka bog'liq — qalinlik va Ry o'zaro takrorlanib aniqlanadi
        double t = st.MinPlateThickness;
        double tReq = 0, ry = 0;
        // Ry depends on thickness, so starting from the minimum thickness the required thickness
        // is recomputed with the Ry for the current t and rounded up to a plate size. This repeats
        // until t stops changing or 20 rounds pass. For example, Mmax = 5000 N·mm/mm and Ry·γc =
        // 240 MPa give tReq = √125 ≈ 11.2 mm before rounding.
        for (int iter = 0; iter < 20; iter++)
        {
            var (ryCur, _, inTable) = NormsKmk.SteelStrength(input.Materials.PlateSteel, t);
            ry = ryCur;
            // A missing table entry adds a "!" warning for that t, and warnings for thicknesses
            // left behind are removed at the end.
            if (!inTable)
                r.Warnings.Add($"! {input.Materials.PlateSteel} po'lati t = {t:0} mm uchun jadvalda yo'q — boshqa po'lat tanlang.");

            // With no positive bearing stress, mMax stays 0, so tReq is 0 and the minimum
            // thickness is kept.
            tReq = Math.Sqrt(6 * mMax / (ry * st.GammaCPlate));
            double next = Math.Max(st.MinPlateThickness, NormsKmk.RoundUpPlate(tReq));
            if (Math.Abs(next - t) < 1e-6) break;
            t = next;
        }

        r.PlateT = t;
        r.Checks.Add(new CheckItem
        {
            Name = "Opora plitasi qalinligi (" + gov + ")", LoadCase = govCase,
            Formula = "t ≥ √(6·Mmax / (Ry·γc))", NormRef = "ShNQ 2.03.05-13",
            Demand = tReq, Capacity = r.PlateT, Unit = "mm"
        });
        // A thickness above the allowed maximum is a "!" warning, so the result fails even though
        // it is not a failed check.
        if (r.PlateT > st.MaxPlateThickness + 1e-6)
            r.Warnings.Add($"! Plita qalinligi {r.PlateT:0} mm > {st.MaxPlateThickness:0} mm — qovurg'a yoki traversa kerak (keyingi bosqich).");

        // Oxirgi qalinlikka tegishli bo'lmagan «jadvalda yo'q» ogohlantirishlari olib tashlanadi
        bool IsStale(string w) => w.Contains("jadvalda yo'q") && !w.Contains($"t = {t:0} mm");
        r.Warnings.RemoveAll(IsStale);
    }

    /// <summary>Traversa balandligi — chok uzunligi bo'yicha; traversa konsolining egilishi tekshiruvi</summary>
    private void Traverse(BasePlateInput input, BasePlateResult r)
    {
        var st = input.Settings;
        var col = input.Section;
        double t = r.TraverseThickness;

        // Weld-metal strength comes from the electrode, and boundary strength from the plate
        // steel's Run at the traverse thickness.
        double rwf = NormsKmk.WeldRwf(input.Materials.Electrode);
        var (ry, run, _) = NormsKmk.SteelStrength(input.Materials.PlateSteel, t);
        double rwz = NormsKmk.WeldRwz(run);

        double Fmax = 0;
        string gov = "";
        foreach (var lc in input.Loads)
        {
            // Traversaga tushadigan kuch: N/2, qattiq bazada + M/(h − tf)
            double Nres = Math.Max(0, lc.N) / 2 + (st.Kind == BaseKind.Rigid ? Math.Abs(lc.M) * 1000 / (col.H - col.Tf) : 0);
            if (Nres > Fmax) { Fmax = Nres; gov = lc.Name; }
        }

        // Leg sizes run from the minimum for the thicker part up to 1.2 times the thinner part,
        // and never go below that minimum.
        double kfMin = NormsKmk.MinWeldLeg(Math.Max(t, col.Tf));
        double kfMax = Math.Max(kfMin, Math.Floor(1.2 * Math.Min(t, col.Tf)));
        double kf = kfMin;
        double lw = 0;
        // Tries legs from the smallest upward. Four welds share Fmax, the lower of weld-metal and
        // boundary strength sets the capacity per mm, and 10 mm is added to the length. The loop
        // stops at the first leg whose length without the 10 mm is within 85·0.7·kf.
        for (; kf <= kfMax + 1e-9; kf++)
        {
            double aw = Math.Min(0.7 * rwf, 1.0 * rwz) * kf * st.GammaC;
            lw = Fmax * 1000 / (4 * aw) + 10;
            if (lw - 10 <= 85 * 0.7 * kf) break;
        }
        // If no leg met the length limit, the loop exits one step past kfMax, so kf is pulled
        // back. lw keeps the value from the largest leg, and the "!" warning below fires.
        if (kf > kfMax) kf = kfMax;

        // The traverse is at least as tall as the weld length and the configured minimum, then
        // snapped to the rounding grid.
        double H = Math.Max(st.MinTraverseHeight, lw);
        r.TraverseHeight = RoundUp(H, st.RoundStep);

        r.TraverseWeldLeg = kf;

        r.Checks.Add(new CheckItem
        {
            Name = $"Traversa choki (balandligi {r.TraverseHeight:0} mm, kf = {kf:0} mm)", LoadCase = gov,
            Formula = "F = N/2 + M/(h − tf); lw = F/(4·β·kf·Rw·γc) + 10 ≤ htr",
            NormRef = "ShNQ 2.03.05-13",
            Demand = lw, Capacity = r.TraverseHeight, Unit = "mm"
        });
        if (lw - 10 > 85 * 0.7 * kf)
            r.Warnings.Add("! Traversa choki 85·βf·kf dan uzun — traversani qalinlashtiring yoki qovurg'a qo'shing.");

        // Traversa konsolining egilishi
        double outT = (r.PlateL - col.H) / 2;
        CheckItem worstTrav = null;
        foreach (var lc in input.Loads)
        {
            var s = Stresses(lc, r.PlateL, r.PlateB);
            if (s.sMax <= 0 || outT <= 0) continue;
            // Each traverse carries half the plate width of bearing pressure as a line load q =
            // sMax·B/2 over the cantilever outT. The root moment q·c²/2 is divided by the
            // rectangular modulus t·h²/6.
            double sigma = s.sMax * r.PlateB / 2 * outT * outT / 2 / (t * r.TraverseHeight * r.TraverseHeight / 6);
            var c = new CheckItem
            {
                Name = "Traversa konsolining egilishi", LoadCase = lc.Name,
                Formula = "σ = q·c²/2 / (t·h²/6) ≤ Ry·γc", NormRef = "ShNQ 2.03.05-13",
                Demand = sigma, Capacity = ry * st.GammaC, Unit = "MPa"
            };
            if (worstTrav == null || c.Ratio > worstTrav.Ratio) worstTrav = c;
        }
        if (worstTrav != null) r.Checks.Add(worstTrav);

        // On a rib node, the ribs take the configured thickness and the traverse height, which the
        // mass formula in Calculate uses.
        if (st.NodeType == BaseNodeType.TraverseRibs)
        {
            r.RibThickness = st.RibThickness;
            r.RibHeight = r.TraverseHeight;
        }
    }

    /// <summary>Kolonna–plita choki: tokcha va devor choklarining katetlari tanlanadi va
    /// chok metali hamda chegara metali bo'yicha tekshiriladi. Traversali bazada faqat minimal katetlar olinadi.</summary>
    private void Weld(BasePlateInput input, BasePlateResult r)
    {
        var st = input.Settings;
        var col = input.Section;

        var (_, run, _) = NormsKmk.SteelStrength(input.Materials.PlateSteel, r.PlateT);
        double rwf = NormsKmk.WeldRwf(input.Materials.Electrode);
        double rwz = NormsKmk.WeldRwz(run);

        // aBound is the total flange weld length (the outer faces plus the inner faces beside the
        // web on both flanges), and dHIAL is the web weld length on both sides. sKern acts as a
        // per-unit-leg modulus of the flange welds, so a stress follows from dividing by
        // f·kf·sKern.
        double aBound = 2 * col.B + 2 * (col.B - col.Tw);
        double dHIAL = 2 * (col.H - 2 * col.Tf);
        double sKern = 2 * (col.B * Math.Pow(col.H / 2, 2) + (col.B - col.Tw) * Math.Pow(col.H / 2 - col.Tf, 2)) / (col.H / 2);

        // Kolonna–plita chokining minimal kateti — eng katta qalinlik bo'yicha
        double weldMin = NormsKmk.MinWeldLeg(Math.Max(r.PlateT, col.Tf));

        // Traverse nodes get only minimum legs and no weld check, with the web leg capped at the
        // flange leg.
        if (st.NodeType != BaseNodeType.Plate)
        {
            r.WeldLeg = weldMin;
            r.WeldLegWeb = Math.Min(weldMin, Math.Max(NormsKmk.MinWeldLeg(Math.Max(r.PlateT, col.Tw)), Math.Floor(1.2 * col.Tw)));
            return;
        }

        double weldMinW = NormsKmk.MinWeldLeg(Math.Max(r.PlateT, col.Tw));
        double lwMaxF = Math.Floor(1.2 * col.Tf);
        double lwMaxW = Math.Floor(1.2 * col.Tw);
        // When 1.2·t falls below the minimum leg, the minimum is used and a warning without "!"
        // records it.
        if (lwMaxF < weldMin) { r.Warnings.Add($"Tokcha choki: kf,min = {weldMin} mm > 1,2·tf — kf = {weldMin} qabul qilindi."); lwMaxF = weldMin; }
        if (lwMaxW < weldMinW) { r.Warnings.Add($"Devor choki: kf,min = {weldMinW} mm > 1,2·tw — kf = {weldMinW} qabul qilindi."); lwMaxW = weldMinW; }

        CheckItem worst = null;
        // Raises the flange leg 1 mm at a time, with the web leg following it within its own
        // limits. For each leg it keeps the worst check over all load cases and both weld
        // sections, and stops at the first leg that passes; otherwise the largest leg and its
        // failing check remain.
        for (double kf = weldMin; kf <= lwMaxF + 1e-9; kf += 1)
        {
            double kw = Math.Max(weldMinW, Math.Min(kf, lwMaxW));

            CheckItem c = null;
            foreach (var lc in input.Loads)
            {
                foreach (var (f, rw, rwName) in new[] { (0.7, rwf, "chok metali"), (1.0, rwz, "chegara metali") })
                {
                    double area = f * (kf * aBound + kw * dHIAL);
                    // Kolonna uchi frezerlangan bo'lsa (<see cref="BasePlateSettings.MilledEnd"/>)
                    // siqiluvchi kuch (N > 0) kontakt orqali o'tadi
                    double nUse = st.MilledEnd && lc.N > 0 ? 0 : Math.Abs(lc.N);
                    double sN = nUse * 1000 / area;
                    double sM = Math.Abs(lc.M) * 1e6 / (f * kf * sKern);
                    double tau = Math.Sqrt(lc.Qx * lc.Qx + lc.Qy * lc.Qy) * 1000 / (f * kw * dHIAL);
                    // Normal stresses from N and M add on the flange welds, then combine
                    // vectorially with the web shear.
                    double comb = Math.Sqrt(Math.Pow(sN + sM, 2) + tau * tau);

                    var cc = new CheckItem
                    {
                        Name = $"Kolonna–plita choki, tokcha kf = {kf:0} mm, devor kf = {kw:0} mm ({rwName})",
                        LoadCase = lc.Name,
                        Formula = "√((N/Aw + M/Ww,tokcha)² + (Q/Aw,devor)²) ≤ Rw·γc",
                        NormRef = "ShNQ 2.03.05-13",
                        Demand = comb, Capacity = rw * st.GammaC, Unit = "MPa"
                    };
                    if (c == null || cc.Ratio > c.Ratio) c = cc;
                }
            }

            worst = c;
            r.WeldLeg = kf;
            r.WeldLegWeb = kw;
            if (c.Ok) break;
        }
        if (worst != null) r.Checks.Add(worst);
        // This warning has no "!", but a failed weld still fails the result through its check.
        if (worst != null && !worst.Ok)
            r.Warnings.Add("Chok yetmaydi: kolonna uchini frezerlash (siqilish kontakt orqali) yoki qovurg'alar kerak.");
    }

    /// <summary>Siljish — gorizontal kuch plita ostidagi ishqalanish bilan qoplanadi: Q ≤ f·N</summary>
    private void Shear(BasePlateInput input, BasePlateResult r)
    {
        var st = input.Settings;
        CheckItem worst = null;
        foreach (var lc in input.Loads)
        {
            // Uses the resultant of both horizontal components. Cases without horizontal force are
            // skipped, and a tensile N gives zero friction capacity.
            double q = Math.Sqrt(lc.Qx * lc.Qx + lc.Qy * lc.Qy);
            if (q < 1e-9) continue;
            var c = new CheckItem
            {
                Name = "Siljish (ishqalanish)", LoadCase = lc.Name,
                Formula = "Q ≤ f·N, f = " + st.FrictionCoefficient.ToString("0.00"), NormRef = "ShNQ 2.03.05-13",
                Demand = q, Capacity = st.FrictionCoefficient * Math.Max(0, lc.N), Unit = "kN"
            };
            if (worst == null || c.Ratio > worst.Ratio) worst = c;
        }
        if (worst == null) return; // gorizontal kuchlar yo'q — taqqoslanadigan narsa yo'q
        r.Checks.Add(worst);
        if (!worst.Ok)
            r.Warnings.Add("Siljish ishqalanish bilan qoplanmaydi — plita ostiga tirgak (upor) kerak.");
    }

    /// <summary>Anker uzunligi — betonga kiruvchi qism va ustki zaxira yig'indisi standart uzunlikka yaxlitlanadi</summary>
    private void AnchorLength(BasePlateInput input, BasePlateResult r)
    {
        var st = input.Settings;
        int d = r.AnchorDiameter;
        // The thread allowance steps with diameter: 20 mm up to M30, 25 mm up to M42, and 30 mm
        // above.
        double thread = d <= 30 ? 20 : d <= 42 ? 25 : 30;

        // Betonga kiruvchi uzunlik va qistirma, plita, gayka, rezba zaxirasi
        double embedTotal = st.AnchorEmbedFactor * d;
        // The required length is the embedment plus grout, plate thickness, thread allowance and a
        // further 2.1·d. The standard-length lookup rounds it and reports when the series is
        // exceeded.
        double extra = st.GroutThickness + r.PlateT + thread + 1.6 * d + 0.5 * d;
        r.AnchorLength = NormsKmk.AnchorStandardLength(d, embedTotal + extra, out bool exceeded);
        if (exceeded)
            r.Warnings.Add($"Anker M{d}: kerakli uzunlik {embedTotal + extra:0} mm standart qatordan uzun — {r.AnchorLength:0} mm qabul qilindi, GOST 24379.1 bo'yicha tekshiring.");
    }

    // ---------------------------------------------------------------- yordamchi

    private static double RoundUp(double v, double step) => Math.Ceiling(v / step - 1e-9) * step;

    private static void Validate(BasePlateInput input)
    {
        var col = input.Section ?? throw new ArgumentException("Kesim berilmagan.");
        if (col.Kind != SectionKind.IBeam)
            throw new NotSupportedException("Hozircha faqat qo'shtavr kesim (keyingi bosqich: kvadrat truba).");
        // Rejects non-positive dimensions and flanges that fill the height, because H − 2·Tf and H
        // − Tf are used later as spans and lever arms.
        if (col.H <= 0 || col.B <= 0 || col.Tw <= 0 || col.Tf <= 0 || 2 * col.Tf >= col.H)
            throw new ArgumentException("Kesim o'lchamlari noto'g'ri: " + col.Name);
        if (input.Loads == null || input.Loads.Count == 0)
            throw new ArgumentException("Kamida bitta yuk kombinatsiyasi kerak.");
    }

    // ---------------------------------------------------------------- uch tomoni tayangan plastinka

    /// <summary>Uch tomoni tayangan plastinka momenti: M = β·q·a1²; b1/a1 &lt; 0,5 da konsol sifatida hisoblanadi</summary>
    internal static (double m, string desc) Galerkin(double q, double a1, double b1)
    {
        // The side ratio selects β from a table. A null β sends the strip to the cantilever
        // formula q·b1²/2 instead.
        double confOne = b1 / a1;
        var beta = NormsKmk.GalerkinBeta(confOne);
        if (beta == null) return (q * b1 * b1 / 2, $"konsol, c = {b1:0} mm (b1/a1 < 0,5)");

        return (beta.Value * q * a1 * a1, $"3 tomoni tayangan, a1 = {a1:0}, b1 = {b1:0} mm, β = {beta.Value:0.000}");
    }
}
