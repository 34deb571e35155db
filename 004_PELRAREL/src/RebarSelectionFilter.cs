/*
 * Restricts interactive picking to elements in the Revit rebar category.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace PelraRel;

/// <summary>Фақат арматура элементларини танлашга рухсат беради.</summary>
public class RebarSelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element element)
    {
        if (element == null) return false;
        if (element.Category == null) return false;
        return element.Category.Id.Value == (long)BuiltInCategory.OST_Rebar;
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
        // Rejecting every reference means only whole elements can be picked, not faces, edges or
        // points.
        return false;
    }
}
