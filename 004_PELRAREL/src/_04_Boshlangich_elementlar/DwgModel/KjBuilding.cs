using System.Collections.Generic;
using P2 = System.ValueTuple<double, double>;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

/// <summary>Ustun (mm).</summary>
public sealed class KjColumn
{
  /// <summary>
  /// P2 is a value tuple, so reading C gives a copy. To move the column, assign a new pair to C.
  /// </summary>
  public P2 C;                 // markaz (mm)
  public double B, H;          // tomonlar (mm)
  public string Mark;
}

/// <summary>Devor bo'lagi: A→B o'qi, qalinligi T.</summary>
public sealed class KjWall
{
  public P2 A, B;              // devor o'qi (mm)
  public double T;             // qalinligi (mm)
  public string Mark;
}

/// <summary>Devordagi teshik (mm).</summary>
public sealed class KjWallOpening
{
  public P2 C;                 // markazi
  public double W;             // kengligi
  public double T;             // chuqurligi
  public bool Horizontal;      // gorizontal yo'nalishdami
  /// <summary>
  /// This default applies to every opening unless its height is set.
  /// </summary>
  public double HeightMm = 2100.0; // teshik balandligi (mm)
}

/// <summary>To'sin (mm).</summary>
public sealed class KjBeam
{
  public P2 A, B;
  public double W;             // kengligi (mm)
}

/// <summary>Ustunlar va devorlar qatori.</summary>
public sealed class KjFrame
{
  public string Title;
  public List<double> BaseMm = new List<double>();
  public List<KjColumn> Columns = new List<KjColumn>();
  public List<KjWall> Walls = new List<KjWall>();
}

/// <summary>To'sinlar rejasi.</summary>
public sealed class KjBeamPlan
{
  public string Title;
  public List<double> ElevMm = new List<double>();
  public List<KjBeam> Beams = new List<KjBeam>();
}

/// <summary>Plita to'rtburchak bo'lagi (mm).</summary>
public sealed class KjPanel
{
  public P2 A, B;              // diagonal
  public double X0, Y0, X1, Y1; // panel chegarasi (mm)
  public string Mark;
  public string Name;
}

/// <summary>Plita: panellar, kontur va teshiklar.</summary>
public sealed class KjSlab
{
  public string Title;
  public List<double> ElevMm = new List<double>();
  public List<KjPanel> Panels = new List<KjPanel>();
  public List<List<P2>> PanelZones = new List<List<P2>>();
  public List<P2> Outline = new List<P2>();          // tashqi kontur
  public List<List<P2>> Holes = new List<List<P2>>();
}

/// <summary>Zinalar rejasi.</summary>
public sealed class KjStairPlan
{
  public string Name;
  public string Title;
  public List<double> ElevMm = new List<double>();
  public List<RecognizedStair> Stairs = new List<RecognizedStair>();
  public List<RecognizedFlight> Singles = new List<RecognizedFlight>();
  public List<RecognizedFlight> Runs = new List<RecognizedFlight>();
}

/// <summary>Shaxta (mm).</summary>
public sealed class KjPit
{
  /// <summary>
  /// Outer contour bounds. The inner contour is stored separately in SX0..SY1 and is not derived
  /// from WallT here.
  /// </summary>
  public double X0, Y0, X1, Y1;   // tashqi kontur
  public double WallT;              // devorlarining qalinligi
  public double SX0, SY0, SX1, SY1; // ichki kontur
  public double FloorMm;            // shaxta taglik sathi (mm); NaN — ma'lum emas
  /// <summary>
  /// FloorMm starts as NaN rather than 0 so an unknown floor level is not mistaken for a real
  /// elevation of zero. Any comparison with NaN is false, so test it with double.IsNaN.
  /// </summary>
  public KjPit() { FloorMm = double.NaN; }
}

/// <summary>Ustunlar jadvali qatori.</summary>
public sealed class KjColumnSpec
{
  public string Mark;
  public double CornerMm, SideMm;
  public double TieMm;             // xomut diametri
  public int TieCount;             // xomutlar soni
}

/// <summary>Devorlar jadvali qatori.</summary>
public sealed class KjWallSpec
{
  public string Mark;
  public double VertMm, HorzMm;    // vertikal/gorizontal armatura
}

/// <summary>To'sinlar jadvali qatori.</summary>
public sealed class KjBeamSpec
{
  public string Mark;
  public double TopMm, BottomMm;   // ustki/pastki armatura
  public double StirrupMm;         // xomut diametri
}

/// <summary>
/// Foundation reinforcement for the bottom and top layers, all in mm. Each Step value is the
/// spacing for that layer.
/// </summary>
public sealed class KjFoundationRebar
{
  public double BottomMm;
  public double BottomStepMm;
  public double TopMm;
  public double TopStepMm;
}

/// <summary>Bino modeli.</summary>
public sealed class KjBuilding
{
  /// <summary>
  /// Null until assigned. Readers must handle a building without foundation rebar data.
  /// </summary>
  public KjFoundationRebar FoundationRebar;
  public double SlabMeshMm;
  public double SlabMeshStepMm;   // to'r qadami (mm)
  /// <summary>
  /// Unlike the other lists, this one starts as null and stays null until a contour is assigned.
  /// </summary>
  public List<P2> Foundation;      // poydevor konturi
  public double FoundationMm;
  public List<KjBeamSpec> BeamSpecs = new List<KjBeamSpec>();
  public List<KjWallSpec> WallSpecs = new List<KjWallSpec>();
  public List<KjColumnSpec> ColumnSpecs = new List<KjColumnSpec>();
  public List<KjPit> Pits = new List<KjPit>();
  public List<KjStairPlan> StairPlans = new List<KjStairPlan>();
  public List<RecognizedGrid> Grids = new List<RecognizedGrid>();
  public List<double> LevelsMm = new List<double>();
  /// <summary>
  /// NaN marks an unknown level here too. Check it with double.IsNaN, because FoundationTopMm ==
  /// double.NaN is always false.
  /// </summary>
  public double FoundationTopMm = double.NaN; // poydevor usti sathi (mm); NaN — ma'lum emas
  public List<KjFrame> Frames = new List<KjFrame>();
  public List<KjWall> BasementWalls = new List<KjWall>();
  public List<KjWallOpening> BasementOpenings = new List<KjWallOpening>();
  public List<KjBeamPlan> BeamPlans = new List<KjBeamPlan>();
  public List<KjSlab> Slabs = new List<KjSlab>();
  // Standart o'lchamlar (mm)
  public double BeamHmm = 400, SlabMm = 200, PanelMm = 220;
  public List<string> Notes = new List<string>();
  public List<string> Views = new List<string>();
  public List<DwgSheetFrame> Sheets = new List<DwgSheetFrame>();  // varaq ramkalari
}
