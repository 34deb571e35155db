/*
 * Container for generated-rebar records; Count reads the list's size.
 */
namespace PELRAREL.Structural.Update;

public sealed class GeneratedRebarSnapshot
{
    public List<GeneratedRebarRecord> Records { get; set; } = new();

    public int Count => Records.Count;
}
