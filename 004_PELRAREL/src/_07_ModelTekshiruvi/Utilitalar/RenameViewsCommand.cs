/*
 * Renames views or sheets in bulk by find/replace plus prefix and suffix. Execute collects the
 * options and the source views, Plan computes the old and new pairs, the preview table lets the
 * user pick rows, and Run applies the chosen rows in one transaction and reports the outcome. The
 * sheet-number mode edits the SHEET_NUMBER parameter, while the other modes set View.Name.
 */
using PelraRel.Core.Localization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using WinForms = System.Windows.Forms;

namespace PelraRel._07_ModelTekshiruvi.Utilitalar;

// Preview table from/to of every view or sheet, then bulk rename. Sources:
// all views/sheets, or whatever is selected in the project browser. Works for
// sheets too via their Sheet Name / Number parameter.
[Transaction(TransactionMode.Manual)]
public sealed class RenameViewsCommand : IExternalCommand
{
    private const string Title = "PelraRel - Қайта номлаш";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
        try
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null) return Result.Cancelled;
            var doc = uidoc.Document;

            // Only selected items that are views are kept; sheets are views too, so they can
            // appear here and are then renamed by name.
            var sel = uidoc.Selection.GetElementIds()
                .Select(doc.GetElement)
                .OfType<View>()
                .ToList();

            var dlg = new _10_MEP.Common.OptionsForm(Lang.Pick("Кўриниш ва варақларни қайта номлаш", "Переименование видов и листов"),
                Lang.Pick("Номда топиш/алмаштириш, олд ва орқа қўшимча",
                "Найти/заменить в имени, префикс и суффикс"), 540);
            // Mode indexes are 0 views, 1 sheet names, 2 sheet numbers and 3 selected; mode 3 is
            // preselected when any views are selected.
            var what = dlg.AddCombo(Lang.Pick("Нима:", "Что:"), new object[]
            {
                Lang.Pick("Кўринишлар (номи)", "Виды (имя)"),
                Lang.Pick("Варақлар (номи)", "Листы (имя)"),
                Lang.Pick("Варақлар (рақами)", "Листы (номер)"),
                Lang.Pick("Диспетчерда танланганлар (", "Выделенные в диспетчере (") + sel.Count + ")",
            }, sel.Count > 0 ? 3 : 0);
            var find = dlg.AddText(Lang.Pick("Топиш:", "Найти:"));
            var repl = dlg.AddText(Lang.Pick("Алмаштириш:", "Заменить на:"));
            var pre = dlg.AddText(Lang.Pick("Олд қўшимча:", "Префикс:"));
            var suf = dlg.AddText(Lang.Pick("Орқа қўшимча:", "Суффикс:"));
            dlg.AddNote(Lang.Pick("«Топиш» бўш бўлса, фақат қўшимчалар қўшилади. Шаблон кўринишлар ўзгармайди.", "Если «Найти» пусто, добавляются только префикс/суффикс. Шаблоны видов не меняются."));
            // The validator returns a message to block OK, or null to accept; at least one of
            // find, prefix or suffix must be filled, since replacement text alone changes nothing.
            dlg.Validator = () =>
                find.Text.Length == 0 && pre.Text.Length == 0 && suf.Text.Length == 0
                    ? Lang.Pick("Топиш ёки қўшимча киритинг.", "Введите текст поиска или префикс/суффикс.") : null;
            if (!dlg.ShowOk(Lang.Pick("Олдиндан кўриш", "Предпросмотр"))) return Result.Cancelled;

            int mode = what.SelectedIndex;
            List<View> source;
            // Mode 0 excludes templates, sheets and browser or internal views; modes 1 and 2 take
            // every sheet.
            if (mode == 3) source = sel;
            else if (mode == 0)
                source = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && v is not ViewSheet
                        && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser
                        && v.ViewType != ViewType.Internal).ToList();
            else source = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<View>().ToList();

            bool byNumber = mode == 2;
            var plan = Plan(source, byNumber, find.Text, repl.Text, pre.Text, suf.Text);
            // Returns Cancelled when nothing would change, since no edit is made.
            if (plan.Count == 0)
            {
                LTaskDialog.Show(Title, Lang.Pick("Ўзгарадиган ном йўқ.", "Нет имён для изменения."));
                return Result.Cancelled;
            }

            var rows = plan.Select(p => new[] { p.Item2, p.Item3 }).ToList();
            // Row tags are view ids so the picked rows map back to plan entries.
            var tags = plan.Select<Tuple<View, string, string>, object>(p => p.Item1.Id).ToList();
            var tbl = new _10_MEP.Common.TableForm(Lang.Pick("Қайта номлаш", "Переименование"),
                Lang.Pick("Ўзгаради: ", "Изменится: ") + plan.Count,
                new[] { Lang.Pick("Ҳозир", "Сейчас"),      Lang.Pick("Янги", "Новое") }, rows, tags,
                new[] { Lang.Pick("Қайта номлаш", "Переименовать") });
            if (tbl.ShowDialog() != WinForms.DialogResult.OK) return Result.Cancelled;

            // An empty pick is turned into rename-all inside Run.
            var chosen = new HashSet<ElementId>(tbl.SelectedTags.OfType<ElementId>());
            return Run(doc, plan, byNumber, chosen);
        }
        catch (Exception ex)
        {
            message = ex.Message;
            Core.Feedback.ErrorReporter.Show(Title, ex);
            return Result.Failed;
        }
    }

    internal static Result Run(Document doc, List<Tuple<View, string, string>> plan, bool byNumber, HashSet<ElementId> chosen)
    {
        // No picked rows means every planned entry is applied.
        if (chosen.Count == 0) chosen = new HashSet<ElementId>(plan.Select(p => p.Item1.Id));

        int done = 0;
        var errors = new List<string>();
        using (var tx = new Transaction(doc, "PelraRel: қайта номлаш"))
        {
            tx.Start();
            // Each rename is tried separately, so one failing item only adds an error line and the
            // transaction is still committed with the others.
            foreach (var p in plan.Where(p => chosen.Contains(p.Item1.Id)))
            {
                try
                {
                    if (byNumber)
                        p.Item1.get_Parameter(BuiltInParameter.SHEET_NUMBER).Set(p.Item3);
                    else p.Item1.Name = p.Item3;
                    done++;
                }
                catch (Exception ex) { errors.Add(p.Item2 + " → " + p.Item3 + ": " + ex.Message); }
            }
            tx.Commit();
        }

        new LTaskDialog(Title)
        {
            // Only the first 50 errors are listed in the expanded section, while the count in the
            // main text covers all of them.
            MainInstruction = Lang.Pick("Қайта номланди: ", "Переименовано: ") + done + (errors.Count > 0 ? Lang.Pick("\nХато: ", "\nОшибок: ") + errors.Count : ""),
            ExpandedContent = string.Join("\n", errors.Take(50)),
        }.Show();
        // Succeeded is returned even when some renames failed.
        return Result.Succeeded;
    }

    /// <summary>
    /// Builds view, current and new value triples for every non-template view whose value would
    /// change. With a find text, views not containing it (case-sensitive) are skipped and every
    /// occurrence is replaced, then prefix and suffix are wrapped around. Example: name "Level 1",
    /// find "Level", replace "L", prefix "A-" gives "A-L 1". Unchanged or blank results are
    /// dropped, and the list is sorted by current value ignoring case.
    /// </summary>
    public static List<Tuple<View, string, string>> Plan(IEnumerable<View> views, bool sheetNumber,
        string find, string repl, string prefix, string suffix)
    {
        var res = new List<Tuple<View, string, string>>();
        foreach (var v in views)
        {
            if (v.IsTemplate) continue;
            // In number mode a view that is not a sheet has no number and is treated as an empty
            // string.
            string cur = sheetNumber ? (v as ViewSheet)?.SheetNumber ?? "" : v.Name;
            string neu = cur;
            if (!string.IsNullOrEmpty(find))
            {
                if (cur.IndexOf(find, StringComparison.CurrentCulture) < 0) continue;
                neu = neu.Replace(find, repl ?? "");
            }
            neu = prefix + neu + suffix;
            if (neu != cur && neu.Trim().Length > 0) res.Add(Tuple.Create(v, cur, neu));
        }
        return res.OrderBy(x => x.Item2, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
