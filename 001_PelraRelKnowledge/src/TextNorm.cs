using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelraRel.Knowledge
{
    /*
     * Matnni qidiruv va solishtirish uchun bir xil ko'rinishga keltiradi (o'zbekcha lotin/kirill, ruscha).
     * Yozuv (lotin/kirill) almashtirilmaydi: ikki yozuvni bog'lash kerak joyda chaqiruvchi o'zi qiladi.
     */
    public static class TextNorm
    {
        // O'zbekcha o', g' tutuq belgisining turli yozilishlari (ʻ ʼ ‘ ’ ` ´) bitta ' ga keltiriladi.
        const string Apostrophes = "'ʻʼ‘’`´";

        /// <summary>
        /// Lower-cases (ё as е), writes every Uzbek apostrophe as ', turns every other non-letter,
        /// non-digit character into a space and collapses the spaces: "ШНҚ 2.01.01-22" → "шнқ 2 01 01 22",
        /// "Oʻlcham" → "o'lcham". An apostrophe is kept only between two letters.
        /// </summary>
        public static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Normalize(NormalizationForm.FormC).ToLowerInvariant().Replace('ё', 'е');
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // ʻ and ʼ are Unicode letters themselves, so they are told apart before the letter test.
                bool apostrophe = Apostrophes.IndexOf(c) >= 0;
                if (apostrophe && i > 0 && i + 1 < s.Length && char.IsLetter(s[i - 1]) && char.IsLetter(s[i + 1])) sb.Append('\'');
                else if (!apostrophe && char.IsLetterOrDigit(c)) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>The words of the normalised text, in order, repeats kept.</summary>
        public static List<string> Tokens(string s)
        {
            return Normalize(s).Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Two normalised words share a root when they are equal, or when both are words of at least
        /// 4 letters and their common beginning is at least 4 letters and leaves at most 2 letters of
        /// the shorter word: "devor" / "devorlar", "стена" / "стены". Words with digits must be equal.
        /// </summary>
        public static bool SameRoot(string a, string b)
        {
            if (a == null || b == null) return false;
            if (a == b) return true;
            if (a.Length < 4 || b.Length < 4 || a.Any(char.IsDigit) || b.Any(char.IsDigit)) return false;
            int p = 0, n = System.Math.Min(a.Length, b.Length);
            while (p < n && a[p] == b[p]) p++;
            return p >= 4 && p >= n - 2;
        }
    }
}
