using System;
using System.IO;

namespace PelraRel.Knowledge.Tests
{
    // A pack folder of its own in the temp directory, removed after the test.
    sealed class Pack : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pelrarel-pack-" + Guid.NewGuid().ToString("N"));
        public Pack() { Directory.CreateDirectory(Path.Combine(Dir, "norms")); }
        public Pack With(string relPath, string text) { File.WriteAllText(Path.Combine(Dir, relPath), text); return this; }
        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }
}
