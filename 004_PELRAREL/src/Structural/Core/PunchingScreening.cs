/*
 * Screens punching shear by enlarging the loaded rectangle by offset x d on every side. The
 * perimeter of that rectangle is the control perimeter, and force over perimeter x d is compared
 * with the capacity.
 */
using System;

namespace PELRAREL.Structural.Core
{
    public sealed class PunchingScreeningResult
    {
        public double ControlPerimeterMm { get; set; }
        public double ShearStressMPa { get; set; }
        public double CapacityMPa { get; set; }
        public bool Passed { get; set; }
    }

    public static class PunchingScreening
    {
        public static PunchingScreeningResult Calculate(double punchingForceKN, double loadedWidthMm, double loadedLengthMm, double effectiveDepthMm, double perimeterOffsetInD, double capacityMPa)
        {
            if (loadedWidthMm <= 0 || loadedLengthMm <= 0 || effectiveDepthMm <= 0 || perimeterOffsetInD < 0 || capacityMPa < 0)
                throw new ArgumentOutOfRangeException();
            double offset=perimeterOffsetInD*effectiveDepthMm;
            double width=loadedWidthMm+2*offset;
            double length=loadedLengthMm+2*offset;
            double perimeter=2*(width+length);
            double stress=Math.Abs(punchingForceKN)*1000.0/(perimeter*effectiveDepthMm);
            // Example: a 400 x 400 mm load, d = 450 and offset 2 give 2200 mm sides, perimeter
            // 8800 mm and 1500 kN / (8800 x 450) = 0.379 MPa.
            return new PunchingScreeningResult{ControlPerimeterMm=perimeter,ShearStressMPa=stress,CapacityMPa=capacityMPa,Passed=stress<=capacityMPa};
        }
    }
}
