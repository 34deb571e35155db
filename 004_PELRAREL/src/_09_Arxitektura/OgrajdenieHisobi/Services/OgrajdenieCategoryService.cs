using Autodesk.Revit.DB;
using PelraRel.Core.Feedback;
using Microsoft.Win32;

namespace PelraRel._09_Arxitektura.OgrajdenieHisobi.Services
{
    /// <summary>
    /// The category the railing parts are made in, bound to and scheduled by: Generic Models.
    /// </summary>
    public sealed class OgrajdenieCategoryService
    {
        public Category Resolve(Document doc) => Category.GetCategory(doc, BuiltInCategory.OST_GenericModel);
    }
}
