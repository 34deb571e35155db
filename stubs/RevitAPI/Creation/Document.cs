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
        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView) => ((Document)this).NewFamilyInstance(origin, symbol, specView);
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) => ((Document)this).NewDetailCurve(view, geometryCurve);
    }

    public class Document : ItemFactoryBase
    {
        private readonly Autodesk.Revit.DB.Document _doc;

        internal Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }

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

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            DetailCurve dc = geometryCurve is Arc ? new DetailArc() : (DetailCurve)new DetailLine();
            dc.OwnerViewId = view.Id;
            dc.GeometryCurve = geometryCurve;
            dc.Category = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            return _doc.AddElement(dc);
        }

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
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
            var spot = new SpotDimension { OwnerViewId = view.Id, Origin = refPt, LeaderEndPosition = end, HasLeader = hasLeader };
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
