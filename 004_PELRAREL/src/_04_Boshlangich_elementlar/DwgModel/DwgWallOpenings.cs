/*
 * Finds wall openings in a parsed DXF drawing. It first locates view titles that DevRx matches,
 * then uses the row of axis labels below each title to mark out that view. Inside each view it
 * looks for closed rectangles made of horizontal and vertical segments, where a slanted segment
 * touches a corner. Each such rectangle becomes a DwgWallOpening with its axes, the long
 * horizontal lines above and below it, and a Framed flag set from nearby rebar-layer segments.
 * Table rows whose group contains "обрамл" are then collected, and AssignBars matches each one to
 * a framed opening size. Problems go into plan notes rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel
{
    /// <summary>
    /// Devor teshiklarini DWG AsBuilt alfomidagi «Развертка стен по оси …» vidlarining o'zidan o'qish.
    /// </summary>
    public static class DwgWallOpenings
    {
        /// <summary>
        /// Optional sink for one diagnostic line per recognized opening; when null, nothing is
        /// logged.
        /// </summary>
        public static System.Action<string> Log;

        /// <summary>
        /// Layer tests are case-insensitive substring checks, and a null layer is treated as empty
        /// so it never matches. They decide which polylines count as axes, rebar or annotation.
        /// </summary>
        static bool IsAxisLayer(string l) => (l ?? "").IndexOf("оси", StringComparison.OrdinalIgnoreCase) >= 0
                                             || (l ?? "").IndexOf("axis", StringComparison.OrdinalIgnoreCase) >= 0
                                             || (l ?? "").IndexOf("grid", StringComparison.OrdinalIgnoreCase) >= 0;
        static bool IsRebarLayer(string l) => (l ?? "").IndexOf("арматур", StringComparison.OrdinalIgnoreCase) >= 0
                                              || (l ?? "").IndexOf("rebar", StringComparison.OrdinalIgnoreCase) >= 0;

        static bool IsNoteLayer(string l) => Regex.IsMatch(l ?? "", "марк|текст|размер|выноск|отметк|надпис|заголов|аннотац|dim|text", RegexOptions.IgnoreCase);

        /// <summary>
        /// Yields each consecutive point pair. A closed polyline with more than two points also
        /// yields the closing segment from its last point back to the first. A single-point
        /// polyline yields nothing.
        /// </summary>
        static IEnumerable<Seg2> Segs(DxfPoly p)
        {
            for (int i = 0; i + 1 < p.Pts.Count; i++) yield return new Seg2(p.Pts[i], p.Pts[i + 1]);
            if (p.Closed && p.Pts.Count > 2) yield return new Seg2(p.Pts[p.Pts.Count - 1], p.Pts[0]);
        }

        /// <param name="filter">Kerakli ko'rinishlar ro'yxati (bo'sh — «Развертка …» topilganlarning hammasi)</param>
        public static DwgOpeningPlan Recognize(DxfDocument d, string filter = null)
        {
            var plan = new DwgOpeningPlan();

            // Ko'rinish sarlavhalari — bir xil joydagi dublikat nusxalar olib tashlanadi.
            var titles = d.Texts.Where(t => t.Text.Length < 120 && DevRx.IsMatch(t.Text.Replace('\n', ' ')))
                .GroupBy(t => Math.Round(t.X / 300) + "|" + Math.Round(t.Y / 300)).Select(g => g.First()).ToList();
            // Titles were bucketed by X/300 and Y/300, rounded, keeping the first per bucket.
            // Texts at X 149 and 151 still land in different buckets (0 and 1). If any title sits
            // on a layer containing "Заголов", titles on all other layers are dropped.
            if (titles.Any(t => (t.Layer ?? "").IndexOf("Заголов", StringComparison.OrdinalIgnoreCase) >= 0))
                titles = titles.Where(t => (t.Layer ?? "").IndexOf("Заголов", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (!string.IsNullOrWhiteSpace(filter))
            {
                // Fragments are matched as substrings, so a filter of "1;5" also keeps a title
                // whose axis is "12".
                var f = filter.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                titles = titles.Where(t => f.Any(x => t.Text.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            }

            // Returning here leaves Openings, SpecRows and Bars empty; AssignBars is not run.
            if (titles.Count == 0)
            {
                plan.Notes.Add("DWG'да «Развертка стен по оси …» видлари топилмади");
                return plan;
            }

            // Butun chizmadagi o'q nomlari
            var axTexts = d.Texts.Where(t => IsAxisLayer(t.Layer) && t.Text.Trim().Length > 0 && t.Text.Trim().Length <= 4).ToList();
            // Butun chizmadagi vertikal o'q chiziqlari
            var axSegs = d.Polys.Where(p => IsAxisLayer(p.Layer)).SelectMany(Segs).Where(s => Math.Abs(s.A.X - s.B.X) < 1 && s.Len > 500).ToList();

            foreach (var title in titles)
            {
                string view = title.Text.Replace('\n', ' ').Trim();
                // Group 1 is the token after "по оси", ending at whitespace, a parenthesis or a
                // quote. Quote characters and dots are trimmed from both ends.
                string axisName = DevRx.Match(view).Groups[1].Value.Trim('"', '»', '«', '.');

                // RowY = sarlavhaga eng yaqin qator (sarlavhadan ~1–25 m pastda) — undagi o'q nomlari shu ko'rinish o'qlari.
                var rowGroups = axTexts.Where(t => t.Y < title.Y - 1000 && t.Y > title.Y - 25000)
                    .GroupBy(t => Math.Round(t.Y / 20)).Select(g => g.ToList())
                    .Where(g => g.Count >= 2 && g.Min(t => t.X) - 2000 <= title.X && g.Max(t => t.X) + 2000 >= title.X)
                    .OrderByDescending(g => g[0].Y).ToList();
                // Candidate label rows lie 1000–25000 units below the title, bucketed by Y/20. A
                // row needs at least two labels whose X span, widened by 2000, covers the title X.
                // The highest such row is taken.
                if (rowGroups.Count == 0) { plan.Notes.Add(view + ": ўқ номлари топилмади — ўтказиб юборилди"); continue; }

                var row = rowGroups[0];
                // The averaged row Y becomes the bottom edge of the view rectangle; the title Y is
                // its top edge.
                double rowY = row.Average(t => t.Y);
                var axes = new List<DwgAxisMark>();
                foreach (var t in row.OrderBy(t => t.X))
                {
                    // O'q nomi yonidagi, qatordan yuqoriga ko'rinish ichiga kiradigan vertikal o'q chizig'i.
                    var hit = axSegs.Where(s => Math.Abs(s.A.X - t.X) < 600 && Math.Max(s.A.Y, s.B.Y) > rowY + 300 && Math.Min(s.A.Y, s.B.Y) < title.Y)
                        .OrderBy(s => Math.Abs(s.A.X - t.X)).Cast<Seg2?>().FirstOrDefault();
                    // The nearest axis line within 600 that rises above rowY+300 and starts below
                    // the title supplies the exact X. Without one, the label's own X is used.
                    // Casting to Seg2? lets FirstOrDefault yield null instead of a default
                    // segment.
                    axes.Add(new DwgAxisMark { Name = t.Text.Trim(), X = hit?.A.X ?? t.X });
                }
                // Axes at X 10000 and 16000 give a view spanning X 6000–22000.
                double xMin = axes.Min(a => a.X) - 4000, xMax = axes.Max(a => a.X) + 4000, yLo = rowY, yHi = title.Y;
                Func<P2, bool> inV = p => p.X >= xMin && p.X <= xMax && p.Y >= yLo && p.Y <= yHi;

                // Rebar, axis and note layers are excluded. Only segments with both ends in the
                // view and longer than 20 are kept.
                var segs = d.Polys.Where(p => !IsRebarLayer(p.Layer) && !IsAxisLayer(p.Layer) && !IsNoteLayer(p.Layer) && p.Pts.Any(inV))
                    .SelectMany(Segs).Where(s => inV(s.A) && inV(s.B) && s.Len > 20).ToList();
                // Normalizing so A is the left end (or bottom end for verticals) lets H.A and V.A
                // serve directly as the lower-left corner below.
                var horiz = segs.Where(s => Math.Abs(s.A.Y - s.B.Y) < 1).Select(s => s.A.X <= s.B.X ? s : new Seg2(s.B, s.A)).ToList();
                var vert = segs.Where(s => Math.Abs(s.A.X - s.B.X) < 1).Select(s => s.A.Y <= s.B.Y ? s : new Seg2(s.B, s.A)).ToList();
                // Slanted segments, with both dx and dy over 20, are the diagonal marks that
                // confirm a rectangle is an opening.
                var opsegs = segs.Where(s => Math.Abs(s.A.X - s.B.X) > 20 && Math.Abs(s.A.Y - s.B.Y) > 20).ToList();
                // Ko'rinishdagi armatura qatlami segmentlari
                var rlayerSegs = d.Polys.Where(p => IsRebarLayer(p.Layer) && p.Pts.Any(inV)).SelectMany(Segs).Where(s => s.Len > 50).ToList();

                int n = 0;
                // Keys of rectangles already emitted in this view, so edges repeated by
                // overlapping polylines produce one opening.
                var seen = new HashSet<string>();
                // Each horizontal 250–6000 long is tried as a bottom edge; a vertical of the same
                // length range starting at its left end within 3 gives the height.
                foreach (var H in horiz.Where(s => s.Len >= 250 && s.Len <= 6000))
                {
                    double x0 = H.A.X, x1 = H.B.X, y0 = H.A.Y;
                    foreach (var V in vert.Where(v => Math.Abs(v.A.X - x0) < 3 && Math.Abs(v.A.Y - y0) < 3 && v.Len >= 250 && v.Len <= 6000))
                    {
                        double y1 = V.B.Y;
                        // The right edge and top edge must both exist with the same 3-unit
                        // tolerance.
                        bool hy = vert.Any(v => Math.Abs(v.A.X - x1) < 3 && Math.Abs(v.A.Y - y0) < 3 && Math.Abs(v.B.Y - y1) < 3);
                        bool hl = horiz.Any(h => Math.Abs(h.A.Y - y1) < 3 && Math.Abs(h.A.X - x0) < 3 && Math.Abs(h.B.X - x1) < 3);
                        if (!hy || !hl) continue;
                        var corners = new[] { new P2(x0, y0), new P2(x1, y0), new P2(x0, y1), new P2(x1, y1) };
                        // Accepted only if a slanted segment has an endpoint within 5 of a corner
                        // and lies wholly within the rectangle plus 5.
                        bool framed = opsegs.Any(s => corners.Any(c => P2.Dist(c, s.A) < 5 || P2.Dist(c, s.B) < 5)
                            && s.A.X >= x0 - 5 && s.A.X <= x1 + 5 && s.B.X >= x0 - 5 && s.B.X <= x1 + 5
                            && s.A.Y >= y0 - 5 && s.A.Y <= y1 + 5 && s.B.Y >= y0 - 5 && s.B.Y <= y1 + 5);
                        if (!framed) continue;

                        // Key is the four rounded coordinates, e.g. "1200|3400|2100|5500".
                        string k = Math.Round(x0) + "|" + Math.Round(y0) + "|" + Math.Round(x1) + "|" + Math.Round(y1);
                        if (!seen.Add(k)) continue;

                        double w = x1 - x0;
                        // Long horizontals spanning the opening are kept, longer than max(2·width,
                        // 3000); a 900-wide opening needs over 3000. BelowY and AboveY list their
                        // Ys nearest-first.
                        var pol = horiz.Where(h => h.Len > Math.Max(2 * w, 3000) && h.A.X <= x0 + 1 && h.B.X >= x1 - 1).Select(h => h.A.Y).Distinct().ToList();
                        var op = new DwgWallOpening
                        {
                            View = view, Axis = axisName, X0 = x0, X1 = x1, Y0 = y0, Y1 = y1, Axes = axes,
                            BelowY = pol.Where(y => y < y0 - 1).OrderByDescending(y => y).ToList(),
                            AboveY = pol.Where(y => y > y1 + 1).OrderBy(y => y).ToList(),
                            Framed = rlayerSegs.Count(s => Near(s, x0, y0, x1, y1, 250)) >= 4,
                        };
                        plan.Openings.Add(op);
                        n++;
                        Log?.Invoke(view + " opening " + op.Size + " @" + x0.ToString("0") + "," + y0.ToString("0")
                            + " below " + string.Join("/", op.BelowY.Take(4).Select(y => y.ToString("0")))
                            + " above " + string.Join("/", op.AboveY.Take(4).Select(y => y.ToString("0"))));
                    }
                }
                // The view summary lists its axis names, plus the opening count when it is
                // nonzero.
                plan.Views.Add(view + " (" + string.Join(" ", axes.Select(a => a.Name)) + ")" + (n > 0 ? " — " + n + " тешик" : ""));
            }

            // «обрамление отверстий» арматура спецификациялари
            foreach (var t in d.Tables)
            {
                // Rows are kept only with a group containing "обрамл", a positive length and a
                // positive count.
                var rows = DwgAlbum.RebarRows(t);
                plan.SpecRows.AddRange(rows.Where(r => (r.Group ?? "").IndexOf("обрамл", StringComparison.OrdinalIgnoreCase) >= 0 && r.LengthMm > 0 && r.Count > 0));
            }
            if (plan.SpecRows.Count == 0 && plan.Openings.Count > 0)
                plan.Notes.Add("«обрамление отверстий» спецификацияси топилмади — обрамление қўйилмайди");

            // Must run after SpecRows are filled, since it iterates them.
            AssignBars(plan);
            return plan;
        }

        /// <summary>
        /// Tests whether the segment midpoint falls in a ring around the rectangle: inside it grown
        /// by band, but not strictly inside it shrunk by 5. For 0–1000 × 0–2000 with band 250,
        /// midpoint (500,-100) counts and (500,1000) does not.
        /// </summary>
        static bool Near(Seg2 s, double x0, double y0, double x1, double y1, double band)
        {
            var m = new P2((s.A.X + s.B.X) / 2, (s.A.Y + s.B.Y) / 2);
            bool on = m.X > x0 - band && m.X < x1 + band && m.Y > y0 - band && m.Y < y1 + band;
            bool inside = m.X > x0 + 5 && m.X < x1 - 5 && m.Y > y0 + 5 && m.Y < y1 - 5;
            return on && !inside;
        }

        /// <summary>
        /// Picks, for each spec row, one opening size and direction as a Bar, or adds a note when
        /// none fits.
        /// </summary>
        static void AssignBars(DwgOpeningPlan plan)
        {
            // Обрамление faqat atrofida armatura chizilgan ochilmalarga qo'yiladi.
            if (!plan.Openings.Any(o => o.Framed))
            {
                // Without any framed opening, no bars are assigned.
                if (plan.SpecRows.Count > 0 && plan.Openings.Count > 0) plan.Notes.Add("разверткаларда тешик атрофида арматура чизилмаган — обрамление қўйилмайди");
                return;
            }
            foreach (var row in plan.SpecRows)
            {
                // Har bir o'lchamdagi ochilma uchun: s = (L − o) / 2 / Ø ga eng yaqin 30 bo'lgan variant tanlanadi.
                var ops = plan.Openings.Where(o => o.Framed).GroupBy(o => o.Size).Select(g => new { o = g.First(), n = g.Count() }).ToList();
                double best = double.MaxValue; DwgOpeningBar bestBar = null;
                foreach (var op in ops)
                    foreach (bool horizontal in new[] { true, false })
                    {
                        // Horizontal bars are compared against opening width, vertical bars
                        // against height.
                        double tolBase = horizontal ? op.o.WidthMm : op.o.HeightMm;
                        // L=1500, width 900, Ø12 gives (1500−900)/2/12 = 25, so score 5.
                        double s = (row.LengthMm - tolBase) / 2.0 / row.DiameterMm;
                        if (s < 15 || s > 60) continue;
                        // The row count must split evenly across openings of that size, and into
                        // an even number per opening.
                        if (row.Count % op.n != 0) continue;
                        int perOpening = row.Count / op.n;
                        if (perOpening % 2 != 0) continue;
                        double score = Math.Abs(s - 30);
                        // Strict less-than keeps the first of tied candidates: horizontal before
                        // vertical, size groups in first-seen order.
                        if (score < best) { best = score; bestBar = new DwgOpeningBar { Pos = row.Pos, Steel = row.Steel, DiameterMm = row.DiameterMm, Count = row.Count, LengthMm = row.LengthMm, Horizontal = horizontal, PerOpening = perOpening, OpeningSize = op.o.Size }; }
                    }
                if (bestBar != null) plan.Bars.Add(bestBar);
                else plan.Notes.Add("поз." + row.Pos + " Ø" + row.DiameterMm + " L=" + row.LengthMm.ToString("0", CultureInfo.InvariantCulture) + " × " + row.Count + " — разверткалардаги тешикларга мос келмади (бошқа тешиклар/девор четлари учун бўлиши мумкин) — қўйилмади");
            }
        }

        /// <summary>
        /// Case-insensitive; \w* lets word endings vary, and an optional « or " may precede the
        /// captured axis token.
        /// </summary>
        static readonly Regex DevRx = new Regex("Развертк\\w*\\s+стен\\w*\\s+по\\s+оси\\s+[«\"]?([^\\s(«»\"]+)", RegexOptions.IgnoreCase);
    }
}
