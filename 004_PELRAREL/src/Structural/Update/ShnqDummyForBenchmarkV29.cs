/*
 * Builds one fixed sample column design row, a 400×400 mm column with eight 20 mm bars, and
 * returns the fingerprint that ShnqColumnFingerprintV28 computes for it.
 */
namespace PELRAREL.Structural.Update;

public static class ShNqDummyForBenchmarkV29
{
    public static string Build()
    {
        // The row nests the demand, the best uniaxial candidate and the biaxial result. Since the
        // fingerprint is built from this row, changing any value here changes the returned string.
        var row = new PELRAREL.Structural.Workflow.ShnqColumnDesignRowV26
        {
            Demand = new PELRAREL.Structural.RevitAdapter.RevitColumnDemandV26
            {
                RevitElementId = 1,
                NKN = 800,
                MxKNm = 80,
                MyKNm = 40,
                MLongTermKNm = 20,
                WidthMm = 400,
                HeightMm = 400,
                L0m = 2.8
            },
            Uniaxial = new PELRAREL.Structural.DesignCodes.Uzbekistan.SHNQ2030124.ColumnOptimizationResultV24
            {
                Best = new PELRAREL.Structural.DesignCodes.Uzbekistan.SHNQ2030124.ColumnReinforcementCandidateV24
                {
                    TotalBars = 8,
                    BarDiameterMm = 20,
                    AsTotalMm2 = 2513.274,
                    MCapacityKNm = 120
                }
            },
            Biaxial = new PELRAREL.Structural.DesignCodes.Uzbekistan.SHNQ2030124.BiaxialEquilibriumResultV26
            {
                Converged = true,
                Residual = 0.001
            }
        };
        return ShnqColumnFingerprintV28.Build(row);
    }
}
