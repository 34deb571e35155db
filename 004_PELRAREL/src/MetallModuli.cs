/*
 * Builds the metal-structures panel on the PelraRel tab. Register reuses a panel with this name if
 * the tab already has one, and creates it otherwise. It then adds ten push buttons and two
 * pulldowns of three items each. Command classes are passed by short name, and Add and Sub put Ns
 * in front of each one, so every command here must sit directly in that namespace within this
 * assembly. Panel buttons get both a short tooltip and a long description, while pulldown items
 * get only the short tooltip.
 */
using Autodesk.Revit.UI;

namespace PelraRel;

/// <summary>
/// Металл конструкциялар модулининг Ribbon панели.
/// </summary>
public static class MetallModuli
{
    /// <summary>
    /// This one string is both the title of a newly created panel and the key used to search the
    /// tab's existing panels. Changing it means a panel already made under the old name is no
    /// longer found.
    /// </summary>
    public const string PanelName = "Металл конструкциялар";

    /// <summary>
    /// Prefix joined to each short class name by Add and Sub, so the trailing dot is required. For
    /// example, Ns + "MetallFermaCommand" gives "PelraRel._11_Metall.MetallFermaCommand".
    /// </summary>
    private const string Ns = "PelraRel._11_Metall.";

    public static void Register(UIControlledApplication application)
    {
        // Шу номли панел аввал яратилган бўлса, янгиси яратилмайди
        RibbonPanel panel = null;
        // The name comparison is exact and case-sensitive, and the loop stops at the first match.
        foreach (RibbonPanel p in application.GetRibbonPanels("PelraRel"))
            if (p.Name == PanelName) { panel = p; break; }
        if (panel == null)
            panel = application.CreateRibbonPanel("PelraRel", PanelName);
        // Path of the assembly running this code. Revit loads every command class named below from
        // this file when a button is pressed.
        string asm = System.Reflection.Assembly.GetExecutingAssembly().Location;

        // Example: "MetallColumnBaseCommand" becomes "PelraRel._11_Metall.MetallColumnBaseCommand"
        // inside Add.
        Add(panel, asm, "MetallColumnBase", "Колонна\nбазаси", "MetallColumnBaseCommand",
            "ico_steel_base.png",
            "Колонна тагида база пластинаси, анкер болтлар ва қовурғалар.",
            "Олдиндан бир нечта колоннани танлаш мумкин. Пластина ўлчами колонна кесимидан "
          + "автоматик (ёки қўлда), анкерлар бурчакларда.");
        // The fifth argument is the short tooltip. The sixth becomes LongDescription, the longer
        // text shown in the expanded tooltip.
        Add(panel, asm, "MetallBeamColumn", "Балка —\nколонна", "MetallBeamColumnCommand",
            "ico_steel_beam_column.png",
            "Балка учида торцевая пластина колонна юзасида: болтлар, пайванд, колонна кўндаланг қовурғалари.",
            "Ойнадан кейин балка ва колоннани навбат билан танланг; Esc — тугатиш. "
          + "Пластина колонна токчаси ёки стенкаси юзасида, балка кесими маркази баландлигида.");
        Add(panel, asm, "MetallBeamBeam", "Балка —\nбалка", "MetallBeamBeamCommand",
            "ico_steel_beam_beam.png",
            "Бир ўқдаги балкалар — стык (иккита пластина); кесишганда — иккинчи даражали балка учида асосий балка стенкасига пластина.",
            "Ойнадан кейин иккита балкани навбат билан танланг; Esc — тугатиш.");
        Add(panel, asm, "MetallGusset", "Боғлагич\nфасонкаси", "MetallGussetCommand",
            "ico_steel_gusset.png",
            "Боғлагич (связь) учида фасонка, болтлар ва таянчга пайванд.",
            "Аввал боғлагични, кейин таянчни (колонна ёки балка) танланг.");
        Add(panel, asm, "MetallAuto", "Автоматик\nтуташув", "MetallAutoConnectCommand",
            "ico_steel_auto.png",
            "Танланган каркас элементлари орасидаги барча туташувларни топиб яратади (балка — колонна, балка — балка, боғлагич, база).",
            "Ҳар тур учун охирги ишлатилган созламалар қўлланади. Мавжуд туташувлар қайта яратилмайди.");
        Add(panel, asm, "MetallProyomKarkas", "Проём\nкаркаси", "MetallProyomKarkasCommand",
            "ico_steel_proyom.png",
            "Газоблок девордаги эшик/дераза проёмига металл стойкалар (икки четига, девор тепасигача), металл перемычка (деразада подоконник остига ҳам), хоҳишга кўра проёмсиз оралиқлар ўртасига 4 уголокли стойка; «Металл спецификацияси» листи.",
            "Деворларни танланг (ёки олдиндан танлаб қўйинг). Стойка ва перемычка тури девор қалинлигига қараб танланади, керак бўлса тур нусхаси яратилади. Оилалар лойиҳада бўлмаса — PelraRel кутубхонасидан юкланади. Қайта ишга туширилса, аввалги каркас алмаштирилади.");
        Add(panel, asm, "MetallFerma", "Ферма", "MetallFermaCommand",
            "ico_steel_truss.png",
            "Металл ферма: пролёт, баландлик, панеллар сони ва ВП, НП, Р, С профиллари киритилади — белбоғлар ва панжара «Несущий каркас» элементлари билан моделлаштирилади, спецификация жадваллари ва ферма схемаси листи яратилади.",
            "План кўринишида ишга туширинг: ойнадан кейин биринчи таянч нуқтасини, кейин ферма йўналишидаги иккинчи нуқтани кўрсатинг. Шакллар: параллел белбоғли, учбурчак, трапеция, бир нишабли; панжара: учбурчак, учбурчак + стойкалар, раскосли. Ферма элементини танлаб ишга туширилса — шу маркадаги барча фермалар қайта қурилади.");
        Add(panel, asm, "MetallSeriya2440", "Узел\n2.440-2", "MetallSeriya2440Command",
            "ico_steel_2440.png",
            "Шарнирли тугунлар (серия 2.440-2 в.1, узлы 20–25): иккинчи даражали балка учларига асосий балка ёки колонна билан туташув — КМ шаблонидаги ADSK оилалари.",
            "Балкаларни танланг (ёки олдиндан танлаб қўйинг). Ҳар бир учи учун таянч ўзи топилади; тугун тури профилга қараб танланади, йўқ бўлса — серия қоидаси бўйича яратилади. Аввал қўйилган тугунлар такрорланмайди.");
        Add(panel, asm, "MetallUzelChizma", "Узел\nчизмаси", "MetallUzelChizmaCommand",
            "ico_steel_uzel_chizma.png",
            "2.440-2 тугунларининг 1:10 кесимлари ва A3 лист: обрывлар, болт размерлари, маркалар, заводской чоклар (kf), отметка, примечание.",
            "Тугунларни танланг ёки ҳеч нарса танламанг — лойиҳадаги барча 2.440-2 тугунлари олинади; ҳар бир тур учун битта кесим.");
        // This class name lacks the Metall prefix that the others carry, but it still gets Ns. It
        // resolves to PelraRel._11_Metall.FamilyLibraryCommand.
        Add(panel, asm, "MetallFamilyLibrary", "Оилалар\nкутубхонаси", "FamilyLibraryCommand",
            "ico_family_library.png",
            "PelraRel кутубхонасидаги оилалар (стойка, перемычка, муфталар ва б.) превью билан; танланганлари лойиҳага юкланади.",
            "Лойиҳада борлари ✓ билан белгиланади. Бир нечтасини Ctrl билан танлаш мумкин, икки марта босиш — юклаш.");

        // The pulldown is created inline rather than through a helper. If the cast gives null, the
        // whole block below is skipped and none of its three items is added.
        PulldownButton editMenu = panel.AddItem(new PulldownButtonData(
            "MetallEditMenu", "Таҳрирлаш")) as PulldownButton;
        if (editMenu != null)
        {
            editMenu.ToolTip = "PelraRel металл туташувларини таҳрирлаш, янгилаш ва ўчириш.";
            PelraRel.Core.RibbonIconHelper.SetIcon(editMenu, "ico_steel_edit.png");
            // The pulldown and its first item use the same icon file.
            Sub(editMenu, asm, "MetallEdit", "Туташувни таҳрирлаш", "MetallEditCommand", "ico_steel_edit.png",
                "Туташув қисмини танланг — созламалар ойнаси очилади ва туташув қайта қурилади.");
            Sub(editMenu, asm, "MetallUpdate", "Туташувларни янгилаш", "MetallUpdateCommand", "ico_steel_update.png",
                "Колонна/балка силжиганда туташувларни сақланган созламалар билан қайта қуриш (танланганлар ёки барчаси).");
            Sub(editMenu, asm, "MetallDelete", "Туташувни ўчириш", "MetallDeleteCommand", "ico_steel_delete.png",
                "Танланган туташувларнинг барча қисмларини (пластина, болт, пайванд, қовурға) ўчириш.");
        }

        // Follows the same pattern as the edit menu: the tooltip and icon go on the pulldown, and
        // then three items are added in listed order.
        PulldownButton docsMenu = panel.AddItem(new PulldownButtonData(
            "MetallDocsMenu", "Спецификация")) as PulldownButton;
        if (docsMenu != null)
        {
            docsMenu.ToolTip = "Металл қисмларни позициялаш ва спецификация.";
            PelraRel.Core.RibbonIconHelper.SetIcon(docsMenu, "ico_steel_schedule.png");
            Sub(docsMenu, asm, "MetallNumbering", "Позициялаш", "MetallNumberingCommand", "ico_steel_numbering.png",
                "Бир хил пластина, болт, анкер ва қовурғаларга битта позиция рақами («Марка»).");
            Sub(docsMenu, asm, "MetallSchedule", "Металл спецификацияси", "MetallScheduleCommand", "ico_steel_schedule.png",
                "«PelraRel Металл — спецификация» жадвали (позиция, номи, сони) ва тур бўйича масса.");
            Sub(docsMenu, asm, "MetallQoplama", "Қоплама юзаси", "MetallQoplamaCommand", "ico_qoplama.png",
                "Металлнинг бўяладиган юзаси ва бўёқ сарфи (қатламлар бўйича), бетоннинг белгидан пастдаги гидроизоляция юзаси — параметрлар ва жадваллар.");
        }
    }

    /// <summary>
    /// Tooltip and long description are set on the PushButtonData by the object initializer before
    /// AddItem. They therefore travel with the button even if the cast to PushButton gives null.
    /// Only the icon needs the returned button b.
    /// </summary>
    private static void Add(RibbonPanel panel, string asm, string name, string text,
                            string cls, string icon, string tip, string longTip)
    {
        PushButton b = panel.AddItem(new PushButtonData(name, text, asm,
            Ns + cls) { ToolTip = tip, LongDescription = longTip }) as PushButton;
        PelraRel.Core.RibbonIconHelper.SetIcon(b, icon);
    }

    /// <summary>
    /// Pulldown counterpart of Add. The item gets only a short tooltip, set on the data object. Its
    /// class name is likewise Ns plus the short name passed in cls.
    /// </summary>
    private static void Sub(PulldownButton menu, string asm, string name, string text,
                            string cls, string icon, string tip)
    {
        PushButton b = menu.AddPushButton(new PushButtonData(name, text, asm, Ns + cls)
        {
            ToolTip = tip
        });
        PelraRel.Core.RibbonIconHelper.SetIcon(b, icon);
    }
}
