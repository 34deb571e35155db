using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PELRAREL.Structural.Integration;
using PELRAREL.Structural.Slab;

namespace PELRAREL.Structural.Workflow;

public sealed class SlabExecutionSummary
{
    public int SuccessCount { get; set; }
    public int ErrorCount { get; set; }
    public List<StructuralReinforcementRouteResult> Results { get; set; } = new();
}

public sealed class SlabExecutionCoordinator
{
    private readonly Document _doc;

    public SlabExecutionCoordinator(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    public SlabExecutionSummary Execute(IReadOnlyList<SlabReinforcementDemand> slabs, SlabReinforcementSettings settings)
    {
        // The whole slab batch runs in one group. Per-slab exceptions are caught and recorded, so
        // they do not roll back the other slabs.
        return new TransactionGroupSafeExecutor(_doc).Execute("PELRAREL Slab Reinforcement", () =>
        {
            var summary = new SlabExecutionSummary();
            var bridge = new PelrarelSlabBridgeV16(_doc);
            foreach (var slab in slabs)
            {
                try
                {
                    var result = bridge.GenerateAndTag(slab, settings);
                    summary.Results.Add(result);
                    // Only a "PASS" status counts as success.
                    if (result.Status == "PASS") summary.SuccessCount++; else summary.ErrorCount++;
                }
                catch (Exception ex)
                {
                    summary.ErrorCount++;
                    summary.Results.Add(new StructuralReinforcementRouteResult
                    {
                        RevitElementId = slab.RevitElementId,
                        Kind = "Slab",
                        Status = "ERROR",
                        Message = ex.Message
                    });
                }
            }
            return summary;
        });
    }
}
