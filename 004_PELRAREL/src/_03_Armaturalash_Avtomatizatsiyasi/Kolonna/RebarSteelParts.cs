using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    /// <summary>
    /// Арматурага тегишли пўлат деталлар (стержень учидаги анкер пластина, ванна пайванд скобаси):
    /// умумий модель DirectShape, ўз стерженига UniqueId орқали боғланган; стержени йўқолгани
    /// DeleteOrphans билан ўчирилади.
    /// </summary>
    public static class RebarSteelParts
    {
        public const string AppId = "PelraRel.RebarSteelParts";
        private const double MmPerFt = 304.8;

        /// <summary>Plate side: four bar diameters, at least 50 mm, rounded up to 10 mm (internal feet).</summary>
        public static double AutoPlateSide(double barDiameter) =>
            Math.Ceiling(Math.Max(4 * barDiameter * MmPerFt, 50) / 10.0) * 10.0 / MmPerFt;

        /// <summary>Plate thickness: half a bar diameter, at least 6 mm, rounded up to 2 mm (internal feet).</summary>
        public static double AutoPlateThickness(double barDiameter) =>
            Math.Ceiling(Math.Max(0.5 * barDiameter * MmPerFt, 6) / 2.0) * 2.0 / MmPerFt;

        /// <summary>"100×100×10" in millimetres.</summary>
        public static string PlateText(double side, double thickness)
        {
            string s = Math.Round(side * MmPerFt).ToString(CultureInfo.InvariantCulture);
            return s + "×" + s + "×" + Math.Round(thickness * MmPerFt).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A square plate of the given side and thickness on the bar end at point, lying outward along
        /// direction, its sides along basisX. Invalid id (and a note) when it cannot be made.
        /// </summary>
        public static ElementId CreatePlate(Document doc, Rebar bar, XYZ point, XYZ direction, XYZ basisX, double side, double thickness,
            string comment, List<string> notes)
        {
            XYZ n = direction.Normalize();
            XYZ u = (basisX - n * basisX.DotProduct(n));
            if (u.GetLength() < 1e-9) u = n.CrossProduct(Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX);
            u = u.Normalize();
            XYZ v = n.CrossProduct(u).Normalize();
            XYZ c = point - u * (side / 2) - v * (side / 2);
            var loop = CurveLoop.Create(new List<Curve>
            {
                Line.CreateBound(c, c + u * side), Line.CreateBound(c + u * side, c + u * side + v * side),
                Line.CreateBound(c + u * side + v * side, c + v * side), Line.CreateBound(c + v * side, c)
            });
            return Make(doc, bar, new List<CurveLoop> { loop }, n, thickness, comment, notes);
        }

        /// <summary>A bath-weld sleeve: a bar-width steel strip of the given length under the joint, along direction.</summary>
        public static ElementId CreateWeldSleeve(Document doc, Rebar bar, XYZ start, XYZ direction, double width, double length,
            string comment, List<string> notes)
        {
            XYZ d = direction.Normalize();
            XYZ w = XYZ.BasisZ.CrossProduct(d);
            w = w.GetLength() < 1e-9 ? XYZ.BasisX : w.Normalize();
            XYZ c = start - w * (width / 2);
            var loop = CurveLoop.Create(new List<Curve>
            {
                Line.CreateBound(c, c + d * length), Line.CreateBound(c + d * length, c + d * length + w * width),
                Line.CreateBound(c + d * length + w * width, c + w * width), Line.CreateBound(c + w * width, c)
            });
            return Make(doc, bar, new List<CurveLoop> { loop }, XYZ.BasisZ.Negate(), width / 2, comment, notes);
        }

        private static ElementId Make(Document doc, Rebar bar, IList<CurveLoop> profile, XYZ dir, double depth, string comment, List<string> notes)
        {
            try
            {
                Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(profile, dir, depth);
                DirectShape ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                ds.ApplicationId = AppId;
                ds.ApplicationDataId = bar?.UniqueId ?? string.Empty;
                ds.SetShape(new List<GeometryObject> { solid });
                ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comment ?? string.Empty);
                return ds.Id;
            }
            catch (Exception ex)
            {
                notes?.Add((comment ?? "Пўлат деталь") + ": яратилмади (" + ex.Message + ")");
                return ElementId.InvalidElementId;
            }
        }

        /// <summary>Deletes the steel parts whose bar is no longer in the model; returns how many.</summary>
        public static int DeleteOrphans(Document doc)
        {
            var orphans = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                .Where(ds => ds.ApplicationId == AppId && !(doc.GetElement(ds.ApplicationDataId) is Rebar))
                .Select(ds => ds.Id).ToList();
            if (orphans.Count > 0) doc.Delete(orphans);
            return orphans.Count;
        }
    }
}
