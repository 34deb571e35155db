/*
 * Hashes a column design row into a 64-character lowercase SHA-256 hex string, or returns "" when
 * the demand or best uniaxial result is missing. Demand, section, chosen bars and biaxial outcome
 * are joined with "|" behind a "V28" tag. Equal inputs hashed by V30 therefore still give a
 * different string.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PELRAREL.Structural.Core;

namespace PELRAREL.Structural.Update;

public static class ShnqColumnFingerprintV28
{
    public const string ParameterName =
        "PELRAREL_STRUCTURAL_FINGERPRINT";

    public static string Build(
        PELRAREL.Structural.Workflow.ShnqColumnDesignRowV26 row)
    {
        if (row?.Demand == null
            || row.Uniaxial?.Best == null)
        {
            return "";
        }

        var d = row.Demand;
        var b = row.Uniaxial.Best;

        string payload = string.Join(
            "|",
            "V28",
            d.RevitElementId,
            F(d.NKN),
            F(d.MxKNm),
            F(d.MyKNm),
            F(d.MLongTermKNm),
            F(d.WidthMm),
            F(d.HeightMm),
            F(d.L0m),
            b.TotalBars,
            F(b.BarDiameterMm),
            F(b.AsTotalMm2),
            F(b.MCapacityKNm),
            row.Biaxial?.Converged == true ? "1" : "0",
            F(row.Biaxial?.Residual ?? 0.0));

        using var sha = SHA256.Create();

        var bytes =
            sha.ComputeHash(
                Encoding.UTF8.GetBytes(payload));

        var sb = new StringBuilder();

        foreach (var x in bytes)
            sb.Append(x.ToString("x2"));

        return sb.ToString();
    }

    /// <summary>
    /// Keeps at most six decimals in invariant culture: 12.3456789 gives "12.345679" and 5.0 gives
    /// "5", so changes below 1e-6 leave the hash unchanged.
    /// </summary>
    private static string F(double x)
    {
        return x.ToString(
            "0.######",
            CultureInfo.InvariantCulture);
    }
}
