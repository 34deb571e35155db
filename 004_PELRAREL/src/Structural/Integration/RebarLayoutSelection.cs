/*
 * Result of the column rebar selection: the bar type, total count and per-side extras, and the
 * required and provided areas.
 */
namespace PELRAREL.Structural.Integration
{
    /// <summary>Rational rectangular RC layout: total longitudinal bars = 4 + 2×n1 + 2×n2.</summary>
    public sealed class RebarLayoutSelection
    {
        public long RebarTypeIdValue { get; set; }
        public string RebarTypeName { get; set; } = "";
        public double DiameterMm { get; set; }
        public int TotalBarCount { get; set; }
        public int AsCountX { get; set; }
        public int AsCountY { get; set; }
        public double RequiredAreaMm2 { get; set; }
        public double ProvidedAreaMm2 { get; set; }
        /// <summary>
        /// A tolerance of 1e-9 mm² keeps rounding in the area products from failing an exact match.
        /// </summary>
        public bool Passed => ProvidedAreaMm2 + 1e-9 >= RequiredAreaMm2;
    }
}
