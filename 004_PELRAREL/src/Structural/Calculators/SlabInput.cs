/*
 * Holds the inputs for a slab calculation: span, thickness, cover (25 mm by default) and fresh
 * default load, factor and steel objects.
 */
using PELRAREL.Structural.Models;

namespace PELRAREL.Structural.Calculators
{
    public sealed class SlabInput { public double SpanM { get; set; } public double ThicknessMm { get; set; } public double CoverMm { get; set; } = 25.0; public LoadSet Loads { get; set; } = new(); public DesignFactors Factors { get; set; } = new(); public ReinforcementMaterial Steel { get; set; } = new(); }
}
