/*
 * Plain data types for a column base plate calculation. BasePlateInput groups the section, load
 * cases, materials and settings. BasePlateResult gathers the chosen dimensions, anchor layout,
 * checks and warnings. CheckItem derives a utilization ratio and a pass flag from demand and
 * capacity. Nested objects, lists and strings are initialized on construction, so a new object has
 * no null members until a caller assigns one.
 */
namespace PelraRel.Steel.Calc;

/// <summary>Kolonna kesimi.</summary>
public class ColumnSection {
    public string Name { get; set; } = "";
    public SectionKind Kind { get; set; }
    /// <summary>Balandlik (mm).</summary>
    public double H { get; set; }
    /// <summary>Kenglik (mm).</summary>
    public double B { get; set; }
    public double Tw { get; set; }
    public double Tf { get; set; }
}

/// <summary>Bitta yuklama holati.</summary>
public class LoadCase {
    public string Name { get; set; } = "";
    /// <summary>Bo'ylama kuch (kN).</summary>
    public double N { get; set; }
    public double M { get; set; }
    /// <summary>Ko'ndalang kuchlar (kN).</summary>
    public double Qx { get; set; }
    public double Qy { get; set; }
}

public class Materials {
    /// <summary>
    /// Material grades are stored as plain strings with defaults, and nothing here validates them.
    /// </summary>
    public string PlateSteel { get; set; } = "C245";
    public string AnchorSteel { get; set; } = "09G2S";
    public string Concrete { get; set; } = "B15";
    public string Electrode { get; set; } = "E42";
}

/// <summary>
/// Every property except FoundationTopL, FoundationTopB, MilledEnd and PinnedAnchorsBetweenFlanges
/// has an explicit default initializer. Those four start at zero or false, so an input built with
/// new() is usable without setting anything.
/// </summary>
public class BasePlateSettings {
    public double GroutThickness { get; set; } = 50d;
    /// <summary>Ishqalanish koeffitsienti.</summary>
    public double FrictionCoefficient { get; set; } = 0.25;
    public double GammaCPlate { get; set; } = 1.2;
    public double GammaC { get; set; } = 1.0;
    /// <summary>Yaxlitlash qadami (mm).</summary>
    public double RoundStep { get; set; } = 10.0;
    public BaseKind Kind { get; set; } = BaseKind.Rigid;
    public BaseNodeType NodeType { get; set; } = BaseNodeType.Plate;
    public double TraverseThickness { get; set; } = 12.0;
    public double RibThickness { get; set; } = 10.0;
    public double MinTraverseHeight { get; set; } = 150.0;
    public double OverhangB { get; set; } = 50.0;
    public double OverhangLPinned { get; set; } = 50.0;
    public double AnchorEdgeFactor { get; set; } = 2.0;
    public double AnchorEdgeMin { get; set; } = 60.0;
    public double AnchorToFlangeFactor { get; set; } = 1.5;
    public double AnchorToFlangeMin { get; set; } = 50.0;
    /// <summary>
    /// AnchorsPerSide and the two minimum anchor diameters are int, matching the int AnchorDiameter
    /// and AnchorCount in the result.
    /// </summary>
    public int AnchorsPerSide { get; set; } = 2;
    public int MinAnchorDiameterPinned { get; set; } = 20;
    public int MinAnchorDiameterRigid { get; set; } = 24;
    public double MinPlateThickness { get; set; } = 20.0;
    public double MaxPlateThickness { get; set; } = 40.0;
    /// <summary>Anker uzunligi koeffitsienti (·d).</summary>
    public double AnchorEmbedFactor { get; set; } = 25.0;
    public double FoundationTopL { get; set; }
    public double FoundationTopB { get; set; }
    /// <summary>Torets frezerlangan.</summary>
    public bool MilledEnd { get; set; }
    public bool PinnedAnchorsBetweenFlanges { get; set; }
}

public class BasePlateInput {
    public ColumnSection Section { get; set; } = new();
    /// <summary>
    /// Loads starts as an empty list, not null.
    /// </summary>
    public List<LoadCase> Loads { get; set; } = [];
    public Materials Materials { get; set; } = new();
    public BasePlateSettings Settings { get; set; } = new();
}

/// <summary>Tekshirish satri: talab / zaxira → foydalanish koeffitsienti.</summary>
public class CheckItem {
    public string Name { get; set; } = "";
    public string Formula { get; set; } = "";
    public string NormRef { get; set; } = "";
    public string LoadCase { get; set; } = "";
    public double Demand { get; set; }
    public double Capacity { get; set; }
    public string Unit { get; set; } = "";

    /// <summary>Foydalanish koeffitsienti (≤ 1.0 — OK).</summary>
    public double Ratio => Capacity > 0 ? Demand / Capacity : double.PositiveInfinity;
    /// <summary>
    /// The 1e-9 tolerance lets a ratio that equals 1.0 up to floating-point rounding still pass.
    /// </summary>
    public bool Ok => Ratio <= 1.0 + 1e-9;
    /// <summary>
    /// Demand and Capacity print with up to two decimals and the ratio always with two. A failing
    /// check shows "YO'Q", and the load case follows in brackets.
    /// </summary>
    public override string ToString() =>
        $"{Name}: {Demand:0.##} / {Capacity:0.##} {Unit} = {Ratio:0.00} {(Ok ? "OK" : "YO'Q")} [{LoadCase}]";
}

public class BasePlateResult {
    public bool Ok { get; set; }
    public BaseKind Kind { get; set; }
    public BaseNodeType NodeType { get; set; }

    public double PlateL { get; set; }
    public double PlateB { get; set; }
    public double PlateT { get; set; }

    public int AnchorDiameter { get; set; }
    public int AnchorCount { get; set; }
    public double AnchorSpacingL { get; set; }
    public double AnchorSpacingB { get; set; }
    public double AnchorEdgeDistance { get; set; }
    /// <summary>
    /// Anchor positions are stored as X, Y pairs. The list starts empty and is not tied to
    /// AnchorCount, which is a separate property.
    /// </summary>
    public List<(double X, double Y)> Anchors { get; set; } = [];
    public double AnchorLength { get; set; }

    public double TraverseThickness { get; set; }
    public double TraverseHeight { get; set; }
    public double TraverseWeldLeg { get; set; }

    public double RibThickness { get; set; }
    public double RibHeight { get; set; }

    /// <summary>Tokchaga payvandlash kateti.</summary>
    public double WeldLeg { get; set; }
    /// <summary>Devorga payvandlash kateti.</summary>
    public double WeldLegWeb { get; set; }

    public double PlateMass { get; set; }
    public List<CheckItem> Checks { get; set; } = [];
    /// <summary>
    /// MaxRatio, Ok and Status are plain settable properties, and nothing in this class derives
    /// them from Checks.
    /// </summary>
    public double MaxRatio { get; set; }
    public string Status { get; set; } = "";
    public List<string> Warnings { get; set; } = [];
}
