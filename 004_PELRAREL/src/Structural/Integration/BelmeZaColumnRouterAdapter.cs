/*
 * Plugs the column bridge into a router of host reinforcement bridges. It claims only members of
 * kind Column and turns the bridge's result into a route result. The message lists the bar count
 * and type, the required and provided area in mm², and the created element count.
 */
using PELRAREL.Structural.Core;
using PELRAREL.Structural.RevitAdapter;

namespace PELRAREL.Structural.Integration;

public sealed class BelmeZaColumnRouterAdapter : IStructuralHostReinforcementBridge
{
    private readonly BelmeZaColumnBridge _bridge;

    public BelmeZaColumnRouterAdapter(BelmeZaColumnBridge bridge)
    {
        _bridge = bridge;
    }

    public bool CanHandle(RevitFrameMemberKind kind)
    {
        return kind == RevitFrameMemberKind.Column;
    }

    public StructuralReinforcementRouteResult Generate(
        FrameRcMemberDesignResult demand)
    {
        // Exceptions from the bridge, such as a non-column element or a missing template, pass
        // through to the caller unchanged.
        var raw = _bridge.Generate(demand);

        return new StructuralReinforcementRouteResult
        {
            RevitElementId = raw.RevitElementId,
            Kind = "Column",
            Status = raw.Status,
            Message =
                $"{raw.TotalBars} x {raw.BarTypeName}; " +
                $"As req={raw.RequiredAsMm2:0.#} mm²; " +
                $"As prov={raw.ProvidedAsMm2:0.#} mm²; " +
                $"Created={raw.CreatedRebarCount}"
        };
    }
}
