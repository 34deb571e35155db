/*
 * Builds the architecture ribbon panel of the add-in when Revit starts and keeps no state of its
 * own. It creates one panel, then adds buttons one after another, each bound by a type-name string
 * to a command class in the running assembly. Most commands get a plain push button. Two groups
 * are split buttons: each is created empty and then filled, and its first entry is the one shown
 * on its face. Every button gets an icon through RibbonIconHelper and a tooltip, and some also get
 * a long description.
 */
using Autodesk.Revit.UI;
using PelraRel.Core;
using PelraRel._09_Arxitektura.AvtoMarka.Commands;
using PelraRel._09_Arxitektura.Boyash.Commands;
using PelraRel._09_Arxitektura.EshikJadvali;
using PelraRel._09_Arxitektura.Kvartira.Commands;
using PelraRel._09_Arxitektura.OgrajdenieHisobi.Commands;
using PelraRel._09_Arxitektura.OqOlchash.Commands;
using PelraRel._09_Arxitektura.PolEksplikatsiya;
using PelraRel._09_Arxitektura.RazrezOtmetka;
using PelraRel._09_Arxitektura.SendvichPanel;
using PelraRel._09_Arxitektura.XonalarniJoylash;

namespace PelraRel;

/// <summary>
/// A static holder for one registration routine, with no fields, so everything it builds lives only
/// in the ribbon objects that Revit owns once Register returns.
/// </summary>
public static class ArxitekturaModuli
{
    /// <summary>
    /// Expects the UIControlledApplication that Revit gives an external application at startup.
    /// Controls appear in the order their AddItem or AddPushButton calls run, so moving a block in
    /// this method moves that button on the panel.
    /// </summary>
    public static void Register(UIControlledApplication application)
    {
        // The panel goes on the "PelraRel" tab, which must already exist before this call or panel
        // creation throws.
        RibbonPanel panel = application.CreateRibbonPanel("PelraRel", "Архитектура");

        // Every button below is given this one path, the file of the executing assembly. Each
        // command class named in the strings must therefore be compiled into this same assembly.
        // The variable name mentions only the first button, but it is reused for all of them.
        string roomFinishPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
        // The arguments are, in order: the internal name, which must differ from every other item
        // on the panel; the visible label, where "\n" splits it over two lines; the assembly path;
        // and the full type name of the command class. The compiler does not check that string, so
        // it must be edited by hand if the command class is renamed or moved to another namespace.
        var roomFinishData = new PushButtonData(
            "PelraRel_RoomFinish",
            "Помещение\nотделкаси",
            roomFinishPath,
            "PelraRel._09_Arxitektura.Commands.RoomFinishCommand");
        // AddItem returns the base RibbonItem type. The as-cast gives null instead of throwing,
        // and the null check below then skips the icon and tooltip rather than stopping the rest
        // of the panel.
        PushButton? roomFinishBtn = panel.AddItem(roomFinishData) as PushButton;
        if (roomFinishBtn != null)
        {
            // Only a file name is passed here, and RibbonIconHelper's own code decides where that
            // file is looked up. A misspelled name is not caught at this point.
            RibbonIconHelper.SetIcon(roomFinishBtn, "ico_room_finish.png");
            roomFinishBtn.ToolTip = "Актив модель ёки Revit Link ичидаги помещениелар контури бўйича девор, пол ва потолок отделкасини актив моделда яратади. Шу ойнада «Ведомость отделки помещений» ни ҳам тузиш мумкин.";
        }

        // From here on each command follows the same create, add and decorate steps as the first
        // one. Only the internal name, label, class string, icon file and text change.
        var roomPlacementData = new PushButtonData(
            "PelraRel_RoomPlacement",
            "Хоналарни\nжойлаш",
            roomFinishPath,
            "PelraRel._09_Arxitektura.XonalarniJoylash.Commands.XonalarniJoylashCommand");
        PushButton? roomPlacementBtn = panel.AddItem(roomPlacementData) as PushButton;
        if (roomPlacementBtn != null)
        {
            RibbonIconHelper.SetIcon(roomPlacementBtn, "ico_room_placement.png");
            roomPlacementBtn.ToolTip = "Бир ёки бир нечта қаватда Room яратади, рақамлайди ва танланган Room Tag қўяди.";
        }

        var kvartirografiyaData = new PushButtonData(
            "PelraRel_Kvartirografiya",
            "Квартиро-\nграфия",
            roomFinishPath,
            "PelraRel._09_Arxitektura.Kvartira.Commands.KvartirografiyaCommand");
        PushButton? kvartirografiyaBtn = panel.AddItem(kvartirografiyaData) as PushButton;
        if (kvartirografiyaBtn != null)
        {
            RibbonIconHelper.SetIcon(kvartirografiyaBtn, "ico_kvartira.png");
            kvartirografiyaBtn.ToolTip = "Хоналарни квартираларга гуруҳлайди (эшиклар бўйича автоматик, мавжуд рақамлар ёки танланган хоналар), рақамлайди ва ШНҚ бўйича яшаш, квартира ва умумий майдонни (лоджия 0,5, балкон 0,3) ҳисоблаб, хоналарга ёзади.";
            // LongDescription is the extended text Revit shows when the pointer stays on a button.
            // Only a few buttons in this method set it, and the rest show just the ToolTip.
            kvartirografiyaBtn.LongDescription = "МОП (зинапоя, лифт, умумий коридор …) ва нотурар хоналар квартирага кирмайди. Хона тури номидан аниқланади, керак бўлса PELRAREL_XONA_TURI параметрида қўлда берилади. «PelraRel — Квартирография» жадвали яратилади; ADSK параметрлари бўлса, улар ҳам тўлдирилади.";
        }

        // This command sits in the same Kvartira namespace as the apartment command. Its button is
        // placed directly after that button on the panel.
        var tepData = new PushButtonData(
            "PelraRel_TEP",
            "ТЭП",
            roomFinishPath,
            "PelraRel._09_Arxitektura.Kvartira.Commands.TepCommand");
        PushButton? tepBtn = panel.AddItem(tepData) as PushButton;
        if (tepBtn != null)
        {
            RibbonIconHelper.SetIcon(tepBtn, "ico_tep.png");
            tepBtn.ToolTip = "Бинонинг техник-иқтисодий кўрсаткичлари: қаватлар, квартиралар сони ва турлари, яшаш, квартира ва умумий майдон, МОП, қурилиш ости майдони, бино майдони ва қурилиш ҳажми. Натижа «PelraRel — ТЭП» калит жадвалига ёзилади (Revit жадвали, листга қўйилади).";
            tepBtn.LongDescription = "Квартира кўрсаткичлари квартирографиядан олинади. Бино майдони ва ҳажми перекрытиелар ва «Наружные» деворлардан тахминий ҳисобланади — ойнада текшириб, ўзгартириш мумкин.";
        }

        var polEksplikatsiyaData = new PushButtonData(
            "PelraRel_PolEksplikatsiya",
            "Поллар\nэксплик.",
            roomFinishPath,
            "PelraRel._09_Arxitektura.PolEksplikatsiya.PolEksplikatsiyaCommand");
        PushButton? polEksplikatsiyaBtn = panel.AddItem(polEksplikatsiyaData) as PushButton;
        if (polEksplikatsiyaBtn != null)
        {
            RibbonIconHelper.SetIcon(polEksplikatsiyaBtn, "ico_pol.png");
            polEksplikatsiyaBtn.ToolTip = "Экспликация полов (ГОСТ 21.501): хона остидаги поль элементлари (чистовой пол ва плита) бўйича типлар, хона рақамлари, қатламлар (материал ва қалинлик), штриховкали схема ва майдон. Натижа хоналар параметрларига ёзилади ва Revit жадвалида кўрсатилади.";
            polEksplikatsiyaBtn.LongDescription = "Поль элементи бўлмаган хоналар «Отделка пола» параметри бўйича гуруҳланади. Матнни ойнада таҳрирлаш ва Excel учун нусха олиш мумкин.";
        }

        // The door, window and curtain-wall schedule commands all live in the EshikJadvali
        // namespace. Their class strings differ only in the last segment, so a copy-paste slip
        // there would start the wrong command without any error.
        var eshikJadvaliData = new PushButtonData(
            "PelraRel_EshikJadvali",
            "Эшиклар\nжадвали",
            roomFinishPath,
            "PelraRel._09_Arxitektura.EshikJadvali.EshikJadvaliCommand");
        PushButton? eshikJadvaliBtn = panel.AddItem(eshikJadvaliData) as PushButton;
        if (eshikJadvaliBtn != null)
        {
            RibbonIconHelper.SetIcon(eshikJadvaliBtn, "ico_eshik_jadval.png");
            eshikJadvaliBtn.ToolTip = "Эшиклар спецификацияси (Revit жадвали, чизиқсиз) ва разверткаси (Legend) — ADSK_Марка бўйича, қаватлар бўйича сони, бўлимлар «Описание»дан. Қайта босилса — моделга мослаб янгилайди.";
            eshikJadvaliBtn.LongDescription = "Изоҳ эшик турган девор материали ва ADSK_Предел огнестойкости параметридан тузилади. Развертка учун лойиҳада камида битта Legend Component бўлиши керак.";
        }

        var derazaJadvaliData = new PushButtonData(
            "PelraRel_DerazaJadvali",
            "Деразалар\nжадвали",
            roomFinishPath,
            "PelraRel._09_Arxitektura.EshikJadvali.DerazaJadvaliCommand");
        PushButton? derazaJadvaliBtn = panel.AddItem(derazaJadvaliData) as PushButton;
        if (derazaJadvaliBtn != null)
        {
            RibbonIconHelper.SetIcon(derazaJadvaliBtn, "ico_deraza_jadval.png");
            derazaJadvaliBtn.ToolTip = "Деразалар спецификацияси (Revit жадвали) ва разверткаси (Legend) — эшиклар жадвали билан бир хил: ADSK_Марка (ОК-1, ОК-2 … автоматик), қаватлар бўйича сони, ўлчамлар, отметкалар, «Форма 3» листга.";
        }

        var vitrajJadvaliData = new PushButtonData(
            "PelraRel_VitrajJadvali",
            "Витражлар\nжадвали",
            roomFinishPath,
            "PelraRel._09_Arxitektura.EshikJadvali.VitrajJadvaliCommand");
        PushButton? vitrajJadvaliBtn = panel.AddItem(vitrajJadvaliData) as PushButton;
        if (vitrajJadvaliBtn != null)
        {
            RibbonIconHelper.SetIcon(vitrajJadvaliBtn, "ico_vitraj_jadval.png");
            vitrajJadvaliBtn.ToolTip = "Витражлар (Стены категориясидаги Curtain wall) спецификацияси ва разверткаси: ADSK_Марка (ВТ-1, ВТ-2 … автоматик, тур + ўлчам бўйича), қаватлар бўйича сони, ҳар бир марка учун фасад-разрез ўлчамлар ва отметка билан, «Форма 3» листга.";
        }

        // Internal names do not have to match the namespace or class names, as here with the
        // Railing prefix. They only have to be unique on the panel.
        var ograjdenieData = new PushButtonData(
            "PelraRel_RailingGenerator",
            "Ограждение\nгенератор",
            roomFinishPath,
            "PelraRel._09_Arxitektura.OgrajdenieHisobi.Commands.OgrajdenieGeneratorCommand");
        PushButton? ograjdenieBtn = panel.AddItem(ograjdenieData) as PushButton;
        if (ograjdenieBtn != null)
        {
            RibbonIconHelper.SetIcon(ograjdenieBtn, "ico_railing_generator.png");
            ograjdenieBtn.ToolTip = "Тўғри траектория бўйича PelraRel ограждение яратади: стойка, поручень, ригель ва база. Ҳар бир элементга спецификация параметрлари ва назарий масса ёзилади.";
        }

        var ograjdenieAutoData = new PushButtonData(
            "PelraRel_RailingAutoStairs",
            "Ограждение\nзиналарга",
            roomFinishPath,
            "PelraRel._09_Arxitektura.OgrajdenieHisobi.Commands.OgrajdenieAutoStairsCommand");
        PushButton? ograjdenieAutoBtn = panel.AddItem(ograjdenieAutoData) as PushButton;
        if (ograjdenieAutoBtn != null)
        {
            RibbonIconHelper.SetIcon(ograjdenieAutoBtn, "ico_railing_auto.png");
            ograjdenieAutoBtn.ToolTip = "Лойиҳадаги ва связлардаги (КР/АР) барча тўғри маршларга ограждение генератори билан ограждение қўяди (кўп маршли зинада — бўшлиқ томонида) ва ограждение спецификациясини янгилайди.";
        }

        // This data object is built before the split button exists because it is needed on either
        // path below: inside the split, or as a plain panel button.
        var avtoMarkaData = new PushButtonData(
            "PelraRel_AvtoMarka",
            "Авто-\nмарка",
            roomFinishPath,
            "PelraRel._09_Arxitektura.AvtoMarka.Commands.AvtoMarkaCommand");
        // A split button is added to the panel empty and filled afterwards with AddPushButton. The
        // first push button added to it becomes its default face.
        SplitButtonData avtoMarkaSplitData = new("PelraRel_AvtoMarkaSplit", "Авто-\nмарка");
        // The as-cast can yield null, and everything inside this split depends on whether it
        // succeeded.
        SplitButton? avtoMarkaSplit = panel.AddItem(avtoMarkaSplitData) as SplitButton;

        // If the split could not be created, the main command still gets a plain button on the
        // panel so it stays reachable. The extra command further down is then never added, because
        // it is only created inside the split branch.
        PushButton? avtoMarkaBtn = avtoMarkaSplit is not null
            ? avtoMarkaSplit.AddPushButton(avtoMarkaData)
            : panel.AddItem(avtoMarkaData) as PushButton;

        // avtoMarkaBtn is null only if both the split path and the plain-button path failed to
        // return a PushButton.
        if (avtoMarkaBtn != null)
        {
            RibbonIconHelper.SetIcon(avtoMarkaBtn, "ico_avto_marka.png");
            avtoMarkaBtn.ToolTip = "Актив кўринишдаги барча эшик ва деразаларга авто-марка (тег) қўяди. Аллақачон тегланганлар ўтказиб юборилади.";
        }

        if (avtoMarkaSplit is not null)
        {
            // With false, the face keeps showing the first entry, the auto-marking command,
            // instead of switching to whichever entry was clicked last.
            avtoMarkaSplit.IsSynchronizedWithCurrentItem = false;

            // This entry only appears in the dropdown of the split. It has no plain-button
            // fallback.
            var gklMarkaData = new PushButtonData(
                "PelraRel_GklMarka",
                "ГКЛ деворлар\nмаркаси",
                roomFinishPath,
                "PelraRel._09_Arxitektura.AvtoMarka.Commands.GklMarkaCommand");
            // AddPushButton already returns a PushButton, so no cast is needed here, only the null
            // check.
            PushButton? gklMarkaBtn = avtoMarkaSplit.AddPushButton(gklMarkaData);
            if (gklMarkaBtn != null)
            {
                RibbonIconHelper.SetIcon(gklMarkaBtn, "ico_gkl_marka.png");
                gklMarkaBtn.ToolTip = "Актив кўринишдаги ГКЛ (гипсокартон/ГВЛ) деворларга марка қўяди: ADSK_Марка бўш турларга «П-1», «П-2» … ёзилади ва ҳали тегланмаган деворларга девор маркаси қўйилади. Олдиндан деворлар танланса — фақат танланганлар.";
            }
        }

        // After the first split the code goes back to plain panel buttons. These sit between the
        // two split groups on the panel.
        var boyashData = new PushButtonData(
            "PelraRel_Boyash",
            "Ранглаш",
            roomFinishPath,
            "PelraRel._09_Arxitektura.Boyash.Commands.BoyashCommand");
        PushButton? boyashBtn = panel.AddItem(boyashData) as PushButton;
        if (boyashBtn != null)
        {
            RibbonIconHelper.SetIcon(boyashBtn, "ico_boyash.png");
            boyashBtn.ToolTip = "Актив кўринишдаги элементларни танланган параметр қиймати бўйича ҳар хил рангга бўяйди. Моделни ўзгартирмайди — фақат кўриниш графикаси.";
        }

        var oqOlchashData = new PushButtonData(
            "PelraRel_OqOlchash",
            "Ўқларни\nўлчаш",
            roomFinishPath,
            "PelraRel._09_Arxitektura.OqOlchash.Commands.OqOlchashCommand");
        PushButton? oqOlchashBtn = panel.AddItem(oqOlchashData) as PushButton;
        if (oqOlchashBtn != null)
        {
            RibbonIconHelper.SetIcon(oqOlchashBtn, "ico_oq_olchash.png");
            oqOlchashBtn.ToolTip = "Актив план, кесим ёки фасадда барча ўқларга (кесим ва фасадда — сатҳларга ҳам) бир босишда оралиқ ва умумий ўлчам занжирларини қўяди (ҳар бир йўналиш учун алоҳида).";
        }

        // This follows the axis dimensioning button, so the two dimensioning commands are placed
        // next to each other.
        var razrezOtmetkaData = new PushButtonData(
            "PelraRel_RazrezOtmetka",
            "Разрез\nотметкалари",
            roomFinishPath,
            "PelraRel._09_Arxitektura.RazrezOtmetka.RazrezOtmetkaCommand");
        PushButton? razrezOtmetkaBtn = panel.AddItem(razrezOtmetkaData) as PushButton;
        if (razrezOtmetkaBtn != null)
        {
            RibbonIconHelper.SetIcon(razrezOtmetkaBtn, "ico_razrez_otmetka.png");
            razrezOtmetkaBtn.ToolTip = "Актив разрез ёки фасадга бир босишда: пастда ўқлар орасидаги ва умумий ўлчам, четда плита устлари бўйича баландлик занжири ва отметкалар, ичкарида плита/балка қалинлиги ва баландликлар занжири.";
            razrezOtmetkaBtn.LongDescription = "Ҳаммаси Revit'нинг ўз ўлчам ва отметкалари — модел ўзгарса, ўзи янгиланади. Қайта босилса, олдин шу буйруқ қўйганлари ўчирилиб, янгидан қўйилади.";
        }

        // The horizontal layout command is set up first because it becomes the face of the
        // sandwich-panel split below.
        var sendvichData = new PushButtonData(
            "PelraRel_SendvichPanel",
            "Горизонтал\nраскладка",
            roomFinishPath,
            "PelraRel._09_Arxitektura.SendvichPanel.SendvichHorizontalCommand");
        // The label of the split names the whole group, while each entry inside it keeps its own
        // label.
        SplitButtonData sendvichSplitData = new("PelraRel_SendvichSplit", "Сэндвич\nпанеллар");
        SplitButton? sendvichSplit = panel.AddItem(sendvichSplitData) as SplitButton;

        // This uses the same fallback as the first split: the horizontal layout stays reachable as
        // a plain button, and the five entries after it are added only when the split exists.
        PushButton? sendvichBtn = sendvichSplit is not null
            ? sendvichSplit.AddPushButton(sendvichData)
            : panel.AddItem(sendvichData) as PushButton;

        if (sendvichBtn != null)
        {
            RibbonIconHelper.SetIcon(sendvichBtn, "ico_sendvich_panel.png");
            sendvichBtn.ToolTip = "Танланган деворларни сэндвич панелларга горизонтал бўлади: панеллар ўқлар (устунлар) орасида ётади, баландлик бўйича модул билан терилади. Ҳар бир панел алоҳида элемент, марка (СП-1, СП-2 …), ведомость ва фасадда маркалар.";
            sendvichBtn.LongDescription = "Revit «Части» (Parts) механизми ишлатилади: девор ва унинг эшик/дераза/дарвозалари жойида қолади, тешиклар панелларда ўзи кесилади. Қайта босилса — олдинги раскладка ўчирилиб, янгидан бўлинади.";
        }

        if (sendvichSplit is not null)
        {
            // This keeps the horizontal layout as the face for the same reason as in the first
            // split.
            sendvichSplit.IsSynchronizedWithCurrentItem = false;

            // Entries in the dropdown appear in the order they are added: vertical layout, colour,
            // tags, trim elements and roof panels, all below the horizontal layout.
            var sendvichVertData = new PushButtonData(
                "PelraRel_SendvichVertical",
                "Вертикал\nраскладка",
                roomFinishPath,
                "PelraRel._09_Arxitektura.SendvichPanel.SendvichVerticalCommand");
            PushButton? sendvichVertBtn = sendvichSplit.AddPushButton(sendvichVertData);
            if (sendvichVertBtn != null)
            {
                // The horizontal layout icon file is reused here. The two layout entries are told
                // apart only by their label and tooltip.
                RibbonIconHelper.SetIcon(sendvichVertBtn, "ico_sendvich_panel.png");
                sendvichVertBtn.ToolTip = "Танланган деворларни сэндвич панелларга вертикал бўлади: панеллар тик туради, девор бўйлаб модул билан терилади, баландлик бўйича энг катта узунликда бўлинади. Марка, ведомость ва фасадда маркалар.";
                sendvichVertBtn.LongDescription = "Revit «Части» (Parts) механизми ишлатилади: девор ва унинг эшик/дераза/дарвозалари жойида қолади, тешиклар панелларда ўзи кесилади. Қайта босилса — олдинги раскладка ўчирилиб, янгидан бўлинади.";
            }

            // The colour, tag, trim and roof entries each point to their own class in the
            // SendvichPanel namespace. All of them still use the shared assembly path.
            var sendvichRalData = new PushButtonData(
                "PelraRel_SendvichRal",
                "Панел ранги\n(RAL)",
                roomFinishPath,
                "PelraRel._09_Arxitektura.SendvichPanel.SendvichRalCommand");
            PushButton? sendvichRalBtn = sendvichSplit.AddPushButton(sendvichRalData);
            if (sendvichRalBtn != null)
            {
                RibbonIconHelper.SetIcon(sendvichRalBtn, "ico_sendvich_ral.png");
                sendvichRalBtn.ToolTip = "Сэндвич панелларга RAL ранг беради: танланган панеллар, бутун девор ёки пастдан қаторлар бўйича. «Сэндвич-панель RAL …» материали яратилади, маркалар ва ведомость қайта ҳисобланади.";
            }

            var sendvichTagData = new PushButtonData(
                "PelraRel_SendvichTag",
                "Панел\nмаркалари",
                roomFinishPath,
                "PelraRel._09_Arxitektura.SendvichPanel.SendvichTagCommand");
            PushButton? sendvichTagBtn = sendvichSplit.AddPushButton(sendvichTagData);
            if (sendvichTagBtn != null)
            {
                RibbonIconHelper.SetIcon(sendvichTagBtn, "ico_sendvich_tag.png");
                sendvichTagBtn.ToolTip = "Сэндвич панелларга марка (ADSK_Позиция) қўяди: актив фасадга ёки, актив вид фасад бўлмаса, панеллар кўринадиган барча фасадларга. Қайта босилса — маркалар янгидан жойланади.";
            }

            var sendvichDoborData = new PushButtonData(
                "PelraRel_SendvichDobor",
                "Добор\nэлементлари",
                roomFinishPath,
                "PelraRel._09_Arxitektura.SendvichPanel.SendvichDoborCommand");
            PushButton? sendvichDoborBtn = sendvichSplit.AddPushButton(sendvichDoborData);
            if (sendvichDoborBtn != null)
            {
                RibbonIconHelper.SetIcon(sendvichDoborBtn, "ico_sendvich_dobor.png");
                sendvichDoborBtn.ToolTip = "Сэндвич деворларга добор (фасон) элементларини қўяди — цоколь, бурчаклар, девор юқориси, дераза/эшик/дарвоза атрофи — ва маҳкамлашни ҳисоблайди (Металл Профиль альбоми). Натижа — «Спецификация по узлам фасадных элементов».";
            }

            // This is the last control added. Code placed after the closing brace of this split
            // block would add items at the right end of the panel, after the sandwich-panel split.
            var sendvichKrovlyaData = new PushButtonData(
                "PelraRel_SendvichKrovlya",
                "Кровля\nпанеллари",
                roomFinishPath,
                "PelraRel._09_Arxitektura.SendvichPanel.SendvichKrovlyaCommand");
            PushButton? sendvichKrovlyaBtn = sendvichSplit.AddPushButton(sendvichKrovlyaData);
            if (sendvichKrovlyaBtn != null)
            {
                RibbonIconHelper.SetIcon(sendvichKrovlyaBtn, "ico_sendvich_krovlya.png");
                sendvichKrovlyaBtn.ToolTip = "Томни (Крыша) кровля сэндвич панелларига (МП ТСП-К, эн 1000 мм) қиялик бўйлаб бўлади, маркалайди ва конёк, карниз, торец доборлари ҳамда маҳкамлашни ҳисоблайди (Металл Профиль альбоми, III бўлим).";
            }
        }
    }
}
