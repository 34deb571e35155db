/*
 * Builds the model-check ribbon panel on the "PelraRel" tab: four push buttons, a pulldown of
 * eleven utility commands and a norm-check button. Each is wired by fully qualified class name to
 * a command in the assembly that defines App. Register runs top to bottom, adding an item, then
 * setting its tooltip, extended description and icon only if the item came back as the expected
 * button type. The model-check button is the one exception: if it is not a PushButton, Register
 * returns and nothing after it is added. Layout order on the panel follows call order.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using PelraRel.Core;

namespace PelraRel;

// ═══════════════════════════════════════════════════════════════
// QAModuli — Модел текшируви модули (Ribbon чизиғи)
// ═══════════════════════════════════════════════════════════════

public static class QAModuli
{
    /// <summary>
    /// Adds the model-check panel to the "PelraRel" tab. CreateRibbonPanel with a tab name throws if
    /// that tab has not been created yet, so the tab must be created before this runs.
    /// </summary>
    public static void Register(UIControlledApplication application)
    {
        // ── Модел текшируви панели ──
        var panel = application.CreateRibbonPanel("PelraRel", "Модель текшируви");
        // Path of the assembly defining App. When a button is clicked, Revit loads the class named
        // in the fourth PushButtonData argument from this file, so these names have to match the
        // real namespaces exactly.
        string thisAssemblyPath = typeof(App).Assembly.Location;

        // 1. Бирлаштириш тартиби
        var joinOrderData = new PushButtonData(
            "BirlashtirishTartibi",
            "Бирлаштириш\nтартиби",
            thisAssemblyPath,
            "PelraRel._07_ModelTekshiruvi.JoinOrder.JoinOrderCommand"
        );
        // Pattern matching both casts and null-checks. If AddItem returns something other than a
        // PushButton, the tooltip, description and icon are skipped and registration moves on to
        // the next button.
        if (panel.AddItem(joinOrderData) is PushButton joinOrderBtn)
        {
            joinOrderBtn.ToolTip = "Элементларни бирлаштириш тартибини белгилайди ва автоматик брлаштиради.";
            // LongDescription is the extended tooltip Revit shows when the pointer stays on the
            // button. The \n\n leaves a blank line between the heading and the priority list.
            joinOrderBtn.LongDescription = "Устуворлик тартиби:\n\n" +
                "Колонна > Ригель > Перекрқтие > Бетон девор > Ғишт девор";
            RibbonIconHelper.SetIcon(joinOrderBtn, "ico_join_order.png");
        }

        // 2. Модел текшируви — хост/мос келмаслик, устма-уст арматура, эскирган керна, бетон синфи, марка, Revit огоҳлантиришлари
        var modelCheckData = new PushButtonData(
            "ModelTekshiruvi",
            "Модель\nтекшируви",
            thisAssemblyPath,
            "PelraRel._07_ModelTekshiruvi.ModelChecker.ModelCheckerCommand"
        );
        // Unlike the other buttons, a failed cast here ends Register. The EIR, АР+КР, utilities
        // and norm-check items are then never added, while the join-order button already is.
        if (panel.AddItem(modelCheckData) is not PushButton modelCheckBtn)
            return;
        // Reaching this line means the early return above was not taken, so modelCheckBtn is
        // non-null here.
        modelCheckBtn.ToolTip = "Моделни топширишдан олдин текширади: хостсиз ва устма-уст арматура, эскирган арматура, бетон синфи, марка, Revit огоҳлантиришлари.";
        modelCheckBtn.LongDescription =
            "Моделни ўзгартирмайди. Натижалар рўйхатида қаторни икки марта босинг — " +
            "элемент танланади ва кўрсатилади. Рўйхатни CSV'га сақлаш мумкин.";
        RibbonIconHelper.SetIcon(modelCheckBtn, "ico_model_check.png");

        // 3. EIR параметрларини қўшиш — PelraRel_* умумий параметрлар
        var eirParamsData = new PushButtonData(
            "EirParametrlari",
            "EIR\nпараметрлари",
            thisAssemblyPath,
            "PelraRel._07_ModelTekshiruvi.EirCheck.EirParamsCommand"
        );
        // Internal names such as "EirParametrlari" identify the button within the panel and are
        // separate from the caption text, so changing one does not affect the other.
        if (panel.AddItem(eirParamsData) is PushButton eirParamsBtn)
        {
            // The tooltip lists the five parameter names in their internal spelling. If the
            // command adds or renames a parameter, this text does not change with it.
            eirParamsBtn.ToolTip = "PelraRel EIR параметрларини лойиҳага қўшади: PelraRel_IshBolagi, PelraRel_SmetaKodi, PelraRel_IshTuri, PelraRel_Holat, PelraRel_Bolim.";
            eirParamsBtn.LongDescription =
                "Параметрлар 4D график ва смета (PelraRel SmetaLink → PelraRel CE) учун керак. " +
                "GUID'лар ўзгармас — жадваллар ва CDE шу параметрлар билан ишлайди. " +
                "Қайта босилса, фақат етишмаган категориялар қўшилади.";
            RibbonIconHelper.SetIcon(eirParamsBtn, "ico_eir_params.png");
        }

        // 4. EIR текшируви
        var eirCheckData = new PushButtonData(
            "EirTekshiruvi",
            "EIR\nтекшируви",
            thisAssemblyPath,
            "PelraRel._07_ModelTekshiruvi.EirCheck.EirCheckCommand"
        );
        // Same guarded pattern as the join-order button. A failed cast leaves the button on the
        // panel with no tooltip or icon.
        if (panel.AddItem(eirCheckData) is PushButton eirCheckBtn)
        {
            eirCheckBtn.ToolTip = "Моделни PelraRel EIR талаблари бўйича текширади: иш бўлаги, смета коди, иш тури, бўлим, ҳолат, қават бўйича бўлиниш, материаллар.";
            eirCheckBtn.LongDescription =
                "Моделни ўзгартирмайди. Натижалар категория бўйича гуруҳланади; " +
                "қаторни икки марта босинг — элементлар танланади. Смета ва 4D'га узатишдан олдин ишга туширинг.";
            RibbonIconHelper.SetIcon(eirCheckBtn, "ico_eir_check.png");
        }

        // 5. АР + КР боғлаш — КР проёмларига заполнение девори
        var arKrLinkData = new PushButtonData(
            "ArKrBoglash",
            "АР+КР\nбоғлаш",
            thisAssemblyPath,
            "PelraRel._07_ModelTekshiruvi.ArKrLink.ArKrLinkCommand"
        );
        // Added after both EIR buttons, so on the ribbon it sits between them and the utilities
        // pulldown.
        if (panel.AddItem(arKrLinkData) is PushButton arKrLinkBtn)
        {
            arKrLinkBtn.ToolTip = "Боғланган КР моделидаги проёмлар ўрнига АР моделида девор-заполнение яратади ва унга АР эшик/деразасини қўяди.";
            arKrLinkBtn.LongDescription =
                "КР линкидаги девор проёмларига (эшик, дераза, проём) КР девори қалинлигида " +
                "заполнение девори қўйилади — АР эшик ва деразаси шунга жойланади, " +
                "помещениелар ёпиқ контур билан қўйилади. Қайта ишга туширилса ўзгарган проёмлар янгиланади.";
            RibbonIconHelper.SetIcon(arKrLinkBtn, "ico_ar_kr_link.png");
        }

        // 6. Модел утилиталари (pulldown)
        var utilsMenu = panel.AddItem(new PulldownButtonData("QaUtilitalar", "Модель\nутилиталари")) as PulldownButton;
        // If the cast fails, none of the eleven child buttons is added, but the norm-check button
        // after this block still is.
        if (utilsMenu != null)
        {
            utilsMenu.ToolTip = "Бирлаштиришни ажратиш, аналитик моделни ўчириш, хоссаларни нусхалаш, параметр бўйича қидириш, связлар, матн формати, умумий параметрлар, оилаларни янгилаш, ишчи тўпламлар, тозалаш, қайта номлаш.";
            // SetIcon is passed a PulldownButton here, while elsewhere it is passed PushButtons.
            RibbonIconHelper.SetIcon(utilsMenu, "ico_qa_utils.png");

            // AddPushButton places each child in the dropdown in call order. Its result is used
            // without a null check, unlike the top-level AddItem results.
            var unjoinBtn = utilsMenu.AddPushButton(new PushButtonData(
                "KJ_UnjoinSelected", "Бирлаштиришни ажратиш",
                thisAssemblyPath, "PelraRel._07_ModelTekshiruvi.Utilitalar.UnjoinSelectedCommand"));
            unjoinBtn.ToolTip = "Танланган элементларнинг геометрия бирлаштирувларини ажратади — фақат ўзаро ёки барча қўшни элементлар билан.";
            RibbonIconHelper.SetIcon(unjoinBtn, "ico_unjoin.png");

            var analyticalBtn = utilsMenu.AddPushButton(new PushButtonData(
                "KJ_DisableAnalytical", "Аналитикани ўчириш",
                thisAssemblyPath, "PelraRel._07_ModelTekshiruvi.Utilitalar.DisableAnalyticalCommand"));
            analyticalBtn.ToolTip = "Аналитик моделни ўчиради: Revit 2023+ да аналитик элементлар (AnalyticalMember/Panel) ўчирилади, эски моделларда «Включить аналитическую модель» олиб ташланади.";
            RibbonIconHelper.SetIcon(analyticalBtn, "ico_analytic_off.png");

            // The KJ_ prefix on child names keeps them apart from the top-level names in this
            // panel and from the CDE panel's PelraRel_CDE_ names.
            var copyPropsBtn = utilsMenu.AddPushButton(new PushButtonData(
                "KJ_CopyProperties", "Хоссаларни нусхалаш",
                thisAssemblyPath, "PelraRel._07_ModelTekshiruvi.Utilitalar.CopyPropertiesCommand"));
            copyPropsBtn.ToolTip = "Намуна элементдан белгиланган параметр қийматларини бошқа элементларга кўчиради.";
            RibbonIconHelper.SetIcon(copyPropsBtn, "ico_copy_props.png");

            var paramSearchBtn = utilsMenu.AddPushButton(new PushButtonData(
                "KJ_ParamSearch", "Параметр бўйича қидириш",
                thisAssemblyPath, "PelraRel._07_ModelTekshiruvi.Utilitalar.ParamSearchCommand"));
            paramSearchBtn.ToolTip = "Элементларни параметр қиймати бўйича топади ва танлайди: ўз ичига олади, тенг, бўш, катта/кичик.";
            RibbonIconHelper.SetIcon(paramSearchBtn, "ico_param_search.png");

            var linkMgrBtn = utilsMenu.AddPushButton(new PushButtonData(
                "KJ_LinkManager", "Связларни бошқариш",
                thisAssemblyPath, "PelraRel._07_ModelTekshiruvi.Utilitalar.LinkManagerCommand"));
            linkMgrBtn.ToolTip = "Revit связларини рўйхатдан танлаб вақтинча ўчириш (Unload) ёки қайта юклаш (Reload).";
            RibbonIconHelper.SetIcon(linkMgrBtn, "ico_link_manager.png");

            var textResetBtn = utilsMenu.AddPushButton(new PushButtonData(
                "KJ_ResetTextFormat", "Матн форматини тозалаш",
                thisAssemblyPath, "PelraRel._07_ModelTekshiruvi.Utilitalar.ResetTextFormatCommand"));
            textResetBtn.ToolTip = "Матн изоҳларидаги қалин, қия, тагига чизилган ва БОШ ҲАРФ форматини олиб ташлайди.";
            RibbonIconHelper.SetIcon(textResetBtn, "ico_text_reset.png");

            var sharedParamsBtn = utilsMenu.AddPushButton(new PushButtonData(
                "KJ_SharedParamFamilies", "Умумий параметрлар → оилалар",
                thisAssemblyPath, "PelraRel._07_ModelTekshiruvi.Utilitalar.SharedParamFamiliesCommand"));
            sharedParamsBtn.ToolTip = "ФОП даги танланган умумий параметрларни бир нечта оилага бир йўла қўшади ёки ўчиради ва оилаларни қайта юклайди.";
            RibbonIconHelper.SetIcon(sharedParamsBtn, "ico_shared_params.png");

            var familyReloadBtn = utilsMenu.AddPushButton(new PushButtonData(
                "KJ_FamilyReload", "Оилаларни янгилаш",
                thisAssemblyPath, "PelraRel._07_ModelTekshiruvi.Utilitalar.FamilyReloadCommand"));
            familyReloadBtn.ToolTip = "Лойиҳадаги оилаларни кутубхона папкасидаги шу номли .rfa файллардан қайта юклайди.";
            RibbonIconHelper.SetIcon(familyReloadBtn, "ico_family_reload.png");

            var worksetBtn = utilsMenu.AddPushButton(new PushButtonData(
                "KJ_WorksetAssign", "Ишчи тўпламга ўтказиш",
                thisAssemblyPath, "PelraRel._07_ModelTekshiruvi.Utilitalar.WorksetAssignCommand"));
            worksetBtn.ToolTip = "Элементларни категория бўйича танланган ишчи тўпламга (рабочий набор) ўтказади.";
            RibbonIconHelper.SetIcon(worksetBtn, "ico_workset_assign.png");

            var purgeBtn = utilsMenu.AddPushButton(new PushButtonData(
                "KJ_PurgeUnused", "Ишлатилмаганларни тозалаш",
                thisAssemblyPath, "PelraRel._07_ModelTekshiruvi.Utilitalar.PurgeUnusedCommand"));
            purgeBtn.ToolTip = "Ишлатилмаган турлар, оилалар ва материалларни категория бўйича кўрсатиб ўчиради (бир неча ўтишда).";
            RibbonIconHelper.SetIcon(purgeBtn, "ico_purge_unused.png");

            // Last child in the list, so a utility appended after this call appears below it in
            // the dropdown.
            var renameBtn = utilsMenu.AddPushButton(new PushButtonData(
                "KJ_RenameViews", "Кўриниш ва варақларни қайта номлаш",
                thisAssemblyPath, "PelraRel._07_ModelTekshiruvi.Utilitalar.RenameViewsCommand"));
            renameBtn.ToolTip = "Кўриниш ва варақлар номида топиш/алмаштириш, олд ва орқа қўшимча — олдиндан кўриш билан.";
            RibbonIconHelper.SetIcon(renameBtn, "ico_rename_views.png");
        }

        // 7. Норматив текшириш — ШНҚ/ҚМҚ бўйича бино талабларини текшириш
        var normCheckData = new PushButtonData(
            "NormTekshiruv",
            "Норматив\nтекширув",
            thisAssemblyPath,
            "PelraRel._07_ModelTekshiruvi.NormCheck.NormCheckCommand"
        );
        // Added after the pulldown block whatever its outcome, so it is the rightmost item on the
        // panel when all casts succeed.
        if (panel.AddItem(normCheckData) is PushButton normCheckBtn)
        {
            normCheckBtn.ToolTip = "Моделни ШНҚ/ҚМҚ бўйича текширади: хона баландлиги ва майдони, эшик, зина, ёнғин хавфсизлиги, конструкция ўлчамлари, EIR. Модел ўзгармайди.";
            // The long description is built by concatenating string pieces. Each piece carries its
            // own trailing space, so dropping that space would join two sentences.
            normCheckBtn.LongDescription =
                "Бино турини танлайсиз (турар жой, жамоат, маъмурий). " +
                "Ҳар хато — ҳужжат ва банд рақами билан. " +
                "«Манбадан» белгили қоидалар расмий матндан олинган, муҳандис тасдиқлаши керак. " +
                "Хатоли элементларни бир босишда танлаш мумкин.";
            RibbonIconHelper.SetIcon(normCheckBtn, "ico_norm_check.png");
        }
    }
}
