/*
 * Screens beam shear by comparing the average shear stress over width times effective depth with a
 * concrete capacity. For the force beyond the concrete share, it derives the stirrup area per unit
 * spacing using a 0.9d lever arm.
 */
using System;

namespace PELRAREL.Structural.Core
{
    public sealed class ShearScreeningResult
    {
        public double ShearStressMPa { get; set; }
        public double ConcreteCapacityMPa { get; set; }
        public double RequiredStirrupAreaPerSpacingMm2PerMm { get; set; }
        public bool ConcreteOnlyPass { get; set; }
    }

    public static class BeamShearScreening
    {
        public static ShearScreeningResult Calculate(double shearKN, double widthMm, double effectiveDepthMm, double concreteShearCapacityMPa, double stirrupSteelRsMPa)
        {
            if (widthMm <= 0 || effectiveDepthMm <= 0 || concreteShearCapacityMPa < 0 || stirrupSteelRsMPa <= 0)
                throw new ArgumentOutOfRangeException();
            double v=Math.Abs(shearKN)*1000.0; // N
            double tau=v/(widthMm*effectiveDepthMm);
            double vc=concreteShearCapacityMPa*widthMm*effectiveDepthMm; // N
            // Example: V = 150 kN, b = 300, d = 460, capacity 0.6 MPa gives stress 1.09 MPa,
            // concrete share 82.8 kN and (150000 - 82800) / (355 x 414) = 0.457 mm2/mm.
            double asw=Math.Max(0,v-vc)/(stirrupSteelRsMPa*0.9*effectiveDepthMm);
            return new ShearScreeningResult{ShearStressMPa=tau,ConcreteCapacityMPa=concreteShearCapacityMPa,RequiredStirrupAreaPerSpacingMm2PerMm=asw,ConcreteOnlyPass=tau<=concreteShearCapacityMPa};
        }
    }
}
