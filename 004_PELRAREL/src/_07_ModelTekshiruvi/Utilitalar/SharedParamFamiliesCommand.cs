/*
 * Adds parameters from the shared parameter file that is attached in Revit to chosen families in
 * the project, or removes them. Execute checks that a project is open and a shared parameter file
 * is attached. It then gathers every external definition and the editable families, and shows one
 * form for the action, parameters, instance or type binding, parameter group and families. Run
 * opens each chosen family for editing, changes its parameters in one transaction, and loads the
 * family back into the project only when something changed. It then closes the family document
 * without saving. The Report that Run returns feeds the summary dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;

namespace PelraRel._07_ModelTekshiruvi.Utilitalar
{
    // БИТТА буйруқ: уланган УМУМИЙ параметрлар файлидаги параметрларни
    // ТАНЛАНГАН оилаларнинг параметр тўпламига қўшади ёки ўчиради.
    [Transaction(TransactionMode.Manual)]
    public sealed class SharedParamFamiliesCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Умумий параметрлар";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // As in the reload command, the license check precedes everything, and failure cancels
            // silently.
            if (!PelraRel.Core.Licensing.LicenseGuard.Demand(GetType()))
                return Result.Cancelled;
            try
            {
                UIApplication uiApp = commandData.Application;
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null) return Result.Cancelled;
                Document doc = uiDoc.Document;
                if (doc.IsFamilyDocument)
                {
                    LTaskDialog.Show(Title, Lang.Pick(
                        "Буйруқ лойиҳа ҳужжатида ишлайди.",
                        "Команда работает в документе проекта."));
                    return Result.Cancelled;
                }

                DefinitionFile defFile = null;
                // Any exception from opening the shared parameter file is treated like having no
                // file, so both cases reach the same message.
                try { defFile = uiApp.Application.OpenSharedParameterFile(); }
                catch { }
                if (defFile == null)
                {
                    LTaskDialog.Show(Title, Lang.Pick(
                        "Умумий параметрлар файли (ФОП) уланмаган. " +
                        "«Управление → Общие параметры» да файлни танланг.",
                        "Файл общих параметров (ФОП) не подключён. Укажите его в " +
                        "«Управление → Общие параметры»."));
                    return Result.Cancelled;
                }

                var defs = new List<DefItem>();
                foreach (DefinitionGroup g in defFile.Groups)
                    foreach (Definition d in g.Definitions)
                    {
                        // Only ExternalDefinition entries are kept, because Run matches by GUID
                        // and adds parameters through external definitions.
                        var ed = d as ExternalDefinition;
                        if (ed != null) defs.Add(new DefItem { Def = ed, Group = g.Name });
                    }
                // The list is sorted by the "group / name" text that DefItem.ToString produces, so
                // parameters appear grouped by file group and ignore case.
                defs = defs.OrderBy(x => x.ToString(), StringComparer.CurrentCultureIgnoreCase).ToList();

                var families = FamUtil.EditableFamilies(doc);
                // Without at least one definition and one editable family the form could never
                // pass its validator, so the command stops here.
                if (defs.Count == 0 || families.Count == 0)
                {
                    LTaskDialog.Show(Title, Lang.Pick(
                        "ФОП да параметр ёки лойиҳада таҳрирланадиган оила йўқ.",
                        "Нет параметров в ФОП или редактируемых семейств в проекте."));
                    return Result.Cancelled;
                }
                // The order sets the group combo, and index 0 (General) is the default group for
                // added parameters.
                var groups = new List<GroupItem>
                {
                    new GroupItem { Id = GroupTypeId.General, Name = Lang.Pick("Умумий (Общие)", "Общие") },
                    new GroupItem { Id = GroupTypeId.Data, Name = Lang.Pick("Маълумотлар (Данные)", "Данные") },
                    new GroupItem { Id = GroupTypeId.IdentityData, Name = Lang.Pick("Идентификация", "Идентификация") },
                    new GroupItem { Id = GroupTypeId.Text, Name = Lang.Pick("Матн (Текст)", "Текст") },
                    new GroupItem { Id = GroupTypeId.Geometry, Name = Lang.Pick("Ўлчамлар (Размеры)", "Размеры") },
                    new GroupItem { Id = GroupTypeId.Electrical, Name = Lang.Pick("Электр (Электросети)", "Электросети") },
                    new GroupItem { Id = GroupTypeId.ElectricalLoads, Name = Lang.Pick("Электр юкламалари", "Электросети - нагрузки") },
                    new GroupItem { Id = GroupTypeId.Mechanical, Name = Lang.Pick("Механика (ОВ)", "Механизмы") },
                    new GroupItem { Id = GroupTypeId.Plumbing, Name = Lang.Pick("Сантехника (ВК)", "Сантехника") },
                    new GroupItem { Id = GroupTypeId.Materials, Name = Lang.Pick("Материаллар", "Материалы и отделка") }
                };

                var form = new PelraRel._10_MEP.Common.OptionsForm(
                    Lang.Pick("Умумий параметрлар → оилалар", "Общие параметры → семейства"),
                    Lang.Pick("ФОП: ", "ФОП: ") + System.IO.Path.GetFileName(defFile.Filename), 620);
                // Index 0 means add and index 1 means remove, as read later through SelectedIndex
                // == 0.
                var cbAction = form.AddCombo(Lang.Pick("Амал:", "Действие:"), new object[]
                {
                    Lang.Pick("Оилаларга қўшиш", "Добавить в семейства"),
                    Lang.Pick("Оилалардан ўчириш", "Удалить из семейств")
                }, 0);
                var plist = form.AddCheckedList(Lang.Pick("Параметрлар:", "Параметры:"), defs.Cast<object>(), false, 170);
                // Index 0 adds instance parameters and index 1 adds type parameters. The choice
                // and the group are still passed to Run when removing, but they are only used on
                // the add path.
                var cbInst = form.AddCombo(Lang.Pick("Қўшилганда:", "При добавлении:"), new object[]
                {
                    Lang.Pick("Экземпляр параметри", "Параметр экземпляра"),
                    Lang.Pick("Тур параметри", "Параметр типа")
                }, 0);
                var cbGroup = form.AddCombo(Lang.Pick("Гуруҳ:", "Группа:"), groups.Cast<object>(), 0);
                var flist = form.AddCheckedList(Lang.Pick("Оилалар:", "Семейства:"), families.Cast<object>(), false, 220);

                // Олдиндан танланганлар белгиланган бошланади.
                var sel = FamUtil.SelectedFamilies(uiDoc);
                for (int i = 0; i < families.Count; i++)
                    if (sel.Contains(families[i].Id)) flist.SetItemChecked(i, true);
                form.AddNote(Lang.Pick(
                    "Олдиндан элементлар танланса, уларнинг оилалари белгиланган бўлади. " +
                    "Оилада бор параметр қайта қўшилмайди. Ўчиришда параметр GUID бўйича " +
                    "топилади. Ўзгарган оилалар лойиҳага қайта юкланади (параметр қийматлари " +
                    "оиладагиси билан янгиланади).",
                    "Если заранее выделить элементы, их семейства будут отмечены. " +
                    "Уже существующий параметр не добавляется повторно. При удалении параметр " +
                    "ищется по GUID. Изменённые семейства перезагружаются в проект (значения " +
                    "параметров обновляются из семейства)."), 3);

                form.Validator = () =>
                {
                    if (plist.CheckedItems.Count == 0)
                        return Lang.Pick("Камида битта параметрни белгиланг.", "Отметьте хотя бы один параметр.");
                    if (flist.CheckedItems.Count == 0)
                        return Lang.Pick("Камида битта оилани белгиланг.", "Отметьте хотя бы одно семейство.");
                    return null;
                };
                if (!form.ShowOk(Lang.Pick("Бажариш", "Выполнить"))) return Result.Cancelled;

                var defList = plist.CheckedItems.Cast<DefItem>().Select(x => x.Def).ToList();
                // The checked rows are FamItem and DefItem wrappers, so they are unwrapped to the
                // Family and ExternalDefinition objects that Run works with.
                var famList = flist.CheckedItems.Cast<FamItem>().Select(x => x.Family).ToList();
                var report = Run(doc, famList, defList, cbAction.SelectedIndex == 0,
                    cbInst.SelectedIndex == 0, ((GroupItem)cbGroup.SelectedItem).Id);

                // The summary shows the Added count for the add action or the Removed count for
                // the remove action. The error line appears only when Failed is above zero.
                string info = Lang.Pick("Оилалар: ", "Семейств: ") + report.Families +
                    (cbAction.SelectedIndex == 0
                        ? Lang.Pick("\nҚўшилди: ", "\nДобавлено: ") + report.Added
                        : Lang.Pick("\nЎчирилди: ", "\nУдалено: ") + report.Removed) +
                    Lang.Pick("\nЎзгаришсиз: ", "\nБез изменений: ") + report.Skipped +
                    (report.Failed > 0 ? Lang.Pick("\nХато: ", "\nОшибок: ") + report.Failed : "");
                new LTaskDialog(Title) { MainInstruction = info, ExpandedContent = string.Join("\n", report.Lines.Take(80)) }.Show();
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Ҳисобот: нечта оила ўзгартирилгани ва ҳар бирининг қисқача тафсилоти.
        /// </summary>
        public sealed class Report
        {
            /// <summary>
            /// Families counts families handled without an exception, including unchanged ones.
            /// Skipped counts those with no change, and Failed counts those that threw. Added and
            /// Removed total parameter changes across all families.
            /// </summary>
            public int Families, Added, Removed, Skipped, Failed;
            public List<string> Lines = new List<string>();
        }

        public static Report Run(
            Document doc, IList<Family> families, IList<ExternalDefinition> defs, bool add, bool instance, ForgeTypeId group)
        {
            var rep = new Report();
            var loadOpts = new OverwriteLoadOptions();
            foreach (var fam in families)
            {
                string famName = fam.Name;
                Document edoc = null;
                try
                {
                    // EditFamily opens a separate family document, which the finally block always
                    // closes whether the family changed, stayed the same or threw.
                    edoc = doc.EditFamily(fam);
                    FamilyManager fm = edoc.FamilyManager;
                    int done = 0;
                    var skip = new List<string>();

                    // One transaction covers all definitions for this family, so a throw mid-loop
                    // discards every change already made to it.
                    using (Transaction tx = new Transaction(edoc, "PelraRel: умумий параметрлар"))
                    {
                        tx.Start();
                        foreach (ExternalDefinition def in defs)
                        {
                            // A parameter is identified by shared GUID, not by name, so a renamed
                            // shared parameter still counts as present.
                            FamilyParameter existing = fm.Parameters.Cast<FamilyParameter>()
                                .FirstOrDefault(p => p.IsShared && p.GUID == def.GUID);
                            if (add)
                            {
                                if (existing != null)
                                {
                                    skip.Add(def.Name + Lang.Pick(" — бор", " — уже есть"));
                                    continue;
                                }
                                // A non-shared parameter, or one with a different GUID, that
                                // already uses the definition's name blocks the add. It is listed
                                // in skip instead of reaching AddParameter.
                                if (fm.get_Parameter(def.Name) != null)
                                {
                                    skip.Add(def.Name + Lang.Pick(" — шу номли бошқа параметр бор", " — есть другой параметр с таким именем"));
                                    continue;
                                }
                                fm.AddParameter(def, group, instance);
                                done++;
                                rep.Added++;
                            }
                            else
                            {
                                // Removing a parameter the family lacks is neither counted nor
                                // listed in skip, so such a family ends as Skipped with no report
                                // line.
                                if (existing == null) continue;
                                fm.RemoveParameter(existing);
                                done++;
                                rep.Removed++;
                            }
                        }
                        // For example, with definitions A and B on the add path where the family
                        // already has A, A is skipped and B is added. Then done is 1, the commit
                        // runs, and the line reads "Fam: 1 (A — …)".
                        if (done > 0) tx.Commit(); else tx.RollBack();
                    }

                    if (done > 0)
                    {
                        // The family is pushed back into the project only when the committed
                        // transaction changed it.
                        edoc.LoadFamily(doc, loadOpts);
                        rep.Lines.Add(famName + ": " + done +
                            (skip.Count > 0 ? " (" + string.Join("; ", skip) + ")" : ""));
                    }
                    else
                    {
                        rep.Skipped++;
                        if (skip.Count > 0) rep.Lines.Add(famName + ": " + string.Join("; ", skip));
                    }
                    rep.Families++;
                }
                catch (Exception ex)
                {
                    // A failed family is not counted in Families, so Families plus Failed equals
                    // the number of families passed in.
                    rep.Failed++;
                    rep.Lines.Add(famName + ": " + ex.Message);
                }
                finally
                {
                    if (edoc != null)
                    {
                        // The family document is closed without saving, after it has already been
                        // loaded back. A failure while closing is ignored so the next family still
                        // runs.
                        try { edoc.Close(false); } catch { }
                    }
                }
            }
            return rep;
        }

        private sealed class DefItem
        {
            public ExternalDefinition Def;
            public string Group;
            /// <summary>
            /// This text is used both as the sort key and as the row text in the parameter list.
            /// </summary>
            public override string ToString() { return Group + " / " + Def.Name; }
        }
        private sealed class GroupItem
        {
            public ForgeTypeId Id;
            public string Name;
            /// <summary>
            /// Returning Name makes the combo show the localized label, and the selected item is
            /// cast back to read its Id.
            /// </summary>
            public override string ToString() { return Name; }
        }
    }
}
