/*
 * Compares strings in natural order. Each string is split into runs of digits and runs of
 * non-digits, and the runs are compared pair by pair: numerically when both parse as int,
 * otherwise ordinally. This puts "A2" before "A10".
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    public class NaturalSortService : IComparer<string>
    {
        /// <summary>
        /// Every match is either a whole digit run or a whole non-digit run, so the two token lists
        /// line up by position.
        /// </summary>
        private static readonly Regex Regex =
            new Regex(
                @"\d+|\D+",
                RegexOptions.Compiled);

        public int Compare(
            string x,
            string y)
        {
            if (x == y)
                return 0;

            // A null string sorts before any non-null string.
            if (x == null)
                return -1;

            if (y == null)
                return 1;

            var a = Regex.Matches(x);
            var b = Regex.Matches(y);

            int count = a.Count < b.Count ? a.Count : b.Count;

            for (int i = 0; i < count; i++)
            {
                string sa = a[i].Value;
                string sb = b[i].Value;

                // A digit run too long for int fails TryParse, so that pair falls back to ordinal
                // comparison. Runs that differ only in leading zeros compare equal, so "A01" and
                // "A1" give 0.
                bool ia =
                    int.TryParse(
                        sa,
                        out int va);

                bool ib =
                    int.TryParse(
                        sb,
                        out int vb);

                int cmp;

                if (ia && ib)
                {
                    cmp = va.CompareTo(vb);
                }
                else
                {
                    cmp = string.CompareOrdinal(
                        sa,
                        sb);
                }

                if (cmp != 0)
                    return cmp;
            }

            // When all shared runs are equal, the string with fewer runs comes first, e.g. "A"
            // before "A1".
            return a.Count.CompareTo(b.Count);
        }
    }
}
