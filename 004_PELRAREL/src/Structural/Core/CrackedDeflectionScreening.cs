/*
 * Scales an elastic deflection up by dividing it by a stiffness ratio, so 1.8 mm at ratio 0.5
 * gives 3.6 mm; ratios outside (0,1] throw.
 */
using System;

namespace PELRAREL.Structural.Core
{
    public static class CrackedDeflectionScreening
    {
        // Screening: delta_cracked/elastic = 1/stiffnessRatio, stiffnessRatio in (0,1].
        public static double CalculateMm(double elasticDeflectionMm, double effectiveStiffnessRatio)
        {
            if (effectiveStiffnessRatio <= 0 || effectiveStiffnessRatio > 1) throw new ArgumentOutOfRangeException(nameof(effectiveStiffnessRatio));
            return elasticDeflectionMm / effectiveStiffnessRatio;
        }
    }
}
