using System;
using System.Text.RegularExpressions;

namespace PelraRel.Core
{
    /// <summary>
    /// Anchorage and lap lengths of rebar in concrete (SHNQ 2.03.01 / SP 63.13330, 10.3.24–10.3.31):
    /// l0,an = Rs·d / (4·η1·η2·Rbt); anchorage α = 1.0, min max(15d, 200 mm); tension lap α = 1.2,
    /// min max(20d, 250 mm); compression lap α = 0.9, min max(15d, 200 mm). Lengths in mm.
    /// </summary>
    public static class RebarNorms
    {
        /// <summary>Design tensile strength Rs of the steel class, MPa.</summary>
        private static double Rs(int steelClass, bool cold)
        {
            if (cold) return 415;
            if (steelClass <= 240) return 210;
            if (steelClass <= 300) return 260;
            if (steelClass <= 400) return 350;
            if (steelClass <= 500) return 435;
            return 520;
        }

        /// <summary>Design axial tensile strength Rbt of concrete class B (B25 → 25), MPa.</summary>
        private static double Rbt(int concreteClass)
        {
            int[] b = { 10, 15, 20, 25, 30, 35, 40, 45, 50, 55, 60 };
            double[] r = { 0.56, 0.75, 0.9, 1.05, 1.15, 1.3, 1.4, 1.5, 1.6, 1.7, 1.8 };
            if (concreteClass <= b[0]) return r[0];
            for (int i = 1; i < b.Length; i++)
                if (concreteClass <= b[i])
                    return r[i - 1] + (r[i] - r[i - 1]) * (concreteClass - b[i - 1]) / (b[i] - b[i - 1]);
            return r[r.Length - 1];
        }

        /// <summary>Basic anchorage length l0,an, mm.</summary>
        private static double BasicAnchorage(double dMm, int concreteClass, int steelClass, bool cold)
        {
            double eta1 = cold ? 2.0 : steelClass <= 240 ? 1.5 : 2.5;
            double eta2 = dMm <= 32 ? 1.0 : 0.9;
            return Rs(steelClass, cold) * dMm / (4.0 * eta1 * eta2 * Rbt(concreteClass > 0 ? concreteClass : 25));
        }

        public static double AnchorageLength(double dMm, int concreteClass, int steelClass, bool cold)
        {
            return Math.Ceiling(Math.Max(BasicAnchorage(dMm, concreteClass, steelClass, cold), Math.Max(15 * dMm, 200)));
        }

        public static double LapLength(double dMm, int concreteClass, int steelClass, bool tension, bool cold)
        {
            double l = (tension ? 1.2 : 0.9) * BasicAnchorage(dMm, concreteClass, steelClass, cold);
            double min = tension ? Math.Max(20 * dMm, 250) : Math.Max(15 * dMm, 200);
            return Math.Ceiling(Math.Max(l, min));
        }

        /// <summary>
        /// The steel class in a bar type's name (A500C → 500, A-III → 400, A-I → 240); cold is true for
        /// cold-worked wire (Bp500, Вр-I). Unknown names give A400.
        /// </summary>
        public static int DetectSteelClass(string name, out bool cold)
        {
            cold = false;
            string n = (name ?? string.Empty).ToUpperInvariant().Replace('А', 'A').Replace('В', 'B').Replace('Р', 'P');
            if (Regex.IsMatch(n, @"BP[- ]?(500|I\b)|B500"))
            {
                cold = true;
                return 500;
            }
            var m = Regex.Match(n, @"A[- ]?(240|300|400|500|600|800|1000)");
            if (m.Success) return int.Parse(m.Groups[1].Value);
            m = Regex.Match(n, @"A[- ]?(IV|III|II|I)\b");
            if (m.Success)
                switch (m.Groups[1].Value)
                {
                    case "I": return 240;
                    case "II": return 300;
                    case "III": return 400;
                    default: return 600;
                }
            return 400;
        }
    }
}
