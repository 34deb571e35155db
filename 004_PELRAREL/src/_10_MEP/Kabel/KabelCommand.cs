/*
 * Builds a cable journal from the model's electrical circuits. After collecting every
 * ElectricalSystem, it asks through OptionsForm for filters, panel and per-device allowances, a
 * margin percentage, and whether to place a schedule on sheets. Each circuit that passes the
 * filters yields one table row with its total length, and the totals are also summed per cable
 * brand and size. The rows are sorted, and per-brand totals are added at the end. If chosen, a
 * Revit schedule built by EomSheets is placed on sheets in its own transaction. The table is then
 * shown in TableForm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using PelraRel._10_MEP.Common;
using PelraRel._10_MEP.Eom;

namespace PelraRel._10_MEP.Kabel;

/// <summary>
/// Кабел узунлиги ҳисоботи — «Кабел журнали».
///
/// Ҳар бир электр занжири бўйича (Щит→Приборлар):
/// кабел маркаси, кесим, занжирдаги прибор сони, модел узунлиги + щитдаги заҳира +
/// ҳар бир приборга тушиш + запас. Узунлик Revit'нинг Length параметридан (щитдан
/// энг узоқ приборгача). Истасангиз журнал Revit спецификацияси қилиб варақларга
/// жойланади.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class KabelCommand : IExternalCommand
{
    private const string Title = "PelraRel - Кабел узунлиги";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // A failed license check cancels the command before the document is read.
        if (!Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
        try
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc == null) return Result.Cancelled;
            Document doc = uiDoc.Document;

            List<ElectricalSystem> systems = new FilteredElementCollector(doc)
                .OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>().ToList();
            if (systems.Count == 0)
            {
                Core.Localization.LTaskDialog.Show(Title, "Моделда электр занжирлари (цепь) йўқ.");
                return Result.Cancelled;
            }

            OptionsForm f = new OptionsForm("Кабел узунлиги",
                "Кабел журнали — " + systems.Count + " та занжир");
            CheckBox onlyPower = f.AddCheck("Фақат куч ва ёритиш занжирлари (Power)", true);
            CheckBox onlyByPanel = f.AddCheck("Фақат щитга уланган занжирлар", true);
            NumericUpDown extraPanel = f.AddNumber("Щитдаги заҳира, м:", 1.5M, 0.0M, 50.0M, 1, null,
                0.5M);
            NumericUpDown perDevice = f.AddNumber("Ҳар бир приборга тушиш, м:", 0.5M, 0.0M, 20.0M, 1, null,
                0.1M);
            NumericUpDown percent = f.AddNumber("Запас, %:", 10M, 0M, 100M, 0, null, 1M);
            CheckBox placeSheets = f.AddCheck(
                Core.Localization.Lang.Pick("Кабель журналини Revit спецификацияси қилиб варақга жойлаш",
                    "Разместить кабельный журнал на листах как спецификацию Revit"), true);
            f.AddNote(Core.Localization.Lang.Pick(
                    "Кабель маркаси «ЭОМ ҳисоби» ёзган параметрлардан (ADSK_/TSL_), бўлмаса Revit сим туридан олинади. ",
                    "Марка кабеля — из параметров, записанных «Расчётом ЭОМ» (ADSK_/TSL_), иначе из типа провода Revit. ")
                + "Модел узунлиги Revit'нинг занжир «Длина» параметридан олинади (щитдан энг узоқ приборгача).", 1);
            if (!f.ShowOk("Ҳисоблаш")) return Result.Cancelled;

            // The margin is a multiplier: 10% gives 1.1.
            double factor = 1.0 + (double)percent.Value / 100.0;
            double extra = (double)extraPanel.Value;
            double perDev = (double)perDevice.Value;

            string[] cols = {
                "Щит", "№ группы", "Наименование нагрузки", "Марка кабеля", "Сечение",
                "Приборов", "Длина по модели, м", "Длина итого, м"
            };
            var rows = new List<string[]>();
            var sheetIds = new List<object>();
            var byBrand = new Dictionary<string, double>();

            foreach (ElectricalSystem sys in systems)
            {
                // Filters are applied per circuit. Circuits other than power circuits, and
                // circuits without a base panel, are skipped when their boxes are checked.
                if (onlyPower.Checked && sys.SystemType != ElectricalSystemType.PowerCircuit) continue;
                if (onlyByPanel.Checked && sys.BaseEquipment == null) continue;

                double len = 0;
                // Each property read is guarded so that one unreadable value leaves a default of 0
                // or "" instead of dropping the circuit.
                try { len = MepUtil.M(sys.Length); } catch { }
                int cnt = 0;
                try { cnt = sys.Elements != null ? sys.Elements.Size : 0; } catch { }
                // Example: a 20 m model length, 1.5 m at the panel and 4 devices × 0.5 m with a
                // 10% margin gives (20 + 1.5 + 2) × 1.1 = 25.85 m.
                double total = (len + extra + cnt * perDev) * factor;

                string brand = MepUtil.Str(sys, BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_TYPE_PARAM);
                string size = MepUtil.Str(sys, BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM);
                // Cable text from EomSheets, when present, replaces the wire type and size read
                // from Revit.
                string sheetCable = Eom.EomSheets.CableText(sys);
                if (sheetCable.Length > 0)
                {
                    // The text is split at its last space into brand and cross-section, so "ВВГнг
                    // 3x2.5" gives "ВВГнг" and "3x2.5". Text without a space becomes the brand
                    // alone with an empty size.
                    int sp = sheetCable.LastIndexOf(' ');
                    brand = sp > 0 ? sheetCable.Substring(0, sp) : sheetCable;
                    size = sp > 0 ? sheetCable.Substring(sp + 1) : "";
                }
                string panelName = "";
                try { panelName = sys.PanelName ?? ""; } catch { }
                string circuit = "";
                try { circuit = sys.CircuitNumber ?? ""; } catch { }
                string load = "";
                try { load = sys.LoadName ?? ""; } catch { }

                rows.Add(new[]
                {
                    panelName, circuit, load, brand, size,
                    cnt.ToString(), MepUtil.F(len, 1), MepUtil.F(total, 1)
                });
                // sheetIds is used only for the circuit count in the final header.
                sheetIds.Add(sys.Id);

                // Circuits with neither brand nor size are grouped under one placeholder key
                // rather than an empty one.
                string key = ((brand + " " + size).Trim());
                if (key.Length == 0) key = "(кабел тури берилмаган)";
                // TryGetValue leaves old at 0 for a new key, so the first circuit starts that
                // brand's sum.
                byBrand.TryGetValue(key, out double old);
                byBrand[key] = old + total;
            }

            if (rows.Count == 0)
            {
                Core.Localization.LTaskDialog.Show(Title, "Шартга мос занжир топилмади.");
                return Result.Cancelled;
            }

            // Sorting is by panel name and then by circuit number, both compared as culture-aware
            // text without case. The totals are appended after the sort so they stay at the
            // bottom.
            rows = rows.OrderBy(r => r[0], System.StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(r => r[1], System.StringComparer.CurrentCultureIgnoreCase).ToList();
            // марка бўйича жами
            rows.Add(new[] { "", "", "", "", "", "", "", "" });
            rows.Add(new[] { "ИТОГО по маркам:", "", "", "", "", "", "", "" });
            foreach (KeyValuePair<string, double> kv in byBrand.OrderBy(x => x.Key))
                rows.Add(new[] { "", "", "", kv.Key, "", "", "", MepUtil.F(kv.Value, 1) });

            string sheetInfo = "";
            if (placeSheets.Checked)
            {
                using (Transaction t = new Transaction(doc, "PelraRel: Кабельный журнал"))
                {
                    t.Start();
                    List<string> missingP;
                    // The sheet schedule is built by EomSheets from the model, not from the rows
                    // computed above. missingP collects the cable-brand parameters it could not
                    // find, and they are listed in the message.
                    ViewSchedule schedule = Eom.EomSheets.CreateJournal(doc, out missingP);
                    List<ViewSheet> sheets = Eom.EomSheets.PlaceSchedule(doc, schedule, "Кабельный журнал");
                    ViewSheet firstSheet = sheets[0];
                    t.Commit();
                    sheetInfo = Core.Localization.Lang.Pick("\nВарақлар: ", "\nЛисты: ") +
                        string.Join(", ", sheets.Select(x => x.SheetNumber)) +
                        Core.Localization.Lang.Pick(", спецификация: ", ", спецификация: ") + schedule.Name + "." +
                        (missingP.Count > 0 ? Core.Localization.Lang.Pick("\nКабель маркаси параметри йўқ (",
                            "\nНет параметра марки кабеля (") + string.Join(", ", missingP) +
                        Core.Localization.Lang.Pick(") — аввал «ЭОМ ҳисоби»ни ишлатинг ёки параметрни шаблонга қўшинг.",
                            ") — сначала выполните «Расчёт ЭОМ» или добавьте параметр в шаблон.") : "");
                    // The active view is switched only after the commit, and a failure to switch
                    // is ignored.
                    try { uiDoc.ActiveView = firstSheet; } catch { }
                }
            }

            // The grand total is the sum of the per-brand totals, which equals the sum of every
            // listed row's total length.
            TableForm form = new TableForm("Кабельный журнал",
                "Занжирлар: " + sheetIds.Count + ". Жами кабел: " + MepUtil.F(byBrand.Values.Sum(), 1) +
                " м (запас " + percent.Value + "% билан)." + sheetInfo, cols, rows);
            form.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            Core.Feedback.ErrorReporter.Show(Title, ex);
            return Result.Failed;
        }
    }
}
