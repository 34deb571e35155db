/*
 * Builds a foundation reinforcement demand from a calculation result by reading the X and Y bottom
 * steel requirements by key. A null result or a missing key leaves that direction at zero, and top
 * steel is always zero.
 */
using PELRAREL.Structural.Models;
using PELRAREL.Structural.Integration;

namespace PELRAREL.Structural.Core
{
    public sealed class FoundationReinforcementDemandService
    {
        public FoundationReinforcementDemand Build(int revitElementId, CalculationResult? calculation, bool punchingWarning)
        {
            double asx=0, asy=0;
            if(calculation!=null)
            {
                if(calculation.Values.TryGetValue("AsX_required_mm2_per_m",out var x)) asx=x;
                if(calculation.Values.TryGetValue("AsY_required_mm2_per_m",out var y)) asy=y;
            }
            return new FoundationReinforcementDemand{RevitElementId=revitElementId,AsXBottomMm2PerM=asx,AsYBottomMm2PerM=asy,AsXTopMm2PerM=0,AsYTopMm2PerM=0,PunchingWarning=punchingWarning};
        }
    }
}
