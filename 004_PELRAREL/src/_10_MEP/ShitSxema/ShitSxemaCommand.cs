/*
 * Runs a Revit command that calculates loads for electrical panels and draws their single-line
 * schemas. It collects every panel with circuits from the active document and lets the user pick
 * panels and a family folder. It then runs the load calculation over all panels, draws the chosen
 * ones inside one transaction, and shows a table of circuit rows and panel totals. One notes list
 * is filled by the catalog load, the family loading and the drawing, and up to six distinct notes
 * appear above the table. OK in the table selects and shows the tagged elements; closing it any
 * other way opens the first drawn view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel._10_MEP.Common;
using PelraRel._10_MEP.Eom;

namespace PelraRel._10_MEP.ShitSxema
{
    /// <summary>
    /// Щит схемаси ва юкламалар: танланган щитлар учун гуруҳлар бўйича юклама ҳисоби (Рр, Iр, ΔU),
    /// mySchema оилалари билан бир чизиқли схема (ва ТКЗ схемаси) чизмаси, жадвал Excel'га.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ShitSxemaCommand : IExternalCommand
    {
        /// <summary>
        /// Used as the caption for the empty-model message and for error reports.
        /// </summary>
        private const string Title = "PelraRel - Щит схемаси";

        /// <summary>
        /// Fourteen columns. Both row shapes built in Rows must keep exactly this order and count.
        /// </summary>
        public static readonly string[] Headers =
            { "Щит", "Группа", "Нагрузка", "Фаза", "Ру, кВт", "Кс", "Рр, кВт", "cosφ", "Iр, А", "In, А", "Кабель", "L, м", "ΔU, %", "ΔU Σ, %" };

        /// <summary>
        /// Returns Cancelled for a denied license, no open document, no panels, a dismissed dialog
        /// or a Revit cancellation. Any other exception returns Failed and passes its message back
        /// through message.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A denied license ends the command here, before the document is read.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Cancelled;
                Document doc = uidoc.Document;

                List<string> notes = new List<string>();
                // The catalog writes its warnings into notes. Later steps append to the same list,
                // so every warning reaches the final table header.
                EomCatalog catalog = EomCatalog.Load(notes);
                EomSettings settings = new EomSettings();
                // Only panels that have circuits are collected. An empty result stops the command
                // before any dialog opens.
                List<EomPanel> panels = EomRevit.Collect(doc, catalog, settings);
                if (panels.Count == 0)
                {
                    LTaskDialog.Show(Title, Lang.Pick(
                        "Моделда занжирлари (гуруҳлари) бор электр щитлари топилмади.",
                        "В модели не найдены электрощиты с цепями (группами)."));
                    return Result.Cancelled;
                }

                // Panels already selected in the model are pre-checked; with none selected every
                // panel is checked.
                HashSet<ElementId> pre = new HashSet<ElementId>(uidoc.Selection.GetElementIds());
                // True when at least one panel's Tag is an ElementId in the current selection. In
                // that case the list starts unchecked and only those panels are checked.
                bool anyPre = panels.Any(p => p.Tag is ElementId id && pre.Contains(id));

                OptionsForm form = new OptionsForm(Lang.Pick("Щит схемаси", "Схема щита"),
                    Lang.Pick("Щитлар бўйича юклама ҳисоби ва бир чизиқли схема", "Расчёт нагрузок и однолинейная схема щитов"), 640);
                // The loop below checks items by panel index, so it relies on the list holding the
                // panels in their original order.
                CheckedListBox list = form.AddCheckedList(Lang.Pick("Щитлар:", "Щиты:"), panels.Cast<object>(), !anyPre, 180);
                if (anyPre)
                    for (int i = 0; i < panels.Count; i++)
                        if (panels[i].Tag is ElementId id && pre.Contains(id)) list.SetItemChecked(i, true);
                // Prefilled with the folder saved on an earlier run.
                TextBox fld = form.AddText(Lang.Pick("mySchema оилалари папкаси:", "Папка семейств mySchema:"), MsSchema.SavedFolder());
                CheckBox drawKz = form.AddCheck(Lang.Pick("ТКЗ схемасини ҳам чизиш", "Чертить также схему ТКЗ"), true);
                form.AddNote(Lang.Pick("Схема «" + MsSchema.Header + "» ва «" + MsSchema.Breaker + "» оилалари билан чизилади (папкадан юкланади). Жадвални Excel'га сақлаш мумкин.",
                    "Схема чертится семействами «" + MsSchema.Header + "» и «" + MsSchema.Breaker + "» (загружаются из папки). Таблицу можно сохранить в Excel."), 2);
                // Keeps the dialog open with this message while no panel is checked.
                form.Validator = () => list.CheckedItems.Count == 0 ? Lang.Pick("Щитларни белгиланг.", "Отметьте щиты.") : null;
                if (!form.ShowOk(Lang.Pick("Бажариш", "Выполнить"))) return Result.Cancelled;

                List<EomPanel> chosen = list.CheckedItems.Cast<EomPanel>().ToList();
                // Strips spaces and then surrounding quotes, so a pasted path in quotes arrives as
                // a bare path.
                string folder = (fld.Text ?? "").Trim().Trim('"');
                // An empty field leaves the earlier saved folder in place.
                if (folder.Length > 0) MsSchema.SaveFolder(folder);

                // The whole model is calculated, since a panel's ΔU and feed depend on the panels
                // above it.
                new EomCalc(catalog, settings).Run(panels);

                List<ViewDrafting> views;
                // If Draw throws, the transaction is disposed without Commit, so Revit rolls back
                // any partly drawn views.
                using (Transaction t = new Transaction(doc, "PelraRel: Щит схемаси"))
                {
                    t.Start();
                    views = Draw(doc, chosen, panels, settings, folder, drawKz.Checked, notes);
                    t.Commit();
                }

                List<object> tags = new List<object>();
                // Rows fills tags in step with the rows, so a selected table row maps back to its
                // circuit or panel element.
                List<string[]> rows = Rows(chosen, tags);
                // Example: 2 panels, 3 drawn views and no notes give "Panels: 2, schemas: 3." in
                // the chosen language.
                string info = Lang.Pick("Щитлар: ", "Щитов: ") + chosen.Count + Lang.Pick(", схемалар: ", ", схем: ") + views.Count + "."
                    + (notes.Count > 0 ? "\n" + string.Join("\n", notes.Distinct().Take(6)) : "");
                TableForm tf = new TableForm(Lang.Pick("Щит схемаси", "Схема щита"), info, Headers, rows, tags, Lang.Pick("Танлаш ва кўрсатиш", "Выделить и показать"));
                if (tf.ShowDialog() == DialogResult.OK)
                {
                    // OfType drops tags that are not element ids. The lookup also drops ids whose
                    // element no longer exists.
                    List<ElementId> ids = tf.SelectedTags.OfType<ElementId>().Where(x => doc.GetElement(x) != null).ToList();
                    // Selecting and showing each have their own try, so a failure in one does not
                    // skip the other. Both failures are ignored.
                    if (ids.Count > 0) { try { uidoc.Selection.SetElementIds(ids); } catch { } try { uidoc.ShowElements(ids); } catch { } }
                }
                else if (views.Count > 0)
                    try { uidoc.ActiveView = views[0]; } catch { }
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                // Revit shows message to the user when the command returns Failed.
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Loads the mySchema families from the folder when missing, then draws each chosen panel's
        /// schema (and its short-circuit schema). Without the two main families nothing is drawn.
        /// </summary>
        public static List<ViewDrafting> Draw(Document doc, List<EomPanel> chosen, List<EomPanel> all, EomSettings s,
            string folder, bool kz, List<string> notes)
        {
            // Draws one view per chosen panel, plus a short-circuit view when kz is set. Views
            // that come back null are skipped, so the list can be shorter than the panel count.
            List<ViewDrafting> views = new List<ViewDrafting>();
            // Families are loaded before the availability check, so families just loaded from the
            // folder count as present.
            MsSchema.LoadFrom(doc, folder, notes);
            if (!MsSchema.Available(doc))
            {
                notes.Add(Lang.Pick("mySchema оилалари топилмади — схема чизилмади.", "Семейства mySchema не найдены — схема не начерчена."));
                return views;
            }
            // One default text note type is shared by every panel schema.
            ElementId textType = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            foreach (EomPanel p in chosen)
            {
                ViewDrafting v = MsSchema.Draw(doc, p, textType, s.Characteristic);
                if (v != null) views.Add(v);
                if (!kz) continue;
                // Receives all panels, not just the chosen ones, so the short-circuit schema can
                // use panels outside the selection.
                ViewDrafting k = MsSchema.DrawKz(doc, p, all, s);
                if (k != null) views.Add(k);
            }
            return views;
        }

        /// <summary>One row a circuit, then the panel's total row; tags stay parallel to the rows.</summary>
        public static List<string[]> Rows(IEnumerable<EomPanel> panels, List<object> tags)
        {
            // Each panel adds one row per circuit followed by one total row. Three circuits
            // therefore give four rows.
            List<string[]> rows = new List<string[]>();
            foreach (EomPanel p in panels)
            {
                foreach (EomCircuit c in p.Circuits)
                {
                    // The load column shows "→" and the fed panel's name when the circuit supplies
                    // another panel; otherwise it shows the circuit's own name.
                    rows.Add(new[]
                    {
                        p.Name, c.Number, c.Feeds != null ? "→ " + c.Feeds.Name : c.Name, c.ThreePhase ? "3ф" : "1ф",
                        EomCalc.F(c.Pu, 2), EomCalc.F(c.Kc, 2), EomCalc.F(c.Pr, 2), EomCalc.F(c.Cos, 2), EomCalc.F(c.Ir, 1),
                        EomCalc.F(c.In, 0), c.Cable, EomCalc.F(c.LengthM, 1), EomCalc.F(c.DuOwn, 2), EomCalc.F(c.DuTotal, 2)
                    });
                    // The null-conditional lets callers pass null for tags and get rows only.
                    tags?.Add(c.Tag);
                }
                // The total row reports the feeding panel and group when one exists; otherwise it
                // shows the input label. Without a feed, the In and cable cells stay empty. Length
                // and own ΔU are always empty, and the last column holds the panel's accumulated
                // ΔU.
                rows.Add(new[]
                {
                    p.Name, Lang.Pick("ЖАМИ", "ИТОГО"), p.Feed != null ? p.Feed.Panel + " / " + p.Feed.Number : Lang.Pick("ввод (ГРЩ/ВРУ)", "ввод (ГРЩ/ВРУ)"), "3ф",
                    EomCalc.F(p.Pu, 2), EomCalc.F(p.Kc, 2), EomCalc.F(p.Pr, 2), EomCalc.F(p.Cos, 2), EomCalc.F(p.Ir, 1),
                    p.Feed != null ? EomCalc.F(p.Feed.In, 0) : "", p.Feed != null ? p.Feed.Cable : "", "", "", EomCalc.F(p.DuIn, 2)
                });
                tags?.Add(p.Tag);
            }
            return rows;
        }
    }
}
