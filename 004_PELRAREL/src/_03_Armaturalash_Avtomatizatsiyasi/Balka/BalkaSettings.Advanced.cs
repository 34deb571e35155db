/*
 * Extends the beam settings with options for side bars, shpilkas, span bars, staggering, stirrups,
 * anchors, a weight note and covers. Lengths are held in feet, Revit's internal unit, so defaults
 * are written as millimetres divided by 304.8. AnchorEmbedmentLength turns the anchor options and
 * a bar type into an embedment length in feet.
 */
using System;
using PelraRel.Core;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka;

public partial class BalkaSettings
{
    public bool SideBars { get; set; } = true;
    public Autodesk.Revit.DB.Structure.RebarBarType SideBarType { get; set; }
    public int SideBarLevels { get; set; }

    public bool Shpilkas { get; set; } = true;
    public Autodesk.Revit.DB.Structure.RebarBarType ShpilkaBarType { get; set; }
    /// <summary>
    /// Load raises any stored value below 1 to 1.
    /// </summary>
    public int ShpilkaEveryNth { get; set; } = 2;
    public Autodesk.Revit.DB.Structure.RebarShape ShpilkaShape { get; set; }

    public bool SpanBars { get; set; }
    public int SpanBarCount { get; set; } = 2;
    public Autodesk.Revit.DB.Structure.RebarBarType SpanBarType { get; set; }
    public double SpanBarCutRatio { get; set; } = 0.1;

    public bool Stagger { get; set; } = true;

    public bool CreateStirrups { get; set; } = true;
    public Autodesk.Revit.DB.Structure.RebarBarType StirrupBarType { get; set; }
    public Autodesk.Revit.DB.Structure.RebarHookType StirrupHookType { get; set; }
    public Autodesk.Revit.DB.Structure.RebarShape StirrupShape { get; set; }

    public bool StirrupAuto { get; set; } = true;
    public BalkaStirrupRule StirrupRule { get; set; } = BalkaStirrupRule.Seismic;
    public double StirrupZoneLength { get; set; } = 900d / 304.8;
    public double StirrupSupportStep { get; set; } = 150d / 304.8;
    public double StirrupMiddleStep { get; set; } = 300d / 304.8;
    public double StirrupFirstOffset { get; set; } = 50d / 304.8;
    public bool StirrupsInJoints { get; set; }
    public bool DoubleStirrups { get; set; }

    public bool Anchors { get; set; }
    public Autodesk.Revit.DB.Structure.RebarBarType AnchorBarType { get; set; }
    public BalkaAnchorFace AnchorFace { get; set; }
    public double AnchorStep { get; set; } = 400d / 304.8;
    public double AnchorProjection { get; set; } = 500d / 304.8;

    public double AnchorLegFactor { get; set; } = 10d;
    public int AnchorRows { get; set; } = 1;

    /// <summary>
    /// Zero means no explicit value, so AnchorEmbedmentLength computes one; Load clamps negatives
    /// to zero.
    /// </summary>
    public double AnchorEmbedment { get; set; }

    public double AnchorEmbedmentLength(Autodesk.Revit.DB.Structure.RebarBarType barType)
    {
        // Without a bar type there is no diameter to derive from, so only an explicit embedment
        // can be returned, else 0.
        if (barType == null) return AnchorEmbedment > 0 ? AnchorEmbedment : 0;
        double d = barType.BarNominalDiameter;
        // A positive explicit embedment overrides the norm-based length.
        if (AnchorEmbedment > 0) return AnchorEmbedment;
        double anchorage;
        // Any failure of the norm lookup falls back to 0, which leaves the 15-diameter minimum
        // below in force.
        try { anchorage = RebarNormsRevit.AnchorageLengthFt(barType, ResolvedConcreteClass); }
        catch { anchorage = 0; }
        // For example a 16 mm bar whose norm anchorage comes out shorter gets 15 × 16 = 240 mm,
        // returned in feet.
        return Math.Max(anchorage, 15 * d);
    }

    public bool WeightNote { get; set; }
    public int WeightNoteCount { get; set; } = 1;

    /// <summary>
    /// These covers default to zero; AutoStirrups subtracts BottomCover from the height.
    /// </summary>
    public double TopCover { get; set; }
    public double BottomCover { get; set; }
    public double SideCover { get; set; }
}
