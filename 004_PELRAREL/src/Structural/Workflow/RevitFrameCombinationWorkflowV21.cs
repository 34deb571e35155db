/*
 * Builds the active 2D frame from the document, checks it, builds loads, solves the combinations,
 * forms a signed envelope and designs beams with the injected concrete design code. Every stage is
 * returned in one result. Each failure exits early with Status "ERROR" and a message, leaving the
 * later fields unset, and a full run ends with Status "READY".
 */
using PELRAREL.Structural.Core;
using PELRAREL.Structural.DesignCodes;
using PELRAREL.Structural.FEM;
using PELRAREL.Structural.RevitAdapter;
using PELRAREL.Structural.QA;
using Autodesk.Revit.DB;

namespace PELRAREL.Structural.Workflow;

public sealed class RevitFrameCombinationWorkflowResultV21
{
    public FrameModel2D Model { get; set; }
    public StructuralModelQaReport ModelQa { get; set; }
    public StructuralLoadScenarioV21 LoadScenario { get; set; }
    public Dictionary<string, FrameAnalysisResult2D> CombinationResults { get; set; } = new();
    public IReadOnlyList<SignedEnvelopeCaseResult> SignedEnvelope { get; set; }
    public IReadOnlyList<BeamDesignResultV20> BeamDesign { get; set; }
    public string DesignCodeName { get; set; } = "";
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class RevitFrameCombinationWorkflowV21
{
    private readonly Document _doc;
    private readonly IStructuralLoadScenarioProviderV21 _loads;
    private readonly IConcreteDesignCode _designCode;
    private readonly FrameRcDesignSettings _designSettings;

    public RevitFrameCombinationWorkflowV21(
        Document doc,
        IStructuralLoadScenarioProviderV21 loads,
        IConcreteDesignCode designCode,
        FrameRcDesignSettings designSettings)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _loads = loads ?? throw new ArgumentNullException(nameof(loads));
        _designCode = designCode ?? throw new ArgumentNullException(nameof(designCode));
        // The document, load provider and design code are required, but missing design settings
        // fall back to a default FrameRcDesignSettings.
        _designSettings = designSettings ?? new FrameRcDesignSettings();
    }

    public RevitFrameCombinationWorkflowResultV21 Run()
    {
        var builder = new RevitPhysicalFrame2DBuilder(_doc, null);
        var model = builder.BuildActiveFrame();
        var qa = StructuralModelQa.Check(model);

        var result = new RevitFrameCombinationWorkflowResultV21
        {
            Model = model,
            ModelQa = qa,
            DesignCodeName = _designCode.CodeName
        };

        // A model that fails QA never reaches the load provider, and its errors are joined one per
        // line into Message.
        if (!qa.CanSolve)
        {
            result.Status = "ERROR";
            result.Message = string.Join("\n", qa.Errors);
            return result;
        }

        // The same builder supplies MemberMap to both the load provider and the beam design, so
        // loads and design refer to the same member mapping.
        var scenario = _loads.Build(model, builder.MemberMap);
        result.LoadScenario = scenario;

        // With no combination there is nothing to solve, so the run stops here while keeping the
        // built scenario in the result.
        if (scenario.Combinations.Count == 0)
        {
            result.Status = "ERROR";
            result.Message = "Load combination yo‘q.";
            return result;
        }

        var solver = new FrameCaseSolver2DV20();
        var combos = solver.SolveCombinations(model, scenario.Cases, scenario.Combinations);
        var envelope = solver.BuildSignedEnvelope(model, combos);

        var service = new BeamSignedDesignServiceV21(_designCode);
        var beams = service.Design(envelope, builder.MemberMap, _designSettings);

        result.CombinationResults = combos;
        result.SignedEnvelope = envelope;
        result.BeamDesign = beams;
        result.Status = "READY";
        // With, for example, 4 combinations and 6 designed beams, Message reads "Combos=4;
        // Beams=6; Code=" followed by the code name.
        result.Message = $"Combos={combos.Count}; Beams={beams.Count}; Code={_designCode.CodeName}";

        return result;
    }
}
