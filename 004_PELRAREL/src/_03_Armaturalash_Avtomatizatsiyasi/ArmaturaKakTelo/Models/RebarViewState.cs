/*
 * Plain data holder that pairs a rebar id and a view id with unobscured and visibility flags.
 */
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Models
{
    public class RebarViewState
    {
        public ElementId RebarId { get; set; }
        public ElementId ViewId { get; set; }
        public bool IsUnobscured { get; set; }
        public bool IsVisible { get; set; }
    }
}
