// Stand-in for Revit's API (Autodesk.Revit.DB.HostObject, Wall, WallType, Floor, FloorType, Opening): Revit is a host program and
// is not rebuilt here. Walls and floors keep their curves, types and levels; inserts are the family instances they host.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }

    public class HostObject : Element
    {
        public HostObject() { }

        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Elements.OfType<FamilyInstance>().Where(f => f.Host == this).Select(f => f.Id).ToList();
    }

    public class HostObjAttributes : ElementType
    {
        public HostObjAttributes() { }
        public double Width { get; set; }

        private CompoundStructure _structure;
        /// <summary>Null for a type without layers (curtain, stacked).</summary>
        public CompoundStructure GetCompoundStructure() => _structure?.Copy();
        public void SetCompoundStructure(CompoundStructure structure)
        {
            _structure = structure?.Copy();
            if (_structure != null) Width = _structure.GetWidth();
            Touch(true);
        }

        public override ElementType Duplicate(string name)
        {
            var copy = (HostObjAttributes)base.Duplicate(name);
            copy._structure = _structure?.Copy();
            copy.Width = Width;
            return copy;
        }
    }

    public enum WallFunction { Interior = 0, Exterior = 1, Foundation = 2, Retaining = 3, Soffit = 4, CoreShaft = 5 }

    public class WallType : HostObjAttributes
    {
        public WallType() { }
        public WallKind Kind { get; set; } = WallKind.Basic;
        public WallFunction Function { get; set; } = WallFunction.Interior;
    }

    public class FloorType : HostObjAttributes
    {
        public FloorType() { }
        public bool IsFoundationSlab { get; set; }
    }

    public class Wall : HostObject
    {
        public Wall() { }
        internal readonly bool[] JoinDisallowed = new bool[2];

        public WallType WallType
        {
            get => Document?.GetElement(GetTypeId()) as WallType;
            set => ChangeTypeId(value?.Id);
        }

        public double Width => WallType?.Width ?? 0.0;
        public bool Flipped { get; private set; }
        public XYZ Orientation
        {
            get
            {
                if (Location is LocationCurve lc && lc.Curve is Line l)
                {
                    XYZ o = l.Direction.CrossProduct(XYZ.BasisZ);
                    return Flipped ? o.Negate() : o;
                }
                return XYZ.BasisY;
            }
        }
        public Autodesk.Revit.DB.Structure.StructuralWallUsage StructuralUsage { get; set; }

        /// <summary>A curtain wall's grid (lines and panels the model gives it); null for other walls.</summary>
        public CurtainGrid CurtainGrid { get; set; }
        public void Flip() { Flipped = !Flipped; Touch(true); }

        public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural)
        {
            ElementId typeId = document.Elements.OfType<WallType>().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
            return Create(document, curve, typeId, levelId, 10.0, 0.0, false, structural);
        }

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            var wall = new Wall { LevelId = levelId, StructuralUsage = structural ? Autodesk.Revit.DB.Structure.StructuralWallUsage.Bearing : Autodesk.Revit.DB.Structure.StructuralWallUsage.NonBearing, Location = new LocationCurve(curve) };
            wall.InitTypeId(wallTypeId);
            wall.Flipped = flip;
            document.AddElement(wall);
            wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).Init(height);
            wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).Init(offset);
            wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).Init(levelId);
            wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT).Init(structural ? 1 : 0);
            return wall;
        }

        public static Wall Create(Document document, IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural)
        {
            Curve bottom = profile.OrderBy(c => System.Math.Min(c.GetEndPoint(0).Z, c.GetEndPoint(1).Z)).First();
            return Create(document, bottom, wallTypeId, levelId, 10.0, 0.0, false, structural);
        }
    }

    /// <summary>A boundary sketch (a floor's): its loops.</summary>
    public class Sketch : Element
    {
        public Sketch() { }
        public CurveArrArray Profile { get; } = new CurveArrArray();
    }

    public class Floor : HostObject
    {
        private readonly List<CurveLoop> _profile = new List<CurveLoop>();
        public Floor() { }

        public FloorType FloorType
        {
            get => Document?.GetElement(GetTypeId()) as FloorType;
            set => ChangeTypeId(value?.Id);
        }

        /// <summary>Stand-in: the boundary the floor was made from.</summary>
        public IList<CurveLoop> Profile => _profile;
        /// <summary>The floor's boundary sketch, when the model gives one.</summary>
        public ElementId SketchId { get; set; } = ElementId.InvalidElementId;

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) =>
            Create(document, profile, floorTypeId, levelId, false, null, 0.0);

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId,
            bool isStructural, Line slopeArrow, double slope)
        {
            var floor = new Floor { LevelId = levelId };
            floor._profile.AddRange(profile);
            floor.InitTypeId(floorTypeId);
            List<XYZ> pts = profile.SelectMany(l => l).SelectMany(c => c.Tessellate()).ToList();
            if (pts.Count > 0)
                floor.BoundingBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                    Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z))
                };
            document.AddElement(floor);
            floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL).Init(isStructural ? 1 : 0);
            return floor;
        }
    }

    /// <summary>An opening cut in a wall (a rectangle of two corners) or a floor (a profile).</summary>
    public class Opening : Element
    {
        public Opening() { }
        public Element Host { get; internal set; }
        public bool IsRectBoundary { get; internal set; }
        public IList<XYZ> BoundaryRect { get; internal set; } = new List<XYZ>();
        public CurveArray BoundaryCurves { get; internal set; } = new CurveArray();
    }

    /// <summary>A wall foundation (continuous footing) under a wall.</summary>
    public class WallFoundation : Element
    {
        public WallFoundation() { }
        public ElementId WallId { get; set; } = ElementId.InvalidElementId;
    }

    public class CurtainGrid : APIObject
    {
        public CurtainGrid() { }
        public List<ElementId> UGridLineIds { get; } = new List<ElementId>();
        public List<ElementId> VGridLineIds { get; } = new List<ElementId>();
        public List<ElementId> PanelIds { get; } = new List<ElementId>();
        public ICollection<ElementId> GetUGridLineIds() => UGridLineIds.ToList();
        public ICollection<ElementId> GetVGridLineIds() => VGridLineIds.ToList();
        public ICollection<ElementId> GetPanelIds() => PanelIds.ToList();
    }

    public class CurtainGridLine : Element
    {
        public CurtainGridLine() { }
        public Curve FullCurve { get; set; }
        public bool IsUGridLine { get; set; }
    }

    /// <summary>A curtain panel: a family instance of the curtain wall.</summary>
    public class Panel : FamilyInstance
    {
        public Panel() { }
    }

    public static class HostObjectUtils
    {
        /// <summary>The upward-facing planar faces of the element's geometry.</summary>
        public static IList<Reference> GetTopFaces(HostObject hostObject) => Faces(hostObject, 1);
        public static IList<Reference> GetBottomFaces(HostObject hostObject) => Faces(hostObject, -1);

        /// <summary>The vertical faces on the wall's exterior (or interior) side.</summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side)
        {
            var refs = new List<Reference>();
            XYZ o = (hostObject as Wall)?.Orientation ?? XYZ.BasisY;
            double sign = side == ShellLayerType.Exterior ? 1 : -1;
            foreach (GeometryObject g in hostObject.get_Geometry(new Options()))
                if (g is Solid s)
                    foreach (Face f in s.Faces)
                        if (f is PlanarFace pf && System.Math.Abs(pf.FaceNormal.Z) < 1e-6 && pf.FaceNormal.DotProduct(o) * sign > 0.999)
                            refs.Add(f.Reference ?? (f.Reference = new Reference(hostObject)));
            return refs;
        }

        private static IList<Reference> Faces(HostObject host, int sign)
        {
            var refs = new List<Reference>();
            foreach (GeometryObject g in host.get_Geometry(new Options()))
                if (g is Solid s)
                    foreach (Face f in s.Faces)
                        if (f is PlanarFace pf && pf.FaceNormal.Z * sign > 0.999)
                            refs.Add(f.Reference ?? (f.Reference = new Reference(host)));
            return refs;
        }
    }

    public static class WallUtils
    {
        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => !wall.JoinDisallowed[end];
        public static void DisallowWallJoinAtEnd(Wall wall, int end) => wall.JoinDisallowed[end] = true;
        public static void AllowWallJoinAtEnd(Wall wall, int end) => wall.JoinDisallowed[end] = false;
    }

}
