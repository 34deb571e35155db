/*
 * Holds optional diameters, counts, spacing and flags as nullable public fields, where null means
 * not given.
 */
namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    public sealed class ColumnAgentOptions
    {
        public double? AuDiameterMm;
        public double? AsDiameterMm;
        /// <summary>
        /// Null, not zero, marks an unset count.
        /// </summary>
        public int? AsCountX;
        public int? AsCountY;
        public double? TieDiameterMm;
        public double? TieSpacingMm;
        public bool? Coupler;
        public bool? CreateSheets;
    }
}
