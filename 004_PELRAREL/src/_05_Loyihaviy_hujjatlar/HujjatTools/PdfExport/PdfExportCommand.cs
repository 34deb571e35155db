/*
 * Exports chosen Revit sheets to PDF, either one file per sheet or one combined file. It collects
 * every sheet with its section and sorts them by section, then number, with sheets that have no
 * section placed last. Sheets already selected in the UI start out checked; if none are selected,
 * all of them start checked. `PdfExportForm` returns the settings. The code then builds one
 * `PDFExportOptions` object and reuses it for each `Export` call, changing only `FileName`.
 * Successes and failures are counted per sheet and reported in a final dialog. The license check
 * runs before any document access.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.PdfExport
{
    // Листларни бирма-бир ёки битта PDF файлга экспорт қилади.
    // Қоғоз ўлчами/ориентация ҳар бир листнинг штампидан олинади,
    // кесиш чегаралари, scope box ва reference planeлар кўринмайди.
    [Transaction(TransactionMode.Manual)]
    public sealed class PdfExportCommand : IExternalCommand
    {
        private const string Title = "PelraRel - PDF экспорт";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A failed license demand ends the command as Cancelled before the document is
            // touched.
            if (!PelraRel.Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                var uidoc = commandData.Application.ActiveUIDocument;
                // With no active document there is nothing to export, so the command reports
                // Cancelled rather than Failed.
                if (uidoc == null) return Result.Cancelled;
                var doc = uidoc.Document;

                var sheets = HujjatRevitHelper.GetSheets(doc);
                if (sheets.Count == 0)
                {
                    LTaskDialog.Show(Title, "Лойиҳада лист йўқ.");
                    return Result.Cancelled;
                }

                // Бўлим бўйича гуруҳлаб, бўлимсизлари охирида. Ичкарида — миллий сорт.
                var secInfos = sheets.Select(v =>
                {
                    var info = HujjatRevitHelper.ToInfo(v);
                    info.Section = HujjatRevitHelper.GetSection(doc, v);
                    return info;
                });

                // The first key maps an empty section to 1, so sectioned sheets come first:
                // sections "A2", "", "A10" come out as A2, A10 (in `NaturalComparer` order), then
                // the blank one. `ToList` also runs the lazy `ToInfo`/`GetSection` projection
                // exactly once per sheet.
                var all = secInfos
                    .OrderBy(i => string.IsNullOrEmpty(i.Section) ? 1 : 0)
                    .ThenBy(i => i.Section, NaturalComparer.Instance)
                    .ThenBy(i => i.Number, NaturalComparer.Instance)
                    .ToList();
                // `Tag` is cast to `ElementId` here and later, so every `SheetInfo` must carry its
                // sheet id in `Tag`, or the cast throws.
                var pre = HujjatRevitHelper.SelectedSheetIds(uidoc);
                var oldChecked = pre.Count > 0
                    ? all.Where(i => pre.Contains((ElementId)i.Tag))
                    : (IEnumerable<SheetInfo>)all;

                var projectNumber = ProjectValue(doc, true);
                var projectName = ProjectValue(doc, false);
                // The output goes to a "PDF" subfolder beside the saved model. An unsaved model
                // (empty `PathName`) uses My Documents instead. A null directory becomes "", which
                // leaves the relative path "PDF".
                var outFolder = Path.Combine((!string.IsNullOrEmpty(doc.PathName)
                    ? Path.GetDirectoryName(doc.PathName) : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)) ?? "", "PDF");
                // The default album name is the project number, or the document title when the
                // number is blank, plus a suffix, passed through `SafeFileName`.
                var defaultCombined = HujjatRevitHelper.SafeFileName(
                    (string.IsNullOrWhiteSpace(projectNumber) ? doc.Title : projectNumber) + "_Альбом");

                PdfExportSettings settings;
                using (var dlg = new PdfExportForm(all, oldChecked, outFolder, defaultCombined))
                {
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                    settings = dlg.Settings;
                }

                // `CreateDirectory` does nothing when the folder exists. An invalid path throws
                // into the outer catch and the command returns Failed.
                Directory.CreateDirectory(settings.Folder);

                // `Combine` stays true in both modes. In per-sheet mode each call gets a single
                // id, so each call still yields exactly one file named by `FileName`. `ColorMode`
                // 1 maps to BlackLine, 2 to GrayScale, and any other value, including 0 or -1, to
                // Color.
                var opt = new PDFExportOptions
                {
                    PaperFormat = ExportPaperFormat.Default,   // қоғоз штампда — форматни ҳам ўзгартирсин
                    ZoomType = ZoomType.Zoom,
                    ZoomPercentage = 100,
                    PaperPlacement = PaperPlacementType.Center,
                    HideCropBoundaries = true,
                    HideScopeBoxes = true,
                    HideReferencePlane = true,
                    HideUnreferencedViewTags = true,
                    RasterQuality = RasterQualityType.High,     // 300 DPI — тасвирлар тиниқ чиқсин
                    ColorDepth = settings.ColorMode == 1 ? ColorDepthType.BlackLine
                               : settings.ColorMode == 2 ? ColorDepthType.GrayScale
                               : ColorDepthType.Color,
                    Combine = true
                };

                var ids = settings.Sheets.Select(i => (ElementId)i.Tag).ToList();
                int ok = 0, fail = 0;
                var failed = new List<string>();

                if (settings.Combine)
                {
                    // Битта файл: Revit ўзи альбом қилиб йиғади (ҳар бир лист алоҳида саҳифа).
                    opt.FileName = StripPdf(HujjatRevitHelper.SafeFileName(settings.CombinedName));
                    // The combined export succeeds or fails as a whole: every id counts as ok or
                    // as failed, and the failure list records the file name rather than sheet
                    // numbers.
                    if (TryExport(doc, settings.Folder, ids, opt)) ok = ids.Count;
                    else { fail = ids.Count; failed.Add(opt.FileName); }
                }
                else
                {
                    // Ҳар бири алоҳида, номи шаблондан. Бир хил ном
                    // такрорланса кейингисига рақам қўшилади.
                    var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var s in settings.Sheets)
                    {
                        // `Expand` runs before `SafeFileName`, so substituted sheet and project
                        // values are sanitized along with the template text.
                        var fname = StripPdf(HujjatRevitHelper.SafeFileName(Expand(settings.NameTemplate, s, projectNumber, projectName)));
                        var unique = fname;
                        int n = 2;
                        while (!used.Add(unique)) unique = fname + "_" + n++;
                        opt.FileName = unique;
                        // A failed sheet is recorded by its number, and the loop continues with
                        // the next sheet.
                        if (TryExport(doc, settings.Folder, new List<ElementId> { (ElementId)s.Tag }, opt)) ok++;
                        else { fail++; failed.Add(s.Number); }
                    }
                }

                // Explorer opens only when at least one file was written. Launch errors are
                // swallowed so a finished export is not reported as Failed.
                if (settings.OpenFolder && ok > 0)
                {
                    try { Process.Start("explorer.exe", "\"" + settings.Folder + "\""); } catch { }
                }

                var sb = new StringBuilder();
                sb.AppendLine("Тайёр.");
                sb.AppendLine("Экспорт қилинган листлар: " + ok);
                if (fail > 0)
                {
                    sb.AppendLine("Хато: " + fail + " (файл очиқ ёки банд бўлиши мумкин)");
                    // At most the first 15 failed names are listed, to keep the dialog short.
                    sb.AppendLine(string.Join(", ", failed.Take(15)));
                }
                sb.AppendLine("Папка: " + settings.Folder);
                LTaskDialog.Show(Title, sb.ToString().TrimEnd());
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // `message` is handed back to Revit, and `ErrorReporter` shows the details.
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        private static bool TryExport(Document doc, string folder, IList<ElementId> ids, PDFExportOptions opt)
        {
            // Exceptions from `Export` (for example, a target file held open) become false, so one
            // bad sheet does not stop the per-sheet loop.
            try { return doc.Export(folder, ids, opt); }
            catch { return false; }
        }

        // Revit FileName'га ".pdf" қўшиб ёзади — агар фойдаланувчи ёки шаблон
        // ўзигача қўшиб юборса "a.pdf.pdf" бўлиб қолади. Шунинг учун уни олиб ташлаймиз.
        private static string StripPdf(string name)
        {
            // The check ignores case, so "Plan.PDF" becomes "Plan". Only one trailing ".pdf" is
            // removed per call.
            return name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - 4)
                : name;
        }

        private static string Expand(string template, SheetInfo s, string projNumber, string projName)
        {
            // A blank template falls back to number_name. Placeholders are replaced literally and
            // case-sensitively, and unknown braces stay in the text.
            var t = string.IsNullOrWhiteSpace(template) ? "{Номер}_{Номи}" : template;
            t = t.Replace("{Номер}", s.Number ?? "").Replace("{Номи}", s.Name ?? "")
                 .Replace("{Шифр}", projNumber ?? "").Replace("{Лойиҳа}", projName ?? "")
                 .Replace("{Сана}", DateTime.Now.ToString("yyyy-MM-dd"));
            while (t.Contains("__")) t = t.Replace("__", "_");
            // Empty values leave doubled or edge underscores. With a blank project number and
            // number "A-01", "{Шифр}_{Номер}" becomes "_A-01", which the trim turns into "A-01".
            return t.Trim('_', ' ', '-');
        }

        private static string ProjectValue(Document doc, bool number)
        {
            try
            {
                // A null `ProjectInformation` or any exception yields "", so missing values simply
                // drop out of file names and defaults.
                var pi = doc.ProjectInformation; if (pi == null) return "";
                return (number ? pi.Number : pi.Name) ?? "";
            }
            catch { return ""; }
        }
    }
}
