/*
 * Reads every physical foundation input from the document and runs each through one shared
 * FoundationUnifiedCalculator. It returns one result per input in the reader's order, and an empty
 * read gives an empty list.
 */
using Autodesk.Revit.DB;
using PELRAREL.Structural.Core;
using PELRAREL.Structural.RevitAdapter;

namespace PELRAREL.Structural.Workflow;

public sealed class FoundationUnifiedWorkflowService
{
    private readonly Document _doc;

    public FoundationUnifiedWorkflowService(Document doc)
    {
        _doc = doc;
    }

    public IReadOnlyList<FoundationUnifiedResult> Calculate()
    {
        var reader = new RevitPhysicalFoundationReader(_doc);
        var inputs = reader.Read();
        var calculator = new FoundationUnifiedCalculator();
        var results = new List<FoundationUnifiedResult>();

        foreach (var input in inputs)
            results.Add(calculator.Calculate(input));

        return results;
    }
}
