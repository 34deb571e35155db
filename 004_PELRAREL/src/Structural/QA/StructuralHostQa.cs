/*
 * Builds a QA report for designed members by pairing each member's calculation status with a check
 * of the rebar generated for it. Each member adds one row and exactly one count. The count is
 * ERROR when the member's required longitudinal area is negative, otherwise WARNING when no
 * generated bars are found, otherwise PASS.
 */
using Autodesk.Revit.DB;
using PELRAREL.Structural.Core;

namespace PELRAREL.Structural.QA;

public sealed class StructuralHostQaBuilder
{
    private readonly Document _doc;
    public StructuralHostQaBuilder(Document doc) => _doc = doc;

    public StructuralHostQaReport Build(IReadOnlyList<FrameRcMemberDesignResult> demands)
    {
        var report = new StructuralHostQaReport();
        // Bar counts and messages come from GeneratedRebarQaService, with one Check per member.
        var rebarQa = new GeneratedRebarQaService(_doc);

        foreach (var d in demands)
        {
            var rebarQaResult = rebarQa.Check(d.RevitElementId);
            // Only a negative area counts as a calculation error; zero passes.
            var calcStatus = d.RequiredLongitudinalAsMm2 >= 0.0 ? "PASS" : "ERROR";
            var reinStatus = rebarQaResult.HasGeneratedBars ? "PASS" : "WARNING";

            var row = new StructuralHostQaRow
            {
                RevitElementId = d.RevitElementId,
                Kind = d.Kind.ToString(),
                CalculationStatus = calcStatus,
                ReinforcementStatus = reinStatus,
                GeneratedRebarCount = rebarQaResult.RebarCount,
                Message = string.Join(" ", rebarQaResult.Messages)
            };

            report.Rows.Add(row);
            // Error outranks warning, so a member with a negative area and no bars counts once, as
            // an error. For example, members with statuses (PASS, PASS), (PASS, WARNING) and
            // (ERROR, WARNING) give 1 pass, 1 warning and 1 error.
            if (calcStatus == "ERROR") report.ErrorCount++;
            else if (reinStatus == "WARNING") report.WarningCount++;
            else report.PassCount++;
        }

        return report;
    }
}

public sealed class StructuralHostQaRow
{
    public int RevitElementId { get; set; }
    public string Kind { get; set; } = "";
    public string CalculationStatus { get; set; } = "";
    public string ReinforcementStatus { get; set; } = "";
    public int GeneratedRebarCount { get; set; }
    public string Message { get; set; } = "";
}

public sealed class StructuralHostQaReport
{
    public List<StructuralHostQaRow> Rows { get; set; } = new();
    public int PassCount { get; set; }
    public int WarningCount { get; set; }
    public int ErrorCount { get; set; }
    public bool HasErrors => ErrorCount > 0;
}
