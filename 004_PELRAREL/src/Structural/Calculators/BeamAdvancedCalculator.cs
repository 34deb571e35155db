/*
 * Computes design actions and required flexural steel for one reinforced-concrete beam under a
 * uniform line load. Self-weight from the section and the concrete density is added to the extra
 * permanent load. The loads are factored with GammaG and GammaQ and passed to BeamMechanics for
 * moment and shear under the chosen support, while deflection uses the unfactored sum. The moment
 * then goes to RcSizing.FlexuralAs, and every figure is stored by key in a CalculationResult.
 */
using PELRAREL.Structural.Core;
using PELRAREL.Structural.Models;

namespace PELRAREL.Structural.Calculators
{
    public sealed class BeamAdvancedInput
    {
        public double SpanM {get;set;}
        public RectSection Section {get;set;}=new();
        public ConcreteMaterial Concrete {get;set;}=new();
        public ReinforcementMaterial Steel {get;set;}=new();
        public double AdditionalPermanentKNPerM {get;set;}=0;
        public double VariableKNPerM {get;set;}=0;
        public double GammaG {get;set;}=1.1;
        public double GammaQ {get;set;}=1.3;
        public bool IncludeSelfWeight {get;set;}=true;
        public BeamSupportCondition Support {get;set;}
    }

    public sealed class BeamAdvancedCalculator
    {
        public CalculationResult Calculate(BeamAdvancedInput x)
        {
            var r=new CalculationResult{ElementType="BeamAdvanced"};
            // Example: a 300 x 500 mm section at 2500 kg/m3 gives 0.15 m2 x 2500 x 9.80665 / 1000,
            // about 3.68 kN/m.
            double selfWeight=x.IncludeSelfWeight?SelfWeightEngine.RectMemberKNPerM(x.Section.WidthMm,x.Section.HeightMm,x.Concrete.DensityKgM3):0;
            double permanent=x.AdditionalPermanentKNPerM+selfWeight;
            double design=permanent*x.GammaG+x.VariableKNPerM*x.GammaQ;
            double m=BeamMechanics.UniformLoadMomentKNm(design,x.SpanM,x.Support);
            double v=BeamMechanics.UniformLoadShearKN(design,x.SpanM,x.Support);
            // This call throws when the elastic modulus or Ix is not positive, so such input ends
            // in an exception before Passed is set.
            double delta=BeamMechanics.UniformLoadDeflectionMm(permanent+x.VariableKNPerM,x.SpanM,x.Concrete.ElasticModulusMPa,x.Section.IxMm4,x.Support);
            double asReq=RcSizing.FlexuralAs(m,x.Steel.RsMPa,x.Section.EffectiveDepthMm);
            r.Values["self_weight_kN_m"]=selfWeight;
            r.Values["q_design_kN_m"]=design;
            r.Values["M_design_kNm"]=m;
            r.Values["V_design_kN"]=v;
            r.Values["elastic_deflection_mm"]=delta;
            r.Values["As_required_mm2"]=asReq;
            r.Passed=x.SpanM>0&&x.Section.WidthMm>0&&x.Section.HeightMm>0&&x.Concrete.ElasticModulusMPa>0&&x.Steel.RsMPa>0;
            r.Messages.Add("Elastic deflection is mechanics-based and is not yet a cracked-RC code check.");
            r.Messages.Add("V_design is calculated; code-specific shear reinforcement design is reserved for v0.3.");
            return r;
        }
    }
}
