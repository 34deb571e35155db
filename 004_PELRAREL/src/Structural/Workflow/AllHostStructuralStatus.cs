/*
 * All five readiness flags start true, so AllFiveReady stays true until any one of them is set
 * false.
 */
namespace PELRAREL.Structural.Workflow;

public sealed class AllHostStructuralStatus
{
    public bool ColumnReady { get; set; } = true;
    public bool BeamReady { get; set; } = true;
    public bool SlabReady { get; set; } = true;
    public bool WallReady { get; set; } = true;
    public bool FoundationReady { get; set; } = true;
    public bool AllFiveReady => ColumnReady && BeamReady && SlabReady && WallReady && FoundationReady;
}
