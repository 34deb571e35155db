// ================================================================
//  ArTableReader — чизмадаги АР жадвалларини ўқиш.
//  ВЕДОМОСТЬ ЕЛЕМЕНТОВ ЗАПОЛНЕНИЯ ДВЕРНЫХ И ОКОННЫХ ПРОЕМОВ каби
//  матнли жадваллар.
//  Сарлавҳа → унинг остидаги биринчи ёзувлар қатори устун номлари,
//  кейинги қаторлар эса маълумотлар сифатида ўқилади.
// ================================================================

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PelraRel._04_Boshlangich_elementlar.DwgModel;

namespace PelraRel._09_Arxitektura.DwgArModel
{
    /// <summary>
    /// Turns text entities under a known title into ArTable objects, then uses them to assign marks
    /// and heights to the building's openings.
    /// </summary>
    internal static class ArTableReader
    {
        /// <summary>
        /// Replaces newlines with spaces, collapses each whitespace run to one space and trims, so
        /// "ОК-1\n  1500 " becomes "ОК-1 1500"; null gives an empty string.
        /// </summary>
        static string Clean(string t)
        {
            return Regex.Replace((t ?? "").Replace("\n", " "), @"\s+", " ").Trim();
        }

        /// <summary>Берилган сарлавҳалар бўйича жадвалларни ўқиб ArBuilding.Tables'га қўшади.</summary>
        public static void Read(DxfDocument d, ArBuilding b, params string[] titles)
        {
            // Each title is read on its own, so an exception in one is swallowed and adds nothing,
            // and tables with no rows are dropped.
            foreach (string title in titles)
            {
                try
                {
                    var t = ReadOne(d, title);
                    if (t != null && t.Rows.Count > 0) b.Tables.Add(t);
                }
                catch { }
            }
            if (b.Tables.Count > 0)
                b.Notes.Add("Жадваллар чизмадан: " + string.Join(", ", b.Tables.Select(x => x.Title + " (" + x.Rows.Count + ")")));
            // марка → ўлчам: қатордаги биринчи «эни×баландлиги»; эни 50 мм ичида мос тешик шу марка ва баландликни олади
            foreach (var r in b.Tables.SelectMany(x => x.Rows).Where(r => !string.IsNullOrEmpty(r[0])))
            {
                // Rows from every table in b.Tables are used. The first cell is the mark, and in
                // the remaining cells joined together the first pair of 3–4 digit numbers
                // separated by x, Cyrillic х, × or * is read as width and height, e.g. "ОК-1" with
                // "1510х1810" gives (1510, 1810). A later row with the same mark overwrites the
                // earlier one.
                var m = Regex.Match(string.Join(" ", r.Skip(1)), @"(\d{3,4})\s*[xх×*]\s*(\d{3,4})");
                if (m.Success) b.OpeningSizes[r[0]] = (double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
            }
            foreach (var op in b.Floors.SelectMany(f => f.Openings))
            {
                // Only sizes within 50 of the opening width qualify, and the closest one wins,
                // e.g. width 1480 picks 1510 (off by 30) and ignores 1400 (off by 80). With no
                // candidate, FirstOrDefault yields a default pair with a null Key, so the opening
                // is left unchanged.
                var k = b.OpeningSizes.Where(kv => Math.Abs(kv.Value.W - op.Width) <= 50).OrderBy(kv => Math.Abs(kv.Value.W - op.Width)).FirstOrDefault();
                if (k.Key != null) { op.Mark = k.Key; op.Height = k.Value.H; }
            }
        }

        /// <summary>
        /// Returns null when the title or a header row of at least three texts is not found.
        /// </summary>
        static ArTable ReadOne(DxfDocument d, string title)
        {
            // Сарлавҳа жойлашуви
            var h = d.Texts.Where(t => Clean(t.Text).StartsWith(title, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(t => t.Height).FirstOrDefault();
            if (h == null) return null;
            // Унинг остидаги матнлар (колонкалар ҳам шу ерда)
            var below = d.Texts.Where(t => t != h && t.Y < h.Y - 100 && t.Y > h.Y - 16000
                && t.X > h.X - 8000 && t.X < h.X + 24000 && !string.IsNullOrWhiteSpace(t.Text)).ToList();
            // Устун сарлавҳалари: камида 3 та ёзувдан иборат биринчи қатор
            var hdr = Bands(below, 350).FirstOrDefault(g => g.Count >= 3);
            if (hdr == null) return null;
            hdr = hdr.OrderBy(t => t.X).ToList();
            // hy starts at the header's lowest Y and is later moved down to each accepted row's
            // bottom, so the gap check in the data loop is always measured from the last row.
            double hy = hdr.Min(t => t.Y);
            // Сарлавҳа қаторининг ўртача баландлиги
            double hyc = hdr.Average(t => t.Y);

            // Устун чегаралари: сарлавҳа қаторини кесиб ўтувчи вертикал чизиқлар
            var segs = d.Polys.SelectMany(pl => pl.Pts.Zip(pl.Pts.Skip(1), (a, c) => (a, c)))
                .Where(sg => Math.Abs(sg.a.X - sg.c.X) < 5 && Math.Min(sg.a.Y, sg.c.Y) < hyc && Math.Max(sg.a.Y, sg.c.Y) > hyc && sg.a.X > hdr[0].X - 4000 && sg.a.X < hdr[hdr.Count - 1].X + 8000)
                .Select(sg => sg.a.X).OrderBy(x => x).ToList();
            // ораси 150 дан кам бўлган чизиқлар битта чегара ҳисобланади
            var bnd = new List<double>();
            // Each line is compared with the last kept boundary, not with its neighbour, so 1000,
            // 1100, 1200 keep 1000 and 1200.
            foreach (double x in segs) if (bnd.Count == 0 || x - bnd[bnd.Count - 1] > 150) bnd.Add(x);
            // Fewer than three boundaries means fewer than two columns, so the fallback gives one
            // column per header text instead.
            if (bnd.Count < 3)
            {
                // заглушка: сарлавҳа ёзувлари орасидаги ўрта нуқталар чегара бўлади
                bnd = new List<double> { hdr[0].X - 1500 };
                for (int i = 1; i < hdr.Count; i++) bnd.Add((hdr[i - 1].X + hdr[i].X) / 2);
                bnd.Add(hdr[hdr.Count - 1].X + 6000);
            }
            int nc = bnd.Count - 1;
            // The outer edges are widened by 50 only for filtering data texts.
            double left = bnd[0] - 50, right = bnd[nc] + 50;

            // Сарлавҳалар устунлар бўйича
            string[] headers = new string[nc];
            foreach (var t in hdr)
            {
                int c = ColOf(bnd, nc, t.X);
                headers[c] = string.IsNullOrEmpty(headers[c]) ? Clean(t.Text) : headers[c] + " " + Clean(t.Text);
            }
            var tab = new ArTable { Title = Clean(h.Text), Headers = headers.Select(x => x ?? "").ToList() };

            // Маълумот қаторлари (сарлавҳа остида, чегаралар ичида)
            var datat = below.Where(t => t.Y < hy - 100 && t.X >= left && t.X <= right).ToList();
            foreach (var band in Bands(datat, 450))
            {
                double bandTop = band.Max(t => t.Y);
                // A band whose top lies more than 3500 below the previous row ends the table, e.g.
                // hy 10000 with a band top at 6400 leaves a gap of 3600.
                if (hy - bandTop > 3500) break;
                // Примечание қатори — жадвал шу ерда тугайди (қўшилмайди)
                if (band.Any(t => Clean(t.Text).StartsWith("ПРИМЕЧАН", StringComparison.OrdinalIgnoreCase))) break;
                var cells = new string[nc];
                foreach (var t in band.OrderBy(t => t.X))
                {
                    int c = ColOf(bnd, nc, t.X);
                    cells[c] = string.IsNullOrEmpty(cells[c]) ? Clean(t.Text) : cells[c] + " " + Clean(t.Text);
                }
                if (cells.Count(x => !string.IsNullOrEmpty(x)) == 0) continue;
                // Фақат биринчи устунда матн бор, қолганлари бўш — бу олдинги
                // қаторнинг давоми; унга бирлаштирилади
                if (tab.Rows.Count > 0 && !string.IsNullOrEmpty(cells[0])
                    && cells.Skip(1).All(string.IsNullOrEmpty))
                {
                    var last = tab.Rows[tab.Rows.Count - 1];
                    last[0] = string.IsNullOrEmpty(last[0]) ? cells[0] : last[0] + " " + cells[0];
                    // The continuation band also moves hy down, so a long multi-line mark does not
                    // trip the 3500 gap check.
                    hy = band.Min(t => t.Y);
                    continue;
                }
                tab.Rows.Add(cells);
                hy = band.Min(t => t.Y);
            }
            // Сарлавҳаси ёки маълумоти бўлмаган устунлар олиб ташланади
            var keep = Enumerable.Range(0, nc).Where(i => !string.IsNullOrWhiteSpace(tab.Headers[i])
                && tab.Rows.Any(r => !string.IsNullOrWhiteSpace(r[i]))).ToList();
            tab.Headers = keep.Select(i => tab.Headers[i]).ToList();
            // Rows left with no text after the columns are dropped are removed.
            tab.Rows = tab.Rows.Select(r => keep.Select(i => r[i]).ToArray()).Where(r => r.Any(x => !string.IsNullOrEmpty(x))).ToList();
            return tab;
        }

        /// <summary>
        /// Returns the first column whose right boundary lies more than 10 beyond x. For bounds {0,
        /// 1000, 2000}, x = 995 falls into column 1 because 995 is not below 990. Points left of
        /// bnd[0] go to column 0, and points past the last boundary go to the last column.
        /// </summary>
        static int ColOf(List<double> bnd, int nc, double x)
        {
            for (int i = 0; i < nc; i++)
                if (x < bnd[i + 1] - 10) return Math.Max(0, i);
            return nc - 1;
        }

        /// <summary>
        /// Texts are taken top-down by Y, and a text joins the current band when it is within gap
        /// of that band's lowest text, so bands can chain. With gap 350, the Ys 5000, 4800 and 4500
        /// form one band, and a text at 4100 starts a new one.
        /// </summary>
        static List<List<DxfText>> Bands(List<DxfText> ts, double gap)
        {
            var bands = new List<List<DxfText>>();
            foreach (var t in ts.OrderByDescending(t => t.Y))
            {
                var last = bands.LastOrDefault();
                if (last != null && last.Min(x => x.Y) - t.Y <= gap) last.Add(t);
                else bands.Add(new List<DxfText> { t });
            }
            return bands;
        }
    }
}
