/*
 * Runs the ВК, ОВ and ЭОМ job steps against small models built with MepKit. Private steps are
 * reached through Call or reflection, and their nested result types are read field by field.
 * Public entry points such as StoyaklarCommand.Run and TezlikCommand.Run get WinForms controls
 * filled with the values a form would hold. Each test builds its own Document, so no state is
 * shared between tests; model changes run in Tx where the test wraps them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using PelraRel._10_MEP.Common;
using PelraRel._10_MEP.Diffuzor;
using PelraRel._10_MEP.Eom;
using PelraRel._10_MEP.IssiqlikYoqotish;
using PelraRel._10_MEP.Izolyatsiya;
using PelraRel._10_MEP.KanalOlcham;
using PelraRel._10_MEP.Otmetkalar;
using PelraRel._10_MEP.Qiyalik;
using PelraRel._10_MEP.Stoyaklar;
using PelraRel._10_MEP.SuvSarfi;
using PelraRel._10_MEP.Svetilniklar;
using PelraRel._10_MEP.Tezlik;
using Xunit;
using WinForms = System.Windows.Forms;
using static PelraRel.Tests.Mep.MepKit;

namespace PelraRel.Tests.Mep
{
    /// <summary>
    /// The ВК and ОВ menus and the ЭОМ placing and journal buttons. Where a command holds its job inside
    /// Execute (behind the licence check), the test runs the steps it calls, with the values its form gives.
    /// </summary>
    public class MepOvVkJobTests
    {
        [Fact]
        public void Diffuzor_AirChangeTimesVolumeOverTheTerminalMax_GivesTheCountPlacedInTheSpace()
        {
            var doc = new Document("t");
            var lvl = Level(doc, "1");
            // The space is 6 m × 4 m with a 3 m height, each converted to feet.
            var sp = Room<Space>(doc, lvl, "1", "Зал", 0, 0, 6 / 0.3048, 4 / 0.3048, 3 / 0.3048);   // 72 m³
            var sym = Symbol(doc, BuiltInCategory.OST_DuctTerminal, "Диффузор");
            // Res is a non-public nested type of the command. The test sets only its Sp field, and
            // PlaceInSpace fills in Q and N.
            var resType = typeof(DiffuzorCommand).GetNestedType("Res", System.Reflection.BindingFlags.NonPublic);
            var res = Activator.CreateInstance(resType);
            resType.GetField("Sp").SetValue(res, sp);

            // кратность 5 → 360 m³/h, at most 100 m³/h a diffuser → 4
            Tx(doc, () => Call(typeof(DiffuzorCommand), "PlaceInSpace", doc, res, sym, true, 1, 5.0, 10.0, 100.0, true, 50.0, 2700.0, Ft(600), false, false, false, null));
            // The six-decimal precision absorbs the rounding from the metre-to-foot round trip in
            // the volume.
            Assert.Equal(360, (double)resType.GetField("Q").GetValue(res), 6);
            Assert.Equal(4, (int)resType.GetField("N").GetValue(res));
            // Placed terminals are found by type id, which Instance set through InitTypeId. Each
            // one must stand inside the space.
            var placed = doc.Elements.OfType<FamilyInstance>().Where(f => f.GetTypeId() == sym.Id).ToList();
            Assert.Equal(4, placed.Count);
            Assert.All(placed, f => Assert.True(sp.IsPointInSpace(((LocationPoint)f.Location).Point)));
        }

        [Fact]
        public void KanalOlcham_PicksTheSmallestStandardSectionWithinTheVelocityLimit()
        {
            var t = typeof(KanalOlchamCommand);
            // Local shorthand for the private Velocity step. For a round section, w and h both
            // carry the diameter.
            double V(double q, bool round, double w, double h) => (double)Call(t, "Velocity", q, round, w, h);
            // The private static list of standard round diameters in mm, which the pick has to
            // come from.
            var roundMm = (int[])t.GetField("RoundMm", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);

            // The arguments are flow 1000 and velocity limit 5, then an out slot. Invoke writes
            // the out value back into args[2].
            var args = new object[] { 1000.0, 5.0, 0.0 };
            Assert.True((bool)t.GetMethod("PickRound", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, args));
            double d = (double)args[2];
            Assert.True(V(1000, true, d, d) <= 5);
            // The largest standard diameter below the pick must break the limit, which shows the
            // pick is the smallest that fits. Last throws if d is the smallest size in the list.
            double smaller = roundMm.TakeWhile(x => x < d).Last();
            Assert.True(V(1000, true, smaller, smaller) > 5);

            // The assertion below ties r[3] = 400 to the height cap and r[4] = 4 to the side ratio
            // cap. The chosen width and height come back in r[5] and r[6].
            var r = new object[] { 2000.0, 6.0, 0.0, 400.0, 4.0, 0.0, 0.0 };
            Assert.True((bool)t.GetMethod("PickRect", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, r));
            double w = (double)r[5], h = (double)r[6];
            Assert.True(V(2000, false, w, h) <= 6 && h <= 400 && Math.Max(w, h) / Math.Min(w, h) <= 4);
        }

        [Fact]
        public void Izolyatsiya_RuleRowParses_AndAFittingIsJudgedByItsLargestRoundEnd()
        {
            // A valid row returns null and fills in rule. The comma decimal "50,5" is read as
            // 50.5.
            Assert.Null(IzolyatsiyaForm.Rule("Қувур", "Т1", "15", "50,5", "K-Flex", "13", out InsRule rule));
            Assert.True(rule.Pipe);
            Assert.Equal(50.5, rule.DMaxMm);
            // This row has an empty second field and a lower bound of 50 above an upper bound of
            // 15. The non-null return is the error text.
            Assert.NotNull(IzolyatsiyaForm.Rule("Қувур", "", "50", "15", "K-Flex", "13", out _));

            var doc = new Document("t");
            var fit = Instance(doc, Symbol(doc, BuiltInCategory.OST_PipeFitting, "Переход"), XYZ.Zero);
            fit.MEPModel = new MEPModel();
            // The two ends have radii 25 mm and 16 mm. Diameter must give twice the larger radius,
            // 50 mm in feet, and ignore the smaller end.
            fit.MEPModel.AddConnector(XYZ.Zero, Domain.DomainPiping).Radius = Ft(25);
            fit.MEPModel.AddConnector(XYZ.BasisX, Domain.DomainPiping).Radius = Ft(16);
            Assert.Equal(Ft(50), (double)Call(typeof(IzolyatsiyaCommand), "Diameter", fit), 9);
        }

        [Fact]
        public void IssiqlikYoqotish_ExteriorWallOfTheRoomFacesSouthWithItsAreaAndU()
        {
            var doc = new Document("t");
            var lvl = Level(doc, "1");
            // A 5 m × 4 m room, in feet.
            double w = 5 / 0.3048, h = 4 / 0.3048;
            // walls[0] lies on y = 0, the room's bottom edge, and walls[1] on x = w. Room assigns
            // them to the first two boundary segments.
            var walls = new[] { Wall(doc, lvl, new XYZ(0, 0, 0), new XYZ(w, 0, 0)), Wall(doc, lvl, new XYZ(w, 0, 0), new XYZ(w, h, 0)) };
            var ext = doc.AddElement(new WallType { Name = "Ташқи" });
            // Only walls[0] gets this type, with FUNCTION_PARAM 1 and U 0.5. walls[1] keeps the
            // shared first wall type, and only one exterior segment is expected.
            ext.get_Parameter(BuiltInParameter.FUNCTION_PARAM).Set(1);
            ext.get_Parameter(BuiltInParameter.ANALYTICAL_HEAT_TRANSFER_COEFFICIENT).Set(0.5);
            walls[0].InitTypeId(ext.Id);
            Room<Room>(doc, lvl, "1", "Хона", 0, 0, w, h, 3 / 0.3048, walls);

            // Only a Room exists and no Space, so the collection is expected to come from rooms.
            var item = Assert.Single(HeatCore.Collect(doc, out bool fromSpaces));
            Assert.False(fromSpaces);
            var seg = Assert.Single(HeatCore.ExteriorSegments(doc, item, SpatialElementBoundaryLocation.Finish));
            Assert.Same(walls[0], seg.Wall);
            // The y = 0 edge faces −Y out of the room, which gives sector Ю.
            Assert.Equal("Ю", seg.Sector);
            // Gross area is the 5 m wall length times the 3 m room height, 15 m².
            Assert.Equal(15, seg.GrossAreaM2, 6);
            Assert.Equal(0.5, seg.U);
        }

        [Fact]
        public void RadiatorJoylash_TypeOfNSectionsIsMadeOnceAndReused()
        {
            var doc = new Document("t");
            var sym = Symbol(doc, BuiltInCategory.OST_MechanicalEquipment, "Радиатор", "500");
            // The base type is set to 1 section, so an 8-section type has to be a different one.
            sym.AddParameter("Количество секций", StorageType.Integer).Set(1);
            var cache = new Dictionary<int, FamilySymbol>();
            FamilySymbol a = null, b = null;
            Tx(doc, () =>
            {
                a = (FamilySymbol)Call(typeof(RadiatorJoylashCommand), "TypeFor", doc, sym, "Количество секций", 8, cache, new List<string>());
                // The second call gets a fresh empty cache and still returns the same symbol, so
                // the reuse does not depend on the cache alone.
                b = (FamilySymbol)Call(typeof(RadiatorJoylashCommand), "TypeFor", doc, sym, "Количество секций", 8, new Dictionary<int, FamilySymbol>(), new List<string>());
            });
            Assert.Equal("500 - 8 секц.", a.Name);
            Assert.Equal(8, a.LookupParameter("Количество секций").AsInteger());
            Assert.Same(a, b);
        }

        [Fact]
        public void SuvSarfi_ProbabilityAlphaFlowVelocityAndLoss_ForOneRiser()
        {
            // 100 users, 5.6 l/h each in the peak hour, 40 fixtures of 0.3 l/s
            double p = SuvSarfiCalc.Probability(5.6, 100, 0.3, 40);
            // p = 5.6·100 / (0.3·40·3600) ≈ 0.01296. Multiplying by 3600 turns the l/s fixture
            // rate into l/h to match the hourly use.
            Assert.Equal(5.6 * 100 / (0.3 * 40 * 3600), p, 12);
            // Alpha takes N·p = 40·0.01296 ≈ 0.519.
            double alpha = SuvSarfiCalc.Alpha(40 * p);
            double q = SuvSarfiCalc.Flow(0.3, alpha);
            // The design flow is 5 × the fixture flow × alpha, in l/s.
            Assert.Equal(5 * 0.3 * alpha, q, 12);
            double v = SuvSarfiCalc.Velocity(q, 0.025);
            // Divides l/s by 1000 to get m³/s, then by the pipe bore area π·d²/4 with d in metres
            // (0.025 m here).
            Assert.Equal(q / 1000 / (Math.PI * 0.025 * 0.025 / 4), v, 12);
            Assert.True(SuvSarfiCalc.UnitLoss(v, 0.025, 0.1, 1.0e-6) > 0);
        }

        [Fact]
        public void Qiyalik_MovesThePipeToTheSlopedEnds_InItsOwnTransaction()
        {
            var doc = new Document("t");
            // A level pipe 10 ft long along X. The target end b is 0.2 ft lower.
            var p = Pipe.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId, XYZ.Zero, new XYZ(10, 0, 0));
            var b = new XYZ(10, 0, -0.2);
            // Called without Tx. The step must still move the pipe end to b.
            Assert.True((bool)Call(typeof(QiyalikCommand), "Apply", doc, p, XYZ.Zero, b));
            Assert.True(((LocationCurve)p.Location).Curve.GetEndPoint(1).IsAlmostEqualTo(b));
        }

        private static Pipe Riser(Document doc, string sys, double x, double y, double z0, double z1)
        {
            // A vertical pipe at (x, y) from z0 to z1, carrying the system abbreviation the risers
            // are grouped by.
            var p = Pipe.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId, new XYZ(x, y, z0), new XYZ(x, y, z1));
            p.get_Parameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM).Set(sys);
            return p;
        }

        [Fact]
        public void Stoyaklar_VerticalPipesGroupIntoRisers_NumberedTopDownLeftToRightPerSystem()
        {
            var doc = new Document("t");
            var plan = doc.AddElement(new ViewPlan { Name = "План", Scale = 100 });
            doc.AddElement(new TextNoteType { Name = "2.5" });
            var a1 = Riser(doc, "К1", 0, 0, 0, 10);
            var a2 = Riser(doc, "К1", 0.2, 0, 10, 20);          // the next floor's segment, 61 mm off: the same riser
            var b = Riser(doc, "К1", 5, 0, 0, 10);
            var c = Riser(doc, "К1", 0, -10, 0, 10);
            var t = Riser(doc, "Т1", 20, 20, 0, 10);
            var shortOne = Riser(doc, "К1", 30, 30, 0, 0.5);   // 152 mm < 300 mm
            // A horizontal pipe, which the assertions show never gets a mark.
            var flat = Pipe.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId, new XYZ(0, 5, 0), new XYZ(10, 5, 0));

            // Index 0 selects top-to-bottom, then left-to-right numbering.
            var order = new WinForms.ComboBox();
            order.Items.AddRange(new object[] { "Юқоридан пастга, чапдан ўнгга", "Чапдан ўнгга, юқоридан пастга" });
            order.SelectedIndex = 0;
            // The template "Ст {С}-{N}" puts the system and the riser number into the mark. The
            // two numbers 150 and 300 fit the results: a 61 mm offset still joins the riser, and a
            // 152 mm pipe gets no mark.
            var r = StoyaklarCommand.Run(doc, plan, new WinForms.TextBox { Text = "Ст {С}-{N}" }, order,
                new WinForms.NumericUpDown { Maximum = 2000, Value = 150 }, new WinForms.NumericUpDown { Maximum = 10000, Value = 300 },
                new WinForms.TextBox(), new WinForms.CheckBox { Checked = true });

            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, r);
            string Mark(Element e) => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString();
            // a1/a2 and b lie on y = 0, the top row, so a1/a2 at x = 0 come before b at x = 5. c
            // at y = −10 is lower and comes third. Т1 is numbered on its own, starting from 1.
            Assert.Equal(new[] { "Ст К1-1", "Ст К1-1", "Ст К1-2", "Ст К1-3", "Ст Т1-1" }, new[] { a1, a2, b, c, t }.Select(Mark));
            Assert.True(string.IsNullOrEmpty(Mark(shortOne)) && string.IsNullOrEmpty(Mark(flat)));
            // one label on the plan per riser
            Assert.Equal(new[] { "Ст К1-1", "Ст К1-2", "Ст К1-3", "Ст Т1-1" }, doc.Elements.OfType<TextNote>().Select(n => n.Text).OrderBy(x => x));
        }

        [Fact]
        public void Tezlik_PipeAboveTheLimitIsListedHighAndColouredRed_AZeroVelocityOneCountsUnknown()
        {
            var doc = new Document("t");
            var plan = doc.AddElement(new ViewPlan { Name = "План" });
            // Velocity is stored in ft/s, so m/s is divided by 0.3048. A value of 0 leaves the
            // parameter unset.
            Pipe P(double ms)
            {
                var p = Pipe.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId, XYZ.Zero, new XYZ(10, 0, 0));
                if (ms > 0) p.get_Parameter(BuiltInParameter.RBS_PIPE_VELOCITY_PARAM).Set(ms / 0.3048);
                return p;
            }
            var fast = P(2.0);
            var ok = P(1.0);
            // This pipe has no velocity, so the summary counts it under "тезлиги 0" and not among
            // the checked pipes.
            P(0);
            WinForms.NumericUpDown N(decimal v) => new WinForms.NumericUpDown { DecimalPlaces = 2, Maximum = 50, Value = v };

            // The first value, 1.5, is the limit that the 2.0 m/s pipe breaks and the 1.0 m/s pipe
            // meets. The window is disposed after the checks.
            using (var win = TezlikCommand.Run(doc, plan, true, N(1.5m), N(0), N(8), N(0), new WinForms.CheckBox { Checked = true }, new WinForms.CheckBox()))
            {
                // The summary reads 2 checked, 1 over the limit and 1 with velocity 0.
                Assert.Equal("Текширилди: 2, меъёрдан ташқари: 1, тезлиги 0: 1.", win.Controls.OfType<WinForms.Label>().First().Text);
                var row = Assert.Single(win.Controls.OfType<WinForms.DataGridView>().Single().Rows.Cast<WinForms.DataGridViewRow>());
                // Only the over-limit pipe is listed, with its velocity to two decimals, the
                // status "юқори" and its element id.
                Assert.Equal("2.00", row.Cells[3].Value);
                Assert.Equal("юқори", row.Cells[4].Value);
                Assert.Equal(fast.Id.ToString(), row.Cells[5].Value);
            }
            // The fast pipe's projection lines are overridden with a red component of 220.
            Assert.Equal(220, plan.GetElementOverrides(fast.Id).ProjectionLineColor.Red);
            Assert.Equal(0, plan.GetElementOverrides(ok.Id).ProjectionLineColor.Red);   // within the limit: left as it was
        }

        [Fact]
        public void Otmetkalar_ElevationRangeText_ForASlopedPipeAndALevelOne()
        {
            // Equal ends give one signed value to three decimals, and unequal ends give
            // "lower…upper". For example, 2.45 m becomes "+2.450".
            Assert.Equal("+2.450", (string)Call(typeof(OtmetkalarCommand), "Range", 2.45 / 0.3048, 2.45 / 0.3048));
            Assert.Equal("+2.400…+2.500", (string)Call(typeof(OtmetkalarCommand), "Range", 2.4 / 0.3048, 2.5 / 0.3048));
        }

        [Fact]
        public void Svetilniklar_RoomsOfThePlanLevel_FromTheModelAndALink_WithTheirOutline()
        {
            var doc = new Document("t");
            var l1 = Level(doc, "1", 0);
            var l2 = Level(doc, "2", 10);
            var r1 = Room<Room>(doc, l1, "1", "Хона", 0, 0, 10, 10);
            Room<Room>(doc, l2, "2", "Юқори", 0, 0, 10, 10);
            var ld = new Document("АР");
            // The linked room is 4 × 4 ft at the link origin. The link is shifted 20 ft along X,
            // so in host coordinates the room covers x 20..24.
            Room<Room>(ld, Level(ld, "1", 0), "5", "Link", 0, 0, 4, 4);
            doc.AddElement(new RevitLinkInstance { LinkDocument = ld, Transform = Transform.CreateTranslation(new XYZ(20, 0, 0)) });

            // Expects the host room r1 and the linked room, whose link level is also named "1" at
            // elevation 0. The room on level 2 is left out.
            var rooms = ((IEnumerable)Call(typeof(SvetilniklarCommand), "RoomsOnLevel", doc, l1)).Cast<object>().ToList();
            Assert.Equal(2, rooms.Count);
            var linked = rooms.Single(r => (bool)r.GetType().GetField("Linked").GetValue(r));
            var loops = (List<List<XYZ>>)linked.GetType().GetField("Loops").GetValue(linked);
            // (22, 2) is inside the shifted loop and (2, 2) is not, so Loops hold host
            // coordinates.
            Assert.True((bool)Call(typeof(SvetilniklarCommand), "Inside", loops, 22.0, 2.0));
            Assert.False((bool)Call(typeof(SvetilniklarCommand), "Inside", loops, 2.0, 2.0));
        }

        [Fact]
        public void Kabel_CableTextComesFromTheMarkParameter_ElseTheMarkAndSectionPair()
        {
            var doc = new Document("t");
            var a = doc.AddElement(new ElectricalSystem());
            // a holds the complete cable text in a single parameter.
            a.AddParameter("ADSK_Марка кабеля", StorageType.String).Set("ВВГнг(А)-LS 3x2,5");
            var b = doc.AddElement(new ElectricalSystem());
            // b holds only the mark and the core-and-section field, which CableText joins with one
            // space.
            b.AddParameter("ADSK_Марка проводника", StorageType.String).Set("ВВГнг(А)-FRLS");
            b.AddParameter("ADSK_Количество жил и сечение проводника", StorageType.String).Set("5x4");
            Assert.Equal("ВВГнг(А)-LS 3x2,5", EomSheets.CableText(a));
            Assert.Equal("ВВГнг(А)-FRLS 5x4", EomSheets.CableText(b));
        }

        [Fact]
        public void EomKoord_PointForEachPoweredLinkedUnit_AddedOnceThenKept()
        {
            var doc = new Document("t");
            Level(doc, "1");
            // The host holds the point family symbol named by EomKoordCommand.Family. The link
            // holds the units.
            Symbol(doc, BuiltInCategory.OST_ElectricalFixtures, EomKoordCommand.Family);
            var ld = new Document("ОВ");
            var fan = Device(ld, Symbol(ld, BuiltInCategory.OST_MechanicalEquipment, "Вентилятор"), new XYZ(1, 2, 3));
            // The rated power is stored as 1500 and shows up in the report as 1.5 kW.
            fan.AddParameter("ADSK_Номинальная мощность", StorageType.Double).Set(1500.0);
            // This unit's MEPModel is set to null, so it has no connector, and only one point is
            // expected.
            Device(ld, Symbol(ld, BuiltInCategory.OST_MechanicalEquipment, "Ноль"), new XYZ(5, 5, 0)).MEPModel = null;
            var li = doc.AddElement(new RevitLinkInstance { LinkDocument = ld, Transform = Transform.CreateTranslation(new XYZ(100, 0, 0)) });

            EomKoordCommand.Report r = null;
            Tx(doc, () => r = EomKoordCommand.Run(doc, new List<RevitLinkInstance> { li }, 0, false, ""));
            Assert.Equal(1, r.Added);
            Assert.Equal(1.5, r.TotalKw, 6);
            var pt = doc.Elements.OfType<FamilyInstance>().Single();
            // The point is the unit's position moved by the link transform: (1, 2, 3) + (100, 0,
            // 0).
            Assert.True(((LocationPoint)pt.Location).Point.IsAlmostEqualTo(new XYZ(101, 2, 3)));
            // The second run over the same link adds nothing, and the point count stays at one.
            Tx(doc, () => r = EomKoordCommand.Run(doc, new List<RevitLinkInstance> { li }, 0, false, ""));
            Assert.Equal(0, r.Added);                                  // found again by its comment key
            Assert.Single(doc.Elements.OfType<FamilyInstance>());
        }
    }
}
