/*
 * Builds steel framing around wall openings: it takes the selected walls or asks the user to pick
 * them, then offers three choices. The choices are framing openings only, openings plus middle
 * posts, or jumping to the family library. Run opens the specification template before any
 * transaction and does the placement in a first transaction. It builds the metal specification in
 * a second transaction that may roll back alone, and merges both into one undo step. Notes and
 * errors from the service and the specification are deduplicated, localized and shown as a report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel.Core.Services;
using PelraRel.Core.UI;

namespace PelraRel._11_Metall
{
    /// <summary>«Проём каркаси»: деворлардаги дераза/эшик проёмларига стойка ва перемычка буюмлари.</summary>
    [Transaction(TransactionMode.Manual)]
    public class MetallProyomKarkasCommand : IExternalCommand
    {
        internal static string Title => Lang.Pick("PelraRel — Проём каркаси", "PelraRel — Каркас проёмов");

        /// <summary>
        /// Limits interactive picking to walls; references to faces or edges are never accepted.
        /// </summary>
        private sealed class WallFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is Wall;
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            var uidoc = commandData.Application.ActiveUIDocument;
            var doc = uidoc.Document;
            try
            {
                // Walls that are already selected are used first; other selected elements are
                // silently ignored.
                var walls = uidoc.Selection.GetElementIds()
                                 .Select(doc.GetElement)
                                 .OfType<Wall>()
                                 .ToList();

                if (walls.Count == 0)
                {
                    // Pressing Esc during picking throws OperationCanceledException, which the
                    // catch below turns into Cancelled.
                    walls = uidoc.Selection
                                 .PickObjects(ObjectType.Element, new WallFilter(),
                                     Lang.Pick("Эшик/дераза проёмлари бор деворларни танланг ва «Готово» ни босинг", "Выберите стены с проёмами дверей/окон и нажмите «Готово»"))
                                 .Select(r => doc.GetElement(r))
                                 .OfType<Wall>()
                                 .ToList();
                }

                if (walls.Count == 0) return Result.Cancelled;

                var ask = new LTaskDialog(Title)
                {
                    MainInstruction = Lang.Pick("Нима қўйилсин?", "Что установить?"),
                    MainContent =
                        Lang.Pick("Ўрта стойка — девор учлари ва проёмлар орасидаги ҳар бир оралиқ (" + 1000 + " мм дан узун) ўртасига 4 уголокли стойка.", "Средняя стойка — 4-уголковая стойка посередине каждого участка стены между торцами и проёмами (длиннее " + 1000 + " мм)."),
                    CommonButtons = TaskDialogCommonButtons.Cancel,
                };
                ask.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                    Lang.Pick("Проёмлар каркаси", "Каркас проёмов"),
                    Lang.Pick("Стойка, перемычка ва (деразада) подоконник остида перемычка", "Стойки, перемычки и (у окон) перемычка под подоконником"));
                ask.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                    Lang.Pick("Проёмлар + оралиқлар ўртасига стойка", "Проёмы + стойки посередине участков"),
                    Lang.Pick("Проёми йўқ деворларга ҳам", "В том числе для стен без проёмов"));
                ask.AddCommandLink(TaskDialogCommandLinkId.CommandLink3,
                    Lang.Pick("Оилалар кутубхонаси…", "Библиотека семейств…"),
                    Lang.Pick("Стойка, перемычка ва бошқа оилаларни превью билан кўриб, лойиҳага юклаш", "Просмотреть стойки, перемычки и другие семейства с превью и загрузить в проект"));
                var pick = ask.Show();
                // The library option hands off to FamilyLibraryCommand.Show and reports Succeeded
                // whatever happens there.
                if (pick == TaskDialogResult.CommandLink3)
                {
                    FamilyLibraryCommand.Show(doc);
                    return Result.Succeeded;
                }
                if (pick != TaskDialogResult.CommandLink1 && pick != TaskDialogResult.CommandLink2) return Result.Cancelled;

                // The second command link turns on middle posts between wall ends and openings;
                // the first frames openings only.
                var result = Run(doc, walls, true, out message, middlePosts: pick == TaskDialogResult.CommandLink2);
                // Спецификация ёзилган бўлса, унинг варағи очилсин.
                var ssheet = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>().FirstOrDefault(s => !s.IsPlaceholder && s.Name == "Металл спецификацияси");
                if (result == Result.Succeeded && ssheet != null && uidoc != null)
                {
                    // A failed view switch is ignored, because the framing is already committed.
                    try { uidoc.RequestViewChange(ssheet); } catch { }
                }
                return result;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                CrashReporter.Report(nameof(MetallProyomKarkasCommand), ex, "command", false); LTaskDialog.Show(Title, ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>Ҳисобот матнини қайтаради (умумий босқич учун).</summary>
        internal static Result Run(Document doc, IList<Wall> walls, bool showReport, out string report, bool middlePosts = false)
        {
            // The service holds the counts and messages of the run in its Result, which is read
            // after the transactions finish.
            var service = new ProyomKarkasService(doc) { MiddlePosts = middlePosts };

            // Спецификация шаблони БИР марта (Transaction'дан ТАШҚАРИДА) очилади.
            var spec = new ProyomKarkasSpec(doc);
            // The template is opened once, before any transaction starts.
            if (spec.NeedsTemplate()) spec.OpenTemplate(doc.Application);

            ProyomResult r;
            List<string> notes;
            try
            {
                // Assimilate merges the framing and specification transactions into a single undo
                // entry named Title.
                using (var tg = new TransactionGroup(doc, Title))
                {
                    tg.Start();
                    // Биринчи транзакция — каркас.
                    using (var t = new Transaction(doc, Lang.Pick("Проём стойка ва перемычкалари", "Стойки и перемычки проёмов")))
                    {
                        t.Start();
                        SteelUi.Quiet(t);
                        service.Run(walls);
                        t.Commit();
                    }
                    // Спецификация — алоҳида, иккиламчи транзакция: у бузилса ҳам каркас
                    // қолади ва изоҳлар орасида хабар кўрсатилади.
                    if (service.Result.Posts + service.Result.Lintels > 0)
                    {
                        using (var t = new Transaction(doc, Lang.Pick("Металл спецификацияси", "Спецификация металла")))
                        {
                            t.Start();
                            SteelUi.Quiet(t);
                            try { spec.Build(); t.Commit(); }
                            catch (Exception exs) { t.RollBack(); spec.Notes.Add("Спецификация листи йиғилмади: " + exs.Message); }
                        }
                    }
                    tg.Assimilate();
                }
            }
            finally
            {
                // The template is closed even when placement throws; the exception then propagates
                // to Execute.
                spec.CloseTemplate();
            }

            r = service.Result;
            var rep = new StringBuilder();
            rep.AppendLine(Lang.Pick("Деворлар: ", "Стен: ") + walls.Count + Lang.Pick(", проёмлар: ", ", проёмов: ") + r.Openings);
            rep.AppendLine(Lang.Pick("Стойкалар: ", "Стоек: ") + r.Posts + Lang.Pick(", перемычкалар: ", ", перемычек: ") + r.Lintels + (r.Replaced > 0 ? Lang.Pick(" (алмаштирилган проёмлар: ", " (заменено проёмов: ") + r.Replaced + ")" : ""));
            if (r.Sills > 0 || r.MiddlePosts > 0)
                rep.AppendLine(Lang.Pick("Шундан подоконник остида: ", "Из них под подоконником: ") + r.Sills + Lang.Pick(", оралиқ ўртасидаги стойкалар: ", ", средних стоек: ") + r.MiddlePosts);
            if (spec.Sheet != null)
                rep.AppendLine(Lang.Pick("Спецификация: «", "Спецификация: «") + spec.Sheet.SheetNumber + " — " + spec.Sheet.Name + "»");

            // Нусхаланишларни олиб ташлаб кўрсатиш.
            notes = r.Notes.Concat(spec.Notes).Distinct().ToList();
            if (notes.Count > 0)
            {
                rep.AppendLine();
                foreach (var n in notes.Take(15)) rep.AppendLine("• " + ProyomKarkasText.Local(n));
            }
            if (r.Errors.Count > 0)
            {
                rep.AppendLine();
                rep.AppendLine(Lang.Pick("Хатолар:", "Ошибки:"));
                // Errors are deduplicated and capped at 15 entries, the same way as the notes.
                foreach (var e in r.Errors.Distinct().Take(15)) rep.AppendLine("• " + ProyomKarkasText.Local(e));
            }
            report = rep.ToString().TrimEnd();
            if (showReport) LTaskDialog.Show(Title, report);
            // Failed means nothing was placed, even though the transactions themselves committed.
            return r.Posts + r.Lintels > 0 ? Result.Succeeded : Result.Failed;
        }
    }
}
