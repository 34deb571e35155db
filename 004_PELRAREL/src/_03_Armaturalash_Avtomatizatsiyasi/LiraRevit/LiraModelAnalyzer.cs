/*
 * Turns a parsed LIR finite-element model into a build plan for Revit. Nodes that coincide within
 * 0.001 are merged. Each bar or plate element is sorted into column, beam, slab, wall or
 * foundation groups by its name and orientation, and storey levels are found from slab and
 * horizontal-beam heights. Columns are then cut at those levels and re-joined per storey,
 * collinear beam bars are chained into single members, and plate groups become outlines with holes
 * by walking boundary edges and testing nesting parity. Section sizes and thicknesses come only
 * from element names, so a name without a parsable size goes to the plan's skip list instead of
 * into geometry.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit
{
    /// <summary>
    /// LIR modelidagi ustun/rigel/plita/devor/fundament elementlarini Revit'da quriladigan
    /// geometriya rejasiga (qavatlar, ustunlar, rigellar, konturlar) aylantiradi.
    /// </summary>
    public static class LiraModelAnalyzer
    {
        /// <summary>
        /// Matches two sizes joined by a Latin or Cyrillic x, a multiplication sign or an asterisk,
        /// each allowing a decimal point or comma; Section reads width and height from groups 1 and
        /// 2.
        /// </summary>
        private static readonly Regex Size2 = new Regex(@"(\d+(?:[.,]\d+)?)\s*[xхХ×*]\s*(\d+(?:[.,]\d+)?)");
        /// <summary>
        /// Matches the first number anywhere in the string; Thickness applies it to the part of the
        /// name from the first dash onward.
        /// </summary>
        private static readonly Regex Size1 = new Regex(@"(\d+(?:[.,]\d+)?)");

        private enum Role { Skip, Column, Beam, Slab, Wall, Foundation }

        /// <summary>
        /// Name substrings decide the role first and orientation second, and skip words win over
        /// everything. For bars, a prefix or word picks column or beam; otherwise a bar steeper
        /// than 45 degrees is a column. For plates only foundation words fix the role. Wall and
        /// slab words, like unmatched names, still give Slab when the plate is horizontal and Wall
        /// otherwise, so a horizontal plate with a wall name becomes a slab.
        /// </summary>
        private static Role RoleOf(string name, bool bar, bool vertical, bool horizontalPlate)
        {
            // A null name counts as empty, and upper-casing makes the prefix and word checks
            // case-insensitive.
            var u = (name ?? string.Empty).ToUpperInvariant();
            if (u.Contains("ФИКТ") || u.Contains("АНАЛОГ") || u.Contains("СВЯЗЬ") || u.Contains("АЖТ") || u.Contains("СВАЯ"))
                return Role.Skip;
            if (bar)
            {
                if (u.StartsWith("CLM") || u.Contains("КОЛОН")) return Role.Column;
                if (u.StartsWith("BM") || u.Contains("БАЛК") || u.Contains("РИГЕЛ")) return Role.Beam;
                return vertical ? Role.Column : Role.Beam;
            }
            if (u.StartsWith("FND") || u.Contains("ФУНД") || u.Contains("РОСТВ")) return Role.Foundation;
            if (u.StartsWith("WLL") || u.Contains("СТЕН") || u.Contains("ДИАФР")) return horizontalPlate ? Role.Slab : Role.Wall;
            if (u.StartsWith("SLB") || u.Contains("ПЛИТ") || u.Contains("ПЕРЕКР")) return horizontalPlate ? Role.Slab : Role.Wall;
            return horizontalPlate ? Role.Slab : Role.Wall;
        }

        /// <summary>
        /// Accepts a decimal comma by turning it into a point before invariant parsing; callers
        /// pass only digit groups already matched by a regex.
        /// </summary>
        private static double Num(string s) => double.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture);

        /// <summary>
        /// The steps must run in order because each reads earlier results: roles fill bars and
        /// shells, levels come from those groups, and column cutting and wall splitting then depend
        /// on plan.LevelsM.
        /// </summary>
        public static LiraModelPlan Analyze(LirFile f)
        {
            var plan = new LiraModelPlan();

            // 1) Tugunlarni birlashtirish: turli ChE bir tugunni ≈1 mm aniqlikda bo'lishi mumkin.
            var canon = new int[f.NodeCount];
            // Maps a hashed, rounded position to the first node index seen there.
            var seen = new Dictionary<long, int>();
            for (int i = 0; i < f.NodeCount; i++)
            {
                // Each coordinate is rounded to 0.001 and mixed into one long key. A node is
                // merged only if the key hits and all three coordinates also lie within 0.001 of
                // the stored node; otherwise it becomes the new representative for that key.
                long key = (long)Math.Round(f.X[i] * 1000) * 73856093L
                         ^ (long)Math.Round(f.Y[i] * 1000) * 19349663L
                         ^ (long)Math.Round(f.Z[i] * 1000) * 83492791L;
                if (seen.TryGetValue(key, out int c) && Math.Abs(f.X[c] - f.X[i]) < 0.001
                    && Math.Abs(f.Y[c] - f.Y[i]) < 0.001 && Math.Abs(f.Z[c] - f.Z[i]) < 0.001)
                    canon[i] = c;
                else { seen[key] = i; canon[i] = i; }
            }
            // Builds Revit points directly from the model coordinates, with no unit conversion.
            XYZ P(int i) => new XYZ(f.X[i], f.Y[i], f.Z[i]);

            // 2) ChE larni rolga ajratish.
            var bars = new Dictionary<string, List<int>>();   // "C|nom" / "B|nom" bo'yicha
            // Plate groups are keyed as S|name|z, F|name|z or W|name|angle|offset, so each group
            // is one plane of one section name.
            var shells = new Dictionary<string, List<int>>();
            // Maps each skipped name to its element count for the report.
            var skipped = new Dictionary<string, int>();

            for (int e = 0; e < f.ElementCount; e++)
            {
                var nodes = f.Nodes[e];
                // Elements with fewer than two nodes are dropped without being counted.
                if (nodes.Length < 2) continue;
                string name = f.NameOf(e);
                // Elements without a section name cannot be sized, so they are only counted.
                if (string.IsNullOrEmpty(name)) { Count(skipped, "(бикрлиги номаълум)"); continue; }

                if (nodes.Length == 2)
                {
                    var a = P(nodes[0]); var b = P(nodes[1]);
                    // Vertical means the height change exceeds the horizontal span: from (0,0,0)
                    // to (1,0,2) gives 2 > 1, so the bar defaults to a column.
                    bool vertical = Math.Abs(b.Z - a.Z) > Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                    var role = RoleOf(name, true, vertical, false);
                    if (role == Role.Skip) Count(skipped, name);
                    else
                    {
                        // The prefix keeps columns and beams of the same name apart for steps 4
                        // and 5.
                        string key = (role == Role.Column ? "C|" : "B|") + name;
                        if (!bars.TryGetValue(key, out var l)) bars[key] = l = new List<int>();
                        l.Add(e);
                    }
                    continue;
                }

                // plita/devor/fundament (tekis): 3+ tugun
                var n0 = P(nodes[0]);
                // The plane normal is taken from the first three nodes only; any further nodes are
                // not checked against it.
                var nrm = (P(nodes[1]) - n0).CrossProduct(P(nodes[2]) - n0);
                // Collinear first three nodes give no normal, so the element is dropped without
                // being counted.
                if (nrm.GetLength() < 1e-12) continue;
                nrm = nrm.Normalize();
                // A normal with |Z| above 0.9 means the plate is tilted less than about 26 degrees
                // from horizontal.
                bool horiz = Math.Abs(nrm.Z) > 0.9;
                var r = RoleOf(name, false, false, horiz);
                if (r == Role.Skip) { Count(skipped, name); continue; }
                string sh;
                // The normal angle is folded into [0, pi) so that opposite normals of one plane
                // share a key: normal (0,-1,0) gives -pi/2, then pi/2, which is key angle 90. The
                // offset along that normal, in hundredths, separates parallel walls of the same
                // name.
                if (r == Role.Wall)
                {
                    // Vertikal devor: normal yo'nalishi burchagi va tekislik siljishi bo'yicha guruhlanadi.
                    double wa = Math.Atan2(nrm.Y, nrm.X);
                    while (wa < 0) wa += Math.PI;
                    while (wa >= Math.PI - 0.000001) wa = 0;
                    var u = new XYZ(Math.Cos(wa), Math.Sin(wa), 0); // normal yo'nalishi
                    double off = u.DotProduct(P(nodes[0]));         // shu yo'nalishdagi siljish
                    sh = "W|" + name + "|" + (Math.Round(wa * 180 / Math.PI, 1)).ToString(CultureInfo.InvariantCulture)
                         + "|" + (Math.Round(off * 100)).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    // Tekis plita/fundament: barcha tugunlar bitta balandlikda bo'lishi kerak (qiya plitalar tashlanadi).
                    double zlo = double.MaxValue, zhi = double.MinValue;
                    foreach (int id in nodes) { zlo = Math.Min(zlo, f.Z[id]); zhi = Math.Max(zhi, f.Z[id]); }
                    // A plate whose nodes span more than 0.005 in height is reported as sloped and
                    // left out.
                    if (zhi - zlo > 0.005) { Count(skipped, name + " (қия плита)"); continue; }
                    // Flat groups are keyed on the first node's height in hundredths, so each
                    // storey's slab of one name forms its own group.
                    sh = (r == Role.Foundation ? "F|" : "S|") + name + "|" + (Math.Round(f.Z[nodes[0]] * 100)).ToString(CultureInfo.InvariantCulture);
                }
                if (!shells.TryGetValue(sh, out var l2)) shells[sh] = l2 = new List<int>();
                l2.Add(e);
            }
            // Tashlab ketilgan va tanilmagan ChE turlari hisobotga yoziladi.
            foreach (var kv in skipped) plan.Skipped.Add(kv.Key + ": " + kv.Value + " СЭ");
            foreach (var kv in f.UnknownKinds)
                plan.Skipped.Add("ЧЭ тури " + kv.Key + " (таниш эмас — фақат стержень, 3/4 тугунли пластина): " + kv.Value + " СЭ");
            // The number of elements with empty node lists, minus those already reported as
            // unknown kinds, is reported as elements with bad node numbers.
            int bad = f.Nodes.Count(nn => nn.Length == 0) - f.UnknownKinds.Values.Sum();
            if (bad > 0) plan.Skipped.Add("тугун рақами нотўғри ЧЭ: " + bad + " СЭ");

            // 3) Qavatlar: plita/fundamentlarning tugun balandliklari + gorizontal rigellar balandliklari.
            var zSum = new Dictionary<double, int>();
            foreach (var kv in shells)
                if (kv.Key.StartsWith("S|") || kv.Key.StartsWith("F|"))   // plita/fundament qatlamlari
                {
                    // The level height comes from the first node of the group's first element,
                    // rounded to 0.01, and is weighted by the group's element count.
                    double z = Math.Round(f.Z[f.Nodes[kv.Value[0]][0]], 2);
                    zSum.TryGetValue(z, out int s);
                    zSum[z] = s + kv.Value.Count;
                }
            var zs = new List<KeyValuePair<double, int>>();
            foreach (var kv in zSum.OrderBy(x => x.Key))
            {
                // A height within 0.05 of the previous kept one is merged into it; the heavier
                // height keeps its value and the counts add, so 3.00 with 400 and 3.03 with 10
                // become 3.00 with 410.
                if (zs.Count > 0 && kv.Key - zs[zs.Count - 1].Key <= 0.05)
                {
                    var last = zs[zs.Count - 1]; zs[zs.Count - 1] = new KeyValuePair<double, int>(last.Value >= kv.Value ? last.Key : kv.Key, last.Value + kv.Value);
                }
                else zs.Add(kv);
            }
            // Shovqinni kesish: elementlar soni kam bo'lgan balandliklar qavat sifatida hisoblanmaydi.
            int zMax = zs.Count > 0 ? zs.Max(x => x.Value) : 0;
            // A level needs at least 50 elements and 5 percent of the largest count; with a
            // largest count of 410 the bar is 50.
            var levels = zs.Where(x => x.Value >= Math.Max(50, zMax * 0.05)).Select(x => x.Key).ToList();
            if (levels.Count == 0 && zs.Count > 0)              // hech biri o'tmasa — pastroq chegara bilan olamiz
                levels = zs.Where(x => x.Value >= Math.Max(1, zMax * 0.3)).Select(x => x.Key).ToList();
            // Gorizontal rigellar balandliklari ham qavat belgisi — plitalar yetib bormaydigan qavatlar uchun.
            var bz = new Dictionary<double, int>();
            foreach (var kv in bars.Where(x => x.Key.StartsWith("B|")))
                foreach (int e in kv.Value)
                {
                    // Only beams whose two ends differ in height by at most 0.01 count toward a
                    // height.
                    double a = f.Z[f.Nodes[e][0]], b = f.Z[f.Nodes[e][1]];
                    if (Math.Abs(a - b) > 0.01) continue;
                    double z = Math.Round(a, 2); bz.TryGetValue(z, out int s); bz[z] = s + 1;
                }
            int bzMax = bz.Count > 0 ? bz.Values.Max() : 0;
            foreach (var kv in bz)
                if (kv.Value >= Math.Max(20, bzMax * 0.1) && !levels.Any(z => Math.Abs(z - kv.Key) <= 0.6))
                    levels.Add(kv.Key);
            plan.LevelsM = levels.OrderBy(z => z).ToList();

            // 4) Ustunlar: har bir (x,y) dagi vertikal bo'laklar birlashtirilib, qavat balandliklarida bo'linadi.
            foreach (var kv in bars.Where(x => x.Key.StartsWith("C|")))
            {
                // Stripping the C| prefix gives back the section name.
                string nm = kv.Key.Substring(2);
                // Without a width and height in the name, the whole name group is reported and
                // skipped.
                if (!Section(nm, out double bb, out double hh)) { plan.Skipped.Add(nm + ": кесим ўлчами номдан аниқланмади"); continue; }
                var byPos = new Dictionary<string, List<double[]>>();
                var xy = new Dictionary<string, XYZ>();
                foreach (int e in kv.Value)
                {
                    var a = P(f.Nodes[e][0]); var b = P(f.Nodes[e][1]);
                    // Pieces are grouped by the first node's plan position rounded to 0.01, not by
                    // merged node indices.
                    string sk = Math.Round(a.X * 100).ToString() + "|" + Math.Round(a.Y * 100).ToString();
                    if (!byPos.TryGetValue(sk, out var l)) { byPos[sk] = l = new List<double[]>(); xy[sk] = a; }
                    l.Add(new[] { Math.Min(a.Z, b.Z), Math.Max(a.Z, b.Z) });
                }
                foreach (var kv2 in byPos)
                foreach (var seg in Merge(kv2.Value))
                {
                    var cuts = new List<double> { seg[0] };
                    // Levels strictly inside the merged run, more than 0.05 from each end, become
                    // cut points: a run from 0 to 9 with levels 0, 3, 6 and 9 yields pieces 0-3,
                    // 3-6 and 6-9.
                    cuts.AddRange(plan.LevelsM.Where(z => z > seg[0] + 0.05 && z < seg[1] - 0.05));
                    cuts.Add(seg[1]);
                    for (int i = 0; i + 1 < cuts.Count; i++)
                        plan.Columns.Add(new LiraModelPlan.Member
                        {
                            Name = nm, B = bb, H = hh,
                            A = new XYZ(xy[kv2.Key].X, xy[kv2.Key].Y, cuts[i]),
                            C = new XYZ(xy[kv2.Key].X, xy[kv2.Key].Y, cuts[i + 1])
                        });
                }
            }
            // Bir (x,y) va bir qavatdagi ketma-ket ustun bo'laklari bitta ustunga yig'iladi;
            // kesimi umumiy uzunligi eng katta bo'lgan nomdan olinadi.
            plan.Columns = plan.Columns.GroupBy(c => Math.Round(c.A.X * 100).ToString() + "|" + Math.Round(c.A.Y * 100).ToString() + "|"
                                                   + plan.LevelsM.Count(z => z <= (c.A.Z + c.C.Z) / 2 + 0.0001))
                .SelectMany(g =>
                {
                    var items = g.OrderBy(c => c.A.Z).ToList();
                    var runs = new List<List<LiraModelPlan.Member>>();
                    foreach (var m in items)
                    {
                        // Pieces are sorted by bottom, and a piece joins the current run if it
                        // starts within 0.01 of the run's highest top; a gap starts a new run.
                        if (runs.Count > 0 && m.A.Z <= runs[runs.Count - 1].Max(x => x.C.Z) + 0.01) runs[runs.Count - 1].Add(m);
                        else runs.Add(new List<LiraModelPlan.Member> { m });
                    }
                    return runs.Select(r =>
                    {
                        // The section comes from the name with the greatest summed length in the
                        // run; a tie goes to the name met first in bottom order.
                        var rep = r.GroupBy(x => x.Name).OrderByDescending(x => x.Sum(y => y.C.Z - y.A.Z)).First().First();
                        return new LiraModelPlan.Member
                        {
                            Name = rep.Name, B = rep.B, H = rep.H,
                            A = new XYZ(rep.A.X, rep.A.Y, r.Min(x => x.A.Z)),
                            C = new XYZ(rep.A.X, rep.A.Y, r.Max(x => x.C.Z))
                        };
                    });
                }).ToList();

            // 5) Rigellar: bir to'g'ri chiziqda davom etuvchi stержень'lar bitta rigelga birlashtiriladi.
            foreach (var kv in bars.Where(x => x.Key.StartsWith("B|")))
            {
                string nm = kv.Key.Substring(2);
                if (!Section(nm, out double bb, out double hh)) { plan.Skipped.Add(nm + ": кесим ўлчами номдан аниқланмади"); continue; }
                // Bar ends go through canon so that bars meeting at merged nodes share indices,
                // which Chains needs to link them.
                var pairs = kv.Value.Select(e => new[] { canon[f.Nodes[e][0]], canon[f.Nodes[e][1]] }).ToList();
                // Each chain becomes one beam running from its end node to its other end node.
                foreach (var ch in Chains(pairs, P))
                    plan.Beams.Add(new LiraModelPlan.Member { Name = nm, B = bb, H = hh, A = P(ch[0]), C = P(ch[1]) });
            }

            // 6) Plitalar / devorlar / fundamentlar: tekislikdagi teshikli konturlar.
            foreach (var kv in shells)
            {
                // The key parts are the kind letter, the section name, and then the angle for
                // walls or the height for slabs and foundations.
                string[] cp = kv.Key.Split('|');
                string nm = cp[1];
                if (!Thickness(nm, out double tt)) { plan.Skipped.Add(nm + ": қалинлик номдан аниқланмади"); continue; }
                // Face node lists are remapped to merged nodes so that edges shared between
                // elements cancel out in Regions.
                var tri = kv.Value.Select(e => f.Nodes[e].Select(n => canon[n]).ToArray()).ToList();

                Autodesk.Revit.DB.XYZ e1, e2;
                // For walls, e1 is the horizontal direction along the wall, perpendicular to the
                // stored normal angle, and e2 is vertical; slabs and foundations project onto plan
                // X and Y.
                if (cp[0] == "W")
                {
                    double a = double.Parse(cp[2], CultureInfo.InvariantCulture) * Math.PI / 180;
                    e1 = new Autodesk.Revit.DB.XYZ(-Math.Sin(a), Math.Cos(a), 0);
                    e2 = Autodesk.Revit.DB.XYZ.BasisZ;
                }
                else { e1 = Autodesk.Revit.DB.XYZ.BasisX; e2 = Autodesk.Revit.DB.XYZ.BasisY; }

                // Devorlar qavatlar bo'yicha guruhlanadi; plitalar/fundamentlar butun qoladi.
                var groups = new List<List<int[]>>();
                // Each wall face goes to the storey counted from levels at or below its mean node
                // height, so one wall outline is built per storey.
                if (cp[0] == "W" && plan.LevelsM.Count > 1)
                {
                    var byLvl = new Dictionary<int, List<int[]>>();
                    foreach (var tiri in tri)
                    {
                        double zMid = tiri.Average(n => f.Z[n]);
                        int lvl = plan.LevelsM.Count(z => z <= zMid + 0.0001);
                        if (!byLvl.TryGetValue(lvl, out var l)) byLvl[lvl] = l = new List<int[]>();
                        l.Add(tiri);
                    }
                    groups.AddRange(byLvl.OrderBy(x => x.Key).Select(x => x.Value));
                }
                else groups.Add(tri);
                foreach (var ring in groups)
                foreach (var region in Regions(ring, P, e1, e2))
                {
                    var sh = new LiraModelPlan.Shell { Name = nm, T = tt };
                    foreach (var lp in region)
                    {
                        // Region loops hold node indices; they are turned into points and thinned
                        // before use.
                        var pts = Simplify(lp.Select(P).ToList());
                        if (pts.Count >= 3) sh.Loops.Add(pts);
                    }
                    // A region whose loops all shrink below three points adds no shell.
                    if (sh.Loops.Count == 0) continue;
                    if (cp[0] == "W") plan.Walls.Add(sh);
                    else if (cp[0] == "F") plan.Foundations.Add(sh);
                    else plan.Slabs.Add(sh);
                }
            }

            return plan;
        }

        /// <summary>
        /// Increments a count, starting a missing key at zero.
        /// </summary>
        private static void Count(Dictionary<string, int> d, string k) { d.TryGetValue(k, out int v); d[k] = v + 1; }

        public static bool Section(string name, out double b, out double h)
        {
            // Both outputs are zeroed first, so a false return leaves 0.
            b = h = 0;
            var m = Size2.Match(name ?? string.Empty);
            if (!m.Success) return false;
            // Only the first size pair in the name is used.
            b = Num(m.Groups[1].Value); h = Num(m.Groups[2].Value);
            if (b < 50) { b *= 10; h *= 10; }   // «30х60» — sm
            // Both sizes must come out positive; a width of 0 fails here.
            return b > 0 && h > 0;
        }

        /// <summary>
        /// Qalinlikni nomdan aniqlaydi: "t=..." ko'rinishi, mm/sm birligi bilan yozilgan son
        /// yoki chiziqchadan keyingi birinchi son (50 dan kichik bo'lsa sm deb olinadi).
        /// </summary>
        public static bool Thickness(string name, out double t)
        {
            t = 0;
            string s = name ?? string.Empty;
            // An explicit t=value wins and is used as written, without centimetre scaling.
            var eq = Regex.Match(s, @"t\s*=\s*(\d+(?:[.,]\d+)?)");
            if (eq.Success) { t = Num(eq.Groups[1].Value); return t > 0; }
            var unit = Regex.Match(s, @"(\d+(?:[.,]\d+)?)\s*(мм|mm|см|cm)\b", RegexOptions.IgnoreCase);
            if (unit.Success)
            {
                t = Num(unit.Groups[1].Value);
                // A centimetre unit, in Cyrillic or Latin letters, scales the value by ten, so 20
                // cm gives 200.
                if (unit.Groups[2].Value.ToLowerInvariant().StartsWith("с") || unit.Groups[2].Value.ToLowerInvariant().StartsWith("c")) t *= 10;
                return t > 0;
            }
            int dash = s.IndexOf('-');
            // With no dash the whole name is searched; a name ending in -25 gives 25, which is
            // then scaled to 250.
            string tail = dash >= 0 ? s.Substring(dash) : s;
            var m = Size1.Match(tail);
            if (!m.Success) return false;
            t = Num(m.Groups[1].Value);
            // Values under 50 are scaled by ten; a value still under 50, such as 3 becoming 30, is
            // rejected.
            if (t < 50) t *= 10;
            if (t < 50)
            {
                t = 0;
                return false;
            }
            return t > 0;
        }

        private static List<double> Cluster(List<double> v, double tol)
        {
            var out_ = new List<double>();
            foreach (double x in v.OrderBy(x => x))
                if (out_.Count == 0 || x - out_[out_.Count - 1] > tol) out_.Add(x);
            return out_;
        }

        /// <summary>
        /// Unites height intervals sorted by bottom, joining ones that touch or overlap within
        /// 0.001, so [0,3], [3,6] and [7,9] give [0,6] and [7,9]. Copies are stored, so the input
        /// arrays are not changed.
        /// </summary>
        private static List<double[]> Merge(List<double[]> segs)
        {
            var outl = new List<double[]>();
            foreach (var s in segs.OrderBy(x => x[0]))
            {
                if (outl.Count > 0 && s[0] <= outl[outl.Count - 1][1] + 0.001)
                    outl[outl.Count - 1][1] = Math.Max(outl[outl.Count - 1][1], s[1]);
                else outl.Add(new[] { s[0], s[1] });
            }
            return outl;
        }

        /// <summary>Bir to'g'ri chiziqda davom etuvchi qirralarni bitta kesmaga birlashtiradi.</summary>
        private static List<int[]> Chains(List<int[]> edges, Func<int, XYZ> P)
        {
            // Maps each node to the indices of the edges that touch it.
            var adj = new Dictionary<int, List<int>>();
            for (int i = 0; i < edges.Count; i++)
                foreach (int n in edges[i])
                {
                    if (!adj.TryGetValue(n, out var l)) adj[n] = l = new List<int>();
                    l.Add(i);
                }
            // A node continues a chain only when exactly two edges meet there and their directions
            // differ by less than about 2.6 degrees (dot product above 0.999), so T-junctions and
            // corners end chains.
            bool Straight(int n)
            {
                var l = adj[n];
                if (l.Count != 2) return false;
                int o1 = edges[l[0]][0] == n ? edges[l[0]][1] : edges[l[0]][0];
                int o2 = edges[l[1]][0] == n ? edges[l[1]][1] : edges[l[1]][0];
                var u = (P(n) - P(o1)).Normalize();
                var v = (P(o2) - P(n)).Normalize();
                return u.DotProduct(v) > 1 - 0.001;
            }
            bool[] used = new bool[edges.Count];
            var res = new List<int[]>();
            for (int i = 0; i < edges.Count; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                int a = edges[i][0], b = edges[i][1];
                // Grows the chain first past b, then past a, marking each absorbed edge as used so
                // it is never started again.
                for (int side = 0; side < 2; side++)
                {
                    int cur = side == 0 ? b : a;
                    while (Straight(cur))
                    {
                        int nx = adj[cur].FirstOrDefault(j => !used[j]);
                        if (adj[cur].All(j => used[j])) break;
                        nx = adj[cur].First(j => !used[j]);
                        used[nx] = true;
                        cur = edges[nx][0] == cur ? edges[nx][1] : edges[nx][0];
                    }
                    if (side == 0) b = cur; else a = cur;
                }
                // Chains shorter than 0.05 are dropped.
                if (P(a).DistanceTo(P(b)) > 0.05) res.Add(new[] { a, b });
            }
            return res;
        }

        /// <summary>
        /// Bir tekislikdagi yuzalar to'plamini teshikli konturlarga bo'ladi:
        /// chegara qirralaridan zanjirlar tiklanadi, tarmoqlanishda eng chapga burilish tanlanadi,
        /// so'ng ichma-ichlik juft-toqligiga ko'ra tashqi kontur va teshiklar ajratiladi.
        /// </summary>
        private static List<List<List<int>>> Regions(List<int[]> faces, Func<int, XYZ> P, Autodesk.Revit.DB.XYZ ex, Autodesk.Revit.DB.XYZ ey)
        {
            // Counts how many faces use each undirected edge; edges used once form outlines and
            // holes, while edges shared by two faces are interior.
            var cnt = new Dictionary<long, int>();
            // Packs the smaller node index into the high 32 bits so that both directions give one
            // key; the boundary list unpacks it the same way.
            Func<int, int, long> key = (a, b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
            foreach (var tri in faces)
                for (int i = 0; i < tri.Length; i++)
                {
                    int a = tri[i], b = tri[(i + 1) % tri.Length];
                    // Zero-length edges from repeated nodes in a face are skipped.
                    if (a == b) continue;
                    long k = key(a, b);
                    cnt.TryGetValue(k, out int c);
                    cnt[k] = c + 1;
                }
            var bnd = cnt.Where(x => x.Value == 1).Select(x => new[] { (int)(x.Key >> 32), (int)(x.Key & 0xFFFFFFFF) }).ToList();
            var adj = new Dictionary<int, List<int>>();
            for (int e = 0; e < bnd.Count; e++)
                foreach (int n in bnd[e])
                {
                    if (!adj.TryGetValue(n, out var l)) adj[n] = l = new List<int>();
                    l.Add(e);
                }
            // Projects a node onto the two plane axes, for turning angles and nesting tests.
            Func<int, double[]> uv = n => { var p = P(n); return new[] { p.DotProduct(ex), p.DotProduct(ey) }; };

            bool[] used = new bool[bnd.Count];
            var loops = new List<List<int>>();
            for (int s = 0; s < bnd.Count; s++)
            {
                if (used[s]) continue;
                used[s] = true;
                // Walks from an unused boundary edge until the walk returns to its first node.
                int first = bnd[s][0], prev = bnd[s][0], cur = bnd[s][1];
                var ring = new List<int> { first };
                int guard = 0;
                // The guard caps the walk at a million steps.
                while (cur != first && guard++ < 1000000)
                {
                    ring.Add(cur);
                    var cand = adj[cur].Where(j => !used[j]).ToList();
                    if (cand.Count == 0) break;
                    int nx = cand[0];
                    // Where several unused boundary edges leave a node, the edge with the largest
                    // counter-clockwise turn from the incoming direction is taken, with turns
                    // normalised to (-pi, pi].
                    if (cand.Count > 1)
                    {
                        var cpt = uv(cur); var ppt = uv(prev);
                        double inAng = Math.Atan2(cpt[1] - ppt[1], cpt[0] - ppt[0]);
                        double best = double.MaxValue;
                        foreach (int j in cand)
                        {
                            int o = bnd[j][0] == cur ? bnd[j][1] : bnd[j][0];
                            var op = uv(o);
                            double turn = Math.Atan2(op[1] - cpt[1], op[0] - cpt[0]) - inAng;
                            while (turn <= -Math.PI) turn += 2 * Math.PI;
                            while (turn > Math.PI) turn -= 2 * Math.PI;
                            if (-turn < best) { best = -turn; nx = j; }
                        }
                    }
                    used[nx] = true;
                    prev = cur;
                    cur = bnd[nx][0] == cur ? bnd[nx][1] : bnd[nx][0];
                }
                // Walks that stop without returning to their start are discarded.
                if (cur == first && ring.Count >= 3) loops.Add(ring);
            }
            var polys = loops.Select(l => l.Select(uv).ToArray()).ToList();
            // Loops are handled from largest to smallest absolute area, so containers come before
            // what they contain.
            var order = Enumerable.Range(0, loops.Count).OrderByDescending(i => Math.Abs(Area(polys[i]))).ToList();
            var result = new List<List<List<int>>>();
            var rIdx = new Dictionary<int, int>();
            foreach (int i in order)
            {
                int yc = 0, par = -1;
                foreach (int j in order)
                {
                    if (j == i) break;
                    // Counts the larger loops that contain this loop's first point; par ends as
                    // the last of them, which is the smallest.
                    if (Inside(polys[j], polys[i][0])) { yc++; par = j; }
                }
                // An even depth makes an outer loop that starts a new region; an odd depth adds
                // the loop as a hole of its container, but only if that container is an outer
                // loop.
                if (yc % 2 == 0) { rIdx[i] = result.Count; result.Add(new List<List<int>> { loops[i] }); }
                else if (par >= 0 && rIdx.ContainsKey(par)) result[rIdx[par]].Add(loops[i]);
            }
            return result;
        }

        /// <summary>
        /// Computes the signed shoelace area; the sign depends on loop direction, so the caller
        /// uses the absolute value.
        /// </summary>
        private static double Area(double[][] p)
        {
            double a = 0;
            for (int i = 0; i < p.Length; i++)
            {
                var q = p[i]; var r = p[(i + 1) % p.Length];
                a += q[0] * r[1] - r[0] * q[1];
            }
            return a / 2;
        }

        /// <summary>
        /// Even-odd ray test: the result flips for each edge crossed by a horizontal ray running
        /// right from the point.
        /// </summary>
        private static bool Inside(double[][] poly, double[] pt)
        {
            bool c = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i][1] > pt[1]) != (poly[j][1] > pt[1]) &&
                    pt[0] < (poly[j][0] - poly[i][0]) * (pt[1] - poly[i][1]) / (poly[j][1] - poly[i][1]) + poly[i][0])
                    c = !c;
            return c;
        }

        private static List<XYZ> Simplify(List<XYZ> pts)
        {
            // Drops points within 0.005 of the previously kept one, and a closing point that
            // repeats the first.
            var r = new List<XYZ>();
            foreach (var p in pts)
                if (r.Count == 0 || r[r.Count - 1].DistanceTo(p) > 0.005) r.Add(p);
            if (r.Count > 1 && r[0].DistanceTo(r[r.Count - 1]) <= 0.005) r.RemoveAt(r.Count - 1);
            bool changed = true;
            // Repeatedly removes points where the turn is nearly straight (cross product within
            // 1e-4 of the lengths' product), never going below three points.
            while (changed && r.Count > 3)
            {
                changed = false;
                for (int i = 0; i < r.Count && r.Count > 3; i++)
                {
                    var a = r[(i - 1 + r.Count) % r.Count]; var b = r[i]; var c = r[(i + 1) % r.Count];
                    var u = b - a; var v = c - b;
                    if (u.CrossProduct(v).GetLength() <= 1e-4 * u.GetLength() * v.GetLength()) { r.RemoveAt(i); changed = true; i--; }
                }
            }
            return r;
        }
    }
}
