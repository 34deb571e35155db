/*
 * Models the release manifest JSON stored under ManifestFileName, which sits next to
 * SignatureFileName. It holds the product, Revit year, version, channel, version limits, revoked
 * versions and per-file entries. Parse and ToJsonBytes convert between UTF-8 JSON and the object
 * through DataContractJsonSerializer, following the DataMember names and orders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace PelraRel.ReleaseTrust;

[DataContract]
public sealed class ReleaseManifest
{
    public const string FormatV1 = "pelrarel-release-manifest/1";
    public const string ProductRevitPlugin = "PelraRel.Revit";
    public const string ManifestFileName = "pelrarel.manifest.json";
    public const string SignatureFileName = "pelrarel.manifest.sig";

    [DataMember(Name = "format", Order = 1)]
    public string Format { get; set; }

    [DataMember(Name = "productId", Order = 2)]
    public string ProductId { get; set; }

    [DataMember(Name = "revit", Order = 3)]
    public string Revit { get; set; }

    [DataMember(Name = "version", Order = 4)]
    public string Version { get; set; }

    [DataMember(Name = "channel", Order = 5)]
    public string Channel { get; set; }

    [DataMember(Name = "published", Order = 6)]
    public string Published { get; set; }

    [DataMember(Name = "minLoaderVersion", Order = 7)]
    public string MinLoaderVersion { get; set; }

    [DataMember(Name = "minAllowedVersion", Order = 8)]
    public string MinAllowedVersion { get; set; }

    [DataMember(Name = "revokedVersions", Order = 9)]
    public List<string> RevokedVersions { get; set; }

    [DataMember(Name = "files", Order = 10)]
    public List<ReleaseFileEntry> Files { get; set; }

    /// <summary>
    /// Null when Version is missing or does not parse.
    /// </summary>
    public System.Version ParsedVersion => ParseVersion(Version);

    public static System.Version ParseVersion(string text)
    {
        // Null input is treated as empty and surrounding whitespace is trimmed. Text that does not
        // parse gives null instead of throwing.
        if (!System.Version.TryParse((text ?? string.Empty).Trim(), out System.Version parsed))
            return null;
        return Normalize(parsed);
    }

    public static System.Version Normalize(System.Version v)
    {
        if (v == null) return null;
        return new System.Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }

    public static ReleaseManifest Parse(byte[] utf8Json)
    {
        DataContractJsonSerializer serializer = new(typeof(ReleaseManifest));
        using MemoryStream stream = new(utf8Json, false);
        // Malformed JSON makes ReadObject throw. Members absent from the JSON keep their defaults,
        // such as null lists.
        return (ReleaseManifest)serializer.ReadObject(stream);
    }

    public byte[] ToJsonBytes()
    {
        DataContractJsonSerializer serializer = new(typeof(ReleaseManifest));
        using MemoryStream stream = new();
        serializer.WriteObject(stream, this);
        return stream.ToArray();
    }
}
