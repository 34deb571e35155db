// Stand-in for Revit's API (Autodesk.Revit.DB.DirectShape): Revit is a host program and is not rebuilt here.
// A DirectShape keeps the shape it is given as its geometry, in the category it is created with.
using System.Collections.Generic;
using System.Linq;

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

        public void SetName(string name) => Name = name;

        /// <summary>The box of the solids it holds.</summary>
        internal override BoundingBoxXYZ ComputeBox(View view)
        {
            var boxes = (Geometry ?? new GeometryElement()).OfType<Solid>().Select(s => s.GetBoundingBox()).Where(b => b != null).ToList();
            if (boxes.Count == 0) return base.ComputeBox(view);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                Max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z)),
            };
        }
    }
}
