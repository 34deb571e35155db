/*
 * Snapshot entry for one generated rebar: its element id and the tag values parsed from it.
 */
namespace PELRAREL.Structural.Update;

public sealed class GeneratedRebarRecord
{
    public long RebarElementIdValue { get; set; }
    public int HostElementId { get; set; }
    public string Kind { get; set; } = "";
    public string Version { get; set; } = "";
    public double RequiredAsMm2 { get; set; }
    public double RequiredAswPerS { get; set; }
}
