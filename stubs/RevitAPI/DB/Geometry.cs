// Stand-in for Revit's API (Autodesk.Revit.DB geometry values: XYZ, UV, Transform, Plane, BoundingBoxXYZ, Outline):
// Revit is a host program and is not rebuilt here. The values do the real math (lengths in feet, angles in radians).
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        internal const double Tolerance = 1e-9;

        public XYZ() : this(0, 0, 0) { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int index] => index == 0 ? X : index == 1 ? Y : index == 2 ? Z : throw new ArgumentOutOfRangeException(nameof(index));

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public XYZ Add(XYZ p) => new XYZ(X + p.X, Y + p.Y, Z + p.Z);
        public XYZ Subtract(XYZ p) => new XYZ(X - p.X, Y - p.Y, Z - p.Z);
        public XYZ Multiply(double a) => new XYZ(X * a, Y * a, Z * a);
        public XYZ Divide(double a) => new XYZ(X / a, Y / a, Z / a);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ p) => X * p.X + Y * p.Y + Z * p.Z;
        public XYZ CrossProduct(XYZ p) => new XYZ(Y * p.Z - Z * p.Y, Z * p.X - X * p.Z, X * p.Y - Y * p.X);
        public double TripleProduct(XYZ middle, XYZ right) => DotProduct(middle.CrossProduct(right));
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ p) => Subtract(p).GetLength();
        public bool IsZeroLength() => GetLength() < Tolerance;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1.0) < 1e-9;
        public bool IsAlmostEqualTo(XYZ p) => IsAlmostEqualTo(p, 1e-9);
        public bool IsAlmostEqualTo(XYZ p, double tolerance) => p != null && Math.Abs(X - p.X) <= tolerance && Math.Abs(Y - p.Y) <= tolerance && Math.Abs(Z - p.Z) <= tolerance;
        public bool IsValidObject => true;

        public XYZ Normalize()
        {
            double l = GetLength();
            return l < Tolerance ? Zero : Divide(l);
        }

        /// <summary>Angle in [0, π] between the two vectors.</summary>
        public double AngleTo(XYZ p)
        {
            double d = GetLength() * p.GetLength();
            if (d < Tolerance) return 0;
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, DotProduct(p) / d)));
        }

        /// <summary>Angle in [0, 2π) from this vector to <paramref name="right"/>, counter-clockwise about <paramref name="normal"/>.</summary>
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ a = Subtract(n.Multiply(DotProduct(n)));
            XYZ b = right.Subtract(n.Multiply(right.DotProduct(n)));
            double angle = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double k) => a.Multiply(k);
        public static XYZ operator *(double k, XYZ a) => a.Multiply(k);
        public static XYZ operator /(XYZ a, double k) => a.Divide(k);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    public class UV
    {
        public UV() : this(0, 0) { }
        public UV(double u, double v) { U = u; V = v; }

        public double U { get; }
        public double V { get; }
        public double this[int index] => index == 0 ? U : index == 1 ? V : throw new ArgumentOutOfRangeException(nameof(index));

        public static UV Zero => new UV(0, 0);
        public static UV BasisU => new UV(1, 0);
        public static UV BasisV => new UV(0, 1);

        public UV Add(UV p) => new UV(U + p.U, V + p.V);
        public UV Subtract(UV p) => new UV(U - p.U, V - p.V);
        public UV Multiply(double a) => new UV(U * a, V * a);
        public UV Divide(double a) => new UV(U / a, V / a);
        public UV Negate() => new UV(-U, -V);
        public double DotProduct(UV p) => U * p.U + V * p.V;
        public double CrossProduct(UV p) => U * p.V - V * p.U;
        public double GetLength() => Math.Sqrt(U * U + V * V);
        public double DistanceTo(UV p) => Subtract(p).GetLength();
        public bool IsZeroLength() => GetLength() < XYZ.Tolerance;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1.0) < 1e-9;
        public UV Normalize() { double l = GetLength(); return l < XYZ.Tolerance ? Zero : Divide(l); }
        public bool IsAlmostEqualTo(UV p) => IsAlmostEqualTo(p, 1e-9);
        public bool IsAlmostEqualTo(UV p, double tolerance) => p != null && Math.Abs(U - p.U) <= tolerance && Math.Abs(V - p.V) <= tolerance;
        public double AngleTo(UV p) { double a = Math.Atan2(p.V, p.U) - Math.Atan2(V, U); return a < 0 ? a + 2 * Math.PI : a; }

        public static UV operator +(UV a, UV b) => a.Add(b);
        public static UV operator -(UV a, UV b) => a.Subtract(b);
        public static UV operator -(UV a) => a.Negate();
        public static UV operator *(UV a, double k) => a.Multiply(k);
        public static UV operator *(double k, UV a) => a.Multiply(k);
        public static UV operator /(UV a, double k) => a.Divide(k);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000})", U, V);
    }

    /// <summary>An affine transform: point' = Origin + x·BasisX + y·BasisY + z·BasisZ.</summary>
    public class Transform : APIObject
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        private Transform(XYZ origin, XYZ bx, XYZ by, XYZ bz) { Origin = origin; BasisX = bx; BasisY = by; BasisZ = bz; }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public bool IsValidObject => true;

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            Func<XYZ, XYZ> rot = v => v.Multiply(c).Add(k.CrossProduct(v).Multiply(s)).Add(k.Multiply(k.DotProduct(v) * (1 - c)));
            var t = new Transform(XYZ.Zero, rot(XYZ.BasisX), rot(XYZ.BasisY), rot(XYZ.BasisZ));
            t.Origin = origin.Subtract(t.OfVector(origin));
            return t;
        }

        public static Transform CreateReflection(Plane plane)
        {
            XYZ n = plane.Normal.Normalize();
            Func<XYZ, XYZ> refl = v => v.Subtract(n.Multiply(2 * n.DotProduct(v)));
            var t = new Transform(XYZ.Zero, refl(XYZ.BasisX), refl(XYZ.BasisY), refl(XYZ.BasisZ));
            t.Origin = plane.Origin.Subtract(t.OfVector(plane.Origin));
            return t;
        }

        public XYZ get_Basis(int index) => index == 0 ? BasisX : index == 1 ? BasisY : index == 2 ? BasisZ : throw new ArgumentOutOfRangeException(nameof(index));
        public void set_Basis(int index, XYZ value) { if (index == 0) BasisX = value; else if (index == 1) BasisY = value; else BasisZ = value; }

        public XYZ OfVector(XYZ v) => BasisX.Multiply(v.X).Add(BasisY.Multiply(v.Y)).Add(BasisZ.Multiply(v.Z));
        public XYZ OfPoint(XYZ p) => Origin.Add(OfVector(p));

        public double Determinant => BasisX.TripleProduct(BasisY, BasisZ);
        public double Scale => BasisX.GetLength();
        public bool HasReflection => Determinant < 0;
        /// <summary>
        /// Only checks that the three basis vectors are mutually perpendicular. Revit's conformal
        /// test also needs the vectors to have equal length, so here a transform with unequal
        /// scaling along its axes still counts as conformal.
        /// </summary>
        public bool IsConformal => Math.Abs(BasisX.DotProduct(BasisY)) < 1e-9 && Math.Abs(BasisY.DotProduct(BasisZ)) < 1e-9
            && Math.Abs(BasisX.DotProduct(BasisZ)) < 1e-9;
        public bool IsIdentity => IsTranslation && Origin.IsZeroLength();
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public Transform ScaleBasis(double scale) => new Transform(Origin, BasisX * scale, BasisY * scale, BasisZ * scale);
        public Transform ScaleBasisAndOrigin(double scale) => new Transform(Origin * scale, BasisX * scale, BasisY * scale, BasisZ * scale);

        public Transform Inverse
        {
            get
            {
                double det = Determinant;
                if (Math.Abs(det) < 1e-15) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform is not invertible.");
                // Rows of the inverse of [BasisX BasisY BasisZ] are the cross products divided by the determinant.
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
                var inv = new Transform(XYZ.Zero, new XYZ(r0.X, r1.X, r2.X), new XYZ(r0.Y, r1.Y, r2.Y), new XYZ(r0.Z, r1.Z, r2.Z));
                inv.Origin = inv.OfVector(Origin).Negate();
                return inv;
            }
        }

        public bool AlmostEqual(Transform t) =>
            Origin.IsAlmostEqualTo(t.Origin) && BasisX.IsAlmostEqualTo(t.BasisX) && BasisY.IsAlmostEqualTo(t.BasisY) && BasisZ.IsAlmostEqualTo(t.BasisZ);

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);
    }

    public class Plane : GeometryObject
    {
        private Plane(XYZ origin, XYZ xVec, XYZ yVec, XYZ normal) { Origin = origin; XVec = xVec; YVec = yVec; Normal = normal; }

        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
        public XYZ Normal { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            XYZ x = (Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisY).CrossProduct(n).Normalize();
            return new Plane(origin, x, n.CrossProduct(x), n);
        }

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY)
        {
            XYZ x = basisX.Normalize(), y = basisY.Normalize();
            return new Plane(origin, x, y, x.CrossProduct(y).Normalize());
        }

        public static Plane CreateByThreePoints(XYZ a, XYZ b, XYZ c)
        {
            XYZ x = (b - a).Normalize();
            XYZ n = x.CrossProduct(c - a).Normalize();
            if (n.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The points are collinear.");
            return new Plane(a, x, n.CrossProduct(x), n);
        }

        public double SignedDistanceTo(XYZ p) => (p - Origin).DotProduct(Normal);

        public void Project(XYZ point, out UV uv, out double distance)
        {
            XYZ d = point - Origin;
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            distance = Math.Abs(d.DotProduct(Normal));
        }

        public XYZ ProjectOnto(XYZ p) => p - Normal * SignedDistanceTo(p);
    }

    public class BoundingBoxXYZ : APIObject
    {
        public BoundingBoxXYZ() { }
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        public bool IsSet => true;
        /// <summary>
        /// The Min/Max/Bound enabled getters always return true, and their setters discard the
        /// value. In Revit these flags are stored per dimension and read back as set, so code that
        /// disables a bound will not see it disabled here.
        /// </summary>
        public bool get_MinEnabled(int dim) => true;
        public void set_MinEnabled(int dim, bool value) { }
        public bool get_MaxEnabled(int dim) => true;
        public void set_MaxEnabled(int dim, bool value) { }
        public bool get_BoundEnabled(int bound, int dim) => true;
        public void set_BoundEnabled(int bound, int dim, bool value) { }
        public XYZ get_Bounds(int bound) => bound == 0 ? Min : Max;
        public void set_Bounds(int bound, XYZ value) { if (bound == 0) Min = value; else Max = value; }
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public Outline(Outline other) : this(other.MinimumPoint, other.MaximumPoint) { }

        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;
        public bool IsValidObject => true;

        public void AddPoint(XYZ p)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, p.X), Math.Min(MinimumPoint.Y, p.Y), Math.Min(MinimumPoint.Z, p.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, p.X), Math.Max(MaximumPoint.Y, p.Y), Math.Max(MaximumPoint.Z, p.Z));
        }

        public bool Contains(XYZ p, double tolerance) =>
            p.X >= MinimumPoint.X - tolerance && p.X <= MaximumPoint.X + tolerance &&
            p.Y >= MinimumPoint.Y - tolerance && p.Y <= MaximumPoint.Y + tolerance &&
            p.Z >= MinimumPoint.Z - tolerance && p.Z <= MaximumPoint.Z + tolerance;

        public bool ContainsOtherOutline(Outline o, double tolerance) => Contains(o.MinimumPoint, tolerance) && Contains(o.MaximumPoint, tolerance);

        public bool Intersects(Outline o, double tolerance) =>
            o.MinimumPoint.X <= MaximumPoint.X + tolerance && o.MaximumPoint.X >= MinimumPoint.X - tolerance &&
            o.MinimumPoint.Y <= MaximumPoint.Y + tolerance && o.MaximumPoint.Y >= MinimumPoint.Y - tolerance &&
            o.MinimumPoint.Z <= MaximumPoint.Z + tolerance && o.MaximumPoint.Z >= MinimumPoint.Z - tolerance;

        public double GetDiagonalLength() => MinimumPoint.DistanceTo(MaximumPoint);
        public void Scale(double factor)
        {
            XYZ c = (MinimumPoint + MaximumPoint) / 2, h = (MaximumPoint - MinimumPoint) / 2 * factor;
            MinimumPoint = c - h; MaximumPoint = c + h;
        }
    }
}
