/*
 * Tests the slab-opening rebar pipeline and the wall rebar engine and its agent command, all
 * against hand-built documents. The slab test builds a floor and a rectangular opening instance
 * whose symbol belongs to a named family. It lets GetProems measure the opening, sets a stirrup
 * shape on the result and creates bars through RebarCreatorService. It then checks mesh heights,
 * that no bar crosses the hole, and the job stored on the opening. The wall tests give the wall a
 * box solid from Box, then run DevorArmaturaEngine directly or through RunForAgent. They check
 * face offsets, bar types picked by diameter, and that a rerun replaces earlier bars instead of
 * adding more.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core.Storage;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Perekritie_uchun.Engine;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Perekritie_uchun.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Perekritie_uchun.Services;
using Xunit;

namespace PelraRel.Tests.RebarOpeningsWalls
{
    // Rebar jobs are stored through one extensible-storage schema that the first job creates: these run one at a time.
    [Collection("rebar jobs")]
    public class SlabOpeningRebarTests
    {
        /// <summary>
        /// The same millimetre-to-foot factor as WallModel.Mm: 1 ft is 304.8 mm.
        /// </summary>
        private const double Mm = 1 / 304.8;

        [Fact]
        public void SlabOpening_GetsBarsAroundItInBothMeshes_AndTheJobIsStoredOnTheOpening()
        {
            var doc = new Document("t");
            // The floor spans 20 × 20 ft, is 200 mm thick, and has its top at Z 0 and its soffit
            // at −200 mm.
            var floor = doc.AddElement(new Floor { BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -200 * Mm), Max = new XYZ(20, 20, 0) } });
            // Two bar types are added; the height check below picks standard bars by the 12 mm
            // type's name, so stirrups of either type are left out of it.
            doc.AddElement(new RebarBarType { Name = "Ø12 A500", BarModelDiameter = 12 * Mm, BarNominalDiameter = 12 * Mm });
            doc.AddElement(new RebarBarType { Name = "Ø8 A240", BarModelDiameter = 8 * Mm, BarNominalDiameter = 8 * Mm });
            var family = doc.AddElement(new Family { Name = "ADSK_ОбобщеннаяМодель_ОтверстиеПрямоугольное_вПерекрытии" });
            var symbol = doc.AddElement(new FamilySymbol { Name = "1000x600" });
            symbol.Family = family;
            // A 1000 × 600 mm opening with its corner at (8, 8) ft, cut through the full slab
            // depth.
            var opening = doc.AddElement(new FamilyInstance
            {
                Host = floor, Symbol = symbol,
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(8, 8, -200 * Mm), Max = new XYZ(8 + 1000 * Mm, 8 + 600 * Mm, 0) }
            });

            List<ProemInfo> proems = new DopArmaturaProemEngine(doc).GetProems(floor);
            ProemInfo p = Assert.Single(proems);
            Assert.Equal(1000 * Mm, p.Width, 6);
            Assert.Equal(600 * Mm, p.Length, 6);

            // the stirrup shape the form picks
            p.StirrupSettings.RebarShapeId = doc.AddElement(new RebarShape { Name = "Х_51", RebarStyle = RebarStyle.StirrupTie }).Id;
            // CreateRebars works on the same ProemInfo list, so it uses the stirrup shape set on p
            // just above.
            int made = new RebarCreatorService(doc).CreateRebars(proems);

            List<Rebar> bars = doc.Elements.OfType<Rebar>().ToList();
            Assert.True(made > 0);
            Assert.Equal(made, bars.Count);
            Assert.All(bars, b => Assert.Equal(floor.Id, b.GetHostId()));
            // bottom mesh axis at cover + d/2 above the soffit, top mesh at cover + d/2 below the top
            var z = bars.Where(b => doc.GetElement(b.GetTypeId()).Name == "Ø12 A500" && b.Style == RebarStyle.Standard).Select(b => System.Math.Round(b.GetCenterlineCurves(false, false, false)[0].GetEndPoint(0).Z / Mm, 3)).Distinct().OrderBy(v => v).ToList();
            // Z values are in millimetres, rounded to 3 places. With 25 mm cover and a 12 mm bar,
            // the bottom axis is −200 + 31 = −169 and the top axis is −31.
            Assert.Equal(-200 + 25 + 6, z.First(), 3);
            Assert.Equal(-25 - 6, z.Last(), 3);
            // no bar crosses the opening
            Assert.DoesNotContain(bars, b => b.GetCenterlineCurves(false, false, false).Any(c =>
            {
                // Only each curve's midpoint is tested: a curve counts as crossing if its midpoint
                // lies strictly inside the hole, with a 1e-6 ft margin on every edge.
                XYZ m = (c.GetEndPoint(0) + c.GetEndPoint(1)) / 2;
                return m.X > 8 + 1e-6 && m.X < 8 + 1000 * Mm - 1e-6 && m.Y > 8 + 1e-6 && m.Y < 8 + 600 * Mm - 1e-6;
            }));
            // Every created bar must be listed in the job stored on the opening element under the
            // tool key.
            Assert.Equal(made, RebarJobStore.Load(opening, RebarCreatorService.PerekritieProemJob.Tool).RebarUniqueIds.Count);
        }
    }
}

namespace PelraRel.Tests.RebarOpeningsWalls
{
    using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Command;
    using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Engine;
    using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models;

    /// <summary>
    /// Joins the "rebar jobs" collection because both wall tests read and write stored jobs.
    /// </summary>
    [Collection("rebar jobs")]
    public class WallRebarTests
    {
        [Fact]
        public void Wall_GetsVerticalAndHorizontalBarsOnBothFacesAtTheirSteps()
        {
            var m = new WallModel();
            // A separate 10 mm type is used for the horizontals; the verticals use the model's 12
            // mm bar.
            var h = m.Doc.AddElement(new RebarBarType { Name = "Ø10 A500", BarModelDiameter = 10 * WallModel.Mm, BarNominalDiameter = 10 * WallModel.Mm });
            var s = new DevorSettings
            {
                VerticalBarType = m.Bar, HorizontalBarType = h, VerticalDiameterMm = 12, HorizontalDiameterMm = 10,
                VerticalStepMm = 200, HorizontalStepMm = 200, FoundationDowels = false, TopWallCapEnabled = false
            };
            // The engine gets the wall's solid from Geometry, so the test gives it the same 200 mm
            // box as the bounding box.
            m.Wall.Geometry = new GeometryElement(new List<GeometryObject> { Box(new XYZ(0, -100 * WallModel.Mm, 0), new XYZ(20, 100 * WallModel.Mm, 10)) });
            DevorArmaturaResult r = new DevorArmaturaEngine(m.Doc, m.Wall, s).Execute();

            // The engine's notes become the failure message when either direction produces no
            // bars.
            Assert.True(r.Vertical > 0 && r.Horizontal > 0, string.Join("\n", r.Notes));
            List<Rebar> bars = m.Doc.Elements.OfType<Rebar>().ToList();
            Assert.All(bars, b => Assert.Equal(m.Wall.Id, b.GetHostId()));
            // both faces: the verticals stand inside the horizontals, cover + Ø10 + Ø12/2 in from each face of the 200 mm wall
            var faces = bars.Where(b => b.GetTypeId() == m.Bar.Id)
                .Select(b => System.Math.Round(b.GetCenterlineCurves(false, false, false)[0].GetEndPoint(0).Y / WallModel.Mm)).Distinct().OrderBy(v => v).ToList();
            // Y is rounded to whole millimetres. −100 + 40 + 10 + 6 = −44 and 100 − 40 − 10 − 6 =
            // 44, which means a 40 mm cover, the Ø10 horizontal, then half the Ø12 vertical.
            Assert.Equal(new double[] { -100 + 40 + 10 + 6, 100 - 40 - 10 - 6 }, faces);
        }

        [Fact]
        public void WallAgent_TakesItsBarsFromTheProjectByDiameter_AndARerunReplacesTheEarlierBars()
        {
            var m = new WallModel();
            m.Doc.AddElement(new RebarBarType { Name = "Ø10 A500", BarModelDiameter = 10 * WallModel.Mm, BarNominalDiameter = 10 * WallModel.Mm });
            m.Wall.Geometry = new GeometryElement(new List<GeometryObject> { Box(new XYZ(0, -100 * WallModel.Mm, 0), new XYZ(20, 100 * WallModel.Mm, 10)) });
            // The agent options name only diameters; the command has to find matching bar types in
            // the project.
            var o = new DevorAgentOptions { VerticalDiameterMm = 12, HorizontalDiameterMm = 10, VerticalSpacingMm = 200, HorizontalSpacingMm = 200, FoundationDowels = false, Ties = false };

            // The list holds the same wall twice, and the report is expected to contain "1 / 1".
            string report = DevorArmaturaCommand.RunForAgent(m.Doc, new List<Wall> { m.Wall, m.Wall }, o, out int count);

            List<Rebar> bars = m.Doc.Elements.OfType<Rebar>().ToList();
            Assert.Contains("1 / 1", report);
            Assert.True(count > 0);
            Assert.Equal(new[] { "Ø10 A500", "Ø12 A500" }, bars.Select(b => m.Doc.GetElement(b.GetTypeId()).Name).Distinct().OrderBy(n => n));
            // The job stored on the wall under "Devor" lists every bar in the document.
            Assert.Equal(bars.Count, RebarJobStore.Load(m.Wall, "Devor").RebarUniqueIds.Count);

            // Running again on the same wall gives the same count and leaves the total unchanged,
            // so the earlier bars are replaced rather than added to.
            DevorArmaturaCommand.RunForAgent(m.Doc, new List<Wall> { m.Wall }, o, out int again);
            Assert.Equal(count, again);
            Assert.Equal(bars.Count, m.Doc.Elements.OfType<Rebar>().Count());
            // a diameter the project has no type for is named, nothing is made
            Assert.Contains("Ø25", DevorArmaturaCommand.RunForAgent(m.Doc, new List<Wall> { m.Wall }, new DevorAgentOptions { VerticalDiameterMm = 25 }, out int none));
            // Ø25 has no bar type in the project, so the report names it and the count stays 0.
            Assert.Equal(0, none);
        }

        /// <summary>The wall's solid as Revit gives it: a box with its six planar faces.</summary>
        internal static Solid Box(XYZ a, XYZ b)
        {
            // The base rectangle runs a, p1, p2, p3 counter-clockwise seen from above, when b lies
            // above and right of a.
            XYZ p1 = new XYZ(b.X, a.Y, a.Z), p2 = new XYZ(b.X, b.Y, a.Z), p3 = new XYZ(a.X, b.Y, a.Z);
            // The base loop is extruded up Z by the box height b.Z − a.Z.
            Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(new List<Curve>
                { Line.CreateBound(a, p1), Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, a) }) }, XYZ.BasisZ, b.Z - a.Z);
            // Adds one rectangular planar face with origin o and edge vectors u and v; its area is
            // set to |u|·|v|.
            void Face(XYZ o, XYZ u, XYZ v)
            {
                var f = new PlanarFace(o, u, v) { Area = u.GetLength() * v.GetLength() };
                f.AddLoop(CurveLoop.Create(new List<Curve> { Line.CreateBound(o, o + u), Line.CreateBound(o + u, o + u + v), Line.CreateBound(o + u + v, o + v), Line.CreateBound(o + v, o) }));
                solid.Faces.Append(f);
            }
            // These are the box's three edge vectors. In each pair of opposite faces, u and v are
            // swapped so that u × v points out of the box: dy × dx is −Z at the bottom and dx × dy
            // is +Z at the top.
            XYZ dx = new XYZ(b.X - a.X, 0, 0), dy = new XYZ(0, b.Y - a.Y, 0), dz = new XYZ(0, 0, b.Z - a.Z);
            Face(a, dy, dx); Face(a + dz, dx, dy);            // bottom, top
            Face(a, dx, dz); Face(a + dy, dz, dx);            // the two long faces
            Face(a, dz, dy); Face(a + dx, dy, dz);            // the ends
            return solid;
        }
    }
}
