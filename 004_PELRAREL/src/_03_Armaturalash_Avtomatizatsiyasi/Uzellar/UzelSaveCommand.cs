/*
 * Saves the rebar of one host element as a node file in a library folder. The host is the first
 * valid preselected element, or one picked with RebarHostFilter. Its rebar sets are collected, a
 * form asks for name, description and folder, and UzelStore.Capture turns them into a node. After
 * an overwrite check on the target file, UzelStore.Save writes the node and the chosen folder
 * becomes the new UzelStore.Folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel.Core;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;
using PelraRel.Core.UI;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Uzellar
{
    /// <summary>
    /// Узелни кутубхонага «сақлаш»: танланган асосдаги арматурани папкага <c>.bimuzuzel</c> файли
    /// кўринишида ёзади. Модель ўзгармайди (фақат ўқилади).
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class UzelSaveCommand : IExternalCommand
    {
        static string Title => Lang.Pick("PelraRel — Узелни кутубхонага сақлаш",
                                         "PelraRel — Сохранить узел в библиотеку");

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Лицензия текшируви
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;

            UIDocument ui = commandData.Application.ActiveUIDocument;
            Document doc = ui.Document;
            try
            {
                // Only the first preselected element that passes the filter is used. PickObject
                // runs only when none passes, and cancelling it ends the command through the
                // OperationCanceledException handler.
                var filter = new RebarHostFilter();
                // арматураланган элементни танлайдилар (тайёр танлаш бўлса — ўша)
                Element host = ui.Selection.GetElementIds().Select(id => doc.GetElement(id))
                    .FirstOrDefault(e => filter.AllowElement(e))
                    ?? doc.GetElement(ui.Selection.PickObject(ObjectType.Element, filter,
                        Lang.Pick("Арматураланган элементни (колонна, девор, пилон, фундамент…) танланг",
                                  "Выберите армированный элемент (колонна, стена, пилон, фундамент…)")));
                if (host == null) return Result.Cancelled;

                // Missing host data and a null rebar list both give an empty list, which is
                // handled as "no rebar" below.
                System.Collections.Generic.List<Rebar> rebars
                    = (RebarHostData.GetRebarHostData(host)?.GetRebarsInHost()?.ToList()
                       ?? new System.Collections.Generic.List<Rebar>());
                if (rebars.Count == 0)
                {
                    LTaskDialog.Show(Title, Lang.Pick("Элементда арматура (Rebar) йўқ.",
                                                      "В элементе нет арматуры (Rebar)."));
                    return Result.Cancelled;
                }

                // номи: категория + марка, бўлмаса элемент номи
                string suggest = host.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                // The suggested name is the category name plus the mark, or plus the element name
                // when the mark is blank. For example, category Columns with mark C1 gives
                // "Columns C1".
                string suggestName = (host.Category != null ? host.Category.Name + " " : "")
                                     + (string.IsNullOrWhiteSpace(suggest) ? host.Name : suggest);

                // битта форма: ном + изоҳ + папка (папка тармоқ бўлиши мумкин — жамоа битта кутубхонадан)
                string name = null, descr = null;
                // The default folder shown in the form; it is written back to UzelStore.Folder
                // only after a successful save.
                string folder = UzelStore.Folder;
                using (var frm = new PelrarelForm())
                {
                    FlowLayoutPanel p = UiKit.SetupForm(frm, Title, 480);
                    TableLayoutPanel t = UiKit.Group(p, Lang.Pick("Узел", "Узел"), 2, 440);
                    System.Windows.Forms.TextBox nameBox = UiKit.Txt(suggestName.Trim(), 300);
                    System.Windows.Forms.TextBox descBox = UiKit.Txt("", 300);
                    System.Windows.Forms.TextBox folderBox = UiKit.Txt(folder, 300);
                    t.Controls.Add(UiKit.Lbl(Lang.Pick("Номи:", "Название:"))); t.Controls.Add(nameBox);
                    t.Controls.Add(UiKit.Lbl(Lang.Pick("Изоҳ:", "Описание:"))); t.Controls.Add(descBox);
                    t.Controls.Add(UiKit.Lbl(Lang.Pick("Папка:", "Папка:"))); t.Controls.Add(folderBox);
                    p.Controls.Add(UiKit.Hint(Lang.Pick(
                        "Арматура асосга нисбатан сақланади (" + rebars.Count + " та набор). " +
                        "Папка тармоқда бўлиши мумкин — шунда бутун жамоа бир кутубхонадан фойдаланади.",
                        "Арматура сохраняется относительно основы (" + rebars.Count + " наборов). " +
                        "Папка может быть сетевой — тогда вся команда пользуется одной библиотекой."), 440));
                    // The OK callback rejects a blank name by throwing FormatException and copies
                    // the trimmed values into the locals only when the name is present. So name,
                    // descr and folder change only on an accepted OK.
                    UiKit.Buttons(frm, p, Lang.Pick("Сақлаш", "Сохранить"), () =>
                    {
                        if (string.IsNullOrWhiteSpace(nameBox.Text))
                            throw new FormatException(Lang.Pick("Номини киритинг.", "Введите название."));
                        name = nameBox.Text.Trim(); descr = descBox.Text.Trim();
                        folder = folderBox.Text.Trim();
                        return true;
                    }, 440);
                    if (RevitOwner.Show(frm) != DialogResult.OK) return Result.Cancelled;
                }

                // Capture can give no bar sets even from a non-empty rebar list; that case is
                // treated as a failure and nothing is written.
                Uzel uz = UzelStore.Capture(doc, host, rebars, name, descr);
                if (uz.Bars.Count == 0)
                {
                    LTaskDialog.Show(Title, Lang.Pick("Арматура шаклини ўқиб бўлмади.",
                                                      "Не удалось прочитать форму арматуры."));
                    return Result.Failed;
                }

                // The checked path is the chosen folder plus SafeName(name) with the .bimuzuzel
                // extension; any answer other than Yes cancels before writing.
                if (File.Exists(Path.Combine(folder, UzelStore.SafeName(name) + ".bimuzuzel")))
                {
                    if (LTaskDialog.Show(Title, Lang.Pick("Бу номли узел бор. Алмаштирилсинми?",
                                         "Узел с таким названием уже есть. Заменить?"), TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No)
                        != TaskDialogResult.Yes) return Result.Cancelled;
                }

                // Save runs before the folder is stored, so a failing save keeps the previous
                // default folder and goes to the error handler.
                UzelStore.Save(uz, folder);
                UzelStore.Folder = folder;
                // The report lists sets (Bars.Count) and individual bars (BarCount) separately.
                LTaskDialog.Show(Title, Lang.Pick("Сақланди: ", "Сохранено: ") + uz.FilePath
                    + "\n" + uz.Bars.Count + Lang.Pick(" та набор, ", " наборов, ")
                    + uz.BarCount + Lang.Pick(" та стержень.", " стержней."));
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                // Other exceptions, including ones from Capture or Save, are shown and their
                // message is passed back to Revit.
                ErrorReporter.Show(Title, ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
