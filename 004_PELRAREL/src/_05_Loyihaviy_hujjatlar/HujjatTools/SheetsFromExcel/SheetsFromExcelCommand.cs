/*
 * Creates Revit sheets from a list of rows, one sheet per row, after a license check and a refusal
 * to run in family documents. Execute gathers the title block types into TbTypeOption entries,
 * shows SheetsFromExcelForm, and passes its SheetsFromExcelResult to Run. Run collects the
 * existing sheet numbers and activates the chosen title block type in its own transaction if
 * needed. It then creates the sheets and writes the extra column values in one second transaction,
 * trying the sheet first and then its title block, and ends with a summary dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.SheetsFromExcel;

/// <summary>Листларни рўйхатдан яратиш. Excel жадвалидаги 1-устун — варақ рақами (мажбурий),
/// 2-устун — лист номи, қолган устунлар — лист ёки штамп параметрлари.
/// Шундай рақамли лист бор бўлса, у ўтказиб юборилади.</summary>
[TransactionAttribute(TransactionMode.Manual)]
public sealed class SheetsFromExcelCommand : IExternalCommand
{
    private const string Title = "PelraRel - Листларни рўйхатдан яратиш";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // If the license check fails, the command ends as cancelled before it reads the document.
        if (!LicenseGuard.Demand(GetType()))
        {
            return Result.Cancelled;
        }

        try
        {
            var udoc = commandData.Application.ActiveUIDocument;
            if (udoc == null) { return Result.Cancelled; }
            var doc = udoc.Document;
            if (doc.IsFamilyDocument)
            {
                LTaskDialog.Show(Title, "Бу буйруқ лойиҳа файлида ишлайди.");
                return Result.Cancelled;
            }

            // 1) Штамп тури ва рўйхатни танлаш.
            SheetsFromExcelResult result;
            // Title block types are sorted by family and type name and shown as "Family : Type",
            // while Tag keeps the type's ElementId for Run to read back.
            using (var dlg = new SheetsFromExcelForm(
                    new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsElementType().Cast<FamilySymbol>().OrderBy(t
                    => t.FamilyName + " " + t.Name).Select(t => new TbTypeOption
                    { Name = t.FamilyName + " : " + t.Name, Tag = t.Id }).ToList()))
            {
                // Closing or cancelling the dialog ends the command before any transaction starts.
                if (dlg.ShowDialog() != DialogResult.OK) { return Result.Cancelled; }
                result = dlg.Result;
            }

            return Run(doc, result);
        }
        catch (Exception ex)
        {
            // The exception text goes back to Revit through message and is also shown to the user,
            // and the command reports Failed.
            message = ex.Message;
            ErrorReporter.Show(Title, ex);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Can be called without the dialog, but result.Rows and result.ExtraColumns must be non-null,
    /// and every row needs at least one cell because cell 0 is read as the sheet number.
    /// </summary>
    internal static Result Run(Document doc, SheetsFromExcelResult result)
    {
        // 2) Мавжуд варақ рақамлари.
        var existing = new HashSet<string>(
            new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Select(s => s.SheetNumber), StringComparer.CurrentCultureIgnoreCase);

        // 3) Штамп тури фаол бўлмаса, фаоллаштириш.
        var tb = result.TitleBlock != null && result.TitleBlock.Tag is ElementId
            ? (ElementId)result.TitleBlock.Tag : ElementId.InvalidElementId;
        // When TitleBlock is missing or its Tag is not an ElementId, tb stays InvalidElementId and
        // ViewSheet.Create gets that value, which Revit takes as a sheet without a title block.
        if (tb != ElementId.InvalidElementId)
        {
            var fs = doc.GetElement(tb) as FamilySymbol;
            // An inactive FamilySymbol has to be activated before it is used, so activation is
            // committed before the sheet transaction starts.
            if (fs != null && !fs.IsActive)
            {
                using(var t=new Transaction(doc,"PelraRel — штамп фаоллаштириш")){t.Start();fs.Activate();t.Commit();}
            }
        }

        int created = 0, skipped = 0, paramsWarn = 0;
        var skippedNums = new List<string>();
        var paramsWarnSet = new HashSet<string>();
        // Листлар ва уларнинг параметрлари битта транзакцияда.
        using (var t = new Transaction(doc, "PelraRel — Листларни яратиш"))
        {
            t.Start();
            // Each created sheet is paired with its source row so its parameters can be written
            // after the document regenerates.
            var toFill = new List<Tuple<ViewSheet, string[]>>();
            foreach (var excel in result.Rows)
            {
                var num = excel[0]; var nam = excel.Length > 1 ? excel[1] : "";
                // The lookup ignores case, so a row "a-101" is skipped when "A-101" exists, and
                // numbers are added as sheets are created, so a repeated row later in the list is
                // skipped too.
                if (existing.Contains(num)) { skipped++; skippedNums.Add(num); continue; }
                // A sheet is created first and given its number and name after; if Revit rejects
                // either, the new sheet is deleted and the row counted as skipped.
                var sh = ViewSheet.Create(doc, tb);
                // The name is set only when the cell is non-blank, so a blank cell leaves Revit's
                // default sheet name.
                try { sh.SheetNumber = num; if (!string.IsNullOrWhiteSpace(nam)) { sh.Name = nam; } }
                catch { skipped++; skippedNums.Add(num); doc.Delete(sh.Id); continue; }
                existing.Add(num); created++; toFill.Add(Tuple.Create(sh, excel));
            }

            // Parameter writing is skipped entirely when there are no extra columns or no sheet
            // was created.
            if (result.ExtraColumns.Count > 0 && toFill.Count > 0)
            {
                // The new sheets and the title blocks placed on them are regenerated before
                // HujjatRevitHelper.TitleBlockOf looks them up.
                doc.Regenerate();
                foreach (var one in toFill)
                {
                    var sheet = one.Item1;
                    var titleBlock = HujjatRevitHelper.TitleBlockOf(doc, sheet);
                    for (int i = 0; i < result.ExtraColumns.Count; i++)
                    {
                        // ExtraColumns[0] reads row cell 2 and ExtraColumns[1] reads cell 3; rows
                        // shorter than that, and empty cells, are passed over without a warning.
                        var ci = i + 2; // рақам ва номдан кейинги устун
                        if (ci >= one.Item2.Length) { continue; }
                        var val = one.Item2[ci];
                        if (string.IsNullOrEmpty(val)) { continue; }
                        var pname = result.ExtraColumns[i];
                        // A value counts as a warning only when neither the sheet nor its title
                        // block takes it; paramsWarn counts every failure, while paramsWarnSet
                        // keeps each parameter name once.
                        if (!HujjatRevitHelper.SetText(sheet, pname, val)
                            && (titleBlock == null || !HujjatRevitHelper.SetText(titleBlock, pname, val)))
                        { paramsWarn++; paramsWarnSet.Add(pname); }
                    }
                }
            }
            t.Commit();
        }

        // 4) Хабар.
        var sb = new StringBuilder();
        sb.AppendLine("Тайёр.");
        sb.AppendLine("Яратилган листлар: " + created);
        if (skipped > 0)
        {
            // Only the first 15 skipped numbers are listed, while the count shows the total.
            sb.AppendLine("Бундай рақамли лист бор эди (ўтказилди): " + skipped + "  ("
                          + string.Join(", ", skippedNums.Take(15)) + ")");
        }
        if (paramsWarn > 0)
        {
            sb.AppendLine("Ёзилмаган параметрлар: " + string.Join(", ", paramsWarnSet)
                          + "  (листда ҳам, штампда ҳам топилмади ёки фақат ўқиш учун)");
        }
        LTaskDialog.Show(Title, sb.ToString().TrimEnd());
        // Succeeded is returned even when every row was skipped.
        return Result.Succeeded;
    }
}

/// <summary>
/// ToString returns Name so list controls display it, while Tag carries the payload, an ElementId
/// in the title block list.
/// </summary>
public sealed class TbTypeOption
{
    public string Name { get; set; }
    public object Tag { get; set; }
    public override string ToString() { return Name; }
}

public sealed class SheetsFromExcelResult
{
    /// <summary>Рақам ва номдан кейинги устунлар — параметр номлари.</summary>
    public List<string> ExtraColumns { get; set; }
    /// <summary>
    /// Each row holds the sheet number in cell 0, the name in cell 1, and from cell 2 the values
    /// for ExtraColumns in the same order.
    /// </summary>
    public List<string[]> Rows { get; set; }
    public TbTypeOption TitleBlock { get; set; }
}
