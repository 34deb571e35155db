using System;
using System.IO;
using System.Threading.Tasks;

namespace PelraRel.Core.Updates
{
    /// <summary>The versions sent with reports and usage counts.</summary>
    public static class UpdateManager
    {
        public static Version CurrentVersion => typeof(UpdateManager).Assembly.GetName().Version;

        /// <summary>Revit's year, read off its API assembly (version 25 is Revit 2025).</summary>
        public static string RevitYear
        {
            get
            {
                int major = typeof(Autodesk.Revit.DB.Document).Assembly.GetName().Version.Major;
                return major >= 17 && major < 100 ? (2000 + major).ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            }
        }
    }

    /// <summary>
    /// Keeps the update notifier that ships beside the add-in (its Notifier folder) copied to
    /// %AppData%\PelraRel\Notifier, where it runs apart from Revit. Nothing is copied when the folder
    /// is not shipped or the copy is current.
    /// </summary>
    public static class NotifierDeploy
    {
        public static void EnsureInBackground()
        {
            string source = Path.Combine(Path.GetDirectoryName(typeof(NotifierDeploy).Assembly.Location) ?? string.Empty, "Notifier");
            if (!Directory.Exists(source)) return;
            string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "Notifier");
            Task.Run(() =>
            {
                try
                {
                    foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                    {
                        string dest = Path.Combine(target, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, '/'));
                        if (File.Exists(dest) && File.GetLastWriteTimeUtc(dest) >= File.GetLastWriteTimeUtc(file)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        File.Copy(file, dest, true);
                    }
                }
                catch (Exception ex) { Feedback.CrashReporter.Report("NotifierDeploy", ex, "startup", false); }
            });
        }
    }
}
