/*
 * Manages the spreadsheet catalog that the calculation command reads. It shows a dialog with
 * actions to open the catalog file (creating it first if missing), reset it to defaults after
 * copying the current file to a .bak backup, or open the catalog folder. Each action opens the
 * file or folder in the shell's default application, and the model is never modified.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel;

namespace PelraRel._10_MEP.Eom
{
    /// <summary>
    /// Read-only because only files on disk are touched.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class EomKatalogCommand : IExternalCommand
    {
        private const string Title = "PelraRel - ЭОМ каталоги";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                string xlsx = EomCatalog.UserPath;
                bool exists = File.Exists(xlsx);

                LTaskDialog dlg = new LTaskDialog(Title)
                {
                    MainInstruction = Lang.Pick("ЭОМ каталоги (Excel)", "Каталог ЭОМ (Excel)"),
                    MainContent = (exists
                        ? Lang.Pick("Каталог файли: ", "Файл каталога: ") + xlsx
                        : Lang.Pick("Каталог файли ҳали йўқ — сукут бўйича маълумот (ПУЭ, ГОСТ 22483) билан яратилади.",
                                    "Файла каталога ещё нет — будет создан со значениями по умолчанию (ПУЭ, ГОСТ 22483).")) +
                        "\n\n" + Lang.Pick(
                            "Бўлимлар: «Кабель» (марка, кесим, r20, x, Iдоп), «Автомат» (In қатори), «Юклама» (калит сўз, Кс, cosφ). " +
                            "Қатор қўшиш ёки ўзгартириб, файлни сақланг — «ЭОМ ҳисоби» уни кейинги ишга туширишда ўқийди.",
                            "Разделы: «Кабель» (марка, сечение, r20, x, Iдоп), «Автомат» (ряд In), «Юклама» (ключевое слово, Кс, cosφ). " +
                            "Добавьте или измените строки и сохраните файл — «Расчёт ЭОМ» прочитает его при следующем запуске."),
                    CommonButtons = TaskDialogCommonButtons.Cancel
                };
                dlg.AddCommandLink((TaskDialogCommandLinkId)1001, Lang.Pick("Каталогни Excel'да очиш", "Открыть каталог в Excel"));
                // Reset is offered only when a file exists, since there would be nothing to back
                // up.
                if (exists) dlg.AddCommandLink((TaskDialogCommandLinkId)1002, Lang.Pick("Сукут бўйича ҳолатга қайтариш", "Сбросить к значениям по умолчанию"),
                    Lang.Pick("Жорий файл .bak нусхага сақланади.", "Текущий файл сохраняется копией .bak."));
                dlg.AddCommandLink((TaskDialogCommandLinkId)1003, Lang.Pick("Каталог папкасини очиш", "Открыть папку каталога"));

                // Cancel or closing the dialog matches none of the branches below and still
                // returns Succeeded.
                TaskDialogResult tdr = dlg.Show();
                if (tdr == (TaskDialogResult)1002 && exists)
                {
                    // Overwrites any earlier backup, so only the most recent pre-reset file is
                    // kept.
                    File.Copy(xlsx, xlsx + ".bak", true);
                    EomCatalog.Default().Export(xlsx);
                    Open(xlsx);
                }
                else if (tdr == (TaskDialogResult)1001)
                {
                    // A missing file is created from whatever Load returns; its load messages are
                    // discarded here.
                    if (!exists) EomCatalog.Load(new List<string>()).Export(xlsx);
                    Open(xlsx);
                }
                else if (tdr == (TaskDialogResult)1003)
                {
                    // Creates the folder first so opening it does not fail on a first run.
                    Directory.CreateDirectory(EomCatalog.UserFolder);
                    Open(EomCatalog.UserFolder);
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        private static void Open(string path)
        {
            // UseShellExecute lets a file path or folder path open through the shell's file
            // association or folder view.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
