/*
 * Computes plan areas of a storey in a Revit model. For a level, it gathers the walls and
 * structural columns, turns each into a 1 ft prism extruded up from z = 0, unites them, and reads
 * the bottom-face contours. From these it gets the area inside the outer wall line, and that area
 * minus the wall footprint. Gaps between elements are closed by growing every part by Close before
 * uniting, then shrinking the outer contour back. If walls give no contour, it retries with
 * rectangular wall outlines, and after that falls back to the outer contour of the level's floors;
 * because every prism sits on the same slab at z = 0, OuterArea can overlay storeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.Kvartira.Services
{
    public sealed class TepFootprint
    {
        /// <summary>
        /// Metres per foot and square metres per square foot: geometry is in feet, and areas in
        /// square feet are multiplied by Ft2 only when stored.
        /// </summary>
        const double Ft = 0.3048;
        const double Ft2 = 0.09290304;
        /// <summary>
        /// Tolerances in feet: Tol is how close a sample must be to count as on a boundary, MinSeg
        /// is the smallest kept vertex spacing, and Close is the grow and shrink distance, so gaps
        /// narrower than about 50 mm merge.
        /// </summary>
        const double Tol = 0.016404199475065617;      // 5 мм
        const double MinSeg = 0.0032808398950131233;  // 1 мм
        const double Close = 0.08202099737532809;     // 25 мм

        readonly Document _doc;
        /// <summary>
        /// True only during the retry inside Measure; while set, non-curtain walls are modelled by
        /// AxisPart rectangles instead of their real geometry.
        /// </summary>
        bool _simple;

        public TepFootprint(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Result for one level: OuterM2 and InnerM2 are filled only when a wall contour is found,
        /// and FloorM2 only when it is not; Gross and Inner choose among them and fall back to
        /// RoomsM2 when the floor area is zero.
        /// </summary>
        public sealed class Storey
        {
            public Level Level;
            public bool HasWalls;
            public double OuterM2;
            public double InnerM2;
            public double FloorM2;
            public double RoomsM2;
            public double HeightM;
            /// <summary>
            /// Highest bounding-box top of the accepted walls, in feet; it stays at double.MinValue
            /// when no wall is accepted.
            /// </summary>
            public double WallTopZ = double.MinValue;
            /// <summary>
            /// Grown union of every part, kept so that OuterArea can overlay several storeys.
            /// </summary>
            internal Solid Union;

            public double Gross => HasWalls ? OuterM2 : (FloorM2 > 0 ? FloorM2 : RoomsM2);
            public double Inner => HasWalls ? InnerM2 : (FloorM2 > 0 ? FloorM2 : RoomsM2);
        }

        public Storey Measure(Level level)
        {
            var s = new Storey { Level = level };
            var parts = new List<Part>();
            var walls = new List<Wall>();

            foreach (var w in new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (w.LevelId != level.Id)   continue;
                var b = w.get_BoundingBox(null);
                // Walls without a bounding box or lower than 1.5 m (4.92 ft) are skipped.
                if (b == null || (b.Max.Z - b.Min.Z) < 4.921259842519685) continue;

                // Curtain walls always go through WallPart, even in simple mode.
                Part part = (_simple && (w.WallType == null || w.WallType.Kind != WallKind.Curtain))
                    ? AxisPart(w) : WallPart(w);
                if (part != null)
                { parts.Add(part); walls.Add(w); s.WallTopZ = Math.Max(s.WallTopZ, b.Max.Z); }
            }

            // Columns are considered only when at least one wall was accepted, so a level with
            // columns alone gives no wall contour.
            if (parts.Count > 0)
            {
                // non-wall elements
                foreach (var inst in new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType()
                    .OfType<FamilyInstance>()
                    .Where(x => x.LevelId == level.Id))
                {
                    var part = SolidPart(inst);
                    if (part != null) parts.Add(part);
                }
            }

            if (parts.Count > 0)
            {
                // Each part is grown by Close before uniting, so elements less than about 50 mm
                // apart fuse; if the offset of a part fails, its plain prism is used.
                var union = Union(parts.Select(p => Grow(p) ?? p.Prism));
                if (union != null)
                {
                    // o is the area in square feet enclosed by the outer contours after they are
                    // shrunk back; outer holds those contours for the attachment test.
                    double o = ClosedOuter(union, out var outer);
                    // A part joins the shell when the length of its outline lying on the outer
                    // contour exceeds 30% of its longest edge: a part whose longest edge is 6 m
                    // needs more than 1.8 m there.
                    var attached = parts.Where(p => SharedLength(p, outer) > 0.3 * LongestEdge(p)).ToList();
                    var rest = parts.Except(attached).ToList();
                    // Up to three rounds add parts touching the attached group: a part must have a
                    // longest edge over 0.5 m and share more than 60% of it with the core loops;
                    // the loop stops when a round adds nothing.
                    for (int it = 0; it < 3 && attached.Count > 0 && rest.Count > 0; it++)
                    {
                        var coreSolid = Union(attached.Select(p => p.Prism));
                        var core = coreSolid != null ? AllLoops(coreSolid) : new List<List<XYZ>>();
                        var next = rest.Where(p =>
                                LongestEdge(p) > 1.6404199475065615 &&
                                SharedLength(p, core) > 0.6 * LongestEdge(p))
                            .ToList();
                        if (next.Count == 0) break;
                        attached.AddRange(next);
                        rest = rest.Except(next).ToList();
                    }
                    var fsolid = attached.Count > 0 ? Union(attached.Select(p => p.Prism)) : null;
                    // Footprint, in square feet, of the ungrown union of the attached parts.
                    var floorM2 = fsolid != null ? BottomArea(fsolid) : 0;
                    s.HasWalls = o > 1e-6;
                    s.Union   = union;
                    s.OuterM2 = o * Ft2;
                    // Clamped at zero: a 1076.4 sq ft (100 m²) contour with 129.2 sq ft (12 m²) of
                    // attached walls gives 88 m².
                    s.InnerM2 = Math.Max(0, o - floorM2) * Ft2;
                }
            }

            // Retries once with rectangular outlines when walls existed but gave no contour;
            // finally restores _simple even if the retry throws, and a retry with no contour is
            // dropped so this result goes on to the floor fallback.
            if (!s.HasWalls && walls.Count > 0 && !_simple)
            {
                _simple = true;
                try { var r = Measure(level); if (r.HasWalls) return r; }
                finally { _simple = false; }
            }

            if (!s.HasWalls)
                s.FloorM2 = FloorArea(level);

            return s;
        }

        /// <summary>
        /// Builds a rectangle of the wall width centred on a straight location line at z = 0; a
        /// curved line or any exception gives null.
        /// </summary>
        static Part AxisPart(Wall w)
        {
            try
            {
                if (!(w.Location is LocationCurve lc)) return null;
                if (!(lc.Curve is Line)) return null;
                var A = new XYZ(lc.Curve.GetEndPoint(0).X, lc.Curve.GetEndPoint(0).Y, 0);
                var B = new XYZ(lc.Curve.GetEndPoint(1).X, lc.Curve.GetEndPoint(1).Y, 0);
                var d = (B - A).Normalize();
                // Left-hand perpendicular scaled to half the width, so the corners run along one
                // side and back along the other.
                var n = new XYZ(-d.Y, d.X, 0) * (w.Width/ 2);
                var pts = new List<XYZ> { A + n, B + n, B - n, A - n };
                var prism = Prism(new List<List<XYZ>> { pts });
                return prism != null ? new Part { Prism = prism, Loops = new List<List<XYZ>> { pts } } : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Overlays the stored unions of the storeys and returns the area of the shrunk outer
        /// contour in square metres; returns 0 when no storey has a union.
        /// </summary>
        public double OuterArea(IEnumerable<Storey> storeys)
        {
            var u = Union(storeys.Where(s => s.Union != null).Select(s => s.Union));
            if (u == null) return 0;
            return ClosedOuter(u, out _) * Ft2;
        }

        /// <summary>
        /// Offsets every loop outward, holes included; one failed offset makes the whole result
        /// null, so Measure uses the ungrown prism.
        /// </summary>
        static Solid Grow(Part p)
        {
            var big = new List<List<XYZ>>();
            foreach (var loop in p.Loops)
            {
                var g = Offset(loop, Close, grow: true);
                if (g == null) return null;
                big.Add(g);
            }
            return Prism(big);
        }

        /// <summary>
        /// Takes the largest loop of each bottom face, shrinks it by Close (keeping it unshrunk if
        /// that fails), and sums the absolute areas in square feet.
        /// </summary>
        static double ClosedOuter(Solid grown, out List<List<XYZ>> outer)
        {
            OuterLoops(grown, out var loops);
            outer = loops.Select(l => Offset(l, Close, grow: false) ?? l).ToList();
            return outer.Sum(l => Math.Abs(Area(l)));
        }

        /// <summary>
        /// The offset direction depends on the loop orientation, so both signs are tried and a
        /// result is accepted by area: larger when growing, smaller but nonzero when shrinking;
        /// otherwise null.
        /// </summary>
        static List<XYZ> Offset(List<XYZ> poly, double d, bool grow)
        {
            var cl = Loop(poly, ccw: true);
            if (cl == null) return null;
            double a0 = Math.Abs(Area(poly));
            foreach (double side in new[] { +1.0, -1.0 })
            {
                try
                {
                    var off = Flat(CurveLoop.CreateViaOffset(cl, d * side, XYZ.BasisZ));
                    double a1 = Math.Abs(Area(off));
                    if (off.Count >= 3 && (grow ? a1 > a0 : a1 < a0 && a1 > 0))
                        return off;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Projects each solid of the element to plan, extrudes and unites the results, and keeps
        /// the bottom-face loops; any exception gives null.
        /// </summary>
        Part SolidPart(Element e)
        {
            try
            {
                var prisms = new List<Solid>();
                foreach (var s in Solids(e))
                {
                    // Loops with fewer than 3 points or near-zero area are dropped before
                    // extrusion.
                    var h = Project(s).Where(l => l.Count >= 3 && Math.Abs(Area(l)) > 1e-6).ToList();
                    prisms.Add(Prism(h));
                }
                var u = Union(prisms);
                if (u == null) return null;
                var loops = AllLoops(u);
                return loops.Count > 0 ? new Part { Prism = u, Loops = loops } : null;
            }
            catch { return null; }
        }

        Part WallPart(Wall w)
        {
            var loops = new List<List<XYZ>>();
            var prisms = new List<Solid>();
            try
            {
                // Curtain walls become a band around their tessellated location curve, at least 25
                // mm to each side.
                if (w.WallType != null && w.WallType.Kind == WallKind.Curtain)
                {
                    if (!(w.Location is LocationCurve lc2)) return null;
                    double half = Math.Max(w.Width / 2, Close);
                    var axis = Flat(lc2.Curve.Tessellate());
                    if (axis.Count < 2) return null;
                    var outerL = new List<XYZ>();
                    // The points go out along one side and back along the other, so the band is
                    // one closed polygon.
                    for (int i = 0; i < axis.Count; i++) outerL.Add(axis[i] + Normal(axis, i) * half);
                    for (int i = axis.Count - 1; i >= 0; i--) outerL.Add(axis[i] - Normal(axis, i) * half);
                    prisms.Add(Prism(new List<List<XYZ>> { Clean(outerL) }));
                }
                else
                {
                    foreach (var s in Solids(w))
                    { prisms.Add(Prism(Project(s).Where(l => l.Count >= 3 && Math.Abs(Area(l)) > 1e-6).ToList())); }
                }
            }
            catch { return null; }

            var union = Union(prisms);
            if (union == null) return null;
            loops = AllLoops(union);
            return loops.Count > 0 ? new Part { Prism = union, Loops = loops } : null;
        }

        /// <summary>
        /// Unites the projections of the floors on the level, except structural foundations, and
        /// returns only the outer-loop area in square metres, so openings are not subtracted; a
        /// floor that throws is skipped.
        /// </summary>
        double FloorArea(Level level)
        {
            var prisms = new List<Solid>();
            foreach (var f in new FilteredElementCollector(_doc)
                .OfClass(typeof(Floor)).Cast<Floor>())
            {
                if (f.LevelId != level.Id) continue;
                if (f.Category != null && f.Category.Id.Value == (long)BuiltInCategory.OST_StructuralFoundation) continue;
                try
                {
                    foreach (var s in Solids(f))
                    {
                        var p = Prism(Project(s).Where(l => l.Count >= 3).ToList());
                        if (p != null) prisms.Add(p);
                    }
                }
                catch { }
            }
            var u = Union(prisms);
            if (u == null) return 0;
            return OuterLoops(u, out _) * Ft2;
        }

        static IEnumerable<Solid> Solids(Element e)
        {
            // Coarse detail with invisible objects left out is enough for plan outlines.
            var opt = new Options
            {
                ComputeReferences      = false,
                DetailLevel            = ViewDetailLevel.Coarse,
                IncludeNonVisibleObjects = false,
            };
            return Solids(e.get_Geometry(opt), 0);
        }

        /// <summary>
        /// Yields solids with volume and faces, descending into nested instances; anything below
        /// depth 4 is ignored.
        /// </summary>
        static IEnumerable<Solid> Solids(GeometryElement ge, int depth)
        {
            if (ge == null) yield break;
            if (depth > 4)  yield break;

            foreach (var g in ge)
            {
                if (g is Solid s && s.Volume > 1e-9 && s.Faces.Size > 0)
                {
                    yield return s;
                }
                else if (g is GeometryInstance gi)
                {
                    foreach (var x in Solids(gi.GetInstanceGeometry(), depth + 1))
                        yield return x;
                }
            }
        }

        /// <summary>
        /// Prefers the base of the extrusion analyzer along Z; if that throws or gives no loops, it
        /// uses the loops of downward planar faces.
        /// </summary>
        static List<List<XYZ>> Project(Solid s)
        {
            var loops = new List<List<XYZ>>();
            try
            {
                var vert = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero);
                var ext  = ExtrusionAnalyzer.Create(s, vert, XYZ.BasisZ);
                var bas  = ext.GetExtrusionBase();
                if (bas != null)
                {
                    foreach (var cl in bas.GetEdgesAsCurveLoops()) loops.Add(Flat(cl));
                    if (loops.Count > 0) return loops;
                }
            }
            catch { }

            foreach (Face raw in s.Faces)
            {
                if (!(raw is PlanarFace pf) || pf.FaceNormal.Z > -0.99) continue; // bottom faces only
                foreach (var cl in pf.GetEdgesAsCurveLoops()) loops.Add(Flat(cl));
            }
            return loops;
        }

        /// <summary>
        /// The tessellation of each curve ends where the next begins, so its last point is dropped
        /// before the points are flattened to z = 0 and cleaned.
        /// </summary>
        static List<XYZ> Flat(CurveLoop cl)
        {
            var list = new List<XYZ>();
            foreach (Curve c in cl)
            {
                var pts = c.Tessellate();
                for (int i = 0; i < pts.Count - 1; i++) list.Add(pts[i]);
            }
            return Clean(Flat(list));
        }

        static List<XYZ> Flat(IEnumerable<XYZ> pts) => pts.Select(p => new XYZ(p.X, p.Y, 0)).ToList();

        /// <summary>
        /// Drops points within 1 mm of the last kept point, then trims trailing points within 1 mm
        /// of the first, leaving at least two once two were kept.
        /// </summary>
        static List<XYZ> Clean(List<XYZ> pts)
        {
            var r = new List<XYZ>();
            foreach (var p in pts)
                if (r.Count == 0 || r[r.Count - 1].DistanceTo(p) > MinSeg) r.Add(p);
            while (r.Count > 2 && r[0].DistanceTo(r[r.Count - 1]) <= MinSeg) r.RemoveAt(r.Count - 1);
            return r;
        }

        /// <summary>
        /// Left-hand unit normal at vertex i, taken from the chord between its neighbours; an end
        /// vertex stands in for its missing neighbour, and a zero chord returns BasisY.
        /// </summary>
        static XYZ Normal(List<XYZ> axis, int i)
        {
            var prev = axis[Math.Max(0, i - 1)];
            var next = axis[Math.Min(axis.Count - 1, i + 1)] - prev;
            if (next.GetLength() < 1e-9) return XYZ.BasisY;
            next = next.Normalize();
            return new XYZ(-next.Y, next.X, 0);
        }

        /// <summary>
        /// Largest loops come first; each unused loop becomes an outer, and every smaller unused
        /// loop whose first point lies inside it becomes a clockwise hole. Each group is extruded 1
        /// ft; if the holes make it fail, the outer alone is tried, and all groups are united.
        /// </summary>
        static Solid Prism(List<List<XYZ>> loops)
        {
            if (loops == null || loops.Count == 0) return null;
            var ordered = loops.OrderByDescending(l => Math.Abs(Area(l))).ToList();
            Solid res = null;
            var used = ordered.Select(_ => false).ToList();

            for (var i = 0; i < ordered.Count; i++)
            {
                if (used[i]) continue;

                used[i] = true;
                var list = new List<CurveLoop>();
                var outer = Loop(ordered[i], ccw: true);
                if (outer == null) continue;
                list.Add(outer);

                for (var j = i + 1; j < ordered.Count; j++)
                {
                    if (used[j] || !Inside(ordered[j][0], ordered[i])) continue;
                    used[j] = true;
                    var cl = Loop(ordered[j], ccw: false);
                    if (cl != null) list.Add(cl);
                }

                Solid s = null;
                try
                {
                    s = GeometryCreationUtilities.CreateExtrusionGeometry(list, XYZ.BasisZ, 1.0);
                }
                catch
                {
                    try { s = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { outer }, XYZ.BasisZ, 1.0); } catch { s = null; }
                }
                if (s != null)
                    res = res == null ? s : Union(new[] { res, s });
            }
            return res;
        }

        /// <summary>
        /// Reverses a copy of the points when the shoelace sign disagrees with ccw and closes the
        /// loop from last to first; a segment Revit rejects gives null.
        /// </summary>
        static CurveLoop Loop(List<XYZ> pts, bool ccw)
        {
            if (pts.Count < 3) return null;
            var list = new List<XYZ>(pts);
            if ((Area(list) > 0) != ccw) list.Reverse();
            var cl = new CurveLoop();
            try
            {
                for (var i = 0; i < list.Count; i++)
                    cl.Append(Line.CreateBound(list[i], list[(i + 1) % list.Count]));
                return cl;
            }
            catch { return null; }
        }

        /// <summary>
        /// Clones the first solid so the inputs stay untouched, unites the rest in place, and
        /// retries with a non-modifying union; a solid that still fails is left out.
        /// </summary>
        static Solid Union(IEnumerable<Solid> solids)
        {
            Solid res = null;
            foreach (var s in solids)
            {
                if (s == null) continue;
                if (res == null) { res = SolidUtils.Clone(s); continue; }
                try { BooleanOperationsUtils.ExecuteBooleanOperationModifyingOriginalSolid(res, s, BooleanOperationsType.Union); }
                catch
                {
                    try { var u = BooleanOperationsUtils.ExecuteBooleanOperation(res, s, BooleanOperationsType.Union); if (u != null) res = u; }
                    catch { }
                }
            }
            return res;
        }

        /// <summary>
        /// Downward planar faces, meaning the prism bottoms at z = 0.
        /// </summary>
        static IEnumerable<PlanarFace> Bottoms(Solid s)
        {
            foreach (Face raw in s.Faces)
                if (raw is PlanarFace pf && pf.FaceNormal.Z < -0.99) yield return pf;
        }

        static double BottomArea(Solid s) => Bottoms(s).Sum(f => f.Area);

        /// <summary>
        /// Keeps the largest loop of each bottom face, ignoring holes, and returns their summed
        /// area in square feet.
        /// </summary>
        static double OuterLoops(Solid s, out List<List<XYZ>> outer)
        {
            outer = new List<List<XYZ>>();
            double t = 0;
            foreach (var f in Bottoms(s))
            {
                var loops = f.GetEdgesAsCurveLoops().Select(Flat).Where(l => l.Count >= 3).ToList();
                if (loops.Count == 0) continue;
                var big = loops.OrderByDescending(l => Math.Abs(Area(l))).First();
                outer.Add(big);
                t += Math.Abs(Area(big));
            }
            return t;
        }

        static List<List<XYZ>> AllLoops(Solid s) =>
            Bottoms(s).SelectMany(f => f.GetEdgesAsCurveLoops().Select(Flat))
                .Where(l => l.Count >= 3).ToList();

        /// <summary>
        /// Shoelace formula, positive for counter-clockwise loops: (0,0),(1,0),(1,1),(0,1) gives 1.
        /// </summary>
        static double Area(List<XYZ> p)
        {
            double t = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                t += a.X * b.Y - b.X * a.Y;
            }
            return t / 2;
        }

        /// <summary>
        /// Even-odd ray cast toward +X: each edge that straddles the horizontal through q and
        /// crosses it to the right of q toggles the result.
        /// </summary>
        static bool Inside(XYZ q, List<XYZ> poly)
        {
            bool res = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var p = poly[i]; var r = poly[j];
                if ((p.Y > q.Y) != (r.Y > q.Y) &&
                    q.X < (r.X - p.X) * (q.Y - p.Y) / (r.Y - p.Y) + p.X) res = !res;
            }
            return res;
        }

        static double LongestEdge(Part p)
        {
            double best = 0;
            foreach (var l in p.Loops)
                for (int i = 0; i < l.Count; i++)
                    best = Math.Max(best, l[i].DistanceTo(l[(i + 1) % l.Count]));
            return best;
        }

        /// <summary>
        /// Samples each edge at n midpoints, about one per 50 mm clamped to 2..200, and counts the
        /// length in proportion to the hits: a 1 m (3.28 ft) edge gets 20 samples, and 15 hits
        /// count 0.75 m.
        /// </summary>
        static double SharedLength(Part p, List<List<XYZ>> boundary)
        {
            if (boundary == null || boundary.Count == 0) return 0;
            double t = 0;
            foreach (var loop in p.Loops)
                for (int i = 0; i < loop.Count; i++)
                {
                    var a = loop[i]; var b = loop[(i + 1) % loop.Count];
                    double len = a.DistanceTo(b);
                    if (len < 1e-6) continue;
                    int n = Math.Max(2, Math.Min(200, (int)(len / 0.16404199475065617)));
                    int on = 0;
                    for (int k = 0; k < n; k++)
                        if (OnBoundary(a + (b - a) * ((k + 0.5) / n), boundary)) on++;
                    t += len * on / n;
                }
            return t;
        }

        static bool OnBoundary(XYZ q, List<List<XYZ>> loops)
        {
            foreach (var l in loops)
                for (int i = 0; i < l.Count; i++)
                    if (SegDist(q, l[i], l[(i + 1) % l.Count]) < Tol) return true;
            return false;
        }

        /// <summary>
        /// Plan distance from q to segment ab: the projection is clamped to the segment, and a
        /// degenerate segment is measured from a.
        /// </summary>
        static double SegDist(XYZ q, XYZ a, XYZ b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double v = dx * dx + dy * dy;
            double u = v < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / v));
            double rx = a.X + u * dx - q.X, ry = a.Y + u * dy - q.Y;
            return Math.Sqrt(rx * rx + ry * ry);
        }

        /// <summary>
        /// Prism in plan together with the loops of its bottom face, which the edge-length and
        /// attachment tests read.
        /// </summary>
        sealed class Part { public Solid Prism; public List<List<XYZ>> Loops; }
    }
}
