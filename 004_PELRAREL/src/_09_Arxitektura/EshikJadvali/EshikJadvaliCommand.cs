/*
 * Builds a door, window or curtain-wall specification in Revit, with optional legend and sheet.
 * The kind comes from the overridable Kind property and is copied into the static
 * JadvalKind.Current before any other work, because Run reads Current for its transaction name and
 * curtain branch. Both entry points follow the same path: load saved settings, collect elements
 * through EshikService, resolve levels and materials, then call Run. Execute adds a license check,
 * a form and settings saving. RunForAgent skips the form and overrides some settings from its
 * arguments.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel.Core.Utils;

namespace PelraRel._09_Arxitektura.EshikJadvali;

/// <summary>
/// Эшиклар спецификацияси ва разверткаси: маркалаш, изоҳ ва қаватлар, Revit жадвали, Legend ва «Форма 3» лист.
/// Деразалар ва витражлар шу буйруқнинг ўз турлари билан ишлайди.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class EshikJadvaliCommand : IExternalCommand
{
    /// <summary>
    /// Subclasses change only this value; everything else in the command is shared.
    /// </summary>
    protected virtual JadvalKind Kind => JadvalKind.Door;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The license check comes first, so a denied run returns Cancelled before the document or
        // JadvalKind.Current is touched.
        if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
        // Current is static and stays set after the command ends; the next command or agent call
        // must set it again.
        JadvalKind.Current = Kind;
        string title = Kind.Title;
        try
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            string statePath = SimpleStateFile.PathOf(Kind.StateFile);
            EshikSettings s;
            // A missing file (null) or a failed read both fall back to fresh settings with the
            // kind's default mark prefix, so a bad state file never aborts the command.
            try { s = SimpleStateFile.Load<EshikSettings>(statePath) ?? new EshikSettings { MarkPrefix = Kind.DefaultPrefix }; }
            catch { s = new EshikSettings { MarkPrefix = Kind.DefaultPrefix }; }

            var svc = new EshikService(doc);
            List<DoorInfo> doors = svc.Collect();
            // Nothing to schedule: the user gets a message and no transaction is opened.
            if (doors.Count == 0)
            {
                LTaskDialog.Show(title, "Моделда " + Kind.Plural + " топилмади.");
                return Result.Cancelled;
            }
            // Called here with false, outside any transaction; Run calls it again with true inside
            // its transaction, after marking.
            svc.ApplyNames(doors, s, false);
            List<LevelRow> levels = svc.LevelRows(doors, EshikSettings.DecodeMap(s.LevelMap));
            Dictionary<string, string> materials = svc.Materials(doors, EshikSettings.DecodeMap(s.MaterialMap));
            // Only tells the form whether a schedule with EshikSchedule.ViewName is already in the
            // model.
            bool exists = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Any(v => v.Name == EshikSchedule.ViewName);
            // The second count is distinct marks, e.g. 12 doors marked ДВ-1 ×5 and ДВ-2 ×7 give 12
            // and 2.
            using (var form = new EshikForm(s, doors.Count, doors.Select(d => d.Mark).Distinct().Count(), levels, materials, svc.Warnings, exists, new List<TypeFix>()))
                if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
            // Settings are saved only after OK, so cancelling leaves the state file unchanged; a
            // failed save is ignored.
            try { SimpleStateFile.Save(s, statePath); } catch { }

            var warnings = new List<string>();
            var report = new List<string>();
            // created is null here, so no element ids are collected in interactive mode.
            Run(doc, s, svc, doors, levels, materials, null, warnings, report, out ViewSheet sheet, out ViewSchedule vs);
            // The sheet is preferred over the schedule as the view to open; a failed view switch
            // does not fail the command.
            if (sheet != null) { try { uidoc.ActiveView = sheet; } catch { } }
            else if (vs != null) { try { uidoc.ActiveView = vs; } catch { } }
            var dialog = new LTaskDialog(title) { MainInstruction = Kind.Title, MainContent = string.Join("\n", report) };
            // Warnings are deduplicated and capped at 30 in the expanded section.
            if (warnings.Count > 0) dialog.ExpandedContent = string.Join("\n", warnings.Distinct().Take(30));
            dialog.Show();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            ErrorReporter.Show(title, ex);
            return Result.Failed;
        }
    }

    /// <summary>Агент учун: спецификация, развертка ва лист.</summary>
    public static bool RunForAgent(Document doc, JadvalKind kind, string? prefix, bool legend, bool onSheet, List<ElementId> created, out string result) =>
        RunForAgent(doc, kind, prefix, true, legend, onSheet, created, out result);

    /// <summary>
    /// Агент учун, формасиз: сақланган созламалар билан; prefix берилса маркалар автоматик қўйилади.
    /// </summary>
    public static bool RunForAgent(Document doc, JadvalKind kind, string? prefix, bool schedule, bool legend, bool onSheet,
        List<ElementId> created, out string result)
    {
        JadvalKind.Current = kind;
        EshikSettings s;
        try { s = SimpleStateFile.Load<EshikSettings>(SimpleStateFile.PathOf(kind.StateFile)) ?? new EshikSettings { MarkPrefix = kind.DefaultPrefix }; }
        catch { s = new EshikSettings { MarkPrefix = kind.DefaultPrefix }; }
        // A non-blank prefix forces automatic marking and is trimmed, e.g. "  ОК- " becomes "ОК-";
        // a null or blank prefix keeps the saved AutoMark and prefix.
        if (!string.IsNullOrWhiteSpace(prefix)) { s.AutoMark = true; s.MarkPrefix = prefix!.Trim(); }
        // These overrides apply to this run only; this method never writes them back to the state
        // file.
        s.MakeSchedule = schedule; s.MakeLegend = legend; s.PlaceOnSheet = onSheet;

        var svc = new EshikService(doc);
        List<DoorInfo> doors = svc.Collect();
        if (doors.Count == 0) { result = kind.Plural + " топилмади"; return false; }
        svc.ApplyNames(doors, s, false);
        List<LevelRow> levels = svc.LevelRows(doors, EshikSettings.DecodeMap(s.LevelMap));
        Dictionary<string, string> materials = svc.Materials(doors, EshikSettings.DecodeMap(s.MaterialMap));
        var warnings = new List<string>();
        var report = new List<string>();
        Run(doc, s, svc, doors, levels, materials, created, warnings, report, out _, out _);
        // Example result: 12 doors gives the plural, "12 та;", the report lines, and at most four
        // distinct warnings after a ⚠ sign.
        result = kind.Plural + ": " + doors.Count + " та; " + string.Join(" ", report)
               + (warnings.Count > 0 ? " ⚠ " + string.Join("; ", warnings.Distinct().Take(4)) : string.Empty);
        return true;
    }

    /// <summary>Маркалаш, қаторлар, параметрлар, жадвал, развертка ва лист — битта транзакцияда.</summary>
    public static List<MarkRow> Run(Document doc, EshikSettings s, EshikService svc, List<DoorInfo> doors, List<LevelRow> levels,
        Dictionary<string, string> materials, List<ElementId>? created, List<string> warnings, List<string> report,
        out ViewSheet? sheet, out ViewSchedule? vs)
    {
        // Both outs stay null when their step is switched off or fails.
        sheet = null; vs = null;
        // Белги оиласи лойиҳа транзакциясидан ташқарида тайёрланади.
        string otm = s.MakeLegend ? EshikOtmetka.Prepare(doc, warnings) : null;
        List<MarkRow> rows;
        using (var t = new Transaction(doc, "PelraRel: " + JadvalKind.Current.Title))
        {
            t.Start();
            // Old helper parameters are removed before marking and parameter writing in the same
            // transaction.
            EshikParams.RemoveOld(doc, warnings, report);
            List<string> sections = svc.Sections(doors, EshikSettings.DecodeList(s.SectionOrder));
            // Without AutoMark, door and window marks stay as they are; only curtain walls get
            // their marks filled.
            if (s.AutoMark) EshikMarking.Apply(doc, doors, s.MarkPrefix, sections, warnings, report);
            else if (JadvalKind.Current.IsCurtain) EshikMarking.FillCurtainMarks(doors, s.MarkPrefix, warnings, report);
            // Names are applied again after marking, so they reflect the new marks.
            svc.ApplyNames(doors, s, true);
            warnings.AddRange(svc.Warnings);
            // The column list built here is what the legend is laid out from.
            rows = svc.Build(doors, levels, sections, materials, out List<string> columns);
            EshikParams.WriteNotes(rows, warnings);
            // Floor values written here are handed to the schedule builder.
            Dictionary<int, string> floors = EshikParams.WriteFloors(doc, rows, warnings);
            if (s.MakeSchedule) vs = EshikSchedule.Build(doc, s.GroupBySection, floors, warnings, report);
            View? legend = s.MakeLegend ? EshikLegend.Build(doc, rows, columns, otm, warnings, report) : null;
            if (vs != null) created?.Add(vs.Id);
            if (legend != null) created?.Add(legend.Id);
            // A sheet is made only when a schedule exists; a legend alone is never placed.
            if (s.PlaceOnSheet && vs != null)
            {
                // A placement error is turned into a warning, so the schedule and legend are still
                // committed.
                try { sheet = EshikSheet.Place(doc, vs, legend != null ? new List<View> { legend } : new List<View>(), warnings, report); }
                catch (Exception ex) { warnings.Add("Листга жойлаб бўлмади: " + ex.Message); }
                if (sheet != null) created?.Add(sheet.Id);
            }
            // Any exception thrown before this line leaves the transaction uncommitted, and
            // disposing it rolls back every change from this run.
            t.Commit();
        }
        return rows;
    }
}

/// <summary>Деразалар спецификацияси ва разверткаси (эшиклар жадвали билан бир хил).</summary>
[Transaction(TransactionMode.Manual)]
public class DerazaJadvaliCommand : EshikJadvaliCommand
{
    /// <summary>
    /// Same pipeline with the window kind.
    /// </summary>
    protected override JadvalKind Kind => JadvalKind.Window;
}

/// <summary>Витражлар (Curtain wall) спецификацияси ва разверткаси.</summary>
[Transaction(TransactionMode.Manual)]
public class VitrajJadvaliCommand : EshikJadvaliCommand
{
    /// <summary>
    /// Same pipeline with the curtain-wall kind.
    /// </summary>
    protected override JadvalKind Kind => JadvalKind.Curtain;
}
