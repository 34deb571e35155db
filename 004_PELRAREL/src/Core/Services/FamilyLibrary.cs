using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel.Core.Services
{
    /// <summary>
    /// PelraRel's own families (.rfa), shipped in the Families folder beside the add-in or kept in
    /// %AppData%\PelraRel\Families. Load takes the family from the project when it is there already,
    /// otherwise loads the file; what went wrong is added to the notes.
    /// </summary>
    public static class FamilyLibrary
    {
        public sealed class Entry
        {
            public string File { get; set; }
            public string FamilyName { get; set; }
            /// <summary>Name under which a copy is kept in %AppData%\PelraRel\Families.</summary>
            public string CacheKey { get; set; }
        }

        public static readonly Entry CouplerStandard = new Entry { File = "PelraRel_Coupler.rfa", FamilyName = "PelraRel_Coupler", CacheKey = "PelraRel_Coupler" };

        public static readonly Entry CouplerTransition = new Entry { File = "PelraRel_Coupler_Transition.rfa", FamilyName = "PelraRel_Coupler_Transition", CacheKey = "PelraRel_Coupler_Transition" };

        private static IEnumerable<string> Folders()
        {
            yield return Path.Combine(Path.GetDirectoryName(typeof(FamilyLibrary).Assembly.Location) ?? string.Empty, "Families");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "Families");
        }

        public static Family Load(Document doc, Entry entry, List<string> notes)
        {
            var existing = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .FirstOrDefault(f => string.Equals(f.Name, entry.FamilyName, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;

            foreach (string folder in Folders())
            {
                foreach (string name in new[] { entry.File, string.IsNullOrEmpty(entry.CacheKey) ? null : entry.CacheKey + ".rfa" })
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    string path = Path.Combine(folder, name);
                    if (!System.IO.File.Exists(path)) continue;
                    try
                    {
                        if (doc.LoadFamily(path, out Family family) && family != null) return family;
                        notes?.Add("«" + entry.FamilyName + "» оиласи юкланмади: " + path);
                    }
                    catch (Exception ex)
                    {
                        notes?.Add("«" + entry.FamilyName + "» оиласи юкланмади: " + ex.Message);
                    }
                }
            }
            notes?.Add("«" + entry.FamilyName + "» оиласи PelraRel кутубхонасида йўқ (" + entry.File + ").");
            return null;
        }
    }
}
