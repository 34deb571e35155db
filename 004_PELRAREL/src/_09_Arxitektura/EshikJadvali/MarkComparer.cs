/*
 * Orders marks by a non-digit prefix, then by the first digit run compared as a number, then by a
 * ranked suffix, so "Д2" comes before "Д10". If either string has no digit, both are compared as
 * plain case-insensitive text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PelraRel._09_Arxitektura.EshikJadvali
{
    /// <summary>Тартиб: префикс, рақам, суффикс («» = 0, п = 1, л = 2, лп = 3, бошқалари охирида).</summary>
    public sealed class MarkComparer : IComparer<string>
    {
        /// <summary>
        /// The prefix is the shortest run of non-digits, n is the first digit run, and s is the
        /// rest; for example, "ДВ12лп" splits into "ДВ", "12" and "лп".
        /// </summary>
        private static readonly Regex Rx = new Regex(@"^(?<p>\D*?)(?<n>\d+)(?<s>.*)$");

        public int Compare(string a, string b)
        {
            Match ma = Rx.Match(a ?? string.Empty);
            Match mb = Rx.Match(b ?? string.Empty);
            if (!ma.Success || !mb.Success) return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);

            int c = string.Compare(ma.Groups["p"].Value, mb.Groups["p"].Value, StringComparison.CurrentCultureIgnoreCase);
            if (c != 0) return c;
            // A digit run beyond the int range makes int.Parse throw.
            c = int.Parse(ma.Groups["n"].Value).CompareTo(int.Parse(mb.Groups["n"].Value));
            if (c != 0) return c;

            string sa = ma.Groups["s"].Value.ToLowerInvariant(), sb = mb.Groups["s"].Value.ToLowerInvariant();
            c = Rank(sa).CompareTo(Rank(sb));
            // Suffixes of equal rank fall back to text order, so unlisted suffixes sort
            // alphabetically after "лп".
            return c != 0 ? c : string.Compare(sa, sb, StringComparison.CurrentCultureIgnoreCase);
        }

        private static int Rank(string s)
        {
            switch (s)
            {
                case "": return 0;
                case "п": return 1;
                case "л": return 2;
                case "лп": return 3;
                default: return 10;   // қолган суффикслар охирига
            }
        }
    }
}
