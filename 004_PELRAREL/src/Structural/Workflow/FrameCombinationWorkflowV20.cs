/*
 * Chains a 2D frame analysis into beam design. The given load combinations are solved, their
 * results are folded into a signed envelope, and the envelope is designed into beam results
 * through the member maps and design settings. All three stages are returned together.
 */
using PELRAREL.Structural.Core;
using PELRAREL.Structural.FEM;
using PELRAREL.Structural.RevitAdapter;

namespace PELRAREL.Structural.Workflow;

public sealed class FrameCombinationWorkflowResultV20
{
    public Dictionary<string, FrameAnalysisResult2D> CombinationResults { get; set; } = new();
    public IReadOnlyList<SignedEnvelopeCaseResult> SignedEnvelope { get; set; }
    public IReadOnlyList<BeamDesignResultV20> BeamDesign { get; set; }
    public string Status { get; set; } = "";
}

public sealed class FrameCombinationWorkflowV20
{
    public FrameCombinationWorkflowResultV20 Run(
        FrameModel2D model,
        IReadOnlyDictionary<string, FrameLoadCase2D> cases,
        IReadOnlyList<FrameLoadCombination2D> combinations,
        IReadOnlyList<RevitFrameMemberMap> maps,
        FrameRcDesignSettings designSettings)
    {
        var solver = new FrameCaseSolver2DV20();
        var combos = solver.SolveCombinations(model, cases, combinations);
        var envelope = solver.BuildSignedEnvelope(model, combos);
        var beams = new BeamSignedDesignServiceV20().Design(envelope, maps, designSettings);

        return new FrameCombinationWorkflowResultV20
        {
            CombinationResults = combos,
            SignedEnvelope = envelope,
            BeamDesign = beams,
            Status = "PRELIMINARY_SIGNED_ENVELOPE_READY"
        };
    }
}
