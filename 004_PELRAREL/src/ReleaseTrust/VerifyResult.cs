/*
 * Reports the outcome of a verification and owns the file streams kept open as locks, which
 * Dispose closes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PelraRel.ReleaseTrust;

public sealed class VerifyResult : IDisposable
{
    public bool Ok { get; internal set; }

    public string Reason { get; internal set; }

    public ReleaseManifest Manifest { get; internal set; }

    public List<FileStream> Locks { get; } = new();

    /// <summary>
    /// Closes any locks already held by the partial result, then returns a new result with no
    /// manifest and no locks.
    /// </summary>
    internal static VerifyResult Fail(string reason, VerifyResult @partial = null)
    {
        @partial?.Dispose();
        return new VerifyResult { Ok = false, Reason = reason };
    }

    public void Dispose()
    {
        // An exception from one stream is ignored so that the remaining streams still get closed.
        foreach (FileStream stream in Locks)
        {
            try
            {
                stream.Dispose();
            }
            catch
            {
            }
        }

        Locks.Clear();
    }
}
