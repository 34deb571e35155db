using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using PelraRel.ReleaseTrust;

namespace PelraRel.Loader
{
    // Что сказали манифесты уже загруженных версий (root\.trust-policy): это остаётся в силе
    // и после того, как сама версия удалена.
    [DataContract]
    public class TrustPolicy
    {
        [DataMember(Name = "minAllowedVersion", Order = 1)]
        public string MinAllowed { get; set; }

        [DataMember(Name = "revokedVersions", Order = 2)]
        public List<string> Revoked { get; set; }

        private string _path;

        public Version MinAllowedVersion => ReleaseManifest.ParseVersion(MinAllowed);

        public IEnumerable<Version> RevokedVersions =>
            (Revoked ?? new List<string>()).Select(ReleaseManifest.ParseVersion).Where(v => v != null);

        /// <summary>Reads the policy file; a missing or unreadable one gives an empty policy.</summary>
        public static TrustPolicy Load(string path)
        {
            TrustPolicy policy = null;
            try
            {
                if (File.Exists(path))
                    using (var stream = File.OpenRead(path))
                        policy = (TrustPolicy)new DataContractJsonSerializer(typeof(TrustPolicy)).ReadObject(stream);
            }
            catch { }
            policy = policy ?? new TrustPolicy();
            policy._path = path;
            return policy;
        }

        /// <summary>Takes the manifest's revokedVersions into the policy; with retire it also
        /// raises the policy's minAllowedVersion to the manifest's, which retires every older
        /// version for good. The policy is saved at once.</summary>
        public void Absorb(ReleaseManifest manifest, bool retire)
        {
            Revoked = (Revoked ?? new List<string>())
                .Union((manifest.RevokedVersions ?? new List<string>()).Select(ReleaseManifest.ParseVersion)
                    .Where(v => v != null).Select(v => v.ToString()))
                .ToList();
            var min = ReleaseManifest.ParseVersion(manifest.MinAllowedVersion);
            if (retire && min != null && (MinAllowedVersion == null || min > MinAllowedVersion))
                MinAllowed = min.ToString();
            try
            {
                using (var stream = File.Create(_path))
                    new DataContractJsonSerializer(typeof(TrustPolicy)).WriteObject(stream, this);
            }
            catch { }
        }
    }
}
