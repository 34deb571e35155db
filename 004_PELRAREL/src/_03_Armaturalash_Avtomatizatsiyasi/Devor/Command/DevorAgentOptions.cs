/*
 * Holds optional wall-reinforcement parameters; every field is nullable, so a caller can leave any
 * bar size, spacing, cover or switch unset.
 */
namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Command
{
    public sealed class DevorAgentOptions
    {
        /// <summary>
        /// Sizes and spacings are in millimetres.
        /// </summary>
        public double? VerticalDiameterMm;
        public double? VerticalSpacingMm;

        public double? HorizontalDiameterMm;
        public double? HorizontalSpacingMm;

        public bool?   TwoLayers;
        public double? CoverMm;
        public double? LapMm;
        public bool?   ReleaseUp;
        public bool?   FoundationDowels;
        public bool?   TopBendOutward;
        public double? TopAnchorMm;

        public bool?   JoinThroughColumns;
        public double? TieDiameterMm;
        public bool?   Ties;

        public bool?   CreateSheets;
    }
}
