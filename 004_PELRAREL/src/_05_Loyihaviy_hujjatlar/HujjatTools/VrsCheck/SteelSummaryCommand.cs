/*
 * Summarises rebar steel weight by mark, steel class and diameter. Execute collects Rebar elements
 * and passes them to SteelTally.Collect, whose Rows carry Mark, SteelClass, Dia, Kg and LengthM.
 * With nothing selected it takes every rebar in the model; otherwise it takes those selected or
 * hosted by a selected element. From the rows it builds a tab-separated mark × (class, diameter)
 * table and a short per-class text report, then shows a task dialog. Depending on the command link
 * chosen, the table is copied to the clipboard or saved as a semicolon-separated CSV. The command
 * runs in read-only transaction mode and does not modify the document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;
using System.Windows.Forms;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VrsCheck
{
    /// <summary>
    /// Арматура — мажмуавий (свод) ведомость расхода стали.
    /// Марка × (класс, диаметр) матрицаси + жами.
    /// Таблица буферга нусхаланади (Excel'га ёпиштириш) ёки CSV'га сақланади.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class SteelSummaryCommand : IExternalCommand
    {
        private static string Title =>
            Lang.Pick("PelraRel — Сводная ведомость расхода стали", "PelraRel — Сводная ведомость расхода стали");

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType()))
                return Result.Cancelled;

            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            try
            {
                // An empty selection means the whole model is summarised.
                var sel = new HashSet<ElementId>(uidoc.Selection.GetElementIds());
                List<Rebar> all = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>()
                    .Where(r => sel.Count == 0 || sel.Contains(r.Id) || SafeHost(r, sel)).ToList();
                if (all.Count == 0)
                {
                    LTaskDialog.Show(Title, Lang.Pick("Арматура топилмади.", "Арматура не найдена."));
                    return Result.Cancelled;
                }

                var t = SteelTally.Collect(doc, all);

                // Distinct diameters and classes, sorted ascending, fix the column order of the
                // table.
                var dias = t.Rows.Values.Select(r => r.Dia).Distinct().OrderBy(x => x).ToList();
                var classes = t.Rows.Values.Select(r => r.SteelClass).Distinct()
                    .OrderBy(x => x).ToList();

                // жадвал матрицаси: (класс, диаметр) учун таркиб
                var cols = new List<Tuple<string, double>>();
                // Only (class, diameter) pairs that occur in some row become columns. Example:
                // class A with Ø10 and Ø12 plus class B with only Ø12 gives three columns: A Ø10,
                // A Ø12 and B Ø12.
                foreach (var cls in classes)
                    foreach (var d in dias)
                        if (t.Rows.Values.Any(r => r.SteelClass == cls && r.Dia == d))
                            cols.Add(Tuple.Create(cls, d));

                // CSV матн: Mark + класс × диаметр устунлари + жами
                var csv = new StringBuilder();
                csv.Append(Lang.Pick("Марка", "Марка"));
                foreach (var c in cols)
                    csv.Append("\t" + c.Item1 + " Ø" + c.Item2);
                csv.AppendLine("\t" + Lang.Pick("Жами, кг", "Итого, кг"));

                // Each mark becomes one row, and rows are sorted case-insensitively by ordinal
                // comparison.
                foreach (var g in t.Rows.Values.GroupBy(r => r.Mark).OrderBy(g => g.Key,
                             StringComparer.OrdinalIgnoreCase))
                {
                    csv.Append(g.Key);
                    foreach (var c in cols)
                    {
                        double w = g.Where(r => r.SteelClass == c.Item1 && r.Dia == c.Item2).Sum(r => r.Kg);
                        // Empty cells stay blank. Invariant culture keeps '.' as the decimal mark
                        // regardless of locale, so it never clashes with the tab or semicolon
                        // separators.
                        csv.Append("\t" + (w > 0 ? w.ToString("0.0", CultureInfo.InvariantCulture) : ""));
                    }
                    csv.AppendLine("\t" + g.Sum(r => r.Kg).ToString("0.0", CultureInfo.InvariantCulture));
                }
                // The total row sums each column over all marks, and the last cell is the grand
                // total.
                csv.Append(Lang.Pick("ЖАМИ", "ВСЕГО"));
                foreach (var c in cols)
                    csv.Append("\t" + t.Rows.Values.Where(r => r.SteelClass == c.Item1 && r.Dia == c.Item2)
                        .Sum(r => r.Kg).ToString("0.0", CultureInfo.InvariantCulture));
                double grand = t.Rows.Values.Sum(r => r.Kg);
                csv.AppendLine("\t" + grand.ToString("0.0", CultureInfo.InvariantCulture));

                // жорий ойнада — кисқа ҳисобот
                var sb = new StringBuilder();
                foreach (var cls in classes)
                {
                    sb.AppendLine(cls + ":");
                    foreach (var d in dias)
                    {
                        // Weight and length are summed per class and diameter, and combinations
                        // with no weight are left out of the report.
                        double kg = t.Rows.Values.Where(r => r.SteelClass == cls && r.Dia == d).Sum(r => r.Kg);
                        double lm = t.Rows.Values.Where(r => r.SteelClass == cls && r.Dia == d).Sum(r => r.LengthM);
                        if (kg > 0)
                            sb.AppendLine("   Ø" + d + " — " + kg.ToString("0.0", CultureInfo.InvariantCulture) +
                                          Lang.Pick(" кг (", " кг (") +
                                          lm.ToString("0", CultureInfo.InvariantCulture) + Lang.Pick(" м)", " м)"));
                    }
                }
                double allKg = t.Rows.Values.Sum(r => r.Kg);

                // The total appears in kg and in tonnes, with three decimals: 12345.6 kg is shown
                // as 12.346 t.
                var dlg = new LTaskDialog(Title)
                {
                    MainInstruction = Lang.Pick("Жами арматура: ", "Всего арматуры: ") +
                                      allKg.ToString("0.0", CultureInfo.InvariantCulture) +
                                      Lang.Pick(" кг", " кг") + " (" +
                                      (allKg / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) +
                                      Lang.Pick(" т)", " т)"),
                    MainContent = (sel.Count > 0
                        ? Lang.Pick("Танланган элементлар бўйича.\n", "По выбранным элементам.\n")
                        : Lang.Pick("Бутун модель бўйича.\n", "По всей модели.\n")) +
                        sb + (t.Skipped > 0
                            ? Lang.Pick("\nЎтказиб юборилди: ", "\nПропущено: ") + t.Skipped
                            : ""),
                    ExpandedContent = Lang.Pick(
                        "Марка бўйича жадвал Excel'га нусхаланади ёки CSV'га сақланади.",
                        "Таблица по маркам копируется в Excel или сохраняется в CSV."),
                    CommonButtons = TaskDialogCommonButtons.Close
                };
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                    Lang.Pick("Жадвални нусхалаш (Excel'га қўйиш учун)", "Скопировать таблицу (для вставки в Excel)"));
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                    Lang.Pick("CSV файлга сақлаш", "Сохранить в CSV"));
                TaskDialogResult res = dlg.Show();
                if (res == TaskDialogResult.CommandLink1)
                {
                    // A clipboard failure is ignored, and the command still returns Succeeded.
                    try { System.Windows.Forms.Clipboard.SetText(csv.ToString()); } catch { }
                }
                else if (res == TaskDialogResult.CommandLink2)
                {
                    using (var sd = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv",
                                                         FileName = "Svodnaya_vedomost_stali.csv" })
                    {
                        if (sd.ShowDialog(PelraRel.Core.UI.RevitOwner.Instance) == DialogResult.OK)
                            System.IO.File.WriteAllText(sd.FileName, csv.ToString().Replace('\t', ';'),
                                new UTF8Encoding(true));
                    }
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                ErrorReporter.Show(Title, ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Returns true when the rebar's host id is in the selection. If GetHostId throws, false is
        /// returned, so that bar is excluded unless it was selected itself.
        /// </summary>
        private static bool SafeHost(Rebar r, HashSet<ElementId> sel)
        {
            try { return sel.Contains(r.GetHostId()); } catch { return false; }
        }
    }
}
