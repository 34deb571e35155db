/*
 * Tests for the sandwich-panel tools. SendvichJobTests builds a 6 m wall crossed by a grid, or a
 * single sloped roof plane, in a Document the test creates. It runs the engines inside a committed
 * Transaction, then uses a fresh engine to read the result back from the model and checks panel
 * counts, sizes, marks, materials, tags, schedules and flashing quantities. SendvichRuleTests
 * calls the static rules directly: joint placement, mark numbering and summaries, RAL code lookup,
 * and catalogue values.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel._09_Arxitektura.SendvichPanel;
using Xunit;

namespace PelraRel.Tests.ArchitectureOther
{
    /// <summary>The sandwich-panel buttons, run as their commands run them after the licence check.</summary>
    public class SendvichJobTests
    {
        /// <summary>
        /// Converts millimetres to Revit's internal feet at 304.8 mm per foot, so Ft(3000) is about
        /// 9.843.
        /// </summary>
        internal static double Ft(double mm) => mm / 304.8;

        /// <summary>A 6 m × 3 m sandwich wall, 150 mm thick, with a grid crossing it at 3 m.</summary>
        internal static Wall SandwichWall(Document doc)
        {
            // The wall runs 6000 mm along X from the origin and is 3000 mm high. The grid at x =
            // 3000 mm spans y from -5 to 5 feet, so it crosses the wall line at its midpoint. The
            // 150 mm type width is what later shows up as ThickMm.
            var level = Level.Create(doc, 0);
            var type = doc.AddElement(new WallType { Name = "Сэндвич 150", Width = Ft(150) });
            Grid.Create(doc, Line.CreateBound(new XYZ(Ft(3000), -5, 0), new XYZ(Ft(3000), 5, 0)));
            return Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(Ft(6000), 0, 0)), type.Id, level.Id, Ft(3000), 0, false, false);
        }

        /// <summary>
        /// Wraps ProcessWall in its own committed transaction. The list collects the panels this
        /// run creates, and r reports the count, the horizontal spans and any skip reason.
        /// </summary>
        internal static List<SpPanel> Divide(Document doc, Wall wall, SendvichSettings s, out SpWallResult r)
        {
            var made = new List<SpPanel>();
            using (var t = new Transaction(doc, "t")) { t.Start(); r = new SendvichEngine(doc, s).ProcessWall(wall, made); t.Commit(); }
            return made;
        }

        /// <summary>
        /// Horizontal: the 3 m height splits into three 1000 mm rows, and the grid joint splits the
        /// 6 m length into two 3000 mm spans, giving 3 × 2 = 6 panels. Vertical: 6 m / 1000 mm
        /// gives six full-height columns.
        /// </summary>
        [Theory]
        [InlineData(SpLayout.Horizontal, 6, 3000, 1000)]   // rows of 1000 mm, joints at the grid
        [InlineData(SpLayout.Vertical, 6, 3000, 1000)]     // columns of 1000 mm, one row (3 m < 6 m)
        public void SendvichPanel_DividesWallIntoMarkedPanels(SpLayout layout, int count, double length, double width)
        {
            var doc = new Document("sp");
            Wall wall = SandwichWall(doc);
            Assert.True(SendvichPanelCommand.IsSandwich(wall));
            var s = new SendvichSettings { Layout = layout };

            List<SpPanel> panels = Divide(doc, wall, s, out SpWallResult r);
            Assert.Null(r.Skipped);
            Assert.Equal(count, r.Panels);
            Assert.All(panels, p => { Assert.Equal(length, p.LengthMm); Assert.Equal(width, p.WidthMm); Assert.Equal(150, p.ThickMm); Assert.False(p.Cut); });
            if (layout == SpLayout.Horizontal) Assert.Equal(new[] { 3000.0, 3000 }, r.Spans);
            else Assert.Empty(r.Spans);

            // A fresh engine re-reads the panels from the model rather than using the returned
            // list. This shows the stored parts carry the sizes. Since all six are identical they
            // share mark СП-1, which is also written to the element's mark parameter.
            var engine = new SendvichEngine(doc, s);
            List<SpPanel> model = engine.CollectModelPanels();
            engine.AssignMarks(model);
            Assert.Equal(count, model.Count);
            Assert.All(model, p => Assert.Equal("СП-1", p.Mark));
            Assert.Equal("СП-1", doc.GetElement(model[0].Id).get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
        }

        [Fact]
        public void SendvichPanel_RedoReplacesPartsOrSkipsTheWall()
        {
            var doc = new Document("sp");
            Wall wall = SandwichWall(doc);
            // The first default run divides the wall, so the two later runs meet a wall that
            // already has panels.
            Divide(doc, wall, new SendvichSettings(), out _);

            // With Redo off, a wall that is already divided is reported in Skipped instead of
            // being divided again.
            Divide(doc, wall, new SendvichSettings { Redo = false }, out SpWallResult kept);
            Assert.NotNull(kept.Skipped);
            // With default settings the existing parts are replaced. The model therefore still
            // holds 6 panels after the second division, not 12.
            Divide(doc, wall, new SendvichSettings { Layout = SpLayout.Vertical }, out SpWallResult redone);
            Assert.Equal(6, redone.Panels);
            Assert.Equal(6, new SendvichEngine(doc, new SendvichSettings()).CollectModelPanels().Count);
        }

        [Fact]
        public void SendvichRal_GivesPanelsTheColourMaterialAndRegroupsMarks()
        {
            var doc = new Document("ral");
            Wall wall = SandwichWall(doc);
            List<SpPanel> panels = Divide(doc, wall, new SendvichSettings(), out _);
            var engine = new SendvichEngine(doc, new SendvichSettings { Prefix = "П-" });

            // The colour material is made from RAL 5019 and the wall's core material, and is
            // applied to the first two panels only. ApplyMaterial returns how many elements it
            // changed.
            ElementId mat = engine.EnsureRalMaterial(SpRal.Find("5019"), SendvichEngine.WallCoreMaterial(wall));
            Assert.Equal(2, engine.ApplyMaterial(panels.Take(2).Select(p => p.Id), mat));

            List<SpPanel> all = engine.CollectModelPanels();
            engine.AssignMarks(all);
            Assert.Equal("Сэндвич-панель RAL 5019", doc.GetElement(mat).Name);
            // Only the two recoloured panels carry the RAL material name; the other four keep
            // their original material.
            Assert.Equal(2, all.Count(p => p.Material == "Сэндвич-панель RAL 5019"));
            // identical panels of one colour share a mark; the coloured ones get their own
            Assert.Equal(2, all.Select(p => p.Mark).Distinct().Count());
        }

        [Fact]
        public void SendvichTag_TagsPanelsFacingTheElevationOnce()
        {
            var doc = new Document("tag");
            Wall wall = SandwichWall(doc);
            Divide(doc, wall, new SendvichSettings(), out _);
            // A family symbol in the part-tag category is added so the document has a part-tag
            // type when tagging runs.
            doc.AddElement(new FamilySymbol { Name = "Марка части", Category = Category.GetCategory(doc, BuiltInCategory.OST_PartTags) });
            // The elevation's ViewDirection equals the wall orientation, which is the facing the
            // engine tags.
            var elevation = doc.AddElement(new ViewSection { Name = "Фасад 1-2", ViewType = ViewType.Elevation, ViewDirection = wall.Orientation, RightDirection = XYZ.BasisX, UpDirection = XYZ.BasisZ });

            var engine = new SendvichEngine(doc, new SendvichSettings());
            List<SpPanel> panels = engine.CollectModelPanels();
            Assert.Equal(6, engine.TagInView(elevation, panels, out _));
            // A second call still reports 6, yet only six tags exist afterwards. Panels already
            // tagged in the view are counted, not tagged again.
            Assert.Equal(6, engine.TagInView(elevation, panels, out _));
            Assert.Equal(6, doc.Elements.OfType<IndependentTag>().Count());

            // The opposite elevation looks along the negated orientation, so none of the panels
            // count as facing it.
            var back = doc.AddElement(new ViewSection { Name = "Фасад 2-1", ViewType = ViewType.Elevation, ViewDirection = wall.Orientation.Negate() });
            Assert.Equal(0, engine.TagInView(back, panels, out _));
        }

        [Fact]
        public void SendvichDobor_MakesFlashingsSupportsAndFixings()
        {
            var doc = new Document("dobor");
            Wall wall = SandwichWall(doc);
            Divide(doc, wall, new SendvichSettings(), out _);
            List<SpPanel> panels = new SendvichEngine(doc, new SendvichSettings()).CollectModelPanels();
            // Drawings is switched off; the test checks only the model items and the schedule.
            var engine = new SpDoborEngine(doc, new SpDoborSettings { Drawings = false });

            ViewSchedule spec = null;
            using (var t = new Transaction(doc, "t"))
            {
                t.Start();
                // Parameters are created before Run and before the hand-made roof item, which
                // looks up SpDoborEngine.PNode and the name parameter.
                engine.EnsureParams();
                engine.Run(panels, new[] { wall.Id });
                // a roof node's item: the roof has its own schedule
                var roofItem = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                // The roof item is tagged with the ridge node and a name so the test can prove the
                // wall schedule leaves out roof-node items.
                roofItem.LookupParameter(SpDoborEngine.PNode).Set(SpRoofCatalog.NodeRidge);
                roofItem.LookupParameter("PelraRel_Наименование").Set("Уплотнитель кровельный");
                spec = engine.EnsureSchedule();
                t.Commit();
            }
            var body = spec.GetTableData().GetSectionData(SectionType.Body);
            // Flattens every body cell into one list so items can be checked by text, whatever
            // their row or column.
            var cells = Enumerable.Range(0, body.NumberOfRows).SelectMany(r => Enumerable.Range(0, body.NumberOfColumns).Select(c => body.GetCellText(r, c))).ToList();
            Assert.Contains("ПХГ-2", cells);
            Assert.DoesNotContain("Уплотнитель кровельный", cells);
            // base and top flashings over 6 m; the grid support falls on a panel joint, so it is the joint profile ПХГ-2
            Assert.Equal(3, engine.Pieces);
            // 15 m comes from the base and top flashings at 6 m each, plus the 3 m full-height
            // support at the grid: 6 + 6 + 3.
            Assert.Equal(15.0, engine.Meters, 2);
            Assert.Equal(1, engine.ByGrids);
            var shapes = doc.Elements.OfType<DirectShape>().Where(d => d.ApplicationDataId == SpDobor.AppDataId).ToList();
            Assert.Contains(shapes, d => d.LookupParameter("PelraRel_Обозначение")?.AsString() == "ПХГ-2");
            Assert.Contains(shapes, d => d.LookupParameter(SpDoborEngine.PUnit)?.AsString() == "шт");
        }

        [Fact]
        public void SendvichKrovlya_DividesASlopedRoofIntoModulePanels()
        {
            var doc = new Document("roof");
            var type = doc.AddElement(new RoofType { Name = "Кровля ТСП-К", Width = Ft(150) });
            var roof = doc.AddElement(new RoofBase { Name = "Том" });
            roof.InitTypeId(type.Id);
            // one plane 6 m along the eave, 4 m in plan up the slope, rising 1 m
            double w = Ft(6000), d = Ft(4000), h = Ft(1000);
            XYZ a = XYZ.Zero, b = new XYZ(w, 0, 0), c = new XYZ(w, d, h), e = new XYZ(0, d, h);
            // The face's X runs along the eave and its Y up the slope. Its area is the 6 m width
            // times the slope length, √(4² + 1²) m ≈ 4.123 m.
            var face = new PlanarFace(a, XYZ.BasisX, (e - a).Normalize()) { Id = 1, Area = w * e.GetLength() };
            face.AddLoop(CurveLoop.Create(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, e), Line.CreateBound(e, a) }));
            roof.Geometry = new GeometryElement(new[] { new Solid(new[] { face }, w * d * Ft(150)) });
            var engine = new SpRoofEngine(doc, new SpRoofSettings());

            SpRoofInfo info = engine.Analyze(roof);
            Assert.Single(info.Faces);
            // Edge a–b lies at z = 0 and becomes the eave. Edge c–e lies at the top and becomes
            // "top". The two sloping sides are gables.
            Assert.Equal(new[] { "eave", "gable", "gable", "top" }, info.Edges.Select(x => x.Kind).OrderBy(k => k).ToArray());
            using (var t = new Transaction(doc, "t"))
            {
                t.Start();
                engine.EnsurePanelParams();
                // The test expects a null return with six panels, one per 1000 mm along the 6 m
                // eave.
                Assert.Null(engine.CreatePanels(info, ElementId.InvalidElementId, "RAL 9003", out int n));
                Assert.Equal(6, n);
                List<SpPanel> panels = engine.AssignMarks();
                // Each panel is 1000 mm wide and 4120 mm long for a slope of about 4123 mm. All
                // six are identical, so they share mark ПК-1.
                Assert.All(panels, p => { Assert.Equal("ПК-1", p.Mark); Assert.Equal(1000, p.WidthMm); Assert.Equal(4120, p.LengthMm); });
                engine.Dobor(info, panels, "RAL 9003");
                t.Commit();
            }
            // After Dobor, the eave and the top-wall junction each measure the 6 m edge length.
            Assert.Equal(6.0, engine.Eave, 3);
            Assert.Equal(6.0, engine.TopWall, 3);
        }

        [Fact]
        public void SendvichKrovlya_NodeScheduleNotesTheFlashingColour()
        {
            var doc = new Document("roof");
            var roof = doc.AddElement(new RoofBase { Name = "Том" });
            roof.InitTypeId(doc.AddElement(new RoofType { Name = "Кровля ТСП-К", Width = Ft(150) }).Id);
            XYZ a = XYZ.Zero, b = new XYZ(Ft(6000), 0, 0), c = new XYZ(Ft(6000), Ft(4000), Ft(1000)), e = new XYZ(0, Ft(4000), Ft(1000));
            var face = new PlanarFace(a, XYZ.BasisX, (e - a).Normalize()) { Id = 1, Area = Ft(6000) * e.GetLength() };
            face.AddLoop(CurveLoop.Create(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, e), Line.CreateBound(e, a) }));
            roof.Geometry = new GeometryElement(new[] { new Solid(new[] { face }, Ft(6000) * Ft(4000) * Ft(150)) });
            var engine = new SpRoofEngine(doc, new SpRoofSettings());
            ViewSchedule spec;
            using (var t = new Transaction(doc, "t"))
            {
                t.Start();
                engine.EnsurePanelParams();
                new SpDoborEngine(doc, new SpDoborSettings()).EnsureParams();
                // Dobor runs with an empty panel list, so only the roof edges from Analyze feed
                // the node items. The colour string passed here is what the schedule must show.
                engine.Dobor(engine.Analyze(roof), new List<SpPanel>(), "RAL 9003");
                engine.WriteQuantities();
                spec = engine.EnsureDoborSchedule();
                t.Commit();
            }
            var body = spec.GetTableData().GetSectionData(SectionType.Body);
            // Only the last column of each body row is searched for the flashing colour.
            Assert.Contains("RAL 9003", Enumerable.Range(0, body.NumberOfRows).Select(r => body.GetCellText(r, body.NumberOfColumns - 1)));
        }
    }

    /// <summary>The rules the sandwich-panel results rest on.</summary>
    public class SendvichRuleTests
    {
        /// <summary>
        /// Joints are placed from 0 to uMax. Results are rounded to 6 decimals so floating-point
        /// sums compare exactly.
        /// </summary>
        private static double[] Joints(double[] crossings, double uMax, double maxLen, int bays) =>
            SendvichEngine.HorizontalJoints(crossings.ToList(), 0, uMax, maxLen, bays).Select(x => System.Math.Round(x, 6)).ToArray();

        [Fact]
        public void HorizontalJoints_FollowGridsWithinMaxLengthElseSplitEvenly()
        {
            // Each grid bay is 3, within the maximum of 4, so a joint falls at every grid line.
            Assert.Equal(new[] { 3.0, 6 }, Joints(new[] { 3.0, 6 }, 9, 4, 1));
            // With two bays per panel allowed and a maximum of 6, the first panel covers 0–6. The
            // remaining 3 needs no further joint.
            Assert.Equal(new[] { 6.0 }, Joints(new[] { 3.0, 6 }, 9, 6, 2));      // two bays a panel
            // Two bays would make 6, which is over 5, so panels fall back to one bay each.
            Assert.Equal(new[] { 3.0, 6 }, Joints(new[] { 3.0, 6 }, 9, 5, 2));   // two bays too long: back to one
            // With no grids, 7.5 over a maximum of 3 needs three pieces, so joints fall at 2.5 and
            // 5.
            Assert.Equal(new[] { 2.5, 5 }, Joints(new double[0], 7.5, 3, 1));    // no grid: 7.5 in three equal
            // 6 divides into exactly two pieces of 3; an extra piece is not added at the boundary.
            Assert.Equal(new[] { 3.0 }, Joints(new double[0], 6, 3, 1));         // exactly two, not three
        }

        [Fact]
        public void Marks_SortByTheirNumberAndSummaryCountsEachMark()
        {
            Assert.Equal(12, SendvichPanelCommand.MarkNo("СП-12"));
            // A mark with no number sorts after every numbered one.
            Assert.Equal(int.MaxValue, SendvichPanelCommand.MarkNo("СП"));
            var panels = new List<SpPanel>
            {
                new SpPanel { Mark = "СП-10", LengthMm = 3000, WidthMm = 1000, ThickMm = 150 },
                new SpPanel { Mark = "СП-2", LengthMm = 6000, WidthMm = 1000, ThickMm = 150 },
                new SpPanel { Mark = "СП-2", LengthMm = 6000, WidthMm = 1000, ThickMm = 150 },
            };
            string s = SendvichPanelCommand.MarkSummary(panels);
            // The summary orders marks by their number, so СП-2 comes before СП-10, unlike plain
            // string order.
            Assert.True(s.IndexOf("СП-2 ") < s.IndexOf("СП-10 "));
            // Each summary line gives the mark, length × width × thickness, and the count of
            // panels with that mark.
            Assert.Contains("СП-2  6000×1000×150 — 2 та", s);
        }

        [Fact]
        public void Ral_IsFoundByItsLastKnownFourDigitCode()
        {
            Assert.Equal("RAL 5019", SpRal.Find("RAL_5019").Code);
            Assert.Equal("RAL 5019", SpRal.CodeInName("СП-1 (RAL 5019)"));
            // Five digits in a row are not taken as a four-digit code, so no colour is found.
            Assert.Null(SpRal.Find("15019"));
            Assert.Null(SpRal.CodeInName("СП-1 9003"));
            // Given several four-digit groups, the later recognised code, 9003, is returned.
            Assert.Equal("RAL 9003", SpRal.Find("лист 1234, RAL 9003").Code);
        }

        [Fact]
        public void Catalogue_ScrewsAndSpansGrowWithPanelThickness()
        {
            // Screw length rises with panel thickness: 140 at 100, 160 at 110, 350 at 400.
            Assert.Equal(140, SpDobor.ScrewLength(100));
            Assert.Equal(160, SpDobor.ScrewLength(110));
            Assert.Equal(350, SpDobor.ScrewLength(400));
            Assert.True(SpCatalog.MaxSupportSpanMm(100) < SpCatalog.MaxSupportSpanMm(200));
            // A 30 mm panel gets the same support span as a 50 mm one.
            Assert.Equal(SpCatalog.MaxSupportSpanMm(50), SpCatalog.MaxSupportSpanMm(30));
        }
    }
}
