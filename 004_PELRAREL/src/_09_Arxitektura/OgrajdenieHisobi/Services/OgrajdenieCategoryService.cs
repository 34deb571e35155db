using Autodesk.Revit.DB;
using PelraRel.Core.Feedback;
using Microsoft.Win32;

namespace PelraRel._09_Arxitektura.OgrajdenieHisobi.Services
{
    /// <summary>
    /// This type has no members and no behaviour of its own.
    /// </summary>
    public sealed class OgrajdenieCategoryService
    {
    }
}
