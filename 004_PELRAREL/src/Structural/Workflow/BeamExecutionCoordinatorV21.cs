/*
 * Runs beam reinforcement for BeamDesignResultV20 items inside one TransactionGroupSafeExecutor
 * call named "PELRAREL Beam v2.1". Each item goes with the shared settings to one
 * PelrarelBeamBridgeV20, and the outcomes are collected in a BeamExecutionSummary.
 */
using Autodesk.Revit.DB;
using PELRAREL.Structural.Beam;
using PELRAREL.Structural.Core;
using PELRAREL.Structural.Integration;

namespace PELRAREL.Structural.Workflow;

public sealed class BeamExecutionCoordinatorV21
{
    private readonly Document _doc;
    public BeamExecutionCoordinatorV21(Document doc) => _doc = doc ?? throw new ArgumentNullException(nameof(doc));

    public BeamExecutionSummary Execute(
        IReadOnlyList<BeamDesignResultV20> beams,
        BeamReinforcementSettings settings)
    {
        return new TransactionGroupSafeExecutor(_doc).Execute(
            "PELRAREL Beam v2.1",
            () =>
            {
                var summary = new BeamExecutionSummary();
                var bridge = new PelrarelBeamBridgeV20(_doc);
                foreach (var beam in beams)
                {
                    try
                    {
                        var r = bridge.GenerateAndTag(beam, settings);
                        summary.Results.Add(r);
                        // Any status other than exactly "PASS" is an error. A thrown exception
                        // becomes an ERROR row with the beam's element id and the exception
                        // message. Each beam raises exactly one counter, and the loop keeps going
                        // after a failure.
                        if (r.Status == "PASS") summary.SuccessCount++;
                        else summary.ErrorCount++;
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
