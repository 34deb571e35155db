/*
 * Gives closed-form moment, shear and maximum deflection for a beam under uniform load, choosing
 * coefficients by support condition; any condition other than fixed-fixed or cantilever uses the
 * simple-span formulas.
 */
using System;

namespace PELRAREL.Structural.Core
{
    public static class BeamMechanics
    {
        public static double UniformLoadMomentKNm(double qKNPerM, double spanM, BeamSupportCondition support)
        => support switch
        {
            BeamSupportCondition.FixedFixed => qKNPerM * spanM * spanM / 12.0,
            BeamSupportCondition.Cantilever => qKNPerM * spanM * spanM / 2.0,
            _ => qKNPerM * spanM * spanM / 8.0
        };

        /// <summary>
        /// Fixed-fixed shares the qL/2 end shear of a simple span; only a cantilever carries the
        /// full qL at its support.
        /// </summary>
        public static double UniformLoadShearKN(double qKNPerM, double spanM, BeamSupportCondition support)
            => support == BeamSupportCondition.Cantilever ? qKNPerM * spanM : qKNPerM * spanM / 2.0;

        public static double UniformLoadDeflectionMm(double qKNPerM, double spanM, double elasticModulusMPa, double inertiaMm4, BeamSupportCondition support)
        {
            if (elasticModulusMPa <= 0 || inertiaMm4 <= 0) throw new ArgumentOutOfRangeException();
            // q in N/mm: kN/m = N/mm, L in mm.
            double qN = qKNPerM;
            double l = spanM * 1000.0;
            double coeff = support switch
            {
                BeamSupportCondition.FixedFixed => 1.0/384.0,
                BeamSupportCondition.Cantilever => 1.0/8.0,
                _ => 5.0/384.0
            };
            // Example: simple span, q = 10 kN/m, L = 6 m, E = 30000 MPa, I = 3.125e9 mm4 gives
            // 5/384 x 10 x 6000^4 / 9.375e13 = 1.8 mm.
            return coeff * qN * Math.Pow(l,4) / (elasticModulusMPa * inertiaMm4);
        }
    }
}
