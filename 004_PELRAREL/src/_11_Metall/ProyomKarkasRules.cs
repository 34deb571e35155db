/*
 * Chooses and prepares Revit family types for the metal framing posts and lintels around wall
 * openings, based on wall thickness in millimetres. The rule tables map a thickness to a family, a
 * base type and a mark. EnsureFamily finds the family in the document or loads it from the
 * library. PostType and LintelType then reuse a type that already matches the thickness, or
 * duplicate the base type and rewrite its thickness, plate and mark parameters. Duplicate and
 * parameter Set change the document, so those two methods must run inside an open transaction.
 * ProyomOpening and ProyomResult carry per-opening data and the run's counters and messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel.Core.Services;

namespace PelraRel._11_Metall
{
    internal static class ProyomKarkasRules
    {
        /// <summary>
        /// Revit stores lengths in internal feet, so a raw value of 0.5 ft reads as 152.4 mm
        /// through Mm, and SetMm divides by the same factor.
        /// </summary>
        internal const double MmPerFt = 304.8;

        internal sealed class PostRule
        {
            public double MaxThicknessMm;
            public string FamilyName, BaseTypeName, BaseMark, LibraryFile;
        }

        internal sealed class LintelRule
        {
            public double MaxThicknessMm;
            public string BaseTypeName, BaseMark;
        }

        /// <summary>
        /// Rows are ordered by ascending MaxThicknessMm because PostFor takes the first row that
        /// fits; the double.MaxValue row catches every thicker wall.
        /// </summary>
        internal static readonly PostRule[] Posts = new[]
        {
            new PostRule { MaxThicknessMm = 150, FamilyName = "Стойки крепления_50х5_R23", BaseTypeName = "Стойка_L63х5_Ст7", BaseMark = "Ст7", LibraryFile = "metall-stoyka-50x5" },
            new PostRule { MaxThicknessMm = 250, FamilyName = "Стойки крепления_63х5_200мм_R23", BaseTypeName = "Стойка_L63х5_Ст5", BaseMark = "Ст5", LibraryFile = "metall-stoyka-63x5-200" },
            new PostRule { MaxThicknessMm = double.MaxValue, FamilyName = "Стойки крепления_63х5_R23", BaseTypeName = "Стойка_L75х5_Ст1", BaseMark = "Ст1", LibraryFile = "metall-stoyka-63x5" }
        };

        internal static readonly LintelRule[] Lintels = new[]
        {
            new LintelRule { MaxThicknessMm = 200, BaseTypeName = "Пм2", BaseMark = "Пм2" },
            new LintelRule { MaxThicknessMm = double.MaxValue, BaseTypeName = "Пм1", BaseMark = "Пм1" },
        };

        internal const string LintelFamily = "Металлическая перемычка_R23";
        internal const string LintelLibraryFile = "metall-peremychka";

        /// <summary>
        /// The 0.5 mm tolerance sends 150.4 mm to the first post rule and 150.6 mm to the second. A
        /// NaN thickness fails every comparison, so First throws InvalidOperationException.
        /// </summary>
        internal static PostRule PostFor(double thicknessMm) { return Posts.First(r => thicknessMm <= r.MaxThicknessMm + 0.5); }
        internal static LintelRule LintelFor(double thicknessMm) { return Lintels.First(r => thicknessMm <= r.MaxThicknessMm + 0.5); }

        /// <summary>
        /// Unlike FindFamily, this comparison is exact and case-sensitive.
        /// </summary>
        internal static bool IsKarkasFamily(string familyName)
        {
            return familyName == LintelFamily
                || Posts.Any(p => p.FamilyName == familyName);
        }

        internal static Family EnsureFamily(Document doc, string familyName, string libraryFile, List<string> notes)
        {
            var existing = FindFamily(doc, familyName);
            if (existing != null) return existing;

            int year;
            // If the version string does not parse, 2024 is assumed. The loop tries versioned
            // files from newest down, so 2026 tries -r2026, -r2025, then -r2024; a year below 2024
            // tries nothing.
            if (!int.TryParse(doc.Application.VersionNumber, System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out year)) year = 2024;
            var attempts = new List<string>();

            for (int v = year; v >= 2024; v--)
            {
                var entry = new FamilyLibrary.Entry
                {
                    File = libraryFile + "-r" + v + ".rfa",
                    FamilyName = familyName,
                    CacheKey = libraryFile + "-r" + v
                };
                // Each attempt gets its own note list: a success passes only its own notes to the
                // caller, while failed attempts are kept so the last one can be quoted in the
                // final message.
                var loadNotes = new List<string>();
                var fam = FamilyLibrary.Load(doc, entry, loadNotes);
                if (fam != null)
                {
                    notes.AddRange(loadNotes);
                    return fam;
                }
                attempts.AddRange(loadNotes);
            }
            // On failure the caller gets null plus a note, and must handle the missing family
            // itself.
            notes.Add("«" + familyName + "» оиласи лойиҳада йўқ ва PelraRel кутубхонасидан олинмади. Оилани «Арматурная сетка» намуна файлидан юкланг." + (attempts.Count > 0 ? " (" + attempts.Last() + ")" : string.Empty));
            return null;
        }

        /// <summary>
        /// Returns the first family whose name matches ignoring case, or null.
        /// </summary>
        internal static Family FindFamily(Document doc, string name)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal static List<FamilySymbol> Symbols(Document doc, Family f)
        {
            return f.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().ToList();
        }

        internal static FamilySymbol PostType(Document doc, Family f, PostRule rule, double tMm, List<string> notes, bool middle = false)
        {
            var all = Symbols(doc, f);
            // middle selects types flagged Тип2 = 1 (middle posts); otherwise only ordinary post
            // types are considered.
            var sameRole = all.Where(s => IsTip2(s) == middle).ToList();
            var tip2Fallback = false;
            // Middle-post types made earlier from an ordinary post carry the "у-" mark; they are found
            // again by their mark but do not count as the family's own middle-post types.
            if (sameRole.Count == 0 || middle && sameRole.All(s => (Str(s, "ADSK_Марка изделия") ?? "").Contains("у-"))) { sameRole = all; tip2Fallback = middle; }
            // Falls back to the first type when the rule's base name is absent; a family with no
            // types makes First throw.
            var baseType = sameRole.FirstOrDefault(x => x.Name == rule.BaseTypeName) ?? sameRole.First();
            var baseMark = Str(baseType, "ADSK_Марка изделия"); if (string.IsNullOrEmpty(baseMark)) baseMark = rule.BaseMark;
            // Base mark "Ст5" and a 199.6 mm wall give "Ст5-200"; when a middle post is built from
            // an ordinary type, the result is "Ст5у-200".
            var mark = baseMark + (tip2Fallback ? "у" : "") + "-" + Round(tMm);
            var angle = Str(baseType, "Тип уголка");
            // A type matches first by mark and role. Outside the fallback case, a type also
            // matches by thickness within 0.5 mm, the same angle type and a non-empty
            // PELRAREL_Заголовок. A type lacking the thickness parameter reads NaN and never
            // matches.
            var exact = (tip2Fallback ? all : sameRole).FirstOrDefault(s => Str(s, "ADSK_Марка изделия") == mark && IsTip2(s) == middle)
                        ?? (tip2Fallback ? null : sameRole.FirstOrDefault(s => Math.Abs(Mm(s, DomesticKarkasParametrization.ParamWallThickness) - tMm) < 0.5
                            && Str(s, "Тип уголка") == angle
                            && !string.IsNullOrEmpty(Str(s, "PELRAREL_Заголовок"))));
            if (exact != null) return exact;
            // If the base name does not contain the base mark, the rounded thickness is appended,
            // as in "Стойка_L63х5_Ст5 200"; otherwise the mark inside the name is replaced.
            var tname = UniqueTypeName(all, baseType.Name.Replace(baseMark, mark) == baseType.Name ? baseType.Name + " " + Round(tMm) : baseType.Name.Replace(baseMark, mark));
            var fs = (FamilySymbol)baseType.Duplicate(tname);
            // The duplicate comes from an ordinary post, so Тип2 is set to 1 to make IsTip2 treat
            // it as a middle post next time.
            if (tip2Fallback)
            {
                var p = fs.LookupParameter("Тип2");
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Integer) p.Set(1);
            }
            SetMm(fs, "Толщина стены", tMm);
            // The plate is 30 mm shorter than the wall but never under 40 mm: 200 gives 170 and 60
            // gives 40. The top angle position is 30 mm wider than the wall.
            var platLen = Math.Max(40, tMm - 30);
            SetMm(fs, "Длина пластины", platLen);
            SetMm(fs, "Ширина положения верхнего уголка", tMm + 30);
            RenameMark(fs, baseMark, mark);
            SetPlateSize(fs, platLen);
            notes.Add("Янги стойка тури: «" + tname + "» (" + mark + ", девор " + Round(tMm) + " мм).");
            return fs;
        }

        /// <summary>
        /// Works like PostType without the middle-post role; the new type is named by the mark
        /// itself, as in "Пм2-180".
        /// </summary>
        internal static FamilySymbol LintelType(Document doc, Family f, LintelRule rule, double tMm, List<string> notes)
        {
            var all = Symbols(doc, f);
            var baseType = all.FirstOrDefault(x => x.Name == rule.BaseTypeName) ?? all.First();
            var baseMark = Str(baseType, "ADSK_Марка изделия"); if (string.IsNullOrEmpty(baseMark)) baseMark = rule.BaseMark;
            var mark = baseMark + "-" + Round(tMm);
            var exact = all.FirstOrDefault(s => Str(s, "ADSK_Марка изделия") == mark)
                        ?? all.FirstOrDefault(s => Math.Abs(Mm(s, DomesticKarkasParametrization.ParamWallThickness) - tMm) < 0.5
                            && !string.IsNullOrEmpty(Str(s, "PELRAREL_Заголовок")));
            if (exact != null) return exact;
            var tname = UniqueTypeName(all, mark);
            var fs = (FamilySymbol)baseType.Duplicate(tname);
            SetMm(fs, "Ширина кладки", tMm);
            RenameMark(fs, baseMark, mark);
            // Lintel plates are 40 mm shorter than the wall, with a 40 mm minimum: 250 gives 210.
            SetPlateSize(fs, Math.Max(40, tMm - 40));
            notes.Add("Янги перемычка тури: «" + tname + "» (девор " + Round(tMm) + " мм).");
            return fs;
        }

        /// <summary>
        /// Both mark parameters receive the new mark outright, while the name and header only have
        /// the old mark substring replaced, so the rest of their text is kept.
        /// </summary>
        private static void RenameMark(FamilySymbol s, string oldMark, string newMark)
        {
            SetStr(s, "ADSK_Марка изделия", newMark);
            SetStr(s, "ADSK_Марка", newMark);
            var n = Str(s, "ADSK_Наименование");
            if (!string.IsNullOrEmpty(n)) SetStr(s, "ADSK_Наименование", n.Replace(oldMark, newMark));
            var t = Str(s, "PELRAREL_Заголовок");
            if (!string.IsNullOrEmpty(t)) SetStr(s, "PELRAREL_Заголовок", t.Replace(oldMark, newMark));
        }

        private static void SetPlateSize(FamilySymbol s, double lengthMm)
        {
            // The first dimension before a Latin or Cyrillic x is kept and the second is replaced:
            // "60х170" with 210 becomes "60x210", always written with a Latin x. An empty value is
            // left as is, and a missing separator uses 60.
            var cur = Str(s, "PELRAREL_Пластина_Размер");
            if (string.IsNullOrEmpty(cur)) return;
            int sep = cur.IndexOfAny(new[] { 'x', 'х', 'X', 'Х' });
            var a = sep > 0 ? cur.Substring(0, sep) : "60";
            SetStr(s, "PELRAREL_Пластина_Размер", a + "x" + Round(lengthMm));
        }

        /// <summary>
        /// Appends " (2)", " (3)" and so on until the name is free, checked only against the list
        /// passed in.
        /// </summary>
        private static string UniqueTypeName(List<FamilySymbol> all, string name)
        {
            var n = name; int k = 2;
            while (all.Any(s => s.Name == n)) { n = name + " (" + k + ")"; k++; }
            return n;
        }

        internal static bool IsTip2(FamilySymbol s)
        {
            var p = s.LookupParameter("Тип2");
            return p != null && p.StorageType == StorageType.Integer && p.AsInteger() == 1;
        }

        /// <summary>
        /// For an instance, the mark is read from its type.
        /// </summary>
        internal static string Mark(Element typeOrInstance)
        {
            return Str(typeOrInstance is FamilyInstance fi ? fi.Symbol : typeOrInstance, "ADSK_Марка изделия");
        }

        internal static double Mm(Element e, string name)
        {
            var p = e?.LookupParameter(name);
            if (p == null || p.StorageType != StorageType.Double) return double.NaN;
            return p.AsDouble() * MmPerFt;
        }

        /// <summary>
        /// A missing, read-only or non-length parameter is skipped without notice.
        /// </summary>
        internal static void SetMm(Element e, string name, double mm)
        {
            var p = e?.LookupParameter(name);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) p.Set(mm / MmPerFt);
        }

        /// <summary>
        /// Non-text parameters return their formatted display string; a missing parameter returns
        /// null.
        /// </summary>
        internal static string Str(Element e, string name)
        {
            var p = e?.LookupParameter(name);
            if (p == null) return null;
            return p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
        }

        internal static void SetStr(Element e, string name, string v)
        {
            var p = e?.LookupParameter(name);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) p.Set(v);
        }

        /// <summary>
        /// Unlike Mm, length parameters come back in raw internal feet. Integers are returned as
        /// is, and text is parsed with a comma treated as a decimal point. A missing or unparsable
        /// value gives 0.
        /// </summary>
        internal static double Dbl(Element e, string name)
        {
            var p = e?.LookupParameter(name);
            if (p == null) return 0;
            if (p.StorageType == StorageType.Double) return p.AsDouble();
            if (p.StorageType == StorageType.Integer) return p.AsInteger();
            double d;
            var s = (p.AsString() ?? "").Replace(',', '.');
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        /// <summary>
        /// Math.Round rounds halves to even, so 150.5 gives "150" and 151.5 gives "152". Invariant
        /// culture keeps the digits free of locale formatting.
        /// </summary>
        internal static string Round(double mm) { return Math.Round(mm).ToString("0", System.Globalization.CultureInfo.InvariantCulture); }
    }
    internal sealed class ProyomOpening
    {
        public FamilyInstance Insert;
        public Wall Wall;
        public XYZ Origin;
        public XYZ Dir;
        public double U0, U1, HeadZ, SillZ;
        public bool IsWindow;
        public double BaseZ;
        public double ThicknessMm;
    }

    /// <summary>
    /// The lists start non-null, so callers can add to them directly.
    /// </summary>
    internal sealed class ProyomResult
    {
        public int Openings, Posts, Lintels, Sills, MiddlePosts, Replaced;
        public List<string> Notes = new List<string>();
        public List<string> Errors = new List<string>();
        public List<ElementId> Created = new List<ElementId>();
    }
}
