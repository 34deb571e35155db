/*
 * Holds the reference data for sizing: cable marks with per-size resistance, reactance and
 * ampacity, the series of breaker ratings, and load classes matched by keyword. Load starts from
 * built-in defaults. If the user's workbook exists, it replaces each section that yields at least
 * one valid row. A read failure keeps the defaults and adds a warning. ToRows writes the
 * nine-column layout that Apply parses, so an exported catalog can be edited and read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PelraRel._10_MEP.Eom
{
    /// <summary>Kabel — bir marka uchun kesim bo'yicha satr.</summary>
    public sealed class EomCableSize
    {
        /// <summary>
        /// S is the cross-section; R20 and X are per-length resistance and reactance. I2 and I3 are
        /// the ampacities used for single-phase and three-phase circuits respectively.
        /// </summary>
        public double S, R20, X, I2, I3;
        public EomCableSize(double s, double r20, double x, double i2, double i3)
        { S = s; R20 = r20; X = x; I2 = i2; I3 = i3; }
    }

    public sealed class EomCableMark
    {
        public string Mark;
        public bool Copper;
        public List<EomCableSize> Sizes = new List<EomCableSize>();
        public override string ToString() { return Mark; }
    }

    /// <summary>Yuklama sinfi — matndagi kalit so'z bo'yicha Kc, cos.</summary>
    public sealed class EomLoadClass
    {
        public string Key;
        public double Kc, Cos;

        /// <summary>
        /// Key may hold several keywords separated by ';' or ','; the text matches when it contains
        /// any of them, in lower case. So a key of "освещ;свет" matches any text containing "свет".
        /// Blank text or a blank key never matches.
        /// </summary>
        public bool Match(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(Key)) return false;
            string t = text.ToLowerInvariant();
            foreach (var part in Key.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string k = part.Trim().ToLowerInvariant();
                if (k.Length > 0 && t.Contains(k)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Внутренний каталог: кабели, автоматы, нагрузки — бир fayl,
    /// bo'limlar: "Кабель" / "Автомат" / "Юклама".
    /// Fayl yo'q bo'lganda — sukut bo'yicha qiymatlar.
    /// </summary>
    public sealed class EomCatalog
    {
        /// <summary>
        /// ToRows writes these section names, and they also pass Apply's lower-case prefix checks.
        /// Each row has the same nine positions as Headers.
        /// </summary>
        public const string SecCable = "Кабель", SecBreaker = "Автомат", SecLoad = "Юклама";
        public static readonly string[] Headers = new[]
        { "Бўлим", "Номи / калит сўз", "Сечение, мм² / In, А", "r20, Ом/км", "x, Ом/км", "Iдоп 2 жила, А", "Iдоп 3-5 жила, А", "Кс", "cosφ" };

        public List<EomCableMark> Cables = new List<EomCableMark>();
        public List<double> Breakers = new List<double>();
        public List<EomLoadClass> Loads = new List<EomLoadClass>();
        public string Source = "PelraRel (ПУЭ, ГОСТ 22483)";

        /// <summary>Foydalanuvchi katalogi papkasi.</summary>
        public static string UserFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "EOM"); }
        }

        public static string UserPath { get { return Path.Combine(UserFolder, "Каталог ЭОМ.xlsx"); } }

        public static EomCatalog Default()
        {
            var cat = new EomCatalog();
            // kabel: Cu ВВГнг(А)-LS / FRLS, Al ≥16
            var cu = new EomCableMark { Mark = "ВВГнг(А)-LS", Copper = true };
            // Each copper row holds cross-section, r20, two-core and three/five-core ampacity.
            // Reactance is not in the table; it is set to 0.09 up to 16 mm² and 0.08 above.
            double[,] cuRows = {
                { 1.5, 12.1, 19, 19 }, { 2.5, 7.41, 27, 25 }, { 4, 4.61, 38, 35 }, { 6, 3.08, 50, 42 },
                { 10, 1.83, 70, 55 }, { 16, 1.15, 90, 75 }, { 25, 0.727, 115, 95 }, { 35, 0.524, 140, 120 },
                { 50, 0.387, 175, 145 }, { 70, 0.268, 215, 180 }, { 95, 0.193, 260, 220 }, { 120, 0.153, 300, 260 },
                { 150, 0.124, 350, 305 }, { 185, 0.0991, 405, 350 } };
            for (int i = 0; i < cuRows.GetLength(0); i++)
                cu.Sizes.Add(new EomCableSize(cuRows[i, 0], cuRows[i, 1], cuRows[i, 0] <= 16 ? 0.09 : 0.08, cuRows[i, 2], cuRows[i, 3]));
            cat.Cables.Add(cu);
            var cuFrls = new EomCableMark { Mark = "ВВГнг(А)-FRLS", Copper = true };
            // The second copper mark gets its own copies of the sizes, so changing one list does
            // not alter the other.
            foreach (var z in cu.Sizes) cuFrls.Sizes.Add(new EomCableSize(z.S, z.R20, z.X, z.I2, z.I3));
            cat.Cables.Add(cuFrls);
            var al = new EomCableMark { Mark = "АВВГнг(А)-LS", Copper = false };
            // Aluminium rows use the same column order with a fixed reactance of 0.08 and start at
            // 16 mm².
            double[,] alRows = {
                { 16, 1.91, 70, 60 }, { 25, 1.2, 90, 75 }, { 35, 0.868, 105, 90 }, { 50, 0.641, 135, 110 },
                { 70, 0.443, 165, 140 }, { 95, 0.32, 200, 170 }, { 120, 0.253, 230, 200 }, { 150, 0.206, 270, 235 }, { 185, 0.164, 310, 270 } };
            for (int i = 0; i < alRows.GetLength(0); i++)
                al.Sizes.Add(new EomCableSize(alRows[i, 0], alRows[i, 1], 0.08, alRows[i, 2], alRows[i, 3]));
            cat.Cables.Add(al);
            // avtomat In seriyasi (A)
            cat.Breakers.AddRange(new[] { 6.0, 10, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125, 160, 200, 250, 320, 400, 500, 630, 800, 1000, 1250, 1600 });
            // yuklama sinflari: kalit so'zlar, Kc va cosφ
            cat.Loads.Add(new EomLoadClass { Key = "авар;эвакуац", Kc = 1.0, Cos = 0.95 });
            cat.Loads.Add(new EomLoadClass { Key = "освещ;свет;ёрит;light", Kc = 1.0, Cos = 0.95 });
            cat.Loads.Add(new EomLoadClass { Key = "розет;rozetka;socket", Kc = 1.0, Cos = 0.92 });
            cat.Loads.Add(new EomLoadClass { Key = "кондиц;сплит;konditsioner", Kc = 1.0, Cos = 0.85 });
            cat.Loads.Add(new EomLoadClass { Key = "насос;двигат;вентил;nasos;fan;pump", Kc = 1.0, Cos = 0.85 });
            cat.Loads.Add(new EomLoadClass { Key = "лифт;lift", Kc = 1.0, Cos = 0.65 });
            cat.Loads.Add(new EomLoadClass { Key = "тэн;нагрев;обогрев;водонагр;плита;isitgich", Kc = 1.0, Cos = 1.0 });
            return cat;
        }

        /// <summary>Foydalanuvchi fayli bo'lsa — undagi bo'limlar olinadi; bo'lmasa — sukut bo'yicha.</summary>
        public static EomCatalog Load(List<string> warnings)
        {
            var cat = Default();
            string path = UserPath;
            // Without a user file the defaults are returned and Source keeps its built-in text.
            if (!File.Exists(path)) return cat;
            try
            {
                var rows = EomXlsx.Read(path);
                // Apply swaps sections in only after parsing every row, so an exception from Read
                // leaves the defaults whole; Source becomes the path only on success.
                cat.Apply(rows);
                cat.Source = path;
            }
            catch (Exception ex)
            {
                // With a null warnings list a failed read is silently ignored.
                if (warnings != null) warnings.Add(PelraRel.Core.Localization.Lang.Pick("ЭОМ каталоги ўқилмади (сукут бўйича қийматлар олинди): ", "Каталог ЭОМ не прочитан (взяты значения по умолчанию): ") + ex.Message);
            }
            return cat;
        }

        /// <summary>
        /// Accepts ',' or '.' as the decimal separator; missing cells, blanks and unparsable text
        /// all give 0, which callers treat as absent.
        /// </summary>
        static double Num(string[] r, int i)
        {
            if (r == null || i >= r.Length || string.IsNullOrWhiteSpace(r[i])) return 0;
            double v;
            return double.TryParse(r[i].Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        static string Txt(string[] r, int i) { return r != null && i < r.Length && r[i] != null ? r[i].Trim() : ""; }

        void Apply(List<string[]> rows)
        {
            var cables = new List<EomCableMark>();
            var brs = new List<double>();
            var loads = new List<EomLoadClass>();
            foreach (var row in rows)
            {
                // Sections are matched by lower-case prefix, so "Кабели" counts as a cable row;
                // the header row and rows with an empty first cell are skipped.
                string sec = Txt(row, 0).ToLowerInvariant();
                if (sec.Length == 0 || sec == Headers[0].ToLowerInvariant()) continue;
                if (sec.StartsWith("кабел", StringComparison.Ordinal))
                {
                    string mark = Txt(row, 1);
                    double s = Num(row, 2), r20 = Num(row, 3), x = Num(row, 4), i2 = Num(row, 5), i3 = Num(row, 6);
                    // A row needs a mark, a positive size and r20, and at least one ampacity. A
                    // missing ampacity copies the other, and a missing reactance becomes 0.08.
                    if (mark.Length == 0 || s <= 0 || r20 <= 0 || (i2 <= 0 && i3 <= 0)) continue;
                    if (i2 <= 0) i2 = i3;
                    if (i3 <= 0) i3 = i2;
                    if (x <= 0) x = 0.08;
                    // Rows with the same mark, ignoring case, are grouped under the first spelling
                    // seen. A mark beginning with a Cyrillic or Latin "А" is treated as aluminium,
                    // and any other as copper.
                    EomCableMark m = cables.Find(c => string.Equals(c.Mark, mark, StringComparison.OrdinalIgnoreCase));
                    if (m == null)
                    {
                        string up = mark.ToUpperInvariant();
                        m = new EomCableMark { Mark = mark, Copper = !up.StartsWith("А", StringComparison.Ordinal) && !up.StartsWith("A", StringComparison.Ordinal) };
                        cables.Add(m);
                    }
                    m.Sizes.Add(new EomCableSize(s, r20, x, i2, i3));
                }
                else if (sec.StartsWith("автомат", StringComparison.Ordinal))
                {
                    // In qiymati 3-ustundan, u bo'sh bo'lsa — 2-ustundan olinadi
                    double v = Num(row, 2);
                    // ToRows puts "In" in column 1 and the value in column 2, so this fallback
                    // only serves rows typed with the rating in column 1.
                    if (v <= 0) v = Num(row, 1);
                    if (v > 0) brs.Add(v);
                }
                else if (sec.StartsWith("юклам", StringComparison.Ordinal) || sec.StartsWith("нагруз", StringComparison.Ordinal))
                {
                    string key = Txt(row, 1);
                    double kc = Num(row, 7), cos = Num(row, 8);
                    if (key.Length == 0) continue;
                    // Kc outside (0, 1] becomes 1 and cosφ outside (0, 1] becomes 0.9.
                    loads.Add(new EomLoadClass { Key = key, Kc = kc > 0 && kc <= 1 ? kc : 1, Cos = cos > 0 && cos <= 1 ? cos : 0.9 });
                }
            }
            // Sizes are sorted by cross-section, and breakers are deduplicated and sorted. A
            // section with no valid rows keeps its current list instead of becoming empty.
            foreach (var c in cables) c.Sizes = c.Sizes.OrderBy(z => z.S).ToList();
            if (cables.Count > 0) Cables = cables;
            if (brs.Count > 0) Breakers = brs.Distinct().OrderBy(v => v).ToList();
            if (loads.Count > 0) Loads = loads;
        }

        /// <summary>Fayl ko'rinishida — .xlsx yozuvi uchun qatorlar</summary>
        public List<string[]> ToRows()
        {
            // Each row has nine cells in Headers order, with unused cells left empty; numbers go
            // through F, so they carry a dot and up to four decimals.
            var rows = new List<string[]>();
            // kabel, avtomat va yuklamalar — alohida bo'limlarda
            foreach (var m in Cables)
                foreach (var z in m.Sizes)
                    rows.Add(new[] { SecCable, m.Mark, F(z.S), F(z.R20), F(z.X), F(z.I2), F(z.I3), "", "" });
            foreach (var v in Breakers)
                rows.Add(new[] { SecBreaker, "In", F(v), "", "", "", "", "", "" });
            foreach (var l in Loads)
                rows.Add(new[] { SecLoad, l.Key, "", "", "", "", "", F(l.Kc), F(l.Cos) });
            return rows;
        }

        /// <summary>Katalogni .xlsx sifatida yozish</summary>
        public void Export(string path)
        {
            // Creates the target folder first so exporting to the user folder works on a fresh
            // profile.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            PelraRel._10_MEP.Common.XlsxWriter.Save(path, "Каталог ЭОМ", Headers, ToRows());
        }

        static string F(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Looks up the mark ignoring case; an unknown name falls back to the first mark, and null
        /// results only when there are no marks.
        /// </summary>
        public EomCableMark FindMark(string mark)
        {
            return Cables.Find(c => string.Equals(c.Mark, mark, StringComparison.OrdinalIgnoreCase)) ?? Cables.FirstOrDefault();
        }

        public EomLoadClass FindLoad(string text)
        {
            // Returns the first class whose keywords occur in the text, or null when none match.
            foreach (var l in Loads) if (l.Match(text)) return l;
            return null;
        }
    }
}
