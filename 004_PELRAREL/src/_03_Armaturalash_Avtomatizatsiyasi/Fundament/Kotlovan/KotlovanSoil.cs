using System.Globalization;
using PelraRel.Core.Localization;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Kotlovan
{
    // Грунт турлари бўйича нишабликлар жадвали:
    // 0=Тўкма (зичланмаган), 1=Қум ва шағал, 2=Супесь, 3=Суглинок, 4=Гил,
    // 5=Лёссимон, 6=Қўлда (1:m). Устунлар: ≤1,5 м / ≤3 м / >3 м.
    public static class KotlovanSoil
    {
        /// <summary>
        /// Rows are soil indices 0..5 and columns depth bands; the manual index 6 has no row here.
        /// </summary>
        private static readonly double[,] Table =
        {
            { 0.67, 1.00, 1.25 }, // тўкма (зичланмаган)
            { 0.5,  1.00, 1.00 }, // Қум ва шағал
            { 0.25, 0.67, 0.85 }, // Супесь
            { 0.0,  0.5,  0.75 }, // Суглинок
            { 0.0,  0.25, 0.5  }, // Гил (глина)
            { 0.0,  0.5,  0.5  }  // Лёссимон
        };

        /// <summary>
        /// Equals the table row count, so manual is the first index past the table and never
        /// reaches Slope through SlopeFor.
        /// </summary>
        public const int ManualIndex = 6;

        private static readonly string[] Uz = { "Тўкма (зичланмаган) грунт", "Қум ва шағал", "Супесь",
            "Суглинок", "Гил (глина)", "Лёссимон грунт", "Қўлда (1:m)" };
        private static readonly string[] Ru = { "Насыпной неуплотнённый", "Песчаный и гравийный", "Супесь",
            "Суглинок", "Глина", "Лёссовый", "Вручную (1:m)" };

        // Чизмада грунт номи ҳар доим рус тилида
        public static string DrawingName(int index) =>
            index >= 0 && index < Ru.Length ? Ru[index] : string.Empty;

        public static string[] Names => Lang.IsRussian ? Ru : Uz;

        // Берилган чуқурликдаги нишаблик: ≤1,5 м, ≤3 м ва ундан чуқур устунлардан
        public static double Slope(int soil, double depthM)
        {
            // An out-of-range soil falls back to row 3 rather than throwing.
            if (soil < 0 || soil >= Table.GetLength(0)) soil = 3;
            // Band edges are inclusive: exactly 1.5 m uses column 0, exactly 3 m uses column 1.
            int col = depthM <= 1.5 ? 0 : depthM <= 3 ? 1 : 2;
            return Table[soil, col];
        }

        // Жадвал қаторини 1:m ёзувида кўрсатиш учун
        public static string RowText(int soil)
        {
            if (soil < 0 || soil >= Table.GetLength(0)) return string.Empty;
            // The third column is labelled ≤5 м here, while Slope uses it for every depth above 3
            // m.
            return $"≤1,5 м — {SlopeText(Table[soil, 0])};  ≤3 м — {SlopeText(Table[soil, 1])};"
                   + $"  ≤5 м — {SlopeText(Table[soil, 2])}";
        }

        /// <summary>
        /// Invariant formatting then a comma swap gives e.g. 0.67 → "1:0,67" and 1.0 → "1:1"
        /// regardless of UI culture.
        /// </summary>
        public static string SlopeText(double m) =>
            "1:" + m.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
    }
}
