using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PelraRel._09_Arxitektura.EshikJadvali;
using PelraRel._09_Arxitektura.Kvartira.Commands;
using PelraRel._09_Arxitektura.Kvartira.Models;
using PelraRel._09_Arxitektura.Kvartira.Services;
using PelraRel._09_Arxitektura.Models;
using PelraRel._09_Arxitektura.Services;
using PelraRel._09_Arxitektura.XonalarniJoylash.Models;
using PelraRel._09_Arxitektura.XonalarniJoylash.Services;
using Xunit;

namespace PelraRel.Tests.ArchitectureRooms
{
    /// <summary>One test a rooms button: each runs what its command runs after the licence check.</summary>
    public class ArchitectureRoomsJobTests
    {
        private const double M = 1 / 0.3048;

        /// <summary>A room of w × d metres at the origin with its four boundary segments on walls.</summary>
        private static Room Room(Document doc, Level level, string name, double x0, double w, double d, List<Wall> walls = null)
        {
            var pts = new[] { new XYZ(x0 * M, 0, 0), new XYZ((x0 + w) * M, 0, 0), new XYZ((x0 + w) * M, d * M, 0), new XYZ(x0 * M, d * M, 0) };
            var room = new Room
            {
                Name = name, LevelId = level.Id, Area = w * d * M * M, UnboundedHeight = 3 * M,
                Location = new LocationPoint(new XYZ((x0 + w / 2) * M, d / 2 * M, 0)),
                BoundingBox = new BoundingBoxXYZ { Min = pts[0], Max = pts[2] + new XYZ(0, 0, 3 * M) },
            };
            doc.AddElement(room);
            room.BoundaryLoops.Add(Enumerable.Range(0, 4).Select(i => new BoundarySegment(Line.CreateBound(pts[i], pts[(i + 1) % 4]),
                walls != null ? walls[i].Id : ElementId.InvalidElementId)).ToList());
            return room;
        }

        private static List<Wall> Box(Document doc, Level level, double w, double d)
        {
            var pts = new[] { XYZ.Zero, new XYZ(w * M, 0, 0), new XYZ(w * M, d * M, 0), new XYZ(0, d * M, 0) };
            var type = doc.AddElement(new WallType { Name = "Девор 200", Width = 0.2 * M });
            return Enumerable.Range(0, 4).Select(i => Wall.Create(doc, Line.CreateBound(pts[i], pts[(i + 1) % 4]), type.Id, level.Id, 3 * M, 0, false, false)).ToList();
        }

        [Fact]
        public void RoomFinish_MakesTheFloorAndCeilingOfTheChosenRoom()
        {
            var doc = new Document("finish");
            Level level = Level.Create(doc, 0);
            Room room = Room(doc, level, "Хона", 0, 4, 3);
            var floorType = doc.AddElement(new FloorType { Name = "Пол 50" });
            var ceilingType = doc.AddElement(new CeilingType { Name = "Потолок" });

            RoomFinishResult r = new RoomFinishEngine(doc).Execute(new RoomFinishSettings
            {
                Source = new RoomSourceOption { SourceType = RoomSourceType.ActiveModel },
                SelectedRoomIds = { room.Id },
                CreateFloor = true, FloorTypeId = floorType.Id,
                CreateCeiling = true, CeilingTypeId = ceilingType.Id,
            });

            Assert.Empty(r.Errors);
            Assert.Equal(1, r.RoomsProcessed);
            Floor floor = doc.Elements.OfType<Floor>().Single();
            Assert.Equal(floorType.Id, floor.GetTypeId());
            Assert.Equal(4, floor.Profile.Single().Count());
            Ceiling ceiling = doc.Elements.OfType<Ceiling>().Single();
            Assert.Equal(3 * M, ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).AsDouble(), 6);
        }

        [Fact]
        public void RoomFinish_WithNoRoomChosen_MakesNothing()
        {
            var doc = new Document("finish");
            RoomFinishResult r = new RoomFinishEngine(doc).Execute(new RoomFinishSettings { Source = new RoomSourceOption() });
            Assert.Single(r.Errors);
            Assert.Empty(doc.Elements.OfType<Floor>());
        }

        [Fact]
        public void RoomPlacement_PutsANumberedTaggedRoomInTheEmptyCircuit()
        {
            var doc = new Document("rooms");
            Level level = Level.Create(doc, 0);
            level.Name = "1 этаж";
            doc.AddElement(new Phase { Name = "Новая конструкция" });
            var plan = doc.AddElement(new ViewPlan { LevelId = level.Id, Name = "План 1 этажа" });
            doc.AddElement(new RoomTagType { Name = "Марка помещения" });
            Box(doc, level, 5, 4);
            List<LevelPlanOption> levels = LevelPlanService.GetOptions(doc);
            levels.ForEach(l => l.Selected = true);
            FloorNumberResolver.AssignBaseNumbers(levels);
            var settings = new RoomPlacementSettings { RoomTagTypeIdValue = ElementId.InvalidElementId.Value };
            settings.SelectedLevels.AddRange(levels);

            RoomPlacementResult r;
            r = XonalarniJoylashEngine.Run(new Autodesk.Revit.UI.UIDocument(doc), settings);

            Assert.Empty(r.Errors);
            Room room = doc.Elements.OfType<Room>().Single();
            Assert.Equal(20 * M * M, room.Area, 6);
            Assert.False(string.IsNullOrEmpty(room.Number));
            RoomTag tag = doc.Elements.OfType<RoomTag>().Single();
            Assert.Equal(room.Id, tag.TaggedLocalRoomId);
            Assert.Equal(plan.Id, tag.OwnerViewId);
        }

        [Fact]
        public void Apartments_GroupRoomsJoinedByADoorAndCountLivingAndSummerArea()
        {
            var doc = new Document("apartments");
            Level level = Level.Create(doc, 0);
            Room living = Room(doc, level, "Жилая комната", 0, 4, 4);
            Room kitchen = Room(doc, level, "Кухня", 4, 3, 4);
            Room loggia = Room(doc, level, "Лоджия", 7, 1, 4);
            doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_Doors), FromRoom = living, ToRoom = kitchen });
            doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_Doors), FromRoom = kitchen, ToRoom = loggia });
            var service = new KvartiraService(doc);

            List<XonaInfo> rooms = service.CollectRooms(null);
            List<KvartiraInfo> apts = service.GroupAuto(rooms, out var nonResidential);
            service.Number(apts, new KvartiraSettings { Prefix = "Кв.", Start = 1 });

            KvartiraInfo apt = Assert.Single(apts);
            Assert.Empty(nonResidential);
            Assert.Equal("Кв.1", apt.Number);
            Assert.Equal("1К", apt.Type);
            Assert.Equal(16, apt.Living, 2);
            Assert.Equal(28, apt.Area, 2);
            Assert.Equal(30, apt.Total, 2);
        }

        [Fact]
        public void Tep_WritesTheIndicatorsIntoTheKeySchedule()
        {
            var doc = new Document("tep");
            Level level = Level.Create(doc, 0);
            Room a = Room(doc, level, "Жилая комната", 0, 4, 5);
            Room b = Room(doc, level, "Лестничная клетка", 4, 3, 5);
            using (var t = new Transaction(doc, "params")) { t.Start(); KvartiraParams.Ensure(doc, new List<string>()); t.Commit(); }
            KvartiraParams.SetText(a, KvartiraParams.KvNomer, "1");
            KvartiraParams.SetText(a, KvartiraParams.KvTuri, "1К");
            KvartiraParams.SetArea(a, KvartiraParams.KvYashash, 20);
            var created = new List<ElementId>();

            Assert.True(TepCommand.RunForAgent(doc, created, out string report));

            var vs = (ViewSchedule)doc.GetElement(created.Single());
            Assert.Equal(TepSchedule.Name, vs.Name);
            var rows = new FilteredElementCollector(doc, vs.Id).WhereElementIsNotElementType().ToElements()
                .Where(e => e.LookupParameter(TepSchedule.PNomi) != null).OrderBy(e => e.Id.Value)
                .ToDictionary(e => e.LookupParameter(TepSchedule.PNomi).AsString(), e => e.LookupParameter(TepSchedule.PQiymat).AsString());
            Assert.Equal("1", rows["Количество квартир"]);
            Assert.Equal("в т.ч. 1К", rows.Keys.Single(k => k.StartsWith("в т.ч.")));
            Assert.Equal((20.0).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")), rows["Жилая площадь квартир"]);
            Assert.Equal((15.0).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")), rows["Площадь МОП"]);
            Assert.Contains("Количество квартир — 1", report);
        }

        [Fact]
        public void DoorMarks_GoByTypeLargestFirst()
        {
            JadvalKind.Current = JadvalKind.Door;
            var doc = new Document("doors");
            Level level = Level.Create(doc, 0);
            var small = Symbol(doc, "ДГ 700", 700, 2100);
            var big = Symbol(doc, "ДГ 900", 900, 2100);
            foreach (var s in new[] { small, big, small })
            {
                var fi = doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_Doors), LevelId = level.Id,
                    Geometry = new GeometryElement(new List<GeometryObject> { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { Square() }, XYZ.BasisZ, 1) }) });
                fi.InitTypeId(s.Id);
            }
            var svc = new EshikService(doc);
            List<DoorInfo> doors = svc.Collect();
            var report = new List<string>();

            using (var t = new Transaction(doc, "marks")) { t.Start(); EshikMarking.Apply(doc, doors, "ДВ-", new List<string>(), new List<string>(), report); t.Commit(); }

            Assert.Equal(3, doors.Count);
            Assert.Equal("ДВ-1", big.LookupParameter(EshikMarking.Param).AsString());
            Assert.Equal("ДВ-2", small.LookupParameter(EshikMarking.Param).AsString());
        }

        private static FamilySymbol Symbol(Document doc, string name, int w, int h)
        {
            var s = doc.AddElement(new FamilySymbol { Name = name, Category = Category.GetCategory(doc, BuiltInCategory.OST_Doors) });
            s.get_Parameter(BuiltInParameter.DOOR_WIDTH).Init(w / 304.8);
            s.get_Parameter(BuiltInParameter.DOOR_HEIGHT).Init(h / 304.8);
            s.AddParameter(EshikMarking.Param, StorageType.String);
            return s;
        }

        private static CurveLoop Square() => CurveLoop.Create(new List<Curve>
        {
            Line.CreateBound(XYZ.Zero, XYZ.BasisX), Line.CreateBound(XYZ.BasisX, new XYZ(1, 1, 0)),
            Line.CreateBound(new XYZ(1, 1, 0), XYZ.BasisY), Line.CreateBound(XYZ.BasisY, XYZ.Zero),
        });
    }

    public class ApartmentRulesTests
    {
        [Theory]
        [InlineData("Жилая комната", XonaToifa.Yashash)]
        [InlineData("Спальня", XonaToifa.Yashash)]
        [InlineData("Кухня-столовая", XonaToifa.Yordamchi)]
        [InlineData("Лоджия", XonaToifa.Lodjiya)]
        [InlineData("Балкон", XonaToifa.Balkon)]
        [InlineData("Лестничная клетка", XonaToifa.Mop)]
        [InlineData("Офис", XonaToifa.Notarar)]
        public void RoomName_GivesItsKind(string name, XonaToifa kind) => Assert.Equal(kind, XonaClassifier.ClassifyName(name));

        [Fact]
        public void SummerRooms_CountInTotalWithTheirFactorOnly()
        {
            var apt = new KvartiraInfo
            {
                Rooms =
                {
                    new XonaInfo { Toifa = XonaToifa.Yashash, AreaM2 = 18 }, new XonaInfo { Toifa = XonaToifa.Yashash, AreaM2 = 12 },
                    new XonaInfo { Toifa = XonaToifa.Yordamchi, AreaM2 = 10 }, new XonaInfo { Toifa = XonaToifa.Balkon, AreaM2 = 5 },
                    new XonaInfo { Toifa = XonaToifa.Veranda, AreaM2 = 4 },
                },
            };
            Assert.Equal("2К", apt.Type);
            Assert.Equal(30, apt.Living);
            Assert.Equal(40, apt.Area);
            Assert.Equal(45.5, apt.Total);
        }
    }
}
