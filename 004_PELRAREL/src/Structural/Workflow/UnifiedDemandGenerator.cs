using System;
using PELRAREL.Structural.Core;
using PELRAREL.Structural.Integration;
using PELRAREL.Structural.RevitAdapter;

namespace PELRAREL.Structural.Workflow;

public sealed class UnifiedDemandGenerator : IStructuralDemandGenerator
{
    private readonly Func<FrameRcMemberDesignResult, StructuralReinforcementRouteResult>? _columnGenerator;

    public UnifiedDemandGenerator(Func<FrameRcMemberDesignResult, StructuralReinforcementRouteResult>? columnGenerator)
    {
        _columnGenerator = columnGenerator;
    }

    public StructuralReinforcementRouteResult Generate(FrameRcMemberDesignResult demand)
    {
        // Only columns are routed, and only when a column generator was supplied.
        if (demand.Kind == RevitFrameMemberKind.Column && _columnGenerator != null)
            return _columnGenerator(demand);

        // Every other member kind, or a column with no generator, gets a NOT_IMPLEMENTED result
        // instead of an exception.
        return new StructuralReinforcementRouteResult
        {
            RevitElementId = demand.RevitElementId,
            Kind = demand.Kind.ToString(),
            Status = "NOT_IMPLEMENTED",
            Message = "Verified generator bridge мавжуд эмас."
        };
    }
}
