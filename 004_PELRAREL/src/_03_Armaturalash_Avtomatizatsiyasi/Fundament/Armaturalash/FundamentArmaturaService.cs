using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash
{
    /// <summary>
    /// Фундамент ёки плита шакли (FundamentShape) бўйича стерженлар: пастки ва юқори тўрлар, П-скобалар,
    /// колонна ва пролёт қўшимчалари, лягушка/каркас, шпилька, фиксаторлар; подколонник ва девор ён
    /// сеткалари ҳамда колонна выпусклари. Очиқ транзакция ичида чақирилади. Ҳар бир стерженнинг
    /// изоҳига (Comments) CommentPrefix ва вазифаси ёзилади — ҳужжатлар ва ApplyMeshKeys шунга қарайди.
    /// </summary>
    public class FundamentArmaturaService
    {
        private const double MmPerFt = 304.8;
        private const double Tol = 1.0 / MmPerFt;
        private const string KitParam = "ADSK_Комплект";

        private readonly Document _doc;
        private readonly FundamentArmaturaSettings _s;

        public string CommentPrefix { get; set; } = "Фундамент";
        /// <summary>Узун стерженлар ҳар бир пролётда (таянчлар орасида эмас) StockLengthMm бўйича уланади.</summary>
        public bool SpanSplices { get; set; }
        /// <summary>Фундамент плитаси: колонна қўшимчаси пастки тўрга, пролёт қўшимчаси юқори тўрга қўйилади.</summary>
        public bool FoundationSlab { get; set; }

        public FundamentArmaturaService(Document doc, FundamentArmaturaSettings settings)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _s = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        private static double Ft(double mm) => mm / MmPerFt;

        // =================================================================
        //  Асосий тўрлар
        // =================================================================
        public FundamentArmaturaResult Create(FundamentShape sh)
        {
            var r = new FundamentArmaturaResult();
            if (sh == null || sh.Loops == null || sh.Loops.Count == 0 || sh.Thickness <= 0)
            {
                r.Warnings.Add("фундамент шакли аниқланмади.");
                return r;
            }
            double side = Ft(_s.SideCoverMm);
            double zBot = sh.BottomZ + Ft(_s.BottomCoverMm);
            double zTop = sh.TopZ - Ft(_s.TopCoverMm);
            if (zTop - zBot < Tol * 20)
            {
                r.Warnings.Add("қалинлик ҳимоя қатламларига етмайди.");
                return r;
            }
            double botX = 0, botY = 0, topX = 0, topY = 0;
            if (_s.Bottom.Enabled && Ready(_s.Bottom, r, "пастки тўр"))
            {
                botX = _s.Bottom.BarTypeX.BarNominalDiameter;
                botY = _s.Bottom.BarTypeY.BarNominalDiameter;
                double bend = _s.Bottom.BendEnds ? Math.Min(Ft(_s.Bottom.BendLengthMm), zTop - zBot) : 0;
                r.BottomX += Mesh(sh, true, _s.Bottom.BarTypeX, Ft(_s.Bottom.StepXMm), zBot + botX / 2, side, bend, "пастки тўр X", r);
                r.BottomY += Mesh(sh, false, _s.Bottom.BarTypeY, Ft(_s.Bottom.StepYMm), zBot + botX + botY / 2, side, bend, "пастки тўр Y", r);
            }
            if (_s.Top.Enabled && Ready(_s.Top, r, "юқори тўр"))
            {
                topX = _s.Top.BarTypeX.BarNominalDiameter;
                topY = _s.Top.BarTypeY.BarNominalDiameter;
                double bend = _s.Top.BendEnds ? -Math.Min(Ft(_s.Top.BendLengthMm), zTop - zBot) : 0;
                r.TopX += Mesh(sh, true, _s.Top.BarTypeX, Ft(_s.Top.StepXMm), zTop - topX / 2, side, bend, "юқори тўр X", r);
                r.TopY += Mesh(sh, false, _s.Top.BarTypeY, Ft(_s.Top.StepYMm), zTop - topX - topY / 2, side, bend, "юқори тўр Y", r);
            }
            double z1 = zBot + botX + botY, z2 = zTop - topX - topY;
            if (_s.Skoba.Enabled && _s.Skoba.BarType != null) r.Skoba += Skoba(sh, side, zBot, zTop, r);
            if (_s.ColumnTopBars && _s.ColumnTopBarType != null)
                r.ColumnTop += SupportExtras(sh, FoundationSlab ? z1 + _s.ColumnTopBarType.BarNominalDiameter / 2 : z2 - _s.ColumnTopBarType.BarNominalDiameter / 2, r);
            if (_s.MidspanBottomBars && _s.MidspanBottomBarType != null)
                r.MidspanBottom += MidspanExtras(sh, FoundationSlab ? z2 - _s.MidspanBottomBarType.BarNominalDiameter / 2 : z1 + _s.MidspanBottomBarType.BarNominalDiameter / 2, r);
            if (_s.SpatialFrame && _s.FrameBarType != null && _s.Bottom.Enabled && _s.Top.Enabled)
            {
                int n = Frames(sh, side, z1, z2, r);
                if (_s.FrameKind == FundamentFrameKind.Karkas) r.Karkas += n; else r.Frame += n;
            }
            if (_s.SlabShpilka && _s.SlabShpilkaBarType != null && _s.Bottom.Enabled && _s.Top.Enabled)
                r.SlabShpilka += Pins(sh, side, zBot, zTop, r);
            if (_s.Fixator && _s.Bottom.Enabled) Fixators(sh, side, r);
            return r;
        }

        private static bool Ready(FundamentTorSettings t, FundamentArmaturaResult r, string name)
        {
            if (t.BarTypeX != null && t.BarTypeY != null && t.StepXMm > 0 && t.StepYMm > 0) return true;
            r.Warnings.Add(name + ": арматура тури ёки қадам танланмаган.");
            return false;
        }

        /// <summary>
        /// One direction of a mesh: bars along u (alongU) stepped along v, or the other way round,
        /// cut by the outline at the side cover; bends turn up (positive) or down (negative) at both
        /// ends. Equal neighbouring bars become one set when GroupIntoSets is on.
        /// </summary>
        private int Mesh(FundamentShape sh, bool alongU, RebarBarType bt, double step, double z, double side, double bend,
            string role, FundamentArmaturaResult r)
        {
            if (step <= 0) return 0;
            var outer = sh.Loops[0];
            double lo = (alongU ? outer.Min(p => p.V) : outer.Min(p => p.U)) + side + bt.BarNominalDiameter / 2;
            double hi = (alongU ? outer.Max(p => p.V) : outer.Max(p => p.U)) - side - bt.BarNominalDiameter / 2;
            var lines = new List<(double t, double a, double b)>();
            for (double t = lo; t <= hi + 1e-9; t += step)
                foreach (var seg in Slice(sh.Loops, alongU, t))
                {
                    double a = seg.Item1 + side, b = seg.Item2 - side;
                    if (b - a > 2 * bt.BarNominalDiameter) lines.Add((t, a, b));
                }
            XYZ normal = alongU ? sh.DirToGlobal(0, 1) : sh.DirToGlobal(1, 0);
            int bars = 0;
            for (int i = 0; i < lines.Count;)
            {
                var ln = lines[i];
                var pieces = Pieces(ln.a, ln.b, bt, i);
                int n = 1;
                // Neighbours at one step with the same ends and no splice join the set.
                if (_s.GroupIntoSets && pieces.Count == 1)
                    while (i + n < lines.Count && Math.Abs(lines[i + n].t - ln.t - n * step) < Tol
                        && Math.Abs(lines[i + n].a - ln.a) < Tol && Math.Abs(lines[i + n].b - ln.b) < Tol) n++;
                foreach (var pc in pieces)
                {
                    var pts = new List<XYZ>();
                    XYZ P(double s) => alongU ? sh.ToGlobal(s, ln.t, z) : sh.ToGlobal(ln.t, s, z);
                    XYZ up = sh.WorldUp * bend;
                    if (bend != 0 && pc.Item1 <= ln.a + Tol) pts.Add(P(pc.Item1) + up);
                    pts.Add(P(pc.Item1));
                    pts.Add(P(pc.Item2));
                    if (bend != 0 && pc.Item2 >= ln.b - Tol) pts.Add(P(pc.Item2) + up);
                    Bar(sh.Element, bt, pts, normal, role, n, step, r);
                }
                r.Splices += (pieces.Count - 1) * n;
                bars += n;
                i += n;
            }
            return bars;
        }

        /// <summary>
        /// Where a line at t across the outline (u or v held at t) runs inside it, as pairs of the
        /// other coordinate; holes cut the line too (even-odd rule).
        /// </summary>
        internal static List<Tuple<double, double>> Slice(List<List<UV>> loops, bool alongU, double t)
        {
            var xs = new List<double>();
            foreach (var loop in loops)
                for (int i = 0; i < loop.Count; i++)
                {
                    UV a = loop[i], b = loop[(i + 1) % loop.Count];
                    double ta = alongU ? a.V : a.U, tb = alongU ? b.V : b.U;
                    double sa = alongU ? a.U : a.V, sb = alongU ? b.U : b.V;
                    if ((ta <= t) == (tb <= t)) continue;
                    xs.Add(sa + (t - ta) * (sb - sa) / (tb - ta));
                }
            xs.Sort();
            var segs = new List<Tuple<double, double>>();
            for (int i = 0; i + 1 < xs.Count; i += 2) segs.Add(Tuple.Create(xs[i], xs[i + 1]));
            return segs;
        }

        /// <summary>
        /// A bar longer than the stock length is cut into lapped pieces; with Stagger every other
        /// bar starts with a half piece, so laps of neighbours do not meet.
        /// </summary>
        private List<Tuple<double, double>> Pieces(double a, double b, RebarBarType bt, int index)
        {
            var list = new List<Tuple<double, double>>();
            double stock = Ft(_s.StockLengthMm);
            if (!_s.SpliceLongBars || b - a <= stock + Tol || stock <= 0)
            {
                list.Add(Tuple.Create(a, b));
                return list;
            }
            double lap = _s.LapLengthFt(bt);
            if (lap >= stock / 2) lap = stock / 2;
            double start = a, first = _s.Stagger && index % 2 == 1 ? Math.Max(stock / 2, lap * 2) : stock;
            double len = first;
            while (b - start > len + Tol)
            {
                list.Add(Tuple.Create(start, start + len));
                start = start + len - lap;
                len = stock;
            }
            list.Add(Tuple.Create(start, b));
            return list;
        }

        // =================================================================
        //  П-скобалар, қўшимчалар, каркас, шпилька, фиксатор
        // =================================================================

        /// <summary>U-bars along each edge of the outer outline: up the edge face from the bottom layer to the top, legs inwards.</summary>
        private int Skoba(FundamentShape sh, double side, double zBot, double zTop, FundamentArmaturaResult r)
        {
            RebarBarType bt = _s.Skoba.BarType;
            double step = Ft(_s.Skoba.StepMm), leg = Ft(_s.Skoba.LegLengthMm), d = bt.BarNominalDiameter;
            if (step <= 0) return 0;
            var outer = sh.Loops[0];
            double sign = Area(outer) > 0 ? 1 : -1;
            int bars = 0;
            for (int i = 0; i < outer.Count; i++)
            {
                UV a = outer[i], b = outer[(i + 1) % outer.Count];
                double len = (b - a).GetLength();
                if (len < 2 * side + step / 2) continue;
                UV dir = (b - a) / len;
                UV inward = new UV(-dir.V * sign, dir.U * sign);
                int n = (int)Math.Floor((len - 2 * side) / step) + 1;
                UV p = a + dir * (side + (len - 2 * side - (n - 1) * step) / 2) + inward * (side + d / 2);
                UV q = p + inward * leg;
                var pts = new List<XYZ>
                {
                    sh.ToGlobal(q.U, q.V, zBot + d / 2), sh.ToGlobal(p.U, p.V, zBot + d / 2),
                    sh.ToGlobal(p.U, p.V, zTop - d / 2), sh.ToGlobal(q.U, q.V, zTop - d / 2)
                };
                XYZ normal = sh.DirToGlobal(dir.U, dir.V);
                if (_s.GroupIntoSets) Bar(sh.Element, bt, pts, normal, "П-скоба", n, step, r);
                else for (int k = 0; k < n; k++) Bar(sh.Element, bt, pts.Select(x => x + normal * (k * step)).ToList(), normal, "П-скоба", 1, 0, r);
                bars += n;
            }
            return bars;
        }

        /// <summary>Extra bars both ways over (or under) each support, ColumnTopHalfMm each side of its centre, at the top mesh step across its width.</summary>
        private int SupportExtras(FundamentShape sh, double z, FundamentArmaturaResult r)
        {
            RebarBarType bt = _s.ColumnTopBarType;
            double half = Ft(_s.ColumnTopHalfMm), step = Ft((FoundationSlab ? _s.Bottom : _s.Top).StepXMm);
            string role = FoundationSlab ? "колонналар остидаги қўшимча (паст)" : "колонна устидаги қўшимча";
            int bars = 0;
            foreach (SlabBeam sup in sh.Supports.Where(x => x.Footprint != null && x.Footprint.Count > 2))
            {
                double u0 = sup.Footprint.Min(p => p.U), u1 = sup.Footprint.Max(p => p.U);
                double v0 = sup.Footprint.Min(p => p.V), v1 = sup.Footprint.Max(p => p.V);
                double cu = (u0 + u1) / 2, cv = (v0 + v1) / 2;
                int nu = Math.Max(2, (int)Math.Floor((v1 - v0) / step) + 1), nv = Math.Max(2, (int)Math.Floor((u1 - u0) / step) + 1);
                double sv = (v1 - v0) / (nu - 1), su = (u1 - u0) / (nv - 1);
                Bar(sh.Element, bt, new List<XYZ> { sh.ToGlobal(cu - half, v0, z), sh.ToGlobal(cu + half, v0, z) }, sh.DirToGlobal(0, 1), role + " X", nu, sv, r);
                Bar(sh.Element, bt, new List<XYZ> { sh.ToGlobal(u0, cv - half, z + bt.BarNominalDiameter), sh.ToGlobal(u0, cv + half, z + bt.BarNominalDiameter) }, sh.DirToGlobal(1, 0), role + " Y", nv, su, r);
                bars += nu + nv;
            }
            return bars;
        }

        /// <summary>
        /// Extra bars in the middle of each span between two supports in one row (along u or v):
        /// span / MidspanSpanDivider long, centred, across the narrower support's width.
        /// </summary>
        private int MidspanExtras(FundamentShape sh, double z, FundamentArmaturaResult r)
        {
            RebarBarType bt = _s.MidspanBottomBarType;
            double step = Ft((FoundationSlab ? _s.Top : _s.Bottom).StepXMm);
            string role = FoundationSlab ? "колонналар ораси қўшимча (юқори)" : "пролёт ўртаси қўшимча (паст)";
            var centres = sh.Supports.Where(x => x.Footprint != null && x.Footprint.Count > 2)
                .Select(x => new UV((x.Footprint.Min(p => p.U) + x.Footprint.Max(p => p.U)) / 2, (x.Footprint.Min(p => p.V) + x.Footprint.Max(p => p.V)) / 2)).ToList();
            int bars = 0, div = Math.Max(1, _s.MidspanSpanDivider);
            foreach (bool alongU in new[] { true, false })
                foreach (UV a in centres)
                {
                    // The nearest support further along the same row.
                    UV b = centres.Where(c => Math.Abs(alongU ? c.V - a.V : c.U - a.U) < Ft(300) && (alongU ? c.U - a.U : c.V - a.V) > Tol)
                        .OrderBy(c => alongU ? c.U : c.V).FirstOrDefault();
                    if (b == null) continue;
                    double span = alongU ? b.U - a.U : b.V - a.V, mid = (alongU ? a.U + b.U : a.V + b.V) / 2, t = alongU ? a.V : a.U;
                    int n = 3;
                    double t0 = t - step;
                    var pts = alongU
                        ? new List<XYZ> { sh.ToGlobal(mid - span / div / 2, t0, z), sh.ToGlobal(mid + span / div / 2, t0, z) }
                        : new List<XYZ> { sh.ToGlobal(t0, mid - span / div / 2, z), sh.ToGlobal(t0, mid + span / div / 2, z) };
                    Bar(sh.Element, bt, pts, alongU ? sh.DirToGlobal(0, 1) : sh.DirToGlobal(1, 0), role, n, step, r);
                    bars += n;
                }
            return bars;
        }

        /// <summary>Grid points FrameStepMm (or the given step) apart inside the outline, at least the side cover from its edges.</summary>
        private static List<UV> Grid(FundamentShape sh, double step, double side)
        {
            var pts = new List<UV>();
            if (step <= 0) return pts;
            var outer = sh.Loops[0];
            for (double u = outer.Min(p => p.U) + side + step / 2; u < outer.Max(p => p.U) - side; u += step)
                foreach (var seg in Slice(sh.Loops, false, u))
                    for (double v = seg.Item1 + side + step / 2; v < seg.Item2 - side; v += step) pts.Add(new UV(u, v));
            return pts;
        }

        /// <summary>Z-shaped supports (лягушка) or upright frames between the two meshes: a foot on the bottom layer, up, a foot on the top.</summary>
        private int Frames(FundamentShape sh, double side, double z1, double z2, FundamentArmaturaResult r)
        {
            RebarBarType bt = _s.FrameBarType;
            double foot = Ft(_s.FrameFootMm), d = bt.BarNominalDiameter;
            string role = _s.FrameKind == FundamentFrameKind.Karkas ? "фазовий каркас" : "лягушка";
            int n = 0;
            foreach (UV p in Grid(sh, Ft(_s.FrameStepMm), side))
            {
                var pts = new List<XYZ>
                {
                    sh.ToGlobal(p.U - foot, p.V, z1 + d / 2), sh.ToGlobal(p.U, p.V, z1 + d / 2),
                    sh.ToGlobal(p.U, p.V, z2 - d / 2), sh.ToGlobal(p.U + foot, p.V, z2 - d / 2)
                };
                Bar(sh.Element, bt, pts, sh.DirToGlobal(0, 1), role, 1, 0, r);
                n++;
            }
            return n;
        }

        /// <summary>Upright pins through both meshes, SlabShpilkaStepMm apart both ways.</summary>
        private int Pins(FundamentShape sh, double side, double zBot, double zTop, FundamentArmaturaResult r)
        {
            RebarBarType bt = _s.SlabShpilkaBarType;
            int n = 0;
            foreach (UV p in Grid(sh, Ft(_s.SlabShpilkaStepMm), side))
            {
                Bar(sh.Element, bt, new List<XYZ> { sh.ToGlobal(p.U, p.V, zBot), sh.ToGlobal(p.U, p.V, zTop) }, sh.DirToGlobal(0, 1), "шпилька", 1, 0, r);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Spacers under the bottom mesh: instances of a Generic Model family whose name says
        /// fixator, FixatorStepMm apart; without such a family nothing is placed and a warning says so.
        /// </summary>
        private void Fixators(FundamentShape sh, double side, FundamentArmaturaResult r)
        {
            FamilySymbol sym = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_GenericModel)
                .Cast<FamilySymbol>()
                .FirstOrDefault(f => (f.FamilyName + " " + f.Name).IndexOf("фиксатор", StringComparison.OrdinalIgnoreCase) >= 0
                                  || (f.FamilyName + " " + f.Name).IndexOf("fixator", StringComparison.OrdinalIgnoreCase) >= 0);
            if (sym == null)
            {
                r.Warnings.Add("фиксатор оиласи («Умумий модель», номида «фиксатор») лойиҳада йўқ — фиксаторлар қўйилмади.");
                return;
            }
            if (!sym.IsActive) sym.Activate();
            foreach (UV p in Grid(sh, Ft(_s.FixatorStepMm), side))
            {
                FamilyInstance fi = _doc.Create.NewFamilyInstance(sh.ToGlobal(p.U, p.V, sh.BottomZ), sym, StructuralType.NonStructural);
                r.FixatorIds.Add(fi.Id);
                r.Fixator++;
            }
        }

        // =================================================================
        //  Ён сеткалар ва выпусклар
        // =================================================================

        /// <summary>
        /// Side meshes on every face of the upper part (pedestal or strip wall): uprights from the
        /// sole's bottom layer (foot inwards) to the top under the cover, and horizontals around.
        /// Walls (subcol false) also get ties through the thickness when YonSetka.Shpilka is on.
        /// </summary>
        public void CreateYonSetka(FundamentShape upper, FundamentShape sole, bool subcol, string name, FundamentArmaturaResult result)
        {
            FundamentYonSetkaSettings y = _s.YonSetka;
            if (y == null || !y.Enabled || upper == null) return;
            if (y.BarTypeV == null || y.BarTypeH == null) { result.Warnings.Add(name + ": ён сетка арматура тури танланмаган."); return; }
            double cover = Ft(y.CoverMm), dv = y.BarTypeV.BarNominalDiameter, dh = y.BarTypeH.BarNominalDiameter;
            double zFrom = sole.BottomZ + Ft(_s.BottomCoverMm) + dv / 2, zTo = upper.TopZ - cover;
            var outer = upper.Loops[0];
            double sign = Area(outer) > 0 ? 1 : -1;
            for (int i = 0; i < outer.Count; i++)
            {
                UV a = outer[i], b = outer[(i + 1) % outer.Count];
                double len = (b - a).GetLength();
                if (len < 2 * cover + Tol) continue;
                UV dir = (b - a) / len, inward = new UV(-dir.V * sign, dir.U * sign);
                UV p = a + dir * cover + inward * (cover + dh + dv / 2);
                double stepV = Ft(y.StepVMm);
                int nv = Math.Max(1, (int)Math.Floor((len - 2 * cover) / stepV) + 1);
                var vpts = new List<XYZ> { upper.ToGlobal(p.U + inward.U * Ft(y.FootLengthMm), p.V + inward.V * Ft(y.FootLengthMm), zFrom), upper.ToGlobal(p.U, p.V, zFrom), upper.ToGlobal(p.U, p.V, zTo) };
                Bar(upper.Element, y.BarTypeV, vpts, upper.DirToGlobal(dir.U, dir.V), name + ": ён сетка вертикал", nv, nv > 1 ? (len - 2 * cover) / (nv - 1) : 0, result);
                result.YonV += nv;
                UV h = a + dir * cover + inward * (cover + dh / 2);
                UV h2 = b - dir * cover + inward * (cover + dh / 2);
                double z0 = Math.Max(upper.BottomZ, sole.TopZ) + cover, stepH = Ft(y.StepHMm);
                int nh = Math.Max(1, (int)Math.Floor((zTo - z0) / stepH) + 1);
                Bar(upper.Element, y.BarTypeH, new List<XYZ> { upper.ToGlobal(h.U, h.V, z0), upper.ToGlobal(h2.U, h2.V, z0) }, upper.WorldUp, name + ": ён сетка горизонтал", nh, stepH, result);
                result.YonH += nh;
            }
            if (!subcol && y.Shpilka && y.ShpilkaBarType != null) result.YonShpilka += WallTies(upper, cover, name, result);
        }

        /// <summary>Straight ties across the narrow side of a strip wall, ShpilkaStepMm apart along it and up it.</summary>
        private int WallTies(FundamentShape wall, double cover, string name, FundamentArmaturaResult r)
        {
            FundamentYonSetkaSettings y = _s.YonSetka;
            var outer = wall.Loops[0];
            double u0 = outer.Min(p => p.U), u1 = outer.Max(p => p.U), v0 = outer.Min(p => p.V), v1 = outer.Max(p => p.V);
            double step = Ft(y.ShpilkaStepMm);
            if (step <= 0) return 0;
            bool alongU = u1 - u0 >= v1 - v0;
            double len = alongU ? u1 - u0 : v1 - v0;
            int nAlong = Math.Max(1, (int)Math.Floor((len - 2 * cover) / step) + 1);
            int n = 0;
            for (double z = wall.BottomZ + cover + step / 2; z < wall.TopZ - cover; z += step)
            {
                var pts = alongU
                    ? new List<XYZ> { wall.ToGlobal(u0 + cover, v0 + cover, z), wall.ToGlobal(u0 + cover, v1 - cover, z) }
                    : new List<XYZ> { wall.ToGlobal(u0 + cover, v0 + cover, z), wall.ToGlobal(u1 - cover, v0 + cover, z) };
                Bar(wall.Element, y.ShpilkaBarType, pts, alongU ? wall.DirToGlobal(1, 0) : wall.DirToGlobal(0, 1), name + ": шпилька", nAlong, step, r);
                n += nAlong;
            }
            return n;
        }

        /// <summary>
        /// Column dowels: bars round the column outline inset by the cover at SpacingMm, from the
        /// sole's bottom layer (foot inwards) to LengthMm above the top of the part; with a stagger,
        /// every other bar is longer by StaggerMm. Without a pedestal (fromSole) the outline is that
        /// of a structural column standing on the sole. Ties (Homut) go round them at HomutStepMm
        /// inside the part. Returns the number of dowel bars.
        /// </summary>
        public int CreateColumnVipusk(FundamentShape upper, FundamentShape sole, FundamentArmaturaResult result, bool fromSole)
        {
            FundamentVipuskSettings v = _s.Vipusk;
            if (v == null || !v.Enabled) return 0;
            if (v.BarType == null) { result.Warnings.Add("выпуск: арматура тури танланмаган."); return 0; }
            List<UV> outline = fromSole ? ColumnOn(sole) : upper.Loops[0];
            if (outline == null) { result.Warnings.Add("подошва устида колонна топилмади — выпусклар қўйилмади."); return 0; }
            FundamentShape frame = fromSole ? sole : upper;
            double cover = Ft(v.CoverMm), d = v.BarType.BarNominalDiameter;
            double u0 = outline.Min(p => p.U) + cover + d / 2, u1 = outline.Max(p => p.U) - cover - d / 2;
            double v0 = outline.Min(p => p.V) + cover + d / 2, v1 = outline.Max(p => p.V) - cover - d / 2;
            if (u1 <= u0 || v1 <= v0) { result.Warnings.Add("выпуск: колонна кесими ҳимоя қатламига етмайди."); return 0; }
            double zFrom = sole.BottomZ + Ft(_s.BottomCoverMm) + d / 2, zTop = frame.TopZ + Ft(v.LengthMm);
            var ring = new List<UV>();
            foreach (var e in new[] { (new UV(u0, v0), new UV(u1, v0)), (new UV(u1, v0), new UV(u1, v1)), (new UV(u1, v1), new UV(u0, v1)), (new UV(u0, v1), new UV(u0, v0)) })
            {
                double len = (e.Item2 - e.Item1).GetLength();
                int n = Math.Max(1, (int)Math.Ceiling(len / Ft(v.SpacingMm)));
                for (int k = 0; k < n; k++) ring.Add(e.Item1 + (e.Item2 - e.Item1) * ((double)k / n));
            }
            UV c = new UV((u0 + u1) / 2, (v0 + v1) / 2);
            for (int k = 0; k < ring.Count; k++)
            {
                UV p = ring[k], inward = (c - p).GetLength() > Tol ? (c - p).Normalize() : new UV(1, 0);
                double top = zTop + (k % 2 == 1 ? Ft(v.StaggerMm) : 0);
                var pts = new List<XYZ> { frame.ToGlobal(p.U + inward.U * Ft(v.FootLengthMm), p.V + inward.V * Ft(v.FootLengthMm), zFrom), frame.ToGlobal(p.U, p.V, zFrom), frame.ToGlobal(p.U, p.V, top) };
                Bar(frame.Element, v.BarType, pts, frame.DirToGlobal(-inward.V, inward.U), "колонна выпуски", 1, 0, result);
            }
            if (v.Homut && v.HomutBarType != null && v.HomutStepMm > 0)
            {
                double h = v.HomutBarType.BarNominalDiameter;
                double zh0 = Math.Max(frame.BottomZ, sole.TopZ) + Ft(50), zh1 = frame.TopZ - Ft(50);
                int nh = Math.Max(1, (int)Math.Floor((zh1 - zh0) / Ft(v.HomutStepMm)) + 1);
                double a0 = u0 - d / 2 - h / 2, a1 = u1 + d / 2 + h / 2, b0 = v0 - d / 2 - h / 2, b1 = v1 + d / 2 + h / 2;
                var loop = new List<XYZ> { frame.ToGlobal(a0, b0, zh0), frame.ToGlobal(a1, b0, zh0), frame.ToGlobal(a1, b1, zh0), frame.ToGlobal(a0, b1, zh0), frame.ToGlobal(a0, b0, zh0) };
                Bar(frame.Element, v.HomutBarType, loop, frame.WorldUp, "колонна выпуски хомут", nh, nh > 1 ? (zh1 - zh0) / (nh - 1) : 0, result, RebarStyle.StirrupTie);
            }
            return ring.Count;
        }

        /// <summary>The plan outline (sole's local frame) of a structural column whose base point stands inside the sole.</summary>
        private List<UV> ColumnOn(FundamentShape sole)
        {
            foreach (FamilyInstance col in new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_StructuralColumns)
                         .WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                if (!(col.Location is LocationPoint lp)) continue;
                if (!FundamentGeometryService.IsInsideLoops(sole.Loops, sole.ToLocal(lp.Point))) continue;
                BoundingBoxXYZ bb = col.get_BoundingBox(null);
                if (bb == null) continue;
                return new[] { bb.Min, new XYZ(bb.Max.X, bb.Min.Y, 0), bb.Max, new XYZ(bb.Min.X, bb.Max.Y, 0) }.Select(sole.ToLocal).ToList();
            }
            return null;
        }

        // =================================================================
        //  Стержень ва калитлар
        // =================================================================

        /// <summary>
        /// One Rebar along the polyline, hosted by the element, with its role in the comments; a
        /// count above one lays it out as a set of that many bars at the spacing along the normal.
        /// </summary>
        private void Bar(Element host, RebarBarType bt, List<XYZ> pts, XYZ normal, string role, int count, double spacing,
            FundamentArmaturaResult r, RebarStyle style = RebarStyle.Standard)
        {
            var curves = new List<Curve>();
            for (int i = 0; i + 1 < pts.Count; i++)
                if (pts[i].DistanceTo(pts[i + 1]) > Tol) curves.Add(Line.CreateBound(pts[i], pts[i + 1]));
            if (curves.Count == 0) return;
            Rebar rb;
            try
            {
                rb = RebarCompat.CreateFromCurves(_doc, style, bt, null, null, host, normal, curves,
                    RebarTerminationOrientation.Left, RebarTerminationOrientation.Left, true, true);
            }
            catch (Exception e) { r.Warnings.Add(role + ": " + e.Message); return; }
            if (rb == null) return;
            if (count > 1 && spacing > Tol)
            {
                try { rb.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(count, spacing, true, true, true); }
                catch (Exception e) { r.Warnings.Add(role + ": набор қилинмади (" + e.Message + ")"); }
            }
            Parameter c = rb.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (c != null && !c.IsReadOnly) c.Set(CommentPrefix + ": " + role);
            r.RebarElements++;
            r.RebarIds.Add(rb.Id);
        }

        /// <summary>
        /// Writes ADSK_Комплект on bars by the layer their comments name: «основная нижняя» for the
        /// bottom mesh, «основная верхняя» for the top. On a floor slab (slab true) the extras over
        /// columns belong to the top layer and the midspan extras to the bottom, as on its plans; on
        /// foundations only the two meshes are keyed. Bars without the parameter are skipped.
        /// </summary>
        public static void ApplyMeshKeys(Document doc, IEnumerable<ElementId> rebarIds, bool slab)
        {
            if (rebarIds == null) return;
            foreach (ElementId id in rebarIds)
            {
                Element e = doc.GetElement(id);
                Parameter kit = e?.LookupParameter(KitParam);
                if (kit == null || kit.IsReadOnly || kit.StorageType != StorageType.String) continue;
                string s = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? string.Empty;
                string value = null;
                if (s.IndexOf("пастки тўр", StringComparison.OrdinalIgnoreCase) >= 0 || (slab && s.IndexOf("(паст)", StringComparison.OrdinalIgnoreCase) >= 0))
                    value = MeshLayerDocs.KitBottom;
                else if (s.IndexOf("юқори тўр", StringComparison.OrdinalIgnoreCase) >= 0 || (slab && s.IndexOf("колонна устидаги", StringComparison.OrdinalIgnoreCase) >= 0))
                    value = MeshLayerDocs.KitTop;
                if (value != null) kit.Set(value);
            }
        }

        private static double Area(List<UV> loop)
        {
            double a = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                UV p = loop[i], q = loop[(i + 1) % loop.Count];
                a += p.U * q.V - q.U * p.V;
            }
            return a / 2;
        }
    }
}
