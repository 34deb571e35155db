using System.Collections.Generic;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka
{
    /// <summary>
    /// Every field is nullable or a reference, so null means "not set" and the value falls back to
    /// a default; a caller cannot tell an explicit default from an omitted one. Lengths and
    /// diameters are in millimetres, not Revit internal feet. TopSplicesMm and BottomSplicesMm may
    /// be null or empty and allow duplicates; nothing here sorts them or checks them against the
    /// beam length, so code that reads them must handle that.
    /// </summary>
    public sealed class BalkaAgentOptions
    {
        /// <summary>Ustki zona bar diametri (mm).</summary>
        public double? TopDiameterMm;
        /// <summary>Ustki zona bar soni.</summary>
        public int? TopCount;
        /// <summary>Pastki zona bar diametri (mm).</summary>
        public double? BottomDiameterMm;
        /// <summary>Pastki zona bar soni.</summary>
        public int? BottomCount;
        /// <summary>Xomut (хомут) diametri (mm).</summary>
        public double? StirrupDiameterMm;
        /// <summary>Xomut oralig'i (asosiy, mm).</summary>
        public double? StirrupSpacingMm;
        /// <summary>Tayanch yaqinidagi xomut oralig'i (mm).</summary>
        public double? StirrupSupportSpacingMm;
        /// <summary>Xomutni kuchaytiradigan zona (mm).</summary>
        public double? StirrupZoneMm;
        /// <summary>Seysmik rejim.</summary>
        public bool? Seismic;
        /// <summary>Tayanch ustidagi qo'shimcha bar diametri (mm).</summary>
        public double? SupportBarDiameterMm;
        /// <summary>Tayanch ustidagi qo'shimcha bar soni.</summary>
        public int? SupportBarCount;
        /// <summary>Yon bar diametri (mm).</summary>
        public double? SideBarDiameterMm;
        /// <summary>Yon barlar qo'shilsinmi.</summary>
        public bool? SideBars;
        /// <summary>Mexanik ulagich ishlatiladimi.</summary>
        public bool? Coupler;
        /// <summary>Beton sinfi.</summary>
        public int? ConcreteClass;
        /// <summary>Oxirida bukilgan chet qismi (крюк) qo'shilsinmi.</summary>
        public bool? EndHooks;
        /// <summary>Varaqlar yaratilsinmi.</summary>
        public bool? CreateSheets;
        /// <summary>Ustki zona bar ulanish joylari, mm.</summary>
        public List<double> TopSplicesMm;
        /// <summary>Pastki zona bar ulanish joylari, mm.</summary>
        public List<double> BottomSplicesMm;
    }
}
