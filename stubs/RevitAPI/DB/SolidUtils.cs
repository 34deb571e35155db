// Stand-in for Revit's API (Autodesk.Revit.DB.SolidUtils): Revit is a host program and is not rebuilt here.
// A solid is moved by moving the prisms it is made of.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class SolidUtils
    {
        public static Solid Clone(Solid solid) => CreateTransformed(solid, Transform.Identity);

        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            var s = new Solid();
            s.Prisms.AddRange(solid.Prisms.Select(p => Move(p, transform)));
            s.Cuts.AddRange(solid.Cuts.Select(p => Move(p, transform)));
            SolidPrism.Refresh(s);
            if (s.Prisms.Count == 0) s.Volume = solid.Volume;
            return s;
        }

        private static SolidPrism Move(SolidPrism p, Transform t) =>
            new SolidPrism(p.Base.Select(t.OfPoint).ToList(), t.OfVector(p.Dir), p.Length);
    }
}
