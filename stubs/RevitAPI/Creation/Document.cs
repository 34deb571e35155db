// Stand-in for Revit's API (Autodesk.Revit.Creation.Document, Document.Create): Revit is a host program and is not
// rebuilt here. Each call adds the new element to the document's memory.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    /// <summary>The factory part Revit's document creation shares with family documents.</summary>
    public abstract class ItemFactoryBase
    {
        /// <summary>
        /// In Revit, Creation.Document and FamilyItemFactory both derive from ItemFactoryBase. This
        /// cast works only because FamilyItemFactory derives from Creation.Document in this stub.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView) => ((Document)this).NewFamilyInstance(origin, symbol, specView);
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) => ((Document)this).NewDetailCurve(view, geometryCurve);
    }

    public class Document : ItemFactoryBase
    {
        private readonly Autodesk.Revit.DB.Document _doc;

        internal Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }

        /// <summary>A room in the circuit: at its centre, bounded by the circuit's walls, of its area.</summary>
        public Autodesk.Revit.DB.Architecture.Room NewRoom(Phase phase, PlanCircuit circuit)
        {
            var pts = circuit.Polygon;
            double z = circuit.Level.Elevation;
            var centre = new XYZ(pts.Average(p => p.X), pts.Average(p => p.Y), z);
            // In this stub the box's top is fixed 10 above the level, whereas Revit takes a room's
            // height from its upper limit and offsets.
            var room = new Autodesk.Revit.DB.Architecture.Room
            {
                LevelId = circuit.Level.Id, Area = circuit.Area, Location = new LocationPoint(centre),
                Category = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_Rooms),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), z), Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), z + 10) },
            };
            var loop = new List<Autodesk.Revit.DB.BoundarySegment>();
            for (int i = 0; i < pts.Count; i++)
                loop.Add(new Autodesk.Revit.DB.BoundarySegment(Line.CreateBound(pts[i] + XYZ.BasisZ * z, pts[(i + 1) % pts.Count] + XYZ.BasisZ * z), circuit.Walls[i].Id));
            room.BoundaryLoops.Add(loop);
            _doc.AddElement(room);
            if (phase != null) room.CreatedPhaseId = phase.Id;
            return room;
        }

        /// <summary>A room at the point: in the level's plan circuit that holds it, else unbounded (no area).</summary>
        public Autodesk.Revit.DB.Architecture.Room NewRoom(Level level, UV point)
        {
            var at = new XYZ(point.U, point.V, level.Elevation);
            var c = _doc.get_PlanTopology(level).Circuits.FirstOrDefault(x => x.Contains(at));
            var room = c != null ? NewRoom(null, c) : _doc.AddElement(new Autodesk.Revit.DB.Architecture.Room
                { LevelId = level.Id, Category = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_Rooms) });
            room.Location = new LocationPoint(at);
            return room;
        }

        /// <summary>A room tag in the view at the point, of the project's first room tag type.</summary>
        public Autodesk.Revit.DB.Architecture.RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
        {
            var tag = new Autodesk.Revit.DB.Architecture.RoomTag
            {
                OwnerViewId = viewId, TaggedLocalRoomId = roomId.HostElementId, TagHeadPosition = new XYZ(point.U, point.V, 0),
                Category = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_RoomTags),
            };
            // This stub takes the first room tag type found in the document, whereas Revit gives a
            // new tag the default room tag type.
            tag.InitTypeId(_doc.Elements.OfType<Autodesk.Revit.DB.Architecture.RoomTagType>().FirstOrDefault()?.Id);
            return _doc.AddElement(tag);
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            Place(symbol, new LocationPoint(location), null, null, structuralType, ElementId.InvalidElementId);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(symbol, new LocationPoint(location), level, null, structuralType, ElementId.InvalidElementId);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) =>
            Place(symbol, new LocationPoint(location), null, host, structuralType, ElementId.InvalidElementId);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) =>
            Place(symbol, new LocationPoint(location), level, host, structuralType, ElementId.InvalidElementId);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, XYZ referenceDirection, Element host, StructuralType structuralType)
        {
            FamilyInstance fi = Place(symbol, new LocationPoint(location), null, host, structuralType, ElementId.InvalidElementId);
            fi.HandOrientation = referenceDirection.Normalize();
            return fi;
        }

        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(symbol, new LocationCurve(curve), level, null, structuralType, ElementId.InvalidElementId);

        /// <summary>A view-based (detail or annotation) instance, owned by the view.</summary>
        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView) =>
            Place(symbol, new LocationPoint(origin), null, null, StructuralType.NonStructural, specView?.Id ?? ElementId.InvalidElementId);

        public FamilyInstance NewFamilyInstance(Line line, FamilySymbol symbol, View specView) =>
            Place(symbol, new LocationCurve(line), null, null, StructuralType.NonStructural, specView?.Id ?? ElementId.InvalidElementId);

        /// <summary>
        /// This stub ignores the face and the reference direction and hosts the instance on
        /// nothing, whereas Revit places it on the face, oriented along the reference direction.
        /// </summary>
        public FamilyInstance NewFamilyInstance(Face face, XYZ location, XYZ referenceDirection, FamilySymbol symbol) =>
            Place(symbol, new LocationPoint(location), null, null, StructuralType.NonStructural, ElementId.InvalidElementId);

        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            // The instance's x axis takes the reference direction (turned about Z).
            double angle = XYZ.BasisX.AngleOnPlaneTo(referenceDirection, XYZ.BasisZ);
            FamilyInstance fi = Place(symbol, new LocationPoint(location, angle), null, _doc.GetElement(reference), StructuralType.NonStructural, ElementId.InvalidElementId);
            fi.HandOrientation = referenceDirection.Normalize();
            return fi;
        }

        private FamilyInstance Place(FamilySymbol symbol, Location location, Level level, Element host, StructuralType type, ElementId ownerViewId)
        {
            if (symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("symbol");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var fi = new FamilyInstance
            {
                Location = location, Host = host, StructuralType = type, OwnerViewId = ownerViewId,
                LevelId = level?.Id ?? host?.LevelId ?? ElementId.InvalidElementId,
                Category = symbol.Category, Name = symbol.Name
            };
            fi.InitTypeId(symbol.Id);
            return _doc.AddElement(fi);
        }

        /// <summary>A rectangular wall opening between two corners in the wall's plane.</summary>
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd)
        {
            var o = new Opening { Host = wall, IsRectBoundary = true, BoundaryRect = new List<XYZ> { pntStart, pntEnd } };
            o.Category = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_SWallRectOpening);
            o.BoundingBox = Box(new[] { pntStart, pntEnd });
            return _doc.AddElement(o);
        }

        /// <summary>An opening of the profile in a floor (or roof, ceiling), through its thickness.</summary>
        public Opening NewOpening(Element hostElement, CurveArray profile, bool bPerpendicularFace)
        {
            // This stub ignores bPerpendicularFace and spans the host's full height, whereas Revit
            // cuts perpendicular to the face when it is true and vertically otherwise.
            var o = new Opening { Host = hostElement, BoundaryCurves = profile };
            o.Category = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_FloorOpening);
            BoundingBoxXYZ hb = hostElement?.get_BoundingBox(null);
            var pts = profile.SelectMany(c => c.Tessellate()).ToList();
            if (hb != null) pts = pts.SelectMany(p => new[] { new XYZ(p.X, p.Y, hb.Min.Z), new XYZ(p.X, p.Y, hb.Max.Z) }).ToList();
            o.BoundingBox = Box(pts);
            return _doc.AddElement(o);
        }

        private static BoundingBoxXYZ Box(IList<XYZ> pts) => pts.Count == 0 ? null : new BoundingBoxXYZ
        {
            Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
            Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z))
        };

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            // This stub tells only arcs from lines, whereas Revit also returns DetailEllipse or
            // DetailNurbSpline for those curves.
            DetailCurve dc = geometryCurve is Arc ? new DetailArc() : (DetailCurve)new DetailLine();
            dc.OwnerViewId = view.Id;
            Curve c = dc.GeometryCurve = geometryCurve.Clone();
            dc.Category = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            _doc.AddElement(dc);
            // The element's curve references itself and its ends, which dimensions take.
            c.Reference = new Reference(dc);
            c.EndReferences = new[] { new Reference(dc) { GlobalPoint = c.GetEndPoint(0) }, new Reference(dc) { GlobalPoint = c.GetEndPoint(1) } };
            return dc;
        }

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            // This stub makes every curve a ModelLine, whereas Revit returns the ModelCurve
            // subclass that matches the curve, such as ModelArc.
            ModelCurve mc = new ModelLine { GeometryCurve = geometryCurve, SketchPlane = sketchPlane };
            mc.Category = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            return _doc.AddElement(mc);
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references) => Dimension.Make(_doc, view, line, references);

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            Dimension d = Dimension.Make(_doc, view, line, references);
            d.InitTypeId(dimensionType?.Id);
            return d;
        }

        public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
        {
            if (reference == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("reference");
            // This stub ignores origin and bend, whereas Revit uses them to place the spot
            // elevation's leader bend and text.
            var spot = new SpotDimension { OwnerViewId = view.Id, Origin = refPt, LeaderEndPosition = end, HasLeader = hasLeader,
                Category = Category.GetCategory(_doc, BuiltInCategory.OST_SpotElevations) };
            spot.References.Append(reference);
            return _doc.AddElement(spot);
        }

        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView) =>
            _doc.AddElement(new ReferencePlane { BubbleEnd = bubbleEnd, FreeEnd = freeEnd, CutVector = cutVec });
    }

    /// <summary>Application.Create: the factory of plain values and sets.</summary>
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public XYZ NewXYZ(double x, double y, double z) => new XYZ(x, y, z);
        public UV NewUV(double u, double v) => new UV(u, v);
        public ElementSet NewElementSet() => new ElementSet();
        public CurveArray NewCurveArray() => new CurveArray();
        public CurveArrArray NewCurveArrArray() => new CurveArrArray();
        public ReferenceArray NewReferenceArray() => new ReferenceArray();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new InstanceBinding(categories);
        public TypeBinding NewTypeBinding(CategorySet categories) => new TypeBinding(categories);
    }

    /// <summary>Creation in a family document.</summary>
    public class FamilyItemFactory : Document
    {
        internal FamilyItemFactory(Autodesk.Revit.DB.Document doc) : base(doc) { }
    }
}

namespace Autodesk.Revit.DB
{
    public class ReferencePlane : Element
    {
        public ReferencePlane() { }
        public XYZ BubbleEnd { get; set; }
        public XYZ FreeEnd { get; set; }
        public XYZ CutVector { get; set; }
        public XYZ Direction => (FreeEnd - BubbleEnd).Normalize();
        public XYZ Normal => Direction.CrossProduct(CutVector).Normalize();
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, BubbleEnd);
        public Reference GetReference() => new Reference(this);
    }

    public abstract class Binding
    {
        protected Binding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public class ElementBinding : Binding { public ElementBinding(CategorySet categories) : base(categories) { } }
    public class InstanceBinding : ElementBinding { public InstanceBinding(CategorySet categories) : base(categories) { } }
    public class TypeBinding : ElementBinding { public TypeBinding(CategorySet categories) : base(categories) { } }
}
