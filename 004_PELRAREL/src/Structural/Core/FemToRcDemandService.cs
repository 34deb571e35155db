/*
 * Turns a member's force envelope into an RC demand record by copying its absolute maximum axial
 * force, shear and moment; a null envelope throws.
 */
using PELRAREL.Structural.FEM;
using System;

namespace PELRAREL.Structural.Core
{
    public static class FemToRcDemandService
    {
        public static MemberRcDemand FromEnvelope(MemberEnvelope2D e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            return new MemberRcDemand { MemberId = e.MemberId, NDesignKN = e.NAbsMaxKN, VDesignKN = e.VAbsMaxKN, MDesignKNm = e.MAbsMaxKNm };
        }
    }
}
