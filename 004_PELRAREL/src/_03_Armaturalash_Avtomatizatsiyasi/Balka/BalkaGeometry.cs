/*
 * Converts plan coordinates to and from a local arc frame, where u is distance along a circle of
 * radius Radius and v is an offset across it. It also derives bar lengths, scale factors and
 * segment splits from that frame. BalkaArcFrame carries the centre, radius, start angle, direction
 * and sweep. Every BalkaArcMath method reads that frame and never changes it. Angle and RadiusAt
 * feed Point, Tangent and BarLength, and ToLocal inverts Point within the sweep window.
 */
using System;
using System.Collections.Generic;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka
{
    public struct BalkaArcFrame
    {
        public double CenterX;
        public double CenterY;
        public double Radius;
        public double Theta0;
        public int Sense;

        public double Sweep;

        public BalkaArcFrame(double cx, double cy, double radius, double theta0, int sense, double sweep)
        {
            CenterX = cx; CenterY = cy; Radius = radius; Theta0 = theta0;
            // Sense becomes +1 or −1, with zero counting as +1, because every formula uses it only
            // as a direction sign.
            Sense = sense >= 0 ? 1 : -1; Sweep = sweep;
        }
    }

    /// <summary>
    /// (u, v) → декарт ва орқага. θ(u) = θ0 + sense·u/r, r_act = r − sense·v.
    /// </summary>
    public static class BalkaArcMath
    {
        /// <summary>Сегментлар катта бурчакдан ошишининг олдини олади (~170°).</summary>
        public const double MaxSegmentAngle = 2.9670597283903604;

        public static double Angle(BalkaArcFrame f, double u)
        {
            return f.Theta0 + f.Sense * u / f.Radius;
        }

        public static double RadiusAt(BalkaArcFrame f, double v)
        {
            return f.Radius - f.Sense * v;
        }

        public static void Point(BalkaArcFrame f, double u, double v, out double x, out double y)
        {
            double a = Angle(f, u);
            double r = RadiusAt(f, v);
            x = f.CenterX + r * Math.Cos(a);
            y = f.CenterY + r * Math.Sin(a);
        }

        public static void Tangent(BalkaArcFrame f, double u, out double tx, out double ty)
        {
            double a = Angle(f, u);
            tx = -f.Sense * Math.Sin(a);
            ty = f.Sense * Math.Cos(a);
        }

        /// <summary>
        /// Turns the tangent 90° counterclockwise, so it always points toward growing v: inward
        /// when Sense is +1 and outward when it is −1.
        /// </summary>
        public static void Left(BalkaArcFrame f, double u, out double nx, out double ny)
        {
            Tangent(f, u, out double tx, out double ty);
            nx = -ty;
            ny = tx;
        }

        public static void ToLocal(BalkaArcFrame f, double x, double y, out double u, out double v)
        {
            double dx = x - f.CenterX;
            double dy = y - f.CenterY;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // The angle is wrapped into (half − π, half + π] around mid-sweep, so points just past
            // either end keep a nearby u instead of jumping a full turn. For example, Sweep = π
            // gives u/Radius in (−π/2, 3π/2].
            double d = f.Sense * (Math.Atan2(dy, dx) - f.Theta0);
            double half = f.Sweep / 2;
            d = half + Wrap(d - half);
            u = d * f.Radius;
            v = f.Sense * (f.Radius - dist);
        }

        public static double Wrap(double a)
        {
            const double twoPi = 2.0 * Math.PI;
            // C# % keeps the sign of a, giving (−2π, 2π), and the two corrections below narrow
            // that to (−π, π].
            a %= twoPi;
            if (a <= -Math.PI) a += twoPi;
            if (a > Math.PI) a -= twoPi;
            return a;
        }

        public static double BarLength(BalkaArcFrame f, double u0, double u1, double v)
        {
            return Math.Abs(u1 - u0) * RadiusAt(f, v) / f.Radius;
        }

        public static double StockScale(BalkaArcFrame f, double maxAbsV)
        {
            return f.Radius / (f.Radius + Math.Abs(maxAbsV));
        }

        public static double LapScale(BalkaArcFrame f, double maxAbsV)
        {
            double inner = f.Radius - Math.Abs(maxAbsV);
            // Rejects an offset that reaches the centre, where the ratio would be infinite or
            // negative.
            if (inner <= 1e-9)
                throw new ArgumentException("Ички радиус манфий ёки нол.");
            return f.Radius / inner;
        }

        public static List<double> SegmentBreaks(BalkaArcFrame f, double u0, double u1)
        {
            var result = new List<double>();
            double total = Math.Abs(u1 - u0) / f.Radius;
            // Splits the length into equal parts of at most MaxSegmentAngle. For example, Radius
            // 1000 from 0 to 4000 is 4 rad, and 4 / 2.967 ≈ 1.35, which gives 2 segments with
            // breaks at 0, 2000 and 4000. The 1e-9 stops an exact multiple from adding a segment.
            int segments = Math.Max(1, (int)Math.Ceiling(total / MaxSegmentAngle - 1e-9));
            for (int i = 0; i <= segments; i++)
                result.Add(u0 + (u1 - u0) * i / segments);
            return result;
        }

        public static double RotationAngle(BalkaArcFrame f, double u0, double u)
        {
            return f.Sense * (u - u0) / f.Radius;
        }
    }
}
