/*
 * Locates the DWG behind a Revit import instance, turns it into DXF text and hands it to the DXF
 * reader. ResolvePath tries the stored external reference, then the path memory, then a few user
 * folders; Ask is the manual fallback, and both Ask and Remember feed the same memory file. Load
 * accepts a DXF directly, or a fresh DXF lying next to the DWG, or else converts the DWG with an
 * external console tool into a per-user cache folder. Parsed documents are kept in an in-memory
 * cache keyed by path and write time, while converted files persist on disk between sessions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel
{
    /// <summary>
    /// Ускунанинг DWG файлини топиш ва DXF матнини олиш. DWG — ихчам, тузилган (бинар)
    /// формат: матнини Revit ўзи бермайди. Шунинг учун DWG → DXF (ASCII, очиқ формат)
    /// бир марталик ўзгартирилади (AutoCAD Core Console ёки ODA File Converter орқали)
    /// ва кейин ишчи DXF ўқувчисига берилади.
    ///
    /// Файлни топиш тартиби: (1) Manage → External Files рўйхатидаги асл йўл;
    /// (2) аввал танланган йўллар хотираси (%APPDATA%\PelraRel\DwgPaths.txt);
    /// (3) жорий лойиҳа папкаси, Стол усти, Ҳужжатлар, Downloads'даги шу номли файл.
    /// Топилмаса — файл <see cref="Ask"/> орқали сўралади ва хотирага олинади.
    /// </summary>
    public static class DwgTextSource
    {
        /// <summary>Ускунанинг DWG файли (Revit'да IsExternalFileReference бўлса ҳам локал DWG).</summary>
        public static string ResolvePath(Document doc, ImportInstance imp)
        {
            // The type id is used both for the external-reference lookup and for the type element
            // whose name becomes the file name to search for.
            if (imp == null) return null;
            var typeId = imp.GetTypeId();

            // (1) Revit External Files: сақланган абсолют йўл
            try
            {
                // Any failure in the external-reference branch is swallowed, so the name-based
                // search below still runs.
                if (ExternalFileUtils.IsExternalFileReference(doc, typeId))
                {
                    var er = ExternalFileUtils.GetExternalFileReference(doc, typeId);
                    var abs = ModelPathUtils.ConvertModelPathToUserVisiblePath(er.GetAbsolutePath());
                    if (File.Exists(abs)) return abs;
                }
            }
            catch { /* эскирган/снимкали DWG'да External Reference бўлмаслиги мумкин */ }

            // With no usable type name there is nothing to search for, so null is returned and the
            // caller is expected to fall back to Ask.
            var name = doc.GetElement(typeId)?.Name ?? "";
            if (name.Length == 0) return null;
            if (!name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) name += ".dwg";

            // (2) хотира (avvalgi tanlovlar)
            var remembered = Remembered(name);
            // A remembered path wins over the folder search, so a file the user picked once is
            // reused even if another copy sits on the Desktop.
            if (remembered != null) return remembered;

            // (3) қидирув: лойиҳа папкаси яқини, стол усти, Ҳужжатлар, Downloads
            var dirs = new List<string>();
            // Each folder lookup has its own try so that one failing lookup does not drop the
            // others.
            try { if (!string.IsNullOrEmpty(doc.PathName)) dirs.Add(Path.GetDirectoryName(doc.PathName)); } catch { }
            foreach (var sf in new[] { Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments })
                try { dirs.Add(Environment.GetFolderPath(sf)); } catch { }
            try { dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")); } catch { }
            // Folders are tried in insertion order, so the project folder is checked first and
            // Downloads last.
            foreach (var d in dirs.Where(Directory.Exists))
            {
                var p = Path.Combine(d, name);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>Файл топилмаганда — киритувчи DWG'ни сўраймиз ва хотирага оламиз.</summary>
        public static string Ask(string hintName = null)
        {
            using (var d = new OpenFileDialog())
            {
                d.Title = "PelraRel — DWG / DXF" + (string.IsNullOrEmpty(hintName) ? "" : " («" + hintName + "»)");
                d.Filter = "AutoCAD (*.dwg;*.dxf)|*.dwg;*.dxf";
                d.FileName = hintName ?? "";
                // On cancel nothing is remembered and null is returned.
                if (d.ShowDialog() != DialogResult.OK) return null;
                Remember(d.FileName);
                return d.FileName;
            }
        }

        // ---------------- DWG йўл хотираси (%APPDATA%\PelraRel\DwgPaths.txt) ----------------

        static string MemoryFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PelraRel", "DwgPaths.txt");
            }
        }

        static string Remembered(string fileName)
        {
            try
            {
                if (!File.Exists(MemoryFile)) return null;
                // Lines are scanned newest first, so the latest path with a matching file name
                // that still exists is returned; stale entries are skipped, not removed.
                foreach (var l in Enumerable.Reverse(File.ReadAllLines(MemoryFile, Encoding.UTF8)))
                    if (string.Equals(Path.GetFileName(l), fileName, StringComparison.OrdinalIgnoreCase)
                        && File.Exists(l)) return l;
            }
            catch { }
            return null;
        }

        public static void Remember(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(MemoryFile));
                var lines = File.Exists(MemoryFile) ? File.ReadAllLines(MemoryFile, Encoding.UTF8).ToList()
                                                    : new List<string>();
                // Removing an existing copy before appending moves a re-chosen path to the end,
                // which makes it the newest entry for Remembered.
                lines.RemoveAll(l => string.Equals(l, path, StringComparison.OrdinalIgnoreCase));
                lines.Add(path);
                // Only the last 50 entries are written; with 53 lines, Skip(3) drops the three
                // oldest.
                File.WriteAllLines(MemoryFile, lines.Skip(System.Math.Max(0, lines.Count - 50)), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Shared across calls and guarded by locking on itself; Load clears it before each insert,
        /// so it holds at most one parsed document.
        /// </summary>
        static readonly Dictionary<string, DxfDocument> Cache = new Dictionary<string, DxfDocument>(StringComparer.OrdinalIgnoreCase);

        /// <summary>DWG → DXF матнига айлантириб, ишчи DXF ўқувчисига (вақт бўйича кэшланади).</summary>
        public static DxfDocument Load(string path, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { error = "DWG файли топилмади"; return null; }
            // The write time is part of the key, so editing the file on disk produces a new key
            // and forces a reload.
            string key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
            lock (Cache) { if (Cache.TryGetValue(key, out var hit)) return hit; }

            // A path already ending in .dxf is read as is; otherwise a sibling DXF is preferred
            // over running a converter.
            string dxf = path.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)
                ? path
                : (SiblingDxf(path) ?? Convert(path, out error));
            // When conversion fails, error has already been set by Convert.
            if (dxf == null) return null;
            DxfDocument doc;
            try { doc = DxfReader.Read(dxf); }
            catch (Exception ex) { error = "DXF ўқилмади: " + ex.Message; return null; }
            // Reading happens outside the lock, so two threads may parse the same file; the later
            // insert simply replaces the earlier one.
            lock (Cache) { Cache.Clear(); Cache[key] = doc; }
            return doc;
        }

        /// <summary>Адашиб DWG дейилганда — ёнида ўша номли тайёр DXF бўлса (у DWG'дан янги) шуни олиш.</summary>
        static string SiblingDxf(string dwg)
        {
            var dxf = Path.ChangeExtension(dwg, ".dxf");
            // A DXF counts as current if it was written no more than one minute before the DWG:
            // DWG at 10:00:00 and DXF at 09:59:30 passes, DXF at 09:58:00 does not.
            return File.Exists(dxf) && File.GetLastWriteTimeUtc(dxf) >= File.GetLastWriteTimeUtc(dwg).AddMinutes(-1)
                ? dxf : null;
        }

        static string CacheDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PelraRel", "DwgText");
            }
        }

        static string Hash(string s)
        {
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").Substring(0, 16);
        }

        /// <summary>DWG'ни DXF матнига ўгиради (бир марталик; кейин кэшдан олинади).</summary>
        static string Convert(string dwg, out string error)
        {
            error = null;
            Directory.CreateDirectory(CacheDir);
            // Lowercasing the path makes the key independent of path casing, and the write ticks
            // make an edited DWG produce a new cache file.
            string key = Hash(dwg.ToLowerInvariant() + "|" + File.GetLastWriteTimeUtc(dwg).Ticks);
            string cached = Path.Combine(CacheDir, key + ".dxf");
            // An empty leftover file is not trusted and triggers a fresh conversion.
            if (File.Exists(cached) && new FileInfo(cached).Length > 0) return cached;

            string work = Path.Combine(CacheDir, key);
            Directory.CreateDirectory(work);
            string src = Path.Combine(work, "in.dwg");
            // The input is copied under a fixed name so both converters can be pointed at in.dwg
            // inside the work folder.
            File.Copy(dwg, src, true);

            // (1) AutoCAD Core Console: скрипт орқали DXFOUT
            string accore = FindAccore();
            if (accore != null)
            {
                string outDxf = Path.Combine(work, "in.dxf");
                string scr = Path.Combine(work, "dxf.scr");
                // The output path is written with forward slashes inside the quoted script
                // argument; the file is saved without a byte-order mark.
                File.WriteAllText(scr, "_.FILEDIA 0\n_.DXFOUT \"" + outDxf.Replace('\\', '/') + "\" _V 2013 16\n",
                    new UTF8Encoding(false));
                // Success needs both a finished process and a non-empty output file, since Run
                // reports only that the process ended in time.
                if (Run(accore, "/i \"" + src + "\" /s \"" + scr + "\" /l en-US", work, 300)
                    && File.Exists(outDxf) && new FileInfo(outDxf).Length > 0)
                {
                    File.Copy(outDxf, cached, true);
                    TryDelete(work);
                    return cached;
                }
            }

            // (2) ODA File Converter
            string out2 = FindOda();
            if (out2 != null)
            {
                string outroot = Path.Combine(work, "out");
                Directory.CreateDirectory(outroot);
                // The second converter is tried only when the first is missing or produced no
                // usable file; it writes into a separate out folder.
                if (Run(out2, "\"" + work + "\" \"" + outroot + "\" ACAD2018 DXF 0 1 \"in.dwg\"", work, 300))
                {
                    string got = Path.Combine(outroot, "in.dxf");
                    if (File.Exists(got))
                    {
                        File.Copy(got, cached, true);
                        TryDelete(work);
                        return cached;
                    }
                }
            }

            // The work folder is removed on failure as well, while the cache folder itself
            // remains.
            TryDelete(work);
            error = "DWG ёзувларини ўқиш учун DXF керак: AutoCAD'да DWG'ни очиб «Сохранить как → DXF» қилинг (DWG ёнига, шу ном билан) ёки бепул ODA File Converter'ни ўрнатинг — кейин қайта уриниб кўринг.";
            return null;
        }

        /// <summary>Жараённи ойнасиз ишга тушириб, берилган вақт (сония) ичида тугашини кутади; вақти ўтса тўхтатилади.</summary>
        static bool Run(string exe, string args, string dir, int seconds)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = dir,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (var p = Process.Start(psi))
                {
                    // On timeout the process is killed and false is returned; any exception,
                    // including a failed start, also yields false.
                    if (!p.WaitForExit(seconds * 1000)) { try { p.Kill(); } catch { } return false; }
                    return true;
                }
            }
            catch { return false; }
        }

        static void TryDelete(string dir) { try { Directory.Delete(dir, true); } catch { } }

        static string FindAccore()
        {
            // Distinct drops the literal folder when it equals the Program Files path reported by
            // the system.
            foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"C:\Program Files" }.Distinct())
            {
                var root = Path.Combine(pf, "Autodesk");
                if (!Directory.Exists(root)) continue;
                // Directories are sorted by name in descending order, so the lexically largest
                // matching folder that holds the executable is picked.
                foreach (var dir in Directory.GetDirectories(root, "AutoCAD*").OrderByDescending(x => x))
                {
                    var p = Path.Combine(dir, "accoreconsole.exe");
                    if (File.Exists(p)) return p;
                }
            }
            return null;
        }

        static string FindOda()
        {
            // Empty folder paths are filtered out before Distinct, so a system without a 32-bit
            // Program Files path does not cause a search under a relative path.
            foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                       Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }.Where(x => !string.IsNullOrEmpty(x)).Distinct())
            {
                var root = Path.Combine(pf, "ODA");
                if (!Directory.Exists(root)) continue;
                foreach (var dir in Directory.GetDirectories(root, "ODAFileConverter*").OrderByDescending(x => x))
                {
                    var p = Path.Combine(dir, "ODAFileConverter.exe");
                    if (File.Exists(p)) return p;
                }
            }
            return null;
        }
    }
}
