/*
 * Picks a conventional colour for a Revit piping or duct system type and returns a text rule that
 * says why it was chosen. Match tries the system abbreviation first, then the type name, both
 * through ByCode. Only after that does it look for keywords in the name through ByKeyword. The
 * first non-null colour wins, and null means no rule applied. Before code matching, text is
 * upper-cased and Latin look-alike letters are mapped to Cyrillic, so "T1" and "Т1" are read the
 * same way.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace PelraRel._10_MEP.TizimFiltrlari
{
    /// <summary>
    /// ГОСТ шартли ранглари: қувур тизимлари (В1, В2, К1, К2, Т1–Т4) ва вентиляция (П* — яшил, В* — жигарранг).
    ///
    /// Тизим АББРЕВИАТУРАСИ (масалан «Т1») номдан устунлик қилади, номи ва калит сўзлар эса
    /// фақат заҳира сифатида текширилади.
    /// </summary>
    public static class GostSystemColors
    {
        /// <summary>Revit ТИЗИМ қисқартмаси (деярли ҳар доим «Т1», «П1 КШ», «B1»).</summary>
        public static string Abbreviation(MEPSystemType st)
        {
            // A null type gives an empty string rather than null, so callers can concatenate and
            // compare without extra checks.
            if (st == null) return "";
            try
            {
                // The built-in abbreviation parameter is read first. If it is missing, blank or
                // throws, the Abbreviation property is used instead, and any failure there gives
                // "".
                Parameter p = st.get_Parameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM);
                if (p != null && p.HasValue)
                {
                    string v = p.AsString();
                    if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                }
            }
            catch { }
            try { return (st.Abbreviation ?? "").Trim(); } catch { return ""; }
        }

        /// <summary>
        /// Returns null with an empty rule when nothing matches, and the caller then falls back to
        /// a palette colour. On success the rule is prefixed with the source that matched. For
        /// example, abbreviation "Т1" gives red with the rule "қисқартма «Т1»: Т1 — подача
        /// отопления".
        /// </summary>
        public static Color Match(MEPSystemType st, bool piping, out string rule)
        {
            rule = "";
            if (st == null) return null;

            string abbr = Abbreviation(st);

            // 1) Аввал масъул мослик: ТИЗИМ ҚИСҚАРТМАСИ.
            Color c = ByCode(abbr, piping, out rule);
            // Each ByCode or ByKeyword call resets rule to "" before it tries, so a failed step
            // leaves no stale text for the next one.
            if (c != null) { rule = "қисқартма «" + abbr + "»: " + rule; return c; }

            // 2) Қисқартма бўш бўлса ёки ҳал бўлмаса — номдаги туркумни текширамиз.
            c = ByCode(st.Name, piping, out rule);
            if (c != null) { rule = "ном: " + rule; return c; }

            // 3) Энг охирида — калит сўз заҳира сифатида.
            c = ByKeyword(st.Name, piping, out rule);
            if (c != null) { rule = "ном (калит сўз): " + rule; return c; }

            return null;
        }

        private static string Normalize(string s)
        {
            // Null, empty or blank input becomes "", which ByCode then rejects with its length
            // check.
            if (string.IsNullOrWhiteSpace(s)) return "";
            s = s.Trim().ToUpperInvariant();
            // кирилл/лотин ўхшаш ҳарфларни бириктирамиз.
            var sb = new System.Text.StringBuilder();
            // Only the listed capitals are replaced, and digits, spaces and all other characters
            // pass through. Because the text is already upper-cased, lower-case Latin letters are
            // covered too.
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case 'T': sb.Append('Т'); break;
                    case 'B': sb.Append('В'); break;
                    case 'K': sb.Append('К'); break;
                    case 'A': sb.Append('А'); break;
                    case 'E': sb.Append('Е'); break;
                    case 'O': sb.Append('О'); break;
                    case 'C': sb.Append('С'); break;
                    case 'H': sb.Append('Н'); break;
                    case 'M': sb.Append('М'); break;
                    case 'X': sb.Append('Х'); break;
                    case 'P': sb.Append('Р'); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Абзация бошида: ҲАРФ-ТУРКУМ + рақам («Т1», «В1», «К2», «П1 КШ», «П2»).
        /// «Т1»нинг бошқа ном ичидаги учраши (масалан «ЦИРКУЛáЦИЯ») ишлатилмайди.
        /// </summary>
        private static Color ByCode(string text, bool piping, out string rule)
        {
            rule = "";
            var s = Normalize(text);
            if (s.Length < 2) return null;

            // Trace: "b-2" normalises to "В-2", so ch is 'В'. The '-' is skipped and d becomes
            // '2', which gives the fire-water pink. Only the single digit after the letter and
            // separators is read, so "Т12" is classified as Т1.
            char ch = s[0];
            int i = 1;
            while (i < s.Length && (s[i] == ' ' || s[i] == '.' || s[i] == '-' || s[i] == '_')) i++;
            char d = (i < s.Length && char.IsDigit(s[i])) ? s[i] : '\0';

            if (piping)
            {
                // Piping codes need a digit. When none follows, d stays '\0' and no colour is
                // returned.
                if (d == 0) return null;
                switch (ch)
                {
                    case 'В':
                        if (d == '1') { rule = "В1 — холодная вода"; return new Color(0, 160, 255); }
                        if (d == '2') { rule = "В2 — противопожарный водопровод"; return new Color(255, 0, 128); }
                        break;
                    case 'К':
                        if (d == '1') { rule = "К1 — бытовая канализация"; return new Color(128, 64, 0); }
                        if (d == '2') { rule = "К2 — ливневая канализация"; return new Color(100, 100, 100); }
                        break;
                    case 'Т':
                        if (d == '1') { rule = "Т1 — подача отопления"; return new Color(255, 0, 0); }
                        if (d == '2') { rule = "Т2 — обратка отопления"; return new Color(0, 0, 255); }
                        if (d == '3') { rule = "Т3 — ГВС"; return new Color(255, 128, 0); }
                        if (d == '4') { rule = "Т4 — циркуляция ГВС"; return new Color(255, 192, 0); }
                        break;
                }
                return null;
            }

            // Вентиляция: П — приток, В — вытяжка.
            // Фақат туркум билан бошланадиган «Т-Пневмо» каби нотўғри қатор билан адашмаймиз.
            int j = 0;
            while (j < s.Length && j < 3 && char.IsLetter(s[j])) j++;
            while (j < s.Length && (s[j] == ' ' || s[j] == '.' || s[j] == '-' || s[j] == '_')) j++;
            // Ventilation accepts up to three leading letters, optional separators, then a digit.
            // "П1 КШ" stops at j=1 on '1' and passes. "ПД - 1" reaches j=5 after the separators
            // and fails the j>3 test. "ПДВХ1" stops at j=3 on 'Х', which is not a digit, and
            // fails.
            if (j > 3 || j >= s.Length || !char.IsDigit(s[j])) return null;

            // Only the first letter decides the colour, so a well-formed code that starts with any
            // other letter still returns null.
            if (ch == 'В') { rule = "В — вытяжка"; return new Color(160, 100, 40); }
            if (ch == 'П') { rule = "П — приток"; return new Color(0, 170, 0); }
            return null;
        }

        /// <summary>
        /// Does a case-insensitive ordinal substring test and returns true at the first key found.
        /// With an empty key list it returns false.
        /// </summary>
        private static bool Has(string s, params string[] keys)
        {
            foreach (string k in keys)
                if (s.IndexOf(k, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static Color ByKeyword(string name, bool piping, out string rule)
        {
            rule = "";
            string n = name ?? "";
            if (piping)
            {
                // The order matters. Circulation is tested before ГВС, so "циркуляция ГВС" gets
                // the Т4 colour. Return is tested before supply, so a name containing both gets
                // the return colour.
                if (Has(n, "циркул", "recirc")) { rule = "циркуляция ГВС"; return new Color(255, 192, 0); }
                if (Has(n, "ГВС", "горяч", "Domestic Hot")) { rule = "ГВС"; return new Color(255, 128, 0); }
                if (Has(n, "обрат", "Return")) { rule = "обратка"; return new Color(0, 0, 255); }
                if (Has(n, "подач", "подающ", "Supply")) { rule = "подача"; return new Color(255, 0, 0); }
                if (Has(n, "пожар", "Fire", "Sprinkler", "спринкл")) { rule = "противопожарный"; return new Color(255, 0, 128); }
                if (Has(n, "ливн", "водосток", "Storm")) { rule = "ливневая канализация"; return new Color(100, 100, 100); }
                if (Has(n, "канализ", "Sanitary", "бытов")) { rule = "бытовая канализация"; return new Color(128, 64, 0); }
                if (Has(n, "ХВС", "холодн", "Domestic Cold")) { rule = "холодная вода"; return new Color(0, 160, 255); }
            }
            else
            {
                // Exhaust is tested before supply, so a name containing keywords of both kinds is
                // coloured as exhaust.
                if (Has(n, "вытяж", "Exhaust", "Return Air", "удален")) { rule = "вытяжка"; return new Color(160, 100, 40); }
                if (Has(n, "приток", "приточ", "Supply Air", "подпор")) { rule = "приток"; return new Color(0, 170, 0); }
            }
            return null;
        }
    }
}
