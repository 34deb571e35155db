/*
 * Selection filter that accepts only non-type, non-rebar elements that Revit reports as valid
 * rebar hosts; any exception counts as a rejection.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Uzellar
{
    /// <summary>Faqat arma qo‘yiladigan haqiqiy inshootlar (colonna, devor, plita...).</summary>
    internal sealed class RebarHostFilter : ISelectionFilter
    {
        public bool AllowElement(Element e)
        {
            if (e == null || e is Rebar || e is ElementType) return false;
            try { return RebarHostData.IsValidHost(e); }
            catch { return false; }
        }
        /// <summary>
        /// Sub-element references are always refused.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) => false;
    }
}
