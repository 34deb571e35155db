/*
 * Gathers terrain triangles inside a rectangle and interpolates ground height from them at any
 * plan point. Collect reads the elements of two categories, Add and AddMesh keep only
 * upward-facing, non-vertical triangles whose bounding box meets the rectangle, and BuildIndex
 * then maps each triangle into every square cell its box covers. Z uses that index, so it works
 * only after BuildIndex has run. BelowSurface samples Z on a grid and builds a closed solid from a
 * flat bottom up to the sampled surface.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Kotlovan
{
    // Ер рельефи — рельеф элементларининг юқорига қараган учбурчаклари.
    // Берилган нуқтадаги баландлик квадрат тўр индекси орқали топилади.
    public class KotlovanTerrain
    {
        /// <summary>
        /// Triangle vertices plus their cached plan bounding box, which lets indexing and point
        /// lookup reject it cheaply.
        /// </summary>
        private struct Tri
        {
            public XYZ A, B, C;
            public double MinX, MinY, MaxX, MaxY;
        }

        private const double Cell = 16.404199475065617; // 5 м (фут) — индекс тўрининг катаги

        private readonly List<Tri> _tris = new List<Tri>();
        /// <summary>
        /// Maps a packed cell key to indices in _tris; a triangle appears in every cell its box
        /// overlaps.
        /// </summary>
        private readonly Dictionary<long, List<int>> _index = new Dictionary<long, List<int>>();
        /// <summary>
        /// The rectangle passed to Collect; triangles entirely outside it are dropped.
        /// </summary>
        private double _minX, _minY, _maxX, _maxY;

        /// <summary>
        /// Number of kept triangles; at 0, Z returns NaN for every point.
        /// </summary>
        public int Count => _tris.Count;

        public static KotlovanTerrain Collect(Document doc,
            double minX, double minY, double maxX, double maxY)
        {
            var t = new KotlovanTerrain { _minX = minX, _minY = minY, _maxX = maxX, _maxY = maxY };
            var opt = new Options { DetailLevel = ViewDetailLevel.Fine };
            // A failing collector for either category is skipped, so one unavailable category
            // still leaves the other.
            var cats = new[] { (BuiltInCategory)(-2001079), BuiltInCategory.OST_Topography };
            foreach (var catBic in cats)
            {
                ICollection<Element> elems;
                try { elems = new FilteredElementCollector(doc).OfCategory(catBic).WhereElementIsNotElementType().ToElements(); }
                catch { continue; }
                foreach (var e in elems)
                {
                    try
                    {
                        var ge = e.get_Geometry(opt);
                        // Geometry errors of a single element are swallowed so the remaining
                        // elements are still read.
                        if (ge != null) t.Add(ge);
                    }
                    catch { }
                }
            }
            // Must come after all Add calls: triangles added later would not be indexed and Z
            // would never see them.
            t.BuildIndex();
            return t;
        }

        private void Add(GeometryElement ge)
        {
            foreach (var obj in ge)
            {
                if (obj is Solid s)
                {
                    // Фақат юқорига қараган юзалар олинади
                    foreach (Face f in s.Faces)
                    {
                        try
                        {
                            var bb = f.GetBoundingBox();
                            var mid = (bb.Min + bb.Max) / 2.0;
                            var n = f.ComputeNormal(mid);
                            // The normal is taken once at the face's UV box midpoint; faces below
                            // 0.05 in Z are skipped whole, and their triangles are filtered again
                            // in AddMesh.
                            if (n.Z < 0.05) continue;
                            // Triangulated solid faces must face up (anyOrientation false),
                            // whereas raw meshes accept either winding.
                            AddMesh(f.Triangulate(), false);
                        }
                        catch { /* бузилган юза */ }
                    }
                }
                else if (obj is Mesh m) AddMesh(m, true);
                else if (obj is GeometryInstance gi)
                {
                    var inner = gi.GetInstanceGeometry();
                    // Instance geometry is walked recursively, so nested instances are read too.
                    if (inner != null) Add(inner);
                }
            }
        }

        private void AddMesh(Mesh m, bool anyOrientation)
        {
            if (m == null) return;
            for (int i = 0; i < m.NumTriangles; i++)
            {
                var t = m.get_Triangle(i);
                var a = t.get_Vertex(0);
                var b = t.get_Vertex(1);
                var c = t.get_Vertex(2);
                var n = (b - a).CrossProduct(c - a);
                double len = n.GetLength();
                // Zero-area triangles have no usable normal and are skipped.
                if (len < 1e-12) continue;
                double nz = n.Z / len;
                // Тик учбурчаклар ташланади
                if (anyOrientation ? Math.Abs(nz) < 0.05 : nz < 0.05) continue;
                double minX = Math.Min(a.X, Math.Min(b.X, c.X));
                double maxX = Math.Max(a.X, Math.Max(b.X, c.X));
                double minY = Math.Min(a.Y, Math.Min(b.Y, c.Y));
                double maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y));
                // берилган соҳадан ташқаридагилар олинмайди
                if (maxX < _minX || minX > _maxX || maxY < _minY || minY > _maxY) continue;
                _tris.Add(new Tri { A = a, B = b, C = c, MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY });
            }
        }

        /// <summary>
        /// Packs i into the high 32 bits and j's unsigned bits into the low 32, so negative j stays
        /// distinct; e.g. i=1, j=-1 gives 0x1FFFFFFFF.
        /// </summary>
        private static long Key(int i, int j) => ((long)i << 32) ^ (uint)j;

        private void BuildIndex()
        {
            for (int ti = 0; ti < _tris.Count; ti++)
            {
                var t = _tris[ti];
                // Floor keeps negative coordinates in the right cell; with MinX 10 ft and MaxX 20
                // ft, i0=0 and i1=1, so both columns get the triangle.
                int i0 = (int)Math.Floor(t.MinX / Cell), i1 = (int)Math.Floor(t.MaxX / Cell);
                int j0 = (int)Math.Floor(t.MinY / Cell), j1 = (int)Math.Floor(t.MaxY / Cell);
                for (int i = i0; i <= i1; i++)
                    for (int j = j0; j <= j1; j++)
                    {
                        if (!_index.TryGetValue(Key(i, j), out var list))
                            _index[Key(i, j)] = list = new List<int>();
                        list.Add(ti);
                    }
            }
        }

        // Берилган нуқтадаги рельеф баландлиги (NaN — рельеф топилмаса)
        public double Z(double x, double y)
        {
            // Only the point's own cell is searched, which is enough because BuildIndex put each
            // triangle into every cell its box touches.
            int i = (int)Math.Floor(x / Cell), j = (int)Math.Floor(y / Cell);
            if (!_index.TryGetValue(Key(i, j), out var list)) return double.NaN;
            double best = double.NaN;
            foreach (int ti in list)
            {
                var t = _tris[ti];
                if (x < t.MinX - 1e-9 || x > t.MaxX + 1e-9 || y < t.MinY - 1e-9 || y > t.MaxY + 1e-9) continue;
                // Barycentric coordinates in plan; d near zero means the triangle is degenerate in
                // XY and is skipped.
                double d = (t.B.Y - t.C.Y) * (t.A.X - t.C.X) + (t.C.X - t.B.X) * (t.A.Y - t.C.Y);
                if (Math.Abs(d) < 1e-12) continue;
                double l1 = ((t.B.Y - t.C.Y) * (x - t.C.X) + (t.C.X - t.B.X) * (y - t.C.Y)) / d;
                double l2 = ((t.C.Y - t.A.Y) * (x - t.C.X) + (t.A.X - t.C.X) * (y - t.C.Y)) / d;
                double l3 = 1 - l1 - l2;
                // The small negative tolerance keeps points lying on shared edges inside at least
                // one triangle.
                if (l1 < -1e-7 || l2 < -1e-7 || l3 < -1e-7) continue;
                double z = l1 * t.A.Z + l2 * t.B.Z + l3 * t.C.Z;
                // Where overlapping triangles both contain the point, the highest Z wins.
                if (double.IsNaN(best) || z > best) best = z;
            }
            return best;
        }

        // (minX..maxX) × (minY..maxY) соҳада zBottom дан рельеф юзасигача бўлган жисм.
        // Рельеф тўр бўйича олинади; топилмаган нуқталарда fallbackZ ишлатилади.
        public Solid BelowSurface(double minX, double minY, double maxX, double maxY, double zBottom,
                                  double fallbackZ, out double zMin, out double zMax, out int missing)
        {
            double w = maxX - minX, h = maxY - minY;
            // Step is at least 1 m, or longer side / 80, capping a side at about 81 samples; for
            // 100 × 50 ft, cell is 3.28 ft, giving nx=32 and ny=17.
            double cell = Math.Max(3.2808398950131235, Math.Max(w, h) / 80.0); // тўр қадами камида 1 м
            int nx = Math.Max(2, (int)Math.Ceiling(w / cell) + 1);
            int ny = Math.Max(2, (int)Math.Ceiling(h / cell) + 1);
            var grid = new XYZ[nx, ny];
            zMin = double.MaxValue;
            zMax = double.MinValue;
            missing = 0;
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                {
                    double x = minX + w * i / (nx - 1);
                    double y = minY + h * j / (ny - 1);
                    double z = Z(x, y);
                    if (double.IsNaN(z)) { z = fallbackZ; missing++; }
                    // Clamping keeps every top point at least 10 mm above zBottom, so the solid
                    // never has zero thickness.
                    z = Math.Max(z, zBottom + 0.03280839895013123); // камида 10 мм
                    zMin = Math.Min(zMin, z);
                    zMax = Math.Max(zMax, z);
                    grid[i, j] = new XYZ(x, y, z);
                }

            var tsb = new TessellatedShapeBuilder();
            tsb.OpenConnectedFaceSet(true);
            var freeMatId = ElementId.InvalidElementId;
            Func<XYZ, XYZ> bottom = q => new XYZ(q.X, q.Y, zBottom);
            for (int i = 0; i < nx - 1; i++)
                for (int j = 0; j < ny - 1; j++)
                {
                    // Each grid cell becomes two top triangles split on the same diagonal.
                    tsb.AddFace(new TessellatedFace(new List<XYZ>
                    { grid[i, j], grid[i + 1, j], grid[i + 1, j + 1] }, freeMatId));
                    tsb.AddFace(new TessellatedFace(new List<XYZ>
                    { grid[i, j], grid[i + 1, j + 1], grid[i, j + 1] }, freeMatId));
                }
            // Пастки юза
            tsb.AddFace(new TessellatedFace(new List<XYZ>
                { bottom(grid[0, 0]), bottom(grid[0, ny - 1]),
                  bottom(grid[nx - 1, ny - 1]), bottom(grid[nx - 1, 0]) }, freeMatId));
            // Ён юзалар: пастдан рельефгача
            var l0 = new List<XYZ> { bottom(grid[0, 0]), bottom(grid[nx - 1, 0]) };
            // Each side polygon runs along two bottom corners, then back along the sampled top
            // edge to the start, closing the loop.
            for (int i = nx - 1; i >= 0; i--) l0.Add(grid[i, 0]);
            tsb.AddFace(new TessellatedFace(l0, freeMatId));
            var l1 = new List<XYZ> { bottom(grid[nx - 1, 0]), bottom(grid[nx - 1, ny - 1]) };
            for (int j = ny - 1; j >= 0; j--) l1.Add(grid[nx - 1, j]);
            tsb.AddFace(new TessellatedFace(l1, freeMatId));
            var l2 = new List<XYZ> { bottom(grid[nx - 1, ny - 1]), bottom(grid[0, ny - 1]) };
            for (int i = 0; i < nx; i++) l2.Add(grid[i, ny - 1]);
            tsb.AddFace(new TessellatedFace(l2, freeMatId));
            var l3 = new List<XYZ> { bottom(grid[0, ny - 1]), bottom(grid[0, 0]) };
            for (int j = 0; j < ny; j++) l3.Add(grid[0, j]);
            tsb.AddFace(new TessellatedFace(l3, freeMatId));
            tsb.CloseConnectedFaceSet();
            tsb.Target = TessellatedShapeBuilderTarget.AnyGeometry;
            // Abort means no degraded result is accepted: the caller gets either a positive-volume
            // solid or the exception below.
            tsb.Fallback = TessellatedShapeBuilderFallback.Abort;
            tsb.Build();
            foreach (GeometryObject go in tsb.GetBuildResult().GetGeometricalObjects())
                if (go is Solid sol && sol.Volume > 0) return sol;
            throw new InvalidOperationException("рельеф жисмини яратиб бўлмади.");
        }
    }
}
