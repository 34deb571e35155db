/*
 * Runs the steel commands that come after the connection tools and checks what they place. These
 * are door opening frames, a truss, a beam-to-column node with its section drawing, part
 * numbering, schedules and coating quantities. Type finds or adds a family and adds a new type
 * with length parameters given in mm. Box and BoxSolid give elements a bounding box or a six-face
 * solid in mm. ColumnBase makes a default column-base connection whose parts the numbering and
 * schedule tests read. Tests that run a command through a UIDocument call Host.Preselect first,
 * and the node drawing test uses the node the Seriya2440 command places before it.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelraRel._11_Metall;
using Xunit;

namespace PelraRel.Tests.Steel
{
    /// <summary>The steel buttons past the connections: each runs what its command runs after the licence check.</summary>
    [Collection("steel")]
    public class SteelJobTests
    {
        /// <summary>
        /// Millimetres to feet, Revit's internal length unit; for example Ft(304.8) = 1.
        /// </summary>
        private static double Ft(double mm) => mm / 304.8;

        /// <summary>
        /// A family already in the document with this name is reused; otherwise one is added. The
        /// type itself is always new, so two calls for one family give two types. Each (name, mm)
        /// pair becomes a Double parameter holding that length in feet.
        /// </summary>
        internal static FamilySymbol Type(Document doc, string family, string name, BuiltInCategory cat, params (string, double)[] mm)
        {
            var fam = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == family)
                      ?? doc.AddElement(new Family { Name = family, Category = Category.GetCategory(doc, cat) });
            var s = doc.AddElement(new FamilySymbol { Name = name, Family = fam, Category = Category.GetCategory(doc, cat), StructuralMaterialType = StructuralMaterialType.Steel });
            foreach (var (n, v) in mm) s.AddParameter(n, StorageType.Double).Set(Ft(v));
            return s;
        }

        private static BoundingBoxXYZ Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
            new BoundingBoxXYZ { Min = new XYZ(Ft(x0), Ft(y0), Ft(z0)), Max = new XYZ(Ft(x1), Ft(y1), Ft(z1)) };

        /// <summary>
        /// The record comes from SteelConnectionEngine.Create with the kind's default settings,
        /// inside its own transaction. The transaction is committed before the record is returned.
        /// </summary>
        private static SteelConnectionRecord ColumnBase(Document doc)
        {
            var col = SteelConnectionTests.Column(doc);
            using (var t = new Transaction(doc, "t"))
            {
                t.Start();
                var r = SteelConnectionEngine.Create(doc, SteelConnectionKind.ColumnBase, col, null, SteelConnectionSettings.Defaults(SteelConnectionKind.ColumnBase));
                t.Commit();
                return r;
            }
        }

        [Fact]
        public void ProyomKarkas_PostsAtBothJambsAndALintelAtTheHead_TypedForTheWallThickness()
        {
            var doc = new Document("t");
            var level = Level.Create(doc, 0);
            var wt = doc.AddElement(new WallType { Name = "200", Width = Ft(200) });
            var wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(Ft(6000), 0, 0)), level.Id, false);
            wall.ChangeTypeId(wt.Id);
            wall.BoundingBox = Box(0, -100, 0, 6000, 100, 3000);
            // A 900 × 2100 door placed at X 2450 mm, its box running from 2000 to 2900 along the
            // wall.
            var doorType = Type(doc, "Дверь", "900x2100", BuiltInCategory.OST_Doors);
            var door = doc.Create.NewFamilyInstance(new XYZ(Ft(2450), 0, 0), doorType, wall, level, StructuralType.NonStructural);
            door.BoundingBox = Box(2000, -100, 0, 2900, 100, 2100);
            // The post and lintel types must exist before the run. The assertions below expect the
            // placed types to carry the wall thickness as a "-200" suffix on these names.
            Type(doc, "Стойки крепления_63х5_200мм_R23", "Стойка_L63х5_Ст5", BuiltInCategory.OST_StructuralColumns);
            Type(doc, ProyomKarkasRules.LintelFamily, "Пм2", BuiltInCategory.OST_StructuralFraming);

            Assert.Equal(Result.Succeeded, MetallProyomKarkasCommand.Run(doc, new List<Wall> { wall }, false, out string report));

            var posts = doc.Elements.OfType<FamilyInstance>().Where(f => f.Symbol.FamilyName.StartsWith("Стойки")).ToList();
            // Posts stand at the door's two jambs, X 2000 and 2900 mm.
            Assert.Equal(new[] { 2000.0, 2900.0 }, posts.Select(p => System.Math.Round(((LocationPoint)p.Location).Point.X * 304.8)).OrderBy(x => x));
            Assert.All(posts, p => Assert.Equal("Стойка_L63х5_Ст5-200", p.Symbol.Name));
            var lintel = doc.Elements.OfType<FamilyInstance>().Single(f => f.Symbol.FamilyName == ProyomKarkasRules.LintelFamily);
            var line = (Line)((LocationCurve)lintel.Location).Curve;
            // The lintel spans the 900 mm opening at the 2100 mm door head.
            Assert.Equal(900, line.Length * 304.8, 1);
            Assert.Equal(2100, line.GetEndPoint(0).Z * 304.8, 1);
            Assert.Equal("Пм2-200", lintel.Symbol.Name);
            // The lintel's start end must not be allowed to join.
            Assert.False(StructuralFramingUtils.IsJoinAllowedAtEnd(lintel, 0));
            Assert.Contains("1", report);
        }

        [Fact]
        public void ProyomKarkas_MiddlePostsOfTwoWallThicknessesTakeTheRuleMarkEach()
        {
            var doc = new Document("t");
            var level = Level.Create(doc, 0);
            var walls = new List<Wall>();
            // Two 6000 mm walls 3000 mm apart in Y, one 200 and one 250 thick, each with its own
            // wall type named after its width.
            foreach (double mm in new[] { 200.0, 250 })
            {
                var wall = Wall.Create(doc, Line.CreateBound(new XYZ(0, Ft(walls.Count * 3000), 0), new XYZ(Ft(6000), Ft(walls.Count * 3000), 0)), level.Id, false);
                wall.ChangeTypeId(doc.AddElement(new WallType { Name = mm.ToString(), Width = Ft(mm) }).Id);
                // walls.Count is still this wall's index here, since the wall is added only
                // afterwards. Wall 0 sits at Y 0 and wall 1 at Y 3000.
                wall.BoundingBox = Box(0, walls.Count * 3000 - 100, 0, 6000, walls.Count * 3000 + 100, 3000);
                walls.Add(wall);
            }
            // A single post type, with a wall-thickness parameter of 200 mm, an integer Тип2 of 0
            // and the mark Ст5.
            var post = Type(doc, "Стойки крепления_63х5_200мм_R23", "Стойка_L63х5_Ст5", BuiltInCategory.OST_StructuralColumns, ("Толщина стены", 200));
            post.AddParameter("Тип2", StorageType.Integer).Set(0);
            post.AddParameter("ADSK_Марка изделия", StorageType.String).Set("Ст5");

            // There are no doors, so the command is called with middlePosts set to true.
            Assert.Equal(Result.Succeeded, MetallProyomKarkasCommand.Run(doc, walls, false, out _, middlePosts: true));

            var marks = doc.Elements.OfType<FamilyInstance>().Select(ProyomKarkasRules.Mark).OrderBy(m => m);
            // This exact sequence means the document holds exactly two family instances, one per
            // wall, each with a mark built from Ст5 and its own wall thickness.
            Assert.Equal(new[] { "Ст5у-200", "Ст5у-250" }, marks);
        }

        [Fact]
        public void Ferma_PlacesEveryMemberWithItsMarkAndMass_AndGussetsAtEachNode()
        {
            var doc = new Document("t");
            var level = Level.Create(doc, 0);
            // A single angle type with b = 75 mm. Its mass per metre is stored as the plain number
            // 6.89, with no unit conversion.
            var angle = Type(doc, "ADSK_КаркасНесущий_Уголок", "75x6", BuiltInCategory.OST_StructuralFraming, ("b", 75));
            angle.AddParameter("ADSK_Масса на единицу длины", StorageType.Double).Set(6.89);
            Type(doc, "ADSK_Лист_Прокат_ГОСТ 19903-2015", "Лист", BuiltInCategory.OST_GenericModel);
            // All four member groups use the one profile name that FermaProfiles.NameOf gives for
            // this type.
            string p = FermaProfiles.NameOf(angle);
            // A 12 m span in 4 panels of 3000 mm, 1500 mm high at the supports, with the drawing
            // and spacers off.
            var s = new FermaSettings
            {
                SpanMm = 12000, Panels = 4, SupportHeightMm = 1500, TopProfile = p, BottomProfile = p, DiagonalProfile = p, PostProfile = p,
                CreateDrawing = false, Spacers = false,
            };
            // The truss is laid along X from the origin on the level.
            var place = new FermaService.Placement { Origin = XYZ.Zero, Direction = XYZ.BasisX, Level = level };

            Assert.Equal(Result.Succeeded, MetallFermaCommand.Run(doc, s, new List<FermaService.Placement> { place }, false, out string report));

            // parallel chords, 4 panels: 1 top, 1 bottom, 5 posts, 4 diagonals
            var members = doc.Elements.OfType<FamilyInstance>().Where(f => f.Symbol == angle).ToList();
            Assert.Equal(11, members.Count);
            Assert.Equal(5, members.Count(m => m.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString() == "Ф-1 С"));
            var bottom = members.Single(m => m.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString() == "Ф-1 НП");
            // The bottom chord runs the full 12000 mm span.
            Assert.Equal(Ft(12000), ((LocationCurve)bottom.Location).Curve.Length, 6);
            // 12 m × 6.89 kg/m
            Assert.Equal(82.68, bottom.LookupParameter("PELRAREL_FR_MASSA").AsDouble(), 2);
            // The truss settings are stored on its members and read back from any of them through
            // FermaStore.
            Assert.Equal("Ф-1", FermaStore.Read(bottom).Settings.Mark);
            // a gusset at each of the 10 nodes, a flange at each support
            var plates = doc.Elements.OfType<FamilyInstance>().Where(f => f.Symbol.FamilyName.StartsWith("ADSK_Лист")).ToList();
            // Five posts meeting two chords give 10 gussets.
            Assert.Equal(10, plates.Count(x => x.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString().StartsWith("Ф-1 Фасонка")));
            Assert.Equal(2, plates.Count(x => x.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString().StartsWith("Ф-1 Опорный фланец")));
            Assert.Contains("Ф-1", report);
        }

        /// <summary>A 30Б1 beam (h 300, b 150) along X from a 300×300 column's face, and the column.</summary>
        private static (FamilyInstance beam, FamilyInstance col) BeamOnColumn(Document doc)
        {
            // The column box is 300 × 300 and 3000 high. The beam axis runs from the column face
            // at x 150 to 6000, at z 2850, midway through the beam's 2700–3000 box.
            var col = SteelConnectionTests.Column(doc);
            col.BoundingBox = Box(-150, -150, 0, 150, 150, 3000);
            var beam = SteelConnectionTests.Framing(doc, new XYZ(Ft(150), 0, Ft(2850)), new XYZ(Ft(6000), 0, Ft(2850)));
            // h, b, s and t are in mm and are stored in feet by Type.
            beam.Symbol = Type(doc, "Двутавр", "30Б1", BuiltInCategory.OST_StructuralFraming, ("h", 300), ("b", 150), ("s", 6.5), ("t", 9));
            beam.BoundingBox = Box(150, -75, 2700, 6000, 75, 3000);
            return (beam, col);
        }

        [Fact]
        public void Seriya2440_PutsANodeOnTheColumnFaceAtTheBeamEnd_OnceOnly()
        {
            var doc = new Document("t");
            var (beam, _) = BeamOnColumn(doc);
            // The node family's type has three parameters zeroed. The node the command places must
            // end up on a type named after the beam profile, not on this one.
            var nodeType = Type(doc, S2440.FamCol, "Тип", BuiltInCategory.OST_GenericModel);
            foreach (var n in new[] { "Ребро_Толщина", "Планка_Толщина", "Болт_Количество" }) nodeType.AddParameter(n, StorageType.Double).Set(0.0);
            doc.AddElement(new ViewFamilyType { Name = "3D", ViewFamily = ViewFamily.ThreeDimensional });
            Autodesk.Revit.StandIn.Host.Preselect(doc, beam.Id);

            Assert.Equal(Result.Succeeded, MetallSeriya2440Command.Run(new UIDocument(doc)));
            var node = doc.Elements.OfType<FamilyInstance>().Single(S2440.IsNode);
            Assert.Equal("30Б1", node.Symbol.Name);
            // the new type takes the beam's bolts: web 300 − 2·9 − 20 = 262 mm gives a 170 mm span, two bolts
            Assert.Equal(2.0, node.Symbol.LookupParameter("Болт_Количество").AsDouble() * 304.8, 6);
            var at = ((LocationPoint)node.Location).Point;
            Assert.Equal(150, at.X * 304.8, 1);                     // the column face
            Assert.Equal(2850, at.Z * 304.8, 1);                    // mid-height of the 300 mm beam under its top
            // The host reference plane's name is built from the prefix, the beam's id and "_0".
            Assert.StartsWith(S2440.PlanePrefix + beam.Id.Value + "_0", ((ReferencePlane)node.Host).Name);

            // A second run on the same selection must still leave a single node.
            MetallSeriya2440Command.Run(new UIDocument(doc));
            Assert.Single(doc.Elements.OfType<FamilyInstance>().Where(S2440.IsNode));
        }

        [Fact]
        public void UzelChizma_MakesADimensionedSideSectionOfEachNodeType_AndPutsItOnASheet()
        {
            var doc = new Document("t");
            var (beam, _) = BeamOnColumn(doc);
            // A node type already named 30Б1 exists before the node is placed.
            Type(doc, S2440.FamCol, "30Б1", BuiltInCategory.OST_GenericModel);
            doc.AddElement(new ViewFamilyType { Name = "3D", ViewFamily = ViewFamily.ThreeDimensional });
            doc.AddElement(new ViewFamilyType { Name = "Разрез", ViewFamily = ViewFamily.Section });
            doc.AddElement(new TextNoteType { Name = "ADSK_Основной текст_2.5" });
            Autodesk.Revit.StandIn.Host.Preselect(doc, beam.Id);
            MetallSeriya2440Command.Run(new UIDocument(doc));
            // Host.Preselect is called again with no element ids before the drawing command runs.
            Autodesk.Revit.StandIn.Host.Preselect(doc);

            Assert.Equal(Result.Succeeded, MetallUzelChizmaCommand.Run(new UIDocument(doc)));
            var view = doc.Elements.OfType<ViewSection>().Single(v => v.Name == "Узел 1 — 30Б1");
            // The section is drawn at 1:10.
            Assert.Equal(10, view.Scale);
            // looking across the beam: right runs into the beam, up is up, the node face at x = 0
            Assert.True(view.RightDirection.IsAlmostEqualTo(XYZ.BasisX));
            Assert.True(view.UpDirection.IsAlmostEqualTo(XYZ.BasisZ));
            // The crop box starts 350 mm behind the node face.
            Assert.Equal(-350, view.CropBox.Min.X * 304.8, 1);
            var sheet = doc.Elements.OfType<ViewSheet>().Single(x => x.SheetNumber == "КМ-У1");
            Assert.Contains(doc.Elements.OfType<Viewport>(), v => v.SheetId == sheet.Id && v.ViewId == view.Id);
            Assert.Contains(doc.Elements.OfType<TextNote>(), n => n.OwnerViewId == sheet.Id && n.Text.StartsWith("Примечания"));
            // dimensioned on the reference lines: the plate's edges and bolt rows, then the node face, plate edge and beam end
            var dims = doc.Elements.OfType<Dimension>().Where(d => d.OwnerViewId == view.Id)
                .Select(d => string.Join(",", d.Segments.Cast<DimensionSegment>().Select(g => g.ValueString)));
            // Exactly two dimension strings in this order: 90 + 80 + 90 = 260 and 45 + 175 = 220.
            Assert.Equal(new[] { "90,80,90", "45,175" }, dims);
        }

        [Fact]
        public void Numbering_GivesEqualPartsOnePosition_PlatesFirst()
        {
            var doc = new Document("t");
            var r = ColumnBase(doc);
            Autodesk.Revit.StandIn.Host.Preselect(doc);
            string msg = "";

            Assert.Equal(Result.Succeeded, MetallNumberingCommand.Run(new UIDocument(doc), ref msg));
            // The DirectShape parts are the ones stored under the connection record's id.
            var parts = SteelStorage.Parts(doc, r.Id).OfType<DirectShape>().ToList();
            string Mark(Element e) => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString();
            // The single plate, whose comment starts with "Пл ", takes position 1.
            Assert.Equal("1", Mark(parts.Single(p => SteelBom.Comment(p).StartsWith("Пл "))));
            var ribs = parts.Where(p => SteelBom.Comment(p).StartsWith("Қовурға")).Select(Mark).Distinct().ToList();
            // Every rib shares one position, "2", so equal ribs are numbered once.
            Assert.Equal(new[] { "2" }, ribs);
        }

        [Fact]
        public void Schedule_ListsTheSteelPartsByMarkAndDescription_WithTheirCount()
        {
            var doc = new Document("t");
            ColumnBase(doc);
            Autodesk.Revit.StandIn.Host.Preselect(doc);
            string msg = "";

            Assert.Equal(Result.Succeeded, MetallScheduleCommand.Run(new UIDocument(doc), ref msg));
            // one schedule a category of the parts, the first one opened
            var all = doc.Elements.OfType<ViewSchedule>().Where(v => v.Name.StartsWith("PelraRel Металл — спецификация")).ToList();
            Assert.Contains(doc.ActiveView, all);
            // Schedules are not itemized, so equal parts fold into one row with a count.
            Assert.All(all, vs => Assert.False(vs.Definition.IsItemized));
            Assert.All(all, vs => Assert.Equal(ScheduleFilterType.EndsWith, vs.Definition.GetFilter(0).FilterType));
            var rows = all.SelectMany(vs =>
            {
                var body = vs.GetTableData().GetSectionData(SectionType.Body);
                // Each body row's columns 1 and 2 are joined with "|"; the rib row must have its
                // description in column 1 and the count 4 in column 2.
                return Enumerable.Range(body.FirstRowNumber, body.NumberOfRows).Select(i => body.GetCellText(i, 1) + "|" + body.GetCellText(i, 2));
            }).ToList();
            Assert.Contains(rows, x => x.StartsWith("Қовурға") && x.EndsWith("|4"));
        }

        /// <summary>A box solid with its six outward faces (areas and boundary loops), corners in mm.</summary>
        internal static Solid BoxSolid(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // P turns a point given in mm into feet.
            XYZ P(double x, double y, double z) => new XYZ(Ft(x), Ft(y), Ft(z));
            var faces = new List<Face>();
            void Face(XYZ o, XYZ a, XYZ b)
            {
                var f = new PlanarFace(o, a, b) { Area = a.GetLength() * b.GetLength() };
                var pts = new[] { o, o + a, o + a + b, o + b };
                var loop = new CurveLoop();
                for (int k = 0; k < 4; k++) loop.Append(Line.CreateBound(pts[k], pts[(k + 1) % 4]));
                f.AddLoop(loop);
                faces.Add(f);
            }
            XYZ dx = new XYZ(Ft(x1 - x0), 0, 0), dy = new XYZ(0, Ft(y1 - y0), 0), dz = new XYZ(0, 0, Ft(z1 - z0));
            XYZ lo = P(x0, y0, z0), hi = P(x1, y1, z1);
            // Each pair is ordered so that a × b points out of the box. For example, dy × dx
            // points down at the bottom, and (−dx) × (−dy) = dx × dy points up at the top.
            Face(lo, dy, dx); Face(hi, dx.Negate(), dy.Negate());        // bottom, top
            Face(lo, dx, dz); Face(hi, dz.Negate(), dx.Negate());        // y0 side, y1 side
            Face(lo, dz, dy); Face(hi, dy.Negate(), dz.Negate());        // x0 end, x1 end
            // The solid is built directly from the six faces, with its volume taken as the product
            // of the three edge lengths.
            return new Solid(faces, dx.GetLength() * dy.GetLength() * dz.GetLength());
        }

        [Fact]
        public void Qoplama_WritesSteelPaintAreaAndMass_AndConcreteAreaBelowTheLevel()
        {
            var doc = new Document("t");
            var level = Level.Create(doc, 0);
            var steel = doc.AddElement(new Material { Name = "Сталь С255" });
            var concrete = doc.AddElement(new Material { Name = "Бетон B25" });
            // A 2000 mm beam along X at z 3000, whose solid is 100 wide and 200 tall.
            var beam = SteelConnectionTests.Framing(doc, new XYZ(0, 0, Ft(3000)), new XYZ(Ft(2000), 0, Ft(3000)));
            beam.Geometry = new GeometryElement(new GeometryObject[] { BoxSolid(0, -50, 2900, 2000, 50, 3100) });
            beam.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM).Set(steel.Id);
            // A 2000 mm structural wall, 200 thick, running from −1000 to 2000 mm.
            var wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(Ft(2000), 0, 0)), level.Id, true);
            wall.Geometry = new GeometryElement(new GeometryObject[] { BoxSolid(0, -100, -1000, 2000, 100, 2000) });
            wall.BoundingBox = Box(0, -100, -1000, 2000, 100, 2000);
            wall.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM).Set(concrete.Id);
            // The run covers the whole model, uses the level at z 0 and leaves plates out.
            var s = new QoplamaSettings { WholeModel = true, LevelName = level.Name, IncludePlates = false };

            string report = MetallQoplamaCommand.Run(doc, s, null);

            double M2(Element e, string name) => UnitUtils.ConvertFromInternalUnits(e.LookupParameter(name).AsDouble(), UnitTypeId.SquareMeters);
            // 2 × (2·0.1 + 2·0.2 + 0.1·0.2) m²; primer 1×100 g + enamel 2×120 g a m²
            Assert.Equal(1.24, M2(beam, QoplamaService.PaintAreaParam), 3);
            // 100 + 2·120 = 340 g per m² = 0.34 kg per m², so the paint mass is 1.24 × 0.34 ≈ 0.42
            // kg.
            Assert.Equal(1.24 * 0.34, UnitUtils.ConvertFromInternalUnits(beam.LookupParameter(QoplamaService.PaintMassParam).AsDouble(), UnitTypeId.Kilograms), 3);
            // below z = 0: the outer long side 2×1, two ends 0.2×1, the bottom 2×0.2; not the inner side, not the top
            Assert.Equal(2.8, M2(wall, QoplamaService.WaterAreaParam), 3);
            Assert.False(beam.LookupParameter(QoplamaService.WaterAreaParam).HasValue);   // steel: no waterproofing
            Assert.Contains(doc.Elements.OfType<ViewSchedule>(), v => v.Name == QoplamaService.SteelScheduleName);
            Assert.Contains(doc.Elements.OfType<ViewSchedule>(), v => v.Name == QoplamaService.WaterScheduleName);
            // The report must carry the beam's 1.24 m² paint area.
            Assert.Contains("1.24", report);
        }
    }
}
