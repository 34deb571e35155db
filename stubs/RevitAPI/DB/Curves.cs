// Stand-in for Revit's API (Autodesk.Revit.DB curves: Curve, Line, Arc, CurveLoop, CurveArray, CurveArrArray):
// Revit is a host program and is not rebuilt here. The curves do the real math; a line's parameter runs along its
// length, an arc's is its angle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SetComparisonResult { Disjoint = 2, Overlap = 4, Subset = 8, Superset = 16, Equal = 32, LeftEmpty = 64, RightEmpty = 128, BothEmpty = 256 }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public UV UVPoint { get; set; }
        public double Parameter { get; set; }
        public double Distance { get; set; }
        public double EdgeParameter { get; set; }
    }

    public class IntersectionResultArray : IEnumerable<IntersectionResult>
    {
        private readonly List<IntersectionResult> _items = new List<IntersectionResult>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IntersectionResult get_Item(int index) => _items[index];
        public void Append(IntersectionResult r) => _items.Add(r);
        public IEnumerator<IntersectionResult> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Curve : GeometryObject
    {
        /// <summary>Revit's shortest drawable curve, in feet.</summary>
        internal const double ShortTolerance = 0.00256026455729167;

        protected double Start, End;

        public bool IsBound { get; protected set; } = true;
        public virtual bool IsCyclic => false;
        public virtual double Period => 0;
        public Reference Reference { get; internal set; }

        protected abstract XYZ PointAt(double t);
        protected abstract XYZ FirstDerivative(double t);
        protected abstract XYZ SecondDerivative(double t);
        protected abstract Curve CopyWith(double start, double end);
        public abstract Curve CreateTransformed(Transform transform);

        public double Length => IsBound ? LengthBetween(Start, End) : double.PositiveInfinity;
        /// <summary>
        /// This stub returns the exact length here, whereas Revit's ApproximateLength is only a
        /// quick estimate.
        /// </summary>
        public double ApproximateLength => Length;
        protected abstract double LengthBetween(double t0, double t1);

        public double GetEndParameter(int index) => index == 0 ? Start : End;
        public XYZ GetEndPoint(int index)
        {
            if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            return PointAt(index == 0 ? Start : End);
        }

        /// <summary>An element's curve references its ends too; otherwise the curve's own reference.</summary>
        internal Reference[] EndReferences;
        public Reference GetEndPointReference(int index) => EndReferences?[index] ?? Reference;

        public double ComputeRawParameter(double normalized) => Start + normalized * (End - Start);
        public double ComputeNormalizedParameter(double raw) => Math.Abs(End - Start) < 1e-15 ? 0 : (raw - Start) / (End - Start);
        public bool IsInside(double raw) => !IsBound || (raw >= Start - 1e-9 && raw <= End + 1e-9);

        public XYZ Evaluate(double parameter, bool normalized) => PointAt(normalized ? ComputeRawParameter(parameter) : parameter);

        /// <summary>Origin is the point, BasisX the first derivative, BasisY the second, BasisZ their cross product.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double t = normalized ? ComputeRawParameter(parameter) : parameter;
            Transform tf = Transform.Identity;
            tf.Origin = PointAt(t);
            tf.BasisX = FirstDerivative(t);
            tf.BasisY = SecondDerivative(t);
            tf.BasisZ = tf.BasisX.CrossProduct(tf.BasisY);
            return tf;
        }

        public void MakeBound(double startParameter, double endParameter)
        {
            if (endParameter <= startParameter) throw new Autodesk.Revit.Exceptions.ArgumentException("The end parameter must be greater than the start.");
            Start = startParameter; End = endParameter; IsBound = true;
        }

        public void MakeUnbound() => IsBound = false;

        public Curve Clone() => CopyWith(Start, End).WithBound(IsBound);
        public Curve CreateReversed() => Reversed();
        protected abstract Curve Reversed();

        private Curve WithBound(bool bound) { IsBound = bound; return this; }

        /// <summary>The closest point on the curve (within its bounds when bound).</summary>
        public virtual IntersectionResult Project(XYZ point)
        {
            // Sample, then refine by golden-section search.
            int n = 64;
            double best = Start, bestD = double.MaxValue;
            for (int i = 0; i <= n; i++)
            {
                double t = Start + (End - Start) * i / n, d = PointAt(t).DistanceTo(point);
                if (d < bestD) { bestD = d; best = t; }
            }
            double step = (End - Start) / n, lo = Math.Max(Start, best - step), hi = Math.Min(End, best + step);
            for (int k = 0; k < 60; k++)
            {
                double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (PointAt(m1).DistanceTo(point) < PointAt(m2).DistanceTo(point)) hi = m2; else lo = m1;
            }
            double tt = (lo + hi) / 2;
            XYZ p = PointAt(tt);
            return new IntersectionResult { XYZPoint = p, Parameter = tt, Distance = p.DistanceTo(point) };
        }

        public double Distance(XYZ point) => Project(point).Distance;

        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };

        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out IntersectionResultArray _);

        /// <summary>Crossing points of the two curves (their tessellations for arcs); overlap for collinear lines.</summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            resultArray = new IntersectionResultArray();
            if (this is Line a && curve is Line b)
            {
                XYZ d1 = a.Direction, d2 = b.Direction;
                if (d1.CrossProduct(d2).GetLength() < 1e-9)
                {
                    if (b.Distance(a.Origin) > 1e-6 && a.Distance(b.Origin) > 1e-6) return SetComparisonResult.Disjoint;
                    if (!a.IsBound || !b.IsBound) return SetComparisonResult.Overlap;
                    double s0 = (b.GetEndPoint(0) - a.GetEndPoint(0)).DotProduct(d1), s1 = (b.GetEndPoint(1) - a.GetEndPoint(0)).DotProduct(d1);
                    double lo = Math.Min(s0, s1), hi = Math.Max(s0, s1);
                    if (hi < -1e-9 || lo > a.Length + 1e-9) return SetComparisonResult.Disjoint;
                    if (Math.Abs(hi - lo) < 1e-9 || Math.Abs(hi) < 1e-9 || Math.Abs(lo - a.Length) < 1e-9)
                    {
                        XYZ touch = a.GetEndPoint(0) + d1 * (Math.Abs(hi) < 1e-9 ? 0 : lo);
                        resultArray.Append(new IntersectionResult { XYZPoint = touch, Parameter = a.Project(touch).Parameter });
                        return SetComparisonResult.Overlap;
                    }
                    return SetComparisonResult.Equal;
                }
                XYZ hit = ClosestOnLines(a, b, out double ta, out double tb);
                if (hit == null || !a.IsInside(ta) || !b.IsInside(tb)) return SetComparisonResult.Disjoint;
                resultArray.Append(new IntersectionResult { XYZPoint = hit, Parameter = ta, Distance = 0 });
                return SetComparisonResult.Overlap;
            }
            // Any pair other than two lines is intersected through the tessellated chords in this
            // stub, so points found on arcs lie on chords and are approximate; Revit intersects
            // the exact curves.
            IList<XYZ> pa = Tessellate(), pb = curve.Tessellate();
            for (int i = 0; i + 1 < pa.Count; i++)
                for (int j = 0; j + 1 < pb.Count; j++)
                {
                    if (pa[i].DistanceTo(pa[i + 1]) < 1e-12 || pb[j].DistanceTo(pb[j + 1]) < 1e-12) continue;
                    Line sa = Line.CreateBound(pa[i], pa[i + 1], false), sb = Line.CreateBound(pb[j], pb[j + 1], false);
                    if (sa.Direction.CrossProduct(sb.Direction).GetLength() < 1e-9) continue;
                    XYZ hit = ClosestOnLines(sa, sb, out double ta, out double tb);
                    if (hit != null && sa.IsInside(ta) && sb.IsInside(tb) && !resultArray.Any(r => r.XYZPoint.IsAlmostEqualTo(hit, 1e-6)))
                        resultArray.Append(new IntersectionResult { XYZPoint = hit, Parameter = Project(hit).Parameter });
                }
            return resultArray.IsEmpty ? SetComparisonResult.Disjoint : SetComparisonResult.Overlap;
        }

        private static XYZ ClosestOnLines(Line a, Line b, out double ta, out double tb)
        {
            XYZ d1 = a.Direction, d2 = b.Direction, r = a.Origin - b.Origin;
            double bb = d1.DotProduct(d2), c = d1.DotProduct(r), f = d2.DotProduct(r), den = 1 - bb * bb;
            ta = (bb * f - c) / den;
            tb = (f - bb * c) / den;
            XYZ p = a.Origin + d1 * ta, q = b.Origin + d2 * tb;
            return p.DistanceTo(q) < 1e-6 ? p : null;
        }

        public Curve CreateOffset(double offsetDist, XYZ referenceVector) => Offset(offsetDist, referenceVector);
        internal abstract Curve Offset(double distance, XYZ normal);
    }

    public class Line : Curve
    {
        private Line(XYZ origin, XYZ direction, double start, double end, bool bound)
        {
            Origin = origin; Direction = direction; Start = start; End = end; IsBound = bound;
        }

        public XYZ Origin { get; }
        public XYZ Direction { get; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => CreateBound(endpoint1, endpoint2, true);

        internal static Line CreateBound(XYZ endpoint1, XYZ endpoint2, bool check)
        {
            double len = endpoint1.DistanceTo(endpoint2);
            if (check && len < ShortTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line(endpoint1, (endpoint2 - endpoint1).Normalize(), 0, len, true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, direction.Normalize(), 0, 0, false);

        protected override XYZ PointAt(double t) => Origin + Direction * t;
        protected override XYZ FirstDerivative(double t) => Direction;
        protected override XYZ SecondDerivative(double t) => XYZ.Zero;
        protected override double LengthBetween(double t0, double t1) => Math.Abs(t1 - t0);
        protected override Curve CopyWith(double start, double end) => new Line(Origin, Direction, start, end, true);
        protected override Curve Reversed() => IsBound ? CreateBound(GetEndPoint(1), GetEndPoint(0), false) : CreateUnbound(Origin, Direction.Negate());

        public override Curve CreateTransformed(Transform t) =>
            IsBound ? CreateBound(t.OfPoint(GetEndPoint(0)), t.OfPoint(GetEndPoint(1)), false) : CreateUnbound(t.OfPoint(Origin), t.OfVector(Direction));

        public override IntersectionResult Project(XYZ point)
        {
            double t = (point - Origin).DotProduct(Direction);
            if (IsBound) t = Math.Max(Start, Math.Min(End, t));
            XYZ p = PointAt(t);
            return new IntersectionResult { XYZPoint = p, Parameter = t, Distance = p.DistanceTo(point) };
        }

        /// <summary>Shifted by <paramref name="distance"/> along Direction × normal, as Revit offsets.</summary>
        internal override Curve Offset(double distance, XYZ normal)
        {
            XYZ shift = Direction.CrossProduct(normal).Normalize() * distance;
            return IsBound ? CreateBound(GetEndPoint(0) + shift, GetEndPoint(1) + shift, false) : CreateUnbound(Origin + shift, Direction);
        }
    }

    public class Arc : Curve
    {
        private Arc(XYZ center, double radius, XYZ xDir, XYZ yDir, double start, double end, bool bound)
        {
            Center = center; Radius = radius; XDirection = xDir; YDirection = yDir; Start = start; End = end; IsBound = bound;
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection).Normalize();
        public override bool IsCyclic => true;
        public override double Period => 2 * Math.PI;

        /// <summary>The arc from <paramref name="end0"/> through <paramref name="pointOnArc"/> to <paramref name="end1"/>.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end0 - end1, b = pointOnArc - end1, axb = a.CrossProduct(b);
            double den = 2 * axb.DotProduct(axb);
            if (den < 1e-18) throw new Autodesk.Revit.Exceptions.ArgumentException("The points are collinear.");
            XYZ center = end1 + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(axb) / den;
            XYZ normal = (pointOnArc - end0).CrossProduct(end1 - end0).Normalize();
            XYZ x = (end0 - center).Normalize();
            XYZ y = normal.CrossProduct(x);
            double sweep = x.AngleOnPlaneTo(end1 - center, normal);
            return new Arc(center, end0.DistanceTo(center), x, y, 0, sweep, true);
        }

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (radius <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The radius must be positive.");
            if (endAngle <= startAngle) throw new Autodesk.Revit.Exceptions.ArgumentException("The end angle must be greater than the start angle.");
            return new Arc(center, radius, xAxis.Normalize(), yAxis.Normalize(), startAngle, endAngle, true);
        }

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
            Create(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);

        protected override XYZ PointAt(double t) => Center + (XDirection * Math.Cos(t) + YDirection * Math.Sin(t)) * Radius;
        protected override XYZ FirstDerivative(double t) => (XDirection * -Math.Sin(t) + YDirection * Math.Cos(t)) * Radius;
        protected override XYZ SecondDerivative(double t) => (XDirection * -Math.Cos(t) + YDirection * -Math.Sin(t)) * Radius;
        protected override double LengthBetween(double t0, double t1) => Math.Abs(t1 - t0) * Radius;
        protected override Curve CopyWith(double start, double end) => new Arc(Center, Radius, XDirection, YDirection, start, end, true);

        protected override Curve Reversed()
        {
            // Same points, opposite sense: mirror the frame so the angle runs the other way.
            XYZ y = YDirection.Negate();
            return new Arc(Center, Radius, XDirection, y, -End, -Start, IsBound);
        }

        public override Curve CreateTransformed(Transform t)
        {
            double scale = t.OfVector(XDirection).GetLength();
            return new Arc(t.OfPoint(Center), Radius * scale, t.OfVector(XDirection).Normalize(), t.OfVector(YDirection).Normalize(), Start, End, IsBound);
        }

        public override IntersectionResult Project(XYZ point)
        {
            XYZ v = point - Center;
            double ang = Math.Atan2(v.DotProduct(YDirection), v.DotProduct(XDirection));
            while (ang < Start - 1e-12) ang += 2 * Math.PI;
            while (ang > Start + 2 * Math.PI) ang -= 2 * Math.PI;
            if (IsBound && ang > End)
            {
                // Outside the sweep: the nearer end.
                double dEnd = PointAt(End).DistanceTo(point), dStart = PointAt(Start).DistanceTo(point);
                ang = dEnd <= dStart ? End : Start;
            }
            XYZ p = PointAt(ang);
            return new IntersectionResult { XYZPoint = p, Parameter = ang, Distance = p.DistanceTo(point) };
        }

        public override IList<XYZ> Tessellate()
        {
            double s = IsBound ? Start : 0, e = IsBound ? End : 2 * Math.PI;
            int n = Math.Max(4, (int)Math.Ceiling((e - s) / (Math.PI / 36)));
            var pts = new List<XYZ>();
            for (int i = 0; i <= n; i++) pts.Add(PointAt(s + (e - s) * i / n));
            return pts;
        }

        internal override Curve Offset(double distance, XYZ normal)
        {
            // Direction × normal points away from the centre when the arc runs counter-clockwise about the normal.
            double sense = Normal.DotProduct(normal) >= 0 ? 1 : -1;
            double r = Radius + sense * distance;
            if (r <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The offset collapses the arc.");
            return new Arc(Center, r, XDirection, YDirection, Start, End, IsBound);
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();

        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (Curve c in curves) loop.Append(c);
            return loop;
        }

        public static CurveLoop CreateViaCopy(CurveLoop original) => Create(original._curves.Select(c => c.Clone()).ToList());

        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform) =>
            Create(loop._curves.Select(c => c.CreateTransformed(transform)).ToList());

        /// <summary>Each curve moved by <paramref name="offsetDist"/> along its direction × normal, joined at the corners.</summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
        {
            List<Curve> moved = original._curves.Select(c => c.Offset(offsetDist, normal)).ToList();
            int n = moved.Count;
            var corners = new XYZ[n];
            for (int i = 0; i < n; i++)
            {
                Curve prev = moved[(i + n - 1) % n], cur = moved[i];
                bool closedHere = original.IsOpen() == false || i > 0;
                if (closedHere && prev is Line lp && cur is Line lc && lp.Direction.CrossProduct(lc.Direction).GetLength() > 1e-9)
                {
                    Line up = Line.CreateUnbound(lp.Origin, lp.Direction), uc = Line.CreateUnbound(lc.Origin, lc.Direction);
                    up.Intersect(uc, out IntersectionResultArray r);
                    corners[i] = r.IsEmpty ? cur.GetEndPoint(0) : r.get_Item(0).XYZPoint;
                }
                else corners[i] = cur.GetEndPoint(0);
            }
            var result = new CurveLoop();
            for (int i = 0; i < n; i++)
            {
                Curve cur = moved[i];
                XYZ s = corners[i], e = original.IsOpen() && i == n - 1 ? cur.GetEndPoint(1) : corners[(i + 1) % n];
                result._curves.Add(cur is Line ? Line.CreateBound(s, e, false) : cur);
            }
            return result;
        }

        /// <summary>
        /// This stub appends without checks, so Create and Append accept curves that do not join
        /// end to end; Revit rejects a curve that would make the loop non-contiguous.
        /// </summary>
        public void Append(Curve curve) => _curves.Add(curve);
        public int NumberOfCurves() => _curves.Count;

        public bool IsOpen() =>
            _curves.Count == 0 || !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), 1e-6);

        public bool HasPlane()
        {
            try { return GetPlane() != null; } catch { return false; }
        }

        public Plane GetPlane()
        {
            List<XYZ> pts = _curves.SelectMany(c => c.Tessellate()).ToList();
            XYZ n = Newell(pts);
            if (n.IsZeroLength()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve loop is not planar.");
            Plane p = Plane.CreateByNormalAndOrigin(n.Normalize(), pts[0]);
            if (pts.Any(q => Math.Abs(p.SignedDistanceTo(q)) > 1e-6))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve loop is not planar.");
            return p;
        }

        public double GetExactLength() => _curves.Sum(c => c.Length);

        public bool IsCounterclockwise(XYZ normal) => Newell(_curves.SelectMany(c => c.Tessellate()).ToList()).DotProduct(normal) > 0;

        public void Flip()
        {
            List<Curve> rev = _curves.Select(c => c.CreateReversed()).Reverse().ToList();
            _curves.Clear();
            _curves.AddRange(rev);
        }

        public void Transform(Transform transform)
        {
            List<Curve> t = _curves.Select(c => c.CreateTransformed(transform)).ToList();
            _curves.Clear();
            _curves.AddRange(t);
        }

        public CurveLoopIterator GetCurveLoopIterator() => new CurveLoopIterator(_curves);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// This stub always reports true, whereas Revit reports false once the object has been
        /// disposed.
        /// </summary>
        public bool IsValidObject => true;

        /// <summary>Newell's normal: its length is twice the enclosed area, its sense follows the loop.</summary>
        internal static XYZ Newell(IList<XYZ> pts)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ a = pts[i], b = pts[(i + 1) % pts.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z);
        }
    }

    public class CurveLoopIterator : IEnumerator<Curve>
    {
        private readonly List<Curve> _items;
        private int _i = -1;
        internal CurveLoopIterator(List<Curve> items) { _items = items; }
        public Curve Current => _items[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
        public void Dispose() { }
    }

    public class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> _items = new List<Curve>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Curve curve) => _items.Add(curve);
        public void Insert(Curve curve, int index) => _items.Insert(index, curve);
        public void Clear() => _items.Clear();
        public Curve get_Item(int index) => _items[index];
        public void set_Item(int index, Curve curve) => _items[index] = curve;
        public IEnumerator<Curve> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArrArray : IEnumerable<CurveArray>
    {
        private readonly List<CurveArray> _items = new List<CurveArray>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(CurveArray array) => _items.Add(array);
        public void Clear() => _items.Clear();
        public CurveArray get_Item(int index) => _items[index];
        public IEnumerator<CurveArray> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
