using System;

namespace PelraRel._10_MEP.SuvSarfi
{
    /// <summary>Ички сув таъминоти (ЎзР ҚМҚ 2.04.01-97) — гидравлик ҳисоб.</summary>
    public static class SuvSarfiCalc
    {
        // α(Нр) жадвали — ҚМҚ 2.04.01-97, М.20-жадвал.
        private static readonly double[] TabNp = { 0.015, 0.02, 0.03, 0.04, 0.05, 0.06, 0.07, 0.08, 0.09, 0.10,
            0.15, 0.20, 0.30, 0.40, 0.50, 0.60, 0.70, 0.80, 0.90, 1.0, 1.5, 2, 3, 4, 5, 6, 7, 8, 9, 10, 15, 20, 30, 40, 50 };
        private static readonly double[] TabAlpha = { 0.202, 0.215, 0.237, 0.256, 0.273, 0.289, 0.304, 0.318, 0.331, 0.343,
            0.399, 0.449, 0.534, 0.610, 0.678, 0.742, 0.803, 0.860, 0.916, 0.969, 1.215, 1.437, 1.84, 2.21, 2.563, 2.901, 3.229, 3.549, 3.861, 4.170, 5.644, 7.047, 9.724, 12.312, 14.828 };

        /// <summary>Жадвалда берилган энг катта Нр. Нр 0.015 ва ундан паст — α=0.2.</summary>
        public const double TableMaxNp = 50.0;

        /// <summary>α(Нр) — жадвал бўйича чизиқли интерполяция; 50 дан юқорида α = 0.3·Нр.</summary>
        public static double Alpha(double np)
        {
            // NaN and anything at or below the first table entry return the floor value 0.2.
            if (double.IsNaN(np) || np <= 0.015) return 0.2;
            // Above the table the linear rule 0.3·Np applies; at 50 it gives 15, close to the last
            // entry 14.828.
            if (np > TableMaxNp) return 0.3 * np;
            for (int i = 1; i < TabNp.Length; i++)
            {
                if (np <= TabNp[i])
                {
                    double x0 = TabNp[i - 1], x1 = TabNp[i], y0 = TabAlpha[i - 1], y1 = TabAlpha[i];
                    // Linear interpolation between neighbours: Np 0.025 lies halfway between 0.02
                    // and 0.03, giving α = 0.226.
                    return y0 + (y1 - y0) * (np - x0) / (x1 - x0);
                }
            }
            return TabAlpha[TabAlpha.Length - 1];
        }

        /// <summary>Ҳисобий эҳтимоллик — Пф = qhru·U / (q0·N·3600).</summary>
        public static double Probability(double qhru, double users, double q0, int nTotal)
        {
            if (q0 <= 0 || nTotal <= 0) return 0;
            // Dividing by 3600 turns the hourly figure into a per-second probability; zero q0 or
            // device count returns 0.
            return qhru * users / (q0 * nTotal * 3600.0);
        }

        /// <summary>Сарф: q = 5·q0·α, л/с.</summary>
        public static double Flow(double q0, double alpha) => 5.0 * q0 * alpha;

        /// <summary>v = q / (π·d²/4), м/с. q — л/с, d — метрда.</summary>
        public static double Velocity(double qLs, double dInM)
        {
            if (dInM <= 0) return 0;
            // Flow in l/s becomes m³/s by dividing by 1000; e.g. 1 l/s in a 0.025 m pipe gives
            // about 2.04 m/s.
            return qLs / 1000d / (Math.PI * dInM * dInM / 4d);
        }

        /// <summary>Бир метр узунликдаги гидравлик йўқотиш, Па/м (Дарси–Вейсбах).</summary>
        public static double UnitLoss(double v, double dInM, double roughMm, double nu)
        {
            if (v <= 0 || dInM <= 0) return 0;
            double re = v * dInM / nu;
            if (re <= 0) return 0;
            // Below Re 2300 the laminar 64/Re is used, otherwise the Altshul form with roughness
            // converted from mm to metres.
            double lambda = re < 2300 ? 64.0 / re : 0.11 * Math.Pow(roughMm / 1000d / dInM + 68.0 / re, 0.25);
            // The factor 1000 is water density in kg/m³, giving Pa per metre of pipe.
            return lambda / dInM * 1000d * v * v / 2d;
        }
    }
}
