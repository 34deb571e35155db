/*
 * Stores one number, a DWG export text size, in a text file in the user's roaming application data
 * folder.
 */
namespace PelraRel
{
    using System;
    using System.Globalization;
    using System.IO;

    internal static class DwgDimTextPref
    {
        public const double Default = 3.5;

        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "dwg_export_dimtext.txt");

        public static double Load()
        {
            try
            {
                // The text must parse with invariant culture and lie from 0 to 20 inclusive;
                // otherwise, or on any read error, Default is returned. For example, "2,5" does
                // not parse and gives 3.5.
                if (File.Exists(FilePath)
                    && double.TryParse(File.ReadAllText(FilePath).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                    && value >= 0d && value <= 20d)
                    return value;
            }
            catch
            {
            }
            return Default;
        }

        /// <summary>
        /// Save does not check the range, so a saved 25 loads back as 3.5; write failures are
        /// silently ignored.
        /// </summary>
        public static void Save(double value)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, value.ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
            }
        }
    }
}
