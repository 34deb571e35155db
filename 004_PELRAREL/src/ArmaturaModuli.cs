/*
 * Builds the reinforcement panel of the Revit ribbon: Register finds or creates one panel on a
 * fixed tab, then adds stand-alone push buttons and three pulldown groups in the order they should
 * appear. Every button points at a command class in this add-in's own DLL by full type name, made
 * by joining RootNamespace with a sub-namespace and class name. AddButton and AddChild are the two
 * helpers that set the tooltip and icon for a top-level button or a pulldown child, so each button
 * is set up the same way. Register needs the startup-time UIControlledApplication; the panel and
 * buttons exist only after it returns.
 */
using System.Reflection;
using Autodesk.Revit.UI;

namespace PelraRel
{
    /// <summary>Арматуралаш / Армирование: панель, унга кирадиган тугмалар ва тартиби.</summary>
    public static class ArmaturaModuli
    {
        /// <summary>
        /// Tab and panel names are matched as exact strings, so changing either one here makes
        /// Register create a separate panel instead of reusing the existing one.
        /// </summary>
        private const string TabName = "PelraRel";
        private const string PanelName = "Арматуралаш";
        /// <summary>
        /// The trailing dot lets sub-namespaces be appended directly, and every command type name
        /// below is built from this prefix, so it must match the real namespace of the command
        /// classes.
        /// </summary>
        private const string RootNamespace = "PelraRel._03_Armaturalash_Avtomatizatsiyasi.";

        /// <summary>
        /// Adds every item in a fixed order, because the ribbon shows items in the order they are
        /// added, left to right on the panel and top to bottom inside a pulldown.
        /// </summary>
        public static void Register(UIControlledApplication application)
        {
            RibbonPanel panel = null;
            // Reuses a panel of this name if one is already on the tab, so calling Register after
            // other code has set up the same panel adds to it instead of creating a second panel
            // with the same name.
            foreach (RibbonPanel existing in application.GetRibbonPanels(TabName))
            {
                if (existing.Name == PanelName)
                {
                    panel = existing;
                    break;
                }
            }
            // The panel is created only when the search above found nothing.
            if (panel == null)
                panel = application.CreateRibbonPanel(TabName, PanelName);

            // Every PushButtonData below gets this path, so Revit loads each command class from
            // the DLL that holds this module.
            string dllLocation = Assembly.GetExecutingAssembly().Location;

            // Фундамент: тасмасимон, алоҳида турувчи, монолит плита ва лифт приямкаси.
            PulldownButton fundament = panel.AddItem(new PulldownButtonData("FundamentArmatura", "Фундамент\nарматуралаш")) as PulldownButton;
            // AddItem returns a general RibbonItem, and the `as` cast gives null if it is not a
            // pulldown; in that case the whole foundation group, including its four child buttons,
            // is skipped rather than throwing.
            if (fundament != null)
            {
                fundament.ToolTip = "Фундаментни арматуралаш: тасмасимон (подошва + девор сеткаси), алоҳида турувчи (поғона + подколонник) ва монолит плита.";
                Core.RibbonIconHelper.SetIcon(fundament, "ico_concrete_rebar.png");

                // For example, this plus "LentaFundamentArmaturaCommand" gives
                // "PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash.LentaFundamentArmaturaCommand",
                // which is the full class name Revit looks up.
                const string fundamentNamespace = RootNamespace + "Fundament.Armaturalash.";

                // Arguments are the internal item name, the visible caption, the assembly path and
                // the command class name; the class name is a plain string, so a typo or a renamed
                // namespace is not caught at compile time and only shows up when the button is
                // clicked.
                PushButtonData lenta = new PushButtonData("FundamentArmaturaLenta", "Тасмасимон фундамент", dllLocation, fundamentNamespace + "LentaFundamentArmaturaCommand");
                lenta.ToolTip = "Лентали фундамент: подошвани пастки (ва керак бўлса юқори) тўр билан арматуралаш, сўралса фундамент деворининг ён томонларига сетка (вертикал + горизонтал).";
                Core.RibbonIconHelper.SetIcon(fundament.AddPushButton(lenta), "ico_fundament_lenta.png");

                PushButtonData ustunli = new PushButtonData("FundamentArmaturaUstunli", "Алоҳида турувчи фундамент", dllLocation, fundamentNamespace + "UstunliFundamentArmaturaCommand");
                ustunli.ToolTip = "Устунли (алоҳида) фундамент: пастки поғонани пастки ва юқори тўр билан, подколонник ён томонларини сетка билан арматуралаш.";
                Core.RibbonIconHelper.SetIcon(fundament.AddPushButton(ustunli), "ico_fundament_ustunli.png");

                PushButtonData plita = new PushButtonData("FundamentArmaturaPlita", "Монолит плита фундамент", dllLocation, fundamentNamespace + "FundamentArmaturaCommand");
                plita.ToolTip = "Фундамент плитаси: пастки ва юқори тўрлар, учларини букиш, қирралар бўйлаб П-скобалар, 11700 мм дан узун стерженларни нахлест билан улаш.";
                // LongDescription is the longer text Revit adds to the tooltip, on top of the
                // short ToolTip.
                plita.LongDescription = "Бир нечта фундаментни олдиндан танлаш мумкин. Контур шакли ихтиёрий (тешиклар ҳам ҳисобга олинади), йўналиш энг узун қирра бўйича олинади.";
                Core.RibbonIconHelper.SetIcon(fundament.AddPushButton(plita), "ico_fundament_plita.png");

                // This class sits under Fundament.Priyamka, not the Fundament.Armaturalash
                // namespace held in fundamentNamespace, so its name is built from RootNamespace
                // directly.
                PushButtonData priyamka = new PushButtonData("FundamentArmaturaPriyamka", "Лифт приямкаси", dllLocation, RootNamespace + "Fundament.Priyamka.PriyamkaArmaturaCommand");
                priyamka.ToolTip = "Лифт приямкаси (фундамент категориясидаги модель в контексте ёки вложенное семейство): пастки юзалар — туб, 45° откослар, поғоналар бўйлаб букилган икки қатлам стерженлар.";
                priyamka.LongDescription = "Туб ва откослар бўйлаб букилган стерженлар асосий фундаментга анкеровка билан киради, вут гранига кўндаланг стерженлар, чуқурча таги остига сетка, ички деворларга Г1 ва Поз.3. Узун стерженлар муфта оиласи (CPL) ёки нахлест билан уланади; КЖ листи — план, кесимлар ва жадваллар.";
                Core.RibbonIconHelper.SetIcon(fundament.AddPushButton(priyamka), "ico_fundament_priyamka.png");
            }

            // Passing the optional fifth argument fills LongDescription; the calls without it
            // leave that text unset.
            AddButton(panel, new PushButtonData("Kotlovan", "Котлован",
                dllLocation, RootNamespace + "Fundament.Kotlovan.KotlovanCommand"),
                "Танланган фундаментлар бўйича котлован: иш зонаси ва грунтга мос откослар билан модель, схема (план), кесимлар 1-1 ва 2-2, ер ишлари ҳажмлари ведомости.",
                "ico_kotlovan.png",
                "Умумий ёки ҳар бир фундаментга алоҳида котлован. Приямка ва чуқурроқ фундаментлар учун маҳаллий чуқурлаштириш. Қазиш, тескари тўлдириш ҳажмлари Revit жадвалида; лист — ADSK_ОсновнаяНадпись «Форма 3».");

            // A "\n" in a caption splits the ribbon label into two lines, which keeps the panel's
            // buttons narrow.
            AddButton(panel, new PushButtonData("PlitaArmatura", "Плита\nарматуралаш",
                dllLocation, RootNamespace + "Fundament.Armaturalash.PlitaArmaturaCommand"),
                "Плита (перекрытие) арматуралаш: пастки ва юқори тўрлар, 11700 мм дан узун стерженларни нахлест билан улаш, колонналар устидаги қўшимча юқори арматура.",
                "ico_plita_armatura.png");

            AddButton(panel, new PushButtonData("ArmaturaKakTelo", "Арматураларни\nкўрсатиш",
                dllLocation, RootNamespace + "ArmaturaKakTelo.Command.ArmaturaKakTeloCommand"),
                "Арматураларни 3D кўринишда тана сифатида ва схемаларда тўсқинликсиз кўрсатиш.",
                "ico_armatura_view.png");

            AddButton(panel, new PushButtonData("DopArmaturaProem", "Доп арматура\nпроем (деворлар)",
                dllLocation, RootNamespace + "DopArmaturaProem.Command.DopArmaturaProemCommand"),
                "Девордаги эшик ва деразалар проёмларига қўшимча арматура қўйиш.",
                "ico_dop_proem_devor.png");

            AddButton(panel, new PushButtonData("DopArmaturaProemPerekritie", "Доп арматура\nпроем (перекрытия)",
                dllLocation, RootNamespace + "DopArmaturaProem.Perekritie_uchun.Command.DopArmaturaProemPerekritieCommand"),
                "Перекрытиядаги проемларга қўшимча арматура қўйиш.",
                "ico_dop_proem_perekritie.png");

            AddButton(panel, new PushButtonData("DevorArmatura", "Девор\nарматуралаш",
                dllLocation, RootNamespace + "Devor.Command.DevorArmaturaCommand"),
                "Деворни автоматик арматуралаш.",
                "ico_devor_armatura.png");

            AddButton(panel, new PushButtonData("CreateColumnRebar", "Колонна\nарматуралаш",
                dllLocation, RootNamespace + "Kolonna.ColumnRebarCommand"),
                "Колоннани автоматик арматуралаш.",
                "ico_kolonna_armatura.png");

            AddButton(panel, new PushButtonData("BalkaArmatura", "Балка\nарматуралаш",
                dllLocation, RootNamespace + "Balka.BalkaCommand"),
                "Балкани арматуралаш: юқори/пастки стерженлар (11700 мм дан узунлари нахлест ёки муфта билан уланади), таянч устидаги қўшимча стерженлар, зоналар бўйича хомутлар.",
                "ico_balka_armatura.png",
                "Таянчлар (колонналар) автоматик топилади. Юқори стерженлар пролёт ўртасида, пастки стерженлар таянч атрофида уланади, 50% разбежка билан. Бир нечта балкани олдиндан танлаш мумкин.");

            // One prefix is shared by the split and grouping buttons and most entries of the
            // utilities and colour pulldowns, so moving those classes to another namespace means
            // changing only this line.
            const string rebarUtilsNamespace = RootNamespace + "Utilitalar.";

            AddButton(panel, new PushButtonData("RebarSplit", "Арматурани\nбўлиш",
                dllLocation, rebarUtilsNamespace + "RebarSplitCommand"),
                "Танланган узун стерженларни 11700 мм бўйича нахлест (СП 63) ёки муфта билан бўлиш, 50% разбежка.",
                "ico_rebar_split.png");

            AddButton(panel, new PushButtonData("ColumnGrouping", "Колонналар\nгуруҳи",
                dllLocation, rebarUtilsNamespace + "ColumnGroupingCommand"),
                "Кесими, баландлиги ва арматураси бир хил колонналарни битта маркага (Км-1, Км-2 …) йиғиш.",
                "ico_column_group.png");

            // Same pattern as the foundation group: if the cast gives null, none of the utility
            // children are added.
            PulldownButton utilities = panel.AddItem(new PulldownButtonData("RebarUtils", "Арматура\nутилиталари")) as PulldownButton;
            if (utilities != null)
            {
                // The pulldown's own tooltip lists what its children do, so it has to be edited by
                // hand whenever a child is added or removed.
                utilities.ToolTip =
                    "Хостни алмаштириш, асосдан асосга кўчириш, асосга нусхалаш, асосдаги арматурани ўчириш, " +
                    "наборни портлатиш, наборни бўлиш, стерженларни set'га бирлаштириш, параметрларни оммавий ўрнатиш, " +
                    "асос бўйича танлаш, обрезь коэффициенти, типовые узлы.";
                Core.RibbonIconHelper.SetIcon(utilities, "ico_rebar_utils.png");

                // Children are added through AddChild, which sets the tooltip on the created
                // PushButton rather than on the data, unlike AddButton.
                AddChild(utilities, new PushButtonData("RebarChangeHost",    "Хостни алмаштириш",        dllLocation, rebarUtilsNamespace + "RebarChangeHostCommand"),
                    "Танланган стерженларни бошқа хост элементга (девор, плита, балка, колонна…) ўтказади. Стерженлар жойида қолади.",
                    "ico_rebar_change_host.png");
                AddChild(utilities, new PushButtonData("RebarMoveToHost",    "Асосдан асосга кўчириш",   dllLocation, rebarUtilsNamespace + "RebarMoveToHostCommand"),
                    "Танланган асос(лар)даги барча арматурани бошқа асосга ўтказади. Стерженлар жойида қолади.",
                    "ico_rebar_move_host.png");
                AddChild(utilities, new PushButtonData("RebarCopyToHost",    "Асосга нусхалаш",          dllLocation, rebarUtilsNamespace + "RebarCopyToHostCommand"),
                    "Бир асосдаги арматурани бошқа асос(лар)га нусхалайди — асоснинг жойи ва бурилиши ҳисобга олинади (масалан, бир хил колонналар).",
                    "ico_rebar_copy_host.png");
                AddChild(utilities, new PushButtonData("RebarDeleteFromHost", "Асосдаги арматурани ўчириш", dllLocation, rebarUtilsNamespace + "RebarDeleteFromHostCommand"),
                    "Танланган асос(лар)даги барча арматурани (стерженлар, юза/йўл бўйича армирование, сеткалар) ўчиради.",
                    "ico_rebar_delete_host.png");

                AddChild(utilities, new PushButtonData("RebarExplodeSet",  "Наборни портлатиш",   dllLocation, rebarUtilsNamespace + "RebarExplodeSetCommand"),
                    "Арматура наборини (set) алоҳида стерженларга ажратади — ҳар бир стержень ўз ўрнида қолади.",
                    "ico_rebar_explode.png");
                AddChild(utilities, new PushButtonData("RebarDivideSet",   "Наборни бўлиш",      dllLocation, rebarUtilsNamespace + "RebarDivideSetCommand"),
                    "Арматура наборини (set) кўрсатилган жойда иккита наборга бўлади: шу жойгача бўлган стерженлар биринчи наборда, қолганлари иккинчисида. Қадам, шакл ва параметрлар сақланади.",
                    "ico_rebar_divide.png");
                AddChild(utilities, new PushButtonData("RebarMerge",        "Стерженларни set'га бирлаштириш", dllLocation, rebarUtilsNamespace + "RebarMergeCommand"),
                    "Бир хил ва тенг қадамда турган алоҳида стерженларни битта арматура наборига (set) бирлаштиради.",
                    "ico_rebar_merge.png");

                AddChild(utilities, new PushButtonData("RebarBulkParams", "Параметрларни оммавий ўрнатиш", dllLocation, rebarUtilsNamespace + "RebarBulkParametersCommand"),
                    "Танланган барча стерженларда бир параметрга бир хил қиймат ёзади (масалан, «Комментарии», «Раздел», Ҳа/Йўқ параметрлари).",
                    "ico_rebar_bulk_params.png");

                // Separators split the drop-down list into three groups: host and set editing,
                // selection and waste, then the saved-node commands.
                utilities.AddSeparator();
                AddChild(utilities, new PushButtonData("KJ_RebarSelectByHost", "Асос бўйича танлаш", dllLocation, rebarUtilsNamespace + "RebarSelectByHostCommand"),
                    "Танланган асос(лар)даги барча арматурани (стерженлар, армирование по площади/траектории, сеткалар) Revit'да танлаб беради.",
                    "ico_rebar_select_host.png");
                AddChild(utilities, new PushButtonData("KJ_RebarWaste", "Обрезь коэффициенти", dllLocation, rebarUtilsNamespace + "RebarWasteCommand"),
                    "Стерженларни 11700 (ёки бошқа) савдо узунлигидан кесиш режасини тузиб, ҳар диаметр бўйича обрезь (кг, %) ва сарф коэффициентини ҳисоблайди. Танланмаган бўлса — бутун модель.",
                    "ico_rebar_waste.png");

                utilities.AddSeparator();
                // The node save and load commands live under Uzellar directly below RootNamespace,
                // not under the utilities prefix, even though they appear in this pulldown.
                AddChild(utilities, new PushButtonData("KJ_UzelSave", "Узелни сақлаш", dllLocation, RootNamespace + "Uzellar.UzelSaveCommand"),
                    "Арматураланган элементни (асос + арматураси) кутубхонага типовой узел сифатида сақлайди; папка тармоқда бўлиши мумкин.",
                    "ico_uzel_save.png");
                AddChild(utilities, new PushButtonData("KJ_UzelLoad", "Узелни юклаш", dllLocation, RootNamespace + "Uzellar.UzelLoadCommand"),
                    "Кутубхонадан узелни превью билан танлаб, бир ёки бир нечта асосга қўяди; «Зеркально» билан ойнали.",
                    "ico_uzel_load.png");
            }

            // Арматура рангли кўринишида — фақат фаол кўриниш графикаси (модель ўзгармайди).
            PulldownButton colors = panel.AddItem(new PulldownButtonData("RebarColor", "Арматурани\nранглаш")) as PulldownButton;
            if (colors != null)
            {
                colors.ToolTip = "Арматурани Tekla'дагидек рангли кўрсатиш: диаметр ёки вазифа бўйича. Модель ўзгармайди — фақат кўриниш графикаси.";
                Core.RibbonIconHelper.SetIcon(colors, "ico_rebar_color.png");

                // Lang.Pick picks one of two text variants when Register runs, so the caption and
                // tooltip are fixed for this session once the panel is built.
                AddChild(colors, new PushButtonData("RebarColorDia", Core.Localization.Lang.Pick("Диаметр бўйича", "По диаметру"),
                    dllLocation, rebarUtilsNamespace + "RebarColorByDiameterCommand"),
                    Core.Localization.Lang.Pick(
                        "Фаол кўринишдаги арматурани диаметр бўйича ранглайди («PelraRel_Арм_Ø12» фильтрлари — янги арматура ҳам ўзи рангланади). 3D да арматура бетон орқасидан кўринади, бетон ярим шаффоф бўлади.",
                        "Раскрашивает арматуру активного вида по диаметру (фильтры «PelraRel_Арм_Ø12» — новая арматура окрашивается сама). В 3D арматура видна сквозь бетон, бетон полупрозрачный."),
                    "ico_rebar_color_dia.png");
                AddChild(colors, new PushButtonData("RebarColorRole", Core.Localization.Lang.Pick("Вазифа бўйича", "По назначению"),
                    dllLocation, rebarUtilsNamespace + "RebarColorByRoleCommand"),
                    Core.Localization.Lang.Pick(
                        "Колонна бўйламаси — қизил, балка — кўк, хомут/шпилька — яшил, плита тўри — сариқ, фундамент — бинафша, девор — ҳаворанг. Янги арматурадан кейин қайта босилади.",
                        "Продольная арматура колонн — красная, балок — синяя, хомуты/шпильки — зелёные, сетки плит — жёлтые, фундаменты — фиолетовые, стены — голубые. После новой арматуры нажать повторно."),
                    "ico_rebar_color_role.png");
                AddChild(colors, new PushButtonData("RebarColorClear", Core.Localization.Lang.Pick("Рангларни тозалаш", "Очистить цвета"),
                    dllLocation, rebarUtilsNamespace + "RebarColorClearCommand"),
                    Core.Localization.Lang.Pick(
                        "Фаол кўринишдан PelraRel арматура рангларини ва бетон шаффофлигини олиб ташлайди.",
                        "Убирает с активного вида цвета арматуры PelraRel и прозрачность бетона."),
                    "ico_rebar_color_clear.png");
            }

            // Added last, so it is the rightmost item on the panel.
            AddButton(panel, new PushButtonData("RebarTypeAudit", "Арматура тури\nаудити",
                dllLocation, RootNamespace + "Audit.RebarTypeAuditCommand"),
                "«Тип арматуры» параметри «(нет)» бўлган арматураларни аниқлаш.",
                "ico_armatura_audit.png");
        }

        /// <summary>
        /// Tooltip and long description are written to the data before AddItem, so the created
        /// button already carries them; the result of AddItem is cast to PushButton only to pass it
        /// to the icon helper.
        /// </summary>
        private static void AddButton(RibbonPanel panel, PushButtonData data, string toolTip, string icon, string longDescription = null)
        {
            data.ToolTip = toolTip;
            // When no long description is given, the property is left as it is instead of being
            // set to null.
            if (longDescription != null)
                data.LongDescription = longDescription;
            Core.RibbonIconHelper.SetIcon(panel.AddItem(data) as PushButton, icon);
        }

        /// <summary>
        /// Unlike AddButton, this one creates the child first and then sets the tooltip on the
        /// returned PushButton, and it has no long-description argument, so pulldown children added
        /// here get only a short tooltip and an icon.
        /// </summary>
        private static void AddChild(PulldownButton pulldown, PushButtonData data, string toolTip, string icon)
        {
            PushButton button = pulldown.AddPushButton(data);
            button.ToolTip = toolTip;
            Core.RibbonIconHelper.SetIcon(button, icon);
        }
    }
}
