namespace PELRAREL.Structural.Integration
{
    public sealed class RebarSelectionSettings
    {
        public int MinTotalBars { get; set; } = 4;
        public int MaxTotalBars { get; set; } = 24;
        /// <summary>Column layout with 4+2n bars normally produces an even total count. 4 bars is the practical lower bound.</summary>
        public bool RequireEvenTotalBarCount { get; set; } = true;
        public double MinDiameterMm { get; set; } = 10;
        public double MaxDiameterMm { get; set; } = 40;
    }
}
