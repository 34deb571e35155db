/*
 * Describes one rebar bar type as the selectors see it: its Revit id value, name and diameter in
 * millimetres.
 */
namespace PELRAREL.Structural.Integration
{
    public sealed class RebarCandidate
    {
        public long RebarTypeIdValue { get; set; }
        public string Name { get; set; } = "";
        public double DiameterMm { get; set; }
    }
}
