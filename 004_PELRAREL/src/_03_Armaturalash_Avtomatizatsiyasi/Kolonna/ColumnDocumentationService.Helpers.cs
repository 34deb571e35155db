using System;
using System.Globalization;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;

public partial class ColumnDocumentationService
{
    /// <summary>Millimetres to Revit internal feet.</summary>
    private static double Mm(double mm) => mm / 304.8;

    /// <summary>Internal feet as whole millimetres, for notes.</summary>
    private static string ToMm(double feet) => Math.Round(feet * 304.8).ToString(CultureInfo.InvariantCulture);

    /// <summary>A null text contains nothing.</summary>
    private static bool ContainsIgnoreCase(string text, string part) =>
        text != null && part != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
}
