/*
 * Builds a list of Revit family files found under two library folders, the Families folder beside
 * the add-in assembly and PelraRel\Families under the user's application data. It can also find an
 * item's family in a document or load it there. Items are keyed by file name without extension,
 * compared case-insensitively. The assembly folder is scanned first and files are taken in sorted
 * order, so the first file with a given name wins. An item's group is its immediate folder name,
 * or "PelraRel" for files sitting directly in a library folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel.Core.Localization;

namespace PelraRel._11_Metall
{
    /// <summary>
    /// PelraRel оилалар кутубхонаси каталоги: кутубхона папкаларидаги (add-in ёнидаги Families ва
    /// %AppData%\PelraRel\Families) .rfa файллари, ички папка — гуруҳ.
    /// </summary>
    internal sealed class FamilyCatalog
    {
        /// <summary>
        /// Holds both language variants of a text; Value returns the one for the current UI
        /// language.
        /// </summary>
        internal sealed class Text
        {
            public string Uz, Ru;
            public string Value => Lang.Pick(Uz, Ru);
        }

        internal sealed class Item
        {
            /// <summary>
            /// Load fills only Title, Family, GroupTitle and Path. Category, Preview and Desc stay
            /// null and Types stays empty.
            /// </summary>
            public string Title, Family, GroupTitle, Category, Preview, Path;
            public Text Desc;
            public List<string> Types = new List<string>();
        }

        public List<Item> Items = new List<Item>();

        private static IEnumerable<string> Folders()
        {
            // If the assembly's directory comes back null, the path becomes a bare relative
            // "Families".
            yield return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(FamilyCatalog).Assembly.Location) ?? string.Empty, "Families");
            yield return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "Families");
        }

        /// <summary>source — кўрилган папкалар.</summary>
        public static FamilyCatalog Load(out string source)
        {
            var folders = Folders().ToList();
            // Both folders are listed in source even when they do not exist.
            source = string.Join("; ", folders);
            var c = new FamilyCatalog();
            // Missing folders are skipped and subfolders are searched recursively. Names are
            // sorted case-insensitively within each folder so that duplicate resolution is
            // repeatable.
            foreach (string folder in folders.Where(Directory.Exists))
                foreach (string f in Directory.GetFiles(folder, "*.rfa", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    string name = System.IO.Path.GetFileNameWithoutExtension(f);
                    // A later file whose name matches an existing item, in any letter case, is
                    // skipped.
                    if (c.Items.Any(x => string.Equals(x.Family, name, StringComparison.OrdinalIgnoreCase))) continue;
                    string dir = System.IO.Path.GetDirectoryName(f);
                    c.Items.Add(new Item
                    {
                        Title = name,
                        Family = name,
                        GroupTitle = string.Equals(dir.TrimEnd('\\', '/'), folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) ? "PelraRel" : System.IO.Path.GetFileName(dir),
                        Path = f,
                    });
                }
            return c;
        }

        /// <summary>
        /// Matches by family name ignoring case and returns null when the document holds no such
        /// family.
        /// </summary>
        public static Family Find(Document doc, Item item) =>
            new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .FirstOrDefault(f => string.Equals(f.Name, item.Family, StringComparison.OrdinalIgnoreCase));

        /// <summary>Юкланган оила номи loaded рўйхатига қўшилади; юкланмаса null.</summary>
        public static Family LoadItem(Document doc, Item item, List<string> loaded)
        {
            // A missing or empty path returns null without calling Revit.
            if (string.IsNullOrEmpty(item.Path) || !File.Exists(item.Path)) return null;
            // A false result or a null family returns null, and nothing is added to loaded.
            if (!doc.LoadFamily(item.Path, out Family fam) || fam == null) return null;
            loaded.Add(fam.Name);
            return fam;
        }
    }
}
