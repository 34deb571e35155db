using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraRel.Steel.Calc
{
    /// <summary>
    /// Табличные значения и формулы ШНК 2.03.05-13 (стальные конструкции),
    /// КМК 2.03.01-96 (бетонные и ж/б конструкции) и ГОСТ 24379.1-2012 (фундаментные болты).
    /// </summary>
    public static class NormsKmk
    {
        public const string SteelNorm = "ShNQ 2.03.05-13";
        public const string ConcreteNorm = "KMK 2.03.01-96";
        public const string AnchorNorm = "GOST 24379.1-2012";

        /// <summary>Коэффициент βf для углового шва.</summary>
        public const double BetaF = 0.7;

        /// <summary>Коэффициент βz для углового шва.</summary>
        public const double BetaZ = 1.0;

        /// <summary>Плотность стали, кг/мм³.</summary>
        public const double SteelDensity = 7.85e-06;

        /// <summary>Расчётное сопротивление бетона Rb при сжатии, МПа.</summary>
        public static double ConcreteRb(string cls) =>
            Rb.TryGetValue(Canon(cls), out var v)
                ? v
                : throw new ArgumentException("Noma'lum beton klassi: " + cls);

        /// <summary>Каноническое имя марки: обозначения принимаются и на кириллице.</summary>
        public static string Canon(string name)
        {
            // Null becomes empty, spaces are dropped and a decimal comma becomes a dot, so "B
            // 12,5" and "B12.5" resolve to the same key.
            var n = (name ?? "").Trim().Replace(" ", "").Replace(',', '.');
            // Aliases are looked up before the prefix rewrite, so Cyrillic grade names map to
            // their Latin keys as whole strings.
            if (Aliases.TryGetValue(n, out var c)) return c;
            // A leading Cyrillic В followed by a digit is a concrete class such as В25; only the
            // first letter is replaced, giving "B25". Names like "ВСт3пс2" are left alone because
            // a letter follows the В.
            if (n.Length > 1 && (n[0] == 'В' || n[0] == 'в') && char.IsDigit(n[1]))
                n = "B" + n.Substring(1);
            return n;
        }

        /// <summary>
        /// Сопротивления проката Ry и Run (МПа) по марке стали и толщине t. Диапазоны
        /// толщин — полуинтервалы (tMin, tMax]; если толщина вне таблицы, берётся
        /// последняя строка и InRange = false.
        /// </summary>
        public static (double Ry, double Run, bool InRange) SteelStrength(string grade, double t)
        {
            // Lookup is case-insensitive; an unknown grade throws instead of returning a default.
            var g = Canon(grade);
            if (!Steel.TryGetValue(g, out var rows))
                throw new ArgumentException("Noma'lum po'lat: " + grade);
            // row = (tMin, tMax, Ry, Run); полуинтервал (tMin, tMax]
            foreach (var row in rows)
                if (t > row.Tmin - 1e-9 && t <= row.Tmax + 1e-9)
                    return (row.Ry, row.Run, true);
            // For a thickness above or below every range, the last (thickest) row is returned with
            // InRange false, so callers must check the flag. For example, C245 at t = 35 gives Ry
            // 230, Run 370 and false.
            var last = rows[rows.Length - 1];
            return (last.Ry, last.Run, false);
        }

        /// <summary>Сопротивление стали фундаментных болтов Rba для диаметра d, МПа.</summary>
        public static double AnchorStrength(string steel, int d)
        {
            // The steel name passes through Canon, so "ВСт3пс2", "Ст3пс2" and "ВСт3кп2" all read
            // the VSt3ps2 row.
            if (!AnchorRba.TryGetValue(Canon(steel), out var rows))
                throw new ArgumentException("Noma'lum anker po'lati: " + steel);
            // Diameter ranges are closed and integer, for example 12–32 and 33–60. A diameter
            // below 12 or above 80 matches no row and throws.
            foreach (var row in rows)
                if (d >= row.DdFrom && d <= row.DdTo)
                    return row.Rba;
            throw new ArgumentException($"Anker diametri jadvalda yo'q: M{d}");
        }

        /// <summary>
        /// Ближайшая стандартная длина фундаментного болта не меньше требуемой. Если такой
        /// нет — наибольшая из таблицы и exceeded = true. Для диаметра вне таблицы —
        /// требуемая длина, округлённая вверх до 50 мм.
        /// </summary>
        public static double AnchorStandardLength(int d, double required, out bool exceeded)
        {
            exceeded = false;
            // A diameter with no series falls back to rounding up to a multiple of 50 mm, for
            // example 730 becomes 750, and exceeded stays false.
            if (!AnchorLengths.TryGetValue(d, out var lengths))
                return Math.Ceiling(required / 50.0) * 50.0;
            // Lengths are listed in ascending order, so the first match is the shortest length
            // that is long enough. The 1e-6 tolerance lets 999.9999999 pick 1000.
            foreach (var L in lengths)
                if (L >= required - 1e-6)
                    return L;
            // The required length exceeds every standard one, so the largest length is returned
            // and the flag is set.
            exceeded = true;
            return lengths[lengths.Length - 1];
        }

        /// <summary>Расчётное сопротивление углового шва по металлу шва Rwf, МПа.</summary>
        public static double WeldRwf(string electrode)
        {
            if (!Rwf.TryGetValue(Canon(electrode), out var v))
                throw new ArgumentException("Noma'lum elektrod: " + electrode);
            return v;
        }

        /// <summary>Расчётное сопротивление по границе сплавления Rwz = 0,45·Run, МПа.</summary>
        public static double WeldRwz(double run) => 0.45 * run;

        /// <summary>Наименьший катет углового шва kf,min по толщине более толстого элемента.</summary>
        public static double MinWeldLeg(double tThick)
        {
            // Thresholds are inclusive upper bounds; a 10 mm part needs a 5 mm leg and 10.5 mm
            // needs 6.
            if (tThick <= 5) return 4;
            if (tThick <= 10) return 5;
            if (tThick <= 16) return 6;
            if (tThick <= 22) return 7;
            if (tThick <= 32) return 8;
            if (tThick <= 40) return 9;
            return 10;
        }

        /// <summary>Сортамент листовой стали, мм — округление толщины фланца вверх.</summary>
        public static readonly double[] PlateThicknesses = { 20, 22, 25, 28, 30, 32, 36, 40, 45, 50, 56, 60 };

        /// <summary>Округление толщины листа вверх до стандартной.</summary>
        public static double RoundUpPlate(double t)
        {
            // FirstOrDefault returns 0 when nothing fits, and every table entry is positive, so 0
            // means the thickness is over 60.
            var r = PlateThicknesses.FirstOrDefault(x => x >= t - 1e-6);
            // Above the table the thickness is rounded up to a whole millimetre, for example 63.2
            // becomes 64. A thickness below 20 always gives 20.
            return r > 0 ? r : Math.Ceiling(t);
        }

        /// <summary>Коэффициент α плиты, опёртой по контуру, по отношению сторон (при ratio &lt; 1 берётся обратное).</summary>
        public static double GalerkinAlpha(double ratio)
        {
            // α is symmetric in the side ratio, so 0.5 is handled as 2.
            if (ratio < 1) ratio = 1.0 / ratio;
            // Beyond 2 the value jumps to the constant 0.125, not the table end value of 0.100.
            if (ratio > 2) return 0.125;
            return Interp(Alpha4, ratio);
        }

        /// <summary>Коэффициент β плиты по отношению сторон. При ratio &lt; 0.5 — null.</summary>
        public static double? GalerkinBeta(double ratio)
        {
            // Below 0.5 β is undefined and null is returned; callers must handle the missing
            // value.
            if (ratio < 0.5) return null;
            if (ratio > 2) return 0.133;
            return Interp(Beta3, ratio);
        }

        /// <summary>
        /// Linear interpolation over a table sorted by X. Values outside the table are clamped to
        /// its ends. For example, x = 1.15 in Alpha4 gives 0.055 + 0.008·0.5 = 0.059.
        /// </summary>
        private static double Interp((double X, double Y)[] t, double x)
        {
            if (x <= t[0].X) return t[0].Y;
            for (int i = 1; i < t.Length; i++)
                if (x <= t[i].X)
                {
                    var (x0, y0) = t[i - 1];
                    var (x1, y1) = t[i];
                    return y0 + (y1 - y0) * (x - x0) / (x1 - x0);
                }
            return t[t.Length - 1].Y;
        }

        // Rb, МПа, по классу бетона.
        private static readonly Dictionary<string, double> Rb = new(StringComparer.OrdinalIgnoreCase)
        {
            ["B10"] = 6.0, ["B12.5"] = 7.5, ["B15"] = 8.5, ["B20"] = 11.5,
            ["B25"] = 14.5, ["B30"] = 17.0, ["B35"] = 19.5, ["B40"] = 22.0,
        };

        // Устоявшиеся обозначения кириллицей → латиница.
        private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
        {
            ["С245"] = "C245", ["С255"] = "C255", ["С345"] = "C345",
            ["09Г2С"] = "09G2S", ["ВСт3пс2"] = "VSt3ps2", ["Ст3пс2"] = "VSt3ps2",
            ["ВСт3кп2"] = "VSt3ps2", ["10Г2С1"] = "10G2S1",
            ["Э42"] = "E42", ["Э46"] = "E46", ["Э50"] = "E50",
        };

        // Ry / Run, МПа, по диапазонам толщин (tMin, tMax].
        private static readonly Dictionary<string, (double Tmin, double Tmax, double Ry, double Run)[]> Steel =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["C245"] = new[] { (2.0, 20.0, 240.0, 370.0), (20.0, 30.0, 230.0, 370.0) },
                ["C255"] = new[] { (2.0, 10.0, 250.0, 380.0), (10.0, 20.0, 240.0, 370.0), (20.0, 40.0, 230.0, 370.0) },
                ["C345"] = new[] { (2.0, 10.0, 335.0, 490.0), (10.0, 20.0, 315.0, 460.0), (20.0, 40.0, 300.0, 450.0), (40.0, 60.0, 280.0, 440.0) },
            };

        // Rba, МПа, по диапазонам диаметров.
        private static readonly Dictionary<string, (int DdFrom, int DdTo, double Rba)[]> AnchorRba =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["VSt3ps2"] = new[] { (12, 32, 185.0), (33, 60, 185.0), (61, 80, 185.0) },
                ["09G2S"] = new[] { (12, 32, 235.0), (33, 60, 225.0), (61, 80, 220.0) },
                ["10G2S1"] = new[] { (12, 32, 240.0), (33, 60, 225.0), (61, 80, 215.0) },
            };

        /// <summary>Серия фундаментных болтов — (d, площадь сечения Aбн, мм²).</summary>
        public static readonly (int D, double AbnMm2)[] AnchorSeries =
        {
            (20, 245.0), (24, 353.0), (30, 561.0), (36, 817.0),
            (42, 1120.0), (48, 1470.0), (56, 2030.0), (64, 2680.0),
        };

        /// <summary>Стандартные длины фундаментных болтов, мм, по диаметру d.</summary>
        private static readonly Dictionary<int, int[]> AnchorLengths = new()
        {
            [20] = new[] { 400, 500, 600, 800, 900, 1000, 1250, 1400 },
            [24] = new[] { 500, 600, 800, 900, 1000, 1250, 1400, 1500, 1600, 1700 },
            [30] = new[] { 600, 800, 900, 1000, 1250, 1400, 1500, 1600, 1700, 1800, 1900, 2000 },
            [36] = new[] { 800, 900, 1000, 1250, 1400, 1500, 1600, 1700, 1800, 1900, 2000, 2300 },
            [42] = new[] { 800, 900, 1000, 1250, 1400, 1500, 1600, 1700, 1800, 1900, 2000, 2300, 2500 },
            [48] = new[] { 900, 1000, 1250, 1400, 1500, 1600, 1700, 1800, 1900, 2000, 2300, 2500, 2650, 2800 },
        };

        // Rwf, МПа, по типу электрода.
        private static readonly Dictionary<string, double> Rwf = new(StringComparer.OrdinalIgnoreCase)
        {
            ["E42"] = 180.0, ["E46"] = 200.0, ["E50"] = 215.0,
        };

        // Коэффициент α — плита, опёртая по контуру, по отношению сторон.
        private static readonly (double X, double Y)[] Alpha4 =
        {
            (1.0, 0.048), (1.1, 0.055), (1.2, 0.063), (1.3, 0.069), (1.4, 0.075),
            (1.5, 0.081), (1.6, 0.086), (1.7, 0.091), (1.8, 0.094), (1.9, 0.098), (2.0, 0.100),
        };

        // Коэффициент β по отношению сторон.
        private static readonly (double X, double Y)[] Beta3 =
        {
            (0.5, 0.060), (0.6, 0.074), (0.7, 0.088), (0.8, 0.097), (0.9, 0.107),
            (1.0, 0.112), (1.2, 0.120), (1.4, 0.126), (2.0, 0.132),
        };
    }
}
