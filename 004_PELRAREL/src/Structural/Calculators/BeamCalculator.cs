/*
 * Sizes a simply supported beam under uniform load: the line load from
 * LoadCombinationEngine.LineKNm gives M = qL²/8 and V = qL/2, and M feeds RcSizing.FlexuralAs.
 */
using PELRAREL.Structural.Models;
using PELRAREL.Structural.Core;

namespace PELRAREL.Structural.Calculators
{
    public sealed class BeamInput { public RectSection Section { get; set; } = new(); public LoadSet Loads { get; set; } = new(); public DesignFactors Factors { get; set; } = new(); public double SpanM { get; set; } public ReinforcementMaterial Steel { get; set; } = new(); }
    public sealed class BeamCalculator
    {
        public CalculationResult Calculate(BeamInput x) {
            // Example: q = 20 kN/m over 6 m gives M = 90 kNm and V = 60 kN; a zero or negative
            // moment yields zero steel.
            var r=new CalculationResult{ElementType="Beam"}; double q=LoadCombinationEngine.LineKNm(x.Loads,x.Factors); double m=q*x.SpanM*x.SpanM/8.0; double v=q*x.SpanM/2.0; double asReq=RcSizing.FlexuralAs(m,x.Steel.RsMPa,x.Section.EffectiveDepthMm);
            r.Values["q_design_kN_m"]=q;r.Values["Mmax_kNm"]=m;r.Values["Vmax_kN"]=v;r.Values["As_required_mm2"]=asReq;r.Passed=x.SpanM>0&&x.Section.WidthMm>0&&x.Section.HeightMm>0&&x.Steel.RsMPa>0;r.Messages.Add("MVP: simply-supported beam with uniform load.");return r; }
    }
}
