using System;
using System.Collections.Generic;
using PELRAREL.Structural.DesignCodes.Uzbekistan.SHNQ2030124;
using PELRAREL.Structural.RevitAdapter;

namespace PELRAREL.Structural.Workflow;

public sealed class ShnqColumnDesignRowV26
{
    public RevitColumnDemandV26 Demand { get; set; } = null!;
    public ColumnOptimizationResultV24? Uniaxial { get; set; }
    public BiaxialEquilibriumResultV26? Biaxial { get; set; }
    public string Status { get; set; } = "";
}

public sealed class ShnqColumnWorkflowV26
{
    public IReadOnlyList<ShnqColumnDesignRowV26> Run(IReadOnlyList<RevitColumnDemandV26> demands, ColumnDesignSettingsV24 settings)
    {
        var rows = new List<ShnqColumnDesignRowV26>();
        var concrete = ShnqMaterialLibrary.HeavyConcrete(settings.ConcreteClass);
        var rebar = ShnqMaterialLibrary.Rebar(settings.RebarClass, settings.BarDiameterMm);
        foreach (var d in demands)
        {
            var row = new ShnqColumnDesignRowV26 { Demand = d };
            // Demands that are not READY keep their own status and get no design results.
            if (d.Status != "READY") { row.Status = d.Status; rows.Add(row); continue; }
            // v2.5 uniaxial envelope; v2.6 verifies the selected top state biaxially.
            var x = ColumnReinforcementOptimizerV24.OptimizeSymmetric(Math.Abs(d.NKN), Math.Abs(d.MxKNm), d.WidthMm, d.HeightMm, d.L0m, Math.Abs(d.MLongTermKNm), settings);
            var y = ColumnReinforcementOptimizerV24.OptimizeSymmetric(Math.Abs(d.NKN), Math.Abs(d.MyKNm), d.HeightMm, d.WidthMm, d.L0m, Math.Abs(d.MLongTermKNm), settings);
            // When both directions have a solution, the one with more bars per face governs; a tie
            // keeps x.
            var best = x.Best == null ? x : y.Best == null ? y : (y.Best.BarsPerFace > x.Best.BarsPerFace ? y : x);
            row.Uniaxial = best;
            if (best.Best == null) { row.Status = "UNIAXIAL_NO_SOLUTION"; rows.Add(row); continue; }
            // At least 2 bars per face are used. The same count is used on both axes, so the
            // layout is symmetric.
            int bx = Math.Max(2, best.Best.BarsPerFace), by = Math.Max(2, best.Best.BarsPerFace);
            var bars = RectangularBarLayoutV25.BuildPerimeter(d.WidthMm, d.HeightMm, settings.CoverMm, settings.BarDiameterMm, bx, by);
            // Steel modulus is 200000 MPa. Moments keep their sign here, unlike in the uniaxial
            // step above.
            var biax = BiaxialEquilibriumSolverV26.Solve(d.WidthMm, d.HeightMm, concrete.RbMPa, rebar.RsMPa, rebar.RscMPa, 200000, bars, new BiaxialDemandV25 { NKN = Math.Abs(d.NKN), MxKNm = d.MxKNm, MyKNm = d.MyKNm });
            row.Biaxial = biax;
            // Only a converged biaxial check marks the row ready for detailing; otherwise it is
            // sent for review.
            row.Status = biax.Converged ? "READY_TO_DETAIL" : "BIAxIAL_REVIEW";
            rows.Add(row);
        }
        return rows;
    }
}
