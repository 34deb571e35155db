/*
 * Runs the architecture room commands end to end on Document models built in code: room finishes,
 * room placement in wall circuits, apartment grouping and numbering, the key schedule of
 * indicators, door, window and curtain-wall marking with their schedules, and floor explication.
 * Each test builds its levels, walls, rooms, family types and instances with the Room, Box,
 * Symbol, Instance and Square helpers, giving sizes in metres or millimetres and converting them
 * to feet. It then calls the engine, service or RunForAgent entry point and checks the elements,
 * parameters and report text that are left behind. ApartmentRulesTests checks room-name
 * classification and the area sums of KvartiraInfo without any document.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PelraRel._09_Arxitektura.EshikJadvali;
using PelraRel._09_Arxitektura.Kvartira.Commands;
using PelraRel._09_Arxitektura.Kvartira.Models;
using PelraRel._09_Arxitektura.Kvartira.Services;
using PelraRel._09_Arxitektura.Models;
using PelraRel._09_Arxitektura.PolEksplikatsiya;
using PelraRel._09_Arxitektura.Services;
using PelraRel._09_Arxitektura.XonalarniJoylash.Models;
using PelraRel._09_Arxitektura.XonalarniJoylash.Services;
using Xunit;

namespace PelraRel.Tests.ArchitectureRooms
{
    /// <summary>One test a rooms button: each runs what its command runs after the licence check.</summary>
    public class ArchitectureRoomsJobTests
    {
        /// <summary>
        /// Feet per metre (about 3.2808): a length in metres times M gives feet, and an area in
        /// square metres times M * M gives square feet.
        /// </summary>
        private const double M = 1 / 0.3048;

        /// <summary>A room of w × d metres at the origin with its four boundary segments on walls.</summary>
        private static Room Room(Document doc, Level level, string name, double x0, double w, double d, List<Wall> walls = null)
        {
            // The four corners run counterclockwise from (x0, 0), so the room spans x0..x0+w along
            // X and 0..d along Y; with x0 = 4, w = 3 the corners are at 4 m and 7 m.
            var pts = new[] { new XYZ(x0 * M, 0, 0), new XYZ((x0 + w) * M, 0, 0), new XYZ((x0 + w) * M, d * M, 0), new XYZ(x0 * M, d * M, 0) };
            // Area, height and centre are set directly in feet, so later checks on area or ceiling
            // height can compare against w * d * M * M and 3 * M.
            var room = new Room
            {
                Name = name, LevelId = level.Id, Area = w * d * M * M, UnboundedHeight = 3 * M,
                Location = new LocationPoint(new XYZ((x0 + w / 2) * M, d / 2 * M, 0)),
                BoundingBox = new BoundingBoxXYZ { Min = pts[0], Max = pts[2] + new XYZ(0, 0, 3 * M) },
            };
            // The room is added before its boundary loop is filled, so the boundary belongs to the
            // element that is already in the document.
            doc.AddElement(room);
            // Segment i runs from corner i to corner (i+1) % 4, closing the loop back to the first
            // corner; when walls are given, segment i is bound to walls[i], so the list needs at
            // least four walls in the same order.
            room.BoundaryLoops.Add(Enumerable.Range(0, 4).Select(i => new BoundarySegment(Line.CreateBound(pts[i], pts[(i + 1) % 4]),
                walls != null ? walls[i].Id : ElementId.InvalidElementId)).ToList());
            return room;
        }

        /// <summary>
        /// Builds four 3 m high walls around a w × d rectangle whose corner is at the origin, and
        /// creates a new 0.2 m wall type on every call.
        /// </summary>
        private static List<Wall> Box(Document doc, Level level, double w, double d)
        {
            var pts = new[] { XYZ.Zero, new XYZ(w * M, 0, 0), new XYZ(w * M, d * M, 0), new XYZ(0, d * M, 0) };
            var type = doc.AddElement(new WallType { Name = "Девор 200", Width = 0.2 * M });
            // Wall i joins corner i to corner (i+1) % 4; 5 × 4 gives a closed ring that encloses
            // 20 m².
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

            // Only the room in SelectedRoomIds is processed, and both a floor and a ceiling are
            // requested with the types just added.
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
            // The floor outline comes from the room's single rectangular boundary loop, so it has
            // one loop of four curves.
            Assert.Equal(4, floor.Profile.Single().Count());
            Ceiling ceiling = doc.Elements.OfType<Ceiling>().Single();
            // The expected ceiling height is the room's 3 m UnboundedHeight in feet, compared to
            // six decimal places.
            Assert.Equal(3 * M, ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).AsDouble(), 6);
        }

        [Fact]
        public void RoomFinish_WithNoRoomChosen_MakesNothing()
        {
            var doc = new Document("finish");
            // With a default source and no selected room ids, the engine reports exactly one error
            // and creates no floor.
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
            // Level options are read from the document, all are selected, and they are given base
            // numbers before being copied into the settings; room numbering depends on those base
            // numbers.
            List<LevelPlanOption> levels = LevelPlanService.GetOptions(doc);
            levels.ForEach(l => l.Selected = true);
            FloorNumberResolver.AssignBaseNumbers(levels);
            // The tag type id is left invalid, yet the test still expects one tag in the level's
            // plan view.
            var settings = new RoomPlacementSettings { RoomTagTypeIdValue = ElementId.InvalidElementId.Value };
            settings.SelectedLevels.AddRange(levels);

            RoomPlacementResult r;
            r = XonalarniJoylashEngine.Run(new Autodesk.Revit.UI.UIDocument(doc), settings);

            Assert.Empty(r.Errors);
            Room room = doc.Elements.OfType<Room>().Single();
            // The 5 × 4 m wall ring yields one room of 20 m², checked in square feet.
            Assert.Equal(20 * M * M, room.Area, 6);
            Assert.False(string.IsNullOrEmpty(room.Number));
            RoomTag tag = doc.Elements.OfType<RoomTag>().Single();
            Assert.Equal(room.Id, tag.TaggedLocalRoomId);
            // The tag must sit in the plan view of the room's level, so the ViewPlan added above
            // with that LevelId is required.
            Assert.Equal(plan.Id, tag.OwnerViewId);
        }

        [Fact]
        public void RoomPlacement_PutsOneRoomInACircuitThatStillReadsEmptyAfterward()
        {
            var doc = new Document("rooms");
            Level level = Level.Create(doc, 0);
            var phase = doc.AddElement(new Phase { Name = "Новая конструкция" });
            var type = doc.AddElement(new WallType { Name = "Девор 200", Width = 0.2 * M });
            // an L-shaped ring: the room goes to its corners' average, outside the L, so the circuit still reads empty
            var pts = new[] { new XYZ(0, 0, 0), new XYZ(10 * M, 0, 0), new XYZ(10 * M, M, 0), new XYZ(M, M, 0), new XYZ(M, 10 * M, 0), new XYZ(0, 10 * M, 0) };
            // Six walls close the L-shaped ring: the arms are 1 m wide and 10 m long. The corners
            // average to about (3.67 m, 3.67 m), which lies in neither arm.
            for (int i = 0; i < 6; i++) Wall.Create(doc, Line.CreateBound(pts[i], pts[(i + 1) % 6]), type.Id, level.Id, 3 * M, 0, false, false);

            // Runs on a worker task so that a placement loop that never ends fails the test after
            // 10 seconds instead of hanging the run.
            var run = System.Threading.Tasks.Task.Run(() => RoomCreationService.CreateRoomsInEmptyCircuits(doc, level, phase));
            Assert.True(run.Wait(System.TimeSpan.FromSeconds(10)), "room placement did not end");
            // Exactly one room must be created even though the circuit still reads as empty after
            // the room is placed.
            Assert.Single(run.Result);
        }

        [Fact]
        public void Apartments_GroupRoomsJoinedByADoorAndCountLivingAndSummerArea()
        {
            var doc = new Document("apartments");
            Level level = Level.Create(doc, 0);
            // Three rooms side by side: living 4 × 4 = 16 m², kitchen 3 × 4 = 12 m², loggia 1 × 4
            // = 4 m².
            Room living = Room(doc, level, "Жилая комната", 0, 4, 4);
            Room kitchen = Room(doc, level, "Кухня", 4, 3, 4);
            Room loggia = Room(doc, level, "Лоджия", 7, 1, 4);
            // Each door links its FromRoom and ToRoom, so living–kitchen–loggia form one chain and
            // become one apartment.
            doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_Doors), FromRoom = living, ToRoom = kitchen });
            doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_Doors), FromRoom = kitchen, ToRoom = loggia });
            var service = new KvartiraService(doc);

            List<XonaInfo> rooms = service.CollectRooms(null);
            List<KvartiraInfo> apts = service.GroupAuto(rooms, out var nonResidential);
            // Numbering joins the prefix and the start value, giving "Кв.1" for the only
            // apartment.
            service.Number(apts, new KvartiraSettings { Prefix = "Кв.", Start = 1 });

            KvartiraInfo apt = Assert.Single(apts);
            Assert.Empty(nonResidential);
            Assert.Equal("Кв.1", apt.Number);
            // One living room gives the type "1К".
            Assert.Equal("1К", apt.Type);
            Assert.Equal(16, apt.Living, 2);
            // Area is living plus kitchen, 16 + 12 = 28; the loggia is left out.
            Assert.Equal(28, apt.Area, 2);
            // Total adds only 2 of the loggia's 4 m², so 28 + 2 = 30.
            Assert.Equal(30, apt.Total, 2);
        }

        [Fact]
        public void Tep_WritesTheIndicatorsIntoTheKeySchedule()
        {
            var doc = new Document("tep");
            Level level = Level.Create(doc, 0);
            // Room a, 4 × 5 = 20 m², is living space; room b, 3 × 5 = 15 m², is a stairwell and is
            // counted as common area.
            Room a = Room(doc, level, "Жилая комната", 0, 4, 5);
            Room b = Room(doc, level, "Лестничная клетка", 4, 3, 5);
            // The apartment parameters have to exist on the rooms before SetText and SetArea can
            // write to them, and they are created inside a transaction.
            using (var t = new Transaction(doc, "params")) { t.Start(); KvartiraParams.Ensure(doc, new List<string>()); t.Commit(); }
            KvartiraParams.SetText(a, KvartiraParams.KvNomer, "1");
            KvartiraParams.SetText(a, KvartiraParams.KvTuri, "1К");
            KvartiraParams.SetArea(a, KvartiraParams.KvYashash, 20);
            var created = new List<ElementId>();

            // Room a carries apartment number "1", type "1К" and living area 20, which is what the
            // indicators are built from.
            Assert.True(TepCommand.RunForAgent(doc, created, out string report));

            var vs = (ViewSchedule)doc.GetElement(created.Single());
            Assert.Equal(TepSchedule.Name, vs.Name);
            var body = vs.GetTableData().GetSectionData(SectionType.Body);
            // Row 0 of the body holds the four column headers.
            Assert.Equal(new[] { "№", "Наименование показателя", "Ед. изм.", "Значение" }, Enumerable.Range(0, body.NumberOfColumns).Select(c => body.GetCellText(0, c)));
            // Data rows start at 1; the one named "Количество квартир" must have the value "1" in
            // column 3.
            Assert.Contains(Enumerable.Range(1, body.LastRowNumber), r => body.GetCellText(r, 1) == "Количество квартир" && body.GetCellText(r, 3) == "1");
            // The schedule's elements are read as name → value pairs; ToDictionary requires each
            // indicator name to appear only once.
            var rows = new FilteredElementCollector(doc, vs.Id).WhereElementIsNotElementType().ToElements()
                .Where(e => e.LookupParameter(TepSchedule.PNomi) != null).OrderBy(e => e.Id.Value)
                .ToDictionary(e => e.LookupParameter(TepSchedule.PNomi).AsString(), e => e.LookupParameter(TepSchedule.PQiymat).AsString());
            Assert.Equal("1", rows["Количество квартир"]);
            Assert.Equal("в т.ч. 1К", rows.Keys.Single(k => k.StartsWith("в т.ч.")));
            // The expected text is formatted with the same ru-RU N2 format, so the test follows
            // that culture's separators instead of a hard-coded string.
            Assert.Equal((20.0).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")), rows["Жилая площадь квартир"]);
            // The stairwell's 15 m² is reported as common area.
            Assert.Equal((15.0).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")), rows["Площадь МОП"]);
            Assert.Contains("Количество квартир — 1", report);
        }

        [Fact]
        public void DoorMarks_GoByTypeLargestFirst()
        {
            // Sets static state shared by the whole process; it stays Door after this test.
            JadvalKind.Current = JadvalKind.Door;
            var doc = new Document("doors");
            Level level = Level.Create(doc, 0);
            var small = Symbol(doc, "ДГ 700", 700, 2100);
            var big = Symbol(doc, "ДГ 900", 900, 2100);
            // Two instances of the 700 type and one of the 900 type, so the marks must be ordered
            // by type and not by instance count.
            foreach (var s in new[] { small, big, small })
            {
                var fi = doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_Doors), LevelId = level.Id,
                    Geometry = new GeometryElement(new List<GeometryObject> { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { Square() }, XYZ.BasisZ, 1) }) });
                // Each instance takes its type id from the symbol, which gives the service
                // something to group by.
                fi.InitTypeId(s.Id);
            }
            var svc = new EshikService(doc);
            List<DoorInfo> doors = svc.Collect();
            var report = new List<string>();

            // Marks are written inside a transaction; the two empty lists and the report list are
            // passed straight to Apply.
            using (var t = new Transaction(doc, "marks")) { t.Start(); EshikMarking.Apply(doc, doors, "ДВ-", new List<string>(), new List<string>(), report); t.Commit(); }

            Assert.Equal(3, doors.Count);
            Assert.Equal("ДВ-1", big.LookupParameter(EshikMarking.Param).AsString());
            // Marks are set on the family types: the 900 mm type comes first as ДВ-1 and the 700
            // mm type second as ДВ-2.
            Assert.Equal("ДВ-2", small.LookupParameter(EshikMarking.Param).AsString());
        }

        [Fact]
        public void FloorExplication_GroupsRoomsByFloorFinishIntoTheSchedule()
        {
            var doc = new Document("floors");
            Level level = Level.Create(doc, 0);
            // Four 4 × 3 m rooms in a row, numbered 101 to 104, each with a floor-finish text;
            // 101, 103 and 104 share linoleum and 102 has porcelain stoneware.
            var rooms = new[] { "Линолеум", "Керамогранит", "Линолеум", "Линолеум" }.Select((finish, i) =>
            {
                Room r = Room(doc, level, "Хона", i * 4, 4, 3);
                r.Number = (101 + i).ToString();
                r.get_Parameter(BuiltInParameter.ROOM_FINISH_FLOOR).Set(finish);
                return r;
            }).ToList();
            var created = new List<ElementId>();

            Assert.True(PolEksplikatsiyaCommand.RunForAgent(doc, null, false, created, out string result));

            Assert.Contains(created, id => doc.GetElement(id) is ViewSchedule vs && vs.Name == PolSchedule.BaseName);
            // Every room of the linoleum group, 104 among them, gets type "1", and its room list
            // joins the numbers with ", ".
            Assert.Equal("1", rooms[3].LookupParameter(PolSchedule.Turi).AsString());
            Assert.Equal("101, 103, 104", rooms[0].LookupParameter(PolSchedule.Xonalar).AsString());
            Assert.Equal("2", rooms[1].LookupParameter(PolSchedule.Turi).AsString());
            Assert.Equal("Керамогранит", rooms[1].LookupParameter(PolSchedule.Tarkibi).AsString());
            // The summary opens with 4 rooms and 2 rows, one row per finish.
            Assert.StartsWith("4 та хона, 2 қатор", result);
        }

        [Fact]
        public void DoorSchedule_MarksTheDoorsAndPutsScheduleAndLegendOnASheet()
        {
            var doc = new Document("doors");
            Level level = Level.Create(doc, 0);
            var small = Symbol(doc, "ДГ 700", 700, 2100);
            var big = Symbol(doc, "ДГ 900", 900, 2100);
            foreach (var s in new[] { small, big, small }) Instance(doc, level, s);
            // A title block type whose family and type names match the EshikSheet constants, so a
            // sheet can be made.
            doc.AddElement(new FamilySymbol { Name = EshikSheet.TitleType, Family = doc.AddElement(new Family { Name = EshikSheet.TitleFamily }),
                Category = Category.GetCategory(doc, BuiltInCategory.OST_TitleBlocks) });
            var legends = doc.AddElement(new View { Name = "Легенда", ViewType = ViewType.Legend, Scale = 50 });
            var component = doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_LegendComponents), OwnerViewId = legends.Id,
                Location = new LocationPoint(XYZ.Zero) });
            // The legend component shows the 700 mm type; the test expects the new legend to show
            // both types.
            component.get_Parameter(BuiltInParameter.LEGEND_COMPONENT).Init(small.Id);
            component.get_Parameter(BuiltInParameter.LEGEND_COMPONENT_VIEW).Init(-7);
            var created = new List<ElementId>();

            // The two true flags ask for more than the schedule, and the test expects a legend and
            // a sheet among the created elements.
            Assert.True(EshikJadvaliCommand.RunForAgent(doc, JadvalKind.Door, "Д-", true, true, created, out string result));

            Assert.StartsWith("эшиклар: 3 та", result);
            Assert.Contains(created, id => doc.GetElement(id) is ViewSchedule vs && vs.Name == JadvalKind.Door.ScheduleName);
            View legend = created.Select(doc.GetElement).OfType<View>().Single(v => v.Name == JadvalKind.Door.LegendName);
            var shown = doc.Elements.Where(e => e.OwnerViewId == legend.Id && e.Category?.Id == new ElementId(BuiltInCategory.OST_LegendComponents))
                .Select(e => e.get_Parameter(BuiltInParameter.LEGEND_COMPONENT).AsElementId()).ToList();
            // The new legend shows one component per type, widest first: 900 then 700.
            Assert.Equal(new[] { big.Id, small.Id }, shown);
            ViewSheet sheet = created.Select(doc.GetElement).OfType<ViewSheet>().Single();
            Assert.Equal(JadvalKind.Door.SheetName, sheet.Name);
        }

        [Fact]
        public void WindowSchedule_SizesWindowsByTheWindowWidth()
        {
            var doc = new Document("windows");
            Level level = Level.Create(doc, 0);
            // Window symbols use the WINDOW_WIDTH and WINDOW_HEIGHT parameters, since Symbol only
            // uses the door parameters for the doors category.
            var narrow = Symbol(doc, "ОК 1200", 1200, 1500, BuiltInCategory.OST_Windows);
            var wide = Symbol(doc, "ОК 1800", 1800, 1500, BuiltInCategory.OST_Windows);
            Instance(doc, level, narrow);
            Instance(doc, level, wide);
            var created = new List<ElementId>();

            Assert.True(EshikJadvaliCommand.RunForAgent(doc, JadvalKind.Window, "ОК-", false, false, created, out string result));

            Assert.StartsWith("деразалар: 2 та", result);
            // Ordering is by window width: 1800 mm becomes ОК-1 and 1200 mm becomes ОК-2.
            Assert.Equal("ОК-1", wide.LookupParameter(EshikMarking.Param).AsString());
            Assert.Equal("ОК-2", narrow.LookupParameter(EshikMarking.Param).AsString());
            var vs = (ViewSchedule)doc.GetElement(created.Single());
            Assert.Equal(JadvalKind.Window.ScheduleName, vs.Name);
        }

        [Fact]
        public void CurtainSchedule_FillsBlankMarksByWallFunctionAndKeepsTheSetOnes()
        {
            var doc = new Document("curtain");
            Level level = Level.Create(doc, 0);
            // Both walls take this one exterior curtain type.
            var outer = doc.AddElement(new WallType { Name = "Витраж наружный", Kind = WallKind.Curtain, Function = WallFunction.Exterior });
            // Makes a 3 m curtain wall along X at height y and starts its mark from the argument,
            // with null stored as an empty string.
            Wall Curtain(double y, string mark)
            {
                Wall w = Wall.Create(doc, Line.CreateBound(new XYZ(0, y, 0), new XYZ(3 * M, y, 0)), outer.Id, level.Id, 3 * M, 0, false, false);
                w.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Init(mark ?? "");
                return w;
            }
            Wall set = Curtain(0, "ВН-7");
            Wall blank = Curtain(10, null);
            var created = new List<ElementId>();

            // No prefix is given; the blank mark is filled from the existing one.
            Assert.True(EshikJadvaliCommand.RunForAgent(doc, JadvalKind.Curtain, null, false, false, created, out string result));

            Assert.StartsWith("витражлар: 2 та", result);
            Assert.Equal("ВН-7", set.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
            // The blank wall shares the marked wall's type and function, so it takes ВН-7 and the
            // set mark is kept as it was.
            Assert.Equal("ВН-7", blank.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
            Assert.Equal(JadvalKind.Curtain.ScheduleName, ((ViewSchedule)doc.GetElement(created.Single())).Name);
        }

        /// <summary>
        /// Adds an instance of the symbol with the symbol's category and a 1 × 1 × 1 ft box as
        /// geometry, then gives it the symbol's type id.
        /// </summary>
        private static void Instance(Document doc, Level level, FamilySymbol s)
        {
            var fi = doc.AddElement(new FamilyInstance { Category = s.Category, LevelId = level.Id,
                Geometry = new GeometryElement(new List<GeometryObject> { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { Square() }, XYZ.BasisZ, 1) }) });
            fi.InitTypeId(s.Id);
        }

        /// <summary>
        /// Sizes in millimetres are divided by 304.8 to get feet. Any category other than doors
        /// uses the window width and height parameters. Every symbol gets a string parameter for
        /// the mark.
        /// </summary>
        private static FamilySymbol Symbol(Document doc, string name, int w, int h, BuiltInCategory cat = BuiltInCategory.OST_Doors)
        {
            var s = doc.AddElement(new FamilySymbol { Name = name, Category = Category.GetCategory(doc, cat) });
            bool door = cat == BuiltInCategory.OST_Doors;
            s.get_Parameter(door ? BuiltInParameter.DOOR_WIDTH : BuiltInParameter.WINDOW_WIDTH).Init(w / 304.8);
            s.get_Parameter(door ? BuiltInParameter.DOOR_HEIGHT : BuiltInParameter.WINDOW_HEIGHT).Init(h / 304.8);
            s.AddParameter(EshikMarking.Param, StorageType.String);
            return s;
        }

        /// <summary>
        /// A closed unit square in the XY plane with its corners in counterclockwise order; each
        /// edge ends where the next one starts.
        /// </summary>
        private static CurveLoop Square() => CurveLoop.Create(new List<Curve>
        {
            Line.CreateBound(XYZ.Zero, XYZ.BasisX), Line.CreateBound(XYZ.BasisX, new XYZ(1, 1, 0)),
            Line.CreateBound(new XYZ(1, 1, 0), XYZ.BasisY), Line.CreateBound(XYZ.BasisY, XYZ.Zero),
        });
    }

    /// <summary>
    /// Checks how room names are classified and how KvartiraInfo sums living, useful and total
    /// area.
    /// </summary>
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

        /// <summary>
        /// Living 18 + 12 = 30 and auxiliary 10 make up Area 40; the balcony's 5 m² and the
        /// veranda's 4 m² add only 5.5 m² together to reach the total of 45.5.
        /// </summary>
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
