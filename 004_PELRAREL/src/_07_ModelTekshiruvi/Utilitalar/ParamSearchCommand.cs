/*
 * Finds elements whose named parameter meets a text or numeric condition, selects them in Revit
 * and lists them in a table. Execute reads the scope, category, parameter name, condition and
 * value from an options dialog. It takes candidates either from the current selection or from
 * ModelElements and passes them to Run, which reads each parameter as display text through Text
 * and tests it. Numeric conditions go through TryNum for both the typed value and the parameter
 * text. Matches are selected at once; picking rows in the table and confirming narrows the
 * selection to those rows and zooms to them.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WinForms = System.Windows.Forms;

namespace PelraRel._07_ModelTekshiruvi.Utilitalar;

/// <summary>
/// Read-only mode is enough because the command only reads parameters and changes the UI selection,
/// which needs no transaction.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class ParamSearchCommand : IExternalCommand
{
    private const string Title = "PelraRel - Параметр бўйича қидириш";

    /// <summary>
    /// Internal condition keys; their order must match the condition combo in Execute, because the
    /// chosen combo index is used directly as an index into this array.
    /// </summary>
    public static readonly string[] Ops = { "contains", "equals", "not-equals", "empty", "not-empty", "greater", "less" };
    /// <summary>
    /// Matches the first number in a display string, allowing spaces or non-breaking spaces as
    /// digit-group separators and a dot or comma before the fraction, so "2 500 мм" yields "2 500".
    /// </summary>
    private static readonly Regex NumRx = new(@"-?\d[\d\s\u00A0]*(?:[.,]\d+)?", RegexOptions.Compiled);

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
        try
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null) return Result.Cancelled;
            var doc = uidoc.Document;
            var selIds = uidoc.Selection.GetElementIds();

            var form = new _10_MEP.Common.OptionsForm(Lang.Pick("Параметр бўйича қидириш", "Поиск по параметрам"),
                Lang.Pick("Элементларни параметр қиймати бўйича топиш ва танлаш", "Найти и выделить элементы по значению параметра"), 560);
            // Scope indexes are 0 whole model, 1 active view and 2 current selection; the
            // selection option is preselected when anything is selected.
            var scope = form.AddCombo(Lang.Pick("Қаерда:", "Где искать:"), new object[] { Lang.Pick("Бутун модел", "Вся модель"), Lang.Pick("Актив кўриниш", "Активный вид"), Lang.Pick("Танланганлар (", "Выделенные (") + selIds.Count + ")" }, selIds.Count > 0 ? 2 : 0);

            var cats = new List<object> { Lang.Pick("(барча категориялар)", "(все категории)") };
            // Category choices come from the whole model whatever scope is picked, so a chosen
            // category may have no elements in a narrower scope.
            cats.AddRange(ModelElements(doc, null).Select(e => e.Category.Name).Distinct().OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).Cast<object>());
            var cat = form.AddCombo(Lang.Pick("Категория:", "Категория:"), cats, 0);

            var param = form.AddText(Lang.Pick("Параметр номи:", "Имя параметра:"), "Комментарии");
            var op = form.AddCombo(Lang.Pick("Шарт:", "Условие:"), new object[]
            {
                Lang.Pick("ўз ичига олади", "содержит"), Lang.Pick("тенг", "равно"), Lang.Pick("тенг эмас", "не равно"),
                Lang.Pick("бўш", "пусто"), Lang.Pick("бўш эмас", "не пусто"), Lang.Pick("катта (сон)", "больше (число)"), Lang.Pick("кичик (сон)", "меньше (число)"),
            }, 0);
            var value = form.AddText(Lang.Pick("Қиймат:", "Значение:"), "");
            form.AddNote(Lang.Pick("Матн солиштириш катта-кичик ҳарфга қарамайди. Сонли шартда кўринадиган қийматдаги биринчи сон олинади (масалан «2 500 мм» → 2500).", "Сравнение текста без учёта регистра. Для числовых условий берётся первое число из отображаемого значения (например «2 500 мм» → 2500)."));

            if (!form.ShowOk(Lang.Pick("Қидириш", "Найти"))) return Result.Cancelled;

            ElementId viewId = scope.SelectedIndex == 1 ? doc.ActiveView.Id : null;
            // Selected elements are not passed through ModelElements, so in that scope non-model
            // elements can also match; ids that no longer resolve are dropped.
            IEnumerable<Element> src = scope.SelectedIndex == 2
                ? selIds.Select(doc.GetElement).Where(e => e != null)
                : ModelElements(doc, viewId);

            // Index 0 is the all-categories entry, mapped to null so Run skips the category test.
            string catName = cat.SelectedIndex > 0 ? cat.SelectedItem.ToString() : null;
            var result = Run(src, catName, (param.Text ?? "").Trim(), Ops[op.SelectedIndex], value.Text ?? "");
            if (result.Count == 0)
            {
                LTaskDialog.Show(Title, Lang.Pick("Мос элемент топилмади.", "Подходящих элементов не найдено."));
                return Result.Succeeded;
            }

            // A failure to set the selection is ignored so the result table still opens.
            try { uidoc.Selection.SetElementIds(result.Select(h => h.Item1.Id).ToList()); } catch { }

            var rows = result.Select(h => new[] { h.Item1.Category.Name, FamType(h.Item1), h.Item2, h.Item1.Id.Value.ToString() }).ToList();
            // Element ids are the row tags, so the table's SelectedTags hands back ids for the
            // rows the user picked.
            var tags = result.Select<Tuple<Element, string>, object>(h => h.Item1.Id).ToList();
            var list = new _10_MEP.Common.TableForm(Lang.Pick("Параметр бўйича қидириш", "Поиск по параметрам"), Lang.Pick("Топилди ва танланди: ", "Найдено и выделено: ") + result.Count,
                new[] { Lang.Pick("Категория", "Категория"), Lang.Pick("Оила : тур", "Семейство : тип"), Lang.Pick("Қиймат", "Значение"), "ID" }, rows, tags, new[] { Lang.Pick("Танлаш ва кўрсатиш", "Выделить и показать") });
            if (list.ShowDialog() == WinForms.DialogResult.OK)
            {
                // If no rows are picked, the earlier selection of all matches stays as it is.
                var ids = list.SelectedTags.OfType<ElementId>().ToList();
                if (ids.Count > 0)
                {
                    try { uidoc.Selection.SetElementIds(ids); } catch { }
                    try { uidoc.ShowElements(ids); } catch { }
                }
            }
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex)
        {
            message = ex.Message;
            Core.Feedback.ErrorReporter.Show(Title, ex);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Returns instance elements of model categories, from one view when viewId is given and
    /// otherwise from the whole document; the Material and Materials-category checks drop material
    /// elements. The sequence is lazy, so filtering runs when it is enumerated.
    /// </summary>
    public static IEnumerable<Element> ModelElements(Document doc, ElementId viewId)
    {
        var col = viewId != null ? new FilteredElementCollector(doc, viewId) : new FilteredElementCollector(doc);
        return col.WhereElementIsNotElementType()
            .Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model
                && e is not ElementType && e is not Material && e.Category.Id.Value != (long)BuiltInCategory.OST_Materials);
    }

    public static List<Tuple<Element, string>> Run(IEnumerable<Element> src, string category, string param, string op, string value)
    {
        var res = new List<Tuple<Element, string>>();
        // A blank parameter name yields an empty list without enumerating the source.
        if (string.IsNullOrWhiteSpace(param)) return res;
        string v = (value ?? "").Trim();
        double num;
        // The typed value is parsed once; if it holds no number, greater and less match nothing.
        bool isNum = TryNum(v, out num);
        foreach (var e in src)
        {
            // Category is compared by its display name, exactly and case-sensitively.
            if (category != null && (e.Category == null || e.Category.Name != category)) continue;
            Parameter p = e.LookupParameter(param);
            // When the instance lacks the parameter, its type is tried, so type parameters are
            // searchable too; elements with neither are skipped for every condition, including
            // empty and not-equals.
            if (p == null) { var t = e.Document.GetElement(e.GetTypeId()); if (t != null) p = t.LookupParameter(param); }
            if (p == null) continue;
            string text = Text(p);
            bool ok;
            switch (op)
            {
                // Contains uses the untrimmed parameter text; an empty value matches every element
                // that has the parameter.
                case "contains": ok = text.IndexOf(v, StringComparison.CurrentCultureIgnoreCase) >= 0; break;
                case "equals": ok = string.Equals(text.Trim(), v, StringComparison.CurrentCultureIgnoreCase); break;
                case "not-equals": ok = !string.Equals(text.Trim(), v, StringComparison.CurrentCultureIgnoreCase); break;
                case "empty": ok = text.Trim().Length == 0; break;
                case "not-empty": ok = text.Trim().Length > 0; break;
                case "greater":
                case "less":
                    double n;
                    // Only the first number in each string is compared: parameter text "1 200 mm"
                    // against value "1000" gives 1200 > 1000, so greater matches.
                    ok = isNum && TryNum(text, out n) && (op == "greater" ? n > num : n < num); break;
                default: ok = false; break;
            }
            // The display text is kept with the element for the value column of the table.
            if (ok) res.Add(Tuple.Create(e, text));
        }
        return res;
    }

    /// <summary>
    /// Returns the parameter as the user sees it: strings as stored, element references as the
    /// referenced element's name with the formatted value as fallback, and other types through
    /// AsValueString; unset parameters and any exception give an empty string.
    /// </summary>
    private static string Text(Parameter p)
    {
        try
        {
            if (!p.HasValue) return "";
            if (p.StorageType == StorageType.String) return p.AsString() ?? "";
            if (p.StorageType == StorageType.ElementId)
            {
                var el = p.Element.Document.GetElement(p.AsElementId());
                return el == null ? (p.AsValueString() ?? "") : el.Name;
            }
            return p.AsValueString() ?? "";
        }
        catch { return ""; }
    }

    private static bool TryNum(string s, out double n)
    {
        n = 0;
        var m = NumRx.Match(s ?? "");
        if (!m.Success) return false;
        // Group separators are stripped and a comma becomes a dot before parsing with the
        // invariant culture, so "-1,5" parses as -1.5 whatever the user's locale.
        return double.TryParse(m.Value.Replace(" ", "").Replace("\u00A0", "").Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n);
    }

    /// <summary>
    /// Builds the family and type label for the table: family instances show family : type, other
    /// elements their type's name, or their own name when no type resolves.
    /// </summary>
    private static string FamType(Element e)
    {
        if (e is FamilyInstance fi) return fi.Symbol.Family.Name + " : " + fi.Symbol.Name;
        var t = e.Document.GetElement(e.GetTypeId());
        return t == null ? e.Name : t.Name;
    }
}
