/*
 * Generates beam reinforcement for a list of beam design results inside one
 * TransactionGroupSafeExecutor call. Each beam goes, with the shared settings, to a single
 * PelrarelBeamBridgeV15, and every outcome is gathered into a BeamExecutionSummary. Exceptions are
 * caught per beam, so a failing beam is recorded and the loop moves on to the next one.
 */
using Autodesk.Revit.DB;
using PELRAREL.Structural.Beam;
using PELRAREL.Structural.Core;
using PELRAREL.Structural.Integration;

namespace PELRAREL.Structural.Workflow;

public sealed class BeamExecutionSummary
{
    public int SuccessCount { get; set; }
    public int ErrorCount { get; set; }
    public List<StructuralReinforcementRouteResult> Results { get; set; } = new();
}


public sealed class BeamExecutionCoordinator
{
    private readonly Document _doc;
    public BeamExecutionCoordinator(Document doc) => _doc = doc ?? throw new ArgumentNullException(nameof(doc));

    public BeamExecutionSummary Execute(
        IReadOnlyList<FrameRcMemberDesignResult> beams,
        BeamReinforcementSettings settings)
    {
        return new TransactionGroupSafeExecutor(_doc).Execute(
            "PELRAREL Beam Reinforcement",
            () =>
            {
                var summary = new BeamExecutionSummary();
                var bridge = new PelrarelBeamBridgeV15(_doc);
                foreach (var beam in beams)
                {
                    try
                    {
                        var r = bridge.GenerateAndTag(beam, settings);
                        summary.Results.Add(r);
                        // Only an exact "PASS" counts as success, and any other status, a warning
                        // for example, counts as an error. Each beam raises exactly one counter,
                        // even when it throws, so SuccessCount plus ErrorCount equals the number
                        // of beams.
                        if (r.Status == "PASS") summary.SuccessCount++; else summary.ErrorCount++;
                    }
                    catch (Exception ex)
                    {
                        summary.ErrorCount++;
                        summary.Results.Add(new StructuralReinforcementRouteResult
                        {
                            RevitElementId = beam.RevitElementId,
                            Kind = "Beam",
                            Status = "ERROR",
                            Message = ex.Message
                        });
                    }
                }
                return summary;
            });
    }
}
