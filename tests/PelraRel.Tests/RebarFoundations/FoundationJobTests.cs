/*
 * Runs the foundation and slab reinforcement commands on box-shaped hosts and checks the bars they
 * make by start height, length, count and number of segments. Box gives each host a solid with six
 * planar faces, and Add puts the host in the document with a matching bounding box. Settings takes
 * a command's own mode defaults and then points every bar slot at the same Ø12 type. Run calls the
 * command's Process directly and collects the count done, the errors and the result. The tests
 * then check which job name each host's bar ids are stored under; one test drives a private
 * handler of the form through reflection.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Umumiy;
using PelraRel.Core.Storage;
using Xunit;
using static PelraRel.Tests.RebarFoundations.RebarModel;

namespace PelraRel.Tests.RebarFoundations
{
    /// <summary>The foundation buttons' jobs: what Process makes with the settings the form returns.</summary>
    public class FoundationJobTests
    {
        /// <summary>A box solid as Revit gives it (corners in mm): an extrusion with its six planar faces.</summary>
        internal static Solid Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // a is the corner (x0, y0, z0), and dx, dy and dz are the edge vectors, scaled the
            // same way. The extrusion starts from the base loop at a and rises by dz.
            XYZ a = new XYZ(x0, y0, z0) * Mm, dx = new XYZ(x1 - x0, 0, 0) * Mm, dy = new XYZ(0, y1 - y0, 0) * Mm, dz = new XYZ(0, 0, z1 - z0) * Mm;
            // Loop(o, u, v) is the closed parallelogram o → o+u → o+u+v → o+v → o.
            CurveLoop Loop(XYZ o, XYZ u, XYZ v) => CurveLoop.Create(new List<Curve>
                { Line.CreateBound(o, o + u), Line.CreateBound(o + u, o + u + v), Line.CreateBound(o + u + v, o + v), Line.CreateBound(o + v, o) });
            Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { Loop(a, dx, dy) }, XYZ.BasisZ, dz.Z);
            void Face(XYZ o, XYZ u, XYZ v)
            {
                // The area is the product of the edge lengths, which is exact only for the
                // rectangles drawn here.
                var f = new PlanarFace(o, u, v) { Area = u.GetLength() * v.GetLength() };
                f.AddLoop(Loop(o, u, v));
                solid.Faces.Append(f);
            }
            // Each face's edge vectors are ordered so that u × v points out of the box. For
            // example, dy × dx points down for the base and dx × dy points up for the top; the
            // side pairs follow the same rule.
            Face(a, dy, dx); Face(a + dz, dx, dy);
            Face(a, dx, dz); Face(a + dy, dz, dx);
            Face(a, dz, dy); Face(a + dx, dy, dz);
            return solid;
        }

        /// <summary>
        /// Category and geometry are set before AddElement. The bounding box is taken from the
        /// solid, so the box and the geometry of the host describe the same space.
        /// </summary>
        internal static T Add<T>(RebarModel m, T e, BuiltInCategory cat, Solid solid) where T : Element
        {
            e.Category = Category.GetCategory(m.Doc, cat);
            e.Geometry = new GeometryElement(new[] { solid });
            e.BoundingBox = solid.GetBoundingBox();
            return m.Doc.AddElement(e);
        }

        /// <summary>
        /// ApplyModeDefaults runs before the bar types are assigned, so these assignments win over
        /// whatever it sets for those slots. Sheets and set grouping are switched off.
        /// </summary>
        private static FundamentArmaturaSettings Settings(RebarModel m, FundamentArmaturaCommand cmd, FundamentRejim rejim)
        {
            var s = new FundamentArmaturaSettings { Rejim = rejim, CreateSheet = false, GroupIntoSets = false };
            cmd.ApplyModeDefaults(s);
            s.Bottom.BarTypeX = s.Bottom.BarTypeY = s.Top.BarTypeX = s.Top.BarTypeY = s.Skoba.BarType = m.Bar12;
            s.YonSetka.BarTypeV = s.YonSetka.BarTypeH = s.YonSetka.ShpilkaBarType = s.Vipusk.BarType = s.Vipusk.HomutBarType = m.Bar12;
            return s;
        }

        /// <summary>
        /// Process gets the one host, the settings, an empty map of existing jobs keyed by element
        /// id, false, null, a fresh result to add into, and a list for error texts. Its return
        /// value is taken as the number of hosts done.
        /// </summary>
        private static (int Done, List<string> Errors, FundamentArmaturaResult R) Run(RebarModel m, FundamentArmaturaCommand cmd, FundamentArmaturaSettings s, Element host)
        {
            var total = new FundamentArmaturaResult();
            var errors = new List<string>();
            int done = cmd.Process(m.Doc, new List<Element> { host }, s, new Dictionary<ElementId, RebarJob>(), false, null, total, errors);
            return (done, errors, total);
        }

        /// <summary>
        /// By default this keeps straight bars (one centreline curve) whose start Z is within 1e-6
        /// of zMm. Passing 2 or 3 segments picks bent bars instead.
        /// </summary>
        private static List<Rebar> Bars(RebarModel m, double zMm, int segments = 1) => m.Doc.Elements.OfType<Rebar>()
            .Where(b => System.Math.Abs(StartMm(b).Z - zMm) < 1e-6 && b.GetCenterlineCurves(false, false, false).Count == segments).ToList();

        [Fact]
        public void Strip_BarsRunAlongTheStrip_CrossBarsAndUBarsAcrossIt_AndTheJobIsKeptOnTheFooting()
        {
            var m = new RebarModel();
            var cmd = new LentaFundamentArmaturaCommand();
            // A 6000 mm strip, 600 mm wide and 500 mm deep, with its top at 0.
            var f = Add(m, new WallFoundation(), BuiltInCategory.OST_StructuralFoundation, Box(0, -300, -500, 6000, 300, 0));
            var (done, errors, r) = Run(m, cmd, Settings(m, cmd, FundamentRejim.Lenta), f);

            Assert.Equal(1, done);
            Assert.Empty(errors);
            // 600 wide, 50 cover: three Ø12 bars along the 6 m strip on the bottom cover, cross bars at 200 on top of them
            Assert.Equal(new[] { -244.0, -44, 156 }, Bars(m, -444).Select(b => System.Math.Round(StartMm(b).Y, 6)).OrderBy(y => y));
            // 5900 = 6000 less a 50 mm cover at each end.
            Assert.All(Bars(m, -444), b => Assert.Equal(5900, LengthMm(b), 6));
            // Cross bars lie one diameter higher, at −432: 30 of them at 200 mm along 6000 mm,
            // each 600 − 2·50 = 500 mm long.
            Assert.Equal(30, Bars(m, -432).Count);
            Assert.All(Bars(m, -432), b => Assert.Equal(500, LengthMm(b), 6));
            Assert.NotEmpty(m.Doc.Elements.OfType<Rebar>().Where(b => b.GetCenterlineCurves(false, false, false).Count == 3));   // U-bars
            // no top mesh in a strip; no concrete wall on it, so no side mesh
            Assert.DoesNotContain(m.Doc.Elements.OfType<Rebar>(), b => StartMm(b).Z > -100);
            // The strip still counts as done; the missing side mesh only adds this warning to the
            // result.
            Assert.Contains(r.Warnings, w => w.Contains("ён сетка қўйилмади"));
            // The job under "Fundament.Lenta" covers every bar in the document, U-bars included.
            RebarJob job = RebarJobStore.Load(f, "Fundament.Lenta");
            Assert.Equal(m.Doc.Elements.OfType<Rebar>().Count(), job.RebarUniqueIds.Count);
        }

        [Fact]
        public void Isolated_TwoMeshes_AndStaggeredDowelsFromTheBottomMeshIntoTheColumn()
        {
            var m = new RebarModel();
            var cmd = new UstunliFundamentArmaturaCommand();
            // A 2000 × 2000 × 500 footing, with a 400 × 400 column standing on it at the origin up
            // to 3000 mm.
            var f = Add(m, new FamilyInstance(), BuiltInCategory.OST_StructuralFoundation, Box(-1000, -1000, -500, 1000, 1000, 0));
            Add(m, new FamilyInstance { Location = new LocationPoint(XYZ.Zero) }, BuiltInCategory.OST_StructuralColumns, Box(-200, -200, 0, 200, 200, 3000));
            var (done, errors, r) = Run(m, cmd, Settings(m, cmd, FundamentRejim.Ustunli), f);

            Assert.Equal(1, done);
            Assert.Empty(errors);
            // 10 × 10 bars of 1900 in each mesh: bottom on the 50 mm cover, top under the 40 mm cover
            foreach (double z in new[] { -444.0, -432, -46, -58 })
                Assert.Equal(10, Bars(m, z).Count(b => System.Math.Abs(LengthMm(b) - 1900) < 1e-6));
            // eight L-shaped dowels stand on the bottom mesh and rise 1000 mm above the footing, inside the 400 column
            List<Rebar> dowels = Bars(m, -444, 2);
            Assert.Equal(8, dowels.Count);
            List<XYZ> tops = dowels.Select(d => d.GetCenterlineCurves(false, false, false).Last().GetEndPoint(1) / Mm).ToList();
            // Four dowel tops are at 1000 mm and four at 1600 mm.
            Assert.Equal(new[] { 1000.0, 1000, 1000, 1000, 1600, 1600, 1600, 1600 }, tops.Select(t => System.Math.Round(t.Z, 6)).OrderBy(z => z));   // staggered by 600
            // Every dowel top lies within ±200 mm of the origin, inside the column's section.
            Assert.All(tops, t => Assert.True(System.Math.Abs(t.X) < 200 && System.Math.Abs(t.Y) < 200));
            Assert.NotNull(RebarJobStore.Load(f, "Fundament.Ustunli"));
        }

        [Fact]
        public void FootingMeshService_LaysTheSecondDirectionOnTheFirst_InBothMeshes()
        {
            var m = new RebarModel();
            var f = Add(m, new FamilyInstance(), BuiltInCategory.OST_StructuralFoundation, Box(0, 0, -500, 1000, 1000, 0));
            // The service is called outside any command, so the test opens and commits the
            // transaction itself.
            using (var tx = new Transaction(m.Doc, "mesh"))
            {
                tx.Start();
                // Both bar types are Bar12 at 200 mm each way, with three cover values of 50 mm
                // and the straight shape.
                new PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Umumiy.FoundationReinforcementService(m.Doc)
                    .Create(f, m.Bar12, m.Bar12, 200, 200, 50, 50, 50, m.Straight);
                tx.Commit();
            }

            // X bars on the 50 mm covers, Y bars one diameter inside them: above the bottom X bars, under the top X bars
            Assert.Equal(new[] { -444.0, -432, -68, -56 },
                m.Doc.Elements.OfType<Rebar>().Select(b => System.Math.Round(StartMm(b).Z, 6)).Distinct().OrderBy(z => z));
        }

        [Fact]
        public void FoundationSlabAndFloorSlab_GetBottomAndTopMeshesOnTheirCovers_EachUnderItsOwnJob()
        {
            var m = new RebarModel();
            // A 600 mm raft on the foundation category and a 200 mm floor slab at 2800–3000, both
            // 3000 × 2000. Each is run through its own command.
            var raft = Add(m, new Floor(), BuiltInCategory.OST_StructuralFoundation, Box(0, 0, -600, 3000, 2000, 0));
            var slab = Add(m, new Floor(), BuiltInCategory.OST_Floors, Box(0, 0, 2800, 3000, 2000, 3000));
            var raftCmd = new FundamentArmaturaCommand();
            var slabCmd = new PlitaArmaturaCommand();
            Assert.Equal(1, Run(m, raftCmd, Settings(m, raftCmd, FundamentRejim.Plita), raft).Done);
            Assert.Equal(1, Run(m, slabCmd, Settings(m, slabCmd, FundamentRejim.Plita), slab).Done);

            // 3000 × 2000: 10 bars of 2900 along X, 15 of 1900 along Y in each mesh; bottom cover 50, top cover 40
            foreach (double z in new[] { -544.0, -46, 2856, 2954 })
                Assert.Equal(10, Bars(m, z).Count(b => System.Math.Abs(LengthMm(b) - 2900) < 1e-6));
            // Y bars are 1900 long, 15 of them across 3000, lying one diameter inside each X
            // layer.
            foreach (double z in new[] { -532.0, -58, 2868, 2942 })
                Assert.Equal(15, Bars(m, z).Count(b => System.Math.Abs(LengthMm(b) - 1900) < 1e-6));
            // Each host holds 2 meshes × (10 + 15) = 50 bars. The raft's job is "Fundament.Plita"
            // and the slab's is "Fundament.Slab", though both ran in mode Plita.
            Assert.Equal(50, RebarJobStore.Load(raft, "Fundament.Plita").RebarUniqueIds.Count);
            Assert.Equal(50, RebarJobStore.Load(slab, "Fundament.Slab").RebarUniqueIds.Count);
            // Every bar above 0 must belong to the slab, not the raft.
            Assert.All(m.Doc.Elements.OfType<Rebar>().Where(b => StartMm(b).Z > 0), b => Assert.Equal(slab.Id, b.GetHostId()));
        }

        [Fact]
        public void Agent_ReinforcesTheSlabOfAPickedBar_WithTheAskedMesh()
        {
            var m = new RebarModel();
            var slab = Add(m, new Floor(), BuiltInCategory.OST_Floors, Box(0, 0, 2800, 3000, 2000, 3000));
            // The agent is given a bar made on the slab, not the slab itself.
            Rebar picked = m.Bar(slab, new XYZ(100, 100, 2900), new XYZ(200, 100, 2900));
            string msg = FundamentArmaturaAgent.RunForAgent(m.Doc, new List<Element> { picked },
                new SlabAgentOptions { MeshDiameterMm = 12, MeshSpacingMm = 250, CreateSheets = false }, out int created);
            // created counts sets here: four in all, two per mesh.
            Assert.Equal(4, created);
            Assert.StartsWith("1 та плитага 4 та арматура набори", msg);
            // a first slab run takes 25 mm covers; each mesh is two sets at 250 mm (8 bars across 2000, 12 across 3000)
            List<Rebar> sets = m.Doc.Elements.OfType<Rebar>().Where(b => b.Id != picked.Id).OrderBy(b => StartMm(b).Z).ToList();
            // The levels are 2800 + 25 + 6 = 2831 and 2843 at the bottom, and 3000 − 25 − 6 = 2969
            // and 2957 at the top.
            Assert.Equal(new[] { 2831.0, 2843, 2957, 2969 }, sets.Select(b => System.Math.Round(StartMm(b).Z, 6)));
            // By height, the outer layers have 8 bars and the inner layers 12. (2000 − 50) / 250 =
            // 7.8 rounds up to 8, and (3000 − 50) / 250 = 11.8 rounds up to 12.
            Assert.Equal(new[] { 8, 12, 12, 8 }, sets.Select(b => b.NumberOfBarPositions));
            // The offset of position 1 from position 0 is the 250 mm spacing.
            Assert.All(sets, b => Assert.Equal(250, b.GetShapeDrivenAccessor().GetBarPositionTransform(1).Origin.GetLength() / Mm, 6));
            Assert.NotNull(RebarJobStore.Load(slab, "Fundament.Slab"));
        }

        [Fact]
        public void BarTypeCombo_KeepsTheTypedFilterText_WhileTheSelectedBarStillMatches()
        {
            var m = new RebarModel();
            // The form is given only Bar12 and no shapes.
            using (var form = new FoundationReinforcementForm(new[] { m.Bar12 }, new RebarShape[0]))
            {
                var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                // A private field and a private key handler are reached by reflection, so renaming
                // cmbBottomDiameter or BarTypeCombo_KeyUp breaks this test.
                var combo = (System.Windows.Forms.ComboBox)typeof(FoundationReinforcementForm).GetField("cmbBottomDiameter", flags).GetValue(form);
                combo.Text = "Ø12";
                // Simulates a Backspace key-up after "Ø12" has been typed.
                typeof(FoundationReinforcementForm).GetMethod("BarTypeCombo_KeyUp", flags)
                    .Invoke(form, new object[] { combo, new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Back) });
                // Both the typed text and the chosen bar type must survive the key-up.
                Assert.Equal(("Ø12", m.Bar12), (combo.Text, form.BottomBarType));
            }
        }
    }
}
