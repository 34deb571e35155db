/*
 * Holds the input and output data of a beam-to-column connection check. The input bundles the beam
 * and column sections, connection kind, face, load cases, steel, bolt and electrode grades, gap,
 * bolt diameter and two factors, each with a default. The result holds fields for the top cover,
 * bottom cover, fin, bolts, seat and stiffener, along with checks, warnings, a worst ratio, an Ok
 * flag and a status string.
 */
using System.Collections.Generic;

namespace PelraRel.Steel.Calc;

public class BeamColumnInput
{
    /// <summary>
    /// Both sections and the load list start as fresh objects, so they are never null unless a
    /// caller assigns null.
    /// </summary>
    public ColumnSection Beam { get; set; } = new();
    public ColumnSection Column { get; set; } = new();
    public BaseKind Kind { get; set; } = BaseKind.Rigid;
    public ColumnFace Face { get; set; }
    public List<LoadCase> Loads { get; set; } = new();
    public string PlateSteel { get; set; } = "C255";
    public string BoltClass { get; set; } = "5.8";
    public string Electrode { get; set; } = "E42";
    public double Gap { get; set; } = 20;
    public int BoltDiameter { get; set; } = 20;
    public double GammaC { get; set; } = 1.0;
    public double GammaB { get; set; } = 0.9;

}

public class BeamColumnResult
{
    public bool Ok { get; set; }
    public double MaxRatio { get; set; }
    public string Status { get; set; } = "";

    public BaseKind Kind { get; set; }
    public ColumnFace Face { get; set; }
    public double Gap { get; set; }

    // Ustki qoplag'ich
    public double CoverT { get; set; }
    public double CoverWidthAtColumn { get; set; }
    public double CoverWidthEnd { get; set; }
    public double CoverLength { get; set; }
    public string SeatAngle { get; set; } = "";

    // Pastki qoplag'ich
    public double BottomT { get; set; }
    public double BottomWidth { get; set; }
    public double BottomLength { get; set; }
    public double FlangeWeldLeg { get; set; }

    // Qirra
    public double FinT { get; set; }
    public double FinHeight { get; set; }
    public double FinLength { get; set; }
    public double FinWeldLeg { get; set; }

    // Boltlar
    public int BoltDiameter { get; set; }
    public int BoltRows { get; set; }
    public double BoltPitch { get; set; }
    public double BoltEdge { get; set; }
    public double BoltX { get; set; }
    public double SeatLength { get; set; }
    public double SeatRibT { get; set; }
    public bool BottomFlangeButt { get; set; }

    public double StiffenerT { get; set; }
    /// <summary>
    /// Checks and Warnings start empty, so callers can add to them or enumerate them without null
    /// tests.
    /// </summary>
    public List<CheckItem> Checks { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
