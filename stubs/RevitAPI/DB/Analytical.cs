// Stand-in for Revit's API (Autodesk.Revit.DB.Structure analytical model: AnalyticalElement, AnalyticalMember, AnalyticalPanel):
// Revit is a host program and is not rebuilt here. Analytical elements are plain elements of the model.
namespace Autodesk.Revit.DB.Structure
{
    public abstract class AnalyticalElement : Element { }

    public class AnalyticalMember : AnalyticalElement { public AnalyticalMember() { } }

    public class AnalyticalPanel : AnalyticalElement { public AnalyticalPanel() { } }
}
