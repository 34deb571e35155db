/*
 * Passes the same sample numbers as ShNqDummyForBenchmarkV29, flattened into one
 * ShnqColumnFingerprintInputV30, to ShnqColumnFingerprintV30 and returns the resulting string.
 */
namespace PELRAREL.Structural.Update;

public static class ShNqDummyForBenchmarkV30
{
    public static string Build()
    {
        return ShnqColumnFingerprintV30.Build(new ShnqColumnFingerprintInputV30
        {
            HostId = 1,
            NKN = 800,
            MxKNm = 80,
            MyKNm = 40,
            MLongTermKNm = 20,
            WidthMm = 400,
            HeightMm = 400,
            L0m = 2.8,
            TotalBars = 8,
            BarDiameterMm = 20,
            AsTotalMm2 = 2513.274,
            MCapacityKNm = 120,
            BiaxialConverged = true,
            BiaxialResidual = 0.001
        });
    }
}
