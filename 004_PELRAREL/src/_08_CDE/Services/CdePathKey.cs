using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PelraRel._08_CDE.Services
{
    /// <summary>
    /// Fayl yo'li → solishtirish kaliti: to'liq yo'l, oxiridagi "\" yo'q, kichik harf,
    /// tarmoq diski (Z:) bo'lsa — UNC yo'li bilan (inson va Revit bitta joyni turlicha eslaydi).
    /// </summary>
    public static class CdePathKey
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        public static string Canonical(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            string full;
            // If GetFullPath rejects the path, the trimmed input is still used, so the key is
            // never lost, only left less normalised.
            try { full = Path.GetFullPath(path.Trim()); }
            catch { full = path.Trim(); }
            // Only a drive-letter path can be a mapped network drive; UNC and relative inputs skip
            // the lookup.
            if (full.Length >= 2 && full[1] == ':' && char.IsLetter(full[0]))
            {
                try
                {
                    var sb = new StringBuilder(512);
                    int len = sb.Capacity;
                    // A zero return with text means the drive is mapped. For example
                    // "Z:\proj\a.rvt" with Z: mapped to "\\srv\share" becomes
                    // "\\srv\share\proj\a.rvt".
                    if (WNetGetConnection(full.Substring(0, 2), sb, ref len) == 0 && sb.Length > 0)
                        full = sb.ToString().TrimEnd('\\') + full.Substring(2);
                }
                catch { }
            }
            // The trailing backslash and case are removed last, so "C:\Dir\" and "c:\dir" give the
            // same key.
            return full.TrimEnd('\\').ToLowerInvariant();
        }
    }
}
