/*
 * Estimates crack width from steel stress: the moment over a 0.9d lever arm and the steel area
 * gives the stress, and strain times the given spacing gives the width.
 */
using System;

namespace PELRAREL.Structural.Core
{
    public sealed class CrackScreeningResult
    {
        public double SteelStressMPa { get; set; }
        public double EstimatedCrackWidthMm { get; set; }
        public bool Passed { get; set; }
    }

    public static class CrackWidthScreening
    {
        public static CrackScreeningResult Calculate(double momentKNm, double effectiveDepthMm, double steelAreaMm2, double steelElasticModulusMPa, double characteristicSpacingMm, double allowableCrackWidthMm)
        {
            if (effectiveDepthMm <= 0 || steelAreaMm2 <= 0 || steelElasticModulusMPa <= 0 || characteristicSpacingMm <= 0) throw new ArgumentOutOfRangeException();
            double z=0.9*effectiveDepthMm;
            double stress=Math.Abs(momentKNm)*1e6/z/steelAreaMm2;
            double width=stress/steelElasticModulusMPa*characteristicSpacingMm;
            // A non-positive allowable width always passes. Example: M = 100 kNm, d = 460, As =
            // 1000 mm2 gives 241.5 MPa and 241.5 / 200000 x 150 = 0.18 mm.
            return new CrackScreeningResult{SteelStressMPa=stress,EstimatedCrackWidthMm=width,Passed=allowableCrackWidthMm<=0||width<=allowableCrackWidthMm};
        }
    }
}
