/*
 * Reads the sandwich panels already in the model and adds trim (добор) pieces to the walls that
 * carry them, then reports what was made. The target walls are the selected walls that have
 * panels; if none of the selected walls have panels, every wall with panels is used. A single
 * transaction then ensures the parameters, optionally deletes the old pieces, runs the engine,
 * ensures the schedule and optionally draws the nodes. After that, a dialog shows the engine's
 * totals. The licence check comes first, and any exception is reported and returned as Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;

namespace PelraRel._09_Arxitektura.SendvichPanel
{
    /// <summary>Сэндвич деворларга добор элементлари, маҳкамлаш ҳисоби, узеллар спецификацияси ва чизмалари.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class SendvichDoborCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Добор элементлари";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A denied licence ends the command as Cancelled before the document is touched.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null) return Result.Cancelled;
            Document doc = uidoc.Document;

            try
            {
                // A SendvichEngine with default settings is used only to read the existing panels.
                // No panels are created here, so an empty result means the walls must be split
                // first.
                List<SpPanel> panels = new SendvichEngine(doc, new SendvichSettings()).CollectModelPanels();
                if (panels.Count == 0)
                {
                    LTaskDialog.Show(Title, "Моделда сэндвич панеллар йўқ. Аввал «Сэндвич панеллар» буйруғи билан деворларни бўлинг.");
                    return Result.Cancelled;
                }
                // Selected panel walls only; with none selected, every wall that has panels.
                var panelWalls = new HashSet<ElementId>(panels.Select(p => p.WallId));
                List<ElementId> wallIds = uidoc.Selection.GetElementIds().Where(panelWalls.Contains).ToList();
                if (wallIds.Count == 0) wallIds = panelWalls.ToList();

                // No dialog edits these settings, so their default values decide whether Redo and
                // Drawings run.
                var s = new SpDoborSettings();
                var engine = new SpDoborEngine(doc, s);
                // drawings stays null when Drawings is off, and the null leaves the extra line out
                // of the final message.
                string walls, drawings = null;
                ViewSchedule spec;
                using (Transaction t = new Transaction(doc, "Сэндвич панеллар: добор элементлари"))
                {
                    SendvichPanelCommand.Quiet(t);
                    t.Start();
                    // Every step shares one transaction. If any step throws, Commit is never
                    // reached and disposing the transaction rolls back all changes.
                    engine.EnsureParams();
                    if (s.Redo) engine.DeleteOld();
                    walls = engine.Run(panels, wallIds);
                    spec = engine.EnsureSchedule();
                    if (s.Drawings)
                        drawings = new SpNodeDrawings(doc, panels.Where(p => wallIds.Contains(p.WallId)).Max(p => p.ThickMm)).Create(spec);
                    t.Commit();
                }

                // Meters is rounded to one decimal (123.46 → 123.5). The clash count appears only
                // when it is above zero, and SpecName stands in when no schedule was returned.
                LTaskDialog.Show(Title,
                    "Добор элементлари: " + walls + ", " + engine.Pieces + " та, " + Math.Round(engine.Meters, 1) + " п.м.\n"
                    + "Опорный профиль ПХГ: колонналар бўйича " + engine.ByColumns + ", ўқлар бўйича " + engine.ByGrids + " девор"
                    + (engine.Clashes > 0 ? ", колоннага жуда яқин: " + engine.Clashes : "") + ".\n"
                    + "Спецификация: «" + (spec?.Name ?? SpDoborEngine.SpecName) + "»."
                    + (drawings != null ? "\n" + drawings : ""));
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The message is set as well as shown, so Revit also receives the error text.
                CrashReporter.Report(Title, ex, "sendvich-dobor", false);
                message = ex.Message;
                LTaskDialog.Show(Title, "Хато: " + ex.Message);
                return Result.Failed;
            }
        }
    }
}
