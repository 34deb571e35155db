/*
 * Turns a millimetre offset and two endpoints into a dimension line that sits beside the measured
 * points, and picks which grids a grid dimension references. A horizontal line is moved toward
 * negative Y and a vertical one toward negative X. For grid placement, the grids are sorted along
 * the measuring axis. A chain keeps all of them, and any other type keeps only the outermost two.
 * The returned model also carries the direction, the placement type and the offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel.OqVaSathlar.Models;

namespace PelraRel.OqVaSathlar.Algorithms
{
    public class DimensionPlacementAlgorithm
    {
        public DimensionLinePlacement CalculateChainPlacement(
            XYZ firstPoint,
            XYZ lastPoint,
            double offsetMm,
            bool horizontal)
        {
            // Revit stores lengths in feet, so an offset of 304.8 mm becomes 1.0 before it is
            // subtracted from the coordinates.
            double offsetFeet = UnitUtils.ConvertToInternalUnits(
                offsetMm,
                UnitTypeId.Millimeters);

            XYZ startPoint;
            XYZ endPoint;

            // Both points move by the same amount, so the line keeps its length and direction. A
            // negative offset moves it to the opposite side.
            if (horizontal)
            {
                startPoint = new XYZ(
                    firstPoint.X,
                    firstPoint.Y - offsetFeet,
                    firstPoint.Z);

                endPoint = new XYZ(
                    lastPoint.X,
                    lastPoint.Y - offsetFeet,
                    lastPoint.Z);
            }
            else
            {
                startPoint = new XYZ(
                    firstPoint.X - offsetFeet,
                    firstPoint.Y,
                    firstPoint.Z);

                endPoint = new XYZ(
                    lastPoint.X - offsetFeet,
                    lastPoint.Y,
                    lastPoint.Z);
            }

            return new DimensionLinePlacement
            {
                StartPoint = startPoint,
                EndPoint = endPoint,
                IsHorizontal = horizontal
            };
        }

        public DimensionLinePlacement CalculateOverallPlacement(
            XYZ firstPoint,
            XYZ lastPoint,
            double offsetMm,
            bool horizontal)
        {
            // Overall lines are computed exactly like chain lines, so changing the chain
            // calculation changes both.
            return CalculateChainPlacement(
                firstPoint,
                lastPoint,
                offsetMm,
                horizontal);
        }

        public DimensionPlacementModel CalculateGridDimensionPlacement(
            List<Grid> grids,
            bool horizontal,
            DimensionPlacementType placementType,
            double offsetMm)
        {
            // With fewer than two grids there is nothing to measure between, so the caller gets
            // null instead of a model.
            if (grids == null || grids.Count < 2)
            {
                return null;
            }

            List<Grid> orderedGrids;

            // Grids are sorted by the first endpoint of their curve, not by the midpoint. If grids
            // are drawn in opposite directions, their order follows where each one starts.
            if (horizontal)
            {
                orderedGrids = grids
                    .OrderBy(g => g.Curve.GetEndPoint(0).X)
                    .ToList();
            }
            else
            {
                orderedGrids = grids
                    .OrderBy(g => g.Curve.GetEndPoint(0).Y)
                    .ToList();
            }

            DimensionPlacementModel model = new DimensionPlacementModel();

            model.IsHorizontal = horizontal;
            model.PlacementType = placementType;
            model.OffsetMm = offsetMm;

            if (placementType == DimensionPlacementType.Chain)
            {
                foreach (Grid grid in orderedGrids)
                {
                    model.Grids.Add(grid);
                }
            }
            else
            {
                // Any placement type other than Chain keeps only the extremes. For example, of
                // grids starting at X 0, 6 and 12, only 0 and 12 are kept.
                model.Grids.Add(orderedGrids.First());
                model.Grids.Add(orderedGrids.Last());
            }

            return model;
        }
    }
}
