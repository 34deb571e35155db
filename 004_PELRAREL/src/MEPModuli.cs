/*
 * Builds the MEP panel on the PelraRel ribbon tab and fills it with buttons that each start one
 * command. Register creates the panel, adds four push buttons straight onto it, then four
 * pulldowns (Умумий, ВК, ОВ, ЭОМ) and their items. Each entry ties a label, a tooltip and an icon
 * file to a command class written with its full namespace and found in the assembly at asm. Three
 * private helpers wrap the Revit calls. AddPulldown's return value is the handle that AddTo fills,
 * so each pulldown must be created before its items, and a null handle makes AddTo skip that
 * group's items. Buttons and items appear in the order of the calls.
 */
using Autodesk.Revit.UI;

namespace PelraRel;

/// <summary>
/// MEP модулининг Ribbon панели.
/// </summary>
public static class MEPModuli
{
    /// <summary>
    /// Passed to CreateRibbonPanel as the panel's name, so it is also the title shown on the
    /// PelraRel tab.
    /// </summary>
    public const string PanelName = "MEP";

    private const string Ns = "PelraRel._10_MEP.";

    /// <summary>
    /// Builds the MEP panel and all its buttons. This runs once at startup. The "PelraRel" tab must
    /// already exist, since CreateRibbonPanel with a tab name fails if that tab is missing.
    /// </summary>
    public static void Register(UIControlledApplication application)
    {
        // Unlike the metal panel's Register, this creates the panel without first looking for an
        // existing panel of the same name.
        RibbonPanel panel = application.CreateRibbonPanel("PelraRel", PanelName);
        // File path of the assembly that holds this code. Every PushButtonData gets it so that
        // Revit can load the command class from that file when the button is pressed. Every class
        // named below must therefore be compiled into this same assembly. A misspelled class name
        // is not caught here, only when its button is clicked.
        string asm = System.Reflection.Assembly.GetExecutingAssembly().Location;

        // Button names must be unique across the application's ribbon items. Hence the common
        // "PelraRel_" prefix. The "\n" splits the label over two lines on a large button.
        AddButton(panel, asm, "PelraRel_MepTeshikVazifa", "Тешик\nвазифаси",
              "PelraRel._10_MEP.TeshikVazifasi.TeshikVazifasiCommand",
              "MEP девор/плитадан ўтган жойларга (АР/КР link ҳам) тешик вазифасини қўяди: марка, ўлчам, отметка, ведомость.",
              "ico_mep_teshik_vazifa.png");

        // Each AddButton call puts a large push button on the panel itself rather than in a
        // pulldown. The fourth argument is the command class with its full namespace, spelled out
        // in every call.
        AddButton(panel, asm, "PelraRel_MepKolliziya", "Колли-\nзиялар",
              "PelraRel._10_MEP.Kolliziya.KolliziyaCommand",
              "MEP ↔ балка/устун/девор/плита (link'лар билан) ва MEP ↔ MEP кесишувларини топиш, кўрсатиш, 3D кўриниш.",
              "ico_mep_kolliziya.png");

        AddButton(panel, asm, "PelraRel_MepSpec", "Специ-\nфикация",
              "PelraRel._10_MEP.Spetsifikatsiya.MepSpecCommand",
              "ГОСТ 21.110 спецификацияси: тизимлар бўйича қувур/канал (м, м²), изоляция, фитинг, жиҳоз — запас билан, Excel'га.",
              "ico_mep_spec.png");
        // This is the last of the four standalone buttons. Everything after it goes into
        // pulldowns, which sit to its right in the order they are created.
        AddButton(panel, asm, "PelraRel_MepMarka", "MEP\nмарка",
              "PelraRel._10_MEP.AvtoMarka.MepAvtoMarkaCommand",
              "Актив кўринишдаги қувур, канал, лоток ва трубаларга марка қўйиш (ҳар сегментга ёки ҳар N метрда).",
              "ico_mep_marka.png");

        // ── Умумий пулдаун ───────────────────────────────────────────────
        PulldownButton common = AddPulldown(panel, "PelraRel_MepCommon", "Умумий",
            "Системалар, фильтрлар, аксонометрия, хоналарга боғлаш, тешик кесиш, смета.",
            "ico_mep_umumiy.png");
        // Items appear in the pulldown in call order, so the order of these AddTo calls is the
        // menu order. The pulldown itself runs no command; only its items do.
        AddTo(common, asm, "PelraRel_MepFiltr", "Системалар фильтри (ГОСТ)",
              "PelraRel._10_MEP.TizimFiltrlari.TizimFiltrlariCommand",
              "Барча қувур ва вентиляция тизимлари учун фильтрлар яратади ва ГОСТ шартли рангларини кўриниш, ОВ/ВК режалари ва шаблонларга қўллайди.",
              "ico_mep_tizimlar.png");
        // Several items share one icon file, as ico_mep_tizimlar.png does here and in the items
        // before and after. Icon files may repeat, but button names may not.
        AddTo(common, asm, "PelraRel_MepAkso", "Аксонометрия",
              "PelraRel._10_MEP.Aksonometriya.AksonometriyaCommand",
              "Танланган ҳар бир тизим (Т1, В1, К1, П1…) учун фақат шу тизим кўринадиган изометрик 3D кўриниш яратади, маркалайди ва хоҳишга кўра листга жойлайди.",
              "ico_mep_tizimlar.png");
        AddTo(common, asm, "PelraRel_MepSmeta", "MEP → смета (PelraRel CE)",
              "PelraRel._10_MEP.MepSmeta.MepSmetaCommand",
              "Қувур, ҳаво қувури, изоляция, фитинг, жиҳоз, лоток ва кабел миқдорларини смета гуруҳлари бўйича PelraRel CE учун TXT ва Excel'га чиқаради.",
              "ico_smeta_txt.png");
        AddTo(common, asm, "PelraRel_MepTizimlar", "Системалар: ранг ва 3D",
              "PelraRel._10_MEP.Tizimlar.TizimlarCommand",
              "Тизимлар бўйича фильтр ва ранглар, ҳар тизим учун алоҳида 3D кўриниш.",
              "ico_mep_tizimlar.png");
        AddTo(common, asm, "PelraRel_MepXona", "Хоналарга боғлаш",
              "PelraRel._10_MEP.XonagaBoglash.XonagaBoglashCommand",
              "Жиҳоз ва приборларга хона рақами ва номини ёзиш (хоналар АР link'да бўлса ҳам).",
              "ico_mep_xona.png");
        // This class lives in the architecture module's namespace but in the same assembly. It is
        // the one entry here that does not start with "PelraRel._10_MEP.".
        AddTo(common, asm, "PelraRel_Teshiklar", "Тешик кесиш",
              "PelraRel._09_Arxitektura.Teshiklar.Commands.TeshiklarCommand",
              "MEP ўтган жойларда актив моделдаги девор ва плиталарда тешикни дарров кесиш.",
              "ico_teshiklar.png");
        // ── ВК пулдаун ───────────────────────────────────────────────────
        PulldownButton vkPb = AddPulldown(panel, "PelraRel_MepVK", "ВК",
            "Сув таъминоти ва канализация туллари.", "ico_mep_vk.png");
        // The first of four ВК items. If AddPulldown returned null for vkPb, this call and the
        // three after it add nothing.
        AddTo(vkPb, asm, "PelraRel_MepSuv", "Сув сарфи ва диаметрлар",
              "PelraRel._10_MEP.SuvSarfi.SuvSarfiCommand",
              "СП 30.13330 (КМК 2.04.01) эҳтимоллик усули бўйича ички сув тармоғининг ҳисобий сарфи, қувур диаметрлари ва босим йўқотишларини ҳисоблайди.",
              "ico_mep_vk.png");
        AddTo(vkPb, asm, "PelraRel_MepQiyalik", "Қиялик бериш",
              "PelraRel._10_MEP.Qiyalik.QiyalikCommand",
              "Танланган горизонтал қувурларга оқим йўналишида бир хил қиялик бериш.", "ico_mep_qiyalik.png");
        AddTo(vkPb, asm, "PelraRel_MepStoyak", "Стоякларни рақамлаш",
              "PelraRel._10_MEP.Stoyaklar.StoyaklarCommand",
              "Стоякларни топиш, «Ст К1-1» каби рақамлаш ва планга ёзув қўйиш.",
              "ico_mep_stoyak.png");
        AddTo(vkPb, asm, "PelraRel_MepOtmetka", "Отметкалар",
              "PelraRel._10_MEP.Otmetkalar.OtmetkalarCommand",
              "Қувур/канал ости, ўқи ва устининг отметкаларини «+2.450» кўринишида параметрга ёзиш.",
              "ico_mep_otmetka.png");

        // ── ОВ пулдаун ───────────────────────────────────────────────────
        PulldownButton ovPb = AddPulldown(panel, "PelraRel_MepOV", "ОВ",
            "Иситиш ва вентиляция туллари.", "ico_mep_ov.png");
        // The ОВ group holds seven items, added in the order they will be listed.
        AddTo(ovPb, asm, "PelraRel_MepIssiqlik", "Иссиқлик йўқотиш",
              "PelraRel._10_MEP.IssiqlikYoqotish.IssiqlikYoqotishCommand",
              "Хоналарнинг иссиқлик йўқотишини ҳисоблайди (деворлар, деразалар, том, пол, инфильтрация) ва натижани хона параметрига ёзади.",
              "ico_mep_ov.png");
        // This class shares the IssiqlikYoqotish namespace with the heat-loss command above. Only
        // the class name tells the two apart.
        AddTo(ovPb, asm, "PelraRel_MepRadiator", "Радиатор жойлаш",
              "PelraRel._10_MEP.IssiqlikYoqotish.RadiatorJoylashCommand",
              "Иссиқлик йўқотиш бўйича ҳар бир ташқи дераза тагига радиатор жойлайди ва секциялар сонини ҳисоблайди.", "ico_mep_ov.png");
        AddTo(ovPb, asm, "PelraRel_MepKanal", "Канал кесимини танлаш",
              "PelraRel._10_MEP.KanalOlcham.KanalOlchamCommand",
              "Ҳаво қувурлари кесимини СП 60.13330 бўйича тезлик чегаралари ва стандарт ўлчамлар қатори асосида танлайди.",
              "ico_mep_tezlik.png");
        AddTo(ovPb, asm, "PelraRel_MepDiffuzor", "Диффузор жойлаш",
              "PelraRel._10_MEP.Diffuzor.DiffuzorCommand",
              "MEP пространстволарга ҳаво сарфи бўйича диффузорларни тўр шаклида жойлайди ва ҳар бирига сарф ёзади.",
              "ico_mep_havo.png");
        AddTo(ovPb, asm, "PelraRel_MepIzolyatsiya", "Изоляция",
              "PelraRel._10_MEP.Izolyatsiya.IzolyatsiyaCommand",
              "Изоляцияни қоидалар бўйича (тизим, диаметр → тур, қалинлик) оммавий қўйиш ва янгилаш.",
              "ico_mep_izolyatsiya.png");
        AddTo(ovPb, asm, "PelraRel_MepHavo", "Ҳаво баланси",
              "PelraRel._10_MEP.HavoBalansi.HavoBalansiCommand",
              "Хоналар бўйича приток/вытяжка сарфини кратность талаби билан солиштириш.", "ico_mep_havo.png");
        AddTo(ovPb, asm, "PelraRel_MepTezlik", "Тезлик текшируви",
              "PelraRel._10_MEP.Tezlik.TezlikCommand",
              "Қувур ва каналларда тезлик меъёрдан ошган/паст жойларни ранглаш ва рўйхати.", "ico_mep_tezlik.png");

        // ── ЭОМ пулдаун ──────────────────────────────────────────────────
        PulldownButton eomPb = AddPulldown(panel, "PelraRel_MepEOM", "ЭОМ",
            "Электр туллари.", "ico_mep_eom.png");
        // The ЭОМ group holds thirteen items, more than any other group. The calls from EomHisob
        // to EomYoritish all point into the PelraRel._10_MEP.Eom namespace, while this first one
        // and the last three each use their own namespace.
        AddTo(eomPb, asm, "PelraRel_MepShit", "Щит схемаси ва юкламалар",
              "PelraRel._10_MEP.ShitSxema.ShitSxemaCommand",
              "Танланган щитлар учун гуруҳлар бўйича юклама ҳисоби (Рр, Iр, ΔU), ГОСТ услубидаги бир чизиқли схема чизмаси ва Excel жадвали.",
              "ico_mep_eom.png");
        AddTo(eomPb, asm, "PelraRel_EomHisob", "ЭОМ ҳисоби: автомат, кабель, ΔU, ТКЗ",
              "PelraRel._10_MEP.Eom.EomHisobCommand",
              "Моделдаги барча щит ва занжирлар учун юклама, автомат номинали, кабель кесими (қизиш, ҳимоя, манбадан ΔU), бир фазали ТКЗ ва селективлик текшируви; натижани занжирларга ёзади.", "ico_eom_hisob.png");
        AddTo(eomPb, asm, "PelraRel_EomKatalog", "ЭОМ каталоги (Excel)",
              "PelraRel._10_MEP.Eom.EomKatalogCommand",
              "Кабеллар (r, x, Iдоп), автоматлар қатори ва юклама синфлари (Кс, cosφ) каталогини Excel'да очиш ва таҳрирлаш.", "ico_eom_katalog.png");
        AddTo(eomPb, asm, "PelraRel_EomUlash", "Щитга улаш (розетка, ёритиш, выключател)",
              "PelraRel._10_MEP.Eom.EomUlashCommand",
              "Уланмаган розетка ва светильникларни хона/қават бўйича гуруҳларга бўлиб энг яқин мос щитга улайди; выключателни хона ёритиш гуруҳига қўшади ва клавишаларини (а, б, в) «Комментарии»га белгилайди.", "ico_eom_ulash.png");
        AddTo(eomPb, asm, "PelraRel_EomTrassa", "Кабель трассаси (лотоклар)",
              "PelraRel._10_MEP.Eom.EomTrassaCommand",
              "Ҳар бир занжир кабелини щитдан лоток тармоғи бўйлаб энг қисқа йўл билан энг узоқ қурилмагача ўтказади: Revit занжир йўли ва узунлиги, лотокдаги занжирлар рўйхати ва тўлдирилиш % (ПУЭ 2.1.61). Тозалаш ҳам мумкин.", "ico_eom_trassa.png");
        AddTo(eomPb, asm, "PelraRel_EomProxodka", "Кабель ўтиш жойлари (проходки)",
              "PelraRel._10_MEP.Eom.EomProxodkaCommand",
              "Лоток ва трубаларнинг девор ва ёпмалар (модел ёки АР/КР связи) орқали ўтиш жойларини топади: лоток ўлчами, тўсиқ тури, ёнғинга чидамлилик; огнезащитный проходкалар сони ва моделда кўрсатиш.", "ico_eom_proxodka.png");
        AddTo(eomPb, asm, "PelraRel_EomSpec", "ЭОМ спецификацияси (ГОСТ 21.110)",
              "PelraRel._10_MEP.Eom.EomSpecCommand",
              "Щитлар, светильниклар, розетка/выключателлар, кабеллар (марка+кесим, узунлик заҳира билан) ва лотоклар бўйича ГОСТ 21.110 спецификацияси; номлар ADSK_/DKC_ параметрларидан; Excel'га.", "ico_eom_spec.png");
        AddTo(eomPb, asm, "PelraRel_EomAudit", "ЭОМ аудити",
              "PelraRel._10_MEP.Eom.EomAuditCommand",
              "Уланмаган қурилмалар, щитсиз занжирлар, такрорланган/номсиз щитлар, кабели ёзилмаган ва ортиқча юкланган гуруҳлар, выключателсиз светильниклар — рўйхат ва моделда кўрсатиш.", "ico_eom_audit.png");
        AddTo(eomPb, asm, "PelraRel_EomKoord", "Смежниклар юкламаси (связь ОВ/ВК)",
              "PelraRel._10_MEP.Eom.EomKoordCommand",
              "Связь (link) моделлардаги электр коннектори бор жиҳозлар (вентилятор, фанкойл, клапан …) учун ЭОМ моделида уланиш нуқтасини (mySchema координация оиласи) жойлайди ва қувват, кучланиш, cosφ ни ёзади; қайта ишлатилганда кўчганларини кўчиради, ўзгарганларини янгилайди.", "ico_eom_koord.png");
        AddTo(eomPb, asm, "PelraRel_EomYoritish", "Ёритилганлик ҳисоби",
              "PelraRel._10_MEP.Eom.EomYoritishCommand",
              "Ҳар хона учун ўртача ёритилганлик E = N·Φ·U/(S·Kз) (фойдаланиш коэффициенти усули) ва СП 52.13330 меъёри билан солиштириш; хоналар моделдан ёки АР связидан; Excel'га.", "ico_eom_yoritish.png");
        // From here to the end of the group, the commands again live in their own namespaces
        // instead of Eom.
        AddTo(eomPb, asm, "PelraRel_MepRozetka", "Розеткаларни жойлаш",
              "PelraRel._10_MEP.Rozetkalar.RozetkalarCommand",
              "Хона деворлари бўйлаб розеткаларни норма (СП 256 / ПУЭ) бўйича бурчак ва эшиклардан четлаб автоматик жойлайди.",
              "ico_mep_eom.png");
        AddTo(eomPb, asm, "PelraRel_MepSvet", "Светильникларни жойлаш",
              "PelraRel._10_MEP.Svetilniklar.SvetilniklarCommand",
              "Хоналарга светильникларни қадам ёки қатор×устун бўйича текис жойлаш.", "ico_mep_svet.png");
        AddTo(eomPb, asm, "PelraRel_MepKabel", "Кабел журнали",
              "PelraRel._10_MEP.Kabel.KabelCommand",
              "Занжирлар бўйича кабел узунлиги (заҳира ва запас билан) ва кабел турлари бўйича жами.",
              "ico_mep_kabel.png");
    }

    /// <summary>
    /// Adds one push button directly to the panel. AddItem returns a RibbonItem, and the as-cast
    /// gives null if that item is not a PushButton. In that case the button is already on the panel
    /// but gets no tooltip and no icon.
    /// </summary>
    private static void AddButton(RibbonPanel panel, string asm, string name,
                                  string text, string cls, string tip, string icon)
    {
        PushButton b = panel.AddItem(new PushButtonData(name, text, asm,
            cls)) as PushButton;
        if (b == null) return;
        b.ToolTip = tip;
        // Tooltip and icon are set on the live PushButton after it is added, not on the
        // PushButtonData.
        PelraRel.Core.RibbonIconHelper.SetIcon(b, icon);
    }

    /// <summary>
    /// Creates an empty pulldown on the panel and returns it so that AddTo can fill it.
    /// PulldownButtonData takes no assembly or class because the pulldown runs nothing itself. A
    /// failed cast returns null, and every later AddTo call for that group then does nothing.
    /// </summary>
    private static PulldownButton AddPulldown(RibbonPanel panel, string name,
                                              string text, string tip, string icon)
    {
        PulldownButton b = panel.AddItem(new PulldownButtonData(name, text))
                              as PulldownButton;
        if (b == null) return null;
        b.ToolTip = tip;
        PelraRel.Core.RibbonIconHelper.SetIcon(b, icon);
        return b;
    }

    /// <summary>
    /// Adds one command as an item of a pulldown. The guard on pb lets Register pass AddPulldown's
    /// result straight in without checking it. The second guard covers a null result from
    /// AddPushButton; the item is then left without a tooltip or icon.
    /// </summary>
    private static void AddTo(PulldownButton pb, string asm, string name,
                              string text, string cls, string tip, string icon)
    {
        if (pb == null) return;
        PushButton b = pb.AddPushButton(new PushButtonData(name, text, asm, cls));
        if (b == null) return;
        b.ToolTip = tip;
        PelraRel.Core.RibbonIconHelper.SetIcon(b, icon);
    }
}
