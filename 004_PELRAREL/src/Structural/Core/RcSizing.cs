/*
 * Gives required steel areas: flexure as M / (Rs x 0.9d), zero for a non-positive moment; axial as
 * the force left after concrete Rb x A, divided by Rs.
 */
using System;

namespace PELRAREL.Structural.Core
{
    public static class RcSizing
    {
        public static double FlexuralAs(double momentKNm, double rsMPa,double dMm)
        {
            if (momentKNm<=0) return 0;
            if(rsMPa<=0||dMm<=0) throw new ArgumentOutOfRangeException();
            double mNmm=momentKNm*1e6; double z=0.9*dMm; return mNmm/(rsMPa*z);
        }
        public static double AxialAs(double axialKN,double rbMPa,double areaMm2,double rsMPa)
        {
            // Example: 3000 kN, Rb 14.5 and 400 x 400 give (3000000 - 2320000) / 355 = 1915 mm2; a
            // negative Rb counts as zero.
            double n=Math.Max(0,axialKN*1000-Math.Max(0,rbMPa)*areaMm2);
            if(rsMPa<=0) throw new ArgumentOutOfRangeException(nameof(rsMPa)); return n/rsMPa;
        }
    }
}
