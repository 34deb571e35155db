using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Priyamka;
using Xunit;
using static PelraRel.Tests.RebarFoundations.RebarModel;

namespace PelraRel.Tests.RebarFoundations
{
    /// <summary>The lift pit button's job: what Process makes in a pit block with a cavity, with the settings the form returns.</summary>
    public class PitJobTests
    {
        /// <summary>
        /// A 3 × 3 m block, 1.5 m deep (top at 0), with a 1 × 1 m cavity 1 m deep in its middle: the solid is the block less the
        /// cavity, its faces as Revit gives them (the top is four strips round the opening, the cavity walls face into it).
        /// </summary>
        private static Solid Pit()
        {
            Solid block = FoundationJobTests.Box(0, 0, -1500, 3000, 3000, 0);
            Solid hole = FoundationJobTests.Box(1000, 1000, -1000, 2000, 2000, 0);
            Solid pit = BooleanOperationsUtils.ExecuteBooleanOperation(block, hole, BooleanOperationsType.Difference);
            XYZ X(double mm) => new XYZ(mm, 0, 0) * Mm;
            XYZ Y(double mm) => new XYZ(0, mm, 0) * Mm;
            XYZ Z(double mm) => new XYZ(0, 0, mm) * Mm;
            void Face(XYZ o, XYZ u, XYZ v)
            {
                var f = new PlanarFace(o, u, v) { Area = u.GetLength() * v.GetLength() };
                f.AddLoop(CurveLoop.Create(new List<Curve> { Line.CreateBound(o, o + u), Line.CreateBound(o + u, o + u + v), Line.CreateBound(o + u + v, o + v), Line.CreateBound(o + v, o) }));
                pit.Faces.Append(f);
            }
            XYZ a = Z(-1500);
            Face(a, Y(3000), X(3000)); Face(a, X(3000), Z(1500)); Face(a + Y(3000), Z(1500), X(3000));
            Face(a, Z(1500), Y(3000)); Face(a + X(3000), Y(3000), Z(1500));
            Face(XYZ.Zero, X(3000), Y(1000)); Face(Y(2000), X(3000), Y(1000)); Face(Y(1000), X(1000), Y(1000)); Face(X(2000) + Y(1000), X(1000), Y(1000));
            XYZ c = X(1000) + Y(1000) + Z(-1000);
            Face(c, X(1000), Y(1000));                                          // cavity floor
            Face(c, Y(1000), Z(1000)); Face(c + X(1000), Z(1000), Y(1000));     // cavity walls
            Face(c, Z(1000), X(1000)); Face(c + Y(1000), X(1000), Z(1000));
            return pit;
        }

        [Fact]
        public void LiftPit_BottomMeshCavityFloorMeshAndCavityWallBars()
        {
            var m = new RebarModel();
            var pit = FoundationJobTests.Add(m, new FamilyInstance(), BuiltInCategory.OST_StructuralFoundation, Pit());
            var s = new PriyamkaSettings
            {
                LayerX = { BarTypeId = m.Bar12.Id, StepMm = 200 }, LayerY = { BarTypeId = m.Bar12.Id, StepMm = 200 },
                FloorBarTypeId = m.Bar12.Id, WallVertTypeId = m.Bar12.Id, WallHorTypeId = m.Bar12.Id, CreateSheet = false
            };
            var total = new PriyamkaResult();
            var errors = new List<string>();

            int done = PriyamkaArmaturaCommand.Process(m.Doc, new List<Element> { pit }, s, total, errors);

            Assert.Equal(1, done);
            Assert.Empty(errors);
            List<Rebar> bars = m.Doc.Elements.OfType<Rebar>().ToList();
            Assert.Equal(12, total.RebarElements);
            Assert.Equal(bars.Select(b => b.Id), total.RebarIds);
            Assert.All(bars, b => Assert.Equal(pit.Id, b.GetHostId()));
            List<Rebar> Named(string part) => bars.Where(b => b.get_Parameter(BuiltInParameter.REBAR_ELEM_REMARKS).AsString().Contains(part)).ToList();
            List<Curve> Curves(Rebar b) => b.GetCenterlineCurves(false, false, false).ToList();

            // the bottom mesh: X bars on the 40 mm cover, Y bars on them, 15 each at 200 across the 3 m block, 50 mm short of its sides
            Rebar x = Assert.Single(Named("пастки 1-қатлам (X)")), y = Assert.Single(Named("пастки 2-қатлам (Y)"));
            Assert.Equal((15, 15), (x.NumberOfBarPositions, y.NumberOfBarPositions));
            Near(new XYZ(50, 100, -1454), StartMm(x));
            Near(new XYZ(100, 50, -1442), StartMm(y));
            Assert.Equal(2900, LengthMm(x), 6);
            // the cavity floor mesh lies under the cavity floor (-1000) on the cover, the Y layer under the X layer
            Assert.Equal(new[] { -1058.0, -1046 }, Named("чуқурча таги").Select(b => StartMm(b).Z).OrderBy(z => z).Select(z => System.Math.Round(z, 6)));
            // each cavity wall: L-bars behind its face, the leg 56 mm under the top running into the block, the stem down to the bottom mesh,
            // and horizontal bars behind them
            List<Rebar> verticals = Named("девор тик"), horizontals = Named("девор горизонтал");
            Assert.Equal((4, 4), (verticals.Count, horizontals.Count));
            Rebar west = verticals.Single(b => System.Math.Abs(StartMm(b).X - 50) < 1e-6);
            Assert.Equal(9, west.NumberOfBarPositions);
            Near(new XYZ(954, 1100, -56), Curves(west)[1].GetEndPoint(0) / Mm);
            Near(new XYZ(954, 1100, -1430), Curves(west)[1].GetEndPoint(1) / Mm);
            Assert.Contains(horizontals, b => System.Math.Abs(StartMm(b).X - 942) < 1e-6);
        }

        private static void Near(XYZ expectedMm, XYZ actualMm) => Assert.True(expectedMm.IsAlmostEqualTo(actualMm, 1e-6), expectedMm + " ≠ " + actualMm);
    }
}
