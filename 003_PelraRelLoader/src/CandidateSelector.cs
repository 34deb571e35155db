using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PelraRel.Core.Licensing;
using PelraRel.ReleaseTrust;

namespace PelraRel.Loader
{
    // Находит папки версий и оставляет только проверенные: подпись манифеста, файлы, год Revit,
    // версия загрузчика, затем minAllowedVersion и revokedVersions; самая новая первой.
    public static class CandidateSelector
    {
        public const string DllName = "PelraRel.dll";

        // Keys used when the caller hands in none: the public key the code already holds.
        internal static string[] PublicKeysXml = { LicenseConfig.PublicKeyXml };

        /// <summary>Folders of root named as a version that hold PelraRel.dll and no `.bad`
        /// mark, then the bundled copy (its version is the assembly's own).</summary>
        public static List<Candidate> FindCandidates(string root, string bundledDir, Action<string> log)
        {
            var list = new List<Candidate>();
            try
            {
                foreach (var dir in Directory.GetDirectories(root))
                {
                    var version = ReleaseManifest.ParseVersion(Path.GetFileName(dir));
                    var dll = Path.Combine(dir, DllName);
                    if (version == null || !File.Exists(dll)) continue;
                    if (File.Exists(Path.Combine(dir, ".bad")))
                    {
                        log?.Invoke($"Бузилган деб белгиланган, ўтказилди: {dir}");
                        continue;
                    }
                    list.Add(new Candidate { Folder = dir, DllPath = dll, Version = version });
                }
            }
            catch (Exception ex) { log?.Invoke($"Версиялар папкаси ўқилмади {root}: {ex.Message}"); }

            var bundledDll = bundledDir == null ? null : Path.Combine(bundledDir, DllName);
            if (bundledDll != null && File.Exists(bundledDll))
            {
                try
                {
                    list.Add(new Candidate
                    {
                        Folder = bundledDir, DllPath = bundledDll, IsBundled = true,
                        Version = ReleaseManifest.Normalize(AssemblyName.GetAssemblyName(bundledDll).Version)
                    });
                }
                catch (Exception ex) { log?.Invoke($"Ўрнатилган нусха ўқилмади {bundledDll}: {ex.Message}"); }
            }
            return list;
        }

        /// <summary>Verifies every candidate (its file locks stay in Candidate.Verification) and
        /// returns those that pass, newest first. A version below the highest minAllowedVersion
        /// or listed in revokedVersions of any verified manifest or of the trust policy is left
        /// out. publicKeysXml null means the keys the loader holds.</summary>
        public static List<Candidate> VerifyAndSelect(List<Candidate> candidates, string revitYear, Version loaderVersion,
            TrustPolicy policy, Action<string> log, string[] publicKeysXml)
        {
            foreach (var cand in candidates)
            {
                var result = ReleaseVerifier.Verify(cand.Folder, new VerifyOptions
                {
                    RevitYear = revitYear,
                    ExpectedVersion = cand.Version,
                    LoaderVersion = loaderVersion,
                    HoldCodeFileLocks = true,
                    PublicKeysXml = publicKeysXml ?? PublicKeysXml
                });
                if (result.Ok && !result.Manifest.Files.Any(f => string.Equals(f.Path, DllName, StringComparison.OrdinalIgnoreCase)))
                    result = VerifyResult.Fail(DllName + " is not listed in the manifest", result);
                if (!result.Ok)
                {
                    log?.Invoke($"Рад этилди {cand}: {result.Reason}");
                    continue;
                }
                cand.Verification = result;
            }

            var verified = candidates.Where(c => c.Verification != null).ToList();
            var floor = policy?.MinAllowedVersion;
            var revoked = new HashSet<Version>(policy?.RevokedVersions ?? Enumerable.Empty<Version>());
            foreach (var manifest in verified.Select(c => c.Verification.Manifest))
            {
                var min = ReleaseManifest.ParseVersion(manifest.MinAllowedVersion);
                if (min != null && (floor == null || min > floor)) floor = min;
                foreach (var v in manifest.RevokedVersions ?? new List<string>())
                    if (ReleaseManifest.ParseVersion(v) is Version parsed) revoked.Add(parsed);
            }

            var ranked = new List<Candidate>();
            foreach (var cand in verified.OrderByDescending(c => c.Version).ThenBy(c => c.IsBundled))
            {
                var reason = revoked.Contains(cand.Version) ? "бекор қилинган (revoked)"
                    : floor != null && cand.Version < floor ? $"рухсат этилган энг кичик версия {floor}"
                    : null;
                if (reason == null)
                {
                    ranked.Add(cand);
                    continue;
                }
                log?.Invoke($"Рад этилди {cand}: {reason}");
                cand.Verification.Dispose();
                cand.Verification = null;
            }
            return ranked;
        }
    }
}
