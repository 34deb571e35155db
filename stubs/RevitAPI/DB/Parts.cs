// Stand-in for Revit's API (Autodesk.Revit.DB parts: PartUtils, Part, PartMaker, PartsVisibility): Revit is a host program and is
// not rebuilt here. CreateParts makes one part per layer of a straight wall (a box over its line from base to top); merging joins
// parts into one; DivideParts cuts parts by lines of a sketch plane (each line and the plane's normal span a cutting plane, which
// here must contain or cross the parts' extrusion axis). A part that was merged or divided keeps its children; deleting a maker
// or a source deletes what was made from it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum PartsVisibility { ShowPartsOnly = 0, ShowOriginalOnly = 1, ShowPartsAndOriginal = 2 }

    public class Part : Element
    {
        internal readonly List<ElementId> Sources = new List<ElementId>();
        internal PartMaker Maker;

        public ICollection<LinkElementId> GetSourceElementIds() => Sources.Select(s => new LinkElementId(s)).ToList();
    }

    public class PartMaker : Element
    {
        internal readonly List<ElementId> Sources = new List<ElementId>();
    }

    public static class PartUtils
    {
        public static bool HasAssociatedParts(Document document, ElementId elementId) => Children(document, elementId).Any();

        public static ICollection<ElementId> GetAssociatedParts(Document document, ElementId elementId, bool includePartsWithAssociatedParts, bool includeAllChildren)
        {
            var found = new List<Part>();
            var next = Children(document, elementId).ToList();
            while (next.Count > 0)
            {
                found.AddRange(next.Where(p => !found.Contains(p)));
                next = includeAllChildren ? next.SelectMany(p => Children(document, p.Id)).Where(p => !found.Contains(p)).Distinct().ToList() : new List<Part>();
            }
            return found.Where(p => includePartsWithAssociatedParts || !HasAssociatedParts(document, p.Id)).Select(p => p.Id).ToList();
        }

        public static PartMaker GetAssociatedPartMaker(Document document, ElementId elementId) =>
            document.Elements.OfType<PartMaker>().FirstOrDefault(m => m.Sources.Contains(elementId));

        /// <summary>
        /// Only walls whose location is a straight line, and that have no parts yet, pass this
        /// check; Revit also makes parts from curved walls and from other layered hosts such as
        /// floors, roofs and ceilings.
        /// </summary>
        public static bool AreElementsValidForCreateParts(Document document, ICollection<ElementId> elementIds) =>
            elementIds.Count > 0 && elementIds.All(id => document.GetElement(id) is Wall w && (w.Location as LocationCurve)?.Curve is Line && !HasAssociatedParts(document, id));

        public static void CreateParts(Document document, ICollection<ElementId> elementIds)
        {
            if (!AreElementsValidForCreateParts(document, elementIds))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements cannot be divided into parts.");
            var maker = document.AddElement(new PartMaker { Name = "Part Maker" });
            maker.Sources.AddRange(elementIds);
            foreach (ElementId id in elementIds)
            {
                var wall = (Wall)document.GetElement(id);
                var line = (Line)((LocationCurve)wall.Location).Curve;
                double z0 = ((document.GetElement(wall.LevelId) as Level)?.Elevation ?? 0) + (wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);
                // Each layer becomes a plain box that rises from the level plus the base offset by
                // the unconnected height parameter, or by zero when that is unset; Revit's parts
                // follow the wall's real shape, with its top constraint, openings and joins.
                double h = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0;
                XYZ a = new XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, z0), b = new XYZ(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, z0);
                XYZ n = wall.Orientation;
                IList<CompoundStructureLayer> layers = wall.WallType?.GetCompoundStructure()?.GetLayers();
                var widths = layers != null && layers.Count > 0 ? layers.Select(l => (l.Width, l.MaterialId)).ToList() : new List<(double, ElementId)> { (wall.Width, ElementId.InvalidElementId) };
                // layers run from the exterior face (along the orientation) inward
                double off = wall.Width / 2;
                foreach (var (width, material) in widths)
                {
                    var basePts = new List<XYZ> { a + n * off, b + n * off, b + n * (off - width), a + n * (off - width) };
                    off -= width;
                    if (width <= 1e-9) continue;
                    Part p = MakePart(document, maker, new[] { id }, new List<SolidPrism> { new SolidPrism(basePts, XYZ.BasisZ, h) });
                    p.get_Parameter(BuiltInParameter.DPART_MATERIAL_ID_PARAM).Init(material ?? ElementId.InvalidElementId);
                }
            }
        }

        public static bool ArePartsValidForMerge(Document document, ICollection<ElementId> partIds) =>
            partIds.Count > 1 && partIds.All(id => document.GetElement(id) is Part && !HasAssociatedParts(document, id));

        public static PartMaker CreateMergedPart(Document document, ICollection<ElementId> partIds)
        {
            if (!ArePartsValidForMerge(document, partIds))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parts cannot be merged.");
            var maker = document.AddElement(new PartMaker { Name = "Part Maker" });
            maker.Sources.AddRange(partIds);
            var parts = partIds.Select(id => (Part)document.GetElement(id)).ToList();
            Part merged = MakePart(document, maker, partIds, parts.SelectMany(Prisms).ToList());
            merged.get_Parameter(BuiltInParameter.DPART_MATERIAL_ID_PARAM).Init(parts[0].get_Parameter(BuiltInParameter.DPART_MATERIAL_ID_PARAM).AsElementId());
            return maker;
        }

        public static bool ArePartsValidForDivide(Document document, ICollection<ElementId> elementIdsToDivide) =>
            elementIdsToDivide.Count > 0 && elementIdsToDivide.All(id => document.GetElement(id) is Part && !HasAssociatedParts(document, id));

        public static PartMaker DivideParts(Document document, ICollection<ElementId> elementIdsToDivide, ICollection<ElementId> intersectingReferenceIds,
            IList<Curve> curveArray, ElementId sketchPlaneId)
        {
            // intersectingReferenceIds is never read here, whereas Revit also divides the parts by
            // the levels, grids and reference planes it names.
            if (!ArePartsValidForDivide(document, elementIdsToDivide))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parts cannot be divided.");
            XYZ normal = (document.GetElement(sketchPlaneId) as SketchPlane)?.GetPlane()?.Normal
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The sketch plane does not exist.");
            var maker = document.AddElement(new PartMaker { Name = "Part Maker" });
            maker.Sources.AddRange(elementIdsToDivide);
            foreach (ElementId id in elementIdsToDivide)
            {
                var part = (Part)document.GetElement(id);
                var pieces = new List<List<SolidPrism>> { Prisms(part).ToList() };
                foreach (Curve c in curveArray)
                {
                    // Each curve counts as the straight line through its two end points, so an arc
                    // cuts along its chord. A line at a slant to a prism's extrusion makes Side
                    // throw, while Revit divides along any sketch curve at any angle.
                    XYZ a = c.GetEndPoint(0), cut = (c.GetEndPoint(1) - a).CrossProduct(normal).Normalize();
                    pieces = pieces.SelectMany(piece => new[] { Side(piece, a, cut, 1), Side(piece, a, cut, -1) }).Where(s => s.Count > 0).ToList();
                }
                ElementId material = part.get_Parameter(BuiltInParameter.DPART_MATERIAL_ID_PARAM).AsElementId();
                foreach (var piece in pieces)
                    MakePart(document, maker, new[] { id }, piece).get_Parameter(BuiltInParameter.DPART_MATERIAL_ID_PARAM).Init(material);
            }
            return maker;
        }

        private static IEnumerable<Part> Children(Document document, ElementId id) => document.Elements.OfType<Part>().Where(p => p.Sources.Contains(id));

        private static IEnumerable<SolidPrism> Prisms(Part p) => p.get_Geometry(new Options()).OfType<Solid>().SelectMany(s => s.Prisms);

        private static Part MakePart(Document document, PartMaker maker, IEnumerable<ElementId> sources, List<SolidPrism> prisms)
        {
            var solid = new Solid();
            solid.Prisms.AddRange(prisms);
            SolidPrism.Refresh(solid);
            var part = new Part { Name = "Part", Maker = maker, Category = Category.GetCategory(document, BuiltInCategory.OST_Parts), Geometry = new GeometryElement(new[] { solid }) };
            part.Sources.AddRange(sources);
            document.AddElement(part).get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Init("");
            return part;
        }

        /// <summary>The pieces of the prisms on one side of the plane through p with normal n.</summary>
        private static List<SolidPrism> Side(List<SolidPrism> prisms, XYZ p, XYZ n, int sign)
        {
            var res = new List<SolidPrism>();
            foreach (SolidPrism pr in prisms)
            {
                double along = pr.Dir.DotProduct(n);
                if (Math.Abs(along) < 1e-9)
                {
                    // the plane holds the extrusion axis: clip the base polygon
                    var kept = new List<XYZ>();
                    for (int i = 0; i < pr.Base.Count; i++)
                    {
                        XYZ q0 = pr.Base[i], q1 = pr.Base[(i + 1) % pr.Base.Count];
                        double d0 = sign * (q0 - p).DotProduct(n), d1 = sign * (q1 - p).DotProduct(n);
                        if (d0 >= -1e-9) kept.Add(q0);
                        if ((d0 > 1e-9 && d1 < -1e-9) || (d0 < -1e-9 && d1 > 1e-9)) kept.Add(q0 + (q1 - q0) * (d0 / (d0 - d1)));
                    }
                    var probe = new SolidPrism(kept, pr.Dir, pr.Length);
                    if (kept.Count >= 3 && probe.Area > 1e-9) res.Add(probe);
                }
                else if (Math.Abs(Math.Abs(along) - 1) < 1e-9)
                {
                    // the plane crosses the axis: cut the length
                    double t = (p - pr.Base[0]).DotProduct(n) / along;
                    bool lowKept = sign * along < 0;
                    double from = lowKept ? 0 : Math.Max(0, t), to = lowKept ? Math.Min(pr.Length, t) : pr.Length;
                    if (to - from > 1e-9) res.Add(new SolidPrism(pr.Base.Select(q => q + pr.Dir * from).ToList(), pr.Dir, to - from));
                }
                else throw new Autodesk.Revit.Exceptions.InvalidOperationException("Stand-in: parts are cut only along or across their extrusion.");
            }
            return res;
        }
    }
}
