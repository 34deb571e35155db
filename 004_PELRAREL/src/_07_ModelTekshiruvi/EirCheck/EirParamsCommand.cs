/*
 * Adds the EIR/BEP parameters to the open project and shows what changed. After the license check,
 * the command needs an active project that is not a family document. It then calls
 * EnsureParameters and builds one dialog from the names that were added, the names that got new
 * categories, the names already present and any problems.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Localization;

namespace PelraRel._07_ModelTekshiruvi.EirCheck;

/// <summary>
/// «EIR параметрлари» — EIR/BEP параметрларини лойиҳага қўшади ва натижани
/// кўрсатади. Идемпотент: бор параметр қайта қўшилмайди, фақат категориялари
/// кенгайтирилади.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class EirParamsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // If the license check fails, the command returns Cancelled before touching the document.
        if (!PelraRel.Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;

        var uiDoc = commandData.Application.ActiveUIDocument;
        if (uiDoc == null || uiDoc.Document.IsFamilyDocument)
        {
            LTaskDialog.Show("PelraRel", Lang.Pick("Лойиҳа (RVT) очилган бўлиши керак.", "Должен быть открыт проект (RVT)."));
            return Result.Cancelled;
        }

        try
        {
            // All the work is done in EnsureParameters. This method only reports the four result
            // lists.
            var res = PelrarelEirParams.EnsureParameters(uiDoc.Document);
            var lines = new List<string>();
            // An empty list adds no line, so the dialog shows only the sections that have entries.
            if (res.Added.Count > 0) lines.Add(Lang.Pick("Қўшилди: ", "Добавлены: ") + string.Join(", ", res.Added));
            if (res.Extended.Count > 0) lines.Add(Lang.Pick("Категориялар қўшилди: ", "Добавлены категории: ") + string.Join(", ", res.Extended));
            if (res.AlreadyThere.Count > 0) lines.Add(Lang.Pick("Аввалдан бор: ", "Уже есть: ") + string.Join(", ", res.AlreadyThere));
            if (res.Problems.Count > 0) lines.Add(Lang.Pick("Муаммолар:\n", "Проблемы:\n") + string.Join("\n", res.Problems));

            new LTaskDialog(Lang.Pick("PelraRel — EIR параметрлари", "PelraRel — параметры EIR"))
            {
                // Any entry in Problems turns the headline into the partial-success text, even if
                // other parameters were added.
                MainInstruction = res.Problems.Count == 0 ? Lang.Pick("Параметрлар тайёр", "Параметры готовы") : Lang.Pick("Параметрлар қисман қўшилди", "Параметры добавлены частично"),
                MainContent = string.Join("\n\n", lines),
                FooterText = Lang.Pick("Қийматлар: Иш бўлаги — IB-01…; Ҳолат — Loyiha / Bajarilgan / Qabul qilingan. Смета коди PelraRel SmetaLink'дан автоматик ёзилади.", "Значения: Захватка — IB-01…; Состояние — Проект / Выполнено / Принято. Сметный код записывает PelraRel SmetaLink.")
            }.Show();

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Returning Failed with this message hands the error text back to Revit, and the error
            // is also shown to the user through ErrorReporter.
            message = ex.Message;
            Core.Feedback.ErrorReporter.Show("EIR параметрлари", ex);
            return Result.Failed;
        }
    }
}
