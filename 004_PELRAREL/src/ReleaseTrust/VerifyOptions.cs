/*
 * Plain fields that hold the inputs of a release verification, including the public keys as XML
 * strings.
 */
using System;

namespace PelraRel.ReleaseTrust;

public sealed class VerifyOptions
{
    public string RevitYear;
    public Version ExpectedVersion;
    public Version LoaderVersion;
    public bool HoldCodeFileLocks;
    public string[] PublicKeysXml;
}
