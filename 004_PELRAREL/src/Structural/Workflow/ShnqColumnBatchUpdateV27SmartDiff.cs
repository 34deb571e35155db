using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PELRAREL.Structural.RevitAdapter;

namespace PELRAREL.Structural.Workflow;

public sealed class ShnqColumnBatchUpdateSummaryV27
{
    public int Success { get; set; }
    public int Skipped { get; set; }
    public int Errors { get; set; }
    public List<ShnqColumnAtomicUpdateResultV27> Results { get; set; } = new();
}

/// <summary>
/// Calls the V27 coordinator's Replace, and counts only a "PASS" status as success.
/// </summary>
public sealed class ShnqColumnBatchUpdateV27
{
    private readonly Document _doc;
    public ShnqColumnBatchUpdateV27(Document doc) { _doc = doc; }
    public ShnqColumnBatchUpdateSummaryV27 Execute(IReadOnlyList<ShnqColumnDesignRowV26> rows, PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna.ColumnRebarSettings template)
    {
        var summary = new ShnqColumnBatchUpdateSummaryV27();
        var coordinator = new ShnqColumnAtomicUpdateCoordinatorV27(_doc);
        foreach (var row in rows)
        {
            // Rows that are not ready, or have no uniaxial solution, are counted as skipped and
            // get no result entry.
            if (row.Status != "READY_TO_DETAIL" || row.Uniaxial?.Best == null) { summary.Skipped++; continue; }
            var result = coordinator.Replace(row, template);
            summary.Results.Add(result);
            // Any status other than "PASS" is counted as an error.
            if (result.Status == "PASS") summary.Success++; else summary.Errors++;
        }
        return summary;
    }
}
