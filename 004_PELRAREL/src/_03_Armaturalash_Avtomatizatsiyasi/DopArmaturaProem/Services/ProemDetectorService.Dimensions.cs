/*
 * Reads the size of a door or window instance. Each dimension comes from the first parameter that
 * GetDimension resolves from a fixed priority list. When none resolves, the value falls back to
 * the element's bounding box.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Services;

public partial class ProemDetectorService
{
    /// <summary>
    /// Rough (structural) width first, then the nominal width; without either, the bounding box
    /// measured along the wall.
    /// </summary>
    private static double GetWidth(FamilyInstance instance, BoundingBoxXYZ box, Wall wall)
    {
        double? width = GetDimension(instance, new[]
        {
            BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM,
            BuiltInParameter.FAMILY_WIDTH_PARAM,
            BuiltInParameter.DOOR_WIDTH,
            BuiltInParameter.WINDOW_WIDTH
        }, "Ширина");
        if (width.HasValue)
            return width.Value;

        // Walls whose location is not a straight line fall back to the global X axis.
        XYZ dir = XYZ.BasisX;
        if ((wall.Location as LocationCurve)?.Curve is Line line)
            dir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
        // Projecting all four plan corners onto the wall direction gives the box's extent along
        // the wall; e.g. a 1 x 0.2 box on a wall running along X measures 1.
        var along = new[]
        {
            new XYZ(box.Min.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0),
            new XYZ(box.Min.X, box.Max.Y, 0), new XYZ(box.Max.X, box.Max.Y, 0)
        }.Select(p => p.DotProduct(dir)).ToList();
        return along.Max() - along.Min();
    }

    private static double GetHeight(FamilyInstance instance, BoundingBoxXYZ box)
    {
        double? height = GetDimension(instance, new[]
        {
            BuiltInParameter.FAMILY_ROUGH_HEIGHT_PARAM,
            BuiltInParameter.FAMILY_HEIGHT_PARAM,
            BuiltInParameter.DOOR_HEIGHT,
            BuiltInParameter.WINDOW_HEIGHT
        }, "Высота");
        // Clamped so a degenerate box never gives a negative height.
        return height ?? Math.Max(0, box.Max.Z - box.Min.Z);
    }
}
