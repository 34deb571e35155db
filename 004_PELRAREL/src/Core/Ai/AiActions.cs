/*
 * Turns a list of named AI actions into Revit model changes, and builds a one-line text for each
 * action. Run sets the Running flag around RunCore. RunCore records the selection, warnings and
 * rebar as they are at the start, then opens one TransactionGroup and passes each action by name
 * to its handler. All handlers add to one shared created list. The first failure rolls back the
 * whole group. Otherwise RunCore checks the result, then either rolls back for a dry run or
 * assimilates the group and remembers what it created. CreateGrids turns grid and level arguments
 * into AxisLevelSettings, and ApplySpacings and TryParseMmList handle explicit spacing lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.OqVaSathlar.Models;
using PelraRel.OqVaSathlar.Services;

namespace PelraRel.Core.Ai
{
    public static partial class AiActions
    {
        /// <summary>
        /// Converts millimetres to Revit's internal feet, for example 6000 mm / 304.8 ≈ 19.685 ft.
        /// </summary>
        private const double MmPerFt = 304.8;
        /// <summary>
        /// Set again at the start of each RunCore. It is null if reading the current selection
        /// throws.
        /// </summary>
        private static List<ElementId> _selectionAtStart;
        /// <summary>
        /// This field and _lastCreatedDoc are written together, and only after a non-dry run that
        /// finished and created at least one element. A run that creates nothing leaves the
        /// previous values in place.
        /// </summary>
        private static List<ElementId> _lastCreated;
        private static string _lastCreatedDoc;
        private static readonly string[] WidthNames;
        private static readonly string[] DepthNames;
        internal static readonly Dictionary<string, BuiltInCategory> Categories;
        private static readonly Dictionary<string, string[]> Tools;
        private static readonly string[] OpenWidthNames;
        private static readonly string[] OpenHeightNames;
        internal static string LastOverflowWhy;
        private static readonly HashSet<int> SkipCats;
        private static readonly string[] BeamWidthNames;
        private static readonly string[] BeamHeightNames;
        private static readonly string[] FootWidthNames;
        private static readonly string[] FootLengthNames;
        private static readonly string[] FootThickNames;
        private static readonly BuiltInCategory[] Spec1pmCategories;

        /// <summary>
        /// The switch covers the core actions. Any other name goes through the chain of partial
        /// describers at the end, and if every one of them returns null the raw action name is
        /// used. The same text serves as the transaction-group label and as each summary line.
        /// </summary>
        public static string Describe(AiAction a)
        {
            switch (a.Name)
            {
                case "create_grids":
                    // The level part appears only when levels_above is given. The below-ground
                    // count is added only if it is above 0, and the storey height falls back to
                    // 3000 and is printed with no decimals. For example, levels_above=5 with no
                    // height gives "; … 5 … 3000 мм".
                    var lv = Has(a, "levels_above")
                        ? "; сатҳлар: " + Get(a, "levels_above") + " та ер усти"
                          + (Int(a, "levels_below", 0) > 0 ? ", " + Get(a, "levels_below") + " та ер ости" : "")
                          + ", қават " + Num(a, "level_height_mm", 3000).ToString("0", CultureInfo.InvariantCulture) + " мм"
                        : "";
                    // When a spacing list is given, the axis count comes from it and the text
                    // shows the spacings instead of a step. For example, "6000,4500" shows 3 axes.
                    return "Ўқлар: 1…" + AxisCountText(a, "number_axes_count", "number_axes_spacings_mm") + " (" + AxisStepText(a, "number_axes_step_mm", "number_axes_spacings_mm") + ") × "
                           + AxisCountText(a, "letter_axes_count", "letter_axes_spacings_mm") + " та ҳарфли (" + AxisStepText(a, "letter_axes_step_mm", "letter_axes_spacings_mm") + ")" + lv;
                case "place_columns":
                    // Points and grids are each shown if present. selected_grids counts only when
                    // there are no points, and "all intersections" shows only when none of the
                    // three is given. all_floors takes priority over base_level/top_level.
                    return "Колонналар " + Get(a, "width_mm") + "×" + Get(a, "depth_mm")
                           + " мм ўқлар кесишмаларига"
                           + (Has(a, "points") ? " (нуқталар: " + Get(a, "points") + ")" : "")
                           + (Has(a, "grids") ? " (ўқлар: " + Get(a, "grids") + ")" : "")
                           + (!Has(a, "points") && Bool(a, "selected_grids") ? " (Revit'да танланган ўқлар)" : "")
                           + (!Has(a, "points") && !Has(a, "grids") && !Bool(a, "selected_grids") ? " (БАРЧА кесишмалар)" : "")
                           + (Bool(a, "all_floors") ? ", ҳар қаватга"
                              : Has(a, "base_level") ? ", " + Get(a, "base_level") + (Has(a, "top_level") ? " → " + Get(a, "top_level") : "") : "");
                case "reinforce_columns":
                    var tg = Get(a, "target");
                    // A missing target or any value other than created/all/unselected is described
                    // as the selected columns.
                    var what = tg == "created" ? "янги колонналар" : tg == "all" ? "барча колонналар"
                               : tg == "unselected" ? "қолган (танланмаган) колонналар" : "танланган колонналар";
                    var parts = new List<string>();
                    if (Has(a, "au_diameter")) parts.Add("AU Ø" + Get(a, "au_diameter"));
                    if (Has(a, "as_diameter")) parts.Add("AS Ø" + Get(a, "as_diameter"));
                    else if (Has(a, "au_diameter") && !Bool(a, "use_last"))
                        parts.Add("AS Ø" + Get(a, "au_diameter") + " (= AU)");
                    if (Has(a, "as_count_x") || Has(a, "as_count_y")) parts.Add("AS " + Get(a, "as_count_x") + "+" + Get(a, "as_count_y"));
                    if (Has(a, "tie_diameter")) parts.Add("хомут Ø" + Get(a, "tie_diameter"));
                    if (Has(a, "tie_spacing_mm")) parts.Add("қадам " + Get(a, "tie_spacing_mm"));
                    if (Has(a, "join")) parts.Add(Get(a, "join") == "coupler" ? "муфта" : "нахлест");
                    if (Bool(a, "create_sheets")) parts.Add("КЖ листи");
                    return "Колонна арматуралаш (" + what + ")" + Tail(parts, a);
                case "reinforce_beams":
                    return DescribeBeams(a);
                case "reinforce_slabs":
                    return DescribeSlabs(a);
                case "reinforce_walls":
                    return DescribeWalls(a);
                case "reinforce_footings":
                    return DescribeFootings(a);
                case "select_elements":
                    return "Танлаш: " + CategoryTitle(Get(a, "category"))
                           + (Has(a, "names") ? " «" + Get(a, "names") + "»" : "")
                           + (Has(a, "level") ? " (" + Get(a, "level") + ")" : "")
                           + PointsTitle(a) + (Bool(a, "created") ? " — янги яратилганлар" : "");
                case "run_command":
                    return "«" + (Has(a, "title") ? Get(a, "title") : Get(a, "command")) + "» буйруғини очиш";
                case "place_beams":
                    return "Балкалар " + Get(a, "width_mm") + "×" + Get(a, "height_mm") + " мм "
                           + (Has(a, "segments") ? "берилган чизиқлар бўйича" : "ўқлар бўйича" + (Has(a, "grids") ? " (" + Get(a, "grids") + ")" : ""))
                           + (Has(a, "levels") ? ", сатҳлар: " + Get(a, "levels")
                              : ", энг пасткидан ташқари барча сатҳларда");
                case "place_floors":
                    return (Bool(a, "foundation") ? "Фундамент плитаси " : "Плиталар ") + Get(a, "thickness_mm") + " мм"
                           + (Has(a, "segments") ? " (берилган контур)" : " (ўқлар контури" + (Has(a, "offset_mm") ? " + " + Get(a, "offset_mm") + " мм" : "") + ")")
                           + (Has(a, "levels") ? ", сатҳлар: " + Get(a, "levels") : "");
                case "place_walls":
                    return "Деворлар " + Get(a, "thickness_mm") + " мм "
                           + (Has(a, "segments") ? "берилган чизиқлар бўйича" : Get(a, "where") == "all_grids" ? "барча ўқлар бўйича" : "ташқи контур бўйича")
                           + (Bool(a, "all_floors") ? ", ҳар қаватга" : "");
                case "place_footings":
                    return "Устун ости фундаментлари " + Get(a, "width_mm") + "×" + Get(a, "length_mm") + "×" + Get(a, "thickness_mm") + " мм";
                case "set_levels":
                    if (Has(a, "elevations_mm"))
                        return "Сатҳлар аниқ баландликларда: " + Get(a, "elevations_mm") + " мм"
                               + (Bool(a, "delete_extra") ? ", ортиқча бўш сатҳлар ўчирилади" : "");
                    return "Сатҳлар: жами " + Get(a, "levels_count") + " та, қадам "
                           + Get(a, "height_mm") + " мм" + (Bool(a, "delete_extra") ? ", ортиқча бўш сатҳлар ўчирилади" : "");
                case "modify_elements":
                    return OperationTitle(Get(a, "operation")) + ": " + TargetTitle(a) + OperationDetails(a);
                case "run_revit_tool":
                    return "Revit асбоби «" + Get(a, "tool") + "» — экранда кўрсатасиз";
            }
            // The order matters, because the first describer that returns a non-null value wins.
            return DescribeDoc(a) ?? DescribeParams(a) ?? DescribeTypes(a) ?? DescribeExport(a) ?? DescribePlans(a) ?? DescribeArch(a) ?? DescribeOpenings(a) ?? DescribeModules(a) ?? DescribeSheet(a) ?? DescribeDwg(a) ?? DescribeDwgRebar(a) ?? DescribeDwgOpenings(a) ?? a.Name;
        }

        #region Ижро
        /// <summary>True — ҳозир ҳеч бир AI буйруғи бажарилаётган бўлса.</summary>
        public static bool Running { get; private set; }

        /// <summary>
        /// Running stays true for the whole of RunCore, and the finally block clears it even when
        /// RunCore throws.
        /// </summary>
        public static string Run(UIApplication app, List<AiAction> actions, bool dryRun = false)
        {
            Running = true;
            try { return RunCore(app, actions, dryRun); }
            finally { Running = false; }
        }

        private static string RunCore(UIApplication app, List<AiAction> actions, bool dryRun)
        {
            var uiDoc = app.ActiveUIDocument;
            // Returns before anything is recorded or changed when no project is open.
            if (uiDoc == null) return "Лойиҳа очилмаган.";
            // A dry run rejects plans that contain run_command or run_revit_tool, because, as the
            // message says, these open interactive windows.
            if (dryRun && actions.Any(x => x.Name == "run_command" || x.Name == "run_revit_tool"))
                return "✖ синовда run_command / run_revit_tool ишлатилмайди (улар интерактив ойна очади).";
            var doc = uiDoc.Document;
            var summary = new System.Text.StringBuilder();
            // If reading the selection fails, the snapshot is set to null instead of stopping the
            // run.
            try { _selectionAtStart = uiDoc.Selection.GetElementIds().ToList(); }
            catch { _selectionAtStart = null; }
            var created = new List<ElementId>();
            bool customSelect = false, openedDialog = false, failed = false;
            // These snapshots are taken before any action runs so that CheckAndFix and StatsJson
            // can compare against them later. Category counts are taken only for a dry run.
            var warnBefore = AiVerify.WarningKeys(doc);
            // Колонна мустаҳкамлаш аввалдан мавжуд колонналарга ҳам таъсир қилиши
            // мумкин — ўзгаришни таҳлил учун суратга оламиз.
            var rebarBefore = AiVerify.RebarIds(doc);
            var catBefore = dryRun ? AiVerify.CategoryCounts(doc) : null;
            var label = "PelraRel AI: " + (actions.Count == 1 ? Describe(actions[0]) : actions.Count + " та амал");
            // Labels longer than 120 characters are cut to 120 and an ellipsis is added.
            if (label.Length > 120) label = label.Substring(0, 120) + "…";
            var warn = new AiWarningCollector();
            // The handler is removed in the outer finally block, so it is detached on every return
            // path, including the early failure and dry-run returns.
            app.Application.FailuresProcessing += warn.Handle;
            try
            {
                using (var group = new TransactionGroup(doc, label))
            {
                group.Start();
                // Actions run in order inside the one group. Each handler gets the same created
                // list, so ids added by one action are visible to the actions after it.
                for (var i = 0; i < actions.Count; i++)
                {
                    var a = actions[i];
                    bool ok;
                    string msg;
                    try
                    {
                        switch (a.Name)
                        {
                        case "create_grids": ok = CreateGrids(doc, a, out msg); break;
                        case "place_columns": ok = PlaceColumns(doc, a, created, out msg); break;
                        case "reinforce_columns": ok = Reinforce(uiDoc, a, created, out msg); break;
                        case "reinforce_beams": ok = ReinforceBeams(uiDoc, a, created, out msg); break;
                        case "reinforce_slabs": ok = ReinforceSlabs(uiDoc, a, created, out msg); break;
                        case "reinforce_walls": ok = ReinforceWalls(uiDoc, a, created, out msg); break;
                        case "reinforce_footings": ok = ReinforceFootings(uiDoc, a, created, out msg); break;
                        // customSelect marks actions that set the selection themselves. When it is
                        // true, RunCore does not select the created elements at the end.
                        case "select_elements":
                            ok = SelectElements(uiDoc, a, created, out msg);
                            customSelect = true; break;
                        case "run_command":
                            // Only the first dialog-opening action in a plan can run. A second one
                            // fails, and that failure rolls back the whole plan.
                            if (openedDialog)
                            {
                                ok = false; msg = "Revit бир вақтда фақат битта буйруқ ойнасини оча олади — қолганини кейин сўранг";
                            }
                            else
                            {
                                openedDialog = true;
                                ok = RunCommand(app, a, out msg);
                                customSelect = true;
                            }
                            break;
                        case "modify_elements":
                            ok = Modify(uiDoc, a, created, out msg);
                            customSelect = true; break;
                        case "place_beams": ok = PlaceBeams(doc, a, created, out msg); break;
                        case "place_floors": ok = PlaceFloors(doc, a, created, out msg); break;
                        case "place_walls": ok = PlaceWalls(doc, a, created, out msg); break;
                        case "place_footings": ok = PlaceFootings(doc, a, created, out msg); break;
                        case "set_levels": ok = SetLevels(doc, a, out msg); break;
                        case "create_sections": ok = CreateSections(uiDoc, a, created, out msg); break;
                        case "create_plans": ok = CreatePlans(doc, a, created, out msg); break;
                        case "place_views": ok = PlaceViews(doc, a, created, out msg); break;
                        case "finish_schedule": ok = FinishSchedule(app.Application, doc, a, created, out msg); break;
                        case "lintel_schedule": ok = LintelSchedule(doc, a, created, out msg); break;
                        case "create_rooms": ok = CreateRooms(doc, a, created, out msg); break;
                        case "floor_explication": ok = FloorExplication(doc, a, created, out msg); break;
                        case "drawing_list": ok = DrawingList(doc, a, created, out msg); break;
                        case "tag_openings": ok = TagOpenings(doc, a, created, out msg); break;
                        case "place_openings": ok = PlaceOpenings(doc, a, created, out msg); break;
                        case "mark_openings": ok = MarkOpenings(doc, a, created, out msg); break;
                        case "create_sheets": ok = CreateSheets(doc, a, created, out msg); break;
                        case "concrete_prep": ok = ConcretePrep(uiDoc, a, created, out msg); break;
                        case "set_parameters": ok = SetParameters(uiDoc, a, created, out msg); break;
                        case "model_from_dwg": ok = ModelFromDwg(uiDoc, a, created, out msg); break;
                        case "rebar_from_dwg": ok = RebarFromDwg(uiDoc, a, created, out msg); break;
                        case "wall_openings_from_dwg": ok = WallOpeningsFromDwg(uiDoc, a, created, out msg); break;
                        case "change_type": ok = ChangeType(uiDoc, a, created, out msg); break;
                        case "duplicate_schedule": ok = DuplicateSchedule(doc, a, created, out msg); break;
                        case "quantity_schedules": ok = QuantitySchedules(doc, a, created, out msg); break;
                        case "export_pdf":
                            // Clears the selection before the export. Any error from this is
                            // ignored.
                            try { uiDoc.Selection.SetElementIds(new List<ElementId>()); } catch { }
                            ok = ExportPdf(doc, a, created, out msg); break;
                        case "sheet_note": ok = SheetNote(doc, a, created, out msg); break;
                        case "tep": ok = Tep(doc, created, out msg); break;
                        case "annotate": ok = Annotate(uiDoc, a, created, out msg); break;
                        case "spec_1pm": ok = Spec1pm(uiDoc, a, created, out msg); break;
                        case "run_revit_tool":
                            if (openedDialog)
                            {
                                ok = false; msg = "Revit бир вақтда фақат битта асбобни ишга тушира олади — қолганини кейин сўранг";
                            }
                            else
                            {
                                openedDialog = true;
                                ok = RunRevitTool(app, a, out msg);
                                customSelect = true;
                            }
                            break;
                        default: ok = false; msg = "номаълум амал «" + a.Name + "»"; break;
                        }
                    }
                    catch (Exception ex) { ok = false; msg = ex.Message; }

                    // Each line has the form "✔ 1. <description> — <message>", and the number is
                    // 1-based.
                    summary.AppendLine((ok ? "✔ " : "✖ ") + (i + 1) + ". " + Describe(a) + " — " + msg);
                    if (!ok)
                    {
                        failed = true;
                        // Reports how many actions were skipped. For example, with 5 actions and a
                        // failure at i=1, it reports 3.
                        if (i < actions.Count - 1)
                            summary.AppendLine("Қолган " + (actions.Count - i - 1) + " та амал бажарилмади.");
                        break;
                    }
                }

                if (failed)
                {
                    // Undoes every transaction in the group, including those of actions that had
                    // already succeeded. Clearing created stops the later selection and OpenResult
                    // steps.
                    if (group.HasStarted() && !group.HasEnded()) group.RollBack();
                    created.Clear();
                    summary.AppendLine("Режа бекор қилинди — модель ўзгармади.");
                    return summary.ToString().TrimEnd();
                }

                // Текшириш/тузатиш ҳали ҳам транзакция гуруҳи ичида (RollBack мумкин).
                try
                {
                    // If the check throws, only a warning line is added; the run is not aborted.
                    var fixes = AiVerify.CheckAndFix(doc, created, actions, warnBefore, rebarBefore);
                    foreach (var f in fixes) summary.AppendLine(f);
                }
                catch (Exception ex) { summary.AppendLine("⚠ текширувда хато: " + ex.Message); }

                foreach (var f in warn.Report())
                    summary.AppendLine(f);

                // A dry run computes its stats and then rolls back. It returns before
                // FillAdskFloor runs, before the last-created ids are updated and before any
                // selection is made.
                if (dryRun)
                {
                    try { summary.AppendLine("STATS " + AiVerify.StatsJson(doc, catBefore, rebarBefore)); }
                    catch (Exception ex) { summary.AppendLine("⚠ STATS ҳисобланмади: " + ex.Message); }
                    if (group.HasStarted() && !group.HasEnded()) group.RollBack();
                    summary.AppendLine("Синов: режа бекор қилинди — модель ўзгармади.");
                    return summary.ToString().TrimEnd();
                }

                try
                {
                    // Errors here are swallowed. A line is reported only when at least one element
                    // was filled.
                    var filled = FillAdskFloor(doc, created);
                    if (filled > 0)
                        summary.AppendLine("ℹ ADSK_Этаж (сатҳ номи) " + filled + " та янги элементга ёзилди — ADSK жадваллари қаватлар бўйича тўлади.");
                }
                catch { }
                // Assimilate merges the group's transactions into one undo entry that carries the
                // label.
                if (group.HasStarted() && !group.HasEnded()) group.Assimilate();

                if (created.Count > 0)
                {
                    _lastCreated = created.ToList();
                    _lastCreatedDoc = DocKey(doc);
                }

                }
            }
            finally { app.Application.FailuresProcessing -= warn.Handle; }

            // Runs after the group has closed, and only when no action managed the selection
            // itself.
            if (created.Count > 0 && !customSelect)
            {
                try { uiDoc.Selection.SetElementIds(created); } catch { }
            }
            // The result view is opened only if no dialog-opening action ran in this plan.
            if (!openedDialog && created.Count > 0)
            {
                try
                {
                    var openLine = OpenResult(uiDoc, doc, created);
                    if (openLine != null) summary.AppendLine(openLine);
                }
                catch { }
            }
            return summary.ToString().TrimEnd();
        }
        #endregion

        #region Амаллар
        /// <summary>
        /// Counts default to 0 and steps to 6000 mm. Spacing lists, when given, replace both the
        /// count and the step. Validation runs before any transaction is opened.
        /// </summary>
        private static bool CreateGrids(Document doc, AiAction a, out string result)
        {
            var settings = new AxisLevelSettings();
            settings.NamingMode = GridNamingMode.Russian;
            settings.VerticalAxes.Count = Int(a, "number_axes_count", 0);
            settings.VerticalAxes.Step = Num(a, "number_axes_step_mm", 6000);
            settings.HorizontalAxes.Count = Int(a, "letter_axes_count", 0);
            settings.HorizontalAxes.Step = Num(a, "letter_axes_step_mm", 6000);
            // The check short-circuits. If the number-axis spacings fail, the letter-axis spacings
            // are not checked, and result holds the first error.
            if (!ApplySpacings(a, "number_axes_spacings_mm", settings.VerticalAxes, "рақамли", out result)
                || !ApplySpacings(a, "letter_axes_spacings_mm", settings.HorizontalAxes, "ҳарфли", out result))
                return false;
            // Levels are created only when levels_above or levels_below is present.
            settings.Levels.CreateLevels = Has(a, "levels_above") || Has(a, "levels_below");
            settings.Levels.AboveGroundCount = Int(a, "levels_above", 0);
            settings.Levels.BelowGroundCount = Int(a, "levels_below", 0);
            settings.Levels.StepMm = Num(a, "level_height_mm", 3000);

            string valErr;
            if (!new ValidationService().Validate(settings, out valErr))
            {
                result = valErr;
                return false;
            }

            AxisCreationResult r;
            using (var tx = new Transaction(doc, "PelraRel AI — ўқлар ва сатҳлар"))
            {
                tx.Start();
                try
                {
                    // The grids are placed relative to the project origin.
                    r = new AxisLevelCreatorService().Create(doc, XYZ.Zero, settings);
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    // An exception message that contains "unique" is replaced with an explanation
                    // that grids with these names already exist.
                    result = ex.Message.Contains("unique")
                        ? "шу номли ўқлар лойиҳада аллақачон бор (1, 2… ёки А, Б…) — аввал эскиларини ўчиринг ёки бошқа лойиҳада синанг"
                        : ex.Message;
                    return false;
                }
            }
            result = "ўқлар " + r.GridCount + " та" + (r.LevelCount > 0 ? ", сатҳлар " + r.LevelCount + " та" : "");
            return true;
        }

        /// <summary>
        /// A missing key leaves the settings unchanged and succeeds. Every spacing must be between
        /// 100 and 100000 mm. A count above 0 must equal the number of spacings plus 1; a count of
        /// 0 is taken from the list. For example, count 4 with "6000 6000 4500" keeps count 4 and
        /// sets the step to 6000.
        /// </summary>
        private static bool ApplySpacings(AiAction a, string key, AxisSettings axes, string kind, out string error)
        {
            error = null;
            if (!Has(a, key)) return true;
            List<double> list;
            if (!TryParseMmList(Get(a, key), out list) || list.Any(v => v < 100 || v > 100000))
            {
                error = kind + " ўқлар оралиқлари нотўғри: «" + Get(a, key) + "» (ҳар бири 100…100000 мм бўлиши керак)";
                return false;
            }
            if (axes.Count > 0 && axes.Count != list.Count + 1)
            {
                error = kind + " ўқлар " + axes.Count + " та, оралиқлар эса " + list.Count + " та — оралиқлар сони ўқлар сонидан 1 та кам бўлиши керак";
                return false;
            }
            axes.Count = list.Count + 1;
            // The step is set to the first spacing, so the step field still holds a plausible
            // value alongside the full list.
            axes.Step = list[0];
            axes.SpacingsMm = list;
            return true;
        }

        /// <summary>
        /// Tokens are separated by commas, semicolons or spaces, and empty tokens are dropped.
        /// Parsing uses the invariant culture, so "4,5" becomes two values, 4 and 5. Null or empty
        /// text returns false, and so does any token that does not parse, which leaves a partial
        /// list.
        /// </summary>
        private static bool TryParseMmList(string text, out List<double> values)
        {
            values = new List<double>();
            foreach (var part in (text ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double v;
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
                values.Add(v);
            }
            return values.Count > 0;
        }

        private static string AxisCountText(AiAction a, string countKey, string spacingsKey)
        {
            List<double> list;
            // If the spacing text does not parse, the raw count argument is shown instead.
            if (!Has(a, spacingsKey) || !TryParseMmList(Get(a, spacingsKey), out list)) return Get(a, countKey);
            return (list.Count + 1).ToString(CultureInfo.InvariantCulture);
        }

        private static string AxisStepText(AiAction a, string stepKey, string spacingsKey)
        {
            // Whenever the spacings key is present, its raw text is shown, even if it would not
            // parse.
            if (!Has(a, spacingsKey)) return "қадам " + Get(a, stepKey) + " мм";
            return "оралиқлар " + Get(a, spacingsKey) + " мм";
        }
        #endregion

        /// <summary>Номда бетон (ж/б, монолит) белгиси борми.</summary>
        private static bool IsConcreteName(string n)
        {
            // Null becomes an empty string, which never matches. The text is lower-cased first, so
            // the substring checks ignore case.
            n = (n ?? "").ToLowerInvariant();
            return n.Contains("жб") || n.Contains("ж/б") || n.Contains("бетон") || n.Contains("concrete") || n.Contains("монолит");
        }
    }
}
