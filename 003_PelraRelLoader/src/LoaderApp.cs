/*
 * Picks one plugin build and starts it inside the running Revit session, choosing from
 * per-Revit-release version folders under the user's application data or from a bundled folder
 * next to the loader. OnStartup first flags folders whose previous start never finished, then
 * lifts one kind of false bad flag. It gathers candidates and checks them against a stored trust
 * policy, then walks the ranked list: a throwaway probe load, a real load, and the inner
 * application's OnStartup guarded by a .starting marker. Only one candidate ever gets a real load
 * per session. The winner's verification object stays alive in a static field until OnShutdown,
 * every other one is disposed, and old folders are pruned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using PelraRel.ReleaseTrust;

namespace PelraRel.Loader
{
    // Загрузчик: запускает в этой же сессии самую новую проверенную сборку
    // из %AppData%\PelraRel\Versions\R{год}\{версия}\.
    public class LoaderApp : IExternalApplication
    {
        /// <summary>
        /// These keys are published as AppDomain data, so code running in the same domain can read
        /// the versions root, the loaded plugin version and the loader version.
        /// </summary>
        public const string VersionsRootKey = "PelraRel.Loader.VersionsRoot";
        public const string LoadedVersionKey = "PelraRel.Loader.LoadedVersion";
        public const string LoaderVersionKey = "PelraRel.Loader.Version";

        private const string MainType = "PelraRel.App";
        /// <summary>
        /// Cap on verified folders that Cleanup keeps. The current folder counts toward the cap but
        /// is kept even past it.
        /// </summary>
        private const int KeepVersions = 2;

        private IExternalApplication _inner;
        private string _root;
        private string _year;
        /// <summary>
        /// Holds the winning candidate's disposable verification result from a successful start
        /// until OnShutdown disposes it.
        /// </summary>
        private static VerifyResult _activeLocks;

        public Result OnStartup(UIControlledApplication application)
        {
            // The Revit version number becomes part of the root folder name, so each Revit release
            // has its own version set.
            _year = application.ControlledApplication.VersionNumber;
            _root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PelraRel", "Versions", "R" + _year);
            // A failure here is ignored, because every later directory scan sits inside its own
            // try block.
            try { Directory.CreateDirectory(_root); } catch { }

            AppDomain.CurrentDomain.SetData(VersionsRootKey, _root);
            AppDomain.CurrentDomain.SetData(LoaderVersionKey, LoaderVersion.ToString());

            // Both passes run before candidates are gathered, so .bad flags are already settled
            // when selection reads the folders.
            MarkCrashedStarts();
            ClearFalseBadMarks();

            var candidates = CandidateSelector.FindCandidates(_root, BundledDir, Log);
            if (candidates.Count == 0)
            {
                Log("PelraRel.dll топилмади.");
                TaskDialog.Show("PelraRel", "PelraRel плагини файллари топилмади. Плагинни plugin-vendor.example сайтидан қайта ўрнатинг.");
                return Result.Failed;
            }

            var policy = TrustPolicy.Load(Path.Combine(_root, ".trust-policy"));
            // Candidates that fail verification drop out of the returned list. Verification
            // objects left on candidates are disposed in the finally block below.
            var ranked = CandidateSelector.VerifyAndSelect(candidates, _year, LoaderVersion, policy, Log, null);
            if (ranked.Count == 0)
            {
                Log($"Ишончли версия топилмади ({candidates.Count} та номзод рад этилди).");
                TaskDialog.Show("PelraRel",
                    "PelraRel хавфсизлик текширувидан ўтмади: плагин файллари ўзгартирилган, бузилган ёки имзосиз.\n" +
                    "Хавфсизлик учун плагин юкланмади.\n\n" +
                    "PelraRel'ни plugin-vendor.example сайтидан қайта ўрнатинг. Такрорланса, қуйидаги лог файлини бизга юборинг:\n" + LogPath);
                return Result.Failed;
            }

            // Once any real load has been attempted, the next candidate is not loaded. Instead the
            // user is told to restart Revit, so a session gets at most one LoadFrom of the plugin.
            bool anyAttempted = false;
            try
            {
                foreach (var cand in ranked)
            {
                if (anyAttempted)
                {
                    Log($"Ўтказилди (Revit қайта очилганда юкланади): {cand}");
                    TaskDialog.Show("PelraRel",
                        "PelraRel'нинг янги версияси бу Revit'да ишламади ва ўчирилди.\n" +
                        "Revit'ни қайта очинг — олдинги ишлайдиган версия юкланади.\nЛог: " + LogPath);
                    return Result.Failed;
                }

                // A null result means go ahead. Only image or type-load failures come back as a
                // reason, and those mark the folder bad and move on to the next candidate without
                // counting as an attempt.
                var bad = Probe(cand.DllPath);
                if (bad != null)
                {
                    Log($"Текширувдан ўтмади {cand}: {bad}");
                    MarkBad(cand, bad);
                    continue;
                }

                IExternalApplication inner;
                try
                {
                    // The flag is set before LoadFrom, so even a load that throws blocks every
                    // later candidate in this session.
                    anyAttempted = true;
                    var assembly = System.Reflection.Assembly.LoadFrom(cand.DllPath);
                    var type = assembly.GetType(MainType, throwOnError: true);
                    inner = (IExternalApplication)Activator.CreateInstance(type);
                }
                catch (Exception ex)
                {
                    Log($"Юклаб бўлмади {cand}: {Describe(ex)}");
                    MarkBad(cand, ex.GetBaseException().Message);
                    continue;
                }

                // A bundled candidate gets a null marker path, which makes both TryWrite and
                // TryDelete do nothing.
                var marker = cand.IsBundled ? null : Path.Combine(cand.Folder, ".starting");
                TryWrite(marker, DateTime.UtcNow.ToString("o"));
                Result result;
                // If Revit dies inside the inner OnStartup, the marker survives, and
                // MarkCrashedStarts turns it into a .bad flag in the next session.
                try { result = inner.OnStartup(application); }
                catch (Exception ex)
                {
                    Log($"OnStartup хатоси {cand}: {Describe(ex)}");
                    MarkBad(cand, ex.GetBaseException().Message);
                    TryDelete(marker);
                    // After the inner OnStartup throws, the method returns instead of trying the
                    // next candidate.
                    return Result.Failed;
                }
                TryDelete(marker);

                if (result != Result.Succeeded)
                {
                    Log($"OnStartup {result} қайтарди: {cand}");
                    MarkBad(cand, "OnStartup " + result);
                    return result;
                }

                _inner = inner;
                // Ownership moves to the static field. Nulling the candidate's reference keeps the
                // finally block from disposing the winner's verification.
                _activeLocks = cand.Verification;
                cand.Verification = null;
                policy.Absorb(_activeLocks.Manifest, retire: true);
                AppDomain.CurrentDomain.SetData(LoadedVersionKey, cand.Version.ToString());
                Log($"Юкланди (имзо ва {_activeLocks.Manifest.Files.Count} та файл хеши текширилди) {cand}");
                // The ranked list is passed as the set of folders that passed verification in this
                // session.
                Cleanup(cand, ranked);
                return Result.Succeeded;
            }
            }
            finally
            {
                // The finally block runs on every return path, including the successful one, and
                // disposes each verification object still attached to a losing candidate.
                foreach (var cand in candidates)
                    if (cand.Verification != null)
                    {
                        cand.Verification.Dispose();
                        cand.Verification = null;
                    }
            }

            // Execution reaches here when the probe rejected every ranked candidate, or when
            // loading the last one threw.
            TaskDialog.Show("PelraRel", "PelraRel плагинини ишга тушириб бўлмади. Revit'ни қайта очинг; такрорланса — плагинни қайта ўрнатинг.\nЛог: " + LogPath);
            return Result.Failed;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Exceptions from the inner OnShutdown are swallowed and reported as success. The held
            // verification is disposed whatever happens.
            try { return _inner == null ? Result.Succeeded : _inner.OnShutdown(application); }
            catch { return Result.Succeeded; }
            finally
            {
                try { _activeLocks?.Dispose(); } catch { }
                _activeLocks = null;
            }
        }

        private static Version LoaderVersion => typeof(LoaderApp).Assembly.GetName().Version;

        /// <summary>
        /// The DLL is loaded from a stream into a collectible load context, with sibling DLLs from
        /// the same folder used as dependencies. The code checks that the main type resolves and
        /// then unloads the context.
        /// </summary>
        private static string Probe(string dllPath)
        {
            System.Runtime.Loader.AssemblyLoadContext ctx = null;
            try
            {
                ctx = new System.Runtime.Loader.AssemblyLoadContext("PelraRel.Probe", isCollectible: true);
                var dir = Path.GetDirectoryName(dllPath);
                ctx.Resolving += (context, name) =>
                {
                    var sibling = Path.Combine(dir, name.Name + ".dll");
                    return File.Exists(sibling) ? context.LoadFromAssemblyPath(sibling) : null;
                };
                System.Reflection.Assembly asm;
                // The share flags let other code modify or delete the file while the probe holds
                // it open.
                using (var stream = new FileStream(dllPath, FileMode.Open, FileAccess.Read,
                                                   FileShare.ReadWrite | FileShare.Delete))
                    asm = ctx.LoadFromStream(stream);
                asm.GetType(MainType, throwOnError: true);
                return null;
            }
            catch (Exception ex)
            {
                var msg = ex.GetBaseException().Message;
                // Only these failures count as a broken build. Any other exception, such as a
                // dependency that cannot be found, returns null and leaves the decision to the
                // real load.
                return msg.IndexOf("Enclosing type", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex is BadImageFormatException || ex is TypeLoadException
                    ? msg : null;
            }
            finally { try { ctx?.Unload(); } catch { } }
        }

        /// <summary>Снимает ложную пометку .bad, оставленную ошибкой
        /// «same name is already loaded».</summary>
        private void ClearFalseBadMarks()
        {
            try
            {
                // Only .bad files whose text contains the phrase are removed. Crash flags written
                // just before carry other text, so they stay.
                foreach (var dir in Directory.GetDirectories(_root))
                {
                    var bad = Path.Combine(dir, ".bad");
                    if (File.Exists(bad)
                        && File.ReadAllText(bad).IndexOf("same name is already loaded", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        TryDelete(bad);
                        Log($"Нотўғри «бузилган» белгиси олинди: {dir}");
                    }
                }
            }
            catch { }
        }

        private static string BundledDir
        {
            get
            {
                try
                {
                    // Any failure here yields null, and null means there is no bundled folder.
                    return Path.Combine(Path.GetDirectoryName(typeof(LoaderApp).Assembly.Location), "PelraRel");
                }
                catch { return null; }
            }
        }

        /// <summary>crash-маркер: папка с `.starting`, оставшийся от предыдущей сессии,
        /// означает, что Revit был закрыт во время запуска этой сборки — ставим `.bad`
        /// и пишем в лог.</summary>
        private void MarkCrashedStarts()
        {
            try
            {
                // A .starting file left in a folder means its last start never reached the point
                // that deletes the marker. The folder is flagged .bad and the marker is removed,
                // so each crash is recorded once.
                foreach (var dir in Directory.GetDirectories(_root))
                {
                    var marker = Path.Combine(dir, ".starting");
                    if (!File.Exists(marker)) continue;
                    TryWrite(Path.Combine(dir, ".bad"), "Олдинги ишга тушишда Revit ёпилиб қолди.");
                    TryDelete(marker);
                    Log($"Бузилган деб белгиланди (crash): {dir}");
                }
            }
            catch { }
        }

        private static void MarkBad(Candidate c, string reason)
        {
            // The bundled folder is never flagged, so files next to the loader stay usable as a
            // candidate.
            if (c.IsBundled) return;
            TryWrite(Path.Combine(c.Folder, ".bad"), reason);
        }

        private void Cleanup(Candidate current, List<Candidate> allowed)
        {
            try
            {
                // Full paths are compared case-insensitively, and bundled candidates are excluded
                // because they never live under the root.
                var allowedDirs = new HashSet<string>(
                    allowed.Where(a => !a.IsBundled).Select(a => Path.GetFullPath(a.Folder)),
                    StringComparer.OrdinalIgnoreCase);
                // Subfolders whose names do not parse as a version are skipped and never deleted
                // here. Newest-first order makes the cap keep the highest versions.
                var dirs = Directory.GetDirectories(_root)
                    .Select(d => new { Dir = d, V = ReleaseManifest.ParseVersion(Path.GetFileName(d)) })
                    .Where(x => x.V != null)
                    .OrderByDescending(x => x.V)
                    .ToList();

                int kept = 0;
                foreach (var d in dirs)
                {
                    bool isCurrent = !current.IsBundled &&
                        string.Equals(Path.GetFullPath(d.Dir), Path.GetFullPath(current.Folder), StringComparison.OrdinalIgnoreCase);
                    bool verifiedAllowed = allowedDirs.Contains(Path.GetFullPath(d.Dir)) &&
                        !File.Exists(Path.Combine(d.Dir, ".bad"));
                    // Worked example with verified folders 5, 4, 3 and 2 and current folder 4: 5
                    // is kept (kept=1), 4 is kept as current (kept=2), and 3 and 2 are deleted. An
                    // unverified folder 6 would be left and logged, while an unverified folder 3
                    // would be deleted.
                    if (isCurrent || (verifiedAllowed && kept < KeepVersions))
                    {
                        kept++;
                    }
                    else if (d.V > current.Version)
                    {
                        // Unverified higher folders are deliberately dormant.
                        if (!verifiedAllowed) Log($"Ишончсиз юқори версия папкаси қолдирилди (юкланмайди): {d.Dir}");
                    }
                    else
                    {
                        try { Directory.Delete(d.Dir, true); } catch { }
                    }
                }

                // Temporary folders are removed whatever their age. Download archives are removed
                // only after a day without writes.
                foreach (var t in Directory.GetDirectories(_root, "*.tmp*"))
                {
                    try { Directory.Delete(t, true); } catch { }
                }
                foreach (var z in Directory.GetFiles(_root, "*.download.zip"))
                {
                    try { if (File.GetLastWriteTimeUtc(z) < DateTime.UtcNow.AddDays(-1)) File.Delete(z); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Falls back to the temp folder while the root is still unset.
        /// </summary>
        private string LogPath => Path.Combine(_root ?? Path.GetTempPath(), "loader.log");

        private static string Describe(Exception ex)
        {
            var msg = ex.GetBaseException();
            return msg.GetType().Name + ": " + msg.Message;
        }

        private void Log(string text)
        {
            try
            {
                var file = LogPath;
                // Once the log grows past 512 KiB it is deleted and started afresh, with no
                // rotation.
                if (File.Exists(file) && new FileInfo(file).Length > 512 * 1024) File.Delete(file);
                File.AppendAllText(file,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  [loader {LoaderVersion}]  {text}{Environment.NewLine}");
            }
            catch { }
        }

        private static void TryWrite(string path, string text)
        {
            if (path == null) return;
            // A null path is skipped and null text is written as an empty file. Write errors are
            // swallowed.
            try { File.WriteAllText(path, text ?? string.Empty); } catch { }
        }

        private static void TryDelete(string path)
        {
            if (path == null) return;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
