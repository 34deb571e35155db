/*
 * Builds one Revit ribbon panel on the "PelraRel" tab and fills it with document-production
 * commands. Register fixes the order of the steps. The table buttons from JadvallarRibbon go in
 * first and get their icons by label. Then come the DWG export button, then the remaining push
 * buttons and two dropdown groups, so buttons appear on the panel in that sequence. Every button
 * is tied to its command only by the assembly path and a full class-name string. The small helpers
 * attach the tooltip and icon after Revit returns the created item.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using PelraRel.Core;
using PelraRel._05_Loyihaviy_hujjatlar.Jadvallar;

namespace PelraRel
{
    public static class HujjatModuli
    {
        public static void Register(UIControlledApplication application)
        {
            // The first argument is the ribbon tab name and the second the panel title; every
            // button this class creates lands on this one panel.
            RibbonPanel panel = application.CreateRibbonPanel(
                "PelraRel",
                "Ҳужжатлар");

            // JadvallarRibbon adds its own buttons first, and ApplyJadvallarIcons must follow it
            // because it only sees items already on the panel when it runs.
            JadvallarRibbon.Register(panel);
            ApplyJadvallarIcons(panel);

            // The DWG button and the tools below are appended after the table buttons, so the call
            // order here is the left-to-right order on the panel.
            RegisterDwgButton(panel);

            RegisterPelrarelTools(panel);
        }

        private static void RegisterPelrarelTools(RibbonPanel panel)
        {
            // Revit loads each command class from this file path when its button is pressed, so
            // all buttons point at the assembly running this code.
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            // Each call adds one button and the internal name must be unique on the panel. The \n
            // in the label breaks it over two lines. The class name is a plain string resolved
            // only at click time, so a mistyped or renamed command class is not caught at compile
            // time.
            AddButton(panel, assemblyPath, "PelraRel_Spetsifikatsiya",
                "Специфи-\nкациялар",
                "PelraRel._09_Arxitektura.Spetsifikatsiya.Commands.SpetsifikatsiyaCommand",
                "Бир босишда экспликация помещений (қаватлар бўйича йиғинди билан), ведомость дверей ва ведомость окон жадвалларини яратади.",
                "ico_spetsifikatsiya.png");

            AddButton(panel, assemblyPath, "PelraRel_Spec1pm",
                "Жадвал\n1 п.м",
                "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Spec1pm.Spec1pmCommand",
                "Битта элементни танланг — шу турдаги барча элементларга марка ёзилади, 1 п.м га арматура ва бетон ҳисобланиб, ГОСТ шаклидаги спецификация ва ведомость деталей янги листга жойланади.",
                "ico_spec_1pm.png");

            AddButton(panel, assemblyPath, "PelraRel_PdfExport",
                "PDF\nэкспорт",
                "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.PdfExport.PdfExportCommand",
                "Танланган листларни битта ёки алоҳида PDF файлларга экспорт қилиш (ном шаблони билан).",
                "ico_pdf_export.png");

            AddButton(panel, assemblyPath, "PelraRel_BatchExport",
                "Пакет\nэкспорт",
                "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.BatchExport.BatchExportCommand",
                "Бир нечта лойиҳадан (очиқлари ва дискдаги RVT — фонда очиб (интерфейссиз)) листлар, кўринишлар ва жадвалларни бир йўла PDF, DWG, DWF/DWFx, расм (PNG/JPG/TIFF) ва CSV га чиқариш; ном шаблони, форматлар бўйича папкалар.",
                "ico_batch_export.png");

            // AddPulldown can return null, and the AddToPulldown calls and the separator below are
            // written to skip quietly in that case instead of failing registration.
            PulldownButton? listlarPanel = AddPulldown(panel, "PelraRel_Listlar", "Листлар", "Листлар ва кўринишлар: штамп, рўйхатдан яратиш, кўринишларни текислаш, элемент кўринишлари, арматурани маркалаш.", "ico_listlar.png");
            AddToPulldown(listlarPanel, assemblyPath, "PelraRel_Shtamp",
                "Штампни тўлдириш",
                "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Shtamp.ShtampCommand",
                "Листлар, штамп ва лойиҳа параметрларини (Разработал, Проверил, сана, шифр…) бирданига тўлдириш.",
                "ico_shtamp.png");
            AddToPulldown(listlarPanel, assemblyPath, "PelraRel_SheetsFromExcel",
                "Листларни рўйхатдан яратиш",
                "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.SheetsFromExcel.SheetsFromExcelCommand",
                "Excel'дан нусха, .xlsx ёки .csv рўйхати бўйича листларни номер, номи ва параметрлари билан яратиш.",
                "ico_sheets_excel.png");
            AddToPulldown(listlarPanel, assemblyPath, "PelraRel_ViewAlign",
                "Кўринишларни текислаш",
                "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.ViewAlign.ViewAlignCommand",
                "Кўринишларни барча листларда намуна листдаги жойга қўйиш (модель координатаси бўйича).",
                "ico_view_align.png");
            // Splits the sheet tools above from the rebar view tools below inside the dropdown.
            listlarPanel?.AddSeparator();
            AddToPulldown(listlarPanel, assemblyPath, "KJ_ElementViews",
                "Элемент кўринишлари",
                "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.RebarViews.ElementViewsCommand",
                "Танланган девор, колонна, балка, фундамент учун развертка ва кўндаланг кесимни элемент ўлчамида яратади, марка номи билан номлайди ва арматурасини маркалайди.",
                "ico_element_views.png");
            AddToPulldown(listlarPanel, assemblyPath, "KJ_RebarTag",
                "Арматурани маркалаш",
                "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.RebarViews.RebarTagCommand",
                "Фаол кўринишдаги (ёки проект браузерида танланган кўринишлардаги) маркаланмаган арматура наборларига марка қўяди.",
                "ico_rebar_tag.png");

            AddButton(panel, assemblyPath, "PelraRel_Raqamlash",
                "Рақамлаш",
                "PelraRel._09_Arxitektura.Raqamlash.Commands.RaqamlashCommand",
                "Ҳар қандай категориянинг ҳар қандай параметрини кетма-кет рақамлайди: бирма-бир босиб ёки жойлашуви бўйича автоматик (қатор/устун/қават). Префикс, суффикс, қадам ва формат билан.",
                "ico_raqamlash.png");

            // A second dropdown built on the same pattern; its separator divides the two statement
            // commands from the steel and schedule checks.
            PulldownButton? hujjatPanel = AddPulldown(
                panel, "PelraRel_Vedomostlar", "Ведомостлар", "Ведомость рабочих чертежей, отделки помещений, перемычек, сводная ведомость расхода стали, ҳисоб жадваллари ва ВРС текшируви.", "ico_vedomostlar.png");
            AddToPulldown(hujjatPanel, assemblyPath, "PelraRel_VedChertezh",
                "Ведомость рабочих чертежей",
                "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VedomostChertezhey.VedChertezhCommand",
                "Листлар рўйхатидан ведомость (ГОСТ 21.101) тузиш ва листга жойлаш.",
                "ico_ved_chertezh.png");
            AddToPulldown(hujjatPanel, assemblyPath, "PelraRel_VedPeremychek",
                "Ведомость перемычек",
                "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VedomostPeremychek.VedPeremychekCommand",
                "Семейство номи бўйича перемычкаларни санаб ведомость тузиш.",
                "ico_ved_peremych.png");
            hujjatPanel?.AddSeparator();
            AddToPulldown(hujjatPanel, assemblyPath, "KJ_SteelSummary",
                "Сводная ведомость",
                "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VrsCheck.SteelSummaryCommand",
                "Бутун модель (ёки танланган элементлар) бўйича арматура сарфи: синф ва Ø бўйича жами кг, марка бўйича жадвал — Excel'га нусхалаш ёки CSV.",
                "ico_steel_summary.png");
            AddToPulldown(hujjatPanel, assemblyPath, "PelraRel_HisobJadvallari",
                "Ҳисоб жадваллари",
                "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.HisobJadvallari.HisobJadvallariCommand",
                "Моделдан ҳисоб жадваллари (Revit'нинг ўз жадваллари, модел ўзгарса янгиланади): арматура сарфи Ø бўйича (сони, узунлик, масса), деворлар тур бўйича (сони, узунлик, майдон, ҳажм), бетон материал бўйича (ҳажм).",
                "ico_hisob_jadval.png");
            AddToPulldown(hujjatPanel, assemblyPath, "KJ_VrsCheck",
                "ВРС текшируви",
                "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VrsCheck.VrsCheckCommand",
                "ВРС жадвал(лар)идаги ҳар марка массасини моделдаги арматура геометриясидан ҳисобланган масса билан солиштиради: жадвалга тушмаган, маркасиз ва фарқ қилаётган арматурани кўрсатади.",
                "ico_vrs_check.png");

            AddButton(panel, assemblyPath, "PelraRel_FindReplace",
                "Қидириш\nалмаштириш",
                "PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.FindReplace.FindReplaceCommand",
                "Лист ва кўриниш номлари, матнлар, хона номлари ва параметрларда қидириш ва алмаштириш.",
                "ico_find_replace.png");

            AddButton(panel, assemblyPath, "PelraRel_Marking",
                "Маркалаш",
                "PelraRel._05_Loyihaviy_hujjatlar.Qoshimcha.MarkingCommand",
                "Конструктив элементларга категория бўйича марка бериш ва маркасиз элементларни топиш.",
                "ico_marking.png");

            AddButton(panel, assemblyPath, "PelraRel_ExcelExport",
                "Excel\nэкспорт",
                "PelraRel._05_Loyihaviy_hujjatlar.Qoshimcha.ExcelExportCommand",
                "Танланган жадвалларни битта Excel файлга экспорт қилиш (ҳар бири алоҳида варақда).",
                "ico_excel_export.png");

            AddButton(panel, assemblyPath, "PelraRel_SheetDuplicator",
                "Лист\nдубликатори",
                "PelraRel._05_Loyihaviy_hujjatlar.Qoshimcha.SheetDuplicatorCommand",
                "Листларни кўринишлари, жадваллари ва штамп параметрлари билан нусхалаш.",
                "ico_sheet_duplicate.png");
        }

        /// <summary>
        /// Creates a push button bound to className in assemblyPath. The tooltip and icon are set
        /// only when Revit hands back a PushButton; otherwise the item is still added but left
        /// without them.
        /// </summary>
        private static void AddButton(
            RibbonPanel panel,
            string assemblyPath,
            string name,
            string text,
            string className,
            string tooltip,
            string icon)
        {
            PushButtonData data = new PushButtonData(
                name, text, assemblyPath, className);

            if (panel.AddItem(data) is PushButton button)
            {
                button.ToolTip = tooltip;
                RibbonIconHelper.SetIcon(button, icon);
            }
        }

        /// <summary>
        /// Returns the created dropdown so callers can fill it, or null when the added item is not
        /// a PulldownButton, in which case nothing else is set on it.
        /// </summary>
        private static PulldownButton? AddPulldown(
            RibbonPanel panel, string name, string text, string tooltip, string icon)
        {
            PulldownButtonData data = new PulldownButtonData(name, text);
            if (panel.AddItem(data) is not PulldownButton pb)
                return null;
            pb.ToolTip = tooltip;
            RibbonIconHelper.SetIcon(pb, icon);
            return pb;
        }

        /// <summary>
        /// Adds one command to a dropdown; a null dropdown is accepted and ignored, so callers need
        /// no checks of their own.
        /// </summary>
        private static void AddToPulldown(
            PulldownButton? pb, string assemblyPath, string name, string text,
            string className, string tooltip, string icon)
        {
            if (pb == null) return;
            var data = new PushButtonData(name, text, assemblyPath, className);
            if (pb.AddPushButton(data) is not PushButton button)
                return;
            button.ToolTip = tooltip;
            RibbonIconHelper.SetIcon(button, icon);
        }

        /// <summary>
        /// Gives icons to buttons that JadvallarRibbon created, matching them by their visible
        /// label because this class holds no other reference to them.
        /// </summary>
        private static void ApplyJadvallarIcons(RibbonPanel panel)
        {
            // Keys must equal the button labels exactly, line break included. A label of
            // "Хона\nотделкаси" gets ico_room_finish.png, while the same words without the \n
            // would match nothing and keep their existing icon.
            var iconByTitle = new System.Collections.Generic.Dictionary<string, string>
            {
                { "Жадвални\nнусхалаш", "ico_schedule_copy.png" },
                { "Хона\nотделкаси", "ico_room_finish.png" },
                { "Варақ\nрақамлаш", "ico_sheet_number.png" },
                { "ВРС\nкалибровка", "ico_vrs.png" },
                { "Арматура\nпозицияси", "ico_rebar_position.png" },
                { "Бетон\n+Арматура", "ico_concrete_rebar.png" },
            };
            // GetItems lists the panel's own items, so buttons inside a dropdown are not checked
            // here.
            foreach (var item in panel.GetItems())
            {
                if (item is not PushButton pb) continue;
                // A null label is treated as empty, which matches no key, so such a button is
                // skipped instead of throwing.
                string text = pb.ItemText ?? string.Empty;
                if (iconByTitle.TryGetValue(text, out var icon))
                    RibbonIconHelper.SetIcon(pb, icon);
            }
        }

        /// <summary>
        /// Registers the DWG export command the same way AddButton does, but also sets a
        /// LongDescription, which Revit shows in the expanded tooltip.
        /// </summary>
        private static void RegisterDwgButton(RibbonPanel panel)
        {
            string assemblyPath =
                System.Reflection.Assembly.GetExecutingAssembly().Location;

            // Unlike the tools above, this command class sits directly in the root PelraRel
            // namespace.
            PushButtonData buttonData =
                new PushButtonData(
                    "PelraRel_DwgExport",
                    "DWG\nЭкспорт",
                    assemblyPath,
                    "PelraRel.DwgExportCommand");

            if (panel.AddItem(buttonData) is PushButton button)
            {
                button.ToolTip =
                    "Revit листларини битта DWG файлга экспорт қилиш.\n" +
                    "Вариант A — барча листлар Model Space ичида.";

                button.LongDescription =
                    "Танланган Revit листларини битта умумий DWG файлга бирлаштириб экспорт қилади.";

                RibbonIconHelper.SetIcon(
                    button,
                    "ico_dwg_export.png");
            }
        }
    }
}
