/*
 * Debug command that shows in a dialog what SheetCollectionService collects for one sheet picked
 * in the Project Browser. Execute runs the license check and wraps ExecuteCore so unexpected
 * exceptions get reported. ExecuteCore finds the sheet, asks the service for its data and prints
 * title blocks, viewports, schedules and text notes as plain text.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel.Core.Feedback;

namespace PelraRel
{
    /// <summary>
    /// Read-only mode, so the command cannot open a transaction and only reads the model.
    /// </summary>
    [TransactionAttribute(TransactionMode.ReadOnly)]
    public class SheetDataTestCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // The license check sits outside the try, so a refusal returns Cancelled without
            // producing a crash report.
            if (!LicenseGuard.Demand(GetType()))
                return Result.Cancelled;

            try
            {
                return ExecuteCore(commandData, ref message, elements);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // User cancellation goes straight back to Revit without a crash report.
                throw;
            }
            catch (Exception ex)
            {
                CrashReporter.Report("SheetDataTestCommand", ex, "command", false);
                // After reporting, the exception is rethrown so Revit still shows the failure.
                throw;
            }
        }

        private Result ExecuteCore(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            UIDocument? uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null)
                return Result.Cancelled;

            Document doc = uidoc.Document;

            // With no sheet selected, the user gets a hint and the command cancels.
            ViewSheet? sheet = GetSelectedSheet(uidoc, doc);
            if (sheet == null)
            {
                PelraRel.Core.Localization.LTaskDialog.Show(
                    "PelraRel",
                    "Аввал Project Browser'дан битта листни танланг.");
                return Result.Cancelled;
            }

            SheetCollectionService service = new SheetCollectionService();
            SheetData data = service.GetSheetData(doc, sheet);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.AppendLine($"SHEET: {data.Number}");
            sb.AppendLine($"NAME: {data.Name}");
            sb.AppendLine();

            sb.AppendLine($"TITLE BLOCKS: {data.TitleBlocks.Count}");
            foreach (SheetTitleBlockData t in data.TitleBlocks)
            {
                sb.AppendLine($"  {t.FamilyName} | {t.TypeName}");
            }
            sb.AppendLine();

            sb.AppendLine($"VIEWPORTS: {data.Viewports.Count}");
            foreach (SheetViewportData v in data.Viewports)
            {
                sb.AppendLine(
                    $"  {v.ViewName} | {v.ViewType} | Scale 1:{v.Scale} | " +
                    $"Center {v.Center.X:F2},{v.Center.Y:F2}");
            }
            sb.AppendLine();

            sb.AppendLine($"SCHEDULES: {data.Schedules.Count}");
            foreach (SheetScheduleData s in data.Schedules)
            {
                sb.AppendLine(
                    $"  {s.Name} | Center {s.Center.X:F2},{s.Center.Y:F2}");
            }
            sb.AppendLine();

            sb.AppendLine($"TEXT NOTES: {data.TextNotes.Count}");
            foreach (SheetTextNoteData note in data.TextNotes)
            {
                // Line breaks become spaces so each note stays on one report line; a \r\n pair
                // turns into two spaces.
                string shortText = note.Text.Replace('\r', ' ').Replace('\n', ' ');

                // Only longer notes are cut. A 130-character note keeps its first 100 characters
                // plus "...", 103 in total, while one of exactly 100 is shown whole.
                if (shortText.Length > 100)
                {
                    shortText = shortText.Substring(0, 100) + "...";
                }

                sb.AppendLine($"  {shortText}");
            }

            PelraRel.Core.Localization.LTaskDialog.Show("PelraRel Sheet Test", sb.ToString());

            return Result.Succeeded;
        }

        /// <summary>
        /// Returns the first ViewSheet among the selected ids, in the order the selection set
        /// yields them. Other selected elements and ids that resolve to null are skipped, and null
        /// comes back when no sheet is selected.
        /// </summary>
        private ViewSheet? GetSelectedSheet(UIDocument uidoc, Document doc)
        {
            ICollection<ElementId> ids = uidoc.Selection.GetElementIds();

            foreach (ElementId id in ids)
            {
                Element element = doc.GetElement(id);

                if (element is ViewSheet sheet)
                    return sheet;
            }

            return null;
        }
    }
}
