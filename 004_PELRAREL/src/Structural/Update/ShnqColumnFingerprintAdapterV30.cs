/*
 * Copies a column design row's demand, best uniaxial result and biaxial outcome into a V30
 * fingerprint input and returns its hash. It returns "" when the demand or best uniaxial result is
 * missing. A missing biaxial result hashes as not converged with residual 0, as in V28.
 */
using PELRAREL.Structural.RevitAdapter;
using PELRAREL.Structural.Workflow;

namespace PELRAREL.Structural.Update;

public static class ShnqColumnFingerprintAdapterV30
{
    public static string Build(ShnqColumnDesignRowV26? row)
    {
        if (row?.Demand == null || row.Uniaxial?.Best == null)
            return "";

        RevitColumnDemandV26 d = row.Demand;
        var b = row.Uniaxial.Best;

        return ShnqColumnFingerprintV30.Build(new ShnqColumnFingerprintInputV30
        {
            HostId = d.RevitElementId,
            NKN = d.NKN,
            MxKNm = d.MxKNm,
            MyKNm = d.MyKNm,
            MLongTermKNm = d.MLongTermKNm,
            WidthMm = d.WidthMm,
            HeightMm = d.HeightMm,
            L0m = d.L0m,
            TotalBars = b.TotalBars,
            BarDiameterMm = b.BarDiameterMm,
            AsTotalMm2 = b.AsTotalMm2,
            MCapacityKNm = b.MCapacityKNm,
            BiaxialConverged = row.Biaxial?.Converged ?? false,
            BiaxialResidual = row.Biaxial?.Residual ?? 0.0
        });
    }
}
