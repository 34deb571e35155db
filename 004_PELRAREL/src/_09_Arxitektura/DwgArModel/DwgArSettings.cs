/*
 * Stores these import options as key=value lines in a UTF-8 text file under the user's application
 * data folder. Load starts from the field defaults and overwrites only the fields whose names
 * match a key in the file. Save writes back every public instance field except KrLinked. Booleans
 * are written as 1 or 0, and doubles use the invariant culture, so the file reads the same under
 * any locale. Both methods swallow every exception: Load then returns whatever it parsed before
 * the failure, and a failed Save is silent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PelraRel._09_Arxitektura.DwgArModel
{
    public sealed class DwgArSettings
    {
        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "DwgArModel.txt");

        /// <summary>
        /// Field names are the keys in the file, so after a rename the old key is skipped and the
        /// default is kept.
        /// </summary>
        public bool Levels = true, Grids = true, Walls = true, Openings = true, Curtains = true, Columns = true;
        public bool Floors = true, Roof = true, Rooms = true, Tags = true, Stairs = true, Album = true;
        public double SlabMm = 200, WindowSillMm = 900;
        /// <summary>
        /// NonSerialized has no effect on this reflection-based format: Save skips this field by
        /// name, but Load would still set it if its key were present.
        /// </summary>
        [NonSerialized] public bool KrLinked;

        public static DwgArSettings Load()
        {
            var s = new DwgArSettings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (var line in File.ReadAllLines(FilePath, System.Text.Encoding.UTF8))
                {
                    // The key is the exact, case-sensitive text before the first '=', so a value
                    // may itself contain '='. Only "1" reads as true, and an unparsable double
                    // keeps its default.
                    int n = line.IndexOf('=');
                    if (n <= 0) continue;
                    string key = line.Substring(0, n), v = line.Substring(n + 1);
                    var f = typeof(DwgArSettings).GetField(key);
                    if (f == null) continue;
                    if (f.FieldType == typeof(bool)) f.SetValue(s, v == "1");
                    else if (f.FieldType == typeof(double) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) f.SetValue(s, d);
                }
            }
            catch { }
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The value conversion handles only bool and double, so every saved field must be
                // one of those types.
                var lines = typeof(DwgArSettings).GetFields().Where(f => !f.IsStatic && f.Name != "KrLinked")
                    .Select(f => f.Name + "=" + (f.FieldType == typeof(bool) ? ((bool)f.GetValue(this) ? "1" : "0") : ((double)f.GetValue(this)).ToString(CultureInfo.InvariantCulture)));
                File.WriteAllLines(FilePath, lines, System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }
}
