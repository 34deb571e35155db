/*
 * Holds five Revit external commands for model housekeeping and two helpers they share. The link
 * command lists top-level link types, then unloads or reloads the checked ones. The text command
 * clears bold, italic, underline and all-caps on chosen text notes. The unjoin command breaks
 * geometry joins around picked elements. The analytical command switches off the analytical flag
 * on physical elements and deletes analytical members and panels. QaSelect and ModelElementFilter
 * supply element picking and failure-preprocessor wiring. Each Execute checks LicenseGuard first,
 * collects choices through dialogs, then hands off to a static Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using PelraRel._10_MEP.Common;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel.Core.Feedback;
using Autodesk.Revit.UI.Selection;
using PelraRel._07_ModelTekshiruvi.JoinOrder;

namespace PelraRel._07_ModelTekshiruvi.Utilitalar
{
    /// <summary>Hujjatdagi barcha link turlarini ko'rsatib, ularni vaqtincha unload/reload qiladi (o'chirib tashlamaydi).</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class LinkManagerCommand : IExternalCommand
    {
        /// <summary>
        /// Used as the caption of every dialog this command shows.
        /// </summary>
        private const string Title = "PelraRel - Связлар";

        /// <summary>
        /// Row object for the checked list: it pairs a link type with its load state read once at
        /// collection time, and its text is what the list displays.
        /// </summary>
        internal sealed class Item
        {
            public RevitLinkType Type;
            /// <summary>
            /// Snapshot taken when the dialog opens; Run relies on it to skip unloading links that
            /// were already unloaded, and it is not refreshed afterwards.
            /// </summary>
            public bool Loaded;
            /// <summary>
            /// A filled dot marks a loaded link and a hollow dot an unloaded one, so a loaded link
            /// named "A" shows as "● A".
            /// </summary>
            public override string ToString() => (Loaded ? "● " : "○ ") + Type.Name;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check runs before anything else; a refusal ends the command as Cancelled
            // with no dialog from here.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                Document doc = commandData.Application.ActiveUIDocument?.Document;
                if (doc == null) return Result.Cancelled;

                // Nested links are left out, so only top-level link types are listed, each with
                // its current load state, sorted by name with culture-aware, case-insensitive
                // comparison.
                List<Item> items = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>()
                    .Where(t => !t.IsNestedLink).Select(t => new Item { Type = t, Loaded = RevitLinkType.IsLoaded(doc, t.Id) })
                    .OrderBy(x => x.Type.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                // With no link types there is nothing to manage, so the user is told and the
                // command ends as Cancelled.
                if (items.Count == 0)
                {
                    LTaskDialog.Show(Title, Lang.Pick("Моделда связлар йўқ.", "В модели нет связей."));
                    return Result.Cancelled;
                }

                OptionsForm form = new OptionsForm(Lang.Pick("Связларни бошқариш", "Управление связями"),
                    Lang.Pick("● — юкланган, ○ — ўчирилган (выгружен)", "● — загружена, ○ — выгружена"), 560);
                // Choice index 0 means unload and index 1 means reload; Run branches on this
                // index, so the order of the two entries matters.
                var action = form.AddCombo(Lang.Pick("Амал:", "Действие:"), new object[] { Lang.Pick("Танланганларни вақтинча ўчириш (Unload)", "Выгрузить выбранные (Unload)"), Lang.Pick("Танланганларни юклаш / қайта юклаш (Reload)", "Загрузить / обновить выбранные (Reload)") }, 0);
                var list = form.AddCheckedList(Lang.Pick("Связлар:", "Связи:"), items.Cast<object>(), false, 220);
                form.AddNote(Lang.Pick("Ўчирилган связ моделдан олиб ташланмайди — уни истаган пайт қайта юклаш мумкин. Йўли топилмаган связ юкланмайди.",
                                       "Выгруженная связь не удаляется из модели — её можно загрузить в любой момент. Связь с ненайденным путём не загрузится."), 2);
                // The validator returns a message while no link is checked and null otherwise, so
                // the OK path is only reached with at least one checked link.
                form.Validator = () => list.CheckedItems.Count == 0 ? Lang.Pick("Камида битта связни белгиланг.", "Отметьте хотя бы одну связь.") : null;
                if (!form.ShowOk(Lang.Pick("Бажариш", "Выполнить"))) return Result.Cancelled;
                // The controls themselves are handed on, so Run reads the chosen action and
                // checked items straight from them.
                return Run(action, list);
            }
            catch (System.Exception ex)
            { message = ex.Message; ErrorReporter.Show(Title, ex); return Result.Failed; }
        }

        /// <summary>
        /// Works through each checked link on its own and gathers one report line per link. An
        /// exception on one link is written into the report and the loop moves on. No transaction
        /// is started here. The result is Succeeded even when every link fails, because the outcome
        /// is only shown in the report.
        /// </summary>
        internal static Result Run(System.Windows.Forms.ComboBox action, System.Windows.Forms.CheckedListBox list)
        {
            List<Item> chosen = list.CheckedItems.Cast<Item>().ToList();
            List<string> report = new List<string>();
            foreach (Item it in chosen)
            {
                try
                {
                    if (action.SelectedIndex == 0)
                    {
                        // A link already unloaded when the dialog opened is reported and skipped
                        // instead of being unloaded again.
                        if (!it.Loaded) { report.Add(it.Type.Name + ": " + Lang.Pick("аллақачон ўчирилган", "уже выгружена")); continue; }
                        // Null is passed as the callback argument.
                        it.Type.Unload(null);
                        report.Add(it.Type.Name + ": " + Lang.Pick("ўчирилди", "выгружена"));
                    }
                    else
                    {
                        // Reload runs whether or not the link is loaded, which lets this single
                        // action both load unloaded links and refresh loaded ones.
                        LinkLoadResult res = it.Type.Reload();
                        // When the load result code is not a success, the raw result value is
                        // added in parentheses so the user can see why.
                        report.Add(it.Type.Name + ": " + (LinkLoadResult.IsCodeSuccess(res.LoadResult) ? Lang.Pick("юкланди", "загружена") : Lang.Pick("юкланмади (", "не загружена (") + res.LoadResult + ")"));
                    }
                }
                catch (System.Exception ex)
                {
                    report.Add(it.Type.Name + ": " + ex.Message);
                }
            }
            LTaskDialog.Show(Title, string.Join("\n", report));
            return Result.Succeeded;
        }
    }

    /// <summary>Tanlangan (yoki barcha) matnlarning qalin / qiya / tagiga chizilgan formatini olib tashlaydi (matn o'zgarmaydi).</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ResetTextFormatCommand : IExternalCommand
    {
        /// <summary>
        /// Caption for the summary dialog.
        /// </summary>
        private const string Title = "PelraRel - Матн форматини тозалаш";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument; if (uidoc == null) return Result.Cancelled;
                Document doc = uidoc.Document;
                // Only selected elements that are text notes are kept; any other selected elements
                // are ignored.
                List<TextNote> selected = uidoc.Selection.GetElementIds().Select(doc.GetElement).OfType<TextNote>().ToList();

                OptionsForm form = new OptionsForm(Lang.Pick("Матн форматини тозалаш", "Сброс форматирования текста"),
                    Lang.Pick("Қалин, қия, тагига чизилган ва БОШ ҲАРФ форматини олиб ташлаш", "Снять жирный, курсив, подчёркивание и ВСЕ ПРОПИСНЫЕ"), 520);
                // The selected-notes option shows its count, for example "(3)". It is preselected
                // only when that count is above zero; otherwise the active view is the default.
                var scope = form.AddCombo(Lang.Pick("Қаерда:", "Где:"), new object[] { Lang.Pick("Танланган матнлар (", "Выделенные тексты (") + selected.Count + ")", Lang.Pick("Актив кўриниш", "Активный вид"), Lang.Pick("Бутун модел", "Вся модель") }, selected.Count > 0 ? 0 : 1);
                if (!form.ShowOk(Lang.Pick("Тозалаш", "Сбросить"))) return Result.Cancelled;

                // Index 0 uses the notes captured before the dialog, index 1 collects notes in the
                // active view, and index 2 collects them in the whole document. Choosing index 0
                // with nothing selected gives an empty list and zero changes.
                List<TextNote> notes = scope.SelectedIndex == 0 ? selected
                    : (scope.SelectedIndex == 1 ? new FilteredElementCollector(doc, doc.ActiveView.Id) : new FilteredElementCollector(doc)).OfClass(typeof(TextNote)).Cast<TextNote>().ToList();

                int changed;
                using (Transaction t = new Transaction(doc, "PelraRel: Матн форматини тозалаш"))
                {
                    // Run is called inside an open transaction because it writes formatted text
                    // back to the notes; Run opens no transaction of its own.
                    t.Start(); changed = Run(notes); t.Commit();
                }
                // The report gives changed notes against all notes examined. For example, 2 of 5
                // means three notes already had no such formatting.
                LTaskDialog.Show(Title, Lang.Pick("Ўзгартирилди: ", "Изменено: ") + changed + Lang.Pick(" та матн (жами ", " текстов (всего ") + notes.Count + ").");
                return Result.Succeeded;
            }
            catch (System.Exception ex) { message = ex.Message; ErrorReporter.Show(Title, ex); return Result.Failed; }
        }

        /// <summary>Berilgan matnlardan bold/italic/underline/so'z-bosh-harf formatini olib tashlaydi.</summary>
        public static int Run(System.Collections.Generic.IEnumerable<TextNote> notes)
        {
            // Counts only notes whose formatting was actually rewritten, not every note visited.
            int changed = 0;
            foreach (TextNote tn in notes)
            {
                try
                {
                    FormattedText ft = tn.GetFormattedText();
                    // A status other than None means at least part of the text has that format, so
                    // partly formatted text also qualifies for clearing.
                    bool any = ft.GetBoldStatus() != FormatStatus.None || ft.GetItalicStatus() != FormatStatus.None
                               || ft.GetUnderlineStatus() != FormatStatus.None || ft.GetAllCapsStatus() != FormatStatus.None;
                    // Notes with no bold, italic, underline or all-caps are skipped, which avoids
                    // rewriting text that would not change.
                    if (!any) continue;
                    // The setters take no range, so each format is cleared across the whole text
                    // of the note. The result only takes effect once it is written back on the
                    // next lines.
                    ft.SetBoldStatus(false);
                    ft.SetItalicStatus(false);
                    ft.SetUnderlineStatus(false);
                    ft.SetAllCapsStatus(false);
                    tn.SetFormattedText(ft);
                    changed++;
                }
                catch { /* bir matn xato bo'lsa — qolganlari davom etadi */ }
            }
            return changed;
        }
    }

    internal static class QaSelect
    {
        /// <summary>Oldindan tanlangan elementlar (filtrga mos) bo'lsa — shuni qaytaradi; bo'lmasa foydalanuvchidan to'plab oladi.</summary>
        public static List<Element> PickMany(UIDocument uidoc, string prompt, ISelectionFilter filter = null)
        {
            Document doc = uidoc.Document;
            // Preselected elements are filtered the same way as interactive picks, and ids that do
            // not resolve to an element are dropped.
            List<Element> preselected = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id))
                .Where(e => e != null && (filter == null || filter.AllowElement(e))).ToList();
            // If any preselected element passes the filter, the user is not prompted at all, and
            // preselected elements the filter rejects are silently left out.
            if (preselected.Count > 0) return preselected;
            // The interactive pick throws Autodesk.Revit.Exceptions.OperationCanceledException
            // when the user cancels; callers such as UnjoinSelectedCommand catch it.
            return ((filter == null ? uidoc.Selection.PickObjects(ObjectType.Element, prompt) : uidoc.Selection.PickObjects(ObjectType.Element, filter, prompt))
                    .Select(r => doc.GetElement(r)).Where(e => e != null)).ToList();
        }

        /// <summary>Tranzaksiyaga JoinWarningPreprocessor'ni ulaydi — Revit'ning "elements cannot be joined/switch" kabi ogohlantirishlari uchun.</summary>
        public static void SilenceWarnings(Transaction t)
        {
            // The options object is read, changed and set back, because the preprocessor only
            // applies to the transaction once SetFailureHandlingOptions is called. Callers here
            // run this right after Start and before making changes.
            FailureHandlingOptions opts = t.GetFailureHandlingOptions();
            opts.SetFailuresPreprocessor(new JoinWarningPreprocessor());
            t.SetFailureHandlingOptions(opts);
        }
    }

    internal sealed class ModelElementFilter : ISelectionFilter
    {
        /// <summary>
        /// Lets through only placed elements in model categories: element types, elements without a
        /// category, and annotation or other non-model categories are rejected.
        /// </summary>
        public bool AllowElement(Element e) => e != null && e is not ElementType && e.Category != null && e.Category.CategoryType == CategoryType.Model;
        /// <summary>
        /// Reference-level picks are always refused, so only whole elements can be chosen.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>Tanlangan elementlarni o'zga elementlar bilan bog'langan (Join) holatini ajratadi (UnjoinGeometry).</summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class UnjoinSelectedCommand : IExternalCommand
    {
        private static string Title => Lang.Pick("PelraRel — Бирлаштиришни ажратиш", "PelraRel — Поэлементное отсоединение");

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            try
            {
                // ModelElementFilter limits both preselection and picking to model elements.
                List<Element> seeds = QaSelect.PickMany(uidoc, Lang.Pick("Ажратиладиган элементларни танланг ва «Готово» ни босинг", "Выберите элементы для отсоединения и нажмите «Готово»"), new ModelElementFilter());
                if (seeds.Count == 0) return Result.Cancelled;

                LTaskDialog dlg = new LTaskDialog(Title)
                {
                    MainInstruction = Lang.Pick("Қайси бирлаштирувлар ажратилсин?", "Какие соединения разорвать?")
                };
                dlg.MainContent = Lang.Pick("Танланди: ", "Выбрано: ") + seeds.Count;
                dlg.CommonButtons = TaskDialogCommonButtons.Cancel;
                // The two command link ids come back as the dialog result. Index 1001 limits
                // unjoining to pairs inside the picked set, and 1002 unjoins each picked element
                // from everything it is joined to.
                dlg.AddCommandLink((TaskDialogCommandLinkId)1001, Lang.Pick("Фақат танланганлар орасида", "Только между выбранными"));
                dlg.AddCommandLink((TaskDialogCommandLinkId)1002, Lang.Pick("Барча қўшни элементлар билан", "Со всеми соседними элементами"));
                TaskDialogResult r = dlg.Show();
                // Cancel, or closing the dialog, gives a result other than the two link ids, so
                // the command ends without changes.
                if (r != (TaskDialogResult)1001 && r != (TaskDialogResult)1002) return Result.Cancelled;
                bool onlySelected = r == (TaskDialogResult)1001;
                return Run(doc, seeds, onlySelected);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (System.Exception ex)
            {
                ErrorReporter.Show(Title, ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Breaks joins for each seed inside one transaction with join warnings routed through the
        /// preprocessor, counting successes and failures separately. It returns Succeeded whatever
        /// the counts, after showing them.
        /// </summary>
        internal static Result Run(Document doc, List<Element> seeds, bool onlySelected)
        {
            // A fast membership set for the only-selected mode.
            HashSet<ElementId> seedIds = new HashSet<ElementId>(seeds.Select(e => e.Id));
            HashSet<string> processed = new HashSet<string>(); // har bir juftlikni bir marta hisoblash uchun
            int unjoined = 0; int failed = 0;

            using (Transaction t = new Transaction(doc, "PelraRel: Бирлаштиришни ажратиш"))
            {
                t.Start();
                QaSelect.SilenceWarnings(t);

                foreach (Element seed in seeds)
                {
                    ICollection<ElementId> joined;
                    // A seed whose joined elements cannot be read is skipped instead of stopping
                    // the whole run.
                    try { joined = JoinGeometryUtils.GetJoinedElements(doc, seed); }
                    catch { continue; }

                    foreach (ElementId otherId in joined)
                    {
                        // In only-selected mode, partners outside the picked set are left joined.
                        if (onlySelected && !seedIds.Contains(otherId)) continue;

                        // The key puts the smaller id value first, so seeds 5 and 9 both give
                        // "5_9". When both ends are seeds, the pair is unjoined and counted once.
                        string key = System.Math.Min(seed.Id.Value, otherId.Value) + "_" + System.Math.Max(seed.Id.Value, otherId.Value);
                        if (!processed.Add(key)) continue;

                        Element otherEl = doc.GetElement(otherId); if (otherEl == null) continue;
                        // A failed unjoin only increases the failure count; the other pairs are
                        // still processed and the transaction is still committed.
                        try { JoinGeometryUtils.UnjoinGeometry(doc, seed, otherEl); unjoined++; }
                        catch { failed++; }
                    }
                }
                t.Commit();
            }

            LTaskDialog.Show(Title, Lang.Pick("Ажратилган жуфтликлар: ", "Разъединено пар: ") + unjoined + (failed > 0 ? Lang.Pick("\nАжратиб бўлмади: ", "\nНе удалось: ") + failed : ""));
            return Result.Succeeded;
        }
    }

    /// <summary>Analitik tanani (AnalyticalMember/AnalyticalPanel) o'chirib yuboradi. Avval uni ishlatadigan konstruksiya elementlarini o'z holida ishlatishda davom etadi.</summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class DisableAnalyticalCommand : IExternalCommand
    {
        /// <summary>
        /// Caption for all dialogs of this command.
        /// </summary>
        private static string Title => Lang.Pick("PelraRel — Аналитикани ўчириш", "PelraRel — Отключить аналитику");

        /// <summary>
        /// Categories searched for physical elements that carry the analytical-model flag.
        /// </summary>
        private static readonly BuiltInCategory[] Cats = new BuiltInCategory[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Stairs, BuiltInCategory.OST_StairsRailing, BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralTruss, BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Rebar, BuiltInCategory.OST_PathRein, BuiltInCategory.OST_FabricReinforcement, BuiltInCategory.OST_AreaReinforcement, BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_CableTray, BuiltInCategory.OST_Conduit, BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_ElectricalCircuit, BuiltInCategory.OST_FabricationHangers, BuiltInCategory.OST_Topography, BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Casework, BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_Ramps, BuiltInCategory.OST_Railings, BuiltInCategory.OST_Fascia, BuiltInCategory.OST_Gutter, BuiltInCategory.OST_Rooms, BuiltInCategory.OST_MEPSpaces, BuiltInCategory.OST_Areas, BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_FabricationPipework, BuiltInCategory.OST_FabricationDuctwork, BuiltInCategory.OST_FabricationContainment, BuiltInCategory.OST_FabricationHangers };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            Document doc = commandData.Application.ActiveUIDocument.Document;
            // Run receives message by reference so its error text reaches Revit.
            return Run(doc, ref message);
        }

        internal static Result Run(Document doc, ref string message)
        {
            try
            {
                // Analytical members and analytical panels are collected in separate passes and
                // joined into one id list for deletion.
                List<ElementId> analyticalIds = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Structure.AnalyticalMember)).ToElementIds()
                    .Concat(new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Structure.AnalyticalPanel)).ToElementIds()).ToList();

                // Physical candidates are instances in the listed categories whose
                // analytical-model parameter is writable, integer-valued and currently 1.
                List<Element> physicals = new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(Cats))
                    .WhereElementIsNotElementType()
                    .Where(e => { Parameter p = e.get_Parameter(BuiltInParameter.STRUCTURAL_ANALYTICAL_MODEL); return p != null && !p.IsReadOnly && p.StorageType == StorageType.Integer && p.AsInteger() == 1; }).ToList();

                // When neither analytical elements nor flagged physical elements exist, this is
                // reported and treated as success, not cancellation.
                if (analyticalIds.Count == 0 && physicals.Count == 0)
                {
                    LTaskDialog.Show(Title, Lang.Pick("Моделда аналитик модель йўқ.", "В модели нет аналитической модели."));
                    return Result.Succeeded;
                }

                // The user sees both counts before anything changes; any answer other than Yes
                // cancels with the model untouched.
                if (LTaskDialog.Show(Title,
                        Lang.Pick("Ўчирилади: аналитик элементлар — ", "Будет удалено: аналитических элементов — ") + analyticalIds.Count + (physicals.Count > 0 ? Lang.Pick(", аналитикаси ёқилган конструкциялар — ", ", конструкций с включённой аналитикой — ") + physicals.Count : "") + Lang.Pick(".\nLIRA/Robot учун экспорт керак бўлса, бекор қилинг. Давом этилсинми?", ".\nЕсли нужен экспорт в ЛИРА/Robot — отмените. Продолжить?"),
                        TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No) != TaskDialogResult.Yes)
                    return Result.Cancelled;

                int deleted = 0; int skipped = 0;
                using (Transaction t = new Transaction(doc, "PelraRel: Аналитикани ўчириш"))
                {
                    t.Start();
                    QaSelect.SilenceWarnings(t);

                    // Physical elements have their flag set to 0 first, before analytical elements
                    // are deleted. An element whose write throws is left out of the count.
                    foreach (Element e in physicals)
                    {
                        // The counter tallies elements whose flag was switched off, and the final
                        // report shows it under that meaning.
                        try { e.get_Parameter(BuiltInParameter.STRUCTURAL_ANALYTICAL_MODEL).Set(0); skipped++; }
                        catch { }
                    }
                    if (analyticalIds.Count > 0)
                    {
                        // All ids are deleted in one call first. The count is whatever that call
                        // reports, which can include more elements than were asked for.
                        try { deleted = doc.Delete(analyticalIds).Count; }
                        catch
                        {
                            // If the batch call throws, deletion falls back to one id at a time.
                            // Ids that no longer resolve are skipped, and a failing id does not
                            // stop the rest.
                            foreach (ElementId id in analyticalIds)
                            { try { if (doc.GetElement(id) != null) { doc.Delete(id); deleted++; } } catch { } }
                        }
                    }
                    t.Commit();
                }
                LTaskDialog.Show(Title, Lang.Pick("Ўчирилган аналитик элементлар: ", "Удалено аналитических элементов: ") + deleted + (skipped > 0 ? Lang.Pick("\nАналитикаси ўчирилган конструкциялар: ", "\nКонструкций с отключённой аналитикой: ") + skipped : ""));
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                // Any error outside the per-element guards is shown and returned as Failed, with
                // its text copied into message.
                ErrorReporter.Show(Title, ex);
                message = ex.Message;
                return Result.Failed;
            }

        }
    }
}
