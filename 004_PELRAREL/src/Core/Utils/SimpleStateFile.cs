using System;
using System.IO;
using System.Text;
using PelraRel.Core.Storage;

namespace PelraRel.Core.Utils
{
    /// <summary>
    /// Settings kept between runs as "Name=Value" lines (the SettingsCodec format) in
    /// %AppData%\PelraRel\State.
    /// </summary>
    public static class SimpleStateFile
    {
        public static string PathOf(string fileName) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "State", fileName);

        /// <summary>Null when the file does not exist.</summary>
        public static T Load<T>(string path) where T : class, new()
        {
            if (!File.Exists(path)) return null;
            var t = new T();
            SettingsCodec.Read(t, File.ReadAllText(path, Encoding.UTF8), null);
            return t;
        }

        public static void Save(object state, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, SettingsCodec.Write(state), new UTF8Encoding(false));
        }
    }
}
