// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices.ControlledApplication, what LoaderApp and
// UIControlledApplication call): Revit is a host program and is not rebuilt here.
namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public ControlledApplication(string versionNumber = "2025") { VersionNumber = versionNumber; }

        /// <summary>The Revit year, e.g. "2025".</summary>
        public string VersionNumber { get; }
    }
}
