using System;
using Autodesk.Revit.DB;

namespace PelraRel.Core.Annotation
{
    /// <summary>
    /// A box in a view's plane: U along the view's right direction, V along its up direction, in
    /// feet. The default value is empty, and a union with an empty box is the other box.
    /// </summary>
    internal readonly struct Box2
    {
        public readonly double MinU, MinV, MaxU, MaxV;
        private readonly bool _set;

        public Box2(double minU, double minV, double maxU, double maxV)
        {
            MinU = minU; MinV = minV; MaxU = maxU; MaxV = maxV;
            _set = true;
        }

        public static Box2 Around(double cu, double cv, double w, double h) => new Box2(cu - w / 2, cv - h / 2, cu + w / 2, cv + h / 2);

        public bool Empty => !_set || MaxU < MinU || MaxV < MinV;
        public double W => MaxU - MinU;
        public double H => MaxV - MinV;
        public double CU => (MinU + MaxU) / 2;
        public double CV => (MinV + MaxV) / 2;

        public Box2 Union(Box2 o)
        {
            if (Empty) return o;
            if (o.Empty) return this;
            return new Box2(Math.Min(MinU, o.MinU), Math.Min(MinV, o.MinV), Math.Max(MaxU, o.MaxU), Math.Max(MaxV, o.MaxV));
        }

        /// <summary>True when o lies wholly inside this box.</summary>
        public bool Contains(Box2 o) => !Empty && !o.Empty && o.MinU >= MinU && o.MaxU <= MaxU && o.MinV >= MinV && o.MaxV <= MaxV;

        public Box2 Inflate(double d) => Empty ? this : new Box2(MinU - d, MinV - d, MaxU + d, MaxV + d);

        public double OverlapArea(Box2 o)
        {
            if (Empty || o.Empty) return 0;
            double du = Math.Min(MaxU, o.MaxU) - Math.Max(MinU, o.MinU);
            double dv = Math.Min(MaxV, o.MaxV) - Math.Max(MinV, o.MinV);
            return du > 0 && dv > 0 ? du * dv : 0;
        }
    }

    /// <summary>A view's plane: projects model points and boxes to U/V and paper millimetres to model feet.</summary>
    internal sealed class ViewFrame
    {
        private readonly XYZ _origin;

        public ViewFrame(View view)
        {
            View = view;
            Right = view.RightDirection;
            Up = view.UpDirection;
            Direction = view.ViewDirection;
            _origin = view.Origin ?? XYZ.Zero;
        }

        public View View { get; }
        public XYZ Right { get; }
        public XYZ Up { get; }
        public XYZ Direction { get; }

        public double Scale => Math.Max(1, View.Scale);

        /// <summary>Model feet that make mm on the printed sheet at the view's scale.</summary>
        public double Paper(double mm) => mm / 304.8 * Scale;

        public double U(XYZ p) => (p - _origin).DotProduct(Right);
        public double V(XYZ p) => (p - _origin).DotProduct(Up);

        /// <summary>The point at (u, v) in the view's plane, at the depth of the given point.</summary>
        public XYZ ToModel(double u, double v, XYZ depthOf) =>
            _origin + Right * u + Up * v + Direction * (depthOf - _origin).DotProduct(Direction);

        public Box2? BoxOf(Element e) => Project(e?.get_BoundingBox(View));

        /// <summary>The crop region when the view crops, otherwise null.</summary>
        public Box2? Crop() => View.CropBoxActive ? Project(View.CropBox) : null;

        private Box2? Project(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            Transform t = bb.Transform ?? Transform.Identity;
            double minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue;
            for (int i = 0; i < 8; i++)
            {
                var p = t.OfPoint(new XYZ((i & 1) == 0 ? bb.Min.X : bb.Max.X, (i & 2) == 0 ? bb.Min.Y : bb.Max.Y, (i & 4) == 0 ? bb.Min.Z : bb.Max.Z));
                double u = U(p), v = V(p);
                minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
                minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
            }
            return new Box2(minU, minV, maxU, maxV);
        }
    }
}
