/*
 * Converts section or plate size and density to self-weight in kN/m or kN/m2, using g = 9.80665
 * m/s2.
 */
namespace PELRAREL.Structural.Core
{
    public static class SelfWeightEngine
    {
        public static double RectMemberKNPerM(double widthMm, double heightMm, double densityKgM3)
            => widthMm * heightMm / 1_000_000.0 * densityKgM3 * 9.80665 / 1000.0;

        public static double PlateKNPerM2(double thicknessMm, double densityKgM3)
            => thicknessMm / 1000.0 * densityKgM3 * 9.80665 / 1000.0;
    }
}
