/*
 * Generates foundation reinforcement for calculated foundations inside one
 * TransactionGroupSafeExecutor call. Each item's ReinforcementDemand goes to a single
 * BelmeZaFoundationBridgeV12, and the results are tallied into a FoundationExecutionSummary with
 * success, warning and error counts. Exceptions are caught per item and recorded as ERROR results
 * carrying the foundation's element id, so the loop continues.
 */
using Autodesk.Revit.DB;
using PELRAREL.Structural.Core;
using PELRAREL.Structural.Integration;

namespace PELRAREL.Structural.Workflow;

public sealed class FoundationExecutionSummary
{
    public int SuccessCount { get; set; }
    public int WarningCount { get; set; }
    public int ErrorCount { get; set; }
    public List<StructuralReinforcementRouteResult> Results { get; set; } = new();
}

public sealed class FoundationExecutionCoordinator
{
    private readonly Document _doc;
    public FoundationExecutionCoordinator(Document doc) => _doc = doc ?? throw new ArgumentNullException(nameof(doc));

    public FoundationExecutionSummary Execute(IReadOnlyList<FoundationUnifiedResult> foundations)
    {
        return new TransactionGroupSafeExecutor(_doc).Execute(
            "PELRAREL Foundation Reinforcement",
            () =>
            {
                var summary = new FoundationExecutionSummary();
                var bridge = new BelmeZaFoundationBridgeV12(_doc);

                foreach (var foundation in foundations)
                {
                    try
                    {
                        // Only the demand part of the result reaches the bridge. The element id
                        // used for error rows comes from the foundation item itself.
                        var r = bridge.GenerateAndTag(foundation.ReinforcementDemand);
                        summary.Results.Add(r);
                        // Only the exact strings "WARNING" and "ERROR" are singled out. Any other
                        // status, even an empty or unknown one, counts as a success.
                        if (r.Status == "WARNING") summary.WarningCount++;
                        else if (r.Status == "ERROR") summary.ErrorCount++;
                        else summary.SuccessCount++;
                    }
                    catch (Exception ex)
                    {
                        summary.ErrorCount++;
                        summary.Results.Add(new StructuralReinforcementRouteResult
                        {
                            RevitElementId = foundation.RevitElementId,
                            Kind = "Foundation",
                            Status = "ERROR",
                            Message = ex.Message
                        });
                    }
                }
                return summary;
            });
    }
}
