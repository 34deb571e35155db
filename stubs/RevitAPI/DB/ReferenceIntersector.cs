// Stand-in for Revit's API (Autodesk.Revit.DB.ReferenceIntersector, ReferenceWithContext): Revit is a host program and
// is not rebuilt here. A ray is cast against the boxes of the elements the filter passes (their faces are the boxes').
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FindReferenceTarget { Element = 0, Mesh = 1, Edge = 2, Curve = 3, Face = 4, All = 5 }

    public class ReferenceWithContext
    {
        private readonly Reference _reference;
        internal ReferenceWithContext(Reference reference, double proximity) { _reference = reference; Proximity = proximity; }
        public double Proximity { get; }
        public Reference GetReference() => _reference;
        /// <summary>
        /// This is always the identity, because links are never searched here; for a hit inside a
        /// linked model, Revit gives that link instance's transform.
        /// </summary>
        public Transform GetInstanceTransform() => Transform.Identity;
    }

    public class ReferenceIntersector
    {
        private readonly ElementFilter _filter;
        private readonly View3D _view;

        public ReferenceIntersector(View3D view3d) : this(null, FindReferenceTarget.Element, view3d) { }
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
        {
            _filter = filter; TargetType = targetType; _view = view3d;
        }

        public FindReferenceTarget TargetType { get; set; }
        public bool FindReferencesInRevitLinks { get; set; }

        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            XYZ d = direction.Normalize();
            var hits = new List<ReferenceWithContext>();
            Document doc = _view?.Document;
            if (doc == null) return hits;
            foreach (Element e in doc.Elements)
            {
                if (e is ElementType || e is View || (_filter != null && !_filter.PassesFilter(e))) continue;
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null || !Ray(origin, d, bb.Min, bb.Max, out double t)) continue;
                // Each hit is the element's bounding box whatever TargetType says, so no face,
                // edge or mesh reference is returned; Revit intersects the real geometry of what
                // the view shows.
                hits.Add(new ReferenceWithContext(new Reference(e) { GlobalPoint = origin + d * t }, t));
            }
            return hits.OrderBy(h => h.Proximity).ToList();
        }

        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction) => Find(origin, direction).FirstOrDefault();

        /// <summary>The slab test: the first distance along the ray at which it enters (or is inside) the box.</summary>
        private static bool Ray(XYZ o, XYZ d, XYZ min, XYZ max, out double t)
        {
            double t0 = 0, t1 = double.MaxValue;
            double[] os = { o.X, o.Y, o.Z }, ds = { d.X, d.Y, d.Z }, mins = { min.X, min.Y, min.Z }, maxs = { max.X, max.Y, max.Z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-12)
                {
                    if (os[i] < mins[i] - 1e-9 || os[i] > maxs[i] + 1e-9) { t = 0; return false; }
                    continue;
                }
                double a = (mins[i] - os[i]) / ds[i], b = (maxs[i] - os[i]) / ds[i];
                if (a > b) { double s = a; a = b; b = s; }
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
                if (t0 > t1) { t = 0; return false; }
            }
            t = t0;
            return true;
        }
    }
}
