/*
 * Describes one release file by its path, SHA-256 hash and byte size, serialized under the JSON
 * names path, sha256 and size.
 */
using System.Runtime.Serialization;

namespace PelraRel.ReleaseTrust;

[DataContract]
public sealed class ReleaseFileEntry
{
    [DataMember(Name = "path", Order = 1)]
    public string Path { get; set; }

    [DataMember(Name = "sha256", Order = 2)]
    public string Sha256 { get; set; }

    [DataMember(Name = "size", Order = 3)]
    public long Size { get; set; }
}
