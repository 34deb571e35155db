/*
 * Derives the stirrup zone length and the support and middle spacing from beam height, clear span
 * and longitudinal bar diameter, by the rule in StirrupRule; all values are in feet.
 */
using Autodesk.Revit.DB.Structure;
using PelraRel.Core;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka;

public partial class BalkaSettings
{
    public void AutoStirrups(
        double height, double clearSpan, double longBarDiameter,
        out double zone, out double supportStep, out double middleStep)
    {
        // mm is one millimetre in feet and sm is ten millimetres.
        double mm = 1d / 304.8, sm = 10 * mm;
        // Without a stirrup bar type an 8 mm stirrup is assumed.
        double stirrupDiameter = StirrupBarType != null ? StirrupBarType.BarNominalDiameter : 8 * mm;

        double effectiveDepth = height - BottomCover - stirrupDiameter - longBarDiameter / 2;
        double density = 50 * mm;
        if (StirrupRule == BalkaStirrupRule.Seismic)
        {
            // For a 600 mm beam with 20 mm bars: zone = max(900, 500) = 900 mm, and the support
            // step passed to FloorTo is min(150, 120, 150) = 120 mm.
            zone = System.Math.Max(1.5 * height, 50 * sm);
            supportStep = BalkaLayout.FloorTo(System.Math.Min(System.Math.Min(height / 4, 6 * longBarDiameter), 15 * sm), density, density);
            middleStep = BalkaLayout.FloorTo(System.Math.Min(height / 2, 30 * sm), density, density);
        }
        else
        {
            // For a 6000 mm clear span the zone is 1500 mm.
            zone = clearSpan / 4;
            supportStep = BalkaLayout.FloorTo(System.Math.Min(0.5 * effectiveDepth, 30 * sm), density, density);
            middleStep = BalkaLayout.FloorTo(System.Math.Min(0.75 * effectiveDepth, 50 * sm), density, density);
        }
        // Keeps the middle spacing from being denser than the spacing near supports.
        if (middleStep < supportStep) middleStep = supportStep;
    }
}
