/*
 * Factors point, line or area loads as permanent x GammaG plus variable x GammaQ, so 5 and 3 kN/m
 * with 1.1 and 1.3 give 9.4 kN/m.
 */
using PELRAREL.Structural.Models;

namespace PELRAREL.Structural.Core
{
    public static class LoadCombinationEngine
    {
        public static double PointKN(LoadSet l, DesignFactors f) => l.PermanentKN * f.GammaG + l.VariableKN * f.GammaQ;
        public static double LineKNm(LoadSet l, DesignFactors f) => l.PermanentKNPerM * f.GammaG + l.VariableKNPerM * f.GammaQ;
        public static double AreaKNm2(LoadSet l, DesignFactors f) => l.PermanentKNPerM2 * f.GammaG + l.VariableKNPerM2 * f.GammaQ;
    }
}
