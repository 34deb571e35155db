/*
 * Runs the ЭОМ electrical commands on Document models built with the MepKit helpers: load
 * calculation and write-back of breaker ratings, panel schema drawing and its table, catalogue
 * export, automatic grouping of devices into circuits, audit, specification, illuminance,
 * penetrations, cable routing along trays and socket layout. Several tests share TwoPanels, a
 * two-panel chain with three circuits. The flow is to collect panels with EomRevit.Collect, run
 * EomCalc on them, and then hand the same panel list to the drawing or writing steps. Steps that
 * change the model run inside Tx.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using PelraRel._10_MEP.Eom;
using PelraRel._10_MEP.Rozetkalar;
using PelraRel._10_MEP.ShitSxema;
using Xunit;
using static PelraRel.Tests.Mep.MepKit;

namespace PelraRel.Tests.Mep
{
    /// <summary>One test an ЭОМ button: each runs what its command runs after the licence check.</summary>
    public class EomJobTests
    {
        /// <summary>Panel ЩР-1 feeding ЩР-2 (3 kW over 30 m), ЩР-2 with two 1.5 kW socket circuits.</summary>
        private static (Document doc, FamilyInstance p1, FamilyInstance p2) TwoPanels()
        {
            var doc = new Document("t");
            var lvl = Level(doc, "1");
            var ps = Symbol(doc, BuiltInCategory.OST_ElectricalEquipment, "Щит");
            var p1 = Panel(doc, ps, "ЩР-1", new XYZ(0, 0, 0), lvl);
            var p2 = Panel(doc, ps, "ЩР-2", new XYZ(30, 0, 0), lvl);
            Circuit(doc, p1, "1", 3, 380, 30, 3, p2);
            Circuit(doc, p2, "1", 1.5, 220, 20);
            Circuit(doc, p2, "2", 1.5, 220, 25);
            return (doc, p1, p2);
        }

        [Fact]
        public void EomHisob_FeederCarriesTheChildPanel_AndWriteBackSetsBreakerRating()
        {
            var (doc, _, _) = TwoPanels();
            // Sets the wire-diameter parameter of every circuit to zero before the panels are
            // collected.
            foreach (var es in doc.Elements.OfType<ElectricalSystem>()) es.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_WIRE_DIA_PARAM).Set(0.0);
            var cat = EomCatalog.Default();
            var s = new EomSettings();
            var panels = EomRevit.Collect(doc, cat, s);
            // The calculation fills in each circuit's values in place on the collected panels; the
            // drawing and write-back below read those values.
            new EomCalc(cat, s).Run(panels);

            var p1 = panels.Single(p => p.Name == "ЩР-1");
            var p2 = panels.Single(p => p.Name == "ЩР-2");
            // The feeder circuit of ЩР-1 points to the ЩР-2 object, and its Pr equals ЩР-2's Pr,
            // so the child panel's load is carried up the feeder.
            Assert.Same(p2, p1.Circuits.Single().Feeds);
            Assert.Equal(p2.Pr, p1.Circuits.Single().Pr, 6);
            // For every circuit of ЩР-2, In must be at least Ir and S must be positive.
            Assert.All(p2.Circuits, c => Assert.True(c.In >= c.Ir && c.S > 0));
            // ΔU from the source adds up down the chain
            Assert.True(p2.Circuits.All(c => c.DuTotal > c.DuOwn));

            int[] written = null;
            // WriteBack must run inside a transaction; written[0] counts the circuits written,
            // three in all.
            Tx(doc, () => written = EomRevit.WriteBack(doc, panels.SelectMany(p => p.Circuits), new List<string>()));
            Assert.Equal(3, written[0]);
            // Tag holds each circuit's ElementId, and the circuit rating parameter must now equal
            // the calculated In.
            Assert.All(panels.SelectMany(p => p.Circuits), c => Assert.Equal(c.In, doc.GetElement((ElementId)c.Tag).get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM).AsDouble(), 6));
        }

        [Fact]
        public void ShitSxema_DrawsOneBreakerPerCircuit_AndTheTableEndsEachPanelWithItsTotal()
        {
            var (doc, _, _) = TwoPanels();
            // A drafting view type and a text note type are added so that a drafting view and
            // notes can be created.
            doc.AddElement(new ViewFamilyType { Name = "Чертёжный вид", ViewFamily = ViewFamily.Drafting });
            doc.AddElement(new TextNoteType { Name = "2.5" });
            var hdr = Symbol(doc, BuiltInCategory.OST_GenericAnnotation, MsSchema.Header);
            var brk = Symbol(doc, BuiltInCategory.OST_GenericAnnotation, MsSchema.Breaker);
            var cat = EomCatalog.Default();
            var s = new EomSettings();
            var panels = EomRevit.Collect(doc, cat, s);
            new EomCalc(cat, s).Run(panels);
            // Only ЩР-2 is drawn, but the full panel list is passed too.
            var chosen = panels.Where(p => p.Name == "ЩР-2").ToList();
            var notes = new List<string>();

            List<ViewDrafting> views = null;
            Tx(doc, () => views = ShitSxemaCommand.Draw(doc, chosen, panels, s, "", true, notes));

            var v = Assert.Single(views);   // the КЗ families are not loaded: no КЗ schema
            Assert.Contains("ЩР-2", v.Name);
            var placed = doc.Elements.OfType<FamilyInstance>().Where(f => f.OwnerViewId == v.Id).ToList();
            // ЩР-2 has two circuits, so two breaker symbols and one header are placed in its view.
            Assert.Equal(2, placed.Count(f => f.GetTypeId() == brk.Id));
            Assert.Equal(1, placed.Count(f => f.GetTypeId() == hdr.Id));

            var tags = new List<object>();
            // Rows returns one row per circuit plus a total row, and one tag per row: 2 + 1 = 3.
            var rows = ShitSxemaCommand.Rows(chosen, tags);
            Assert.Equal(3, rows.Count);
            Assert.Equal(rows.Count, tags.Count);
            Assert.Equal("ЖАМИ", rows[2][1]);
            // Column 6 of the total row is the panel's Pr written with two decimals and a dot
            // separator.
            Assert.Equal(chosen[0].Pr.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), rows[2][6]);
        }

        [Fact]
        public void ShitSxema_WithoutTheMySchemaFamilies_DrawsNothingAndSaysSo()
        {
            var (doc, _, _) = TwoPanels();
            var panels = EomRevit.Collect(doc, EomCatalog.Default(), new EomSettings());
            var notes = new List<string>();
            // With neither schema family in the document, Draw returns no views and adds a note
            // naming each missing family.
            Assert.Empty(ShitSxemaCommand.Draw(doc, panels, panels, new EomSettings(), Path.GetTempPath(), false, notes));
            Assert.Contains(notes, n => n.Contains(MsSchema.Header));
            Assert.Contains(notes, n => n.Contains(MsSchema.Breaker));
        }

        [Fact]
        public void EomKatalog_ExportedCatalogueReadsBackTheSameRows()
        {
            // A new temporary .xlsx name built from a GUID, so repeated or parallel runs do not
            // collide.
            string path = Path.Combine(Path.GetTempPath(), "pelrarel-eom-" + Guid.NewGuid().ToString("N") + ".xlsx");
            var cat = EomCatalog.Default();
            cat.Export(path);
            var back = EomXlsx.Read(path);
            // Reading the file back returns the catalogue rows plus one header row, and the header
            // starts with EomCatalog.Headers.
            Assert.Equal(cat.ToRows().Count + 1, back.Count);   // with the header row
            Assert.Equal(EomCatalog.Headers, back[0].Take(EomCatalog.Headers.Length));
        }

        [Fact]
        public void EomUlash_GroupsByRoomToTheNearestPanelOfItsKind_AndSwitchKeysGoToTheLights()
        {
            var doc = new Document("t");
            var lvl = Level(doc, "1");
            var ps = Symbol(doc, BuiltInCategory.OST_ElectricalEquipment, "Щит");
            // ЩР-1 sits at the origin and ЩР-2 100 ft away; ЩО-1 sits at (0, 5).
            var shr = Panel(doc, ps, "ЩР-1", new XYZ(0, 0, 0), lvl);
            Panel(doc, ps, "ЩР-2", new XYZ(100, 0, 0), lvl);
            var sho = Panel(doc, ps, "ЩО-1", new XYZ(0, 5, 0), lvl);
            // Room 101 spans x 0..20 and room 102 spans x 20..40.
            Room<Room>(doc, lvl, "101", "Хона", 0, 0, 20, 20);
            Room<Room>(doc, lvl, "102", "Хона", 20, 0, 40, 20);
            var sock = Symbol(doc, BuiltInCategory.OST_ElectricalFixtures, "Розетка");
            var lamp = Symbol(doc, BuiltInCategory.OST_LightingFixtures, "Светильник");
            var sw = Symbol(doc, BuiltInCategory.OST_LightingDevices, "Выключатель");
            // Three sockets fall in room 101 (x 2..4) and two in room 102 (x 22..23).
            for (int i = 0; i < 3; i++) Device(doc, sock, new XYZ(2 + i, 1, 1), lvl);
            for (int i = 0; i < 2; i++) Device(doc, sock, new XYZ(22 + i, 1, 1), lvl);
            var l1 = Device(doc, lamp, new XYZ(5, 10, 9), lvl);
            var l2 = Device(doc, lamp, new XYZ(15, 10, 9), lvl);
            // Switch s1 at x = 1 is near lamp l1 at x = 5, and switch s2 at x = 19 is near lamp l2
            // at x = 15.
            var s1 = Instance(doc, sw, new XYZ(1, 0.5, 3), lvl);
            var s2 = Instance(doc, sw, new XYZ(19, 0.5, 3), lvl);

            EomUlashCommand.Report r = null;
            // Called with a group size of 4 and then 20 and true.
            Tx(doc, () => r = EomUlashCommand.Run(doc, 4, 20, true));

            // sockets: room 101 (3) fills a group of four, room 102 (2) does not fit and opens the next
            var sockets = r.Groups.Where(g => !g.Lighting).ToList();
            Assert.Equal(new[] { 3, 2 }, sockets.Select(g => g.Devices.Count));
            // Both socket groups go to ЩР-1, which is nearer than ЩР-2, and the lighting group
            // goes to ЩО-1.
            Assert.All(sockets, g => Assert.Same(shr, g.Circuit.BaseEquipment));
            var light = Assert.Single(r.Groups, g => g.Lighting);
            Assert.Same(sho, light.Circuit.BaseEquipment);
            Assert.Empty(EomUlashCommand.Unconnected(doc, BuiltInCategory.OST_ElectricalFixtures));

            Assert.Equal(2, r.Switches);
            // Each switch and the lamp next to it share a key letter written into the instance
            // comments, а for the pair at the left and б for the pair at the right.
            Assert.Equal("а", s1.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
            Assert.Equal("б", s2.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
            Assert.Equal("а", l1.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
            Assert.Equal("б", l2.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
            Assert.Contains(s1, light.Circuit.Elements.Cast<Element>());
        }

        [Fact]
        public void EomAudit_FindsUnconnectedDevice_CircuitWithoutPanel_AndRepeatedNumbers()
        {
            var (doc, _, p2) = TwoPanels();
            var sock = Symbol(doc, BuiltInCategory.OST_ElectricalFixtures, "Розетка");
            // A socket with no circuit.
            var loose = Device(doc, sock, new XYZ(1, 1, 1));
            // A second circuit numbered "2" on ЩР-2 repeats the number.
            Circuit(doc, p2, "2", 1, 220, 5);
            // A circuit with no panel.
            doc.AddElement(new ElectricalSystem { Name = "orphan" });

            var issues = EomAuditCommand.Run(doc);
            Assert.Contains(issues, i => i.Id == loose.Id);
            Assert.Contains(issues, i => i.Object == "orphan");
            // Both circuits numbered "2" on ЩР-2 are reported, one issue each.
            Assert.Equal(2, issues.Count(i => i.Object == "ЩР-2 — 2"));
        }

        [Fact]
        public void EomSpec_CountsDevicesAndAddsTheReserveToCableMetres()
        {
            var (doc, _, _) = TwoPanels();
            var sock = Symbol(doc, BuiltInCategory.OST_ElectricalFixtures, "Розетка");
            Device(doc, sock, new XYZ(1, 1, 1)); Device(doc, sock, new XYZ(2, 1, 1));
            // The final argument, 10, is the cable reserve in percent.
            var items = EomSpecCommand.Collect(doc, true, false, true, true, false, 10);
            Assert.Equal(2, items.Where(i => i.Section == 3).Sum(i => i.Qty));
            // Section 3 counts the two sockets and section 1 counts the two panels.
            Assert.Equal(2, items.Where(i => i.Section == 1).Sum(i => i.Qty));
            // 30 + 20 + 25 m of cable, 10 % reserve
            Assert.Equal(82.5, items.Where(i => i.Section == 4).Sum(i => i.Qty), 6);
            Assert.NotEmpty(EomSpecCommand.Rows(items, 10));
        }

        [Fact]
        public void EomYoritish_AverageIlluminanceOfARoom_FollowsTheUtilisationFormula()
        {
            var doc = new Document("t");
            var lvl = Level(doc, "1");
            // 6 × 4 m office, two 3000 lm fittings 3 m up
            Room<Room>(doc, lvl, "1", "Кабинет", 0, 0, 6 / 0.3048, 4 / 0.3048);
            var lamp = Symbol(doc, BuiltInCategory.OST_LightingFixtures, "Светильник");
            lamp.get_Parameter(BuiltInParameter.FBX_LIGHT_LIMUNOUS_FLUX).Set(3000.0);
            Instance(doc, lamp, new XYZ(5, 6, 3 / 0.3048), lvl);
            Instance(doc, lamp, new XYZ(12, 6, 3 / 0.3048), lvl);

            // 1.5 is the Kз of the formula below; 0.8 lowers the height used in the index to 2.2
            // m, which is 3 m less 0.8.
            var r = Assert.Single(EomYoritishCommand.Run(doc, 1.5, 0.8));
            Assert.Equal(2, r.Count);
            // Two fittings at 3000 lm each give 6000 lm.
            Assert.Equal(6000, r.Flux, 6);
            Assert.Equal(24, r.Area, 6);
            // 24 / (2.2 · 10) ≈ 1.09.
            Assert.Equal(24 / (2.2 * 10), r.Index, 6);     // i = S / (h·(A+B))
            Assert.Equal(6000 * r.U / (24 * 1.5), r.E, 6); // E = ΣΦ·U / (S·Kз)
            Assert.Equal(EomYoritishCommand.Norm("кабинет"), r.Norm);
        }

        [Fact]
        public void EomProxodka_TrayThroughAWall_IsOnePenetration()
        {
            var doc = new Document("t");
            var lvl = Level(doc, "1");
            Wall(doc, lvl, new XYZ(0, 0, 0), new XYZ(20, 0, 0));
            // A tray 8 ft up running along Y from -5 to 5 crosses the wall that lies along y = 0
            // once.
            var tray = doc.AddElement(new CableTray { Location = new LocationCurve(Line.CreateBound(new XYZ(5, -5, 8), new XYZ(5, 5, 8))) });
            var hits = EomProxodkaCommand.Run(doc, true, true);
            Assert.Single(hits);
        }

        [Fact]
        public void EomTrassa_RoutesTheCircuitAlongTheTray_ListsItOnTheTray_AndClearEmptiesTheList()
        {
            var doc = new Document("t");
            var lvl = Level(doc, "1");
            var ps = Symbol(doc, BuiltInCategory.OST_ElectricalEquipment, "Щит");
            var panel = Panel(doc, ps, "ЩР-1", new XYZ(0, 0, 0), lvl);
            var sock = Symbol(doc, BuiltInCategory.OST_ElectricalFixtures, "Розетка");
            var d = Device(doc, sock, new XYZ(30, 0, 0), lvl);
            // The circuit from the panel at the origin to the socket at x = 30 is given a straight
            // path along y = 0.
            var es = Circuit(doc, panel, "1", 1, 220, 5, 1, d);
            es.SetCircuitPath(new List<XYZ> { new XYZ(0, 0, 0), new XYZ(30, 0, 0) });
            // A tray 9 ft up above that path, with a string parameter added to hold the list of
            // circuits.
            var tray = doc.AddElement(new CableTray { Location = new LocationCurve(Line.CreateBound(new XYZ(0, 0, 9), new XYZ(30, 0, 9))) });
            tray.AddParameter(EomTrassaCommand.PCircuits, StorageType.String);

            EomTrassaCommand.Result r = null;
            // Run must be in a transaction; the test expects it to switch the circuit to a custom
            // path that goes via the tray.
            Tx(doc, () => r = EomTrassaCommand.Run(doc, null, 5, 0, 40));
            Assert.Equal(ElectricalCircuitPathMode.Custom, es.CircuitPathMode);
            // up 9 ft to the tray, 30 ft along it, down 9 ft
            Assert.Equal(48, es.Length, 3);
            Assert.Contains("1", tray.LookupParameter(EomTrassaCommand.PCircuits).AsString());
            // Clear puts the path mode back to FarthestDevice and empties the tray's circuit list.
            Tx(doc, () => EomTrassaCommand.Clear(doc, null));
            Assert.Equal(ElectricalCircuitPathMode.FarthestDevice, es.CircuitPathMode);
            Assert.Equal("", tray.LookupParameter(EomTrassaCommand.PCircuits).AsString());
        }

        [Fact]
        public void Rozetkalar_SpreadsByTheRuleAlongTheWalls_KeepingClearOfTheDoor()
        {
            var doc = new Document("t");
            var lvl = Level(doc, "1");
            // Sizes are given in feet for a 5 × 3 m room.
            double w = 5 / 0.3048, h = 3 / 0.3048;   // 5 × 3 m bedroom: 16 m of perimeter → 4 sockets
            var walls = new[]
            {
                Wall(doc, lvl, new XYZ(0, 0, 0), new XYZ(w, 0, 0)), Wall(doc, lvl, new XYZ(w, 0, 0), new XYZ(w, h, 0)),
                Wall(doc, lvl, new XYZ(w, h, 0), new XYZ(0, h, 0)), Wall(doc, lvl, new XYZ(0, h, 0), new XYZ(0, 0, 0)),
            };
            // The room is bounded by the four walls in order, starting with the bottom wall along
            // y = 0.
            var room = Room<Room>(doc, lvl, "12", "Спальня", 0, 0, w, h, 9, walls);
            var ds = Symbol(doc, BuiltInCategory.OST_Doors, "Эшик");
            // A 900 mm door in the middle of the bottom wall, hosted by walls[0].
            var door = Instance(doc, ds, new XYZ(w / 2, 0, 0), lvl);
            door.Host = walls[0];
            door.get_Parameter(BuiltInParameter.DOOR_WIDTH).Set(Ft(900));
            var sym = Symbol(doc, BuiltInCategory.OST_ElectricalFixtures, "Розетка");
            // Reads the single room and uses the default options.
            var item = RozetkalarCommand.Rooms(doc).Single();
            var o = new RozetkalarCommand.Options();

            List<RozetkalarCommand.RoomResult> res = null;
            Tx(doc, () => res = RozetkalarCommand.Place(doc, new List<RoomItem> { item }, sym, o));

            var r = Assert.Single(res);
            Assert.Equal("Яшаш хонаси", r.Rule.Type);
            Assert.Equal(4, r.Placed.Count);
            foreach (var p in r.Placed.Select(id => ((LocationPoint)doc.GetElement(id).Location).Point))
            {
                // Every socket sits 300 mm above the level.
                Assert.Equal(300, p.Z * 304.8, 3);
                bool onBottom = Math.Abs(p.Y) < 1e-6;
                // On the door's wall a socket must be at least 600 mm from the door's centre: half
                // of the 900 mm door plus a 150 mm gap.
                if (onBottom) Assert.True(Math.Abs(p.X - w / 2) >= Ft(450 + 150) - 1e-6);   // door half-width + gap
                // The distance to a corner is the smaller X gap plus the smaller Y gap, and it
                // must be at least 300 mm.
                double toCorner = new[] { p.X, w - p.X }.Min() + new[] { p.Y, h - p.Y }.Min();
                Assert.True(toCorner >= Ft(300) - 1e-6);
            }
        }
    }
}
