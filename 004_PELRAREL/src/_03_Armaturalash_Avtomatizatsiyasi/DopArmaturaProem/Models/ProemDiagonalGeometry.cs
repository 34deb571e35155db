/*
 * Holds the end points of one diagonal bar at the wall's front and back faces, plus a distribution
 * direction.
 */
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Models
{
    public class ProemDiagonalGeometry
    {
        public XYZ StartFront { get; set; }
        public XYZ EndFront { get; set; }

        public XYZ StartBack { get; set; }
        public XYZ EndBack { get; set; }

        public XYZ DistributionDirection { get; set; }
    }
}
