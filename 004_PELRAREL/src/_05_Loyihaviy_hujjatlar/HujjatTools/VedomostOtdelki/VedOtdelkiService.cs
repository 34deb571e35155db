/*
 * Writes finishing quantities onto Revit rooms and builds a room schedule that lists them.
 * EnsureParameters makes sure four shared room parameters exist and are bound to the Rooms
 * category. Calculate fills those parameters for each placed room from its area, its perimeter and
 * the doors and windows attached to it. CreateSchedule then builds a schedule that reads the
 * parameters back by name. Call EnsureParameters first, because Set skips any room that lacks a
 * parameter. Warnings collects messages from the parameter check and from schedule field creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PelraRel.Core.Utils;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VedomostOtdelki
{
    /// <summary>
    /// Each instance works on one document; the same Warnings list is passed to HujjatRevitHelper
    /// so schedule field problems land beside parameter problems.
    /// </summary>
    public sealed class VedOtdelkiService
    {
        /// <summary>
        /// The document whose bindings, rooms and schedules are read and changed.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// The application object, used for the shared parameter file path and for creating
        /// category sets and bindings.
        /// </summary>
        private readonly Application _app;

        public const string CeilingName = "PelraRel_Площадь_потолка";
        public const string WallsName = "PelraRel_Площадь_стен";
        public const string FloorName = "PelraRel_Площадь_пола";
        public const string BaseName = "PelraRel_Длина_плинтуса";
        /// <summary>
        /// The GUIDs are fixed, so a definition created on a later run keeps the same shared
        /// parameter identity.
        /// </summary>
        private static readonly Guid CeilingGuid = new("7A3C1E52-3B0D-4C6E-9C1F-1E2A6B7D8C01");
        private static readonly Guid WallsGuid = new("7A3C1E52-3B0D-4C6E-9C1F-1E2A6B7D8C02");
        private static readonly Guid FloorGuid = new("7A3C1E52-3B0D-4C6E-9C1F-1E2A6B7D8C03");
        private static readonly Guid BaseGuid = new("7A3C1E52-3B0D-4C6E-9C1F-1E2A6B7D8C04");

        /// <summary>
        /// Only EnsureParameters adds here directly; CreateSchedule hands the list to the helper
        /// calls.
        /// </summary>
        public List<string> Warnings { get; private set; }

        public VedOtdelkiService(Document doc, Application app)
        {
            _doc = doc;
            _app = app;
            Warnings = new List<string>();
        }

        /// <summary>PelraRel хона параметрлари: биринчи ишга туширишда яратилади; муаммо бўлса — False.</summary>
        public bool EnsureParameters()
        {
            // Without a Rooms category nothing can be bound, so the method fails before touching
            // any file.
            Category rooms = Category.GetCategory(_doc, BuiltInCategory.OST_Rooms);
            if (rooms == null) return false;

            var defs = new List<Tuple<string, Guid, ForgeTypeId>>
            {
                Tuple.Create(CeilingName, CeilingGuid, SpecTypeId.Area),
                Tuple.Create(WallsName, WallsGuid, SpecTypeId.Area),
                Tuple.Create(FloorName, FloorGuid, SpecTypeId.Area),
                Tuple.Create(BaseName, BaseGuid, SpecTypeId.Length)
            };

            // Presence is judged by name only, through the document's bindings; the GUID is not
            // compared.
            var missing = defs.Where(n => FindDefinition(n.Item1) == null).ToList();
            if (missing.Count > 0)
            {
                // The user's shared parameter file path is saved so the finally block can put it
                // back.
                string oldFile = _app.SharedParametersFilename;
                // Definitions are written to a file in a PelraRel folder under the system temp
                // path, not to the user's own shared parameter file.
                string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PelraRel");
                string file = System.IO.Path.Combine(folder, "PelraRel_Otdelka_SharedParameters.txt");
                try
                {
                    System.IO.Directory.CreateDirectory(folder);
                    // SharedParamFileUtil.Ensure prepares this file before Revit is pointed at it
                    // and opens it.
                    SharedParamFileUtil.Ensure(file, "PelraRel");
                    _app.SharedParametersFilename = file;
                    DefinitionFile sf = _app.OpenSharedParameterFile();
                    if (sf == null) return false;
                    // The PelraRel group is reused if the file already has it; otherwise it is
                    // created.
                    DefinitionGroup g = sf.Groups["PelraRel"] ?? sf.Groups.Create("PelraRel");

                    foreach (var n in missing)
                    {
                        // A definition left in the file by an earlier run is reused, so Create is
                        // not called twice for the same name.
                        var def = g.Definitions[n.Item1] as ExternalDefinition;
                        if (def == null)
                        {
                            var opts = new ExternalDefinitionCreationOptions(n.Item1, n.Item3)
                            {
                                GUID = n.Item2,
                                Visible = true,
                                UserModifiable = true,
                                Description = "PelraRel — ведомость отделки"
                            };
                            def = g.Definitions.Create(opts) as ExternalDefinition;
                        }
                        // A name that cannot be created is skipped here; the final check at the
                        // end reports it.
                        if (def == null) continue;
                        CategorySet cats = _app.Create.NewCategorySet();
                        cats.Insert(rooms);
                        InstanceBinding binding = _app.Create.NewInstanceBinding(cats);
                        // Insert returns false when the definition is already bound, and ReInsert
                        // then replaces that binding with the Rooms instance binding.
                        if (!_doc.ParameterBindings.Insert(def, binding, GroupTypeId.Data))
                            _doc.ParameterBindings.ReInsert(def, binding, GroupTypeId.Data);
                    }
                }
                finally
                {
                    // Restoring runs even on the early return when the file cannot be opened; any
                    // failure while restoring is ignored.
                    try { _app.SharedParametersFilename = oldFile; } catch { }
                }
            }

            // существующий параметр может быть привязан только к другим категориям — тогда добавляем «Комнаты»
            foreach (var n in defs)
                EnsureRoomBinding(n.Item1, rooms);

            // Success means all four names are now bound; any one missing adds a single warning
            // and returns false.
            bool ok = defs.All(n => FindDefinition(n.Item1) != null);
            if (!ok) Warnings.Add("PelraRel параметрларини яратиб бўлмади.");
            return ok;
        }

        /// <summary>
        /// Walks every binding in the document and returns the first definition whose name matches,
        /// ignoring case; it returns null when none matches.
        /// </summary>
        private Definition FindDefinition(string name)
        {
            DefinitionBindingMapIterator it = _doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                Definition d = it.Key;
                if (d != null && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                    return d;
            }
            return null;
        }

        /// <summary>Если параметр уже привязан не к «Комнаты», добавляет её к существующим категориям.</summary>
        private void EnsureRoomBinding(string name, Category rooms)
        {
            // Only the first binding whose name matches is handled, and a name with no binding is
            // left alone.
            DefinitionBindingMapIterator it = _doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                Definition d = it.Key;
                if (d == null || !string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                var eb = it.Current as ElementBinding;
                // An instance binding that already covers Rooms needs no change.
                if (eb is InstanceBinding && eb.Categories.Contains(rooms)) return;

                // The new set keeps all existing categories and adds Rooms. A type binding is
                // replaced by an instance binding, because rooms need per-element values.
                CategorySet cats = _app.Create.NewCategorySet();
                if (eb != null)
                    foreach (Category c in eb.Categories) cats.Insert(c);
                cats.Insert(rooms);
                // A failed ReInsert is swallowed, and the last check in EnsureParameters is by
                // name only, so it still passes.
                try { _doc.ParameterBindings.ReInsert(d, _app.Create.NewInstanceBinding(cats), GroupTypeId.Data); } catch { }
                return;
            }
        }

        /// <summary>Ҳар бир жойлаштирилган хона учун шип ва пол майдони (хона майдони), девор майдони
        /// (периметр × баландлик, керак бўлса эшик ва деразалар айирилади) ва плинтус узунлиги
        /// (периметр − эшиклар эни) PelraRel параметрларига ёзилади. Ҳисобланган хоналар сони қайтади.</summary>
        public int Calculate(VedOtdelkiSettings s)
        {
            // Эшик ва деразалар хоналарга: ҳар бир фазада From/To Room бўйича.
            var openings = new Dictionary<ElementId, List<FamilyInstance>>();
            // First pass: maps each room id to the doors and windows that open into it, before any
            // room is processed.
            foreach (FamilyInstance fi in new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance))
                         .WhereElementIsNotElementType().Cast<FamilyInstance>())
            {
                // An element with no category gets 0, which matches neither doors nor windows, so
                // it is skipped.
                long cat = fi.Category?.Id.Value ?? 0;
                if (cat != (long)BuiltInCategory.OST_Doors && cat != (long)BuiltInCategory.OST_Windows) continue;
                // Rooms are looked up in the creation phase and in the last phase. A door between
                // two rooms lands in both rooms' lists. Errors from the room lookup become null
                // and are dropped.
                foreach (Phase ph in PhasesOf(fi))
                {
                    AddOpening(openings, SafeRoom(() => fi.get_FromRoom(ph)), fi);
                    AddOpening(openings, SafeRoom(() => fi.get_ToRoom(ph)), fi);
                }
            }

            // Counts only rooms that received values, not every room in the document.
            int done = 0;
            foreach (Room room in new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_Rooms)
                         .WhereElementIsNotElementType().OfType<Room>())
            {
                // Unplaced or unenclosed rooms report zero area and are skipped; they do not count
                // toward the result.
                if (room.Area <= 1e-6) continue;
                // A positive WallHeightMm overrides every room. For example, 3000 mm becomes about
                // 9.84 internal feet. Otherwise the room's own unbounded height is used.
                double height = s.WallHeightMm > 0
                    ? UnitUtils.ConvertToInternalUnits(s.WallHeightMm, UnitTypeId.Millimeters)
                    : room.UnboundedHeight;
                double walls = room.Perimeter * height;
                double plinth = room.Perimeter;
                // Example: perimeter 20 ft and height 9.84 give walls 196.8. A 3 × 7 ft door
                // removes 3 × min(7, 9.84) = 21 from walls and 3 from the plinth, leaving 17. A
                // window only reduces walls.
                if (openings.TryGetValue(room.Id, out List<FamilyInstance> list))
                    foreach (FamilyInstance fi in list)
                    {
                        // Tries door, then window, then family width, each on the instance before
                        // the type. The first positive value wins, and 0 means the opening has no
                        // effect.
                        double w = Dbl(fi, BuiltInParameter.DOOR_WIDTH, BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.FAMILY_WIDTH_PARAM);
                        double h = Dbl(fi, BuiltInParameter.DOOR_HEIGHT, BuiltInParameter.WINDOW_HEIGHT, BuiltInParameter.FAMILY_HEIGHT_PARAM);
                        // Capping the opening height at the wall height keeps a tall opening from
                        // removing more than the wall strip.
                        if (s.SubtractOpenings) walls -= w * Math.Min(h, height);
                        // Эшик ўрнида плинтус йўқ.
                        if (fi.Category.Id.Value == (long)BuiltInCategory.OST_Doors) plinth -= w;
                    }
                Set(room, CeilingName, room.Area);
                Set(room, FloorName, room.Area);
                // Walls and plinth are clamped at 0, so openings wider than the perimeter cannot
                // produce negative quantities.
                Set(room, WallsName, Math.Max(0, walls));
                Set(room, BaseName, Math.Max(0, plinth));
                done++;
            }
            return done;
        }

        /// <summary>
        /// Returns the creation phase plus the document's last phase, without a duplicate when they
        /// match. It returns only the last phase when no creation phase is found, and nothing when
        /// the document has no phases.
        /// </summary>
        private IEnumerable<Phase> PhasesOf(FamilyInstance fi)
        {
            var ph = new List<Phase>();
            Parameter pp = fi.get_Parameter(BuiltInParameter.PHASE_CREATED);
            var created = pp != null ? _doc.GetElement(pp.AsElementId()) as Phase : null;
            if (created != null) ph.Add(created);
            if (_doc.Phases.Size > 0)
            {
                Phase last = _doc.Phases[_doc.Phases.Size - 1];
                if (created == null || created.Id != last.Id) ph.Add(last);
            }
            return ph;
        }

        /// <summary>
        /// Turns any exception from a phase room query into null, so one bad opening does not stop
        /// the pass.
        /// </summary>
        private static Room SafeRoom(Func<Room> f)
        {
            try { return f(); } catch { return null; }
        }

        /// <summary>
        /// Null rooms are ignored, and the Contains check keeps an opening listed once per room
        /// even when it matches several phase or From/To combinations.
        /// </summary>
        private static void AddOpening(Dictionary<ElementId, List<FamilyInstance>> map, Room r, FamilyInstance fi)
        {
            if (r == null) return;
            List<FamilyInstance> list;
            if (!map.TryGetValue(r.Id, out list))
            {
                list = new List<FamilyInstance>();
                map[r.Id] = list;
            }
            if (!list.Contains(fi)) list.Add(fi);
        }

        /// <summary>
        /// Scans the parameters in the order given, checking the instance and then its type for
        /// each one. It returns the first stored double above 1e-6, or 0.
        /// </summary>
        private static double Dbl(FamilyInstance fi, params BuiltInParameter[] bips)
        {
            foreach (BuiltInParameter bip in bips)
                foreach (Element o in new Element[] { fi, fi.Symbol })
                {
                    if (o == null) continue;
                    Parameter p = o.get_Parameter(bip);
                    if (p != null && p.HasValue && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6)
                        return p.AsDouble();
                }
            return 0;
        }

        /// <summary>
        /// Writes only to an existing, writable double parameter; anything else, including an
        /// exception from Set, leaves the room unchanged.
        /// </summary>
        private static void Set(Element e, string name, double value)
        {
            Parameter p = e.LookupParameter(name);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                try { p.Set(value); } catch { }
        }

        // ---------- спецификация ----------

        public ViewSchedule CreateSchedule(VedOtdelkiSettings s)
        {
            // A new room schedule is created on each call, and UniqueScheduleName keeps it from
            // clashing with existing schedule names.
            ViewSchedule view = ViewSchedule.CreateSchedule(_doc, new ElementId(BuiltInCategory.OST_Rooms));
            HujjatRevitHelper.Rename(view, HujjatRevitHelper.UniqueScheduleName(_doc, s.ScheduleName));
            ScheduleDefinition sd = view.Definition;
            List<string> w = Warnings;

            ScheduleField byLevel = null;
            // The level field exists only to drive grouping, so it is hidden right after it is
            // added.
            if (s.ByLevel)
            {
                byLevel = HujjatRevitHelper.AddField(sd, "Этаж", w, new[] { BuiltInParameter.ROOM_LEVEL_ID });
                if (byLevel != null) byLevel.IsHidden = true;   // группируется, но отдельной колонкой не показывается
            }
            ScheduleField number = HujjatRevitHelper.AddField(sd, "Номер", w, new[] { BuiltInParameter.ROOM_NUMBER });
            HujjatRevitHelper.AddField(sd, "Наименование помещения", w, new[] { BuiltInParameter.ROOM_NAME });

            HujjatRevitHelper.AddField(sd, "Потолок: вид отделки", w, new[] { BuiltInParameter.ROOM_FINISH_CEILING });
            // The three area fields share the header text and differ only by the parameter they
            // read.
            Area(HujjatRevitHelper.AddFieldByName(_doc, sd, "Площадь, м²", CeilingName, w));

            HujjatRevitHelper.AddField(sd, "Стены: вид отделки", w, new[] { BuiltInParameter.ROOM_FINISH_WALL });
            Area(HujjatRevitHelper.AddFieldByName(_doc, sd, "Площадь, м²", WallsName, w));

            HujjatRevitHelper.AddField(sd, "Пол: вид отделки", w, new[] { BuiltInParameter.ROOM_FINISH_FLOOR });
            ScheduleField pol = HujjatRevitHelper.AddFieldByName(_doc, sd, "Площадь, м²", FloorName, w);
            Area(pol);

            HujjatRevitHelper.AddField(sd, "Плинтус", w, new[] { BuiltInParameter.ROOM_FINISH_BASE });
            ScheduleField baza = HujjatRevitHelper.AddFieldByName(_doc, sd, "Длина, м", BaseName, w);
            if (baza != null)
            {
                HujjatRevitHelper.TrySet(() => baza.DisplayType = ScheduleFieldDisplayType.Totals);
                HujjatRevitHelper.SetFormat(baza, UnitTypeId.Meters, 0.01);
            }

            // The filter keeps only rows whose floor area parameter is greater than zero, so the
            // filter depends on Calculate having run.
            if (pol != null)
            {
                ScheduleFieldId fid = pol.FieldId;
                HujjatRevitHelper.TryAddFilter(sd, () => new ScheduleFilter(fid, ScheduleFilterType.GreaterThan, 0d));
            }

            // The level group is added before number sorting, so rooms are grouped by level and
            // sorted by number inside each group, with a header and footer per level.
            if (byLevel != null)
            {
                var sgl = new ScheduleSortGroupField(byLevel.FieldId) { ShowHeader = true, ShowFooter = true, ShowBlankLine = true };
                HujjatRevitHelper.TrySet(() => sgl.ShowFooterTitle = true);
                sd.AddSortGroupField(sgl);
            }
            // If no level field exists, number becomes the only sort key.
            if (number != null)
                sd.AddSortGroupField(new ScheduleSortGroupField(number.FieldId));

            // The grand total sums the fields set to show totals: the three areas and the plinth
            // length.
            sd.ShowGrandTotal = true;
            HujjatRevitHelper.TrySet(() => sd.ShowGrandTotalTitle = true);
            HujjatRevitHelper.TrySet(() => sd.GrandTotalTitle = "Итого");

            return view;
        }

        /// <summary>
        /// Shared setup for the area columns: show totals and use square metres rounded to 0.01; a
        /// null field from a failed add is ignored.
        /// </summary>
        private static void Area(ScheduleField f)
        {
            if (f == null) return;
            HujjatRevitHelper.TrySet(() => f.DisplayType = ScheduleFieldDisplayType.Totals);
            HujjatRevitHelper.SetFormat(f, UnitTypeId.SquareMeters, 0.01);
        }
    }
}
