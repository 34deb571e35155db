/*
 * Holds a fixed catalogue of truss marks from series 1.460.3-23.98, each with a span, tube sizes
 * for the top chord, bottom chord, support diagonal and other diagonals, a flange thickness and a
 * mass. Apply turns a chosen mark into truss settings and derives the geometry from it. The
 * support axis height is the outer support height minus half the summed chord depths, and the
 * ridge adds a 1:10 slope over half the span. The panel count comes from 1500 mm panels, and tube
 * sizes become tube family type names.
 */
using System;
using System.Globalization;

namespace PelraRel._11_Metall;

/// <summary>
/// One catalogue row; each size is a tube string of three numbers in millimetres as read by Dims,
/// whose first number serves as the chord depth.
/// </summary>
public sealed class FermaSeriesMark
{
    public string Mark;
    public double SpanMm;     // мм
    public string Top;
    public string Bottom;
    public string SupportDiag;
    public string Diag;
    public double BottomFlangeT; // мм
    public double MassKg;

    /// <summary>
    /// The label shows the span in metres and the part of the mark after its last hyphen; for
    /// example, ФС-18-2,2 gives L=18 м and q=2,2, and a mark without a hyphen appears whole as q.
    /// </summary>
    public override string ToString() => Mark + "  (L=" + (SpanMm / 1000.0).ToString("0", CultureInfo.InvariantCulture) +
                                         " м, q=" + Mark.Substring(Mark.LastIndexOf('-') + 1) + " тс/м)";
}

public static class FermaSeries
{
    public const string Code = "1.460.3-23.98";
    public const string TubeFamily = "ADSK_КаркасНесущий_Труба_ГОСТ 30245-2003";
    public const double OuterSupportHeight = 1200;  // мм
    public const double Panel = 1500;               // мм
    public const double Slope = 0.1;                // 1:10

    private static FermaSeriesMark M(string mark, double L,
        string top, string bottom, string sd, string d, double ft, double kg)
        => new FermaSeriesMark { Mark = mark, SpanMm = L,
            Top = top, Bottom = bottom, SupportDiag = sd, Diag = d, BottomFlangeT = ft, MassKg = kg };

    public static readonly FermaSeriesMark[] Marks =
    {
        // L = 18 м
        M("ФС-18-2,2", 18000, "160x120x4", "120x120x4", "100x100x4", "80x80x3", 22d, 845d),
        M("ФС-18-3,1", 18000, "160x120x5", "120x120x5", "100x100x4", "80x80x3", 25d, 979d),
        M("ФС-18-3,6", 18000, "160x120x6", "120x120x6", "100x100x5", "80x80x3", 25d, 1127d),
        // L = 24 м
        M("ФС-24-2,0", 24000, "180x140x4", "140x140x4", "120x120x4", "100x100x3", 22d, 1302d),
        M("ФС-24-2,4", 24000, "180x140x5", "140x140x5", "120x120x4", "100x100x3", 25d, 1509d),
        M("ФС-24-2,9", 24000, "180x140x6", "140x140x6", "120x120x5", "100x100x3", 25d, 1735d),
        M("ФС-24-3,3", 24000, "180x140x7", "140x140x7", "120x120x6", "100x100x4", 30d, 2043d),
        M("ФС-24-3,7", 24000, "180x140x8", "140x140x8", "120x120x6", "100x100x4", 30d, 2239d),
        // L = 30 м
        M("ФС-30-1,7", 30000, "180x140x5", "140x140x5", "120x120x4", "100x100x3", 25d, 1951d),
        M("ФС-30-2,0", 30000, "180x140x6", "140x140x6", "120x120x5", "100x100x3", 25d, 2230d),
        M("ФС-30-2,3", 30000, "180x140x7", "140x140x7", "120x120x5", "100x100x4", 30d, 2603d),
        M("ФС-30-2,6", 30000, "180x140x8", "140x140x7", "120x120x6", "100x100x4", 30d, 2765d),
    };

    /// <summary>
    /// Matches the trimmed input exactly, ignoring case, and returns null for blank input or an
    /// unknown mark.
    /// </summary>
    public static FermaSeriesMark Find(string mark)
    {
        if (string.IsNullOrWhiteSpace(mark)) return null;
        foreach (var m in Marks)
            if (string.Equals(m.Mark, mark.Trim(), StringComparison.OrdinalIgnoreCase)) return m;
        return null;
    }

    public static double[] Dims(string size)
    {
        // Accepts Cyrillic х and × as separators and commas as decimal points; missing or
        // unparsable parts stay 0, so "160x120" gives [160, 120, 0].
        var p = (size ?? string.Empty).Replace('х', 'x').Replace('×', 'x').Split('x');
        var d = new double[3];
        for (int i = 0; i < 3 && i < p.Length; i++)
            double.TryParse(p[i].Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d[i]);
        return d;
    }

    public static string TypeName(string size) => TubeFamily + " : Ферма " + size;

    /// <summary>
    /// For ФС-18-2,2: 1200 − (160 + 120) / 2 = 1060 mm.
    /// </summary>
    public static double SupportAxisHeight(FermaSeriesMark m) => OuterSupportHeight - (Dims(m.Top)[0] + Dims(m.Bottom)[0]) / 2.0;

    /// <summary>
    /// For the same mark: 1060 + 0.1 × 18000 / 2 = 1960 mm.
    /// </summary>
    public static double RidgeAxisHeight(FermaSeriesMark m) => SupportAxisHeight(m) + Slope * m.SpanMm / 2.0;

    /// <summary>
    /// Spans of 18, 24 and 30 m give 12, 16 and 20 panels.
    /// </summary>
    public static int Panels(double spanMm) => (int)Math.Round(spanMm / Panel);

    /// <summary>
    /// A wall up to 4 mm gives 22, up to 6 mm gives 25 and anything thicker gives 30; applied to
    /// each bottom chord wall, this reproduces the BottomFlangeT stored in Marks.
    /// </summary>
    public static double BottomFlangeT(double wallT) => wallT <= 4 ? 22 : wallT <= 6 ? 25 : 30;

    /// <summary>
    /// Overwrites the settings with a hollow trapezoid Warren truss with split chords, and the
    /// posts reuse the diagonal tube size.
    /// </summary>
    public static void Apply(FermaSettings s, FermaSeriesMark m)
    {
        s.SeriesMark = m.Mark;
        s.Hollow = true;
        s.Shape = FermaShape.Trapezoid;
        s.Lattice = FermaLattice.Warren;
        s.SpanMm = m.SpanMm;
        s.SupportHeightMm = SupportAxisHeight(m);
        s.RidgeHeightMm = RidgeAxisHeight(m);
        s.Panels = Panels(m.SpanMm);
        s.SplitChords = true;
        s.TopProfile = TypeName(m.Top);
        s.BottomProfile = TypeName(m.Bottom);
        s.SupportDiagonalProfile = TypeName(m.SupportDiag);
        s.DiagonalProfile = TypeName(m.Diag);
        s.PostProfile = TypeName(m.Diag);
    }
}
