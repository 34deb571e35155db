/*
 * Screens a column for second-order effects in two steps. ColumnStabilityScreening turns clear
 * length, area, Ix and end condition into an effective length and slenderness. That effective
 * length then feeds ColumnSecondOrderScreening together with the axial force, first-order moment
 * and elastic modulus. The Euler load, load ratio, amplification and amplified moment are
 * reported, and Passed follows the second-order stability flag alone.
 */
using PELRAREL.Structural.Core;
using PELRAREL.Structural.Models;

namespace PELRAREL.Structural.Calculators
{
    public sealed class ColumnSecondOrderInput
    {
        public RectSection Section {get;set;}=new();
        public double AxialForceKN {get;set;}
        public double FirstOrderMomentKNm {get;set;}
        public double ClearLengthMm {get;set;}
        public double ElasticModulusMPa {get;set;}
        public ColumnEndCondition EndCondition {get;set;}
    }

    public sealed class ColumnSecondOrderCalculator
    {
        public CalculationResult Calculate(ColumnSecondOrderInput x)
        {
            var r=new CalculationResult{ElementType="ColumnSecondOrder-Screening"};
            var slender=ColumnStabilityScreening.Calculate(x.ClearLengthMm,x.Section.AreaMm2,x.Section.IxMm4,x.EndCondition,50.0);
            // Must follow the stability call, because it uses the effective length that call
            // returns.
            var second=ColumnSecondOrderScreening.Calculate(x.AxialForceKN,x.FirstOrderMomentKNm,x.ElasticModulusMPa,x.Section.IxMm4,slender.EffectiveLengthMm);
            r.Values["effective_length_mm"]=slender.EffectiveLengthMm;
            r.Values["slenderness"]=slender.Slenderness;
            r.Values["Euler_Ncr_kN"]=second.EulerCriticalLoadKN;
            r.Values["N_over_Ncr"]=second.LoadRatio;
            r.Values["moment_amplification"]=second.AmplificationFactor;
            r.Values["M2_screen_kNm"]=second.AmplifiedMomentKNm;
            r.Passed=second.StableByScreening;
            r.Messages.Add("Euler-based second-order screening only; RC effective stiffness and code-specific eccentric-compression interaction are not yet enabled.");
            return r;
        }
    }
}
