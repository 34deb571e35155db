/*
 * Numbers elements in the active Revit view by writing consecutive values into a parameter the
 * user chooses. Execute checks the license, gathers candidate categories from RaqamlashService and
 * shows RaqamlashForm. It then dispatches on the view and the settings: a schedule view goes to
 * RunSchedule; otherwise AutoMode chooses between RunAuto and the interactive RunPick. All three
 * paths share one settings object for parameter name, start, step and formatting, write through
 * RaqamlashService.Write, and end with Report, which shows the counts and the next number.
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
using PelraRel._09_Arxitektura.Raqamlash.Forms;
using Lang = PelraRel.Core.Localization.Lang;
using PelraRel._09_Arxitektura.Raqamlash.Models;
using PelraRel._09_Arxitektura.Raqamlash.Services;

namespace PelraRel._09_Arxitektura.Raqamlash.Commands
{
    /// <summary>
    /// Актив кўринишдаги элементларга кетма-кет рақам ёзади.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class RaqamlashCommand : IExternalCommand
    {
        /// <summary>
        /// Caption used for every dialog this command shows, including the error report.
        /// </summary>
        private const string Title = "PelraRel - Рақамлаш";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check runs before the try block, so a refusal returns Cancelled without
            // going through ErrorReporter.
            if (!LicenseGuard.Demand(GetType()))
            {
                return Result.Cancelled;
            }
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null)
                {
                    return Result.Cancelled;
                }
                Document doc = uidoc.Document;
                View view = doc.ActiveView;

                // Актив кўринишда ёзиладиган параметри бор элементлар категориялари.
                List<CategoryOption> categories = RaqamlashService.CollectCategories(doc, view);
                // An empty category list means there is nothing the form could offer, so the
                // command stops before showing it.
                if (categories.Count == 0)
                {
                    LTaskDialog.Show(Title, "Актив кўринишда рақамлаш мумкин бўлган (ёзиладиган параметри бор) элемент топилмади.");
                    return Result.Cancelled;
                }

                // The selection count is passed to the form, and the same ids are reused later
                // when OnlySelection is set.
                ICollection<ElementId> selection = uidoc.Selection.GetElementIds();
                RaqamlashSettings? s;
                using (RaqamlashForm form = new RaqamlashForm(categories, selection.Count))
                {
                    if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        return Result.Cancelled;
                    }
                    s = form.Settings;
                }

                // A category whose Tag is not an ElementId yields null, and every filter below
                // treats a null catId as "any category".
                ElementId? catId = s.Category.Tag as ElementId;

                // Жадвал (схема) кўриниши — жадвал тартиби бўйича рақамланади.
                if (view is ViewSchedule scheduleView)
                {
                    return RunSchedule(doc, scheduleView, s, catId, selection);
                }

                return s.AutoMode ? RunAuto(uidoc, doc, view, s, catId, selection)
                                  : RunPick(uidoc, doc, s, catId);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        // Ketma-ket «босиш». Esc — tugatish (OperationCanceledException tutiladi).
        private static Result RunPick(
            UIDocument uidoc, Document doc, RaqamlashSettings s, ElementId? catId)
        {
            // The filter limits picks to the chosen category and to elements that have the target
            // parameter, so clicks on other elements are not accepted.
            PickFilter filter = new PickFilter(catId, s.ParameterName);
            int next = s.StartNumber;
            int done = 0;
            int failed = 0;

            // The loop ends only when PickObject throws on Esc; the prompt shows the number the
            // next pick will receive.
            while (true)
            {
                Reference picked;
                try
                {
                    picked = uidoc.Selection.PickObject(
                        ObjectType.Element, filter,
                        Lang.T("Навбатдаги: ") + s.Format(next) + Lang.T("   — элементни босинг (тугатиш: Esc)"));
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    break;
                }

                Element? e = doc.GetElement(picked);
                if (e == null)
                {
                    // A reference that no longer resolves to an element is ignored, and the number
                    // stays the same.
                    continue;
                }

                // Each pick gets its own transaction, so every numbered element is a separate undo
                // step and earlier picks stay committed after Esc.
                using (Transaction t = new Transaction(doc, "PelraRel — Рақамлаш"))
                {
                    t.Start();
                    RaqamlashService.WriteResult result = RaqamlashService.Write(e, s.ParameterName, s.Format(next), next);
                    if (result == RaqamlashService.WriteResult.Done)
                    {
                        t.Commit();
                        done++;
                        next += s.Step;
                    }
                    else
                    {
                        // A failed write is rolled back and next is not advanced, so the following
                        // pick retries the same number.
                        t.RollBack();
                        failed++;
                    }
                }
            }

            // Pick mode has no skip step, so skippedFilled is passed as 0.
            Report(s, done, 0, 0, failed, next);
            return Result.Succeeded;
        }

        // Автоматик режим: саралаш тартиби бўйича.
        private static Result RunAuto(
            UIDocument uidoc, Document doc, View view, RaqamlashSettings s,
            ElementId? catId, ICollection<ElementId> selIds)
        {
            // With OnlySelection and an empty selection, nothing is collected and the "no
            // elements" dialog follows; RunSchedule falls back to the whole view in that case
            // instead.
            IEnumerable<Element> coll = s.OnlySelection
                ? selIds.Select(id => doc.GetElement(id)).Where(e => e != null)!
                : RaqamlashService.CollectInView(doc, view, catId);

            // Element types are dropped, so only placed instances are numbered. The category and
            // parameter checks repeat the PickFilter rules for the collected elements.
            List<Element> targets = coll
                .Where(e => !(e is ElementType))
                .Where(e => catId == null || (e.Category != null && e.Category.Id == catId))
                .Where(e => RaqamlashService.HasParam(e, s.ParameterName))
                .ToList();

            // Allaqachon raqamlangan elementlarni o'tkazish — mavjud raqamini saqlab
            // qoladi. O'tkazib yuborilganlar tartibda hisoblanmasdan chetlab o'tiladi.
            int skippedFilled = 0;
            // Elements whose parameter already has a value are removed before sorting, so they
            // keep their value and use up no number.
            if (s.SkipFilled)
            {
                int before = targets.Count;
                targets = targets.Where(e => !RaqamlashService.HasValue(e, s.ParameterName)).ToList();
                skippedFilled = before - targets.Count;
            }

            if (targets.Count == 0)
            {
                LTaskDialog.Show(Title, "Рақамлаш учун элемент топилмади." + (skippedFilled > 0 ? "\n(Тўлдирилганлари ўтказилди: " + skippedFilled + ")" : string.Empty));
                return Result.Cancelled;
            }

            // The tolerance is entered in millimetres and divided by 304.8 to get feet, Revit's
            // internal length unit; for example, 100 mm gives about 0.328 ft.
            List<Element> sorted = RaqamlashService.Sort(doc, targets, s.SortMode, s.ToleranceMm / 304.8);
            // The expected last value for the confirmation: start 1, step 2 and 5 elements give 1
            // + 4 × 2 = 9. Failed writes make the real last value lower.
            int last = s.StartNumber + ((sorted.Count - 1) * s.Step);

            TaskDialogResult confirm = LTaskDialog.Show(
                Title,
                sorted.Count + " та элементнинг «" + s.ParameterName + "» параметри рақамланади:\n" +
                s.Format(s.StartNumber) + " … " + s.Format(last) + "\n\nДавом этилсинми?",
                TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel);
            if (confirm != TaskDialogResult.Ok)
            {
                return Result.Cancelled;
            }

            int number = s.StartNumber;
            int done = 0;
            int failed = 0;
            // All writes share one transaction, which is committed even when some writes fail, so
            // successful ones are kept as a single undo step.
            using (Transaction t = new Transaction(doc, "PelraRel — Автоматик рақамлаш"))
            {
                t.Start();
                foreach (Element e in sorted)
                {
                    RaqamlashService.WriteResult result = RaqamlashService.Write(e, s.ParameterName, s.Format(number), number);
                    if (result == RaqamlashService.WriteResult.Done)
                    {
                        done++;
                        number += s.Step;
                    }
                    else
                    {
                        // The number is not advanced on failure, so the next element takes the
                        // number this one would have had and the sequence stays gapless.
                        failed++;
                    }
                }
                t.Commit();
            }

            Report(s, done, skippedFilled, 0, failed, number);
            return Result.Succeeded;
        }

        // Жадвал (схема) кўриниши — жадвалда кўринадиган қаторлар тартиби бўйича.
        // Параметр жадвалда кўринмаса, тартиб саралаш майдонлари бўйича олинади.
        // Ҳар янги гуруҳда рақамлаш бошланғич рақамдан қайта бошланади.
        private static Result RunSchedule(
            Document doc, ViewSchedule schedule, RaqamlashSettings s,
            ElementId? catId, ICollection<ElementId> selIds)
        {
            // If selection mode is on but nothing is selected, every matching element in the
            // schedule is used instead.
            IEnumerable<Element> coll = s.OnlySelection && selIds.Count > 0
                ? selIds.Select(id => doc.GetElement(id)).Where(e => e != null)!
                : RaqamlashService.CollectInView(doc, schedule, catId);

            List<Element> targets = coll
                .Where(e => !(e is ElementType))
                .Where(e => catId == null || (e.Category != null && e.Category.Id == catId))
                .Where(e => RaqamlashService.HasParam(e, s.ParameterName))
                .ToList();

            // Allaqachon raqamlangan elementlarni o'tkazish — mavjud raqamini saqlab
            // qoladi. O'tkazib yuborilganlar guruhlarga ham, tartibga ham kirmaydi.
            int skippedFilled = 0;
            if (s.SkipFilled)
            {
                int before = targets.Count;
                targets = targets.Where(e => !RaqamlashService.HasValue(e, s.ParameterName)).ToList();
                skippedFilled = before - targets.Count;
            }

            if (targets.Count == 0)
            {
                LTaskDialog.Show(Title, "Жадвалда рақамлаш учун элемент топилмади." + (skippedFilled > 0 ? "\n(Тўлдирилганлари ўтказилди: " + skippedFilled + ")" : string.Empty));
                return Result.Cancelled;
            }

            // Rows follow the order in which the schedule displays them, each with a group Prefix
            // and the elements shown on that row.
            List<RaqamlashService.DisplayRow>? rows =
                RaqamlashService.ScheduleRowsByDisplay(doc, schedule, targets, s.ParameterName);
            // A null or empty result sends the code to the fallback ordering built from the
            // schedule's sort fields. Those rows carry only Elements, so their Prefix is whatever
            // DisplayRow gives by default.
            bool byCell = rows != null && rows.Count > 0;
            if (!byCell)
            {
                // Параметр жадвалда кўринмайди — тартиб саралаш майдонлари бўйича
                rows = RaqamlashService.ScheduleRows(doc, schedule, targets, s.ParameterName)
                    .Select(r => new RaqamlashService.DisplayRow { Elements = r }).ToList();
            }
            // The number of distinct prefixes decides whether the confirmation lists groups or
            // shows a single range.
            int groupCount = rows.Select(r => r.Prefix).Distinct().Count();
            int elementCount = rows.Sum(r => r.Elements.Count);

            TaskDialogResult confirm = LTaskDialog.Show(
                Title,
                "«" + schedule.Name + "» жадвали тартибида " + rows.Count + " та қатор (" + elementCount + " та элемент), «" + s.ParameterName + "» параметри рақамланади" +
                (groupCount > 1
                    ? " — ҳар гуруҳда (" + string.Join(", ", rows.Select(r => r.Prefix.Length > 0 ? r.Prefix : "—").Distinct()) + ") " + s.Format(s.StartNumber) + " дан."
                    : ": " + s.Format(s.StartNumber) + " … " + s.Format(s.StartNumber + ((rows.Count - 1) * s.Step)) + ".") +
                (byCell ? string.Empty : "\n(Параметр жадвалда кўринмайди — тартиб саралаш майдонлари бўйича.)") +
                "\n\nДавом этилсинми?",
                TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel);
            if (confirm != TaskDialogResult.Ok)
            {
                return Result.Cancelled;
            }

            int number = s.StartNumber;
            int done = 0;
            int failed = 0;
            string? previousPrefix = null;
            using (Transaction t = new Transaction(doc, "PelraRel — Жадвал бўйича рақамлаш"))
            {
                t.Start();
                foreach (RaqamlashService.DisplayRow row in rows)
                {
                    // Numbering restarts whenever the prefix changes from the previous row. Rows
                    // A, A, B with start 1 and step 1 get 1, 2 and then 1 again.
                    if (previousPrefix != null && row.Prefix != previousPrefix)
                    {
                        // Янги гуруҳ — рақамлаш қайта бошланади
                        number = s.StartNumber;
                    }
                    previousPrefix = row.Prefix;

                    bool rowUsed = false;
                    // Every element on one row receives the same number, so two elements on one
                    // grouped row both get, for example, 3.
                    foreach (Element e in row.Elements)
                    {
                        RaqamlashService.WriteResult result = RaqamlashService.Write(e, s.ParameterName, s.Format(number), number);
                        if (result == RaqamlashService.WriteResult.Done)
                        {
                            done++;
                            rowUsed = true;
                        }
                        else
                        {
                            failed++;
                        }
                    }
                    // Фақат элемент ёзилган қатор рақамни ишғол қилади
                    if (rowUsed)
                    {
                        // A row where every write failed does not advance the counter, so the next
                        // row reuses its number.
                        number += s.Step;
                    }
                }
                t.Commit();
            }

            // next is the counter after the last row, so with several groups the reported next
            // number belongs only to the final group.
            Report(s, done, skippedFilled, 0, failed, number);
            return Result.Succeeded;
        }

        /// <summary>
        /// The unused argument is accepted but not shown; callers pass 0.
        /// </summary>
        private static void Report(RaqamlashSettings s, int done, int skippedFilled, int unused, int failed, int next)
        {
            StringBuilder msg = new StringBuilder();
            msg.AppendLine("Тайёр.");
            msg.AppendLine("Параметр: " + s.ParameterName);
            msg.AppendLine("Рақамланган элементлар: " + done);
            if (skippedFilled > 0)
            {
                msg.AppendLine("Тўлдирилганлари ўтказилди: " + skippedFilled);
            }
            if (failed > 0)
            {
                msg.AppendLine("Ёзиб бўлмади: " + failed);
            }
            // The next number is only shown when at least one write succeeded; otherwise it would
            // just repeat the start value.
            if (done > 0)
            {
                msg.AppendLine("Кейинги рақам: " + s.Format(next));
            }
            // TrimEnd removes the line break left by the last AppendLine.
            LTaskDialog.Show(Title, msg.ToString().TrimEnd());
        }

        // PickObject filtri: faqat o'sha kategoriya va parametri bor elementlar tanlanadi.
        private sealed class PickFilter : ISelectionFilter
        {
            /// <summary>
            /// A null category id lets elements of any category through, matching the null handling
            /// in RunAuto and RunSchedule.
            /// </summary>
            private readonly ElementId? _catId;
            private readonly string _param;

            public PickFilter(ElementId? catId, string param)
            {
                _catId = catId;
                _param = param;
            }

            public bool AllowElement(Element elem)
            {
                if (elem == null)
                {
                    return false;
                }
                if (_catId != null && (elem.Category == null || elem.Category.Id != _catId))
                {
                    return false;
                }
                // Only elements that have the target parameter can be picked; whether it can be
                // written is checked later by Write.
                return RaqamlashService.HasParam(elem, _param);
            }

            /// <summary>
            /// Every reference is rejected here, so which elements can be picked is decided by
            /// AllowElement.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
