namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

/// <summary>DWG қават: pol sath, label (+0.000) va view nomi. ViewFloors — shu view nomi ostidagi qavatlar soni.</summary>
public sealed class DwgFloor
{
    public double ElevationMm;                 // pol yuzasi sathi, mm
    /// <summary>
    /// Zero and positive levels get a leading "+" and the value is shown in metres with three
    /// decimals. For example, 3000 becomes "+3.000" and -450 becomes "-0.450".
    /// </summary>
    public string Label => (ElevationMm >= 0 ? "+" : "")
        + (ElevationMm / 1000.0).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
    public string View;                        // view nomi
    public int ViewFloors;                     // shu view nomi ostidagi qavatlar soni
}
