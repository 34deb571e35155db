/*
 * Builds a column update plan that adds fingerprint comparison to the New/Update decision, so a
 * host whose generated rebar already matches the target is marked Unchanged. The other inputs are
 * stored on the plan as given.
 */
namespace PELRAREL.Structural.Update;

public sealed class ShnqColumnUpdatePlanV28
{
    public int HostId { get; set; }
    public int ExistingGeneratedCount { get; set; }
    public int TargetBarCount { get; set; }
    public double TargetDiameterMm { get; set; }
    public string ExistingFingerprint { get; set; } = "";
    public string TargetFingerprint { get; set; } = "";
    public ShnqColumnUpdateStateV28 State { get; set; }
    public string Message { get; set; } = "";
}

public static class ShnqColumnUpdatePlannerV28
{
    public static ShnqColumnUpdatePlanV28 Build(
        int hostId,
        int existingCount,
        int targetBarCount,
        double targetDiameterMm,
        string existingFingerprint,
        string targetFingerprint)
    {
        // A count of 0 always gives New. Otherwise the state is Unchanged only when the existing
        // fingerprint is non-blank and exactly equals the target. For example, a count of 4 with
        // both fingerprints equal gives Unchanged, while a count of 4 with an empty existing
        // fingerprint gives Update even if the target is also empty.
        var state = existingCount == 0
            ? ShnqColumnUpdateStateV28.New
            : (!string.IsNullOrWhiteSpace(existingFingerprint)
               && existingFingerprint == targetFingerprint
                   ? ShnqColumnUpdateStateV28.Unchanged
                   : ShnqColumnUpdateStateV28.Update);

        // The state is decided before nulls are normalised. A null existing fingerprint therefore
        // counts as blank and yields Update, and it is stored as "".
        return new ShnqColumnUpdatePlanV28
        {
            HostId = hostId,
            ExistingGeneratedCount = existingCount,
            TargetBarCount = targetBarCount,
            TargetDiameterMm = targetDiameterMm,
            ExistingFingerprint = existingFingerprint ?? "",
            TargetFingerprint = targetFingerprint ?? "",
            State = state,
            Message = state switch
            {
                ShnqColumnUpdateStateV28.New => "NEW",
                ShnqColumnUpdateStateV28.Unchanged => "UNCHANGED — regeneration skipped.",
                _ => $"UPDATE — replace {existingCount} PELRAREL-generated Rebar elements."
            }
        };
    }
}
