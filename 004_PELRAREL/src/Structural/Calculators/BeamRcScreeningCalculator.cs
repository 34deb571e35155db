/*
 * Screens a reinforced-concrete beam whose design moment, shear, steel area and elastic deflection
 * arrive as inputs. Shear screening always runs on the section width and effective depth.
 * Crack-width screening runs only with a positive longitudinal steel area, and cracked deflection
 * only with a positive elastic deflection. Results are stored by key, with a warning message when
 * the crack limit is exceeded.
 */
using PELRAREL.Structural.Core;
using PELRAREL.Structural.Models;

namespace PELRAREL.Structural.Calculators
{
    public sealed class BeamRcScreeningInput
    {
        public RectSection Section {get;set;}=new();
        public double DesignMomentKNm {get;set;}
        public double DesignShearKN {get;set;}
        public double LongitudinalSteelAreaMm2 {get;set;}
        public double ElasticDeflectionMm {get;set;}
        public double SteelRsMPa {get;set;}=355;
        public double SteelEsMPa { get; set; } = 200000.0;
        public double ConcreteShearCapacityMPa {get;set;}=0.6;
        public double CrackSpacingMm {get;set;}=150;
        public double AllowableCrackWidthMm {get;set;}=0.3;
        public double EffectiveStiffnessRatio {get;set;}=0.5;
    }

    public sealed class BeamRcScreeningCalculator
    {
        public CalculationResult Calculate(BeamRcScreeningInput x)
        {
            var r=new CalculationResult{ElementType="BeamRC-Screening"};
            double d=x.Section.EffectiveDepthMm;
            var shear=BeamShearScreening.Calculate(x.DesignShearKN,x.Section.WidthMm,d,x.ConcreteShearCapacityMPa,x.SteelRsMPa);
            r.Values["shear_stress_MPa"]=shear.ShearStressMPa;
            r.Values["Asw_per_s_mm2_per_mm"]=shear.RequiredStirrupAreaPerSpacingMm2PerMm;
            // CrackWidthScreening throws on a steel area that is not positive, so a zero area
            // omits the crack values instead of failing.
            if(x.LongitudinalSteelAreaMm2>0)
            {
                var crack=CrackWidthScreening.Calculate(x.DesignMomentKNm,d,x.LongitudinalSteelAreaMm2,x.SteelEsMPa,x.CrackSpacingMm,x.AllowableCrackWidthMm);
                r.Values["steel_stress_MPa"]=crack.SteelStressMPa;
                r.Values["estimated_crack_width_mm"]=crack.EstimatedCrackWidthMm;
                if(!crack.Passed) r.Messages.Add("WARNING: crack screening limit exceeded.");
            }
            if(x.ElasticDeflectionMm>0) r.Values["cracked_deflection_screen_mm"]=CrackedDeflectionScreening.CalculateMm(x.ElasticDeflectionMm,x.EffectiveStiffnessRatio);
            // Set to true whatever the screening outcome; an exceeded crack limit shows only as a
            // message.
            r.Passed=true;
            r.Messages.Add("Engineering screening only; final code-specific RC checks not yet enabled.");
            return r;
        }
    }
}
