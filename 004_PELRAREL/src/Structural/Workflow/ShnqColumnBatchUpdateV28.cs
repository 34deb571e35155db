using System.Collections.Generic;
using Autodesk.Revit.DB;
using PELRAREL.Structural.RevitAdapter;

namespace PELRAREL.Structural.Workflow;

public sealed class ShnqColumnBatchUpdateSummaryV28
{
    public int NewCount { get; set; }
    public int UpdatedCount { get; set; }
    public int UnchangedCount { get; set; }
    public int SkippedCount { get; set; }
    public int ErrorCount { get; set; }
    public List<ShnqColumnAtomicUpdateResultV27> Results { get; set; } = new();
}

/// <summary>Batch update for columns only. No disconnected geometry fallback.</summary>
public sealed class ShnqColumnBatchUpdateV28
{
    private readonly Document _doc;
    public ShnqColumnBatchUpdateV28(Document doc) { _doc = doc; }
    public ShnqColumnBatchUpdateSummaryV28 Execute(IReadOnlyList<ShnqColumnDesignRowV26> rows, PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna.ColumnRebarSettings template)
    {
        var summary=new ShnqColumnBatchUpdateSummaryV28();
        var coordinator=new ShnqColumnAtomicUpdateCoordinatorV28(_doc);
        foreach(var row in rows)
        {
            // Skipped rows add no entry to Results, so Results.Count can be lower than rows.Count.
            if(row.Status!="READY_TO_DETAIL" || row.Uniaxial?.Best==null){summary.SkippedCount++;continue;}
            var r=coordinator.Execute(row,template); summary.Results.Add(r);
            // Any status other than NEW, UPDATED or UNCHANGED, including ERROR_ROLLED_BACK, is
            // counted as an error.
            switch(r.Status){case "NEW":summary.NewCount++;break;case "UPDATED":summary.UpdatedCount++;break;case "UNCHANGED":summary.UnchangedCount++;break;default:summary.ErrorCount++;break;}
        }
        return summary;
    }
}
