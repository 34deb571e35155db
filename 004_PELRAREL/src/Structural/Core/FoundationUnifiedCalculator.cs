/*
 * Runs the bearing and punching calculations for one Revit footing from a single input and bundles
 * them with the derived reinforcement demand. FoundationResult comes from FoundationCalculator and
 * PunchingResult from PunchingCalculator. The demand reads its bottom steel from the bearing
 * result and raises a punching warning when punching fails.
 */
using PELRAREL.Structural.Calculators;
using PELRAREL.Structural.Models;
using PELRAREL.Structural.RevitAdapter;

namespace PELRAREL.Structural.Core
{
    public sealed class FoundationUnifiedResult
    {
        public int RevitElementId { get; set; }
        public CalculationResult? FoundationResult { get; set; }
        public CalculationResult? PunchingResult { get; set; }
        public PELRAREL.Structural.Integration.FoundationReinforcementDemand? ReinforcementDemand { get; set; }
        /// <summary>
        /// False when there is no foundation result; a missing punching result does not block a
        /// pass.
        /// </summary>
        public bool Passed => FoundationResult?.Passed==true && (PunchingResult is null || PunchingResult.Passed);
    }

    public sealed class FoundationUnifiedCalculator
    {
        public FoundationUnifiedResult Calculate(RevitFoundationCalculationInput x)
        {
            var bearing=new FoundationCalculator().Calculate(new FoundationInput{WidthM=x.WidthM,LengthM=x.LengthM,ThicknessMm=x.ThicknessMm,ColumnWidthM=x.ColumnWidthM,ColumnLengthM=x.ColumnLengthM,AxialForceKN=x.AxialForceKN,MomentXKNm=x.MomentXKNm,MomentYKNm=x.MomentYKNm,AllowableSoilPressureKPa=x.AllowableSoilPressureKPa,CoverMm=x.CoverMm,Steel=new ReinforcementMaterial{RsMPa=355}});
            // Column sizes arrive in metres and are converted to millimetres here; the perimeter
            // offset is fixed at 2.0.
            var punch=new PunchingCalculator().Calculate(new PunchingInput{ForceKN=x.AxialForceKN,LoadedWidthMm=x.ColumnWidthM*1000,LoadedLengthMm=x.ColumnLengthM*1000,SlabOrFootingThicknessMm=x.ThicknessMm,CoverMm=x.CoverMm,PerimeterOffsetInD=2.0,CapacityMPa=x.PunchingCapacityMPa});
            var demand=new FoundationReinforcementDemandService().Build(x.RevitElementId,bearing,!punch.Passed);
            return new FoundationUnifiedResult{RevitElementId=x.RevitElementId,FoundationResult=bearing,PunchingResult=punch,ReinforcementDemand=demand};
        }
    }
}
