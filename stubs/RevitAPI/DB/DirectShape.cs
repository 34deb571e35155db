// Stand-in for Revit's API (Autodesk.Revit.DB.DirectShape): Revit is a host program and is not rebuilt here.
// A DirectShape keeps the shape it is given as its geometry, in the category it is created with.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class DirectShape : Element
    {
        public string ApplicationId { get; set; } = "";
        public string ApplicationDataId { get; set; } = "";

        public static DirectShape CreateElement(Document document, ElementId categoryId) =>
            document.AddElement(new DirectShape { Category = Category.GetCategory(document, categoryId) });

        public static bool IsValidCategoryId(ElementId categoryId, Document document) => Category.GetCategory(document, categoryId) != null;

        public void SetShape(IList<GeometryObject> shape) => Geometry = new GeometryElement(shape);
    }
}
