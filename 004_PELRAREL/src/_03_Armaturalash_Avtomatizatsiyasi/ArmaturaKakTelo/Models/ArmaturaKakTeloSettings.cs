/*
 * Options for one run: whether to change the unobscured state, the value to apply, whether
 * couplers are included, and which elements to take.
 */
namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Models
{
    public class ArmaturaKakTeloSettings
    {
        public bool ChangeUnobscured { get; set; }
        public bool MakeUnobscured { get; set; }
        public bool ProcessCouplers { get; set; }
        public ElementsProcessVariant ProcessVariant { get; set; }
    }
}
