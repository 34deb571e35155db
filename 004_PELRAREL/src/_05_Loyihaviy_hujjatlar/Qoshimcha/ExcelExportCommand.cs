/*
 * Reads the schedules the user picks from the open Revit document into memory as rows of cell
 * strings, then hands them to ExcelWriter to build an xlsx workbook. Execute collects the eligible
 * schedules sorted by name and lets a dialog choose schedules and a target path. It reads every
 * chosen table before any file is written, then reports the sheet and row counts with an option to
 * open the file. ReadTable first tries per-cell GetCellText reading and falls back to a temporary
 * tab-delimited export when Revit throws ModificationForbiddenException or its
 * InvalidOperationException. Both readers drop rows whose cells are all blank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using Forms = System.Windows.Forms;
using PelraRel.Core.Licensing;

namespace PelraRel._05_Loyihaviy_hujjatlar.Qoshimcha
{
    /// <summary>
    /// Экспорт выбранных спецификаций (расписаний) в книгу xlsx.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class ExcelExportCommand : IExternalCommand
    {
        private const string Title = "PelraRel — Excel'га экспорт";

        public Result Execute(ExternalCommandData commandData,
                              ref string message, ElementSet elements)
        {
            // The license check runs before anything is collected or shown, and a refusal returns
            // Cancelled rather than Failed.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null) return Result.Cancelled;
            Document doc = uidoc.Document;

            try
            {
                // Templates, title block revision schedules and internal keynote schedules are
                // excluded, and sorting by name gives the dialog an alphabetical list.
                List<ViewSchedule> schedules = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .Where(s => !s.IsTemplate && !s.IsTitleblockRevisionSchedule &&
                                !s.IsInternalKeynoteSchedule)
                    .OrderBy(s => s.Name)
                    .ToList();
                if (schedules.Count == 0)
                {
                    LTaskDialog.Show(Title, "Лойиҳада жадваллар топилмади.");
                    return Result.Cancelled;
                }
                // This is null when the active view is not a schedule, and it is passed to the
                // dialog alongside the full list.
                ViewSchedule active = doc.ActiveView as ViewSchedule;

                string path;
                List<ViewSchedule> chosen;
                // The dialog is disposed before reading starts, so only its Chosen list and
                // FilePath values are kept.
                using (ExcelExportForm dlg = new ExcelExportForm(schedules, active, doc.Title))
                {
                    if (dlg.ShowDialog() != Forms.DialogResult.OK) return Result.Cancelled;
                    chosen = dlg.Chosen;
                    path = dlg.FilePath;
                }

                // ── чтение таблиц (в памяти до записи файла) ──
                List<Tuple<string, List<List<string>>>> tables = chosen
                    .Select(s => Tuple.Create(s.Name, ReadTable(s))).ToList();

                // Every table is read before Write is called, so a read failure throws before the
                // workbook is created, and the returned number is the total row count across all
                // sheets.
                int rows = ExcelWriter.Write(path, tables);

                LTaskDialog done = new LTaskDialog(Title);
                done.MainInstruction = "Экспорт тугади";
                done.MainContent = chosen.Count + " та жадвал, " + rows + " та қатор.\n" + path;
                done.CommonButtons = TaskDialogCommonButtons.Close;
                done.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Файлни очиш");
                // Only the command link opens the file, and closing the dialog simply ends the
                // command.
                if (done.Show() == TaskDialogResult.CommandLink1)
                {
                    try
                    {
                        // Shell execution opens the path with whatever application the system
                        // associates with xlsx, and a launch failure is swallowed so the export
                        // still returns Succeeded.
                        System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
                    }
                    catch { /* нет ассоциации */ }
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception is reported, copied into message for Revit and shown to the user
                // before returning Failed.
                CrashReporter.Report("ExcelExportCommand", ex, "command", false);
                message = ex.Message;
                LTaskDialog.Show(Title, ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>Чтение таблицы спецификации; при ошибке прямого чтения — через экспорт в TXT.</summary>
        public static List<List<string>> ReadTable(ViewSchedule schedule)
        {
            // Only these two Revit exception types trigger the fallback, and any other exception
            // propagates to Execute's handler. GetCellText errors are already caught per cell, so
            // the fallback can only come from table or section access.
            try { return ReadTableDirect(schedule); }
            catch (ModificationForbiddenException) { }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
            return ReadTableViaExport(schedule);
        }

        /// <summary>
        /// Резерв: экспорт спецификации во временный TXT и его построчное чтение.
        /// </summary>
        private static List<List<string>> ReadTableViaExport(ViewSchedule schedule)
        {
            // A GUID-named folder per call keeps the fixed file name t.txt from colliding with
            // other exports or leftovers.
            string dir = Path.Combine(Path.GetTempPath(), "PelraRel_xls_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The tab delimiter matches the Split on tab characters below, and the title and
                // multi-row headers are included so the output starts with heading rows like the
                // direct reader does.
                ViewScheduleExportOptions opt = new ViewScheduleExportOptions
                {
                    FieldDelimiter = "\t",
                    TextQualifier = ExportTextQualifier.DoubleQuote,
                    Title = true,
                    ColumnHeaders = ExportColumnHeaders.MultipleRows,
                    HeadersFootersBlanks = true
                };
                schedule.Export(dir, "t.txt", opt);
                string file = Path.Combine(dir, "t.txt");
                List<List<string>> rows = new List<List<string>>();
                // The exported file is decoded as UTF-16, and each line becomes one row.
                foreach (string line in File.ReadAllLines(file, System.Text.Encoding.Unicode))
                {
                    List<string> cells = line.Split('\t').Select(x => x ?? string.Empty).ToList();
                    if (cells.Any(x => !string.IsNullOrWhiteSpace(x))) rows.Add(cells);
                }
                return rows;
            }
            finally
            {
                // The folder is deleted recursively, and errors are ignored so cleanup never
                // replaces the returned rows or an exception already in flight.
                try { Directory.Delete(dir, true); } catch { /* best-effort */ }
            }
        }

        /// <summary>Прямое чтение ячеек через GetCellText — основной путь.</summary>
        private static List<List<string>> ReadTableDirect(ViewSchedule schedule)
        {
            List<List<string>> rows = new List<List<string>>();
            TableData data = schedule.GetTableData();
            // Only the header and body sections are read, in that order, so title and column
            // heading rows come before data rows.
            foreach (SectionType st in new[] { SectionType.Header, SectionType.Body })
            {
                TableSectionData sec = data.GetSectionData(st);
                // A missing section is skipped instead of failing the whole table.
                if (sec == null) continue;
                int c0 = sec.FirstColumnNumber;
                int c1 = sec.LastColumnNumber;
                for (int r = sec.FirstRowNumber; r <= sec.LastRowNumber; r++)
                {
                    List<string> cells = new List<string>();
                    for (int c = c0; c <= c1; c++)
                    {
                        string t;
                        // A cell that cannot be read becomes an empty string instead of aborting
                        // the table.
                        try { t = schedule.GetCellText(st, r, c); }
                        catch { t = string.Empty; }
                        cells.Add(t ?? string.Empty);
                    }
                    // All-blank rows are dropped, so the sheet can have fewer rows than the
                    // schedule.
                    if (cells.Any(x => !string.IsNullOrWhiteSpace(x))) rows.Add(cells);
                }
            }
            return rows;
        }
    }
}
