using System;
using System.IO;
using System.Text;

namespace PelraRel._08_CDE.Services
{
    /// <summary>Охирги уланган CDE сервер манзили ва логин (пароль сақланмайди), фойдаланувчи AppData'сида.</summary>
    public static class CdeConnectionSettings
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "CDE", "connection.txt");

        public static string Server => Read(0);
        public static string UserName => Read(1);

        public static void Save(string server, string userName)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, new[] { server ?? "", userName ?? "" }, new UTF8Encoding(false));
            }
            catch { }
        }

        private static string Read(int line)
        {
            try
            {
                if (!File.Exists(FilePath)) return "";
                string[] lines = File.ReadAllLines(FilePath, Encoding.UTF8);
                return lines.Length > line ? lines[line].Trim() : "";
            }
            catch { return ""; }
        }
    }
}
