// Stand-in for Revit's API (Autodesk.Revit.DB TessellatedShapeBuilder, TessellatedFace): Revit is a host program and is not
// rebuilt here. A closed face set is built into a solid of planar faces; its volume comes from the faces (divergence theorem).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TessellatedShapeBuilderTarget { AnyGeometry = 0, Solid = 1, Mesh = 2 }

    public enum TessellatedShapeBuilderFallback { Mesh = 0, Abort = 1, Salvage = 2 }

    public class TessellatedFace : APIObject
    {
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
        {
            Vertices = outerLoopVertices.ToList();
            MaterialId = materialId;
        }

        internal List<XYZ> Vertices { get; }
        public ElementId MaterialId { get; }
    }

    public class TessellatedShapeBuilderResult : APIObject
    {
        private readonly List<GeometryObject> _objects;
        internal TessellatedShapeBuilderResult(List<GeometryObject> objects) { _objects = objects; }
        public IList<GeometryObject> GetGeometricalObjects() => _objects.ToList();
    }

    public class TessellatedShapeBuilder : APIObject
    {
        private readonly List<List<TessellatedFace>> _sets = new List<List<TessellatedFace>>();
        private List<TessellatedFace> _open;
        private TessellatedShapeBuilderResult _result;

        public TessellatedShapeBuilder() { }
        public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.AnyGeometry;
        public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;

        public void OpenConnectedFaceSet(bool isSolid) { _open = new List<TessellatedFace>(); _sets.Add(_open); }
        public void AddFace(TessellatedFace face)
        {
            if (_open == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No face set is open.");
            if (face.Vertices.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("A face needs three vertices.");
            _open.Add(face);
        }
        public void CloseConnectedFaceSet() => _open = null;

        /// <summary>
        /// Target, Fallback and the isSolid flag are ignored in this stub, so every non-empty set
        /// becomes one Solid; Revit may build a mesh or abort instead when the faces do not close.
        /// </summary>
        public void Build()
        {
            var objects = new List<GeometryObject>();
            foreach (List<TessellatedFace> set in _sets.Where(s => s.Count > 0))
            {
                var faces = new List<Face>();
                double vol = 0;
                foreach (TessellatedFace tf in set)
                {
                    List<XYZ> p = tf.Vertices;
                    XYZ turn = XYZ.Zero;
                    for (int i = 0; i < p.Count; i++) turn += p[i].CrossProduct(p[(i + 1) % p.Count]);
                    XYZ x = (p[1] - p[0]).Normalize();
                    XYZ n = turn.GetLength() > 1e-12 ? turn.Normalize() : XYZ.BasisZ;
                    var face = new PlanarFace(p[0], x, n.CrossProduct(x)) { Area = turn.GetLength() / 2, MaterialElementId = tf.MaterialId };
                    face.AddLoop(CurveLoop.Create(p.Select((q, i) => (Curve)Line.CreateBound(q, p[(i + 1) % p.Count])).ToList()));
                    faces.Add(face);
                    for (int i = 1; i + 1 < p.Count; i++) vol += p[0].DotProduct(p[i].CrossProduct(p[i + 1])) / 6;
                }
                var solid = new Solid(faces, Math.Abs(vol));
                var all = set.SelectMany(f => f.Vertices).ToList();
                solid.BoundingBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(all.Min(q => q.X), all.Min(q => q.Y), all.Min(q => q.Z)),
                    Max = new XYZ(all.Max(q => q.X), all.Max(q => q.Y), all.Max(q => q.Z)),
                };
                objects.Add(solid);
            }
            _result = new TessellatedShapeBuilderResult(objects);
        }

        public TessellatedShapeBuilderResult GetBuildResult() =>
            _result ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Build has not been called.");
    }
}
