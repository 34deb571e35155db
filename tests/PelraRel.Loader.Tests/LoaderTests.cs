/*
 * Tests of the release loader. Releases builds signed release folders with a test key;
 * LoaderAppTests runs LoaderApp.OnStartup on a version folder of such releases; TrustTests calls
 * ReleaseVerifier, TrustPolicy and CandidateSelector directly. A release is a folder named by its
 * version that holds PelraRel.dll, a manifest giving each file's size and SHA-256, and a base64
 * RSA signature of the manifest bytes. CandidateSelector.PublicKeysXml is shared static state: one
 * startup test swaps the test key in and restores it, while the other leaves it alone so the
 * release's signature is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using PelraRel.Loader;
using PelraRel.ReleaseTrust;
using Xunit;

namespace PelraRel.Loader.Tests
{
    // Release folders signed with the tests' own key (the program keeps only the key it holds).
    internal static class Releases
    {
        public static readonly RSA Key = RSA.Create(2048);
        public static string[] Keys => new[] { Key.ToXmlString(false) };
        /// <summary>
        /// The test application built into the testapp folder; its OnStartup sets the AppDomain
        /// flag that the startup test reads.
        /// </summary>
        public static byte[] AppDll => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "testapp", "PelraRel.dll"));

        public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelrarel-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Returns the folder root/version. dll defaults to the test application, edit can change
        /// the manifest before it is signed, and key replaces the test key to give a foreign
        /// signature.
        /// </summary>
        public static string Make(string root, string version, string revit, byte[] dll = null, Action<ReleaseManifest> edit = null, RSA key = null)
        {
            var dir = Directory.CreateDirectory(Path.Combine(root, version)).FullName;
            dll = dll ?? AppDll;
            File.WriteAllBytes(Path.Combine(dir, "PelraRel.dll"), dll);
            var manifest = new ReleaseManifest
            {
                Format = ReleaseManifest.FormatV1, ProductId = ReleaseManifest.ProductRevitPlugin, Revit = revit, Version = version,
                Files = new List<ReleaseFileEntry> { new() { Path = "PelraRel.dll", Size = dll.Length, Sha256 = Convert.ToHexString(SHA256.HashData(dll)) } }
            };
            edit?.Invoke(manifest);
            // The signature covers these exact bytes, so any later change to the manifest file,
            // even one added space, breaks it.
            var json = manifest.ToJsonBytes();
            File.WriteAllBytes(Path.Combine(dir, ReleaseManifest.ManifestFileName), json);
            File.WriteAllText(Path.Combine(dir, ReleaseManifest.SignatureFileName),
                Convert.ToBase64String((key ?? Key).SignData(json, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
            return dir;
        }
    }

    public class LoaderAppTests
    {
        private static (UIControlledApplication app, string root) Session()
        {
            var app = new UIControlledApplication(new ControlledApplication());
            // A fresh XDG_CONFIG_HOME moves SpecialFolder.ApplicationData into an empty temp
            // folder, so each session gets its own R<year> version folder with no releases left
            // from earlier tests.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Releases.Temp());
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PelraRel", "Versions", "R" + app.ControlledApplication.VersionNumber);
            Directory.CreateDirectory(root);
            return (app, root);
        }

        [Fact]
        public void StartsNewestGoodRelease_MarksBadOnes_CleansUp()
        {
            var (app, root) = Session();
            var year = app.ControlledApplication.VersionNumber;
            // Bytes appended after signing make 7.0 fail its size check, so the newest folder
            // cannot be started.
            var tampered = Releases.Make(root, "7.0", year);
            File.AppendAllText(Path.Combine(tampered, "PelraRel.dll"), "x");
            var crashed = Releases.Make(root, "6.0", year);
            // A leftover .starting marker makes the loader mark 6.0 as .bad and remove the marker.
            File.WriteAllText(Path.Combine(crashed, ".starting"), "");
            // 5.0 ships the Revit API assembly as PelraRel.dll; its manifest matches, yet it holds
            // no application, and the test expects it to be marked .bad.
            var noApp = Releases.Make(root, "5.0", year, File.ReadAllBytes(typeof(Result).Assembly.Location));
            // 4.0 is the expected winner; its manifest revokes 3.0 and sets the minimum to 2.0,
            // and the loader writes both into .trust-policy.
            var good = Releases.Make(root, "4.0", year, edit: m => { m.RevokedVersions = new List<string> { "3.0" }; m.MinAllowedVersion = "2.0"; });
            var revoked = Releases.Make(root, "3.0", year);
            var kept = Releases.Make(root, "2.5", year);
            var old = Releases.Make(root, "2.0", year);
            var tmp = Directory.CreateDirectory(Path.Combine(root, "8.0.tmp1")).FullName;

            var held = CandidateSelector.PublicKeysXml;
            CandidateSelector.PublicKeysXml = Releases.Keys;
            var loader = new LoaderApp();
            // The finally restores the program's keys even if OnStartup throws, so later tests see
            // the real key set.
            try { Assert.Equal(Result.Succeeded, loader.OnStartup(app)); }
            finally { CandidateSelector.PublicKeysXml = held; }

            Assert.Equal("4.0.0.0", AppDomain.CurrentDomain.GetData(LoaderApp.LoadedVersionKey));
            Assert.Equal(true, AppDomain.CurrentDomain.GetData("PelraRel.TestApp.Started"));
            Assert.True(File.Exists(Path.Combine(crashed, ".bad")));
            Assert.False(File.Exists(Path.Combine(crashed, ".starting")));
            Assert.True(File.Exists(Path.Combine(noApp, ".bad")));
            Assert.False(File.Exists(Path.Combine(good, ".starting")));
            // Folders of rejected releases are kept, while revoked 3.0, 2.0 and the .tmp folder
            // are removed and 2.5 stays.
            Assert.All(new[] { tampered, crashed, noApp, good, kept }, d => Assert.True(Directory.Exists(d), d));
            Assert.All(new[] { revoked, old, tmp }, d => Assert.False(Directory.Exists(d), d));
            var policy = TrustPolicy.Load(Path.Combine(root, ".trust-policy"));
            Assert.Equal(new Version(2, 0, 0, 0), policy.MinAllowedVersion);
            Assert.Contains(new Version(3, 0, 0, 0), policy.RevokedVersions);
            Assert.Equal(Result.Succeeded, loader.OnShutdown(app));
        }

        [Fact]
        public void ReleaseSignedWithAnotherKey_IsNotStarted()
        {
            var (app, root) = Session();
            var dir = Releases.Make(root, "9.0", app.ControlledApplication.VersionNumber);

            // The program's own keys do not match Releases.Key, so no release starts, the log
            // names the signature and the folder stays where it is.
            Assert.Equal(Result.Failed, new LoaderApp().OnStartup(app));
            Assert.Contains("signature", File.ReadAllText(Path.Combine(root, "loader.log")));
            Assert.True(Directory.Exists(dir));
        }
    }

    public class TrustTests
    {
        /// <summary>
        /// Options for Revit 2025 and loader 1.0 that trust the test key; version is the version
        /// the folder must declare.
        /// </summary>
        private static VerifyOptions Options(string version, bool hold = false) => new()
        {
            RevitYear = "2025", ExpectedVersion = Version.Parse(version), LoaderVersion = new Version(1, 0), HoldCodeFileLocks = hold, PublicKeysXml = Releases.Keys
        };

        [Fact]
        public void Verify_HoldsCodeFileLocks_AndRejectsEachFault()
        {
            var root = Releases.Temp();
            using (var ok = ReleaseVerifier.Verify(Releases.Make(root, "1.0", "2025"), Options("1.0", hold: true)))
            {
                Assert.True(ok.Ok, ok.Reason);
                // A verified release holds one lock for each listed code file, here only
                // PelraRel.dll, until it is disposed; the using then disposes it a second time.
                Assert.Single(ok.Locks);
                ok.Dispose();
                Assert.Empty(ok.Locks);
            }

            // Each fault pairs a word expected in the reason with a folder maker and the version
            // to expect: a foreign key, an edited manifest, a longer dll, one flipped bit at the
            // same size, a listed file that is absent, a loader minimum of 1.1 above 1.0, Revit
            // 2024 instead of 2025, and folder 2.7 checked as 2.8.
            var faults = new (string reason, Func<string> make, string version)[]
            {
                ("signature", () => Releases.Make(root, "2.0", "2025", key: RSA.Create(2048)), "2.0"),
                ("signature", () => { var d = Releases.Make(root, "2.1", "2025"); File.AppendAllText(Path.Combine(d, ReleaseManifest.ManifestFileName), " "); return d; }, "2.1"),
                ("size", () => { var d = Releases.Make(root, "2.2", "2025"); File.AppendAllText(Path.Combine(d, "PelraRel.dll"), "x"); return d; }, "2.2"),
                ("SHA-256", () => { var d = Releases.Make(root, "2.3", "2025"); var p = Path.Combine(d, "PelraRel.dll"); var b = File.ReadAllBytes(p); b[^1] ^= 1; File.WriteAllBytes(p, b); return d; }, "2.3"),
                ("missing.dll", () => Releases.Make(root, "2.4", "2025", edit: m => m.Files.Add(new ReleaseFileEntry { Path = "missing.dll", Sha256 = "00", Size = 1 })), "2.4"),
                ("needs loader", () => Releases.Make(root, "2.5", "2025", edit: m => m.MinLoaderVersion = "1.1"), "2.5"),
                ("Revit", () => Releases.Make(root, "2.6", "2024"), "2.6"),
                ("version", () => Releases.Make(root, "2.7", "2025"), "2.8"),
            };
            foreach (var (reason, make, version) in faults)
            {
                var r = ReleaseVerifier.Verify(make(), Options(version, hold: true));
                Assert.False(r.Ok);
                Assert.Contains(reason, r.Reason);
                Assert.Empty(r.Locks);
            }
        }

        [Fact]
        public void PolicyOfEarlierStart_RetiresAndRevokes_NewestFirst()
        {
            var root = Releases.Temp();
            // 1.0 to 4.0 are ordinary releases; 5.0 asks for loader 9.0 and so cannot be picked
            // with loader 1.0.
            foreach (var v in new[] { "1.0", "2.0", "3.0", "4.0" }) Releases.Make(root, v, "2025");
            Releases.Make(root, "5.0", "2025", edit: m => m.MinLoaderVersion = "9.0");

            var path = Path.Combine(root, ".trust-policy");
            var retiring = new ReleaseManifest { MinAllowedVersion = "2.0", RevokedVersions = new List<string> { "3.0" } };
            // Absorbing minimum 4.0 with retire false does not bar 2.0, as the ranking below
            // shows. The retire true absorb sets minimum 2.0 and revokes 3.0, so 1.0, 3.0 and 5.0
            // drop out and 4.0 and 2.0 remain.
            TrustPolicy.Load(path).Absorb(new ReleaseManifest { MinAllowedVersion = "4.0" }, retire: false);
            TrustPolicy.Load(path).Absorb(retiring, retire: true);

            var candidates = CandidateSelector.FindCandidates(root, null, null);
            var ranked = CandidateSelector.VerifyAndSelect(candidates, "2025", new Version(1, 0), TrustPolicy.Load(path), null, Releases.Keys);
            Assert.Equal(new[] { "4.0.0.0", "2.0.0.0" }, ranked.Select(c => c.Version.ToString()));
            // Excluded candidates carry no verification. Ranked ones keep their locks, so the
            // caller must dispose each of them, as the last line does.
            Assert.All(candidates.Except(ranked), c => Assert.Null(c.Verification));
            Assert.All(ranked, c => Assert.NotEmpty(c.Verification.Locks));
            candidates.ForEach(c => c.Verification?.Dispose());
        }
    }
}
