/*
 * Holds four reinforcement update options, all defaulting to true. It also defines a summary that
 * pairs new, updated, unchanged and error counts with the list of planned ReinforcementUpdateRow
 * entries.
 */
using Autodesk.Revit.DB;
using PELRAREL.Structural.RevitAdapter;
using PELRAREL.Structural.Update;

namespace PELRAREL.Structural.Workflow;

public sealed class ReinforcementExecutionOptions
{
    public bool UpdateMode { get; set; } = true;
    public bool SkipUnchanged { get; set; } = true;
    public bool DeleteOldGeneratedBeforeRegenerate { get; set; } = true;
    public bool NeverDeleteManualRebar { get; set; } = true;
}

public sealed class ReinforcementExecutionSummary
{
    public int NewCount { get; set; }
    public int UpdatedCount { get; set; }
    public int UnchangedCount { get; set; }
    public int ErrorCount { get; set; }
    public List<ReinforcementUpdateRow> Plan { get; set; } = new();
}
