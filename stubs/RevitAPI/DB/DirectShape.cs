// Stand-in for Revit's API (Autodesk.Revit.DB.DirectShape, GeometryCreationUtilities): Revit is a host program and is not
// rebuilt here. A direct shape keeps the geometry it is given; an extrusion is a solid with its faces' loops and box.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class DirectShape : Element
    {
        public DirectShape() { }
        public string ApplicationId { get; set; } = "";
        public string ApplicationDataId { get; set; } = "";

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            var ds = new DirectShape { Category = Category.GetCategory(document, categoryId) };
            return document.AddElement(ds);
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Geometry = new GeometryElement(shape);
            var solids = shape.OfType<Solid>().Where(s => s.BoundingBox != null).ToList();
            if (solids.Count > 0)
                BoundingBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(solids.Min(s => s.BoundingBox.Min.X), solids.Min(s => s.BoundingBox.Min.Y), solids.Min(s => s.BoundingBox.Min.Z)),
                    Max = new XYZ(solids.Max(s => s.BoundingBox.Max.X), solids.Max(s => s.BoundingBox.Max.Y), solids.Max(s => s.BoundingBox.Max.Z))
                };
            Touch(true);
        }
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>The profile (outer loop first, planar) swept along the direction by the distance.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops == null || profileLoops.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No profile loops.");
            if (extrusionDist <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("extrusionDist");
            XYZ shift = extrusionDir.Normalize() * extrusionDist;
            var pts = profileLoops.SelectMany(l => l).Select(c => c.GetEndPoint(0)).ToList();
            pts.AddRange(pts.Select(p => p + shift).ToList());
            var outer = profileLoops[0].Select(c => c.GetEndPoint(0)).ToList();
            double area = 0;
            XYZ n = extrusionDir.Normalize();
            for (int i = 0; i < outer.Count; i++) area += outer[i].CrossProduct(outer[(i + 1) % outer.Count]).DotProduct(n) / 2;
            return new Solid
            {
                Volume = System.Math.Abs(area) * extrusionDist,
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)) },
                Centroid = pts.Aggregate(XYZ.Zero, (a, p) => a + p) / pts.Count
            };
        }
    }
}
