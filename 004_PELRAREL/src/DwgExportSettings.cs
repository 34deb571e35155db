using System.Collections.Generic;

namespace PelraRel
{
    /// <summary>
    /// What ModelSpaceDwgExporter exports and where; an empty SheetNumbers list means every sheet.
    /// </summary>
    public class DwgExportSettings
    {
        public string OutputFolder { get; set; }

        public IList<string> SheetNumbers { get; set; } = new List<string>();

        public string FileName { get; set; }

        public double ScaleDenominator { get; set; } = 100.0;

        public double DimTextHeight { get; set; } = DwgDimTextPref.Default;
    }

    /// <summary>
    /// One exported sheet DWG and its title block bounds in millimetres.
    /// </summary>
    public class DwgSheetExportInfo
    {
        public string SheetNumber { get; set; }

        public string SheetName { get; set; }

        public string DwgPath { get; set; }

        public bool HasTitleBlock { get; set; }

        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }

        public double Width => MaxX - MinX;

        public double Height => MaxY - MinY;
    }
}
