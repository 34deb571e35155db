/*
 * Builds a column update plan from the count of PELRAREL-generated rebar already on a host. A
 * count of 0 gives New, and any other count gives Update. For example, a count of 3 gives "UPDATE:
 * replace 3 PELRAREL-generated Rebar elements."
 */
namespace PELRAREL.Structural.Update;

public sealed class ShnqColumnUpdatePlanV27
{
    public int HostId { get; set; }
    public int ExistingGeneratedCount { get; set; }
    public int TargetBarCount { get; set; }
    public double TargetDiameterMm { get; set; }
    public ShnqColumnUpdateStateV27 State { get; set; }
    public string Message { get; set; } = "";
}

public static class ShnqColumnUpdatePlannerV27
{
    public static ShnqColumnUpdatePlanV27 Build(
        int hostId,
        int existingCount,
        int targetBarCount,
        double targetDiameterMm)
    {
        return new ShnqColumnUpdatePlanV27
        {
            HostId = hostId,
            ExistingGeneratedCount = existingCount,
            TargetBarCount = targetBarCount,
            TargetDiameterMm = targetDiameterMm,
            State = existingCount == 0
                ? ShnqColumnUpdateStateV27.New
                : ShnqColumnUpdateStateV27.Update,
            Message = existingCount == 0
                ? "NEW: PELRAREL-generated Rebar not found."
                : $"UPDATE: replace {existingCount} PELRAREL-generated Rebar elements."
        };
    }
}
