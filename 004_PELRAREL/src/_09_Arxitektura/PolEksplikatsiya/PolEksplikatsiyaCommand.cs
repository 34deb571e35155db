/*
 * Builds a floor finish schedule for the rooms in a Revit project. Placed rooms are collected, and
 * stair-cell rooms are split off so their floors get separate rows. PolService then groups rooms
 * of the same floor structure into numbered types. Execute loads the saved settings, lets the user
 * edit them, reviews the rows in a form, and then, in a single transaction, writes parameters,
 * creates schedules, places them on a sheet and applies stair floors. RunForAgent runs the same
 * pipeline without forms and reports a text summary, and both paths share CellRows.
 */
using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel.Core.Utils;

namespace PelraRel._09_Arxitektura.PolEksplikatsiya;

[Transaction(TransactionMode.Manual)]
public class PolEksplikatsiyaCommand : IExternalCommand
{
    /// <summary>
    /// Used as the caption of every dialog, and also as the name of the single combined schedule
    /// when no per-level schedules are made.
    /// </summary>
    private const string Title = "PelraRel — Экспликация полов";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The license check runs before the document is touched, so a denied license cancels with
        // no side effects.
        if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
        try
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;
            if (doc.IsFamilyDocument)
            {
                LTaskDialog.Show(Title, "Бу буйруқ лойиҳа файлида ишлайди.");
                return Result.Cancelled;
            }

            // Rooms with a null Location are unplaced, and an area at or below 1e-6 drops rooms
            // that are unenclosed or have zero area, so every room kept has a real floor.
            List<Room> rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<Room>()
                .Where(r => r.Location != null && r.Area > 1e-6).ToList();
            if (rooms.Count == 0)
            {
                LTaskDialog.Show(Title, "Лойиҳада жойлаштирилган хона (Room) йўқ.");
                return Result.Cancelled;
            }

            // Сақланган созламалар.
            string statePath = SimpleStateFile.PathOf("PolEksplikatsiya.txt");
            PolSettings s;
            // A missing or unreadable state file falls back to defaults, so s is never null past
            // this point.
            try { s = SimpleStateFile.Load<PolSettings>(statePath) ?? new PolSettings(); }
            catch { s = new PolSettings(); }

            // The form writes the user's choices straight into s, so cancelling returns before
            // anything is saved and the previous settings file stays as it was.
            using (PolSettingsForm f = new PolSettingsForm(s, rooms.Count))
                if (f.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
            // A failed save is ignored, so the calculation still runs with the settings held in
            // memory.
            try { SimpleStateFile.Save(s, statePath); } catch { }

            List<Room> scope = rooms;
            if (!s.AllLevels)
            {
                // GenLevel is null for views not tied to a level, such as 3D views or sheets, and
                // the active-level scope then cannot be resolved.
                Level? lvl = doc.ActiveView?.GenLevel;
                if (lvl == null)
                {
                    LTaskDialog.Show(Title, "Актив кўриниш қаватга боғланмаган — план кўринишини очинг ёки «Барча қаватлар»ни танланг.");
                    return Result.Cancelled;
                }
                scope = rooms.Where(r => r.LevelId == lvl.Id).ToList();
                if (scope.Count == 0)
                {
                    LTaskDialog.Show(Title, "Бу қаватда жойлаштирилган хона йўқ.");
                    return Result.Cancelled;
                }
            }

            // Stair-cell rooms are removed from scope, so they are left out of the main rows,
            // per-level grouping and schedule levels, but they are still passed to CellRows and
            // PolSchedule.Clear.
            HashSet<ElementId> cells = ZinapoyaPol.CellRooms(doc, scope);
            List<Room> cellRooms = scope.Where(r => cells.Contains(r.Id)).ToList();
            scope = scope.Where(r => !cells.Contains(r.Id)).ToList();

            PolService core = new PolService(doc);
            // The rows are built from the whole scope first, so each Type number is assigned once
            // across all levels in scope.
            List<PolRow> rows = core.Build(s, scope);
            List<string> notes = core.Notes.ToList();
            List<PolRow> extra = CellRows(doc, s, cellRooms, rows);
            if (cellRooms.Count > 0)
                notes.Add(cellRooms.Count + " та «Лестница» хонаси асосий жадвалга қўшилмади — лестничная клетка поли зинапоянинг ўзидан (площадка, ступень, подступенок) ҳисобланади.");

            // Ҳар қаватли ҳисоб: тип рақамлари — умумий.
            if (s.PerLevel)
            {
                // This map assumes Build returns one row per Key, since a repeated Key would make
                // ToDictionary throw.
                Dictionary<string, string> numbers = rows.ToDictionary(r => r.Key, r => r.Type);
                var combined = new List<PolRow>();
                // Each level is rebuilt with a fresh PolService so its quantities cover only that
                // level's rooms, and its Type is then overwritten from the overall map so one
                // floor structure keeps the same number on every level.
                foreach (var grp in scope.GroupBy(r => r.LevelId).OrderBy(g => ((Level)doc.GetElement(g.Key)).ProjectElevation))
                {
                    string lvlName = doc.GetElement(grp.Key).Name;
                    List<PolRow> part = new PolService(doc).Build(s, grp.ToList());
                    foreach (PolRow r in part)
                    {
                        r.Level = lvlName;
                        if (numbers.TryGetValue(r.Key, out string t)) r.Type = t;
                    }
                    // Each level's rows follow the order of the overall rows, and a Key missing
                    // from rows gets index -1 and sorts first.
                    combined.AddRange(part.OrderBy(r => rows.FindIndex(x => x.Key == r.Key)));
                }
                rows = combined;
            }

            List<ZinapoyaPol.StairRow> stairs = new();
            // Stairs are limited to the active level unless all levels are chosen, and the
            // stair-cell rows in extra are included so their types can be matched. A failure here
            // becomes a note and does not stop the command.
            try { stairs = ZinapoyaPol.Collect(doc, s.AllLevels ? null : doc.ActiveView?.GenLevel, rows.Concat(extra).ToList(), notes); }
            catch (Exception ex) { notes.Add("Зинапоялар: " + ex.Message); }

            using (PolForm pf = new PolForm(rows, notes, s.PerLevel, stairs))
            {
                // The user may edit or cancel the rows, and the returned list replaces rows for
                // writing.
                if (pf.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                rows = pf.Rows;
            }

            List<string> warn = new();
            ViewSchedule? schedule = null;
            List<ViewSchedule> schedules = new();
            ViewSheet? sheet = null;
            using (Transaction t = new Transaction(doc, "PelraRel: Экспликация полов"))
            {
                t.Start();
                ZinapoyaPol.QuietWarnings.Attach(t);
                PolSchedule.EnsureParams(doc, warn);
                // Receives the stair-cell room ids that were excluded from the main rows.
                PolSchedule.Clear(doc, cells);
                PolSchedule.Write(doc, rows, warn);

                // When per-level output is on or only the active level is in scope, one schedule
                // is made per level, ordered by elevation, and schedule keeps the lowest one for
                // activation.
                if (s.PerLevel || !s.AllLevels)
                    foreach (Level lvl in scope.Select(r => r.LevelId).Distinct()
                        .Select(id => (Level)doc.GetElement(id)).OrderBy(l => l.ProjectElevation))
                    {
                        ViewSchedule sc = PolSchedule.Ensure(doc, "PelraRel — Экспликация полов (" + lvl.Name + ")", lvl, warn);
                        schedule ??= sc;
                        schedules.Add(sc);
                    }
                else
                {
                    schedule = PolSchedule.Ensure(doc, Title, null, warn);
                    schedules.Add(schedule);
                }
                // If placing on a sheet fails, sheet stays null, the error is kept as a warning,
                // and the stair step still runs without a sheet.
                try { sheet = PolSheet.Place(doc, schedules, warn); }
                catch (Exception ex) { warn.Add("Листга жойлаб бўлмади: " + ex.Message); }

                try
                {
                    ZinapoyaPol.Apply(doc, stairs, sheet, warn, null);
                }
                catch (Exception ex) { warn.Add("Зинапоялар: " + ex.Message); }
                t.Commit();
            }
            // The view is switched only after the transaction has closed, and a failure to switch
            // is ignored because the model changes are already committed.
            if (sheet != null) { try { uiDoc.ActiveView = sheet; } catch { } }
            else if (schedule != null) { try { uiDoc.ActiveView = schedule; } catch { } }
            // Repeated warnings are merged and at most 20 are shown, so the dialog stays readable.
            if (warn.Count > 0) LTaskDialog.Show(Title, string.Join("\n", warn.Distinct().Take(20)));
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The message goes back to Revit, and the report is shown to the user.
            message = ex.Message;
            ErrorReporter.Show(Title, ex);
            return Result.Failed;
        }
    }

    /// <summary>Лестница хоналарининг поли (алоҳида жадвал) — асосий жадвал типлари
    /// билан мос келади; янги пол тури чиқса, марка ёки кейинги рақам олинади.</summary>
    private static List<PolRow> CellRows(Document doc, PolSettings s, List<Room> cellRooms, List<PolRow> rows)
    {
        // With no stair-cell rooms, no PolService is built and an empty list is returned.
        if (cellRooms == null || cellRooms.Count == 0) return new List<PolRow>();
        List<PolRow> extra = new PolService(doc).Build(s, cellRooms);
        int max = 0;
        // Only numeric types count toward max. For example, types "1", "5" and "A" give max 5, so
        // two unmatched extra rows without a mark become "6" and "7".
        foreach (PolRow r in rows) if (int.TryParse(r.Type, out int n) && n > max) max = n;
        foreach (PolRow r in extra)
        {
            PolRow? m = rows.FirstOrDefault(x => x.Key == r.Key);
            if (m != null) r.Type = m.Type;
            else if (!string.IsNullOrWhiteSpace(r.Mark)) r.Type = r.Mark.Trim();
            else r.Type = (++max).ToString(CultureInfo.InvariantCulture);
        }
        return extra;
    }

    /// <summary>Агент учун: интерактив формасиз, сақланган созламалар билан ишлайди.</summary>
    public static bool RunForAgent(Document doc, List<string>? levelNames, bool? perLevel, List<ElementId> created, out string result)
    {
        // Uses the same placed-room filter as Execute, but there is no family-document check and
        // no active-view level here.
        List<Room> rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType().OfType<Room>()
            .Where(r => r.Location != null && r.Area > 1e-6).ToList();
        // Level names match case-insensitively, and rooms without a level drop out whenever names
        // are given.
        if (levelNames != null && levelNames.Count > 0)
            rooms = rooms.Where(r => r.Level != null && levelNames.Any(n => string.Equals(n, r.Level.Name, StringComparison.OrdinalIgnoreCase))).ToList();
        if (rooms.Count == 0) { result = "жойлаштирилган хона (Room) йўқ — аввал create_rooms"; return false; }

        string statePath = SimpleStateFile.PathOf("PolEksplikatsiya.txt");
        PolSettings s;
        // Saved settings are used as loaded and only PerLevel can be overridden, and nothing is
        // written back to the state file.
        try { s = SimpleStateFile.Load<PolSettings>(statePath) ?? new PolSettings(); } catch { s = new PolSettings(); }
        if (perLevel.HasValue) s.PerLevel = perLevel.Value;
        // Naming levels turns on one schedule per level further down, and with no names a single
        // combined schedule is made unless PerLevel is set.
        bool allLevels = levelNames != null && levelNames.Count > 0;

        HashSet<ElementId> cells = ZinapoyaPol.CellRooms(doc, rooms);
        List<Room> cellRooms = rooms.Where(r => cells.Contains(r.Id)).ToList();
        rooms = rooms.Where(r => !cells.Contains(r.Id)).ToList();

        PolService core = new PolService(doc);
        List<PolRow> rows = core.Build(s, rooms);
        List<string> notes = core.Notes.ToList();
        List<PolRow> extra = CellRows(doc, s, cellRooms, rows);
        if (s.PerLevel)
        {
            Dictionary<string, string> numbers = rows.ToDictionary(r => r.Key, r => r.Type);
            var combined = new List<PolRow>();
            foreach (var grp in rooms.GroupBy(r => r.LevelId).OrderBy(g => ((Level)doc.GetElement(g.Key)).ProjectElevation))
            {
                string lvlName = doc.GetElement(grp.Key).Name;
                List<PolRow> part = new PolService(doc).Build(s, grp.ToList());
                foreach (PolRow r in part) { r.Level = lvlName; if (numbers.TryGetValue(r.Key, out string t)) r.Type = t; }
                combined.AddRange(part.OrderBy(r => rows.FindIndex(x => x.Key == r.Key)));
            }
            rows = combined;
        }

        List<string> warnings = new();
        List<string> made = new();
        using (Transaction tx = new(doc, "PelraRel: Экспликация полов"))
        {
            tx.Start();
            ZinapoyaPol.QuietWarnings.Attach(tx);
            PolSchedule.EnsureParams(doc, warnings);
            PolSchedule.Clear(doc, cells);
            PolSchedule.Write(doc, rows, warnings);
            if (s.PerLevel || allLevels)
                foreach (Level lvl in rooms.Select(r => r.LevelId).Distinct()
                    .Select(id => (Level)doc.GetElement(id)).OrderBy(l => l.ProjectElevation))
                {
                    ViewSchedule? s2 = PolSchedule.Ensure(doc, "PelraRel — Экспликация полов (" + lvl.Name + ")", lvl, warnings);
                    // Ensure may return null here, and only real schedules are recorded in created
                    // and made.
                    if (s2 != null) { created.Add(s2.Id); made.Add(s2.Name); }
                }
            else
            {
                ViewSchedule? s2 = PolSchedule.Ensure(doc, Title, null, warnings);
                if (s2 != null) { created.Add(s2.Id); made.Add(s2.Name); }
            }
            ViewSheet? sheet = null;
            // The sheet receives every schedule id in created, including any the caller had
            // already put in the list.
            try { sheet = PolSheet.Place(doc, created.Select(id => doc.GetElement(id) as ViewSchedule).Where(x => x != null).Cast<ViewSchedule>().ToList(), warnings); if (sheet != null) made.Add("лист «" + sheet.SheetNumber + " — " + sheet.Name + "»"); }
            catch (Exception ex) { warnings.Add("Листга жойлаб бўлмади: " + ex.Message); }
            try
            {
                // A null level makes Collect gather stairs on all levels, and only a positive
                // count is reported.
                int built = ZinapoyaPol.Apply(doc, ZinapoyaPol.Collect(doc, null, rows.Concat(extra).ToList(), notes), sheet, warnings, created);
                if (built > 0) made.Add(built + " та зинапоя (площадка, ступень, подступенок)");
            }
            catch (Exception ex) { warnings.Add("Зинапоялар: " + ex.Message); }
            tx.Commit();
        }
        // The count excludes stair-cell rooms, at most three notes are listed, and at most four
        // distinct warnings follow the ⚠ sign.
        result = rooms.Count + " та хона, " + rows.Count + " қатор (пол турлари); жадвал: "
               + string.Join(", ", made.Select(x => "«" + x + "»"))
               + (notes.Count > 0 ? "; изоҳ: " + string.Join("; ", notes.Take(3)) : "")
               + (warnings.Count > 0 ? "; ⚠ " + string.Join("; ", warnings.Distinct().Take(4)) : "");
        return true;
    }
}
