/*
 * User settings for the LIRA import, stored through SimpleStateFile under a fixed file name. They
 * cover the file path, coordinate unit and offsets, matching tolerance, candidate bar and mesh
 * diameters and steps kept as text, minimum diameters and stirrup details. Load and Save swallow
 * all errors, so a broken state file gives defaults and a failed save is silent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelraRel.Core.Utils;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit
{
    public class LiraSettings
    {
        public string FilePath { get; set; } = string.Empty;
        public string CoordUnit { get; set; } = "m"; // m | cm | mm
        public string DefaultAreaUnit { get; set; } = "cm2";
        public double ToleranceMm { get; set; } = 150.0;
        /// <summary>
        /// These list settings are plain text, turned into sorted numbers by ParseList.
        /// </summary>
        public string BarDiameters { get; set; } = "12,14,16,18,20,22,25,28,32";
        public string MeshDiameters { get; set; } = "8,10,12,14,16,18,20,22,25";
        public string MeshSteps { get; set; } = "200,150,100";
        public double OffsetXMm { get; set; }
        public double OffsetYMm { get; set; }
        public double OffsetZMm { get; set; }
        public double MinColumnDiameterMm { get; set; } = 16.0;

        public double MinBeamDiameterMm { get; set; } = 12.0;

        public double StirrupDiameterMm { get; set; } = 8.0;

        public int StirrupLegs { get; set; } = 2;

        public LiraSettings Clone()
        {
            // A shallow copy; every property is a string or a value type, so the copy shares no
            // mutable state with the original.
            return (LiraSettings)MemberwiseClone();
        }

        /// <summary>
        /// Splits on comma, semicolon or space, keeps only positive numbers, removes duplicates and
        /// sorts in ascending order; "20, 12;12 -4" gives [12, 20].
        /// </summary>
        public static List<double> ParseList(string text)
        {
            List<double> list = new List<double>();
            foreach (string part in (text ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double value;
                if (double.TryParse(part.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0)
                    list.Add(value);
            }
            return list.Distinct().OrderBy(x => x).ToList();
        }

        // Координата бирлигидан мм га кўпайтирувчи: m=1000, cm=10, mm=1.
        public double CoordFactorToMm
        {
            get
            {
                // A null or unknown unit falls back to metres (1000); a value such as " CM "
                // matches cm after trimming and lower-casing.
                switch ((CoordUnit ?? "m").Trim().ToLowerInvariant())
                {
                    case "mm": return 1.0;
                    case "cm": return 10.0;
                    default: return 1000.0;
                }
            }
        }

        private static string StatePath =>
            SimpleStateFile.PathOf("LiraRevit.txt");

        public static LiraSettings Load()
        {
            try
            {
                // A null result from the state file also gives default settings.
                return SimpleStateFile.Load<LiraSettings>(StatePath) ?? new LiraSettings();
            }
            catch { return new LiraSettings(); }
        }

        public void Save()
        {
            try
            {
                SimpleStateFile.Save(this, StatePath);
            }
            catch { }
        }
    }
}
