using System.Globalization;
using System.Text.RegularExpressions;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

/// <summary>Чизмадаги битта варақ форматкаси: рақами, номи ва рамаси.</summary>
public sealed class DwgSheetFrame {
    public string Number;
    public string Name;
    public double X0, Y0, X1, Y1;   // форматка рамаси, чизма бирлигида
    public double K;                // бирлик/мм (чизма масштаби)
    public double PaperW => (X1 - X0) / K;
    public double PaperH => (Y1 - Y0) / K;
    /// <summary>
    /// Numbers that are not plain integers, such as "12а", get key 100000 and so sort after every
    /// numeric sheet, then by ordinal text.
    /// </summary>
    public int SortKey => int.TryParse(Number, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 100000;
}

public static class DwgSheetFrames {
    /// <summary>Варақ форматкалари: ташқи ва ички тўртбурчак рамалар жуфти топилади (ўнг ва пастки бўшлиқ
    /// 5 мм, юқори ва чап бўшлиқ ундан каттароқ). Варақ рақами — ички раманинг қуйи-ўнг бурчаги ёнидаги
    /// кичик катакдан, варақ номи — штампнинг ундан чапроқдаги матнларидан олинади.</summary>
    public static List<DwgSheetFrame> Find(DxfDocument d) {
        var cands = new List<Box>();
        var seen = new HashSet<string>();
        foreach (var p in d.Polys) {
            // Only polylines with 4 to 6 points are kept, enough for a closed rectangle with
            // repeated end points; after rounding there must be exactly two distinct X and two
            // distinct Y.
            if (p.Pts.Count < 4 || p.Pts.Count > 6) continue;
            var xs = p.Pts.Select(q => Math.Round(q.X)).Distinct().ToList();
            var ys = p.Pts.Select(q => Math.Round(q.Y)).Distinct().ToList();
            if (xs.Count != 2 || ys.Count != 2) continue;
            var b = new Box { X0 = xs.Min(), X1 = xs.Max(), Y0 = ys.Min(), Y1 = ys.Max() };
            // Boxes under 100 drawing units on a side are too small to be sheet frames.
            if (b.X1 - b.X0 < 100 || b.Y1 - b.Y0 < 100) continue; // кичик рамалар ўтказиб юборилади
            // The rounded-corner key drops duplicate rectangles, so nested pairs are not matched
            // twice.
            if (seen.Add(b.X0 + ";" + b.Y0 + ";" + b.X1 + ";" + b.Y1)) cands.Add(b);
        }
        // Candidates are ordered by right edge.
        cands.Sort((a, c) => a.X1.CompareTo(c.X1));

        var map = new Dictionary<string, DwgSheetFrame>(); // варақ рақами → форматка
        var texts = d.Texts.Where(t => !string.IsNullOrWhiteSpace(t.Text)).ToList();
        foreach (var fr in cands) {
            var w = fr.X1 - fr.X0;
            foreach (var s in cands) {
                var gap = fr.X1 - s.X1;
                // The inner frame s must sit left of the outer right edge by at most 5% of the
                // outer width; for example, a width of 4200 allows a gap of up to 210.
                if (gap <= 0 || gap > w * 0.05) continue;
                // The bottom gap must equal the right gap within 5%, since both are 5 mm on paper.
                if (Math.Abs(s.Y0 - fr.Y0 - gap) > gap * 0.05) continue;     // пастки бўшлиқ ҳам ўшанча
                var gx = fr.Y1 - s.Y1;                                       // юқоридаги бўшлиқ
                var gy = s.X0 - fr.X0;                                       // чапдаги бўшлиқ
                // Top and left margins must be about 1 to 4.5 times the 5 mm gap, because the
                // binding margin is wider.
                if (gx < gap * 0.95 || gx > gap * 4.5 || gy < gap * 0.95 || gy > gap * 4.5) continue;
                // The scale is derived from the 5 mm right margin; for example, a gap of 500 units
                // gives k = 100 units per mm.
                var k = gap / 5.0;                                           // ўнг бўшлиқ = 5 мм
                double cx = s.X1, cy = s.Y0;
                // Варақ рақами: ички раманинг қуйи-ўнг бурчагидан чапга 20-35 мм, юқорига 15-25 мм.
                var lead = texts.FirstOrDefault(t => t.X > cx - 35 * k && t.X < cx - 20 * k && t.Y > cy + 15 * k && t.Y < cy + 25 * k &&
                                                     Regex.IsMatch(t.Text.Trim(), @"^\d{1,3}[а-яА-Яa-zA-Z]?$"));
                // Варақ номи: чапга 50-120 мм, баландлиги 15 мм гача бўлган матнлар (юқоридан пастга, чапдан ўнгга).
                var name = string.Join(" ",
                    texts.Where(t => t.X > cx - 120 * k && t.X < cx - 50 * k && t.Y > cy - k && t.Y < cy + 15 * k)
                        .OrderByDescending(t => t.Y).ThenBy(t => t.X).Select(t => Regex.Replace(t.Text, @"\s+", " ").Trim()));
                var f = new DwgSheetFrame { X0 = fr.X0, Y0 = fr.Y0, X1 = fr.X1, Y1 = fr.Y1, K = k, Number = lead?.Text.Trim(), Name = name };
                // A frame is kept only if a sheet number was found; the first frame with a given
                // number wins, and later duplicates are dropped.
                if (f.Number != null && !map.ContainsKey(f.Number)) map[f.Number] = f;
            }
        }
        return map.Values.OrderBy(f => f.SortKey, null).ThenBy(f => f.Number, StringComparer.Ordinal).ToList();
    }

    private struct Box { public double X0, Y0, X1, Y1; }
}
