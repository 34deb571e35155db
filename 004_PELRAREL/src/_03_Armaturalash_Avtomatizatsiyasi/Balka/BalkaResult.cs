/*
 * Holds counters of created reinforcement items by kind, a sheet count, the ids of created rebar
 * elements and warning messages. Add sums every counter of another result into this one and
 * appends its warnings, so several results can be combined into a running total.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka;

public class BalkaResult
{
    public int TopBars { get; set; }
    public int BottomBars { get; set; }
    public int SupportBars { get; set; }
    public int Stirrups { get; set; }
    public int SideBars { get; set; }
    public int Shpilkas { get; set; }
    public int SpanBars { get; set; }
    public int Anchors { get; set; }
    public int Splices { get; set; }
    public int Couplers { get; set; }
    public int Nakladkas { get; set; }
    public int BathWelds { get; set; }
    public int EndPlates { get; set; }

    public int RebarElements { get; set; }
    public int Sheets { get; set; }

    /// <summary>
    /// Get-only lists with initialisers, so they are never null and callers fill them in place.
    /// </summary>
    public List<ElementId> RebarIds { get; } = new List<ElementId>();
    public List<string> Warnings { get; } = new List<string>();

    /// <summary>
    /// o must not be null; it is only read, never changed.
    /// </summary>
    public void Add(BalkaResult o)
    {
        Sheets += o.Sheets;
        TopBars += o.TopBars; BottomBars += o.BottomBars; SupportBars += o.SupportBars;
        Stirrups += o.Stirrups; SideBars += o.SideBars; Shpilkas += o.Shpilkas;
        SpanBars += o.SpanBars; Anchors += o.Anchors; Splices += o.Splices;
        Couplers += o.Couplers; Nakladkas += o.Nakladkas; BathWelds += o.BathWelds;
        EndPlates += o.EndPlates; RebarElements += o.RebarElements;
        Warnings.AddRange(o.Warnings);
    }
}
