// Stand-in for Revit's API (Autodesk.Revit.DB geometry objects: Options, GeometryElement, GeometryInstance, PolyLine, Solid, Face,
// Edge): Revit is a host program and is not rebuilt here. These are plain containers of what the model gives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public class Options : APIObject
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
        public bool IsValidObject => true;
    }

    public abstract class GeometryObject : APIObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        public bool IsElementGeometry => true;
        public int Id { get; set; } = -1;
        public bool IsValidObject => true;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items;

        public GeometryElement() : this(Enumerable.Empty<GeometryObject>()) { }
        public GeometryElement(IEnumerable<GeometryObject> items) { _items = items.ToList(); }

        public void Add(GeometryObject item) => _items.Add(item);
        /// <summary>
        /// Always returns null. Revit returns the box around the element's geometry, so callers
        /// here get null where they would expect a box.
        /// </summary>
        public BoundingBoxXYZ GetBoundingBox() => null;
        /// <summary>
        /// Only curves and polylines come back moved. Solids, instances and other objects pass
        /// through unchanged. Revit's GetTransformed moves every object in the element.
        /// </summary>
        public GeometryElement GetTransformed(Transform transform) =>
            new GeometryElement(_items.Select(o => o is Curve c ? Styled(c.CreateTransformed(transform), c) : o is PolyLine pl ? pl.GetTransformed(transform) : o));
        private static GeometryObject Styled(GeometryObject made, GeometryObject from) { made.GraphicsStyleId = from.GraphicsStyleId; return made; }
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> _pts;
        private PolyLine(IEnumerable<XYZ> pts) { _pts = pts.ToList(); }
        public static PolyLine Create(IList<XYZ> coordinates) => new PolyLine(coordinates);
        public int NumberOfCoordinates => _pts.Count;
        public IList<XYZ> GetCoordinates() => _pts.ToList();
        public XYZ GetCoordinate(int index) => _pts[index];
        public PolyLine GetTransformed(Transform transform) => new PolyLine(_pts.Select(transform.OfPoint)) { GraphicsStyleId = GraphicsStyleId };
    }

    public class GeometryInstance : GeometryObject
    {
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform)
        {
            SymbolGeometry = symbolGeometry ?? new GeometryElement();
            Transform = transform ?? Transform.Identity;
        }

        private GeometryElement SymbolGeometry { get; }
        public Transform Transform { get; }
        public ElementType Symbol { get; set; }
        public GeometryElement GetSymbolGeometry() => SymbolGeometry;
        public GeometryElement GetSymbolGeometry(Transform transform) => SymbolGeometry.GetTransformed(transform);
        public GeometryElement GetInstanceGeometry() => SymbolGeometry.GetTransformed(Transform);
        public GeometryElement GetInstanceGeometry(Transform transform) => SymbolGeometry.GetTransformed(transform.Multiply(Transform));
    }

    public class Solid : GeometryObject
    {
        public Solid() { }
        public Solid(IEnumerable<Face> faces, double volume)
        {
            foreach (Face f in faces) { Faces.Append(f); f.Owner = this; }
            Volume = volume;
        }

        public FaceArray Faces { get; } = new FaceArray();
        public EdgeArray Edges { get; } = new EdgeArray();
        public double Volume { get; set; }
        public double SurfaceArea => Faces.Sum(f => f.Area);
        public BoundingBoxXYZ BoundingBox { get; set; }
        public XYZ Centroid { get; set; } = XYZ.Zero;
        /// <summary>
        /// Returns whatever was stored in Centroid, which is the origin unless it was set. Revit
        /// computes the centroid from the solid's shape.
        /// </summary>
        public XYZ ComputeCentroid() => Centroid;
        /// <summary>
        /// Returns the stored BoundingBox, which is null until it is assigned. Revit computes the
        /// box from the solid.
        /// </summary>
        public BoundingBoxXYZ GetBoundingBox() => BoundingBox;
        internal List<SolidPrism> Prisms { get; } = new List<SolidPrism>();
        internal List<SolidPrism> Cuts { get; } = new List<SolidPrism>();
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options) => SolidPrism.Intersect(this, curve, options);
    }

    /// <summary>A triangulated face: here the corner points of its boundary loops.</summary>
    public class Mesh : GeometryObject
    {
        internal Mesh(IList<XYZ> vertices) { Vertices = vertices; }
        public IList<XYZ> Vertices { get; }
        /// <summary>The corner points taken as one fan: n points give n - 2 triangles.</summary>
        public int NumTriangles => Math.Max(0, Vertices.Count - 2);
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(Vertices, 0, index + 1, index + 2);
    }

    public class MeshTriangle
    {
        private readonly IList<XYZ> _vertices;
        private readonly int[] _index;
        internal MeshTriangle(IList<XYZ> vertices, int a, int b, int c) { _vertices = vertices; _index = new[] { a, b, c }; }
        public XYZ get_Vertex(int index) => _vertices[_index[index]];
        public uint get_Index(int index) => (uint)_index[index];
    }

    public abstract class Face : GeometryObject
    {
        private readonly List<CurveLoop> _loops = new List<CurveLoop>();

        public double Area { get; set; }
        public Reference Reference { get; set; }
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public bool IsTwoSided { get; set; }
        public EdgeArrayArray EdgeLoops
        {
            get
            {
                var all = new EdgeArrayArray();
                foreach (CurveLoop loop in _loops)
                {
                    var edges = new EdgeArray();
                    foreach (Curve c in loop) edges.Append(new Edge(c) { Faces = new[] { this, Owner?.Faces.FirstOrDefault(f => f != this && f.Holds(c)) } });
                    all.Append(edges);
                }
                return all;
            }
        }

        /// <summary>Stand-in: the face's boundary, outer loop first.</summary>
        public void AddLoop(CurveLoop loop) => _loops.Add(loop);
        /// <summary>Stand-in: the solid whose faces this face is among (its edges' other faces are found there).</summary>
        internal Solid Owner;
        internal bool Holds(Curve c) => _loops.SelectMany(l => l).Any(e =>
            (e.GetEndPoint(0).IsAlmostEqualTo(c.GetEndPoint(0)) && e.GetEndPoint(1).IsAlmostEqualTo(c.GetEndPoint(1))) ||
            (e.GetEndPoint(0).IsAlmostEqualTo(c.GetEndPoint(1)) && e.GetEndPoint(1).IsAlmostEqualTo(c.GetEndPoint(0))));
        public IList<CurveLoop> GetEdgesAsCurveLoops() => _loops.Select(CurveLoop.CreateViaCopy).ToList();

        public abstract XYZ Evaluate(UV params_);
        public abstract XYZ ComputeNormal(UV point);
        public abstract IntersectionResult Project(XYZ point);
        /// <summary>
        /// Always returns a new zero-size UV box. Revit gives the face's parameter range.
        /// </summary>
        public BoundingBoxUV GetBoundingBox() => new BoundingBoxUV();
        /// <summary>
        /// Every point counts as inside. Revit tests the point against the face's boundary loops.
        /// </summary>
        public bool IsInside(UV point) => true;
        /// <summary>
        /// Takes the start point of each curve of each loop, in order, as one list. Inner loops
        /// therefore join the same fan as the outer loop, rather than being cut out as holes the
        /// way Revit's triangulation treats them.
        /// </summary>
        public Mesh Triangulate() => new Mesh(_loops.SelectMany(l => l).Select(c => c.GetEndPoint(0)).ToList());
    }

    public class PlanarFace : Face
    {
        public PlanarFace(XYZ origin, XYZ xVector, XYZ yVector)
        {
            Origin = origin; XVector = xVector.Normalize(); YVector = yVector.Normalize();
        }

        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public XYZ FaceNormal => XVector.CrossProduct(YVector).Normalize();

        public override XYZ Evaluate(UV p) => Origin + XVector * p.U + YVector * p.V;
        public override XYZ ComputeNormal(UV point) => FaceNormal;

        public override IntersectionResult Project(XYZ point)
        {
            XYZ d = point - Origin;
            var uv = new UV(d.DotProduct(XVector), d.DotProduct(YVector));
            return new IntersectionResult { UVPoint = uv, XYZPoint = Evaluate(uv), Distance = Math.Abs(d.DotProduct(FaceNormal)) };
        }
    }

    public class Edge : GeometryObject
    {
        private readonly Curve _curve;
        public Edge(Curve curve) { _curve = curve; }
        public Curve AsCurve() => _curve;
        /// <summary>
        /// Ignores the face and returns the edge's curve as is. Revit orients the curve to follow
        /// the given face, so it may come back reversed.
        /// </summary>
        public Curve AsCurveFollowingFace(Face face) => _curve;
        public double ApproximateLength => _curve.Length;
        public IList<XYZ> Tessellate() => _curve.Tessellate();
        public XYZ Evaluate(double param) => _curve.Evaluate(param, true);
        public Reference Reference { get; set; }
        internal Face[] Faces = new Face[2];
        /// <summary>The face on one side of the edge (0 or 1); null where the edge bounds one face only.</summary>
        public Face GetFace(int index) => index >= 0 && index < Faces.Length ? Faces[index] : null;
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _items = new List<Face>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Face f) => _items.Add(f);
        public Face get_Item(int index) => _items[index];
        public IEnumerator<Face> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _items = new List<Edge>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Edge e) => _items.Add(e);
        public Edge get_Item(int index) => _items[index];
        public IEnumerator<Edge> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        private readonly List<EdgeArray> _items = new List<EdgeArray>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(EdgeArray e) => _items.Add(e);
        public EdgeArray get_Item(int index) => _items[index];
        public IEnumerator<EdgeArray> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A reference to an element (or a part of it), as selection and dimensioning hand them on.</summary>
    public class Reference : APIObject
    {
        public Reference(Element element) { ElementId = element?.Id ?? ElementId.InvalidElementId; }
        internal Reference(ElementId id) { ElementId = id; }

        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; set; }
        public UV UVPoint { get; set; }
        public ElementReferenceType ElementReferenceType { get; set; } = ElementReferenceType.REFERENCE_TYPE_NONE;
        public string ConvertToStableRepresentation(Document document) => document.GetElement(ElementId)?.UniqueId ?? ElementId.ToString();
        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            Element e = document.GetElement(representation);
            return e != null ? new Reference(e) : null;
        }
        /// <summary>
        /// Ignores the link instance and just copies this reference's own id into LinkedElementId.
        /// Revit builds the reference from the link instance.
        /// </summary>
        public Reference CreateLinkReference(RevitLinkInstance linkInstance) => new Reference(ElementId) { LinkedElementId = ElementId };
    }

    public enum ElementReferenceType { REFERENCE_TYPE_NONE = 0, REFERENCE_TYPE_LINEAR = 1, REFERENCE_TYPE_SURFACE = 2, REFERENCE_TYPE_FOREIGN = 3, REFERENCE_TYPE_INSTANCE = 4, REFERENCE_TYPE_CUT_EDGE = 5, REFERENCE_TYPE_MESH = 6 }

    public class ReferenceArray : IEnumerable<Reference>
    {
        private readonly List<Reference> _items = new List<Reference>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Reference r) => _items.Add(r);
        public void Clear() => _items.Clear();
        public Reference get_Item(int index) => _items[index];
        public IEnumerator<Reference> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
