/*
 * Splits grids into two numbered sequences: straight grids that run mostly along X and straight
 * grids that run mostly along Y. Each sequence is filtered by comparing the X and Y parts of the
 * line direction. It is then sorted by the midpoint coordinate across that direction and numbered
 * from 1. Each entry records its grid, its index, its direction flags and its midpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel.OqVaSathlar.Models;

namespace PelraRel.OqVaSathlar.Algorithms
{
    public class GridOrderingAlgorithm
    {
        public IList<GridIndexModel> OrderHorizontal(IList<Grid> grids)
        {
            // Horizontal grids are ranked by Y. For example, midpoints at Y 10, 0 and 5 receive
            // indices 3, 1 and 2.
            return grids
                .Where(IsHorizontal)
                .OrderBy(GetPositionY)
                .Select((grid, index) => CreateModel(grid, index + 1, true, false))
                .ToList();
        }

        public IList<GridIndexModel> OrderVertical(IList<Grid> grids)
        {
            return grids
                .Where(IsVertical)
                .OrderBy(GetPositionX)
                .Select((grid, index) => CreateModel(grid, index + 1, false, true))
                .ToList();
        }

        private GridIndexModel CreateModel(
            Grid grid,
            int index,
            bool horizontal,
            bool vertical)
        {
            return new GridIndexModel
            {
                Grid = grid,
                Index = index,
                IsHorizontal = horizontal,
                IsVertical = vertical,
                Position = GetCenterPoint(grid)
            };
        }

        private bool IsHorizontal(Grid grid)
        {
            // Curved grids fail the cast, so they are left out of both sequences.
            Line line = grid.Curve as Line;

            if (line == null)
            {
                return false;
            }

            XYZ direction = line.Direction;

            // A line at exactly 45 degrees has equal X and Y parts. It passes neither test, so it
            // appears in no sequence.
            return Math.Abs(direction.X) > Math.Abs(direction.Y);
        }

        private bool IsVertical(Grid grid)
        {
            Line line = grid.Curve as Line;

            if (line == null)
            {
                return false;
            }

            XYZ direction = line.Direction;

            return Math.Abs(direction.Y) > Math.Abs(direction.X);
        }

        private double GetPositionX(Grid grid)
        {
            XYZ center = GetCenterPoint(grid);
            return center.X;
        }

        private double GetPositionY(Grid grid)
        {
            XYZ center = GetCenterPoint(grid);
            return center.Y;
        }

        private XYZ GetCenterPoint(Grid grid)
        {
            Curve curve = grid.Curve;

            XYZ start = curve.GetEndPoint(0);
            XYZ end = curve.GetEndPoint(1);

            // The position is the average of the two endpoints. It is used both for ranking and as
            // the stored position.
            return (start + end) / 2.0;
        }
    }
}
