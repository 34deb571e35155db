/*
 * Works out wall reinforcement per wall and floor from analysis points. For each wall it takes the
 * peak vertical and horizontal demand, can smooth that peak over a window tied to wall thickness,
 * raises it to a minimum that depends on slenderness, and picks the lightest bar diameter and
 * spacing from the allowed lists. Rows are then grouped up each stack by elevation, so consecutive
 * floors share their heaviest pick, and steel mass is computed from the group's final bars.
 * Analyze must call Group before Mass, because only Close sets VertFinal and HorFinal. Csv
 * flattens the rows into semicolon-separated text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Devorlar
{
    public static class WallFloorEngine
    {
        /// <summary>SHNQ 2.03.01-24 t.8.8 fire resistance (REI 90/120/180: t, a).</summary>
        public static bool FireTable(int rei, out double tMin, out double aMin)
        {
            // Any rating other than the three listed returns false with zeros, and Analyze then
            // skips the fire check.
            switch (rei)
            {
                case 90: tMin = 140; aMin = 25; return true;
                case 120: tMin = 160; aMin = 35; return true;
                case 180: tMin = 210; aMin = 50; return true;
                default: tMin = 0; aMin = 0; return false;
            }
        }

        public static List<WallFloorRow> Analyze(IList<WallFloorInput> inputs, WallFloorParams p)
        {
            var rows = new List<WallFloorRow>();
            foreach (var w in inputs)
            {
                var r = new WallFloorRow { Input = w };
                // Each point holds plan coordinates at indices 0 and 1, vertical demand at 2 and
                // horizontal demand at 3. A wall with no points gets zero demand, so its minimum
                // governs.
                r.VertLira = w.Points.Count > 0 ? w.Points.Max(q => q[2]) : 0;
                r.HorLira = w.Points.Count > 0 ? w.Points.Max(q => q[3]) : 0;
                double width = AvgWidth(w, p);
                // A width of zero means averaging is off, and the raw peak is used.
                r.VertAveraged = width > 0 ? Averaged(w.Points, 2, width) : r.VertLira;
                r.HorAveraged = width > 0 ? Averaged(w.Points, 3, width) : r.HorLira;
                // Thickness is floored at 1 mm so the divisions below cannot divide by zero.
                double t = Math.Max(1, w.ThicknessMm);
                // This is effective length over the radius of gyration t/√12 of a rectangle. For
                // example, factor 1, height 3000 and t 200 give 3000·3.464/200 ≈ 52.
                r.Slenderness = p.L0Factor * Math.Max(0, w.HeightMm) * Math.Sqrt(12) / t;
                // The minimum ratio times this face depth times a 1000 mm strip gives mm² per
                // metre. For example, t 200 and cover 25 give hf 169, and a ratio of 0.001 gives
                // 169 mm²/m.
                double hf = Math.Max(1, t - p.CoverMm - 6);
                r.VertMin = PELRAREL.Structural.DesignCodes.Uzbekistan.SHNQ2030124.MinimumReinforcement.EccentricCompressionFaceRatioMin(r.Slenderness) * hf * 1000.0;
                r.HorMin = r.VertMin * p.HorMinShare;
                r.VertReq = Math.Max(r.VertAveraged, r.VertMin);
                r.HorReq = Math.Max(r.HorAveraged, r.HorMin);
                // On a tie the analysis value is reported as governing.
                r.VertGoverning = r.VertAveraged >= r.VertMin ? "ЛИРА" : "минимум";
                r.HorGoverning = r.HorAveraged >= r.HorMin ? "ЛИРА" : "минимум";
                r.Vert = Pick(r.VertReq, p);
                r.Hor = Pick(r.HorReq, p);
                // The 10× test uses max(1, HorMin), so a zero horizontal minimum does not flag
                // every nonzero demand.
                if (w.Points.Count == 0)
                    r.Warnings.Add("ЛИРА натижаси йўқ — фақат минимал арматура.");
                else if (r.VertLira > 10 * r.VertMin || r.HorLira > 10 * Math.Max(1, r.HorMin))
                    r.Warnings.Add("ЛИРА талаби минимумдан 10 бараварадан кўп — материаллар, маҳаллий ўқлар, сочетаниялар ва конструирлаш параметрларини текширинг.");
                if (r.Vert.Insufficient || r.Hor.Insufficient)
                    r.Warnings.Add("Энг катта Ø ва энг кичик қадам ҳам етмайди — кесимни ёки бетон синфини кўриб чиқинг.");
                if (width > 0)
                {
                    // This warning is added only when averaging cut either demand by more than 1
                    // mm²/m.
                    if (r.VertLira - r.VertAveraged > 1 || r.HorLira - r.HorAveraged > 1)
                        r.Warnings.Add("Усреднение (" + width.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " мм): вертикал " + r.VertLira.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " → " + r.VertAveraged.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + ", горизонтал " + r.HorLira.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " → " + r.HorAveraged.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " мм²/м.");
                }
                // The axis distance comes from the row's own vertical pick, not the group's final
                // pick. For example, cover 25 with Ø12 gives a = 31, which fails REI 120 (35).
                if (FireTable(p.FireRei, out double tMin, out double aMin))
                {
                    // axis distance a ≈ cover + dia/2 (vertical bars; conservative for both)
                    double a = p.CoverMm + r.Vert.Dia / 2.0;
                    var miss = new List<string>();
                    if (t < tMin) miss.Add("қалинлик " + t.ToString("0") + " < " + tMin.ToString("0") + " мм");
                    if (a < aMin) miss.Add("ўқ масофаси a = " + a.ToString("0") + " < " + aMin.ToString("0") + " мм (ҳимоя қатламини оширинг)");
                    r.FireNote = miss.Count == 0 ? "REI " + p.FireRei.ToString() + ": t ва a етарли (йўналтирувчи жадвал)" : "REI " + p.FireRei.ToString() + ": " + string.Join("; ", miss);
                    if (miss.Count > 0) r.Warnings.Add(r.FireNote);
                }
                rows.Add(r);
            }

            // Grouping compares walls across floors, so it runs only once every row is built. Mass
            // depends on the final picks that grouping assigns.
            Group(rows, p);
            // mass per wall (two faces, both directions)
            foreach (var r in rows)
                r.MassKg = Mass(r);
            return rows;
        }

        private static double AvgWidth(WallFloorInput w, WallFloorParams p)
        {
            if (!p.Averaging) return 0;
            // The factor is clamped to 0..3 times thickness and then capped by AvgMaxMm when that
            // is positive. For example, factor 2 and t 200 give 400, and a cap of 300 gives 300.
            double lin = Math.Max(0, Math.Min(3, p.AvgFactor)) * w.ThicknessMm;
            return p.AvgMaxMm > 0 ? Math.Min(lin, p.AvgMaxMm) : lin;
        }

        private static double Averaged(List<double[]> pts, int idx, double width)
        {
            if (pts.Count == 0) return 0;
            double peak = pts.Max(q => q[idx]);
            // Vertical demand is swept along coordinate 0, and horizontal demand along coordinate
            // 1.
            int along = idx == 2 ? 0 : 1; // sweep direction
            int across = 1 - along;
            // The grid spacing is the smallest gap over 1 between distinct sorted coordinates. It
            // is 500 when there is a single coordinate or no such gap.
            Func<int, double> step = axis =>
            {
                var u = pts.Select(q => q[axis]).Distinct().OrderBy(x => x).ToList();
                if (u.Count <= 1) return 500.0;
                return u.Zip(u.Skip(1), (a, b) => b - a).Where(d => d > 1).DefaultIfEmpty(500.0).Min();
            };
            // Points within half the across spacing are treated as lying on the same line as a.
            double step2 = step(along), across2 = step(across) / 2.0;
            double maxAvg = 0;
            foreach (var a in pts)
            {
                double sum = 0, area = 0;
                foreach (var b in pts)
                {
                    if (Math.Abs(b[across] - a[across]) > across2) continue;
                    double d = Math.Abs(b[along] - a[along]);
                    // This is the overlap of b's cell [d−step/2, d+step/2] with a window of the
                    // given width centred on a. For example, step 200, width 400 and d 200 give
                    // min(300,200)−max(100,−200) = 100, a weight of 0.5.
                    double ov = Math.Min(d + step2 / 2, width / 2) - Math.Max(d - step2 / 2, -width / 2);
                    if (ov <= 1e-6) continue;
                    double wgt = Math.Min(1.0, ov / step2);
                    sum += b[idx] * wgt; area += wgt;
                }
                if (area > 0) maxAvg = Math.Max(maxAvg, sum / area);
            }
            // The result is the largest window average, capped at the raw peak.
            return Math.Min(peak, maxAvg);
        }

        public static WallBarPick Pick(double req, WallFloorParams p)
        {
            WallBarPick best = null;
            // Non-positive entries are dropped, and every diameter is tried with every spacing.
            var dias = p.Diameters.Where(x => x > 0).OrderBy(x => x).ToList();
            var steps = p.Steps.Where(x => x > 0).OrderByDescending(x => x).ToList();
            foreach (var d in dias)
                foreach (var s in steps)
                {
                    var c = new WallBarPick { Dia = d, Step = s };
                    // Candidates short of demand are skipped, with a 1e-6 tolerance. Among the
                    // rest the smallest area wins, and equal areas prefer the wider spacing.
                    // Because diameters ascend, a full tie keeps the smaller diameter.
                    if (c.AreaPerM + 1e-6 < req) continue;
                    if (best == null || c.AreaPerM < best.AreaPerM - 1e-6 || (Math.Abs(c.AreaPerM - best.AreaPerM) < 1e-6 && c.Step > best.Step))
                        best = c;
                }
            if (best != null) return best;
            // none sufficient: take max Ø and min step and flag
            double dMax = p.Diameters.Count > 0 ? p.Diameters.Max() : 25;
            double sMin = p.Steps.Count > 0 ? p.Steps.Min() : 100;
            return new WallBarPick { Dia = dMax, Step = sMin, Insufficient = true };
        }

        public static void Group(List<WallFloorRow> rows, WallFloorParams p)
        {
            // A MergeLevel of 0 or below requires identical bar text. Level 1 allows a 30% area
            // spread, and anything higher allows 60%.
            double tol = p.MergeLevel <= 0 ? 0.0 : p.MergeLevel == 1 ? 0.30 : 0.60;
            int g = 0;
            // g keeps counting across stacks, so group numbers do not repeat between stacks.
            foreach (var stack in rows.GroupBy(r => r.Input.StackKey))
            {
                var list = stack.OrderBy(r => r.Input.ElevationMm).ToList();
                var cur = new List<WallFloorRow>();
                foreach (var r in list)
                {
                    // A row extends the current run only if it fits with every member; ForceBreak
                    // always starts a new group.
                    if (cur.Count > 0 && !r.ForceBreak && Fits(cur, r, tol))
                        cur.Add(r);
                    else
                    {
                        if (cur.Count > 0) Close(cur, ++g);
                        cur = new List<WallFloorRow> { r };
                    }
                }
                if (cur.Count > 0) Close(cur, ++g);
            }
        }

        private static bool Fits(List<WallFloorRow> cur, WallFloorRow r, double tol)
        {
            var c = cur.Concat(new[] { r }).ToList();
            var v = c.Select(x => x.Vert).OrderByDescending(x => x.AreaPerM).First();
            var h = c.Select(x => x.Hor).OrderByDescending(x => x.AreaPerM).First();
            // Each member is compared against the heaviest pick in the trial group. For example,
            // with tol 0.30, areas 393 and 335 fit because 393 ≤ 335·1.3 = 435.5.
            if (tol <= 0) return c.All(x => x.Vert.Text == v.Text && x.Hor.Text == h.Text);
            return c.All(x => v.AreaPerM <= x.Vert.AreaPerM * (1 + tol) + 1e-6 && h.AreaPerM <= x.Hor.AreaPerM * (1 + tol) + 1e-6);
        }

        private static void Close(List<WallFloorRow> cur, int g)
        {
            // Every member gets the heaviest pick, so grouping never lowers a wall's steel.
            var v = cur.Select(x => x.Vert).OrderByDescending(x => x.AreaPerM).First();
            var h = cur.Select(x => x.Hor).OrderByDescending(x => x.AreaPerM).First();
            foreach (var r in cur)
            {
                r.Group = g;
                r.VertFinal = v;
                r.HorFinal = h;
            }
        }

        public static double Mass(WallFloorRow r)
        {
            double l = r.Input.LengthMm, hh = r.Input.HeightMm;
            if (l <= 0 || hh <= 0) return 0;
            // bar counts across length (vertical bars) and height (horizontal bars) per face
            double nV = Math.Floor(l / Math.Max(50, r.VertFinal.Step)) + 1;
            double nH = Math.Floor(hh / Math.Max(50, r.HorFinal.Step)) + 1;
            // 0.00617·d² is the bar mass in kg/m (d in mm)
            double vLen = nV * (hh / 1000.0) * (0.00617 * r.VertFinal.Dia * r.VertFinal.Dia);
            double hLen = nH * (l / 1000.0) * (0.00617 * r.HorFinal.Dia * r.HorFinal.Dia);
            return 2 * (vLen + hLen); // two faces
        }

        public static string Csv(IEnumerable<WallFloorRow> rows)
        {
            // Invariant culture keeps '.' as the decimal mark in MassKg, so it cannot be confused
            // with the ';' separator.
            Func<double, string> f = v => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Stack;Level;WallId;t;H;L;AsV_LIRA;AsV_avg;AsV_min;AsV_req;V_own;V_final;AsH_LIRA;AsH_avg;AsH_min;AsH_req;H_own;H_final;Group;MassKg;Fire;Warnings");
            // One line is written per row in the given order. FireNote is empty when the fire
            // check was skipped.
            foreach (var r in rows)
                sb.AppendLine(string.Join(";", r.Input.StackKey, r.Input.LevelName, r.Input.Key, f(r.Input.ThicknessMm), f(r.Input.HeightMm), f(r.Input.LengthMm), f(r.VertLira), f(r.VertAveraged), f(r.VertMin), f(r.VertReq), r.Vert.Text, r.VertFinal.Text, f(r.HorLira), f(r.HorAveraged), f(r.HorMin), f(r.HorReq), r.Hor.Text, r.HorFinal.Text, r.Group, r.MassKg.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), r.FireNote, string.Join(" / ", r.Warnings)));
            return sb.ToString();
        }
    }
}
