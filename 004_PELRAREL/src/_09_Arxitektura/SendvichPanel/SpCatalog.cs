using System;
using System.Globalization;

namespace PelraRel._09_Arxitektura.SendvichPanel;

/// <summary>
/// Девор сэндвич-панеллари каталоги (МП ТСП-Z, минерал пахта): обозначение, гуруҳ номи,
/// 1 м² масса ва таянчлар орасидаги энг катта масофа — панел қалинлиги бўйича.
/// </summary>
internal static class SpCatalog
{
    /// <summary>Икки қоплама: 0,5 мм пўлат, 7850 кг/м³.</summary>
    private const double FacesKgM2 = 2 * 0.5 / 1000 * 7850;

    /// <summary>Минерал пахта зичлиги, кг/м³.</summary>
    private const double CoreKgM3 = 115;

    // {панел қалинлиги, мм; таянчлар орасидаги энг катта масофа, мм}
    private static readonly int[,] Spans = { { 50, 3000 }, { 80, 3500 }, { 100, 4000 }, { 120, 4500 }, { 150, 5000 }, { 200, 6000 }, { 250, 6500 }, { 300, 7000 } };

    public static double MaxSupportSpanMm(double thickMm)
    {
        // Thinner than the first row takes the first span; thicker than the last takes the last.
        for (int i = Spans.GetLength(0) - 1; i >= 0; i--)
            if (thickMm + 0.5 >= Spans[i, 0]) return Spans[i, 1];
        return Spans[0, 1];
    }

    public static double MassPerM2(double thickMm) => Math.Round(FacesKgM2 + CoreKgM3 * thickMm / 1000, 2);

    public static string GroupName(double thickMm) =>
        "Панели стеновые трёхслойные МП ТСП-Z, t=" + Mm(thickMm) + " мм";

    public static string Designation(double lengthMm, double widthMm, double thickMm) =>
        "МП ТСП-Z-" + Mm(thickMm) + "-" + Mm(widthMm) + "-" + Mm(lengthMm);

    internal static string Mm(double v) => Math.Round(v).ToString(CultureInfo.InvariantCulture);
}
