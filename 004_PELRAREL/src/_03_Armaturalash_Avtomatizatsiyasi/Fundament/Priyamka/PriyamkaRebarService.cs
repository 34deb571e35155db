/*
 * Builds reinforcement for a pit-type foundation element from its solid geometry: stacked bottom
 * layers along two plan axes, bars on sloped haunch faces, and, for cavities in the element or cut
 * by neighbouring elements, a two-layer floor mesh plus vertical and horizontal wall bars. Create
 * stores the solid, concrete class, top level, end offset and a reach length in fields that every
 * later builder reads, so it must run before any of them. Each builder lays bar paths on a grid
 * through Positions, cuts long paths into stock lengths with Split, then hands them to Emit. Emit
 * turns matching runs into Rebar sets and the rest into Free Form or single bars, joined by
 * couplers when enabled. Counts, element ids and warnings are gathered in one PriyamkaResult.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel;
using PelraRel.Core;
using PlanarFace = Autodesk.Revit.DB.PlanarFace;
using Solid = Autodesk.Revit.DB.Solid;
using XYZ = Autodesk.Revit.DB.XYZ;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Priyamka;

/// <summary>
/// Not thread-aware; the geometry fields are overwritten on each Create call, so one instance
/// handles one host at a time.
/// </summary>
public class PriyamkaRebarService
{
    private readonly Document _doc;
    private readonly PriyamkaSettings _s;

    /// <summary>
    /// Host solid, top Z, end offset and reach length are set in Create and read by all builders.
    /// </summary>
    private Solid? _solid;
    private int _concrete;
    private double _topZ;
    private double _endOffset;
    /// <summary>
    /// Plan diagonal of the host's extents plus 10, used as a clip reach long enough to cross the
    /// whole element in any direction.
    /// </summary>
    private double _diag;
    private PriyamkaCouplers? _couplers;

    /// <summary>
    /// Couplers are used only when the coupler family option is on and the splice mode is Coupler;
    /// Lap mode instead adds lap length in AddPieces.
    /// </summary>
    private bool UseCouplers => _s.CouplerFamily && _s.Splice == PriyamkaSplice.Coupler;

    public PriyamkaRebarService(Document doc, PriyamkaSettings settings)
    {
        _doc = doc;
        _s = settings;
    }

    /// <summary>
    /// Converts millimetres from the settings into Revit's internal feet.
    /// </summary>
    private static double Ft(double mm) => mm / 304.8;

    /// <summary>
    /// Runs the whole build for one host; returns early with a warning if no solid is found,
    /// leaving all counts at zero.
    /// </summary>
    public PriyamkaResult Create(Element host, string name)
    {
        var result = new PriyamkaResult();
        // A fresh coupler helper per call, so coupler state never carries over between hosts.
        _couplers = new PriyamkaCouplers(_doc);

        _solid = PriyamkaGeometry.GetSolid(host);
        if (_solid == null) { result.Warnings.Add("элемент геометрияси (солид) топилмади."); return result; }

        PriyamkaGeometry.GetAxes(host, out var ax, out var ay);
        _concrete = RebarNormsRevit.DetectConcreteClass(host);
        // Falls back to class 25 when detection gives no positive value; anchorage and lap lengths
        // depend on it.
        if (_concrete <= 0) _concrete = 25;

        _topZ = PriyamkaGeometry.MaxZ(_solid);
        _endOffset = Ft(_s.EndCoverMm);
        PriyamkaGeometry.Extent(_solid, ax, out var uMin, out var uMax);
        PriyamkaGeometry.Extent(_solid, ay, out var nMin, out var nMax);
        _diag = Math.Sqrt((uMax - uMin) * (uMax - uMin) + (nMax - nMin) * (nMax - nMin)) + 10;

        var cover = Ft(_s.CoverMm);

        LayerInfo? lx = MakeLayer("X", _s.LayerX, ax, ay);
        // The Y layer swaps the axes, so its bars run along ay and are spaced across ax.
        LayerInfo? ly = MakeLayer("Y", _s.LayerY, ay, ax);

        var inner = new List<LayerInfo>();
        // YFirst decides which layer is nearer the bottom face; disabled layers or missing bar
        // types are simply left out.
        if (_s.YFirst) { if (ly != null) inner.Add(ly); if (lx != null) inner.Add(lx); }
        else { if (lx != null) inner.Add(lx); if (ly != null) inner.Add(ly); }

        // Stacks layer centres upward from the cover. Example: cover 50 mm, X Ø12 first, then Y
        // Ø16 gives X offset 56 mm, Y offset 50+12+8 = 70 mm and bottomStack 78 mm.
        double acc = 0;
        int order = 1;
        foreach (var l in inner)
        {
            double d = l.Type.BarNominalDiameter;
            l.Offset = cover + acc + d / 2;
            l.Order = order++;
            acc += d;
        }
        // Total height taken by cover plus all bottom layers; wall vertical bars stop this far
        // above the clip point.
        double bottomStack = cover + acc;

        foreach (var l in inner) CreateBottomLayer(host, l, result);

        // Haunch bars need at least one bottom layer, because they take their bar type, spacing
        // and offset from one.
        if (_s.Haunch && inner.Count > 0)
            foreach (var face in PriyamkaGeometry.Slopes(_solid))
                CreateHaunch(host, face, lx, ly, result);

        if (_s.FloorMesh || _s.Walls)
            CreateCavities(host, ax, ay, cover, bottomStack, result);

        return result;
    }

    /// <summary>
    /// Returns null when the layer is disabled or its BarTypeId is not a RebarBarType, which drops
    /// the layer silently.
    /// </summary>
    private LayerInfo? MakeLayer(string name, PriyamkaLayer s, XYZ u, XYZ n)
    {
        if (!s.Enabled) return null;
        if (_doc.GetElement(s.BarTypeId) is not RebarBarType type) return null;
        return new LayerInfo { Name = name, Type = type, Settings = s, U = u, N = n };
    }

    private static string Dia(RebarBarType bt) => "Ø" + Math.Round(bt.BarNominalDiameter * 304.8);

    /// <summary>
    /// Lays one bottom layer: bar positions across N within the end offsets, each bar's path along
    /// U from PriyamkaGeometry.BottomBars, with optional anchorage length at the ends.
    /// </summary>
    private void CreateBottomLayer(Element host, LayerInfo l, PriyamkaResult result)
    {
        var bt = l.Type;
        double d = bt.BarNominalDiameter;
        double step = Ft(l.Settings.StepMm);
        string comment = $"Приямка: пастки {l.Order}-қатлам ({l.Name}) {Dia(bt)} ш.{l.Settings.StepMm}";

        PriyamkaGeometry.Extent(_solid!, l.N, out var a0, out var a1);
        // Positions are inset by the end cover plus half a diameter at both ends; an empty list
        // means the element is narrower than that.
        var tpos = Positions(a0 + _endOffset + d / 2, a1 - _endOffset - d / 2, step);
        if (tpos.Count == 0)
        {
            result.Warnings.Add(comment + ": элемент бу йўналишда жуда тор.");
            return;
        }

        double anchor = 0;
        if (_s.Anchor)
            anchor = _s.AnchorMm > 0 ? Ft(_s.AnchorMm) : RebarNormsRevit.AnchorageLengthFt(bt, _concrete);

        var bars = new List<Bar>();
        bool split = false;
        for (int i = 0; i < tpos.Count; i++)
        {
            var chains = PriyamkaGeometry.BottomBars(_solid!, l.N, l.U, tpos[i], l.Offset, _endOffset, anchor, Ft(_s.FlatEndLegMm), _topZ);

            var bar = new Bar { Index = i, T = tpos[i] };
            foreach (var chain in chains)
            {
                // With haunches on, chains lying entirely on slopes are skipped here because
                // CreateHaunch covers those faces.
                if (_s.Haunch && chain.AllSloped) continue;
                // split records whether any bar in the layer was cut, which makes Emit group by
                // index parity.
                split |= AddPieces(bar, chain.Points, i, d, bt, comment, result);
            }
            if (bar.Pieces.Count > 0) bars.Add(bar);
        }

        if (bars.Count == 0) { result.Warnings.Add(comment + ": пастки юза топилмади."); return; }
        Emit(host, bt, bars, l.N, step, split, comment, result);
    }

    /// <summary>
    /// Covers one sloped face: bars run horizontally along the face and are spaced up the slope,
    /// using the bottom layer whose direction best matches.
    /// </summary>
    private void CreateHaunch(Element host, PlanarFace face, LayerInfo? lx, LayerInfo? ly, PriyamkaResult result)
    {
        var nrm = face.FaceNormal;
        // s is the horizontal line along the slope; a horizontal face gives a zero vector and is
        // skipped.
        var s = XYZ.BasisZ.CrossProduct(nrm);
        if (s.GetLength() < 1e-6) return;
        s = s.Normalize();

        // Picks X unless Y's U is more parallel to s; with only one layer present, that one is
        // used.
        LayerInfo? l = lx != null && (ly == null || Math.Abs(s.DotProduct(lx.U)) >= Math.Abs(s.DotProduct(ly.U))) ? lx : ly;
        if (l == null) return;

        // u points up the slope in the face plane; it is flipped if it points downward so spacing
        // always advances upward.
        var u = nrm.CrossProduct(s).Normalize();
        if (u.Z < 0) u = u.Negate();

        var bt = l.Type;
        double d = bt.BarNominalDiameter;
        double step = Ft(l.Settings.StepMm);
        string comment = $"Приямка: вут грани ({l.Name}) {Dia(bt)} ш.{l.Settings.StepMm}";

        var pts = PriyamkaGeometry.FacePoints(face);
        if (pts.Count == 0) return;

        double minA = pts.Min(p => p.DotProduct(u));
        double maxA = pts.Max(p => p.DotProduct(u));
        var origin = face.Origin;
        // c is the origin's coordinate along u, so a - c moves the origin to grid coordinate a on
        // the face.
        double c = origin.DotProduct(u);

        var bars = new List<Bar>();
        bool split = false;
        int idx = 0;
        // The first bar sits one step above the lowest face point, and the last may be no higher
        // than the top minus the end offset.
        for (double a = minA + step; a <= maxA - _endOffset + 1e-6; a += step, idx++)
        {
            // The bar centre is moved against the face normal by the chosen layer's offset, then
            // clipped to the solid along s.
            var center = origin + u.Multiply(a - c) - nrm.Multiply(l.Offset);
            var ends = PriyamkaGeometry.Clip(_solid!, center, s, _diag, _diag, _endOffset);
            if (ends == null) continue;
            var bar = new Bar { Index = idx, T = a };
            split |= AddPieces(bar, new List<XYZ> { ends[0], ends[1] }, idx, d, bt, comment, result);
            bars.Add(bar);
        }
        if (bars.Count > 0) Emit(host, bt, bars, u, step, split, comment, result);
    }

    // --- boxed-out cavities ---

    private void CreateCavities(Element host, XYZ ax, XYZ ay, double cover, double bottomStack, PriyamkaResult result)
    {
        // Cavity walls come from the host's own floors and from voids cut by neighbouring
        // elements; nothing is built if none are found.
        var walls = new List<CavityWall>();
        var floors = PriyamkaGeometry.Floors(_solid!, _topZ);
        foreach (var w in PriyamkaGeometry.CavityWalls(_solid!, floors))
            walls.Add(new CavityWall { Face = w, Owner = host, OwnerSolid = _solid! });

        // voids cut by neighbouring elements
        var neighbors = PriyamkaGeometry.Neighbors(_doc, host);
        walls.AddRange(PriyamkaGeometry.ExternalCavityWalls(_solid!, _topZ, neighbors));

        if (walls.Count == 0)
        {
            result.Warnings.Add("чуқурча (приямка ичидаги ёки устидаги плитадаги тешик) топилмади — таг сеткаси ва деворлар қўйилмади.");
            return;
        }
        var floorType = _doc.GetElement(_s.FloorBarTypeId) as RebarBarType;
        var vertType = _doc.GetElement(_s.WallVertTypeId) as RebarBarType;
        var horType = _doc.GetElement(_s.WallHorTypeId) as RebarBarType;

        // Each group of walls is one cavity; its lowest face point z0 is taken as the cavity floor
        // level.
        foreach (var cavity in PriyamkaGeometry.GroupCavities(walls))
        {
            var pts = cavity.SelectMany(w => PriyamkaGeometry.FacePoints(w.Face)).ToList();
            double z0 = pts.Min(p => p.Z);

            // --- cavity floor mesh: grids extended outward a bit beyond the cavity walls ---
            if (_s.FloorMesh && floorType != null)
            {
                double d = floorType.BarNominalDiameter;
                double u0 = pts.Min(p => p.DotProduct(ax)), u1 = pts.Max(p => p.DotProduct(ax));
                double n0 = pts.Min(p => p.DotProduct(ay)), n1 = pts.Max(p => p.DotProduct(ay));
                double step = Ft(_s.FloorStepMm);
                double ext = Ft(_s.FloorExtMm);
                // The X mesh lies one cover plus half a diameter below the floor, and the Y mesh
                // one diameter lower, under X.
                double zx = z0 - cover - d / 2, zy = z0 - cover - d - d / 2;
                MeshLayer(host, floorType, ax, ay, u0, u1, n0, n1, ext, step, zx, $"Приямка: чуқурча таги сеткаси (X) {Dia(floorType)} ш.{_s.FloorStepMm}", result);
                MeshLayer(host, floorType, ay, ax, n0, n1, u0, u1, ext, step, zy, $"Приямка: чуқурча таги сеткаси (Y) {Dia(floorType)} ш.{_s.FloorStepMm}", result);
            }

            // --- cavity walls ---
            if (_s.Walls)
                foreach (var w in cavity)
                {
                    // hosted by the neighbouring element when the wall is its side
                    var host2 = host;
                    var clipSolid = _solid!;
                    // A wall belonging to a neighbour is hosted by that neighbour only if Revit
                    // accepts it as a rebar host; otherwise the original host is kept.
                    if (w.Owner.Id != host.Id)
                    {
                        bool valid;
                        try { valid = RebarHostData.IsValidHost(w.Owner); }
                        catch { valid = false; }
                        if (valid) host2 = w.Owner;
                        try
                        {
                            // Bars on such walls are clipped against the union of both solids so
                            // they may cross the joint; if the union throws, only the neighbour's
                            // solid is used.
                            clipSolid = BooleanOperationsUtils.ExecuteBooleanOperation(
                                w.OwnerSolid, _solid!, BooleanOperationsType.Union);
                        }
                        catch { clipSolid = w.OwnerSolid; }
                    }
                    CreateWall(host2, w.Face, clipSolid, vertType, horType, cover, bottomStack, result);
                }
        }
    }

    /// <summary>
    /// Lays one mesh direction: bars along u, spaced across n over the cavity extent widened by ext
    /// on each side. Centres outside the solid are dropped.
    /// </summary>
    private void MeshLayer(Element host, RebarBarType bt, XYZ u, XYZ n, double uMin, double uMax,
        double nMin, double nMax, double ext, double step, double z, string comment, PriyamkaResult result)
    {
        double d = bt.BarNominalDiameter;
        var npos = Positions(nMin - ext, nMax + ext, step);
        double uc = (uMin + uMax) / 2;
        // half reaches from the centre to the cavity edge plus ext; Clip then trims it to the
        // solid and end offset.
        double half = (uMax - uMin) / 2 + ext;

        var bars = new List<Bar>();
        bool split = false;
        for (int i = 0; i < npos.Count; i++)
        {
            var c = u.Multiply(uc) + n.Multiply(npos[i]) + XYZ.BasisZ.Multiply(z);
            if (!PriyamkaGeometry.IsInside(_solid!, c)) continue;
            var ends = PriyamkaGeometry.Clip(_solid!, c, u, half, half, _endOffset);
            if (ends == null) continue;
            var bar = new Bar { Index = i, T = npos[i] };
            split |= AddPieces(bar, new List<XYZ> { ends[0], ends[1] }, i, d, bt, comment, result);
            bars.Add(bar);
        }
        if (bars.Count > 0) Emit(host, bt, bars, n, step, split, comment, result);
    }

    /// <summary>
    /// Places vertical bars on the wall face, then horizontal bars one vertical diameter further
    /// into the concrete.
    /// </summary>
    private void CreateWall(Element host, PlanarFace wall, Solid solid, RebarBarType? vt, RebarBarType? ht,
        double cover, double bottomStack, PriyamkaResult result)
    {
        var nrm = wall.FaceNormal;
        // s is horizontal along the wall; the code assumes the wall face is not horizontal.
        var s = XYZ.BasisZ.CrossProduct(nrm).Normalize();
        var pts = PriyamkaGeometry.FacePoints(wall);
        if (pts.Count == 0) return;
        double sMin = pts.Min(p => p.DotProduct(s)), sMax = pts.Max(p => p.DotProduct(s));
        double zBot = pts.Min(p => p.Z), zTop = pts.Max(p => p.Z);
        var o = wall.Origin;
        // at maps an along-wall coordinate and a height to a point in the wall plane.
        Func<double, double, XYZ> at = (sv, z) =>
        {
            var b = o + s.Multiply(sv - o.DotProduct(s));
            return new XYZ(b.X, b.Y, z);
        };
        double dVert = vt?.BarNominalDiameter ?? 0;

        // vertical bars
        if (vt != null)
        {
            double step = Ft(_s.WallVertStepMm);
            string comment = $"Приямка: девор тик стерженлари (Г1) {Dia(vt)} ш.{_s.WallVertStepMm}";
            var positions = Positions(sMin + _endOffset + dVert / 2, sMax - _endOffset - dVert / 2, step);

            var bars = new List<Bar>();
            bool split = false;
            for (int i = 0; i < positions.Count; i++)
            {
                // Starts each vertical bar below the top by end offset plus half a diameter, then
                // moves it against the face normal by cover plus half a diameter.
                var a = at(positions[i], zTop - _endOffset - dVert / 2) - nrm.Multiply(cover + dVert / 2);
                // Clips straight down with reach _diag; clip[1] is where the downward line leaves
                // the solid.
                var clip = PriyamkaGeometry.Clip(solid, a, XYZ.BasisZ.Negate(), 0, _diag, 0);
                if (clip == null) continue;
                double zLow = clip[1].Z + bottomStack + dVert / 2;
                // Bars shorter than 0.3 ft after stopping above the bottom stack are dropped.
                if (a.Z - zLow < 0.3) continue;
                var pieceBar = new List<XYZ>();
                if (_s.WallTopLegMm > 0) // top leg, from its end down to the vertical bar
                {
                    // The optional top leg runs from the bar top against the face normal, trimmed
                    // by the solid; it is kept only if longer than 0.1 ft, and it becomes the
                    // path's first point.
                    var leg = PriyamkaGeometry.Clip(solid, a, nrm.Negate(), 0, Ft(_s.WallTopLegMm), _endOffset);
                    if (leg != null && leg[1].DistanceTo(a) > 0.1) pieceBar.Add(leg[1]);
                }
                pieceBar.Add(a);
                pieceBar.Add(new XYZ(a.X, a.Y, zLow));
                var bar = new Bar { Index = i, T = positions[i] };
                split |= AddPieces(bar, pieceBar, i, dVert, vt, comment, result);
                bars.Add(bar);
            }
            if (bars.Count > 0) Emit(host, vt, bars, s, step, split, comment, result);
        }

        // horizontal bars
        if (ht != null)
        {
            double d = ht.BarNominalDiameter;
            double vStep = Ft(_s.WallHorStepMm), ext = Ft(_s.WallExtMm);
            double along = cover + dVert + d / 2;
            string comment = $"Приямка: девор горизонтал стерженлари (Поз.3) {Dia(ht)} ш.{_s.WallHorStepMm}";
            // Horizontal bars extend ext past both wall edges before clipping, so they can run
            // into the adjoining concrete.
            double sc = (sMin + sMax) / 2, half = (sMax - sMin) / 2 + ext;

            var bars = new List<Bar>();
            bool split = false;
            int idx = 0;
            // top stays below the cap
            for (double z = zTop - _endOffset - dVert - d / 2; z >= zBot - 1e-6; z -= vStep, idx++)
            {
                var c = at(sc, z) - nrm.Multiply(along);
                var ends = PriyamkaGeometry.Clip(solid, c, s, half, half, _endOffset);
                if (ends == null) continue;
                // Index is negative so that ordering by Index runs from the lowest bar up,
                // matching increasing T for the set direction.
                var bar = new Bar { Index = -idx, T = z };
                split |= AddPieces(bar, new List<XYZ> { ends[0], ends[1] }, idx, d, ht, comment, result);
                bars.Add(bar);
            }
            if (bars.Count > 0) Emit(host, ht, bars, XYZ.BasisZ, vStep, split, comment, result);
        }
    }

    // Coordinates of bars along a grid: `step` apart, centered between the two ends.
    private static List<double> Positions(double first, double last, double step)
    {
        var r = new List<double>();
        double span = last - first;
        if (span < 0 || step <= 1e-6) return r;
        int count = (int)Math.Floor(span / step + 1e-6) + 1;
        double start = first + (span - (count - 1) * step) / 2;
        for (int k = 0; k < count; k++) r.Add(start + k * step);
        return r;
    }

    // Split a piece (list of path points) that is too long into stock-length segments with
    // lap joints.
    private bool AddPieces(Bar bar, List<XYZ> pts, int parity, double d, RebarBarType bt, string comment, PriyamkaResult result)
    {
        double lap = 0;
        if (_s.Splice == PriyamkaSplice.Lap)
            lap = _s.LapMm > 0 ? Ft(_s.LapMm) : RebarNormsRevit.LapLengthFt(bt, _concrete);
        var pieces = Split(pts, Math.Abs(parity) % 2, Ft(_s.StockLengthMm), lap, Ft(_s.StaggerMm), d, comment, result);
        bar.Pieces.AddRange(pieces);
        result.Bars += pieces.Count;
        if (pieces.Count > 1) { result.Splices += pieces.Count - 1; return true; }
        return false;
    }

    // --- emit: Rebar Set for consecutive grid bars; remainder as single Free Form ---

    private void Emit(Element host, RebarBarType bt, List<Bar> bars, XYZ dir, double step, bool anySplit, string comment, PriyamkaResult result)
    {
        bars = bars.OrderBy(b => b.Index).ToList();
        var used = new HashSet<int>();

        // When any bar was cut, even and odd indices carry different joint positions, so each
        // parity forms its own set sequence.
        int stride = anySplit ? 2 : 1; // alternate bar chains belong to alternate groups
        if (_s.GroupSets)
        {
            for (int residue = 0; residue < stride; residue++)
            {
                var groupBars = bars.Where(b => Mod(b.Index, stride) == residue).ToList();
                int i = 0;
                while (i < groupBars.Count)
                {
                    int j = i + 1;
                    while (j < groupBars.Count && groupBars[j].Index == groupBars[j - 1].Index + stride && Same(groupBars[i], groupBars[j], dir)) j++;
                    int runLen = j - i;
                    if (runLen >= 2)
                    {
                        double spacing = Math.Abs(groupBars[i + 1].T - groupBars[i].T);
                        var setDir = groupBars[i + 1].T > groupBars[i].T ? dir : dir.Negate();
                        // Every stock piece of the run's first bar becomes its own set of runLen
                        // bars; those sets are then coupled in path order.
                        var pieces = groupBars[i].Pieces.Select(piece =>
                            CreateSet(host, bt, setDir, piece, runLen, spacing, comment, result)).ToList();
                        Couple(pieces, bt, result);
                        for (int k = i; k < j; k++) used.Add(groupBars[k].Index);
                    }
                    i = j;
                }
            }
        }

        // remainder: zigzag / varying-length bars as a single Free Form, one element per
        // same-parity run of stock-split chains
        var rest = bars.Where(b => !used.Contains(b.Index)).ToList();
        var cur = new List<Bar>();
        foreach (var b in rest)
        {
            // Leftover bars are batched while their indices differ by at most stride; a larger gap
            // starts a new batch.
            if (cur.Count > 0 && b.Index - cur[cur.Count - 1].Index > stride)
            {
                CreateVarying(host, bt, dir, cur, comment, result);
                cur.Clear();
            }
            cur.Add(b);
        }
        if (cur.Count > 0) CreateVarying(host, bt, dir, cur, comment, result);
    }

    /// <summary>
    /// Non-negative modulo, needed for the negative indices of horizontal wall bars: Mod(-3, 2) is
    /// 1.
    /// </summary>
    private static int Mod(int a, int m) { int r = a % m; return r < 0 ? r + m : r; }

    /// <summary>
    /// Two bars match only if they have the same piece and point counts and every point of b equals
    /// a's point shifted along dir, within 1 mm.
    /// </summary>
    private static bool Same(Bar a, Bar b, XYZ dir)
    {
        if (a.Pieces.Count != b.Pieces.Count) return false;
        var off = dir.Multiply(b.T - a.T);
        for (int k = 0; k < a.Pieces.Count; k++)
        {
            var pa = a.Pieces[k]; var pb = b.Pieces[k];
            if (pa.Count != pb.Count) return false;
            for (int i = 0; i < pa.Count; i++)
                if (!(pa[i] + off).IsAlmostEqualTo(pb[i], Ft(1))) return false;
        }
        return true;
    }

    /// <summary>
    /// Searches for the fewest cuts, up to 20 pieces, for which every piece including lap fits
    /// within stock. If none is found, a warning is added and the whole path is kept.
    /// </summary>
    private List<List<XYZ>> Split(List<XYZ> pts, int parity, double stock, double lap, double stagger, double d, string comment, PriyamkaResult result)
    {
        var cum = new List<double> { 0 };
        for (int i = 1; i < pts.Count; i++) cum.Add(cum[i - 1] + pts[i].DistanceTo(pts[i - 1]));
        double total = cum[cum.Count - 1];
        var one = new List<List<XYZ>> { pts };
        if (total <= stock + 1e-6) return one;

        // Joints stay at least max(10 d, 150 mm) plus half a lap from every path vertex, so cuts
        // never land on or near bends.
        double margin = Math.Max(10 * d, Ft(150)) + lap / 2;
        double dir = (parity == 0 ? -0.5 : 0.5) * stagger; // alternating joint zone

        // Example: total 20, stock 12, lap 2 gives a first try of ceil(20/10) = 2 pieces with a
        // joint near 10 ± stagger/2, so pieces [0, 11] and [9, 20].
        for (int count = (int)Math.Ceiling(total / Math.Max(stock - lap, stock * 0.5)); count <= 20; count++)
        {
            var positions = new List<double>();
            bool ok = true;
            for (int k = 1; k < count; k++)
            {
                double pos = total * k / count + dir;
                double best = NearestValid(cum, pos, margin);
                // Fails this count if a joint has no valid segment or is closer than one lap plus
                // 100 mm to the previous joint.
                if (double.IsNaN(best) || (positions.Count > 0 && best <= positions[positions.Count - 1] + lap + Ft(100))) { ok = false; break; }
                positions.Add(best);
            }
            if (!ok) continue;

            var starts = new List<double> { 0 };
            var ends = new List<double>();
            // Each joint at p is spread into an overlap: the earlier piece ends at p + lap/2, and
            // the next starts at p - lap/2.
            foreach (double p in positions) { ends.Add(p + lap / 2); starts.Add(p - lap / 2); }
            ends.Add(total);
            bool fits = true;
            for (int i = 0; i < starts.Count; i++)
                if (ends[i] - starts[i] > stock + 1e-6 || ends[i] - starts[i] <= 0) fits = false;
            if (!fits) continue;

            var pieces = new List<List<XYZ>>();
            for (int i = 0; i < starts.Count; i++) pieces.Add(SubPolyline(pts, cum, starts[i], ends[i]));
            return pieces;
        }

        result.Warnings.Add(comment + ": " + Math.Round(total * 304.8) + " мм ли стерженни бўлиб бўлмади, бутунлигича қолди.");
        return one;
    }

    /// <summary>
    /// Clamps the target into each segment's allowed interval, shrunk by margin at both ends, and
    /// returns the closest result, or NaN when every segment is too short.
    /// </summary>
    private static double NearestValid(List<double> cum, double target, double margin)
    {
        double best = double.NaN, bestD = double.MaxValue;
        for (int i = 0; i < cum.Count - 1; i++)
        {
            double lo = cum[i] + margin, hi = cum[i + 1] - margin;
            if (hi < lo) continue;
            double t = Math.Max(lo, Math.Min(hi, target));
            double dist = Math.Abs(t - target);
            if (dist < bestD) { bestD = dist; best = t; }
        }
        return best;
    }

    /// <summary>
    /// Keeps interior vertices strictly between a and b and adds interpolated end points, so bends
    /// inside a piece are preserved.
    /// </summary>
    private static List<XYZ> SubPolyline(List<XYZ> pts, List<double> cum, double a, double b)
    {
        var r = new List<XYZ> { PointAt(pts, cum, a) };
        for (int i = 1; i < pts.Count - 1; i++)
            if (cum[i] > a + 1e-6 && cum[i] < b - 1e-6) r.Add(pts[i]);
        r.Add(PointAt(pts, cum, b));
        return r;
    }

    /// <summary>
    /// Walks the cumulative lengths to find the segment holding arc length s; zero-length segments
    /// map to their start point.
    /// </summary>
    private static XYZ PointAt(List<XYZ> pts, List<double> cum, double s)
    {
        for (int i = 0; i < pts.Count - 1; i++)
            if (s <= cum[i + 1] + 1e-9)
            {
                double segLen = cum[i + 1] - cum[i];
                double t = segLen < 1e-12 ? 0 : (s - cum[i]) / segLen;
                return pts[i] + (pts[i + 1] - pts[i]).Multiply(Math.Max(0, Math.Min(1, t)));
            }
        return pts[pts.Count - 1];
    }

    /// <summary>
    /// Segments shorter than 0.001 ft are dropped so Line.CreateBound is not given near-coincident
    /// points.
    /// </summary>
    private static List<Curve> ToCurves(List<XYZ> pts)
    {
        var r = new List<Curve>();
        for (int i = 1; i < pts.Count; i++)
            if (pts[i].DistanceTo(pts[i - 1]) > 0.001)
                r.Add(Line.CreateBound(pts[i - 1], pts[i]));
        return r;
    }

    /// <summary>
    /// Returns null, with a warning on exception, when no curves remain or creation fails. Callers
    /// still pass such nulls to Couple.
    /// </summary>
    private Rebar? CreateSet(Element host, RebarBarType bt, XYZ n, List<XYZ> piece, int count, double spacing, string comment, PriyamkaResult result)
    {
        var curves = ToCurves(piece);
        if (curves.Count == 0) return null;
        Rebar rebar;
        try
        {
            rebar = RebarCompat.CreateFromCurves(_doc, RebarStyle.Standard, bt, null, null,
                host, n, curves, RebarTerminationOrientation.Left, RebarTerminationOrientation.Left, true, true);
        }
        catch (Exception ex) { result.Warnings.Add(comment + ": стержень яратилмади (" + ex.Message + ")"); return null; }
        if (rebar == null) return null;

        if (count > 1)
        {
            try
            {
                var acc = rebar.GetShapeDrivenAccessor();
                // The flag compares the accessor's normal with n so the copies are laid on the
                // side the grid advances to.
                acc.SetLayoutAsNumberWithSpacing(count, spacing, acc.Normal.DotProduct(n) > 0, true, true);
                result.Sets++;
            }
            catch (Exception ex) { result.Warnings.Add(comment + ": набор қилинмади (" + ex.Message + ")"); }
        }
        Finish(rebar, comment, result);
        return rebar;
    }

    /// <summary>
    /// Tries one Free Form element holding every piece of the batch. It falls back to one element
    /// per piece when there are fewer than two pieces, grouping is off, cut bars need couplers, or
    /// creation or validation fails.
    /// </summary>
    private void CreateVarying(Element host, RebarBarType bt, XYZ n, List<Bar> block, string comment, PriyamkaResult result)
    {
        var pieces = block.SelectMany(b => b.Pieces).ToList();
        bool joined = block.Any(b => b.Pieces.Count > 1);

        // Varying shape: ONE Free Form element.
        if (pieces.Count >= 2 && _s.GroupSets && (!joined || !UseCouplers)) // couplers need separate elements
        {
            var lists = pieces.Select(p => (IList<Curve>)ToCurves(p)).Where(c => c.Count > 0).ToList();
            try
            {
                var rebar = RebarCompat.CreateFreeForm(_doc, bt, host, lists, out var validation);
                if (rebar != null && validation == RebarFreeFormValidationResult.Success)
                {
                    result.FreeForm++;
                    Finish(rebar, comment + " (ўзгарувчан)", result);
                    return;
                }
                // A Free Form element that failed validation is deleted so no partial element
                // remains in the document.
                if (rebar != null) _doc.Delete(rebar.Id);
            }
            catch { }
        }

        // Fallback (bent/joined pieces or API refusal): one element per piece, joined with couplers.
        foreach (var b in block)
        {
            var bars = b.Pieces.Select(p => CreateSet(host, bt, n, p, 1, 0, comment, result)).ToList();
            Couple(bars, bt, result);
        }
    }

    // Connect consecutive element ends with couplers.
    private void Couple(List<Rebar?> pieces, RebarBarType bt, PriyamkaResult result)
    {
        if (!UseCouplers || pieces.Count < 2) return;
        for (int i = 0; i + 1 < pieces.Count; i++)
            _couplers!.Connect(pieces[i]!, pieces[i + 1]!, bt.BarNominalDiameter, result);
    }

    /// <summary>
    /// Writes the comment into the rebar remarks when that parameter is writable, and records the
    /// element in the result.
    /// </summary>
    private static void Finish(Rebar rebar, string comment, PriyamkaResult result)
    {
        var p = rebar.get_Parameter(BuiltInParameter.REBAR_ELEM_REMARKS);
        if (p != null && !p.IsReadOnly) p.Set(comment);
        result.RebarElements++;
        result.RebarIds.Add(rebar.Id);
    }

    /// <summary>
    /// One grid bar: Index is its grid slot, and Pieces holds the stock-cut segments of its path.
    /// </summary>
    private class Bar
    {
        public int Index;
        public double T; // grid coordinate, for the set spacing
        public List<List<XYZ>> Pieces = new(); // stock-split segments, start to end
    }

    /// <summary>
    /// One bottom layer: bars run along U and are spaced along N; Offset is the height of the bar
    /// centres above the bottom face, and Order is the stacking position from 1.
    /// </summary>
    private class LayerInfo
    {
        public string Name = "";
        public RebarBarType Type = null!;
        public PriyamkaLayer Settings = null!;
        public XYZ U = null!;
        public XYZ N = null!;
        public double Offset;
        public int Order;
    }
}
