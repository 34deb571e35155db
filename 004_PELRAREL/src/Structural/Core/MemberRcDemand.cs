/*
 * Carries one FEM member's design axial force, shear and moment for RC sizing.
 */
namespace PELRAREL.Structural.Core
{
    public sealed class MemberRcDemand
    {
        public int MemberId { get; set; }
        public double NDesignKN { get; set; }
        public double VDesignKN { get; set; }
        public double MDesignKNm { get; set; }
    }
}
