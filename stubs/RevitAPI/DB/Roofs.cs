// Stand-in for Revit's API (Autodesk.Revit.DB.RoofBase, RoofType): Revit is a host program and is not rebuilt here.
// A roof keeps its type and the geometry the model gives it.
namespace Autodesk.Revit.DB
{
    public class RoofType : HostObjAttributes
    {
        public RoofType() { }
    }

    public class RoofBase : HostObject
    {
        public RoofBase() { }
        public RoofType RoofType => Document?.GetElement(GetTypeId()) as RoofType;
    }
}
