/*
 * Records one horizontal face of an element at height Z, with its horizontal extent stored as
 * [start, end] pairs in Spans. UMin and UMax scan those pairs, and Covers tests whether a
 * coordinate falls within any pair.
 */
namespace PelraRel._09_Arxitektura.RazrezOtmetka
{
    using System.Collections.Generic;
    using Autodesk.Revit.DB;

    /// <summary>Бир горизонтал чизиқ бўйлаб юзалар — қалинлик ва ички занжирлар учун.</summary>
    internal sealed class RzFace
    {
        public Element Element;
        public Reference Ref;
        public double Z;
        public bool IsTop;
        public bool IsSlab;
        public bool Cut;
        public List<double[]> Spans = new List<double[]>();
        public List<XYZ> Loop;

        /// <summary>
        /// With no spans, UMin returns double.MaxValue and UMax returns double.MinValue, so the
        /// minimum exceeds the maximum.
        /// </summary>
        public double UMin { get { double m = double.MaxValue; foreach (var s in Spans) { if (s[0] < m) { m = s[0]; } } return m; } }
        public double UMax { get { double m = double.MinValue; foreach (var s in Spans) { if (s[1] > m) { m = s[1]; } } return m; } }

        public bool Covers(double u, double tol)
        {
            foreach (var s in Spans)
            {
                // The tolerance widens each span on both sides: for the span [2, 5] with tol 0.1,
                // u=5.05 is covered.
                if (u >= s[0] - tol && u <= s[1] + tol)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
