/*
 * Runs more document commands the way the commands run them and checks their output. These cover
 * drawing and lintel lists, room opening areas, rebar position numbering, VRS column hiding, the
 * steel tally, VRS totals, the per-metre beam specification and shared sheet helpers. Bars are one
 * straight curve of a length in feet, carrying extra text parameters given as name/value pairs.
 * RebarSchedule turns those parameter names into columns headed by the same names, so each test
 * controls exactly what the cells show. Body reads a schedule back as text rows with the headings
 * first.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Spec1pm;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VedomostChertezhey;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VedomostPeremychek;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VrsCheck;
using PelraRel._05_Loyihaviy_hujjatlar.Jadvallar.Pozitsiyalash;
using PelraRel._05_Loyihaviy_hujjatlar.Jadvallar.VRS;
using PelraRel._05_Loyihaviy_hujjatlar.Jadvallar.Xona_otdelkasi.Services;
using Xunit;

namespace PelraRel.Tests.Documents
{
    /// <summary>The drawing and lintel lists, room finish, rebar positions, VRS columns and the steel tally, each as its command runs it.</summary>
    public class SheetAndRebarJobTests
    {
        private static ViewSheet Sheet(Document doc, string number, string name)
        {
            var s = ViewSheet.Create(doc, ElementId.InvalidElementId);
            s.SheetNumber = number; s.Name = name;
            return s;
        }

        private static List<List<string>> Body(ViewSchedule vs)
        {
            var body = vs.GetTableData().GetSectionData(SectionType.Body);
            return Enumerable.Range(body.FirstRowNumber, body.NumberOfRows)
                .Select(r => Enumerable.Range(0, body.NumberOfColumns).Select(c => body.GetCellText(r, c)).ToList()).ToList();
        }

        /// <summary>
        /// Pairs are read two at a time, so a trailing name without a value is ignored; each pair
        /// becomes a string parameter set to its value.
        /// </summary>
        private static Rebar Bar(Document doc, RebarBarType type, Element host, double lengthFt, params string[] textParams)
        {
            var r = Rebar.CreateFromCurves(doc, RebarStyle.Standard, type, null, null, host, XYZ.BasisZ,
                new List<Curve> { Line.CreateBound(XYZ.Zero, new XYZ(lengthFt, 0, 0)) },
                RebarTerminationOrientation.Left, RebarTerminationOrientation.Left, true, true);
            for (int i = 0; i + 1 < textParams.Length; i += 2)
                r.AddParameter(textParams[i], StorageType.String).Set(textParams[i + 1]);
            return r;
        }

        /// <summary>
        /// Each column is the first schedulable field whose name equals the given text; First
        /// throws if no bar parameter of that name was added.
        /// </summary>
        private static ViewSchedule RebarSchedule(Document doc, params string[] columns)
        {
            var vs = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Rebar));
            foreach (string c in columns)
                vs.Definition.AddField(vs.Definition.GetSchedulableFields().First(f => f.GetName(doc) == c)).ColumnHeading = c;
            return vs;
        }

        [Fact]
        public void VedChertezh_ListsOnlyThePrefixsSheetsInNaturalOrder_UnderTheTitle_OnTheChosenSheet()
        {
            var doc = new Document("t");
            // АР-10 is created before АР-2, and the target sheet АР-1 comes last. The expected
            // АР-1, АР-2, АР-10 therefore shows natural sorting, and КЖ-1 has another prefix and
            // is left out.
            Sheet(doc, "АР-10", "Фасад"); Sheet(doc, "АР-2", "План"); Sheet(doc, "КЖ-1", "Плита");
            var on = Sheet(doc, "АР-1", "Общие данные");
            var s = new VedChertezhSettings { NumberPrefix = "АР", NoteParam = "", Title = "Ведомость", ScheduleName = "Ведомость" };

            // Build places the schedule on the passed sheet and reports that through placed.
            var vs = VedChertezhCommand.Build(doc, s, on, new List<string>(), out bool placed);

            var rows = Body(vs);
            Assert.Equal(new[] { "Лист", "Наименование" }, rows[0]);
            Assert.Equal(new[] { "АР-1", "АР-2", "АР-10" }, rows.Skip(1).Select(r => r[0]));
            Assert.Equal("Ведомость", vs.GetCellText(SectionType.Header, 0, 0));
            Assert.True(placed);
            Assert.Contains(doc.Elements.OfType<ScheduleSheetInstance>(), i => i.ScheduleId == vs.Id && i.OwnerViewId == on.Id);
        }

        [Fact]
        public void VedPeremychek_GroupsLintelsByMarkAndType_CountsThem_AndLeavesOtherFamiliesOut()
        {
            var doc = new Document("t");
            var cat = Category.GetCategory(doc, BuiltInCategory.OST_StructuralFraming);
            var fam = doc.AddElement(new Family { Name = "Перемычка ПБ" });
            var other = doc.AddElement(new Family { Name = "Балка" });
            // Only the family whose name holds the keyword, matched regardless of letter case,
            // counts as a lintel. The Балка beam is left out although it shares the category.
            var pb = doc.AddElement(new FamilySymbol { Name = "2ПБ10", Family = fam, Category = cat });
            pb.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK).Init("ПР-1");
            var beam = doc.AddElement(new FamilySymbol { Name = "Б1", Family = other, Category = cat });
            foreach (var sym in new[] { pb, pb, pb, beam })
                doc.AddElement(new FamilyInstance { Category = cat }).InitTypeId(sym.Id);

            // Three lintels of one type and mark fall into one row: mark in column 0, family and
            // type in column 2, count in column 3.
            var vs = VedPeremychekCommand.Build(doc, new VedPeremychekSettings { Keyword = "перемыч", ScheduleName = "Перемычки" }, new List<string>());

            var rows = Body(vs);
            Assert.Equal(2, rows.Count);                          // headings + one group
            Assert.Equal("ПР-1", rows[1][0]);
            Assert.Equal("Перемычка ПБ: 2ПБ10", rows[1][2]);
            Assert.Equal("3", rows[1][3]);
            // In an empty document RunForAgent still returns true and reports that nothing was
            // found instead of making a schedule.
            Assert.True(VedPeremychekCommand.RunForAgent(new Document("e"), null, new List<ElementId>(), out string none));
            Assert.Contains("топилмади", none);                  // nothing modelled: no schedule is made
        }

        [Fact]
        public void RoomFinish_WritesEachRoomsDoorAndWindowArea_AndAMissingParameterStopsTheRun()
        {
            var doc = new Document("t");
            // Each room gets the opening-area parameter the writer fills. A room added without it
            // makes Write return an error naming the parameter instead of null.
            Room Room(string number) { var r = doc.AddElement(new Room { Number = number, Area = 20 }); r.AddParameter("ADSK_Площадь проемов", StorageType.Double); return r; }
            // Width and height are set on the symbol, so the area comes from the opening's type;
            // FromRoom ties the opening to the room it counts for.
            FamilyInstance Opening(BuiltInCategory c, Room from, double w, double h)
            {
                var sym = doc.AddElement(new FamilySymbol { Name = w + "x" + h });
                sym.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM).Init(w);
                sym.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM).Init(h);
                var fi = doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, c), FromRoom = from });
                fi.InitTypeId(sym.Id);
                return fi;
            }
            var a = Room("101"); var b = Room("102");
            Opening(BuiltInCategory.OST_Doors, a, 3, 7);
            Opening(BuiltInCategory.OST_Windows, b, 4, 5);
            var calc = new OpeningAreaCalculator(doc);
            var writer = new ParameterWriter();

            foreach (var info in new RoomCollector(doc).Collect())
            {
                // Calculate fills the opening area on the collected info, then Write stores it on
                // the room and returns null on success.
                calc.Calculate(info);
                Assert.Null(writer.Write(info));
            }
            Assert.Equal(21, a.LookupParameter("ADSK_Площадь проемов").AsDouble(), 6);   // 3×7 ft², the door only
            // Windows count too: room 102 gets its 4 by 5 ft window, 20 ft².
            Assert.Equal(20, b.LookupParameter("ADSK_Площадь проемов").AsDouble(), 6);

            var bare = doc.AddElement(new Room { Number = "103", Area = 5 });
            var bareInfo = new RoomCollector(doc).Collect().Single(i => i.Room == bare);
            Assert.Contains("ADSK_Площадь проемов", writer.Write(bareInfo));
        }

        [Fact]
        public void RebarPosition_NumbersRowsPerPrefixFromTheStart_MatchingBarsByUnitMass_DetailsStayUnnumbered()
        {
            var doc = new Document("t");
            var host = doc.AddElement(new Wall());
            RebarBarType Type(double mm) => doc.AddElement(new RebarBarType { Name = mm.ToString(), BarNominalDiameter = mm / 304.8 });
            const string pos = "ADSK_Позиция";
            // Numbering starts at 5 separately for each prefix. The unprefixed bar gets 5, the two
            // Г bars get Г5 and Г6, and the Д bar keeps an empty position.
            var b1 = Bar(doc, Type(12), host, 3, "Префикс", "", "Ø", "12", "Масса", "0,888", "Сони", "4", pos, "");
            var b2 = Bar(doc, Type(16), host, 3, "Префикс", "Г", "Ø", "16", "Масса", "1,58", "Сони", "2", pos, "");
            var b3 = Bar(doc, Type(12), host, 3, "Префикс", "Г", "Ø", "12", "Масса", "0,888", "Сони", "6", pos, "");
            var b4 = Bar(doc, Type(10), host, 3, "Префикс", "Д", "Ø", "10", "Масса", "0,617", "Сони", "1", pos, "");
            var vs = RebarSchedule(doc, "Префикс", "Ø", "Масса", "Сони");

            string message = null;
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, new PositionService(doc, vs, 5).Execute(ref message));

            Assert.Equal(new[] { "5", "Г5", "Г6", "" }, new[] { b1, b2, b3, b4 }.Select(b => b.LookupParameter(pos).AsString()));
        }

        [Fact]
        public void VrsColumns_HidesADiameterColumnWithOnlyZeros_AndShowsItAgainOnceItHoldsSteel()
        {
            var doc = new Document("t");
            var host = doc.AddElement(new Wall());
            var t12 = doc.AddElement(new RebarBarType { Name = "12", BarNominalDiameter = 12 / 304.8 });
            // For this bar the Ø16 column holds only 0,00, while Ø12 holds steel.
            var bar = Bar(doc, t12, host, 3, "Марка", "К-1", "Ø12", "8,9", "Ø16", "0,00", "Итого", "8,9");
            var vs = RebarSchedule(doc, "Марка", "Ø12", "Ø16", "Итого");
            var analyzer = new VrsScheduleAnalyzer();
            Assert.True(analyzer.IsVrsSchedule(vs));
            Assert.False(analyzer.IsVrsSchedule(RebarSchedule(doc, "Марка", "Ø12")));   // one matching column is not enough

            // Optimize hides a diameter column whose cells are all zero and reports how many it
            // hid; the body then shows only the remaining headings.
            var first = new VrsColumnOptimizerService(doc, vs).Optimize();
            Assert.Equal(1, first.HiddenCount);
            Assert.Equal(new[] { "Марка", "Ø12", "Итого" }, Body(vs)[0]);

            // Once the Ø16 value is non-zero, a fresh optimizer run hides nothing and the column
            // shows again, so hiding is undone rather than kept.
            bar.LookupParameter("Ø16").Set("3");
            Assert.Equal(0, new VrsColumnOptimizerService(doc, vs).Optimize().HiddenCount);
            Assert.Equal(new[] { "Марка", "Ø12", "Ø16", "Итого" }, Body(vs)[0]);
        }

        [Fact]
        public void SteelTally_SumsKgByMarkClassAndDiameter_FromTheBarsLength_MarkFromTheHostWhenTheBarHasNone()
        {
            var doc = new Document("t");
            var col = doc.AddElement(new Wall());
            col.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Init("К-1");
            // The class is read from the type name: 12 A500 stays A500, and 8 A-I reads as A240.
            var a500 = doc.AddElement(new RebarBarType { Name = "12 A500", BarNominalDiameter = 12.02 / 304.8 });
            var a240 = doc.AddElement(new RebarBarType { Name = "8 A-I", BarNominalDiameter = 8 / 304.8 });
            // Lengths are metres turned into feet, so the two A500 bars add up to 10 + 5 = 15 m.
            Bar(doc, a500, col, 10 / 0.3048);
            Bar(doc, a500, col, 5 / 0.3048);
            Bar(doc, a240, col, 10 / 0.3048, "ADSK_Марка", "к-1");   // the bar's own mark wins over the host's

            // Rows are keyed as mark|class|diameter; the bars without a mark of their own take the
            // host wall's К-1.
            var tally = SteelTally.Collect(doc, doc.Elements.OfType<Rebar>());

            var row = tally.Rows["К-1|A500|12"];                   // 12.02 mm snaps to 12
            Assert.Equal(15, row.LengthM, 6);
            // Mass is length times 0.00617·d² kg/m: 15 × 0.00617 × 144 ≈ 13.33 kg for Ø12, and 10
            // × 0.00617 × 64 ≈ 3.95 kg for Ø8.
            Assert.Equal(15 * 0.00617 * 144, row.Kg, 6);
            Assert.Equal(10 * 0.00617 * 64, tally.Rows["к-1|A240|8"].Kg, 6);
            // The Ø8 row keeps the bar's lowercase к-1 in its key, but KgByMark merges it with
            // К-1.
            Assert.Equal(row.Kg + 10 * 0.00617 * 64, tally.KgByMark()["К-1"], 6);   // one mark, whatever its case
        }

        [Fact]
        public void VrsCheck_ReadsEachMarksTotal_SummingRepeatedMarks_AndSkipsTheTotalRow()
        {
            var doc = new Document("t");
            var host = doc.AddElement(new Wall());
            var t12 = doc.AddElement(new RebarBarType { Name = "12", BarNominalDiameter = 12 / 304.8 });
            // The two К-1 rows of 8.9 and 1.1 must add up to 10; the third row's mark is the total
            // label, and that row must be left out.
            Bar(doc, t12, host, 3, "Марка", "К-1", "Ø12", "8,9", "Итого", "8,9");
            Bar(doc, t12, host, 3, "Марка", "К-1", "Ø12", "1,1", "Итого", "1,1");
            Bar(doc, t12, host, 3, "Марка", "Итого", "Ø12", "10", "Итого", "10");
            var vs = RebarSchedule(doc, "Марка", "Ø12", "Итого");

            // Totals come back per schedule, keyed by mark, and are found under lowercase к-1
            // although the bars say К-1.
            var totals = VrsCheckCommand.ReadAllTotals(doc, new List<ViewSchedule> { vs })[vs.Id];

            Assert.Equal(10, totals["к-1"], 6);
            Assert.Single(totals);
            Assert.False(doc.IsModifiable);   // the reading transaction is rolled back
        }

        [Fact]
        public void Spec1pm_MarksTheTypesBeams_AndSchedulesTheirBarsPerMetre()
        {
            var doc = new Document("t");
            var cat = Category.GetCategory(doc, BuiltInCategory.OST_StructuralFraming);
            var type = doc.AddElement(new FamilySymbol { Name = "300x400", Category = cat });
            var t12 = doc.AddElement(new RebarBarType { Name = "12 A500", BarNominalDiameter = 12 / 304.8 });
            // Each beam lies along X for the given metres and gets four bars of its own length.
            // The two beams therefore add up to 3 + 6 = 9 m, with a mean bar of 4.5 m.
            FamilyInstance Beam(double m)
            {
                var b = doc.AddElement(new FamilyInstance { Category = cat, Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(m / 0.3048, 0, 0))) });
                b.InitTypeId(type.Id);
                for (int i = 0; i < 4; i++) Bar(doc, t12, b, m / 0.3048);
                return b;
            }
            var a = Beam(3); var b2 = Beam(6);

            // RunForAgent is given only beam a, yet both beams of its type end up with mark Б1.
            bool ok = Spec1pmCommand.RunForAgent(new Autodesk.Revit.UI.UIDocument(doc), a, "Б1", "Балка", false, out string result);

            Assert.True(ok, result);
            Assert.Equal(new[] { "Б1", "Б1" }, new[] { a, b2 }.Select(Spec1pmCalc.MarkOf));
            var spec = doc.Elements.OfType<ViewSchedule>().Single(v => v.Name == Spec1pmSchedule.SpecName);
            var rows = Body(spec);
            // The group title carries the total length, 9.0 п.м. In the bar row, 1140 mm of Ø12 at
            // about 0.888 kg/m is 1.01 kg, and four bars a metre give 4.04 kg.
            Assert.Contains(rows, r => r[2] == "Балка Б1 (всего 9.0 п.м)");
            // 4 bars a metre, each 1 m plus its share of a lap over the 4.5 m mean bar, rounded up to 10 mm
            Assert.Contains(rows, r => r.Take(6).SequenceEqual(new[] { "1", "ГОСТ 34028-2016", "Ø12A500C,  L= 1140", "4", "1.01", "4.04" }));
            // The result text sums up the mark with its beam count and total metres.
            Assert.Contains("Б1 — 2 та, 9.00 п.м", result);
        }

        /// <summary>What PDF export, the stamp, view align, find/replace and sheets-from-list rest on (their own steps are inside Execute).</summary>
        [Fact]
        public void SheetRules_NaturalOrderWithoutPlaceholders_SectionFromTheTitleBlock_TextWrittenByStorageType()
        {
            var doc = new Document("t");
            // The placeholder sheet А-1 is dropped, and А-2 comes before А-10 in natural order.
            Sheet(doc, "А-10", "b"); var a2 = Sheet(doc, "А-2", "a"); Sheet(doc, "А-1", "p").IsPlaceholder = true;
            Assert.Equal(new[] { "А-2", "А-10" }, HujjatRevitHelper.GetSheets(doc).Select(x => x.SheetNumber));

            var tbType = doc.AddElement(new FamilySymbol { Name = "Форма 3", Category = Category.GetCategory(doc, BuiltInCategory.OST_TitleBlocks) });
            // Only the sheet created with a title block type has a section. GetSection trims that
            // title block's Раздел проекта value, and a sheet without one gives an empty string.
            var tb = HujjatRevitHelper.TitleBlockOf(doc, ViewSheet.Create(doc, tbType.Id));
            tb.AddParameter("Раздел проекта", StorageType.String).Set(" КЖ ");
            Assert.Equal("КЖ", HujjatRevitHelper.GetSection(doc, doc.GetElement(tb.OwnerViewId) as ViewSheet));
            Assert.Equal("", HujjatRevitHelper.GetSection(doc, a2));

            // SetText converts the text by the parameter's storage type: 3 becomes an integer and
            // 2,5 with a comma becomes a double. Non-numeric text and a read-only parameter return
            // false and leave the values as they were.
            tb.AddParameter("Лист", StorageType.Integer); tb.AddParameter("Масштаб", StorageType.Double);
            tb.AddParameter("Стадия", StorageType.String).IsReadOnly = true;
            Assert.True(HujjatRevitHelper.SetText(tb, "Лист", "3"));
            Assert.True(HujjatRevitHelper.SetText(tb, "Масштаб", "2,5"));
            Assert.False(HujjatRevitHelper.SetText(tb, "Лист", "три"));
            Assert.False(HujjatRevitHelper.SetText(tb, "Стадия", "Р"));
            Assert.Equal(3, tb.LookupParameter("Лист").AsInteger());
            Assert.Equal(2.5, tb.LookupParameter("Масштаб").AsDouble());
            // SafeFileName trims the name and replaces / and : with underscores.
            Assert.Equal("A_B_C", HujjatRevitHelper.SafeFileName(" A/B:C "));
        }
    }
}
