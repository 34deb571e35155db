using System.Globalization;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

/// <summary>
/// Distills geometry from DWG layers into monolithic-project primitives: the building axis grid, columns and
/// wall centre-lines. Everything is kept in world millimetres (X across the plan, Y up the plan) so no further
/// conversion is needed when the data reaches Revit.
/// </summary>
public static class DwgRecognizer
{
    /// <summary>Directions count as equal (or a straight line continues) when they differ by less than one degree.</summary>
    private const double AngTol = Math.PI / 180.0;

    // ------- layer roles ------------------------------------------------------------------------

    /// <summary>
    /// Guesses the role of a layer from its name. Many Russian design offices compose a file of several plan
    /// views (the «с разрезами» variant holds two axis sets — main and section), hence the explicit keyword for
    /// the plan grid.
    /// </summary>
    public static DwgLayerRole GuessRole(string? layer)
    {
        // A null layer name becomes an empty string, which matches no keyword and falls through to
        // Ignore.
        string s = (layer ?? "").ToLowerInvariant();
        // Печать/разрезы: в файле с видами для печати рамки, ключи и полное армирование лежат отдельными слоями.
        if (s.Contains("разрез") || s.Contains("текст") || s.Contains("text") || s.Contains("размер")
            || s.Contains("dim") || s.Contains("марк") || s.Contains("штрих") || s.Contains("hatch") || s.Contains("арматур"))
            return DwgLayerRole.Ignore;
        if (s.Contains("надпис") || s.Contains("рамк") || s.Contains("штамп") || s.Contains("frame") || s.Contains("title"))
            return DwgLayerRole.Ignore;
        // «ос» строго словом: «OSNOVA» и «ПОСТОЯННЫЕ» содержат «ос» внутри, поэтому граница по буквам.
        if (System.Text.RegularExpressions.Regex.IsMatch(s, @"(^|[^а-яё])(оси|ось|осей)([^а-яё]|$)")
            || s.Contains("axis") || s.Contains("axes") || s.Contains("grid")
            || s.Contains("ўқ") || s.Contains("o'q") || s.Contains("o‘q"))
            return DwgLayerRole.Axes;
        // The order of the checks decides ties: a name containing both a column keyword and a wall
        // keyword is classed as Columns.
        if (s.Contains("колон") || s.Contains("column") || s.Contains("пилон") || s.Contains("устун") || s.Contains("ustun"))
            return DwgLayerRole.Columns;
        if (s.Contains("стен") || s.Contains("wall") || s.Contains("девор") || s.Contains("devor") || s.Contains("диафрагм"))
            return DwgLayerRole.Walls;
        // Фундаментная плита и перекрытия: внешний контур монолита.
        if (s.Contains("фундамент") || s.Contains("плит") || s.Contains("перекрыт") || s.Contains("slab")
            || s.Contains("foundation") || s.Contains("poydevor") || s.Contains("пойдевор"))
            return DwgLayerRole.Slab;
        return DwgLayerRole.Ignore;
    }

    // ------- structure: axis grid, columns, walls ----------------------------------------------

    /// <summary>
    /// Recognizes structure on the layers the user has assigned roles to. <paramref name="o"/> can confine the
    /// recognition to a region of the drawing (in world millimetres); a polyline counts when any of its points
    /// lies inside. Walls follow the directions of the recognized grid, or the dominant wall directions when no
    /// grid was found.
    /// </summary>
    public static DwgRecognizeResult Recognize(
        Dictionary<string, List<Poly2>> layers,
        Dictionary<string, DwgLayerRole> roles,
        DwgRecognizeOptions? o = null)
    {
        o ??= new DwgRecognizeOptions();
        var r = new DwgRecognizeResult();

        // Every role query passes through InRegion, so the region option limits axes, columns,
        // walls and slab alike. Each result keeps its layer name so walls and the slab can report
        // where they came from.
        List<KeyValuePair<string, Poly2>> ByRole(DwgLayerRole role) =>
            layers.Where(kv => roles.TryGetValue(kv.Key, out var ro) && ro == role)
                  .SelectMany(kv => kv.Value.Select(p => new KeyValuePair<string, Poly2>(kv.Key, p)))
                  .Where(kv => InRegion(kv.Value, o))
                  .ToList();

        // Axes: families from direction histogram, lines are clustered by (family + offset).
        var axSegs = ByRole(DwgLayerRole.Axes).SelectMany(kv => kv.Value.Segments()).ToList();
        var taken = new List<P2>();                 // directions of the recognized grid families
        // Grids fills `taken` with one direction per recognized family, and the walls step below
        // reuses those directions.
        r.Grids = Grids(axSegs, o, taken);

        // Columns: closed outlines and connected fragments on the columns layers.
        var colPts = Columns(ByRole(DwgLayerRole.Columns).Select(kv => kv.Value).ToList(), o, r.Notes);
        r.Columns = colPts;

        // Walls: pairs of parallel faces along the grid directions (else the dominant wall directions).
        var wallSrc = ByRole(DwgLayerRole.Walls);
        // With no grid found, wall directions come from the walls' own dominant directions. If
        // those are empty too, Walls returns no walls.
        List<P2> families = taken.Count > 0
            ? taken
            : DominantDirections(wallSrc.SelectMany(kv => kv.Value.Segments()).ToList());
        r.Walls = Walls(wallSrc, families, o);
        // Corners are joined before the length filter, so a short wall that grows onto a crossing
        // wall can still pass the minimum length.
        JoinCorners(r.Walls);
        r.Walls = r.Walls.Where(w => P2.Dist(w.A, w.B) >= o.MinWallLengthMm).ToList();

        // Slab: the largest closed contour on the slab layers; failing that, the open pieces of each slab
        // layer chained into one outline.
        // Slab outline: keep only genuine contours (area at least `slabMinAreaMm2`) — the foundation layer may
        // also hold small borders.
        const double slabMinAreaMm2 = 4.0e6;
        void Consider(string layer, Poly2 p)
        {
            double area = Math.Abs(Area(p.Pts));
            // Outlines under 4 m² (4.0e6 mm², for example 2 m × 2 m) are skipped, so small borders
            // on a foundation layer never become the slab.
            if (area < slabMinAreaMm2) return;
            if (r.SlabOutline == null || area > Math.Abs(Area(r.SlabOutline)))
            {
                var pts = new List<P2>(p.Pts);
                // A closing vertex that repeats the first one within 2 mm is dropped, so the
                // stored outline is an unclosed ring.
                if (P2.Dist(pts[0], pts[^1]) < 2) pts.RemoveAt(pts.Count - 1);
                r.SlabOutline = Simplify(pts);
                r.SlabLayer = layer;
            }
        }
        foreach (var kv in ByRole(DwgLayerRole.Slab))
            if ((kv.Value.Closed || (kv.Value.Pts.Count > 3 && P2.Dist(kv.Value.Pts[0], kv.Value.Pts[^1]) < 2))
                && kv.Value.Pts.Count >= 4) Consider(kv.Key, kv.Value);
        if (r.SlabOutline == null)
        {
            foreach (var grp in ByRole(DwgLayerRole.Slab).GroupBy(kv => kv.Key))
            {
                // Only open pieces (and two-point ones) are chained, since closed contours were
                // already tried above. Gaps of up to 1 m between pieces are bridged.
                var chained = ChainOutline(grp.Select(kv => kv.Value).Where(p => !p.Closed || p.Pts.Count <= 2).ToList(), 1000.0);
                // The area of the chained outline is measured on the raw chain, before
                // simplification, and the same 4 m² floor applies.
                if (chained != null && Math.Abs(Area(chained)) >= slabMinAreaMm2
                    && (r.SlabOutline == null || Math.Abs(Area(chained)) > Math.Abs(Area(r.SlabOutline))))
                { r.SlabOutline = Simplify(chained); r.SlabLayer = grp.Key; }
            }
        }

        // Every closed contour on the slab layers kept in world millimetres; those lying inside the outline
        // become its openings.
        foreach (var kv in ByRole(DwgLayerRole.Slab))
        {
            Poly2 p = kv.Value;
            if ((!p.Closed && !(p.Pts.Count > 3 && P2.Dist(p.Pts[0], p.Pts[^1]) < 2)) || p.Pts.Count < 3)
                continue;
            var pts = new List<P2>(p.Pts);
            if (P2.Dist(pts[0], pts[^1]) < 2) pts.RemoveAt(pts.Count - 1);
            // Loops under 5e4 mm² (about 224 mm × 224 mm) are dropped, so tiny contours never
            // become openings.
            if (pts.Count < 3 || Math.Abs(Area(pts)) < 5e4) continue;
            r.SlabLoops.Add(Simplify(pts));
        }
        // The slab outline itself is among the loops. HolesOf excludes it by area.
        if (r.SlabOutline != null) r.SlabHoles = HolesOf(r.SlabOutline, r.SlabLoops);

        if (r.Grids.Count == 0)
            r.Notes.Add(o.Russian
                ? "Оси не найдены — проверьте слой осей."
                : "Ўқлар топилмади — ўқлар қатламини текширинг.");
        return r;
    }

    /// <summary>
    /// Chains open pieces into one outline: starts from the longest piece and keeps attaching the piece whose
    /// end lies nearest (within <paramref name="gap"/>) until the chain closes. Returns null when it cannot close.
    /// </summary>
    public static List<P2>? ChainOutline(List<Poly2> parts, double gap)
    {
        // Pieces with fewer than two points are dropped. The rest are copied, so reversing or
        // removing them never touches the caller's polylines.
        var rest = parts.Where(p => p.Pts.Count >= 2).Select(p => new List<P2>(p.Pts)).ToList();
        if (rest.Count == 0) return null;
        double Length(List<P2> q)
        {
            double s = 0;
            for (int i = 0; i + 1 < q.Count; i++) s += P2.Dist(q[i], q[i + 1]);
            return s;
        }
        // Chaining always starts from the longest piece. Ties go to the first piece in input
        // order.
        var chain = rest.OrderByDescending(Length).First();
        rest.Remove(chain);
        chain = new List<P2>(chain);
        // The step cap is a safety bound only. Each step removes a piece, so the loop ends when
        // the pieces run out.
        for (int step = 0; step < 10000; step++)
        {
            // At least four points are required before the chain may close, so a single open piece
            // cannot close onto itself.
            if (chain.Count > 3 && P2.Dist(chain[0], chain[^1]) <= gap) return chain;
            P2 end = chain[^1];
            List<P2>? next = null;
            bool reversed = false;
            double best = gap;
            foreach (List<P2> piece in rest)
            {
                double dHead = P2.Dist(end, piece[0]), dTail = P2.Dist(end, piece[^1]);
                // Both ends of every piece are tested with `<=`. On equal distances the later
                // candidate wins, and a piece's tail wins over its own head.
                if (dHead <= best) { best = dHead; next = piece; reversed = false; }
                if (dTail <= best) { best = dTail; next = piece; reversed = true; }
            }
            if (next is null) return null;
            rest.Remove(next);
            var add = new List<P2>(next);
            if (reversed) add.Reverse();
            // A joint point repeated within 1 mm is removed so the chain holds no duplicate
            // vertex.
            if (P2.Dist(end, add[0]) < 1) add.RemoveAt(0);
            chain.AddRange(add);
        }
        return null;
    }

    // ------- plane clusters: DWG origin is NOT the building origin ----------------------------

    /// <summary>
    /// Separates the plans held in one drawing: axis lines that truly cross each other are joined into one plan,
    /// and every plan of at least three axes yields its bounding box and the number of columns inside it.
    /// Only axes and columns count as evidence. The plans are ordered by columns, then by axes.
    /// </summary>
    /// <param name="roles">layer roles; only the axes and columns layers are read</param>
    public static List<PlanCluster> FindPlans(
        Dictionary<string, List<Poly2>> layers,
        Dictionary<string, DwgLayerRole> roles,
        DwgRecognizeOptions? o = null)
    {
        o ??= new DwgRecognizeOptions();
        IEnumerable<Poly2> ByRole(DwgLayerRole role) =>
            layers.Where(kv => roles.TryGetValue(kv.Key, out var r) && r == role).SelectMany(kv => kv.Value);

        var lines = AxisLines(ByRole(DwgLayerRole.Axes).SelectMany(p => p.Segments()).ToList(), o);
        int n = lines.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        // This is a union-find with path compression. A cluster is the set of axes linked by any
        // chain of crossings.
        int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
                if (!Parallel(lines[i].Dir, lines[j].Dir) && Cross(lines[i], lines[j]))
                    parent[Find(i)] = Find(j);

        var cols = new List<P2>();
        // Notes from the column fit go to a throwaway list here, so FindPlans reports no notes.
        foreach (var col in Columns(ByRole(DwgLayerRole.Columns).ToList(), o, new List<string>()))
            cols.Add(col.Center);

        var result = new List<PlanCluster>();
        foreach (var grp in Enumerable.Range(0, n).GroupBy(Find))
        {
            // Groups with fewer than three axes, such as stray lines or a lone pair, are not
            // treated as plans.
            if (grp.Count() < 3) continue;
            var pts = grp.SelectMany(i => new[] { lines[i].Dir * lines[i].T0 + lines[i].Nrm * lines[i].C,
                                                  lines[i].Dir * lines[i].T1 + lines[i].Nrm * lines[i].C }).ToList();
            var c = new PlanCluster
            {
                Min = new P2(pts.Min(q => q.X), pts.Min(q => q.Y)),
                Max = new P2(pts.Max(q => q.X), pts.Max(q => q.Y)),
                Axes = grp.Count()
            };
            // A column is counted by its centre inside the bounding box, borders included. A
            // column inside overlapping boxes counts for each of them.
            c.Columns = cols.Count(p => p.X >= c.Min.X && p.X <= c.Max.X && p.Y >= c.Min.Y && p.Y <= c.Max.Y);
            result.Add(c);
        }
        // The plan with the most columns comes first; axis count breaks ties.
        return result.OrderByDescending(c => c.Columns).ThenByDescending(c => c.Axes).ToList();
    }

    /// <summary>True grid intersection: the two axis lines, each over its own extent (with 2 % slack at the ends), intersect.</summary>
    private static bool Cross(Line1 a, Line1 b)
    {
        // normal form [c, t0, t1] → point: n*c + d*t
        P2 A = a.Dir * a.T0 + a.Nrm * a.C, da = a.Dir * (a.T1 - a.T0);
        P2 B = b.Dir * b.T0 + b.Nrm * b.C, db = b.Dir * (b.T1 - b.T0);
        double det = da.X * db.Y - da.Y * db.X;
        // Near-parallel lines give a determinant close to zero and are reported as not crossing.
        if (Math.Abs(det) < 1e-9) return false;
        P2 w = B - A;
        double t = (w.X * db.Y - w.Y * db.X) / det, u = (w.X * da.Y - w.Y * da.X) / det;
        return t > -0.02 && t < 1.02 && u > -0.02 && u < 1.02;
    }

    private static bool InRegion(Poly2 p, DwgRecognizeOptions o)
    {
        // The region applies only when both corners are set. Otherwise everything passes.
        if (o.RegionMin is not { } lo || o.RegionMax is not { } hi) return true;
        // One point inside is enough, so a polyline reaching over the region border is kept whole.
        return p.Pts.Any(q => q.X >= lo.X && q.X <= hi.X && q.Y >= lo.Y && q.Y <= hi.Y);
    }

    // ------- slab loops: rings contained in the slab outline are the openings --------------

    /// <summary>Ray-casting containment test against an (unclosed) polygon.</summary>
    public static bool Inside(List<P2> poly, P2 q)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if (poly[i].Y > q.Y != poly[j].Y > q.Y
                && q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
        return inside;
    }

    /// <summary>
    /// Contours lying inside <paramref name="outline"/> are treated as openings (traps, openings, expansion
    /// joints); each opening is attributed to its *smallest* enclosing loop, so a shaft inside a trap does
    /// not cancel the trap itself.
    /// </summary>
    public static List<List<P2>> HolesOf(List<P2> outline, List<List<P2>> loops)
    {
        double a0 = Math.Abs(Area(outline));
        bool Within(List<P2> inner, List<P2> outer)
        {
            P2 c = new(inner.Average(q => q.X), inner.Average(q => q.Y));
            // Up to one vertex of the inner loop may fall outside, which tolerates a vertex lying
            // exactly on the outer boundary. The centroid test guards against loops that merely
            // touch.
            return Inside(outer, c) && inner.Count(q => Inside(outer, q)) >= inner.Count - 1;
        }
        // Loops of 90 % or more of the outline's area are taken to be the outline itself, or a
        // copy of it, and are never holes.
        var cand = loops.Where(l => Math.Abs(Area(l)) < a0 * 0.9 && Within(l, outline)).ToList();
        // A candidate lying within a larger candidate is dropped, so only the outermost openings
        // inside the outline are returned.
        return cand.Where(l => !cand.Any(o => o != l && Math.Abs(Area(o)) > Math.Abs(Area(l)) && Within(l, o))).ToList();
    }

    /// <summary>Signed shoelace area; counter-clockwise is positive.</summary>
    public static double Area(List<P2> pts)
    {
        double s = 0;
        // The ring is closed implicitly through the modulo, so callers pass it without repeating
        // the first point.
        for (int i = 0; i < pts.Count; i++)
        {
            P2 p = pts[i], q = pts[(i + 1) % pts.Count];
            s += p.X * q.Y - q.X * p.Y;
        }
        return s / 2.0;
    }

    /// <summary>Removes consecutive duplicates and straight collinear vertices so the Revit profile is clean.</summary>
    private static List<P2> Simplify(List<P2> pts)
    {
        var clean = new List<P2>();
        foreach (P2 p in pts)
            if (clean.Count == 0 || P2.Dist(clean[^1], p) > 1.0) clean.Add(p);
        bool changed = true;
        // Removal stops at three vertices, so even a degenerate ring keeps a triangle.
        while (changed && clean.Count > 3)
        {
            changed = false;
            for (int i = 0; i < clean.Count && clean.Count > 3; i++)
            {
                P2 a = clean[(i + clean.Count - 1) % clean.Count], b = clean[i], c = clean[(i + 1) % clean.Count];
                // The cross product is compared against the product of the edge lengths. This
                // tolerates a turn of about 1e-3 rad; the 1e-6 term covers zero-length edges.
                if (Math.Abs((b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X)) < 1e-3 * P2.Dist(a, b) * P2.Dist(b, c) + 1e-6)
                { clean.RemoveAt(i); changed = true; break; }
            }
        }
        return clean;
    }

    // ------- helpers ----------------------------------------------------------------------------

    private static double Round(double v, double step) => step > 0 ? Math.Round(v / step) * step : v;

    /// <summary>A plan found in the drawing: bounding box of its crossing axes, with axis and column counts.</summary>
    public sealed class PlanCluster
    {
        public P2 Min, Max;
        public int Axes, Columns;

        public override string ToString() => $"{Min} … {Max} (ўқ {Axes}, колонна {Columns})";
    }

    /// <summary>
    /// One world line parameterised as point = Dir·t + Nrm·c, with [T0,T1] the extent along it.
    /// </summary>
    private sealed class Line1
    {
        public P2 Dir, Nrm;
        public double C, T0, T1;
    }

    /// <summary>A wall face along one direction family: offset C across it, extent [T0,T1] along it.</summary>
    private sealed class Piece
    {
        public double C, T0, T1;
        public string Layer = "";
    }

    /// <summary>
    /// Maximal colinear runs on the axes layer. Segments are bucketed by direction family and offset so each
    /// axis is found once, with its full extent — including the spans where grid bubbles and other markers
    /// cross it.
    /// </summary>
    private static List<Line1> AxisLines(List<Seg2> segs, DwgRecognizeOptions o)
    {
        // Segments of one axis join when parallel, within 20 mm across and within 1 m along of each other.
        var lines = new List<Line1>();
        // Segments under 500 mm are ignored; bubbles, ticks and text strokes are mostly shorter.
        foreach (Seg2 s in segs.Where(s => s.Len >= 500))
        {
            P2 dir = Canon(s.Dir), nrm = dir.Normal;
            double cRaw = s.A.Dot(nrm), t = s.A.Dot(dir);
            double t0 = Math.Min(t, s.B.Dot(dir)), t1 = Math.Max(t, s.B.Dot(dir));
            // A segment joins the first line that is parallel, within 20 mm across and within 1 m
            // along. The result depends on input order, which is why a second pass follows.
            var hit = lines.FirstOrDefault(l => Parallel(l.Dir, dir) && Math.Abs(l.C - cRaw) < 20
                                               && t0 <= l.T1 + 1000 && t1 >= l.T0 - 1000);
            if (hit is null) lines.Add(new Line1 { Dir = dir, Nrm = nrm, C = cRaw, T0 = t0, T1 = t1 });
            else { hit.T0 = Math.Min(hit.T0, t0); hit.T1 = Math.Max(hit.T1, t1); }
        }
        // second pass merges near-identical lines of one set (beam dash units are offset by a few mm)
        var merged = new List<Line1>();
        // Sorting by rounded angle, then offset, then start brings mergeable lines next to each
        // other.
        foreach (Line1 l in lines.OrderBy(l => Math.Round(Math.Atan2(l.Dir.Y, l.Dir.X), 3)).ThenBy(l => l.C).ThenBy(l => l.T0))
        {
            Line1? hit = null;
            // Only the last 50 merged lines are searched. This assumes a match sorts close by; a
            // match further back stays a separate line.
            for (int i = merged.Count - 1; i >= 0 && i >= merged.Count - 50; i--)   // sorted by angle, then c, then t0
            { Line1 m = merged[i];
              if (Parallel(m.Dir, l.Dir) && Math.Abs(m.C - l.C) < 20 && l.T0 <= m.T1 + 1000 && l.T1 >= m.T0 - 1000) { hit = m; break; } }
            if (hit is null) merged.Add(l);
            else { hit.T0 = Math.Min(hit.T0, l.T0); hit.T1 = Math.Max(hit.T1, l.T1); }
        }
        lines = merged;

        // Too-short pieces are annotations (note arrows, row-legend ticks, level dots), not grid lines.
        lines = lines.Where(l => l.T1 - l.T0 >= o.MinAxisLengthMm).ToList();
        return lines;
    }

    private static List<RecognizedGrid> Grids(List<Seg2> segs, DwgRecognizeOptions o, List<P2> familiesOut)
    {
        var lines = AxisLines(segs, o);
        // Families by direction: of the two largest, the more vertical one is numbered and the other lettered;
        // the remaining families are numbered on with a prime.
        var fams = new List<List<Line1>>();
        foreach (Line1 l in lines)
        {
            // A family is keyed by its first line's direction, and each line goes to the first
            // family parallel to it.
            var f = fams.FirstOrDefault(x => Parallel(x[0].Dir, l.Dir));
            if (f is null) fams.Add(new List<Line1> { l }); else f.Add(l);
        }
        fams = fams.OrderByDescending(f => f.Count).ToList();
        List<Line1>? gFam = null, gFam2 = null;
        if (fams.Count > 0)
        {
            var tryPair = fams.Take(2).ToList();
            // Of the two largest families, the one with the larger |Dir.Y| (closer to vertical) is
            // numbered and the other lettered.
            var ordered = tryPair.OrderByDescending(f => Math.Abs(f[0].Dir.Y)).ToList();
            gFam = ordered[0]; if (ordered.Count > 1) gFam2 = ordered[1];
        }
        var grids = new List<RecognizedGrid>();
        int k = 0;
        if (gFam is not null)
        {
            familiesOut.Add(gFam[0].Dir);
            // The normal is flipped so its X is not negative, so numbers increase towards +X.
            P2 n = gFam[0].Nrm.X < 0 ? gFam[0].Nrm * -1 : gFam[0].Nrm;
            foreach (Line1 l in gFam.OrderBy(l => (Mid(l)).Dot(n)))
                grids.Add(new RecognizedGrid { A = l.Dir * l.T0 + l.Nrm * l.C, B = l.Dir * l.T1 + l.Nrm * l.C, Name = (++k).ToString(CultureInfo.InvariantCulture), Family = 0 });
        }
        if (gFam2 is not null)
        {
            familiesOut.Add(gFam2[0].Dir);
            // The normal is flipped so its Y is not negative, so letters advance towards +Y.
            P2 n = gFam2[0].Nrm.Y < 0 ? gFam2[0].Nrm * -1 : gFam2[0].Nrm;
            int j = 0;
            foreach (Line1 l in gFam2.OrderBy(l => (Mid(l)).Dot(n)))
                grids.Add(new RecognizedGrid { A = l.Dir * l.T0 + l.Nrm * l.C, B = l.Dir * l.T1 + l.Nrm * l.C, Name = LetterName(j++), Family = 1 });
        }
        int fn = 2;
        // Extra families are not sorted. Their numbers continue after the main numbers, with a
        // prime added.
        foreach (List<Line1> f in fams.Skip(2))
        {
            familiesOut.Add(f[0].Dir);
            foreach (Line1 l in f)
                grids.Add(new RecognizedGrid { A = l.Dir * l.T0 + l.Nrm * l.C, B = l.Dir * l.T1 + l.Nrm * l.C, Name = (++k).ToString(CultureInfo.InvariantCulture) + "'", Family = fn });
            fn++;
        }
        return grids;
    }

    private static P2 Mid(Line1 l) => l.Dir * ((l.T0 + l.T1) / 2) + l.Nrm * l.C;

    // буквы разбивочных осей без Ё, З, Й, О, Х, Ц, Ч, Щ, Ъ, Ы, Ь; после Я — буква с номером круга
    public static string LetterName(int i)
    {
        const string a = "АБВГДЕЖИКЛМНПРСТУФШЭЮЯ";
        // The alphabet has 22 letters, so index 21 is "Я", 22 is "А1", 23 is "Б1" and 44 is "А2".
        return i < a.Length ? a[i].ToString() : $"{a[i % a.Length]}{(i / a.Length).ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Closed polylines give the column outline exactly. Otherwise the column is drawn of loose segment
    /// fragments; fragments are therefore merged into connected components and each component is fitted as a
    /// rectangle within the column size limits. Beams, hatching and rebar legs fail the fit and are skipped.
    /// </summary>
    private static List<RecognizedColumn> Columns(List<Poly2> polys, DwgRecognizeOptions o, List<string> notes)
    {
        var groups = new List<List<Seg2>>();
        var loose = new List<Seg2>();
        foreach (Poly2 p in polys)
        {
            // This uses the same closed test as the slab, and a closed outline must have at least
            // four points.
            if ((p.Closed || (p.Pts.Count > 3 && P2.Dist(p.Pts[0], p.Pts[^1]) < 2)) && p.Pts.Count >= 4)
                groups.Add(p.Segments().ToList());
            else loose.AddRange(p.Segments());
        }
        // Open fragments from all column layers are pooled before grouping, so one column drawn
        // across several layers still forms one component.
        groups.AddRange(Components(loose));

        var cols = new List<RecognizedColumn>();
        int bad = 0;
        foreach (List<Seg2> g in groups)
        {
            RecognizedColumn? c = FitRect(g, o);
            if (c is null) { bad++; continue; }
            // Two fits whose centres lie closer than 40 % of the smaller side are one column, for
            // example an outline and its inner line. The larger area is kept.
            var existing = cols.FirstOrDefault(x => P2.Dist(x.Center, c.Center) < Math.Min(c.WidthMm, c.DepthMm) * 0.4);
            if (existing is not null)
            {
                if (c.WidthMm * c.DepthMm > existing.WidthMm * existing.DepthMm)
                { cols.Remove(existing); cols.Add(c); }
            }
            else cols.Add(c);
        }
        if (bad > 0)
            notes.Add(o.Russian
                ? $"{bad} контур(ов) не похожи на колонну (не прямоугольник или размер вне диапазона) — пропущены."
                : $"{bad} та контур колоннага ўхшамади (тўртбурчак эмас ёки ўлчами чегарадан ташқари) — ўтказиб юборилди.");
        return cols;
    }

    private static List<List<Seg2>> Components(List<Seg2> segs)
    {
        int n = segs.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
        var grid = new Dictionary<long, List<int>>();
        // Keys are 5 mm cells. The 2 mm join distance is smaller than a cell, so searching the 3×3
        // neighbouring cells finds every match.
        long Key(P2 p) => ((long)Math.Floor(p.X / 5) << 32) ^ (uint)Math.Floor(p.Y / 5);
        for (int i = 0; i < n; i++)
            foreach (P2 p in new[] { segs[i].A, segs[i].B })
            {
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++)
                    if (grid.TryGetValue(((long)(Math.Floor(p.X / 5) + dx) << 32) ^ (uint)(Math.Floor(p.Y / 5) + dy), out var bucket))
                        foreach (int j in bucket)
                            if (P2.Dist(p, segs[j].A) < 2 || P2.Dist(p, segs[j].B) < 2) parent[Find(i)] = Find(j);
                // An endpoint is inserted after its own search. A later match against its own
                // segment only unions that segment with itself.
                var k = Key(p);
                if (!grid.TryGetValue(k, out var lst)) grid[k] = lst = new List<int>();
                lst.Add(i);
            }
        return Enumerable.Range(0, n).GroupBy(Find)
            .Where(g => g.Count() >= 3)                        // isolated leaders / one-off texts
            .Select(g => g.Select(i => segs[i]).ToList()).ToList();
    }

    /// <summary>
    /// Accepts a group whose points all lie on the sides of a rectangle oriented along its longest segment,
    /// with every side touched and both sizes within the column limits. Returns null otherwise.
    /// </summary>
    private static RecognizedColumn? FitRect(List<Seg2> segs, DwgRecognizeOptions o)
    {
        if (segs.Count < 3) return null;
        var pts = segs.SelectMany(s => new[] { s.A, s.B }).ToList();
        // orientation from the longest segment; require that every point lies on one of the 4 sides
        Seg2 longest = segs.OrderByDescending(s => s.Len).First();
        P2 d = longest.Dir;
        // The box is measured in the frame of the longest segment, so rotated columns are fitted
        // in their own axes.
        double u0 = pts.Min(p => p.Dot(Canon(d))), u1 = pts.Max(p => p.Dot(Canon(d)));
        P2 u = Canon(d), v = u.Normal;
        double v0 = pts.Min(p => p.Dot(v)), v1 = pts.Max(p => p.Dot(v));
        double w = u1 - u0, dh = v1 - v0;
        // Both sizes must lie within the column limits before any shape test, which rules out long
        // beams early.
        if (w < o.MinColumnMm || dh < o.MinColumnMm || w > o.MaxColumnMm || dh > o.MaxColumnMm) return null;
        // The tolerance is 3 % of the smaller side, but never below 3 mm. For a 400 mm column that
        // is 12 mm.
        double tol = Math.Max(3, Math.Min(w, dh) * 0.03);
        foreach (P2 p in pts)
        {
            double pu = p.Dot(u), pv = p.Dot(v);
            if (Math.Abs(pu - u0) > tol && Math.Abs(pu - u1) > tol && Math.Abs(pv - v0) > tol && Math.Abs(pv - v1) > tol) return null;
        }
        // every side of the box must be covered by at least one segment of the group
        foreach (var test in new Func<P2, bool>[] { p => Math.Abs(p.Dot(u) - u0) < tol, p => Math.Abs(p.Dot(u) - u1) < tol,
                                                    p => Math.Abs(p.Dot(v) - v0) < tol, p => Math.Abs(p.Dot(v) - v1) < tol })
            if (!pts.Any(test)) return null;
        P2 center = u * ((u0 + u1) / 2) + v * ((v0 + v1) / 2);
        double ang = Math.Atan2(u.Y, u.X);
        double wMm = Round(w, o.RoundToMm), dMm = Round(dh, o.RoundToMm);
        // For an axis-aligned column the angle is set to 0. When the long axis is vertical, width
        // and depth are swapped so that width stays the X size.
        if (Math.Abs(Math.Abs(u.Y) - 1) < 0.001) { ang = 0; (wMm, dMm) = (dMm, wMm); }
        else if (Math.Abs(Math.Abs(u.X) - 1) < 0.001) ang = 0;
        return new RecognizedColumn { Center = center, WidthMm = wMm, DepthMm = dMm, AngleRad = ang };
    }

    private static P2 Canon(P2 d)
    {
        d = d.Unit;
        // The canonical direction has X ≥ 0, and a vertical direction points to +Y. Opposite
        // directions therefore compare equal.
        if (d.X < -1e-9 || (Math.Abs(d.X) <= 1e-9 && d.Y < 0)) d = d * -1;
        return d;
    }

    /// <summary>
    /// Two unit directions are parallel when the sine of the angle between them is below sin 1°.
    /// This holds for opposite directions too. It assumes unit inputs.
    /// </summary>
    private static bool Parallel(P2 a, P2 b) => Math.Abs(a.X * b.Y - a.Y * b.X) < Math.Sin(AngTol);

    /// <summary>Reduces every segment direction to its 180° family and returns (at most four) modes that carry more than 10 % of total length.</summary>
    private static List<P2> DominantDirections(List<Seg2> segs)
    {
        var buckets = new List<KeyValuePair<P2, double>>();   // dir → total length
        // Segments of 300 mm or less carry no vote.
        foreach (Seg2 s in segs.Where(s => s.Len > 300))
        {
            P2 d = Canon(s.Dir);
            int i = buckets.FindIndex(b => Parallel(b.Key, d));
            if (i < 0) buckets.Add(new KeyValuePair<P2, double>(d, s.Len));
            else buckets[i] = new KeyValuePair<P2, double>(buckets[i].Key, buckets[i].Value + s.Len);
        }
        double total = buckets.Sum(b => b.Value);
        // A direction needs more than 10 % of the total length to count, and at most four
        // directions are returned, longest first.
        return buckets.Where(b => b.Value > total * 0.10).OrderByDescending(b => b.Value).Select(b => b.Key).Take(4).ToList();
    }

    /// <summary>Parallel segments that lie on two faces of one wall → one centre-line wall per overlap of the two faces.</summary>
    private static List<RecognizedWall> Walls(
        List<KeyValuePair<string, Poly2>> polys, List<P2> families, DwgRecognizeOptions o)
    {
        var walls = new List<RecognizedWall>();
        if (families.Count == 0) return walls;

        foreach (P2 fam in families)
        {
            P2 d = Canon(fam), nrm = d.Normal;
            var pcs = new List<Piece>();
            foreach (var kv in polys)
                foreach (Seg2 s in kv.Value.Segments())
                {
                    // Faces shorter than 50 mm are ignored.
                    if (s.Len < 50 || !Parallel(Canon(s.Dir), d)) continue;
                    pcs.Add(new Piece { C = s.A.Dot(nrm), T0 = Math.Min(s.A.Dot(d), s.B.Dot(d)), T1 = Math.Max(s.A.Dot(d), s.B.Dot(d)), Layer = kv.Key });
                }
            // Faces within 3 mm across are taken as one line, and their overlapping or touching
            // extents are joined.
            pcs = MergeCollinear(pcs, 3);
            pcs = pcs.OrderBy(p => p.C).ToList();

            var pairs = new List<(int i, int j, double dist)>();
            for (int i = 0; i < pcs.Count; i++)
                for (int j = i + 1; j < pcs.Count; j++)
                {
                    double dist = pcs[j].C - pcs[i].C;
                    if (dist < o.MinWallMm - 1) continue;
                    // The pieces are sorted by offset, so once the distance passes the maximum
                    // thickness no later j can qualify.
                    if (dist > o.MaxWallMm + 1) break;
                    if (Math.Min(pcs[i].T1, pcs[j].T1) - Math.Max(pcs[i].T0, pcs[j].T0) < o.MinWallLengthMm) continue;
                    pairs.Add((i, j, dist));
                }

            var rem = pcs.Select(pc => new List<(double, double)> { (pc.T0, pc.T1) }).ToList();
            var used = new List<(Piece, Piece, double w0, double w1)>();
            // The thinnest pairs claim their spans first. A face already used by a close partner
            // is not paired again with a farther one.
            foreach (var (i, j, dist) in pairs.OrderBy(x => x.dist))
            {
                Piece a = pcs[i], b = pcs[j];
                foreach (var (a0, a1) in rem[i].ToList())
                    foreach (var (b0, b1) in rem[j].ToList())
                    {
                        double t0 = Math.Max(a0, b0), t1 = Math.Min(a1, b1);
                        // The common span must reach both the minimum wall length and half the
                        // thickness.
                        if (t1 - t0 < Math.Max(o.MinWallLengthMm, dist * 0.5)) continue;
                        // A face lying between the two, more than 1 mm from each, over more than
                        // half the span means these two faces belong to different walls.
                        bool blocked = pcs.Skip(i + 1).Take(j - i - 1).Any(m => m.C - a.C > 1 && b.C - m.C > 1 && Math.Min(m.T1, t1) - Math.Max(m.T0, t0) > (t1 - t0) * 0.5);
                        if (blocked) continue;
                        used.Add((a, b, t0, t1));
                        // The used span is removed from both faces, so each part of a face makes
                        // at most one wall.
                        Cut(rem[i], t0, t1); Cut(rem[j], t0, t1);
                    }
            }
            foreach (var (a, b, w0, w1) in used)
            {
                // The thickness is the rounded face distance, and the centre-line lies midway
                // between the faces.
                double th = Round(b.C - a.C, o.RoundToMm), c = (a.C + b.C) / 2;
                walls.Add(new RecognizedWall { A = d * w0 + nrm * c, B = d * w1 + nrm * c, ThicknessMm = th, Layer = a.Layer });
            }
        }
        return MergeWalls(walls);
    }

    private static void Cut(List<(double, double)> list, double t0, double t1)
    {
        var rest = new List<(double, double)>();
        foreach (var (x0, x1) in list)
        {
            if (x1 <= t0 || x0 >= t1) { rest.Add((x0, x1)); continue; }
            // Leftover slivers of 1 mm or less are discarded.
            if (x0 < t0 - 1) rest.Add((x0, t0));
            if (x1 > t1 + 1) rest.Add((t1, x1));
        }
        list.Clear(); list.AddRange(rest);
    }

    private static List<Piece> MergeCollinear(List<Piece> pcs, double tol)
    {
        var res = new List<Piece>();
        var byC = pcs.OrderBy(p => p.C).ToList();
        for (int i = 0; i < byC.Count;)
        {
            int j = i + 1;
            while (j < byC.Count && byC[j].C - byC[j - 1].C < tol) j++;
            double c = byC.Skip(i).Take(j - i).Average(p => p.C);
            Piece? cur = null;
            foreach (Piece p in byC.Skip(i).Take(j - i).OrderBy(p => p.T0))
            {
                // Extents that overlap or have a gap of up to 1 mm become one piece, which keeps
                // the layer of its first part.
                if (cur is not null && p.T0 <= cur.T1 + 1) { cur.T1 = Math.Max(cur.T1, p.T1); continue; }
                cur = new Piece { C = c, T0 = p.T0, T1 = p.T1, Layer = p.Layer };
                res.Add(cur);
            }
            i = j;
        }
        return res;
    }

    private static List<RecognizedWall> MergeWalls(List<RecognizedWall> walls)
    {
        var res = new List<RecognizedWall>();
        // Walls are grouped by the exact text of the canonical direction, so only identical
        // directions share a group.
        foreach (var grp in walls.GroupBy(w => Canon(w.B - w.A).ToString()))
        {
            P2 d = Canon(grp.First().B - grp.First().A), nrm = d.Normal;
            var proj = grp.Select(w => new { W = w, c = w.A.Dot(nrm), t0 = Math.Min(w.A.Dot(d), w.B.Dot(d)), t1 = Math.Max(w.A.Dot(d), w.B.Dot(d)) })
                          .OrderBy(x => Math.Round(x.c / 5)).ThenBy(x => x.t0).ToList();
            var acc = new List<(double c, double t0, double t1, double th, string layer)>();
            foreach (var x in proj)
            {
                // Walls merge when their offsets are within 5 mm, their thicknesses within 1 mm
                // and the gap along them at most 5 mm.
                int i = acc.FindIndex(a => Math.Abs(a.c - x.c) < 5 && Math.Abs(a.th - x.W.ThicknessMm) < 1 && x.t0 <= a.t1 + 5);
                if (i >= 0) acc[i] = (acc[i].c, Math.Min(acc[i].t0, x.t0), Math.Max(acc[i].t1, x.t1), acc[i].th, acc[i].layer);
                else acc.Add((x.c, x.t0, x.t1, x.W.ThicknessMm, x.W.Layer));
            }
            // Thicker walls are kept first, so a thinner duplicate inside one is dropped, never
            // the reverse.
            acc = acc.OrderByDescending(a => a.th).ToList();
            var final = new List<(double c, double t0, double t1, double th, string layer)>();
            foreach (var a in acc)
            {
                // A wall whose centre-line lies inside an already kept thicker wall and overlaps it by more
                // than half its length is a duplicate pairing of faces, not a second wall.
                bool flanking = final.Any(k => Math.Abs(k.c - a.c) < k.th / 2 && a.th <= k.th
                    && Math.Min(k.t1, a.t1) - Math.Max(k.t0, a.t0) > (a.t1 - a.t0) * 0.5);
                if (!flanking) final.Add(a);
            }
            foreach (var a in final)
                res.Add(new RecognizedWall { A = d * a.t0 + nrm * a.c, B = d * a.t1 + nrm * a.c, ThicknessMm = a.th, Layer = a.layer });
        }
        return res;
    }

    /// <summary>Extends each wall end forward onto the centre-line of a non-parallel wall it meets near that end, so corners and junctions close.</summary>
    private static void JoinCorners(List<RecognizedWall> walls)
    {
        foreach (RecognizedWall w in walls)
            for (int end = 0; end < 2; end++)
            {
                P2 p = end == 0 ? w.A : w.B, other = end == 0 ? w.B : w.A;
                // `around` points outward from this end, so positive t extends the wall and
                // negative t would shorten it.
                P2 around = (p - other).Unit;
                double best = double.MaxValue; P2? hit = null;
                foreach (RecognizedWall q in walls)
                {
                    if (ReferenceEquals(q, w)) continue;
                    P2 qd = (q.B - q.A).Unit;
                    if (Parallel(qd, around)) continue;
                    double den = around.X * qd.Y - around.Y * qd.X;
                    P2 rel = q.A - p;
                    double t = (rel.X * qd.Y - rel.Y * qd.X) / den, u = (rel.X * around.Y - rel.Y * around.X) / den;
                    double qLen = (q.B - q.A).Len;
                    // corners meet at a flush junction — the other wall's end may sit one thickness past
                    // the mitre line and still count; a stranded arm far along its own run must not.
                    double rch = q.ThicknessMm / 2 + w.ThicknessMm / 2 + 20;
                    // Hits from half a thickness behind the end up to `rch` ahead are accepted,
                    // and u allows the other wall's ends to be slightly overshot. The nearest such
                    // hit is chosen.
                    if (t >= -w.ThicknessMm / 2 - 1 && t <= rch
                        && u >= -w.ThicknessMm / 2 - 20 && u <= qLen + w.ThicknessMm / 2 + 20 && Math.Abs(t) < Math.Abs(best))
                    { best = t; hit = p + around * t; }
                }
                // Only forward moves of more than 0.5 mm are applied, so a wall is never
                // shortened. Walls earlier in the list are already updated when later walls test
                // against them.
                if (hit.HasValue && best > 0.5)
                {
                    if (end == 0) w.A = hit.Value; else w.B = hit.Value;
                }
            }
    }
}
