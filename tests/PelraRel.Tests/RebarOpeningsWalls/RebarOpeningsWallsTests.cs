/*
 * Builds a small Revit document holding one concrete wall and a 12 mm bar type, then runs the
 * wall-opening rebar engine, its geometry service and the rebar-as-solid service against it. The
 * opening tests find openings with GetProems and put per-opening settings in a ProemSettingsStore
 * keyed by the opening's id. They then check bar counts, bar positions, clipping at the wall end
 * and the stored job. The solid tests place two vertical bars in the wall and check which of them
 * become unobscured in a 3D view or a plan. Both classes join the "rebar jobs" collection, so
 * xUnit runs them one after the other.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core.Storage;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Engine;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Services;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Settings;
using Xunit;

namespace PelraRel.Tests.RebarOpeningsWalls
{
    /// <summary>A 20 ft concrete wall, 200 mm thick and 10 ft high, along X from the origin.</summary>
    internal sealed class WallModel
    {
        /// <summary>
        /// Converts millimetres to the document's feet: 1 ft is 304.8 mm, so 200 * Mm is about
        /// 0.656 ft.
        /// </summary>
        public const double Mm = 1 / 304.8;
        public readonly Document Doc = new Document("t");
        public readonly Wall Wall;
        public readonly RebarBarType Bar;

        /// <summary>
        /// The material arguments let the detector test swap in a masonry wall; every other test
        /// keeps the concrete default.
        /// </summary>
        public WallModel(string material = "Бетон B25", string materialClass = "Concrete")
        {
            var concrete = Doc.AddElement(new Material { Name = material, MaterialClass = materialClass });
            var type = Doc.AddElement(new WallType { Name = "Монолит 200", Width = 200 * Mm });
            // The single structural layer ties the wall type to the material made above, so the
            // material class chosen in the constructor is the one the wall carries.
            type.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 200 * Mm, concrete.Id));
            Wall = Wall.Create(Doc, Line.CreateBound(XYZ.Zero, new XYZ(20, 0, 0)), type.Id, ElementId.InvalidElementId, 10, 0, false, true);
            // Set by hand to match the geometry: 200 mm thick, centred on the wall line (Y from
            // −100 to +100 mm), 20 ft long and 10 ft high.
            Wall.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, -100 * Mm, 0), Max = new XYZ(20, 100 * Mm, 10) };
            Bar = Doc.AddElement(new RebarBarType { Name = "Ø12 A500", BarModelDiameter = 12 * Mm, BarNominalDiameter = 12 * Mm });
        }

        /// <summary>
        /// The opening goes through the full wall thickness; x0..x1 is its extent along the wall
        /// and z0..z1 its height, both in feet.
        /// </summary>
        public FamilyInstance Opening(BuiltInCategory category, double x0, double x1, double z0, double z1) =>
            Doc.AddElement(new FamilyInstance
            {
                Host = Wall,
                Category = Category.GetCategory(Doc, category),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x0, -100 * Mm, z0), Max = new XYZ(x1, 100 * Mm, z1) }
            });

        /// <summary>
        /// Spacing is fixed at 100 mm for every group; lap and length come in millimetres and are
        /// converted here. Only the diagonal groups below pass a length (1200 mm), and they pass a
        /// lap of 0.
        /// </summary>
        public RebarParameterSettings Bars(int count, double lapMm = 600, double lengthMm = 0) => new RebarParameterSettings
        {
            BarTypeId = Bar.Id, Count = count, Spacing = 100 * Mm, LapLength = lapMm * Mm, Length = lengthMm * Mm
        };
    }

    /// <summary>
    /// Shares the collection with the slab and wall rebar tests, so these tests never run in
    /// parallel with them.
    /// </summary>
    [Collection("rebar jobs")]
    public class WallOpeningRebarTests
    {
        [Fact]
        public void Window_GetsJambLintelSillAndDiagonalBarsOnBothFaces_AndTheJobIsStored()
        {
            var m = new WallModel();
            // The window runs from X 8 to 12 ft and Z 3 to 7 ft, so the detected width should be 4
            // ft.
            FamilyInstance window = m.Opening(BuiltInCategory.OST_Windows, 8, 12, 3, 7);
            var engine = new DopArmaturaProemEngine(m.Doc);
            List<ProemInfo> proems = engine.GetProems(new[] { m.Wall.Id });
            Assert.Single(proems);
            Assert.Equal(ProemType.Window, proems[0].ProemType);
            Assert.Equal(4, proems[0].Width, 6);

            var store = new ProemSettingsStore();
            // CreateRebars looks up this opening's settings by its element id.
            store.IndividualSettings[window.Id] = new ProemSettings
            {
                ProemId = window.Id,
                ProemType = ProemType.Window,
                WindowSettings = new WindowSettings
                {
                    Vertical = m.Bars(2), TopHorizontal = m.Bars(2), BottomHorizontal = m.Bars(2),
                    Diagonal = m.Bars(1, 0, 1200), MinDistance = 25 * WallModel.Mm
                }
            };
            ProemGenerationResult result = engine.CreateRebars(proems, store);

            Assert.True(result.Success, result.Message);
            // jambs 2×2, lintel 2, sill 2 — each on both faces — plus one diagonal per corner and face
            Assert.Equal((4 + 2 + 2) * 2 + 4 * 2, result.CreatedRebarCount);
            List<Rebar> bars = m.Doc.Elements.OfType<Rebar>().ToList();
            Assert.All(bars, b => Assert.Equal(m.Wall.Id, b.GetHostId()));
            // the nearest left jamb bar stands 25 mm + half a bar from the opening, 600 mm past head and sill
            Line jamb = bars.Select(b => (Line)b.GetCenterlineCurves(false, false, false)[0])
                .Where(l => l.Direction.IsAlmostEqualTo(XYZ.BasisZ)).OrderByDescending(l => l.GetEndPoint(0).X).First(l => l.GetEndPoint(0).X < 8);
            // The query keeps the vertical bar with the largest start X below 8 ft, which is the
            // left jamb bar nearest the opening. 31 mm is 25 mm MinDistance plus 6 mm, half the 12
            // mm bar.
            Assert.Equal(8 - 31 * WallModel.Mm, jamb.GetEndPoint(0).X, 6);
            Assert.Equal(3 - 600 * WallModel.Mm, jamb.GetEndPoint(0).Z, 6);
            Assert.Equal(7 + 600 * WallModel.Mm, jamb.GetEndPoint(1).Z, 6);
            // The job record is read back from the window element under the engine's JobTool key.
            Assert.NotNull(RebarJobStore.Load(window, DopArmaturaProemEngine.JobTool));
        }

        [Fact]
        public void Door_AtTheWallEnd_HasNoSillBars_AndBarsOutsideTheWallAreCountedAsClipped()
        {
            var m = new WallModel();
            // The door starts 0.1 ft (30.48 mm) from the wall start. Its nearest left jamb bar
            // would sit 31 mm further left, at about −0.5 mm, already outside the wall.
            m.Opening(BuiltInCategory.OST_Doors, 0.1, 3.1, 0, 7);
            ProemInfo door = new DopArmaturaProemEngine(m.Doc).GetProems().Single();
            var settings = new DoorSettings
            {
                Vertical = m.Bars(2), TopHorizontal = m.Bars(1), Diagonal = m.Bars(1, 0, 1200), MinDistance = 25 * WallModel.Mm
            };

            // GetGeometry only computes curves, so the test can inspect sides and clipping without
            // creating any rebar.
            ProemGeometryResult g = new ProemGeometryService(m.Doc).GetGeometry(door, settings, null);

            // These door settings give no bottom group, and the result is expected to have no
            // Bottom side.
            Assert.False(g.Sides.ContainsKey(ProemSide.Bottom));
            Assert.False(g.Sides.ContainsKey(ProemSide.Left));    // both left jamb bars fall off the wall end
            Assert.Equal(2, g.Sides[ProemSide.Right].FrontCurves.Count);
            // At least the two left jamb bars count as clipped; the diagonal that leaves the wall
            // may add more.
            Assert.True(g.ClippedOutCount >= 2);
            Assert.Single(g.Diagonals);                            // the top-left diagonal leaves the wall too
        }

        [Fact]
        public void Detector_SkipsOpeningsInWallsThatAreNotConcrete()
        {
            // A masonry material class makes the wall non-concrete, so even a valid window must
            // yield no openings.
            var m = new WallModel("Кирпич", "Masonry");
            m.Opening(BuiltInCategory.OST_Windows, 8, 12, 3, 8);
            Assert.Empty(new DopArmaturaProemEngine(m.Doc).GetProems());
        }
    }

    [Collection("rebar jobs")]
    public class RebarAsSolidTests
    {
        /// <summary>
        /// A straight bar at wall position x on the wall line (Y 0), running from 0.5 to 9.5 ft so
        /// it stays inside the 10 ft wall.
        /// </summary>
        private static Rebar Bar(WallModel m, double x) =>
            Rebar.CreateFromCurves(m.Doc, RebarStyle.Standard, m.Bar, null, null, m.Wall, XYZ.BasisX,
                new List<Curve> { Line.CreateBound(new XYZ(x, 0, 0.5), new XYZ(x, 0, 9.5)) },
                RebarTerminationOrientation.Left, RebarTerminationOrientation.Right, true, true);

        [Fact]
        public void In3DView_AllRebarIsShownAsSolidAndUnobscured_AtFineDetail()
        {
            var m = new WallModel();
            Rebar a = Bar(m, 1), b = Bar(m, 2);
            var view = m.Doc.AddElement(new View3D());

            // A null selection is passed because the AllElementsOnView variant does not use one.
            ArmaturaKakTeloResult r = new ArmaturaKakTeloService(m.Doc, view, null).Execute(new ArmaturaKakTeloSettings
            {
                ProcessVariant = ElementsProcessVariant.AllElementsOnView, MakeUnobscured = true
            });

            Assert.Equal(2, r.Processed);
            Assert.True(a.IsUnobscuredInView(view) && b.IsUnobscuredInView(view));
            Assert.Equal(ViewDetailLevel.Fine, view.DetailLevel);
        }

        [Fact]
        public void InAPlan_TheVariantAndTheChangeFlagDecideWhatIsTouched()
        {
            var m = new WallModel();
            Rebar a = Bar(m, 1), b = Bar(m, 2);
            var plan = m.Doc.AddElement(new ViewPlan());

            // Bar a is the selection, so the AllButSelected variant processes only b.
            var allBut = new ArmaturaKakTeloService(m.Doc, plan, new List<ElementId> { a.Id }).Execute(new ArmaturaKakTeloSettings
            {
                ProcessVariant = ElementsProcessVariant.AllButSelectedElementsOnView, ChangeUnobscured = true, MakeUnobscured = true
            });
            Assert.Equal(1, allBut.Processed);
            Assert.False(a.IsUnobscuredInView(plan));
            Assert.True(b.IsUnobscuredInView(plan));

            // With ChangeUnobscured false, both bars are reported as skipped and b keeps the state
            // set by the earlier run.
            var unchanged = new ArmaturaKakTeloService(m.Doc, plan, null).Execute(new ArmaturaKakTeloSettings
            {
                ProcessVariant = ElementsProcessVariant.AllElementsOnView, ChangeUnobscured = false, MakeUnobscured = false
            });
            Assert.Equal(2, unchanged.Skipped);
            Assert.True(b.IsUnobscuredInView(plan));
        }
    }
}
