/*
 * External command that has the user pick a straight path, asks for railing settings, and then
 * generates the railing in one transaction. Inside that transaction it removes the preview, binds
 * shared parameters, runs the generator engine and rebuilds the schedule. A summary follows in
 * Russian or Uzbek. The licence check runs before any interaction. The preview element is deleted
 * on every cancel and failure path where a path was picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel._09_Arxitektura.OgrajdenieHisobi.Forms;
using PelraRel._09_Arxitektura.OgrajdenieHisobi.Services;
using PelraRel.Core.Localization;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace PelraRel._09_Arxitektura.OgrajdenieHisobi.Commands;

/// <summary>
/// Manual mode: the command opens and commits its own transaction.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class OgrajdenieGeneratorCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!Core.Licensing.LicenseGuard.Demand(GetType()))
            return Result.Cancelled;
        // Cancellations are rethrown without a crash report. Any other exception that escapes
        // ExecuteCore's own handlers is reported, then rethrown.
        try { return ExecuteCore(commandData, ref message, elements); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Core.Feedback.CrashReporter.Report("OgrajdenieGeneratorCommand", ex, "command", false); throw; }
    }

    private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiApp = commandData.Application;
        var uiDoc = uiApp.ActiveUIDocument;
        var doc = uiDoc.Document;

        var pathService = new PathSelectionService();
        // Declared outside the try so the catch blocks can still delete the preview.
        Models.PathSelectionResult? pathResult = null;

        try
        {
            pathResult = pathService.PickStraightPath(uiDoc);
            if (pathResult == null || pathResult.Path == null)
                return Result.Cancelled;

            // The picked length converted to millimetres becomes the form's default, so a 10 ft
            // path gives 3048.
            var defaultLength = UnitUtils.ConvertFromInternalUnits(pathResult.Path.Length, UnitTypeId.Millimeters);
            using var form = new OgrajdenieGeneratorForm(defaultLength);
            if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                // No transaction is open at this point, unlike the deletion inside the transaction
                // below, which uses the in-transaction variant.
                pathService.DeletePreview(doc, pathResult.PreviewElementId);
                return Result.Cancelled;
            }

            var settings = form.Settings;
            Models.GeneratorResult result;
            IList<string> missingSharedParams;
            ViewSchedule schedule;

            using (var tx = new Transaction(doc, "PelraRel — Ограждение генератор"))
            {
                tx.Start();
                // Deleting the preview inside the same transaction ties its removal to the commit
                // or rollback of the generation.
                pathService.DeletePreviewInOpenTransaction(doc, pathResult.PreviewElementId);

                var sharedService = new SharedParameterBindingService();
                // Returns the names it could not bind; they are merged into the final report.
                missingSharedParams = sharedService.EnsureTargetCategoryInstanceBindings(doc, uiApp.Application);
                doc.Regenerate();

                var engine = new OgrajdenieGeneratorEngine();

                // Бошланиш ҳошияси + ёнбош оғиш (мм): чизилган чизиқ йўналиши бўйича.
                // Иккаласи ҳам 0 бўлса, чизиқ ўзгармайди.
                var effectivePath = pathResult.Path;
                // A rebuild happens for a non-zero offset of either sign or for a positive indent;
                // a negative indent alone is ignored. The rebuilt line takes settings.LengthMm as
                // its length, while an unchanged path keeps the picked length.
                if (Math.Abs(settings.OffsetMm) > 1e-6 || settings.StartIndentMm > 1e-6)
                {
                    var ps = effectivePath.GetEndPoint(0);
                    var u = (effectivePath.GetEndPoint(1) - ps).Normalize();     // ҳисоблаш йўналишида
                    // u rotated 90° counter-clockwise in plan, so a positive offset moves the line
                    // to the left of the drawing direction. For a path from (0,0) to (10,0) ft
                    // with indent 500 and offset 200, the origin is about (1.64, 0.66) ft.
                    var v = new XYZ(-u.Y, u.X, 0);                              // горизонтал нормаль
                    var origin = ps
                        + u * UnitUtils.ConvertToInternalUnits(settings.StartIndentMm, UnitTypeId.Millimeters)
                        + v * UnitUtils.ConvertToInternalUnits(settings.OffsetMm, UnitTypeId.Millimeters);
                    effectivePath = Line.CreateBound(
                        origin,
                        origin + u * UnitUtils.ConvertToInternalUnits(settings.LengthMm, UnitTypeId.Millimeters));
                }

                result = engine.Generate(doc, uiApp.Application, effectivePath, settings, pathResult.Elevation);
                doc.Regenerate();

                var scheduleService = new OgrajdenieScheduleService();
                schedule = scheduleService.Recreate(doc);
                // If anything throws before Commit, disposing the transaction rolls everything
                // back, including the preview deletion, and the catch then deletes the preview
                // again.
                tx.Commit();
            }

            var allMissing = new List<string>();
            if (missingSharedParams != null)
                allMissing.AddRange(missingSharedParams);
            if (result.MissingParameters != null)
                allMissing.AddRange(result.MissingParameters);

            // Duplicates are removed, and the list is appended only if any names remain.
            var missingText = allMissing.Distinct().Any()
                ? "\n\n" + (Lang.IsRussian ? "Не найдены параметры: " : "Топилмаган параметрлар: ") + string.Join(", ", allMissing.Distinct().ToArray())
                : "";

            // The category is resolved after the commit, only for display; "—" stands in when none
            // is found.
            var cat = new OgrajdenieCategoryService().Resolve(doc);
            var catName = cat != null ? cat.Name : "—";

            var ru = Lang.IsRussian;
            // Step and mass are formatted with the current culture, to one and three decimals
            // respectively, so 1234.56 mm shows as 1234.6.
            var text = ru
                ? "Готово.\n"
                  + (result.OnStair ? "Режим: по маршу лестницы (поручень по уклону марша)\n" : "Режим: горизонтальный\n")
                  + "Элементов спецификации: " + result.CreatedElements + "\n"
                  + "Стоек: " + result.PostCount + " шт.\n"
                  + "Фактический шаг стоек: " + result.ActualPostStepMm.ToString("0.#") + " мм\n"
                  + "Общая теоретическая масса: " + result.TotalMassKg.ToString("0.###") + " кг\n\n"
                  + "Категория: " + catName + "\n"
                  + "Спецификация: " + schedule.Name + "\n"
                  + "Диспетчер проекта → Ведомости/Спецификации." + missingText
                : "Тайёр.\n"
                  + (result.OnStair ? "Режим: лестница маршида (поручень марш қиялиги бўйича)\n" : "Режим: текис\n")
                  + "Спецификация элементлари: " + result.CreatedElements + "\n"
                  + "Стойка: " + result.PostCount + " дона\n"
                  + "Фактик стойка шаги: " + result.ActualPostStepMm.ToString("0.#") + " мм\n"
                  + "Умумий назарий масса: " + result.TotalMassKg.ToString("0.###") + " кг\n\n"
                  + "Категория: " + catName + "\n"
                  + "Спецификация: " + schedule.Name + "\n"
                  + "Project Browser → Ведомости/Спецификации ичида." + missingText;

            LTaskDialog.Show(
                ru ? "PelraRel — Генератор ограждений" : "PelraRel — Ограждение генератор",
                text);

            return Result.Succeeded;
        }
        catch (OperationCanceledException)
        {
            // When cancellation comes during path picking, pathResult is still null and there is
            // no preview to delete.
            if (pathResult != null)
                pathService.DeletePreview(doc, pathResult.PreviewElementId);
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            if (pathResult != null)
            {
                // The cleanup is wrapped so a failed deletion cannot replace the original error
                // shown below.
                try { pathService.DeletePreview(doc, pathResult.PreviewElementId); }
                catch { }
            }

            // The message goes both to Revit's failure text and to the dialog.
            message = ex.Message;
            LTaskDialog.Show(
                "PelraRel — Хато",
                ex.Message);

            return Result.Failed;
        }
    }
}
