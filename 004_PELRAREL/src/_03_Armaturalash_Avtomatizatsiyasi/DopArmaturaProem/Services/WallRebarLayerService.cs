/*
 * Works out how far the layers of wall reinforcement sit from the wall's mid-plane, using the wall
 * width, the covers set on the wall and the bar diameters passed in. Each cover is read from the
 * wall's cover parameter through its RebarCoverType and becomes 0 when any part of that chain is
 * missing. All values are in Revit internal feet, and the diameters must be given in feet too.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Linq;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Services
{
    public class WallRebarLayerService
    {
        private readonly Document _document;

        private const double LayerGapMm = 2;

        public WallRebarLayerService(Document document)
        {
            _document = document;
        }

        /// <summary>
        /// With both diameters 0, every offset is just half the wall width minus the matching
        /// cover.
        /// </summary>
        public WallRebarLayerResult GetLayers(Wall wall)
        {
            return GetLayers(wall, 0, 0);
        }

        public WallRebarLayerResult GetLayers(
            Wall wall,
            double verticalBarDiameter,
            double horizontalBarDiameter)
        {
            if (wall == null)
            {
                return null;
            }

            // Offsets are measured from the wall's centre plane, so they start from half the
            // width.
            double halfWidth = wall.Width / 2.0;

            double frontCover = GetCoverDistance(
                wall,
                BuiltInParameter.CLEAR_COVER_EXTERIOR);

            double backCover = GetCoverDistance(
                wall,
                BuiltInParameter.CLEAR_COVER_INTERIOR);

            // CLEAR_COVER_OTHER is read only to be passed through as OtherCover.
            double otherCover = GetCoverDistance(
                wall,
                BuiltInParameter.CLEAR_COVER_OTHER);

            double verticalRadius = Math.Max(0, verticalBarDiameter / 2.0);
            double horizontalRadius = Math.Max(0, horizontalBarDiameter / 2.0);

            // ============================================================
            // FRONT
            //
            // Tashqi tomon
            //
            // 1. Vertikal arm
            // 2. Gorizontal arm
            // ============================================================

            double frontVerticalOffset =
                halfWidth -
                frontCover -
                verticalRadius;

            // The horizontal bar lies inside the vertical one: for a 300 mm wall, 25 mm cover and
            // 12 mm and 10 mm bars, the vertical offset is 150 − 25 − 6 = 119 mm and the
            // horizontal offset is 150 − 25 − 12 − 5 = 108 mm.
            double frontHorizontalOffset =
                halfWidth -
                frontCover -
                verticalBarDiameter -
                horizontalRadius;

            // ============================================================
            // INSIDE
            //
            // Ichki tomon
            //
            // 1. Vertikal arm
            // 2. Gorizontal arm
            // ============================================================

            double verticalSideOffset =
                frontCover +
                verticalRadius;

            double backVerticalOffset =
                halfWidth -
                backCover -
                verticalRadius;

            double backHorizontalOffset =
                halfWidth -
                backCover -
                verticalBarDiameter -
                horizontalRadius;

            // ============================================================
            // XAVFSIZLIK
            // ============================================================

            frontVerticalOffset =
                System.Math.Max(0, frontVerticalOffset);

            frontHorizontalOffset =
                System.Math.Max(0, frontHorizontalOffset);

            backVerticalOffset =
                System.Math.Max(0, backVerticalOffset);

            backHorizontalOffset =
                System.Math.Max(0, backHorizontalOffset);

            // FrontOffset and BackOffset repeat the vertical-bar offsets.
            return new WallRebarLayerResult
            {
                FrontVerticalOffset = frontVerticalOffset,
                FrontHorizontalOffset = frontHorizontalOffset,

                BackVerticalOffset = backVerticalOffset,
                BackHorizontalOffset = backHorizontalOffset,

                FrontOffset = frontVerticalOffset,
                BackOffset = backVerticalOffset,
                VerticalSideOffset = verticalSideOffset,

                OtherCover = otherCover
            };
        }

        /// <summary>
        /// Cover parameters store the id of a RebarCoverType rather than a distance, so the
        /// distance is read from that type.
        /// </summary>
        private double GetCoverDistance(
            Wall wall,
            BuiltInParameter parameter)
        {
            Parameter param = wall.get_Parameter(parameter);

            if (param == null ||
                !param.HasValue ||
                param.StorageType != StorageType.ElementId)
            {
                return 0;
            }

            ElementId typeId = param.AsElementId();

            if (typeId == null ||
                typeId == ElementId.InvalidElementId)
            {
                return 0;
            }

            RebarCoverType coverType =
                _document.GetElement(typeId) as RebarCoverType;

            return coverType != null
                ? coverType.CoverDistance
                : 0;
        }

        private static double MmToFeet(double mm)
        {
            return mm / 304.8;
        }
    }

    /// <summary>
    /// All distances are in internal feet; the front and back offsets are measured from the wall's
    /// centre plane and are never negative.
    /// </summary>
    public class WallRebarLayerResult
    {
        public double FrontVerticalOffset { get; set; }
        public double FrontHorizontalOffset { get; set; }

        public double BackVerticalOffset { get; set; }
        public double BackHorizontalOffset { get; set; }

        public double VerticalSideOffset { get; set; }

        public double OtherCover { get; set; }

        public double FrontOffset { get; set; }
        public double BackOffset { get; set; }
    }
}
