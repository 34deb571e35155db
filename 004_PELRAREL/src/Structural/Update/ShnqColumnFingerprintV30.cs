/*
 * Holds the inputs of the V30 column fingerprint and hashes them into a lowercase SHA-256 hex
 * string. Build joins a "V30" tag and the fields, in fixed order, with "|", encodes the text as
 * UTF-8 and hex-prints the 32-byte digest. Equal inputs therefore give equal strings. The
 * parameter name that stores the result is shared with V28.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PELRAREL.Structural.Update;

public sealed class ShnqColumnFingerprintInputV30
{
    public long HostId { get; set; }

    public double NKN { get; set; }
    public double MxKNm { get; set; }
    public double MyKNm { get; set; }
    public double MLongTermKNm { get; set; }

    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public double L0m { get; set; }

    public int TotalBars { get; set; }
    public double BarDiameterMm { get; set; }
    public double AsTotalMm2 { get; set; }
    public double MCapacityKNm { get; set; }

    public bool BiaxialConverged { get; set; }
    public double BiaxialResidual { get; set; }
}

public static class ShnqColumnFingerprintV30
{
    public const string ParameterName =
        ShnqColumnFingerprintV28.ParameterName;

    // IMPORTANT:
    // Previously saved fingerprints are compared against this output.
    // Version the algorithm before changing this list or order.
    public static string Build(
        ShnqColumnFingerprintInputV30 input)
    {
        // A null input returns "", the same value the adapter returns for an incomplete row.
        if (input == null)
            return "";

        // Example payload start: "V30|123|1500|..." for host 123 and NKN 1500; integer fields use
        // their plain ToString.
        string payload = string.Join(
            "|",
            "V30",
            input.HostId,
            F(input.NKN),
            F(input.MxKNm),
            F(input.MyKNm),
            F(input.MLongTermKNm),
            F(input.WidthMm),
            F(input.HeightMm),
            F(input.L0m),
            input.TotalBars,
            F(input.BarDiameterMm),
            F(input.AsTotalMm2),
            F(input.MCapacityKNm),
            input.BiaxialConverged ? "1" : "0",
            F(input.BiaxialResidual));

        using var sha = SHA256.Create();

        var bytes =
            sha.ComputeHash(
                Encoding.UTF8.GetBytes(payload));

        var sb = new StringBuilder();

        // "x2" gives two lowercase digits per byte, so 32 bytes make 64 characters.
        foreach (var b in bytes)
            sb.Append(b.ToString("x2"));

        return sb.ToString();
    }

    /// <summary>
    /// Rounds to six decimals: 1234.56789012 becomes "1234.56789" once the trailing zero is
    /// dropped.
    /// </summary>
    private static string F(double x)
    {
        return x.ToString(
            "0.######",
            CultureInfo.InvariantCulture);
    }
}
