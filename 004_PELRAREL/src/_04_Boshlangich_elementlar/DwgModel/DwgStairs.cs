namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

/// <summary>Таниб олинган битта марш: бошланиш ва охир нуқталари, эни, поғона чуқурлиги ва сони.</summary>
public sealed class RecognizedFlight {
    public P2 Start, End;       // энг пастки/энг юқори поғона марказлари
    public double WidthMm;      // марш эни
    public double TreadMm;      // поғона чуқурлиги
    public int Treads;          // поғоналар сони
}

public sealed class RecognizedStair {
    public RecognizedFlight Run1, Run2;   // иккита марш
    public double MidDepthMm;             // маршлар орасидаги майдончанинг чуқурлиги
    /// <summary>
    /// Each flight has one riser more than its treads; for example, 9 and 9 treads give 20 risers.
    /// </summary>
    public int Risers => Run1.Treads + 1 + Run2.Treads + 1;
    public override string ToString() => $"марш1 {Run1.Treads}×{Run1.TreadMm:0} ({Run1.WidthMm:0}), марш2 {Run2.Treads}×{Run2.TreadMm:0} ({Run2.WidthMm:0})";
}

public static class DwgStairs {
    /// <summary>Қатлам номи зинага тегишлими («лестн», «stair», «зина», «марш»).</summary>
    public static bool IsStairLayer(string layer) {
        // A null layer is treated as empty; matching is case-insensitive on substrings.
        var l = (layer ?? "").ToLowerInvariant();
        return l.Contains("лестн") || l.Contains("stair") || l.Contains("зина") || l.Contains("марш");
    }

    /// <summary>Қайтма зинани чизмадаги чизиқлардан таниш: бир хил қадамли параллел «поғона» чизиқлари
    /// маршларга йиғилади ва ёнма-ён маршлар жуфти битта зина қилинади (<see cref="RecognizedFlight"/>).</summary>
    public static List<RecognizedStair> Recognize(IEnumerable<Poly2> polys, Func<P2, bool> inRegion, List<string> notes) =>
        Recognize(polys, inRegion, notes, 500);

    /// <summary>Маршлар орасидаги энг катта оралиқ <paramref name="maxGapMm"/> билан берилади.</summary>
    public static List<RecognizedStair> Recognize(IEnumerable<Poly2> polys, Func<P2, bool> inRegion, List<string> notes, double maxGapMm) =>
        Recognize(polys, inRegion, notes, maxGapMm, null);

    /// <summary>Жуфтсиз қолган маршлар <paramref name="singles"/> га қўшилади; <paramref name="singles"/> null
    /// бўлса, улар ҳақида <paramref name="notes"/> га ёзилади.</summary>
    public static List<RecognizedStair> Recognize(IEnumerable<Poly2> polys, Func<P2, bool> inRegion, List<string> notes, double maxGapMm, List<RecognizedFlight> singles) {
        var res = new List<RecognizedStair>();
        // Only segments with both ends inside the region are used.
        var all = polys.SelectMany(p => p.Segments()).Where(s => inRegion(s.A) && inRegion(s.B)).ToList();
        for (var axis = 0; axis <= 1; axis++) {  // 0: поғона чизиқлари X бўйича, 1: Y бўйича
            var lines = new List<L1>();
            foreach (var s in all) {
                var dx = Math.Abs(s.B.X - s.A.X); var dy = Math.Abs(s.B.Y - s.A.Y);
                // A tread line must be nearly straight across the axis (drift under 2) and 600 to
                // 3500 long, which covers usual flight widths.
                if (axis == 0 && dy < 2 && dx >= 600 && dx <= 3500) lines.Add(new L1 { Pos = (s.A.Y + s.B.Y) / 2, A = Math.Min(s.A.X, s.B.X), B = Math.Max(s.A.X, s.B.X) });
                if (axis == 1 && dx < 2 && dy >= 600 && dy <= 3500) lines.Add(new L1 { Pos = (s.A.X + s.B.X) / 2, A = Math.Min(s.A.Y, s.B.Y), B = Math.Max(s.A.Y, s.B.Y) });
            }
            var flights = new List<Fl>();

            // Lines are grouped by their ends rounded to 40 mm, so the treads of one flight share
            // a group even with small drawing drift.
            foreach (var grp in lines.GroupBy(l => Math.Round(l.A / 40) + "|" + Math.Round(l.B / 40))) {
                var f = Flight(grp.ToList(), lines);
                // A new flight is dropped if an existing flight has the same span within 40 mm and
                // overlaps it along the climb direction.
                if (f != null && !flights.Any(o => Math.Abs(o.A - f.A) < 40 && Math.Abs(o.B - f.B) < 40 && o.Min < f.Max && f.Min < o.Max))
                    flights.Add(f);
            }
            var used = new HashSet<Fl>();
            foreach (var a in flights.OrderBy(f => f.A)) {
                if (used.Contains(a)) continue;
                // Pairing partner: it starts to the right of a's span (10 mm overlap allowed), the
                // gap is at most maxGapMm, and the two overlap along the climb by more than 60% of
                // the shorter flight; the nearest one is taken.
                var b = flights.Where(f => f != a && !used.Contains(f) && f.A >= a.B - 10 && f.A - a.B <= maxGapMm &&
                        Math.Min(a.Max, f.Max) - Math.Max(a.Min, f.Min) > 0.6 * Math.Min(a.Max - a.Min, f.Max - f.Min))
                    .OrderBy(f => f.A - a.B).FirstOrDefault();
                if (b == null) continue;
                used.Add(a); used.Add(b);
                var lo = Math.Min(a.A, b.A); var hi = Math.Max(a.B, b.B);
                var top = Math.Max(a.Max, b.Max); var bot = Math.Min(a.Min, b.Min);
                // майдонча чуқурлиги: иккала маршни кесиб ўтувчи энг яқин чизиққача масофа (300-3000 мм)
                Func<bool, double> mid = up => {
                    // Landing candidates are lines spanning both flights (60 mm slack) at 300 to
                    // 3000 mm beyond the top or bottom tread; the closest one wins.
                    var cs = lines.Where(l => l.A <= lo + 60 && l.B >= hi - 60 && (up ? l.Pos - top : bot - l.Pos) >= 300 && (up ? l.Pos - top : bot - l.Pos) <= 3000).Select(l => up ? l.Pos - top : bot - l.Pos).ToList();
                    return cs.Count > 0 ? cs.Min() : 0;
                };
                var up1 = mid(true); var up2 = mid(false);
                // If neither side gives a landing, the landing is assumed above and MidDepthMm
                // becomes 0.
                var aUp = up1 > 0 || up2 == 0;      // майдонча юқорида топилса ёки пастда топилмаса — юқорида
                // The flight with more treads becomes Run1 and climbs toward the landing; Run2
                // climbs the opposite way.
                var tall = a.Treads >= b.Treads ? a : b; var lower = tall == a ? b : a;
                res.Add(new RecognizedStair { Run1 = ToFlight(tall, axis, aUp), Run2 = ToFlight(lower, axis, !aUp), MidDepthMm = aUp ? up1 : up2 });
            }
            // Unpaired flights are added as climbing upward, because their direction cannot be
            // told.
            foreach (var f in flights.Where(f => !used.Contains(f))) singles?.Add(ToFlight(f, axis, true));
            if (singles == null)
                foreach (var f in flights.Where(f => !used.Contains(f))) notes?.Add($"ёлғиз марш ({f.Treads} поғона) — қайтма зина эмас, ўтказиб юборилди");
        }
        return res;
    }

    private static Fl Flight(List<L1> g, List<L1> all) {
        if (g.Count < 4) return null;
        var pos = g.Select(l => l.Pos).Distinct().OrderBy(p => p).ToList();
        var steps = new List<double>();
        // Gaps between tread positions are rounded to 10 mm so that equal treads group together.
        for (int i = 1; i < pos.Count; i++) steps.Add(Math.Round((pos[i] - pos[i - 1]) / 10) * 10);
        // Only tread depths of 240 to 360 mm count; the most frequent one is taken as the step.
        var groups = steps.Where(d => d >= 240 && d <= 360).GroupBy(d => d).OrderByDescending(x => x.Count()).ToList();
        if (groups.Count == 0) return null;
        var s = groups[0].Key;
        // The anchor is the position that lines up with the most others on the step grid, so stray
        // lines off the grid are dropped.
        var anchor = pos.OrderByDescending(p0 => pos.Count(p => Near(p - p0, s))).First();
        var cons = pos.Where(p => Near(p - anchor, s)).ToList();
        if (cons.Count < 4) return null;
        var a = g.Average(l => l.A); var b = g.Average(l => l.B);
        var w = b - a;
        var min = cons.Min(); var max = cons.Max();
        // A flight is extended past its ends while a matching-width line exists one step further,
        // even if it fell in another group; the length limit of 1.3 × width excludes long walls.
        Func<double, bool> ext = p => all.Any(l => Math.Abs(l.Pos - p) < 25 && l.A <= a + 40 && l.B >= b - 40 && l.B - l.A <= w * 1.3);
        while (ext(min - s)) min -= s;
        while (ext(max + s)) max += s;
        var treads = (int)Math.Round((max - min) / s);
        // Fewer than 3 or more than 25 treads are not taken as a flight.
        if (treads < 3 || treads > 25) return null;
        return new Fl { A = a, B = b, Min = min, Max = max, Step = s, Treads = treads };
    }

    /// <summary>
    /// The remainder is checked against both 0 and s, so a distance that is close to a multiple of
    /// s from either side still counts.
    /// </summary>
    private static bool Near(double d, double s) { var r = Math.Abs(d) % s; return r < 25 || s - r < 25; }

    // axis=0: поғона чизиқлари X бўйича, марш Y бўйича кўтарилади; axis=1 — тескари.
    private static RecognizedFlight ToFlight(Fl f, int axis, bool upward) {
        var cross = (f.A + f.B) / 2;                       // марш ўқи (эни бўйича ўрта)
        var begin = upward ? f.Min : f.Max;                // маршнинг бошланиши (энг пастки поғона маркази)
        var end = upward ? f.Max : f.Min;                  // ва охири (энг юқори поғона маркази)
        var start = axis == 0 ? new P2(cross, begin) : new P2(begin, cross);
        var fin = axis == 0 ? new P2(cross, end) : new P2(end, cross);
        return new RecognizedFlight { Start = start, End = fin, WidthMm = f.B - f.A, TreadMm = f.Step, Treads = f.Treads };
    }

    private sealed class L1 { public double Pos, A, B; }
    private sealed class Fl { public double A, B, Min, Max, Step; public int Treads; }
}
