// Stand-in for Revit's API (Autodesk.Revit.DB.APIObject): Revit is a host program and is not rebuilt here.
// The base of Revit's non-element API objects (categories, parameters, sets, transforms, geometry, references).
using System;

namespace Autodesk.Revit.DB
{
    public class APIObject : IDisposable
    {
        public virtual void Dispose() { }
    }
}
