/*
 * Builds a read-only equipment and materials specification for the electrical elements of the
 * active Revit document. An options form chooses which groups to include, the breaker
 * characteristic and a reserve percentage. Collect gathers elements by category and power
 * circuits, merges equal descriptions into Items and sums their quantities. Rows then turns the
 * sorted Items into table rows with a header per section and running position numbers. Texts and
 * masses come from ADSK_/DKC_ parameters, falling back to built-in Revit parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel._10_MEP.Common;
using Localization = PelraRel.Core.Localization;

namespace PelraRel._10_MEP.Eom
{
    /// <summary>ГОСТ 21.110 бўйича ЭОМ спецификацияси. Маълумот Revit параметрларидан олинади.</summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class EomSpecCommand : IExternalCommand
    {
        const string Title = "PelraRel - ЭОМ спецификацияси";

        /// <summary>
        /// Each array lists candidate parameter names in priority order; Txt and Num return the
        /// first one that yields a usable value, so an ADSK_ value wins over a DKC_ one when both
        /// are filled.
        /// </summary>
        static readonly string[] PName = { "ADSK_Наименование", "DKC_Наименование" };
        static readonly string[] PMark = { "ADSK_Марка", "DKC_Марка", "DKC_Обозначение", "ADSK_Обозначение" };
        static readonly string[] PCode = { "ADSK_Код изделия", "DKC_Код изделия" };
        static readonly string[] PMaker = { "ADSK_Завод-изготовитель", "DKC_Завод-изготовитель" };
        static readonly string[] PUnit = { "ADSK_Единица измерения", "DKC_Единица измерения" };
        static readonly string[] PQty = { "ADSK_Количество", "DKC_Количество" };
        static readonly string[] PMass = { "ADSK_Масса", "DKC_Масса" };

        /// <summary>
        /// Indexed directly by Item.Section (1 to 6); entry 0 is an empty placeholder so section
        /// numbers need no offset.
        /// </summary>
        public static readonly string[] Sections =
        {
            "", "Щиты и электрооборудование", "Светильники", "Электроустановочные изделия",
            "Кабели и провода", "Кабеленесущие системы", "Аппараты защиты в щитах",
        };
        /// <summary>
        /// Maps a section number to its output rank: section 2 (lights) gets rank 6, so sections
        /// are listed in the order 1, 3, 4, 5, 6, 2.
        /// </summary>
        static readonly int[] SectionOrder = { 0, 1, 3, 4, 5, 6, 2 };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check runs before any UI; a refusal cancels silently.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;

            try
            {
                var uiDoc = commandData.Application.ActiveUIDocument;
                // There is no active document when no project is open, so the command cannot
                // collect anything.
                if (uiDoc == null) return Result.Cancelled;
                var doc = uiDoc.Document;

                var form = new Common.OptionsForm(Localization.Lang.Pick("ЭОМ спецификацияси", "Спецификация ЭОМ"),
                    Localization.Lang.Pick("ГОСТ 21.110 бўйича ускуна, буюм ва материаллар", "Оборудование, изделия и материалы по ГОСТ 21.110"), 600);
                var chkEquip = form.AddCheck(Localization.Lang.Pick("Щитлар ва электр ускуналари", "Щиты и электрооборудование"), true);
                var chkLights = form.AddCheck(Localization.Lang.Pick("Светильниклар", "Светильники"), true);
                var chkDev = form.AddCheck(Localization.Lang.Pick("Розетка, выключател ва бошқа ўрнатиш буюмлари", "Розетки, выключатели и др. электроустановочные изделия"), true);
                var chkCab = form.AddCheck(Localization.Lang.Pick("Кабеллар (занжирлардан)", "Кабели (по цепям)"), true);
                var chkTray = form.AddCheck(Localization.Lang.Pick("Лотоклар, трубалар (Conduit) ва уларнинг аксессуарлари", "Лотки, трубы (Conduit) и аксессуары"), true);
                var chkBrk = form.AddCheck(Localization.Lang.Pick("Щит ичидаги автоматлар (занжирлар бўйича: қутб, тавсиф, In)", "Автоматы в щитах (по цепям: полюса, характеристика, In)"), true);
                var cmbChar = form.AddCombo(Localization.Lang.Pick("Автомат тавсифи:", "Характеристика автоматов:"), new[] { "B", "C", "D" }, 1);
                var nudRes = form.AddNumber(Localization.Lang.Pick("Кабель ва лоток заҳираси, %:", "Запас кабеля и лотков, %:"), 5, 0, 50, 0);
                form.AddNote(Localization.Lang.Pick("Кабель узунлиги — Revit занжир узунлиги (лоток бўйлаб трассаланган бўлса — шу). Ном, марка, код ва ишлаб чиқарувчи ADSK_/DKC_ параметрларидан олинади.",
                    "Длина кабеля — длина цепи Revit (если трассирована по лоткам — по трассе). Наименование, марка, код и изготовитель — из параметров ADSK_/DKC_."), 2);
                if (!form.ShowOk(Localization.Lang.Pick("Ҳисоблаш", "Рассчитать"))) return Result.Cancelled;

                // The same reserve value goes to Collect, which scales lengths, and to Rows, which
                // only prints the note, so both must receive the same number.
                var items = Collect(doc, chkEquip.Checked, chkLights.Checked, chkDev.Checked,
                    chkCab.Checked, chkTray.Checked, (double)nudRes.Value,
                    chkBrk.Checked, cmbChar.SelectedItem.ToString());
                // The list is empty when every group is unchecked or all totals are at most 1e-6,
                // since Collect drops those.
                if (items.Count == 0)
                {
                    Localization.LTaskDialog.Show(Title, Localization.Lang.Pick("Элемент топилмади.", "Элементы не найдены."));
                    return Result.Cancelled;
                }

                string[] head =
                {
                    "Поз.", "Наименование и техническая характеристика", "Тип, марка, обозначение документа",
                    "Код продукции", "Поставщик", "Ед. изм.", "Кол-во", "Масса ед., кг", "Примечание",
                };
                var rows = Rows(items, (double)nudRes.Value);
                var win = new Common.TableForm(Localization.Lang.Pick("ЭОМ спецификацияси", "Спецификация ЭОМ"),
                    Localization.Lang.Pick("Позициялар: ", "Позиций: ") + items.Count + Localization.Lang.Pick(". Excel'га сақлаб, ГОСТ бланкига чоп этинг.", ". Сохраните в Excel и выведите на бланк ГОСТ."), head, rows);
                win.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex) { message = ex.Message; ErrorReporter.Show(Title, ex); return Result.Failed; }
        }

        /// <summary>
        /// One specification line; Qty accumulates over all merged elements, and Sort is set only
        /// for breakers, so other items order by Name and then Mark.
        /// </summary>
        public sealed class Item
        {
            public int Section; public string Name = "", Mark = "", Code = "", Maker = ""; public string Unit = "шт."; public double Qty, Mass; public double Sort;
        }

        /// <summary>
        /// Overload without breakers; the "C" characteristic is passed but unused because breakers
        /// is false.
        /// </summary>
        public static List<Item> Collect(Document doc, bool equip, bool lights, bool devices,
            bool cables, bool trays, double reservePct)
            => Collect(doc, equip, lights, devices, cables, trays, reservePct, false, "C");

        public static List<Item> Collect(Document doc, bool equip, bool lights, bool devices,
            bool cables, bool trays, double reservePct, bool breakers, string characteristic)
        {
            // Reserve factor, e.g. 5% gives 1.05; it scales only lengths (cables, trays,
            // conduits), never piece counts.
            double k = 1 + reservePct / 100.0;
            var map = new Dictionary<string, Item>();
            // Merges on section, name, mark, code and unit. Maker and Mass are not in the key, so
            // the first element seen for a key supplies them for the whole line.
            Action<int, Element, double, string?> add = (sec, e, qty, unit) =>
            {
                var it = Describe(e, sec);
                if (unit != null) it.Unit = unit;
                string key = sec + "|" + it.Name + "|" + it.Mark + "|" + it.Code + "|" + it.Unit;
                if (!map.TryGetValue(key, out var cur)) map[key] = cur = it;
                cur.Qty += qty;
            };

            // Count uses the quantity parameter when it is plausible, otherwise 1 per instance.
            if (equip)
                foreach (var e in Inst(doc, BuiltInCategory.OST_ElectricalEquipment))
                    add(1, e, Count(e), null);
            if (lights)
                foreach (var e in Inst(doc, BuiltInCategory.OST_LightingFixtures))
                    add(2, e, Count(e), null);
            if (devices)
            {
                foreach (var e in Inst(doc, BuiltInCategory.OST_ElectricalFixtures)) add(3, e, Count(e), null);
                // Lighting devices share section 3 with electrical fixtures.
                foreach (var e in Inst(doc, BuiltInCategory.OST_LightingDevices)) add(3, e, Count(e), null);
            }
            if (cables)
                foreach (var es in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>())
                {
                    // Only power circuits attached to a panel are counted; other system types and
                    // unconnected circuits are skipped.
                    if (es.SystemType != ElectricalSystemType.PowerCircuit || es.BaseEquipment == null) continue;
                    double L = 0;
                    // Any failure reading or converting the length leaves L at 0, and the circuit
                    // is then skipped.
                    try { L = MepUtil.M(es.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM).AsDouble()); } catch { }
                    if (L <= 0) continue;
                    string mark = EomSheets.CableText(es);
                    if (mark.Length == 0) mark = Localization.Lang.Pick("(марка берилмаган)", "(марка не задана)");
                    // Cables merge by cable text alone. For example, circuits of 20 m and 15 m
                    // with the same text and a 5% reserve give 21 + 15.75 = 36.75 m.
                    string key = "4|" + mark;
                    if (!map.TryGetValue(key, out var cur)) map[key] = cur = new Item { Section = 4, Name = "Кабель силовой " + mark, Mark = mark, Unit = "м" };
                    cur.Qty += L * k;
                }
            if (trays)
                foreach (var e in Inst(doc, BuiltInCategory.OST_CableTray))
                {
                    // A missing length still calls add with 0. That creates or touches an item,
                    // and an item whose total stays at 0 is dropped by the final filter.
                    double L = 0; try { L = MepUtil.M(e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble()); } catch { }
                    add(5, e, L * k, "м");
                }
            // The fittings and conduits are governed by the same trays flag as the cable trays
            // above.
            if (trays)
            {
                foreach (var e in Inst(doc, BuiltInCategory.OST_CableTrayFitting))
                    add(5, e, Count(e), null);
                foreach (var e in Inst(doc, BuiltInCategory.OST_Conduit))
                {
                    double L = 0;
                    try { L = MepUtil.M(e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble()); } catch { }
                    add(5, e, L * k, "м");
                }
                foreach (var e in Inst(doc, BuiltInCategory.OST_ConduitFitting))
                    add(5, e, Count(e), null);
            }

            // Щит ичидаги автоматлар — занжир параметрли In ва қутблар сони бўйича
            if (breakers)
                foreach (var es in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>())
                {
                    if (es.SystemType != ElectricalSystemType.PowerCircuit || es.BaseEquipment == null) continue;
                    // Defaults let a circuit with an unreadable pole count still count as
                    // single-pole. Math.Max keeps the pole count at least 1.
                    double rating = 0; int poles = 1;
                    try { rating = es.Rating; } catch { }
                    try { poles = Math.Max(1, es.PolesNumber); } catch { }
                    // Circuits without a positive rating produce no breaker line.
                    if (rating <= 0) continue;
                    // The mark joins poles, "P ", the characteristic and the rating formatted by
                    // EomCalc.F with no decimals. Breakers merge on this mark, so equal pole count
                    // and rating give one line.
                    string mark = poles + "P " + characteristic + EomCalc.F(rating, 0);
                    string key = "6|" + mark;
                    if (!map.TryGetValue(key, out var cur)) map[key] = cur = new Item
                    {
                        Section = 6, Unit = "шт.", Mark = mark, Sort = poles * 10000 + rating,
                        Name = "Выключатель автоматический " + poles + "P, характеристика " + characteristic + ", " + EomCalc.F(rating, 0) + " А",
                    };
                    // Each qualifying circuit counts as one breaker.
                    cur.Qty += 1;
                }
            // Items sort by section rank, then Sort, then Name case-insensitively in the current
            // culture, then Mark.
            return map.Values.Where(x => x.Qty > 1e-6)
                .OrderBy(x => SectionOrder[x.Section]).ThenBy(x => x.Sort)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Mark).ToList();
        }

        /// <summary>
        /// GroupBy keeps groups in their first-appearance order, so the sorted input from Collect
        /// yields one header per section in rank order. Position numbers run on across sections,
        /// and header rows get none.
        /// </summary>
        public static List<string[]> Rows(List<Item> items, double reservePct)
        {
            var rows = new List<string[]>();
            int pos = 1;
            foreach (var g in items.GroupBy(x => x.Section))
            {
                // The section header row carries only the section title in the name column.
                rows.Add(new[] { "", Sections[g.Key], "", "", "", "", "", "", "" });
                foreach (var it in g)
                {
                    // Metre quantities round up to 0.1, e.g. 36.75 becomes 36.8. Pieces use
                    // Math.Round, which rounds halves to even, so 2.5 becomes 2.
                    string qty = it.Unit == "м"
                        ? EomCalc.F(Math.Ceiling(it.Qty * 10) / 10, 1)
                        : EomCalc.F(Math.Round(it.Qty), 0);
                    rows.Add(new[]
                    {
                        (pos++).ToString(), it.Name, it.Mark, it.Code, it.Maker, it.Unit, qty,
                        it.Mass > 0 ? EomCalc.F(it.Mass, 2) : "",
                        it.Unit == "м" && reservePct > 0 ? Localization.Lang.Pick("заҳира ", "с запасом ") + EomCalc.F(reservePct, 0) + "%" : "",
                    });
                }
            }
            return rows;
        }

        /// <summary>
        /// Only instances are returned; element types are excluded.
        /// </summary>
        static IEnumerable<Element> Inst(Document doc, BuiltInCategory bic)
            => new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().Where(e => e is not ElementType);

        static double Count(Element e)
        {
            double v = Num(e, PQty);
            // Values outside the open range 0 to 10000 fall back to 1; e.g. 0 or 25000 each give a
            // count of 1.
            return v > 0 && v < 10000 ? v : 1;
        }

        /// <summary>
        /// Builds an Item from parameters only; Qty is left at 0 for the caller to add.
        /// </summary>
        static Item Describe(Element e, int sec)
        {
            var it = new Item { Section = sec };
            it.Name = Txt(e, PName);
            it.Mark = Txt(e, PMark);
            it.Code = Txt(e, PCode);
            it.Maker = Txt(e, PMaker);
            // When neither manufacturer parameter gives a value, the built-in model manufacturer
            // is used.
            if (it.Maker.Length == 0) it.Maker = MepUtil.Str(e, BuiltInParameter.ALL_MODEL_MANUFACTURER);
            string u = Txt(e, PUnit);
            if (u.Length > 0) it.Unit = u;
            it.Mass = Num(e, PMass);

            // With no name parameter, the name becomes the family and type names. Family instances
            // use their symbol, and other elements use the type name and category. Section 5 items
            // also append the service type to tell tray runs apart.
            if (it.Name.Length == 0)
            {
                string fam = "", type = "";
                if (e is FamilyInstance fi) { fam = fi.Symbol.Family.Name; type = fi.Symbol.Name; }
                else { type = MepUtil.TypeName(e); fam = e.Category != null ? e.Category.Name : ""; }
                it.Name = (fam + " " + type).Trim();
                if (sec == 5)
                {
                    string sys = MepUtil.Str(e, BuiltInParameter.RBS_CTC_SERVICE_TYPE);
                    if (sys.Length > 0) it.Name += " " + sys;
                }
            }
            // A missing mark falls back to the built-in type mark.
            if (it.Mark.Length == 0)
                it.Mark = MepUtil.Str(e, BuiltInParameter.ALL_MODEL_TYPE_MARK);
            return it;
        }

        static string Txt(Element e, string[] names)
        {
            foreach (var n in names)
            {
                var p = MepUtil.FindParam(e, n);
                if (p == null) continue;
                // Non-string parameters are read through their display string.
                string v = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                if (string.IsNullOrWhiteSpace(v)) continue;
                // Values with fewer than two letters or digits, such as "-" or "A", or containing
                // a doubled quote, are rejected so the next candidate name is tried.
                if (v.Count(char.IsLetterOrDigit) < 2 || v.Contains("\"\"")) continue;
                return v.Trim();
            }
            return "";
        }

        /// <summary>
        /// Returns the first positive double or integer among the candidates, or 0. Zero, negative
        /// or unset values move on to the next name.
        /// </summary>
        static double Num(Element e, string[] names)
        {
            foreach (var n in names)
            {
                var p = MepUtil.FindParam(e, n);
                if (p == null || !p.HasValue) continue;
                // The double is returned as stored by AsDouble, without unit conversion.
                if (p.StorageType == StorageType.Double) { double v = p.AsDouble(); if (v > 0) return v; }
                if (p.StorageType == StorageType.Integer) { int v = p.AsInteger(); if (v > 0) return v; }
            }
            return 0;
        }
    }
}
