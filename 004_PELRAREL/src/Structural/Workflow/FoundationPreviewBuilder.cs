/*
 * Turns calculated foundation results into preview rows, one row per input in the same order,
 * reading soil pressures, required bottom steel and punching values by fixed keys. A soil failure
 * blocks generation and counts as an error, while a punching failure is only a warning.
 * CanGenerate therefore depends on the soil checks alone.
 */
using PELRAREL.Structural.Core;

namespace PELRAREL.Structural.Workflow;

public sealed class FoundationPreviewRow
{
    public int RevitElementId { get; set; }
    public double QmaxKPa { get; set; }
    public double QminKPa { get; set; }
    public double AsXBottomMm2PerM { get; set; }
    public double AsYBottomMm2PerM { get; set; }
    public double PunchingStressMPa { get; set; }
    public double PunchingCapacityMPa { get; set; }
    public string SoilStatus { get; set; } = "";
    public string PunchingStatus { get; set; } = "";
    public string GenerateStatus { get; set; } = "";
}

public sealed class FoundationPreviewModel
{
    public int ErrorCount { get; set; }
    public int WarningCount { get; set; }
    public bool CanGenerate => ErrorCount == 0;
    public List<FoundationPreviewRow> Rows { get; set; } = new();
}

public static class FoundationPreviewBuilder
{
    public static FoundationPreviewModel Build(IReadOnlyList<FoundationUnifiedResult> results)
    {
        var model = new FoundationPreviewModel();

        foreach (var item in results)
        {
            // Each value stays 0 when the result object is null, because the null-conditional call
            // is skipped. It also stays 0 when the key is absent, because TryGetValue writes the
            // default value on failure.
            double qmax = 0;
            double qmin = 0;
            double asx = 0;
            double asy = 0;
            double punch = 0;
            double capacity = 0;

            item.FoundationResult?.Values.TryGetValue("q_max_kPa", out qmax);
            item.FoundationResult?.Values.TryGetValue("q_min_kPa", out qmin);
            item.FoundationResult?.Values.TryGetValue("AsX_required_mm2_per_m", out asx);
            item.FoundationResult?.Values.TryGetValue("AsY_required_mm2_per_m", out asy);
            item.PunchingResult?.Values.TryGetValue("punching_stress_MPa", out punch);
            item.PunchingResult?.Values.TryGetValue("capacity_MPa", out capacity);

            // A missing result counts as failed: no FoundationResult gives ERROR, and no
            // PunchingResult gives WARNING. For example, one item failing soil and another failing
            // punching give ErrorCount 1, WarningCount 1 and CanGenerate false.
            var soilStatus = item.FoundationResult != null && item.FoundationResult.Passed ? "PASS" : "ERROR";
            var punchStatus = item.PunchingResult != null && item.PunchingResult.Passed ? "PASS" : "WARNING";

            model.Rows.Add(new FoundationPreviewRow
            {
                RevitElementId = item.RevitElementId,
                QmaxKPa = qmax,
                QminKPa = qmin,
                AsXBottomMm2PerM = asx,
                AsYBottomMm2PerM = asy,
                PunchingStressMPa = punch,
                PunchingCapacityMPa = capacity,
                SoilStatus = soilStatus,
                PunchingStatus = punchStatus,
                GenerateStatus = soilStatus == "PASS" ? "READY" : "BLOCKED"
            });

            if (soilStatus == "ERROR") model.ErrorCount++;
            if (punchStatus == "WARNING") model.WarningCount++;
        }

        return model;
    }
}
