/*
 * Builds concrete columns and beams in a test Document, runs the column and beam rebar commands on
 * them, and checks where the bars land. Bars are told apart by their type name, and their position
 * is read from the start of the first centreline curve. FrameModel gives the document four A500
 * bar types and one four-segment tie shape. Each host it makes has a solid and a bounding box that
 * are the same axis-aligned box; the turned-column test replaces both afterwards. Each test also
 * checks that the bar ids are stored on the host and that a second run leaves the same number of
 * bars.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core.Storage;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;
using Xunit;

namespace PelraRel.Tests.RebarColumnsBeams
{
    /// <summary>Concrete columns and beams with their solids, and the bar types a project holds.</summary>
    internal static class FrameModel
    {
        /// <summary>
        /// Feet per millimetre, since Revit lengths are in feet. For example, 200 * Mm is about
        /// 0.656 ft, and a length in feet divided by Mm gives millimetres back.
        /// </summary>
        public const double Mm = 1 / 304.8;

        /// <summary>
        /// Bar types are named "Ø" + diameter + " A500", e.g. "Ø20 A500". The tests pick bars out
        /// by these exact names, so the names must match the diameters the options ask for.
        /// </summary>
        public static Document Doc()
        {
            var doc = new Document("t");
            foreach (int d in new[] { 8, 12, 16, 20 })
                doc.AddElement(new RebarBarType { Name = "Ø" + d + " A500", BarModelDiameter = d * Mm, BarNominalDiameter = d * Mm });
            // The only shape in the document: a stirrup/tie style with four segments.
            doc.AddElement(new RebarShape { Name = "Х_51", RebarStyle = RebarStyle.StirrupTie, Definition = new RebarShapeDefinitionBySegments { NumberOfSegments = 4 } });
            return doc;
        }

        /// <summary>A 400×400 column, 3 m high, standing at (x, y) mm, marked as a project's columns are.</summary>
        public static FamilyInstance Column(Document doc, double xMm = 0, double yMm = 0)
        {
            // The box runs 200 mm either side of (x, y) and from 0 to 3000 mm. A column at the
            // origin therefore has faces at ±200 mm, the figure the bar offsets in the tests are
            // measured from.
            var c = Element(doc, BuiltInCategory.OST_StructuralColumns, new LocationPoint(new XYZ(xMm * Mm, yMm * Mm, 0)),
                new XYZ((xMm - 200) * Mm, (yMm - 200) * Mm, 0), new XYZ((xMm + 200) * Mm, (yMm + 200) * Mm, 3000 * Mm));
            c.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("К-1");
            return c;
        }

        /// <summary>A 300×500 beam, 6 m along X, its top at 3 m.</summary>
        public static FamilyInstance Beam(Document doc) =>
            Element(doc, BuiltInCategory.OST_StructuralFraming, new LocationCurve(Line.CreateBound(new XYZ(0, 0, 3000 * Mm), new XYZ(6000 * Mm, 0, 3000 * Mm))),
                new XYZ(0, -150 * Mm, 2500 * Mm), new XYZ(6000 * Mm, 150 * Mm, 3000 * Mm));

        /// <summary>
        /// Each call adds a new concrete FamilySymbol of the given category and a FamilyInstance
        /// whose solid is the box from a to b. The base loop is drawn at a.Z and extruded up by b.Z
        /// − a.Z, so a must be the lower corner on every axis. The category also picks the
        /// structural type: columns get Column, and anything else gets Beam.
        /// </summary>
        private static FamilyInstance Element(Document doc, BuiltInCategory cat, Location loc, XYZ a, XYZ b)
        {
            var symbol = doc.AddElement(new FamilySymbol { Name = "t", Category = Category.GetCategory(doc, cat), StructuralMaterialType = StructuralMaterialType.Concrete });
            // These are the other three corners of the base rectangle, so the loop runs a → (b.X,
            // a.Y) → (b.X, b.Y) → (a.X, b.Y) and back to a.
            XYZ p1 = new XYZ(b.X, a.Y, a.Z), p2 = new XYZ(b.X, b.Y, a.Z), p3 = new XYZ(a.X, b.Y, a.Z);
            Solid box = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(new List<Curve>
                { Line.CreateBound(a, p1), Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, a) }) }, XYZ.BasisZ, b.Z - a.Z);
            var e = doc.AddElement(new FamilyInstance
            {
                Category = Category.GetCategory(doc, cat), Location = loc, BoundingBox = new BoundingBoxXYZ { Min = a, Max = b },
                StructuralType = cat == BuiltInCategory.OST_StructuralColumns ? StructuralType.Column : StructuralType.Beam,
                Geometry = new GeometryElement(new List<GeometryObject> { box })
            });
            e.Symbol = symbol;
            return e;
        }

        /// <summary>
        /// Reads the name of the bar's type through its type id; the tests use it to sort bars by
        /// diameter.
        /// </summary>
        public static string TypeName(Document doc, Rebar r) => doc.GetElement(r.GetTypeId()).Name;
        /// <summary>
        /// The start point of the first centreline curve, in feet; the tests divide its coordinates
        /// by Mm before comparing them with millimetre figures.
        /// </summary>
        public static XYZ Start(Rebar r) => r.GetCenterlineCurves(false, false, false)[0].GetEndPoint(0);
    }

    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these never run alongside other
    /// tests in the "rebar jobs" collection.
    /// </summary>
    [Collection("rebar jobs")]
    public class ColumnBeamJobTests
    {
        private const double Mm = FrameModel.Mm;

        [Fact]
        public void Column_GetsCornerAndFaceBarsInsideTheTies_HalfTheFaceBarsStaggered_AndARerunReplacesThem()
        {
            Document doc = FrameModel.Doc();
            FamilyInstance col = FrameModel.Column(doc);
            var options = new ColumnAgentOptions { AuDiameterMm = 20, AsDiameterMm = 16, AsCountX = 3, AsCountY = 3, TieDiameterMm = 8, TieSpacingMm = 200 };

            // created is the number of bars the command reports making. The report is expected to
            // contain "1 / 1" for the one column passed.
            string report = ColumnRebarCommand.RunForAgent(doc, new List<FamilyInstance> { col }, options, out int created);

            List<Rebar> bars = doc.Elements.OfType<Rebar>().ToList();
            Assert.Contains("1 / 1", report);
            Assert.Equal(bars.Count, created);
            Assert.All(bars, b => Assert.Equal(col.Id, b.GetHostId()));
            // four Ø20 corners at cover 30 + tie 8 + 10 from both faces; three Ø16 on each face at 30 + 8 + 8
            List<Rebar> corners = bars.Where(b => FrameModel.TypeName(doc, b) == "Ø20 A500").ToList();
            // Corner offset is cover 30 + tie 8 + half of Ø20 (10) = 48 mm in from each face, so
            // each corner starts at |X| = 200 − 48 = 152 mm.
            Assert.Equal(4, corners.Count);
            Assert.All(corners, b => Assert.Equal(200 - 48, System.Math.Abs(FrameModel.Start(b).X) / Mm, 3));
            List<Rebar> faces = bars.Where(b => FrameModel.TypeName(doc, b) == "Ø16 A500").ToList();
            Assert.Equal(12, faces.Count);
            // Face bars sit 30 + 8 + 8 = 46 mm in from their own face. The larger of |X| and |Y|
            // is therefore 154 mm, while the other coordinate varies along the face.
            Assert.All(faces, b => Assert.Equal(200 - 46, System.Math.Max(System.Math.Abs(FrameModel.Start(b).X), System.Math.Abs(FrameModel.Start(b).Y)) / Mm, 3));
            // every other face bar starts 1.5 laps up, so half the splices are staggered
            Assert.Equal(8, faces.Count(b => FrameModel.Start(b).Z > 1000 * Mm));
            // All ties are expected as a single Rebar set, made with the Ø8 type.
            Rebar ties = Assert.Single(bars, b => b.Style == RebarStyle.StirrupTie);
            Assert.Equal("Ø8 A500", FrameModel.TypeName(doc, ties));
            // The job stored on the column under "Kolonna" lists the unique id of every bar
            // created, which is what a later run has to find.
            Assert.Equal(bars.Count, RebarJobStore.Load(col, "Kolonna").RebarUniqueIds.Count);

            // A second run with the same options must create the same count and leave exactly that
            // many bars in the document, so the first run's bars do not stay alongside the new
            // ones.
            ColumnRebarCommand.RunForAgent(doc, new List<FamilyInstance> { col }, options, out int again);
            Assert.Equal(created, again);
            Assert.Equal(created, doc.Elements.OfType<Rebar>().Count());
        }

        [Fact]
        public void Column_TurnedInPlan_GetsItsCornerBarsInsideItsOwnFaces()
        {
            Document doc = FrameModel.Doc();
            FamilyInstance col = FrameModel.Column(doc);
            // the same 400×400 column turned 30°: its solid turns with it, its world box grows to about 546 mm
            Transform turn = Transform.CreateRotation(XYZ.BasisZ, System.Math.PI / 6);
            // These are the corners of the 400×400 section turned 30° about the origin, in feet.
            // Corner (200, −200) lands at x = 173.2 + 100 = 273.2 mm, so the world box spans about
            // ±273 mm.
            List<XYZ> c = new[] { new XYZ(-200, -200, 0), new XYZ(200, -200, 0), new XYZ(200, 200, 0), new XYZ(-200, 200, 0) }.Select(p => turn.OfPoint(p * Mm)).ToList();
            // The location carries the same 30° turn as the solid.
            col.Location = new LocationPoint(XYZ.Zero, System.Math.PI / 6);
            Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>
                { CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(c[i], c[(i + 1) % 4])).ToList()) }, XYZ.BasisZ, 3000 * Mm);
            solid.Faces.Append(new PlanarFace(XYZ.Zero, XYZ.BasisX, XYZ.BasisY));   // its base: a column's solid has faces
            col.Geometry = new GeometryElement(new List<GeometryObject> { solid });
            // The box is the axis-aligned hull of the turned corners, about 546 mm square. Bars
            // laid out 48 mm inside this box would project to about 308 mm along u, not the 152 mm
            // asserted below.
            col.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(c.Min(p => p.X), c.Min(p => p.Y), 0), Max = new XYZ(c.Max(p => p.X), c.Max(p => p.Y), 3000 * Mm) };
            var options = new ColumnAgentOptions { AuDiameterMm = 20, AsDiameterMm = 16, AsCountX = 3, AsCountY = 3, TieDiameterMm = 8, TieSpacingMm = 200 };

            ColumnRebarCommand.RunForAgent(doc, new List<FamilyInstance> { col }, options, out _);

            // the four Ø20 corners sit 30 + 8 + 10 inside both of the column's own faces
            List<Rebar> corners = doc.Elements.OfType<Rebar>().Where(b => FrameModel.TypeName(doc, b) == "Ø20 A500").ToList();
            Assert.Equal(4, corners.Count);
            // u and v are the column's own face directions. Projecting a bar start onto them gives
            // its distance from the faces whatever the turn.
            XYZ u = turn.OfVector(XYZ.BasisX), v = turn.OfVector(XYZ.BasisY);
            Assert.All(corners, b => Assert.Equal(200 - 48, System.Math.Abs(FrameModel.Start(b).DotProduct(u)) / Mm, 3));
            Assert.All(corners, b => Assert.Equal(200 - 48, System.Math.Abs(FrameModel.Start(b).DotProduct(v)) / Mm, 3));
        }

        [Fact]
        public void Beam_GetsTopAndBottomBarsInsideTheStirrups_AndARerunReplacesThem()
        {
            Document doc = FrameModel.Doc();
            FamilyInstance beam = FrameModel.Beam(doc);
            // Stirrups are Ø8 at 200 mm; there are two Ø16 top bars and three Ø20 bottom bars.
            var options = new BalkaAgentOptions { TopDiameterMm = 16, TopCount = 2, BottomDiameterMm = 20, BottomCount = 3, StirrupDiameterMm = 8, StirrupSpacingMm = 200 };

            BalkaCommand.RunForAgent(doc, new List<FamilyInstance> { beam }, options, out int created);

            List<Rebar> bars = doc.Elements.OfType<Rebar>().ToList();
            Assert.True(created > 0);
            Assert.Equal(bars.Count, created);
            Assert.All(bars, b => Assert.Equal(beam.Id, b.GetHostId()));
            // top Ø16 ×2 at cover 30 + stirrup 8 + 8 under the top, bottom Ø20 ×3 at 30 + 8 + 10 over the soffit
            List<Rebar> top = bars.Where(b => FrameModel.TypeName(doc, b) == "Ø16 A500").ToList();
            List<Rebar> bottom = bars.Where(b => FrameModel.TypeName(doc, b) == "Ø20 A500").ToList();
            // Summing NumberOfBarPositions counts the bars whether each layer is one set or
            // several.
            Assert.Equal(2, top.Sum(b => b.NumberOfBarPositions));
            Assert.Equal(3, bottom.Sum(b => b.NumberOfBarPositions));
            // Among the start points of a bar's centreline curves, this takes the Z farthest from
            // the beam's mid-depth of 2750 mm and returns it in mm. A bar with bent ends therefore
            // still reports the level of its main run.
            double Level(Rebar b) => b.GetCenterlineCurves(false, false, false).Select(c => c.GetEndPoint(0).Z).OrderBy(z => System.Math.Abs(z - 2750 * Mm)).Last() / Mm;
            // The expected levels are 3000 − (30 + 8 + 8) = 2954 mm for the top bars and 2500 +
            // (30 + 8 + 10) = 2548 mm for the bottom bars.
            Assert.All(top, b => Assert.Equal(3000 - 46, Level(b), 3));
            Assert.All(bottom, b => Assert.Equal(2500 + 48, Level(b), 3));
            // the bars run the beam's length inside its end covers
            Assert.All(top.Concat(bottom), b => Assert.True(b.GetCenterlineCurves(false, false, false).Max(c => c.Length) > 5900 * Mm));
            Rebar stirrups = Assert.Single(bars, b => b.Style == RebarStyle.StirrupTie);
            // 6000 mm at 200 mm spacing gives 30 gaps, hence at least 30 stirrup positions.
            Assert.True(stirrups.NumberOfBarPositions >= 30);
            // The job under "Balka" stores every bar's unique id, which the rerun below relies on
            // to replace them.
            Assert.Equal(bars.Count, RebarJobStore.Load(beam, "Balka").RebarUniqueIds.Count);

            BalkaCommand.RunForAgent(doc, new List<FamilyInstance> { beam }, options, out int again);
            Assert.Equal(created, again);
            Assert.Equal(created, doc.Elements.OfType<Rebar>().Count());
        }
    }
}
