/*
 * Carries the computed geometry of one wall opening: its centre, size, the wall's axes, and the
 * ready-made curves for side bars, hoops and diagonals. ProemRebarService reads Sides, Stirrups,
 * Diagonals, the direction vectors and ClippedOutCount from it to create the actual rebars. The
 * constructor creates the three collections empty, so a result with nothing generated still has
 * collections that can be iterated.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Models
{
    public class ProemGeometryResult
    {
        public ElementId ProemId { get; set; }
        public ElementId HostWallId { get; set; }

        public ProemType ProemType { get; set; }

        public XYZ Center { get; set; }

        public double Width { get; set; }
        public double Height { get; set; }

        public XYZ WallDirection { get; set; }

        public XYZ WallNormal { get; set; }

        public XYZ VerticalDirection { get; set; }

        /// <summary>
        /// Keyed by side; a side that has no entry is skipped when side bars are created.
        /// </summary>
        public Dictionary<ProemSide, ProemRebarGeometry> Sides { get; set; }

        public List<ProemStirrupGeometry> Stirrups { get; set; }

        public List<ProemDiagonalGeometry> Diagonals { get; set; }

        /// <summary>
        /// How many bars were skipped because they fall outside the wall. Zero when
        /// everything fits.
        /// </summary>
        public int ClippedOutCount { get; set; }

        public ProemGeometryResult()
        {
            Sides = new Dictionary<ProemSide, ProemRebarGeometry>();
            Stirrups = new List<ProemStirrupGeometry>();
            Diagonals = new List<ProemDiagonalGeometry>();
        }
    }

    /// <summary>
    /// Curves for one side, split by wall face; ProemRebarService creates each curve in either list
    /// as its own single-segment rebar.
    /// </summary>
    public class ProemRebarGeometry
    {
        public ProemSide Side { get; set; }

        public List<Curve> FrontCurves { get; set; }
        public List<Curve> BackCurves { get; set; }

        public ProemRebarGeometry()
        {
            FrontCurves = new List<Curve>();
            BackCurves = new List<Curve>();
        }
    }
}
