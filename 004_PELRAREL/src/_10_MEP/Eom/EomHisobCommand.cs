/*
 * Runs an electrical load calculation over the model's distribution panels and their circuits, and
 * can write the chosen breaker ratings and cable marks back into Revit. Execute loads the catalog,
 * collects the panels once to count them for the options dialog, and copies the user's choices
 * into an EomSettings. It then collects the panels again with those settings and runs EomCalc over
 * them. Fire mode and reactive compensation can add warnings and notes, an optional transaction
 * writes results back, and a table shows every circuit. One shared notes list gathers messages
 * from every step and is printed under the table.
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
using PelraRel;
using PelraRel._10_MEP.Common;

namespace PelraRel._10_MEP.Eom
{
    [Transaction(TransactionMode.Manual)]
    public sealed class EomHisobCommand : IExternalCommand
    {
        private const string Title = "PelraRel - ЭОМ ҳисоби";

        /// <summary>
        /// Ascending row of compensation unit sizes: Compensation takes the first entry not below
        /// the required reactive power.
        /// </summary>
        private static readonly double[] KruRow =
        {
            10, 15, 20, 25, 30, 40, 50, 60, 75, 100, 125, 150, 200,
            250, 300, 400, 500, 600, 800, 1000, 1200, 1500
        };

        /// <summary>
        /// Entry point. Result.Cancelled is returned when there is no license, no active document,
        /// no panel with circuits, or the dialog is closed; Failed is returned with the exception
        /// message.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Cancelled;
                Document doc = uidoc.Document;

                // Collects catalog-load messages here, and later fire-mode, compensation and
                // write-back notes, all shown together in the result table header.
                List<string> notes = new List<string>();
                EomCatalog catalog = EomCatalog.Load(notes);
                EomSettings settings = new EomSettings();

                // This first collection uses default settings and only feeds the panel and circuit
                // counts in the dialog; an empty result stops before any dialog.
                List<EomPanel> panels = EomRevit.Collect(doc, catalog, settings);
                if (panels.Count == 0)
                {
                    LTaskDialog.Show(Title, Lang.Pick(
                        "Моделда занжирлари (гуруҳлари) бор электр щитлари топилмади.",
                        "В модели не найдены электрощиты с цепями (группами)."));
                    return Result.Cancelled;
                }

                OptionsForm form = new OptionsForm(Lang.Pick("ЭОМ ҳисоби", "Расчёт ЭОМ"),
                    Lang.Pick("Автомат, кабель, ΔU ва ТКЗ ҳисоби", "Расчёт автоматов, кабелей, ΔU и ТКЗ"), 660);
                form.AddInfo(Lang.Pick("Щитлар: ", "Щитов: ") + panels.Count + Lang.Pick(", занжирлар: ", ", цепей: ") +
                             panels.Sum(p => p.Circuits.Count) + Lang.Pick(". Каталог: ", ". Каталог: ") + catalog.Source);

                form.AddSection(Lang.Pick("Кабель", "Кабель"));
                ComboBox comboCable = form.AddCombo(Lang.Pick("Кабель маркаси:", "Марка кабеля:"), catalog.Cables.Cast<object>(), 0);
                // Defaults to the first catalog cable whose mark contains "FRLS"
                // (case-insensitive); FindIndex returns -1 when none matches, so Math.Max falls
                // back to item 0.
                ComboBox comboEmerg = form.AddCombo(Lang.Pick("Авария/ёнғин тизимлари кабели:", "Кабель аварийных/противопожарных систем:"),
                    catalog.Cables.Cast<object>(), Math.Max(0, catalog.Cables.FindIndex(c => c.Mark.IndexOf("FRLS", StringComparison.OrdinalIgnoreCase) >= 0)));
                NumericUpDown numLaying = form.AddNumber(Lang.Pick("Iдоп тузатиш коэф. (ётқизиш):", "Попр. коэф. Iдоп (прокладка):"),
                    1.0M, 0.3M, 1.5M, 2, step: 0.05M);
                NumericUpDown numProt = form.AddNumber(Lang.Pick("Iдоп ≥ k·In, k =", "Iдоп ≥ k·In, k ="), 1.0M, 0.5M, 1.5M, 2, step: 0.05M);
                NumericUpDown numDu = form.AddNumber(Lang.Pick("ΔU чегараси (манбадан), %:", "Предел ΔU (от источника), %:"), 5M, 0.5M, 20M, 1, step: 0.5M);
                NumericUpDown numRootDu = form.AddNumber(Lang.Pick("Юқори щитлар моделда бўлмаса, киришгача ΔU, %:", "ΔU до ввода (если вышестоящих щитов нет в модели), %:"), 0M, 0M, 10M, 1, step: 0.5M);
                NumericUpDown numR = form.AddNumber(Lang.Pick("r ҳарорат коэф. (20 °C → ишчи):", "Коэф. r (20 °C → рабочая):"), 1.2M, 1.0M, 1.5M, 2, step: 0.02M);

                form.AddSection(Lang.Pick("Автомат ва ТКЗ", "Автоматы и ТКЗ"));
                CheckBox checkSel = form.AddCheck(Lang.Pick("Селективлик: таъминловчи автомат щит ичидагидан бир поғона катта",
                    "Селективность: питающий автомат на ступень больше отходящих"), true);
                NumericUpDown numReserve = form.AddNumber(Lang.Pick("In ≥ k·Iр, k =", "In ≥ k·Iр, k ="), 1.0M, 1.0M, 1.5M, 2, step: 0.05M);
                ComboBox comboChar = form.AddCombo(Lang.Pick("Автомат тавсифи:", "Характеристика:"),
                    new object[] { "B (5·In)", "C (10·In)", "D (20·In)" }, 1);
                NumericUpDown numSourceZ = form.AddNumber(Lang.Pick("Манба қаршилиги Zф-0, Ом:", "Сопротивление источника Zф-0, Ом:"), 0.03M, 0M, 5M, 3, step: 0.005M);

                form.AddSection(Lang.Pick("Юклама", "Нагрузка"));
                NumericUpDown numKc = form.AddNumber(Lang.Pick("Щит Кс (ADSK_Коэффициент спроса бўлмаса):", "Кс щита (если нет ADSK_Коэффициент спроса):"), 1.0M, 0.1M, 1.0M, 2, step: 0.05M);
                NumericUpDown numCos = form.AddNumber(Lang.Pick("cosφ (берилмаса):", "cosφ (если не задан):"), 0.9M, 0.3M, 1.0M, 2, step: 0.01M);

                form.AddSection(Lang.Pick("УКРМ ва ёнғин режими", "УКРМ и режим пожара"));
                NumericUpDown numCos2 = form.AddNumber(Lang.Pick("УКРМ: мақсад cosφ (0 — ҳисобламаслик):",
                    "УКРМ: целевой cosφ (0 — не считать):"), 0.95M, 0M, 1.0M, 2, step: 0.01M);
                CheckBox checkFire = form.AddCheck(Lang.Pick("Ёнғин режими (СП 256 7.1.9): фақат ёнғинга қарши тизимлар ишлаганда автомат, кабель ва ΔU текшируви",
                    "Режим пожара (СП 256 7.1.9): проверка автоматов, кабелей и ΔU при работе только противопожарных систем"), true);

                form.AddSection(Lang.Pick("Натижа", "Результат"));
                CheckBox checkWrite = form.AddCheck(Lang.Pick("Revit занжирларига ёзиш (автомат номинали, кабель маркаси)",
                    "Записать в цепи Revit (номинал автомата, марка кабеля)"), true);
                form.AddNote(Lang.Pick("ПУЭ 1.3, 3.1, 1.7.79 ва СП 256.1325800 асосида: Рр = Кс·Ру; In ≥ Iр; Iдоп ≥ In; ΔU = √3·I·L·(r·cosφ + x·sinφ)/U (1ф — 2·I·L…/Uф), щитлар занжири бўйича жамланади; Iк1 = 0,95·Uф/(Zманба + Zф-0 ҳалқа) ≥ k·In. Каталогни «ЭОМ каталоги» тугмаси орқали Excel'да ўзгартириш мумкин.",
                    "По ПУЭ 1.3, 3.1, 1.7.79 и СП 256.1325800: Рр = Кс·Ру; In ≥ Iр; Iдоп ≥ In; ΔU = √3·I·L·(r·cosφ + x·sinφ)/U (1ф — 2·I·L…/Uф), суммируется по цепочке щитов; Iк1 = 0,95·Uф/(Zист + Zпетли ф-0) ≥ k·In. Каталог можно изменить в Excel кнопкой «Каталог ЭОМ»."), 4);
                if (!form.ShowOk(Lang.Pick("Ҳисоблаш", "Рассчитать"))) return Result.Cancelled;

                // A null selection keeps the setting's existing default mark instead of storing
                // null.
                settings.CableMark = comboCable.SelectedItem != null ? comboCable.SelectedItem.ToString() : settings.CableMark;
                settings.EmergencyMark = comboEmerg.SelectedItem != null ? comboEmerg.SelectedItem.ToString() : settings.EmergencyMark;
                settings.RootDu = (double)numRootDu.Value;
                settings.LayingK = (double)numLaying.Value;
                settings.ProtectionK = (double)numProt.Value;
                settings.DuLimit = (double)numDu.Value;
                settings.RTempK = (double)numR.Value;
                settings.BreakerReserve = (double)numReserve.Value;
                settings.Selectivity = checkSel.Checked;
                // Index 0 maps to B and 2 to D; 1 and any other index, including -1 for no
                // selection, map to C.
                settings.Characteristic = comboChar.SelectedIndex == 0 ? 'B' : comboChar.SelectedIndex == 2 ? 'D' : 'C';
                settings.SourceZ = (double)numSourceZ.Value;
                settings.PanelKc = (double)numKc.Value;
                settings.CosDefault = (double)numCos.Value;

                // Panels are collected again because Collect takes the settings, so the
                // calculation works on data built from the user's choices rather than the defaults
                // used for counting.
                panels = EomRevit.Collect(doc, catalog, settings);
                EomCalc calc = new EomCalc(catalog, settings);
                calc.Run(panels);

                // Runs after the normal calculation because FireMode compares its results against
                // these circuits and adds warnings to them.
                if (checkFire.Checked) FireMode(doc, catalog, settings, panels, notes);
                // A target cosφ of 0 turns compensation off.
                if (numCos2.Value > 0) Compensation(panels, (double)numCos2.Value, notes);

                List<EomCircuit> circuits = panels.SelectMany(p => p.Circuits).ToList();
                int rated = 0, cabled = 0;
                if (checkWrite.Checked)
                {
                    // Write-back happens only after all calculations, inside one transaction, so
                    // the model is changed in a single undoable step.
                    using (Transaction t = new Transaction(doc, "PelraRel: ЭОМ ҳисоби"))
                    {
                        FailureHandlingOptions options = t.GetFailureHandlingOptions();
                        // Deletes warnings raised during commit so they do not interrupt the
                        // command; failures of other severities are left alone.
                        options.SetFailuresPreprocessor(new WarningSwallower());
                        t.SetFailureHandlingOptions(options);
                        t.Start();
                        // WriteBack returns two counts: index 0 is circuits given a breaker rating
                        // and index 1 is circuits given a cable mark. Both are reported in the
                        // table header.
                        int[] written = EomRevit.WriteBack(doc, circuits, notes);
                        rated = written[0];
                        cabled = written[1];
                        t.Commit();
                    }
                }

                ShowTable(uidoc, panels, settings, notes, checkWrite.Checked, rated, cabled);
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
        /// Failure preprocessor that removes each warning-severity message and lets processing
        /// continue.
        /// </summary>
        private sealed class WarningSwallower : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                foreach (FailureMessageAccessor f in a.GetFailureMessages())
                    if (f.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(f);
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>УКРМ: реактивная нагрузка и рекомендуемая установка для вводных щитов.</summary>
        public static void Compensation(List<EomPanel> panels, double cosTarget, List<string> notes)
        {
            foreach (EomPanel p in panels.Where(p => p.Feed == null && p.Pr > 0).OrderBy(p => p.Name))
            {
                // A panel cosφ outside (0.01, 1] is treated as 0.9.
                double cos = p.Cos > 0.01 && p.Cos <= 1.0 ? p.Cos : 0.9;
                // Skips panels already at or above the target, allowing a small tolerance.
                if (cos >= cosTarget - 1e-6) continue;
                double q = p.Pr * (Math.Tan(Math.Acos(cos)) - Math.Tan(Math.Acos(cosTarget)));
                // Needs below 5 kvar are not reported.
                if (q < 5) continue;
                // FirstOrDefault returns 0 when q exceeds every entry in the row; the fallback
                // then rounds up to a multiple of 50, so 1620 kvar becomes 1650.
                double unit = KruRow.FirstOrDefault(v => v >= q);
                notes.Add(Lang.Pick("УКРМ: ", "УКРМ: ") + p.Name + " — Рр=" + EomCalc.F(p.Pr, 1) + Lang.Pick(" кВт, cosφ=", " кВт, cosφ=") +
                    EomCalc.F(cos, 2) + " → " + EomCalc.F(cosTarget, 2) + ": Qк=" + EomCalc.F(q, 1) + Lang.Pick(" квар, тавсия: УКРМ-0,4-", " квар, рекомендуется: УКРМ-0,4-") +
                    (unit > 0 ? EomCalc.F(unit, 0) : EomCalc.F(Math.Ceiling(q / 50.0) * 50.0, 0)) + Lang.Pick(" квар", " квар"));
            }
        }

        /// <summary>
        /// Режим пожара: расчёт только противопожарных/аварийных групп и сравнение с нормальным режимом.
        /// </summary>
        public static void FireMode(Document doc, EomCatalog cat, EomSettings s, List<EomPanel> normal, List<string> notes)
        {
            List<EomPanel> fire = EomRevit.Collect(doc, cat, s);
            int total = 0;
            // Only circuits that do not feed another panel are adjusted: emergency groups get full
            // demand (Kc = 1) and are counted, and all other groups get zero installed load.
            // Feeder circuits keep their load to be recalculated from downstream panels.
            foreach (EomPanel p in fire)
                foreach (EomCircuit c in p.Circuits.Where(c => c.Feeds == null))
                {
                    if (c.Emergency) { c.Kc = 1.0; total++; }
                    else c.Pu = 0; // обычные группы в режиме пожара не считаются
                }
            // Without any emergency group there is nothing to check, so the recalculation is
            // skipped.
            if (total == 0)
            {
                notes.Add(Lang.Pick("Ёнғин режими: ёнғинга қарши/авария занжирлари топилмади.", "Режим пожара: противопожарные/аварийные цепи не найдены."));
                return;
            }

            new EomCalc(cat, s).Run(fire);

            var baseline = new Dictionary<string, EomCircuit>();
            // Circuits are matched between the two runs by the string form of Tag. A duplicate tag
            // keeps the last circuit, and untagged circuits cannot be compared.
            foreach (EomCircuit c in normal.SelectMany(p => p.Circuits))
                if (c.Tag != null) baseline[c.Tag.ToString()] = c;

            int violations = 0;
            foreach (EomPanel p in fire)
                foreach (EomCircuit c in p.Circuits)
                {
                    if (c.Tag == null || !baseline.TryGetValue(c.Tag.ToString(), out EomCircuit norm)) continue;
                    // Compared circuits are emergency groups and feeders that still carry load in
                    // fire mode; ordinary final groups, now at zero load, are skipped.
                    if (!c.Emergency && (c.Feeds == null || c.Pr <= 0)) continue;
                    var viol = new List<string>();
                    // A violation is a fire-mode breaker or cross-section larger than in the
                    // normal run, or a cumulative voltage drop above the limit. The 1e-6 margin
                    // keeps float noise from counting.
                    if (c.In > norm.In + 1e-6) viol.Add("In ≥ " + EomCalc.F(c.In, 0) + " А");
                    if (c.S > norm.S + 1e-6) viol.Add("S ≥ " + EomCalc.F(c.S, 1) + " мм²");
                    if (c.DuTotal > s.DuLimit + 1e-6) viol.Add("ΔU=" + EomCalc.F(c.DuTotal, 2) + "%");
                    if (viol.Count > 0)
                    {
                        violations++;
                        norm.Warnings.Add(Lang.Pick("ёнғин режимида: ", "в режиме пожара: ") + string.Join(", ", viol));
                    }
                }

            notes.Add(Lang.Pick("Ёнғин режими: ", "Режим пожара: ") + total + Lang.Pick(" ёнғин/авария гуруҳи текширилди", " противопожарных/аварийных групп проверено") +
                (violations > 0 ? Lang.Pick(", мос эмас: ", ", не соответствует: ") + violations : Lang.Pick(", ҳаммаси меъёрда.", ", все в норме.")));
        }

        /// <summary>
        /// Builds one row per circuit plus a totals row per panel, with tags filled in the same
        /// order so that each row index points to its element. The dialog's confirm button selects
        /// and zooms to the chosen elements.
        /// </summary>
        private static void ShowTable(UIDocument uidoc, List<EomPanel> panels, EomSettings s, List<string> notes, bool written, int rated, int cabled)
        {
            // Column order here must match the order of values in both row builders below.
            string[] header = { Lang.Pick("Щит", "Щит"), Lang.Pick("Группа", "Группа"), Lang.Pick("Нагрузка", "Нагрузка"), Lang.Pick("Фаза", "Фаза"), "U, В", "Ру, кВт", "Кс", "Рр, кВт", "cosφ", "Iр, А", "In, А", Lang.Pick("Кабель", "Кабель"), "Iдоп, А", "L, м", "ΔU, %", "ΔU Σ, %", "Iк1, А", Lang.Pick("Ҳолат", "Состояние"), "ID" };
            List<string[]> rows = new List<string[]>();
            List<object> tags = new List<object>();
            int warned = 0;
            foreach (EomPanel p in panels)
            {
                foreach (EomCircuit c in p.Circuits)
                {
                    // Counts circuits with at least one warning, not the number of warnings.
                    if (c.Warnings.Count > 0) warned++;
                    rows.Add(new[]
                    {
                        p.Name, c.Number, c.Feeds != null ? "→ " + c.Feeds.Name : c.Name, c.ThreePhase ? "3ф" : "1ф",
                        EomCalc.F(c.U, 0), EomCalc.F(c.Pu, 2), EomCalc.F(c.Kc, 2), EomCalc.F(c.Pr, 2), EomCalc.F(c.Cos, 2),
                        EomCalc.F(c.Ir, 1), EomCalc.F(c.In, 0), c.Cable, EomCalc.F(c.Idop, 0), EomCalc.F(c.LengthM, 1),
                        EomCalc.F(c.DuOwn, 2), EomCalc.F(c.DuTotal, 2), c.Ik1 > 0 ? EomCalc.F(c.Ik1, 0) : "—",
                        c.Warnings.Count > 0 ? string.Join("; ", c.Warnings) : Lang.Pick("меъёрда", "в норме"), c.Tag != null ? c.Tag.ToString() : ""
                    });
                    tags.Add(c.Tag);
                }
                // Panel totals row: a fed panel shows its supplying panel and circuit and that
                // circuit's breaker, and a panel with no feed is labelled as an input.
                rows.Add(new[]
                {
                    p.Name, Lang.Pick("ЖАМИ", "ИТОГО"), p.Feed != null ? Lang.Pick("таъминот: ", "питание: ") + p.Feed.Panel + " / " + p.Feed.Number : Lang.Pick("кириш (ГРЩ/ВРУ)", "ввод (ГРЩ/ВРУ)"), "3ф",
                    EomCalc.F(p.ULine, 0), EomCalc.F(p.Pu, 2), EomCalc.F(p.Kc, 2), EomCalc.F(p.Pr, 2), EomCalc.F(p.Cos, 2),
                    EomCalc.F(p.Ir, 1), p.Feed != null ? EomCalc.F(p.Feed.In, 0) : "", "", "", "", "", EomCalc.F(p.DuIn, 2), "", "", p.Tag != null ? p.Tag.ToString() : ""
                });
                tags.Add(p.Tag);
            }

            string message = Lang.Pick("Щитлар: ", "Щитов: ") + panels.Count + Lang.Pick(", гуруҳлар: ", ", групп: ") +
                panels.Sum(p => p.Circuits.Count) + Lang.Pick(", огоҳлантиришли: ", ", с замечаниями: ") + warned +
                ". " + s.CableMark + ", " + s.Characteristic + ", ΔU ≤ " + EomCalc.F(s.DuLimit, 1) + "%." +
                (written ? Lang.Pick(" Ёзилди: номинал — ", " Записано: номинал — ") + rated + Lang.Pick(", кабель — ", ", кабель — ") + cabled + "." : "") +
                (notes.Count > 0 ? "\n" + string.Join("\n", notes) : "");

            TableForm form = new TableForm(Lang.Pick("ЭОМ ҳисоби", "Расчёт ЭОМ"), message, header, rows, tags, Lang.Pick("Танлаш ва кўрсатиш", "Выделить и показать"));
            if (form.ShowDialog() == DialogResult.OK)
            {
                // Only tags that are ElementIds can be selected, so other tags and null tags are
                // dropped.
                var tagIds = form.SelectedTags.OfType<ElementId>().ToList();
                if (tagIds.Count > 0)
                {
                    // Errors from selecting or showing elements are ignored, so the command still
                    // ends in success.
                    try { uidoc.Selection.SetElementIds(tagIds); } catch { }
                    try { uidoc.ShowElements(tagIds); } catch { }
                }
            }
        }
    }
}
