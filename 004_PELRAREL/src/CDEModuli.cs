/*
 * Builds the CDE ribbon panel of nine push buttons. Each button is bound by class name to a
 * command in this assembly and gets an icon and a tooltip. Register can then append three
 * opening-task buttons and finally initialises two CDE services. It is the single entry point and
 * needs the "PelraRel" tab to exist before it creates the panel. RegisterOpeningButtons works on
 * the same panel and assembly path and is reached only through Register's flag check. The service
 * Init calls come last, after every button has been added.
 */
using System.Reflection;
using Autodesk.Revit.UI;

namespace PelraRel;

/// <summary>PelraRel CDE / СОД Revit RIBBON модули.</summary>
public static class CDEModuli
{
    /// <summary>
    /// Fixed when the type initialises and read in Register. While it is false, the separator and
    /// the three opening buttons are never added to the panel.
    /// </summary>
    public static readonly bool TeshikCdeEnabled = false;

    /// <summary>
    /// Creates the CDE panel on the same "PelraRel" tab, then sets up the CDE services.
    /// </summary>
    public static void Register(UIControlledApplication application)
    {
        // The first argument names the tab, which is not created here, so it has to exist before
        // Register runs.
        var panel = application.CreateRibbonPanel("PelraRel", "CDE / СОД");
        // Full path of the DLL running this code. Each PushButtonData below pairs it with a fully
        // qualified class name, which Revit loads from this file when the button is clicked, so a
        // renamed or moved command class no longer matches.
        string asm = Assembly.GetExecutingAssembly().Location;

        // Internal names carry an "PelraRel_CDE_" prefix so they do not clash with the QA panel's
        // button names.
        var sendBtn = new PushButtonData("PelraRel_CDE_Send", "СОДга\nюбориш", asm,
            "PelraRel._08_CDE.Commands.SendToCdeCommand");
        // The first argument is the internal button name. In each caption, \n breaks the label
        // into two lines on the large ribbon button.
        var openBtn = new PushButtonData("PelraRel_CDE_Open", "СОДдан\nочиш", asm,
            "PelraRel._08_CDE.Commands.OpenFromCdeCommand");
        var statusBtn = new PushButtonData("PelraRel_CDE_Status", "СОД\nстатуси", asm,
            "PelraRel._08_CDE.Commands.CdeStatusCommand");
        var linksBtn = new PushButtonData("PelraRel_CDE_Links", "СОД\nлинклар", asm,
            "PelraRel._08_CDE.Commands.CdeLinksCommand");
        var workPlanBtn = new PushButtonData("PelraRel_CDE_WorkPlan", "Иш\nрежаси", asm,
            "PelraRel._08_CDE.Commands.CdeWorkPlanCommand");
        var nwcGlbBtn = new PushButtonData("PelraRel_CDE_NWC", "NWC+GLB\nСОДга", asm,
            "PelraRel._08_CDE.Commands.NwcToCdeCommand");
        var nwdBtn = new PushButtonData("PelraRel_CDE_NWD", "NWD\nСОДга", asm,
            "PelraRel._08_CDE.Commands.NwdToCdeCommand");
        var zonesBtn = new PushButtonData("PelraRel_CDE_Zones", "Иш\nбўлаклари", asm,
            "PelraRel._08_CDE.Commands.ZonesCommand");
        var modelCheckBtn = new PushButtonData("PelraRel_CDE_ModelCheck", "Параметр\nтекшируви", asm,
            "PelraRel._08_CDE.Commands.ModelCheckCommand");

        // Buttons appear left to right in the order they are added. The as-cast gives null if the
        // returned item is not a PushButton, which is why each tooltip assignment below checks for
        // null.
        var send = panel.AddItem(sendBtn) as PushButton;
        var open = panel.AddItem(openBtn) as PushButton;
        var status = panel.AddItem(statusBtn) as PushButton;
        var links = panel.AddItem(linksBtn) as PushButton;
        var workPlan = panel.AddItem(workPlanBtn) as PushButton;
        var nwcGlb = panel.AddItem(nwcGlbBtn) as PushButton;
        var nwd = panel.AddItem(nwdBtn) as PushButton;
        var zones = panel.AddItem(zonesBtn) as PushButton;
        var modelCheck = panel.AddItem(modelCheckBtn) as PushButton;

        // Each icon is looked up by file name. The AddItem result is passed as it is, so a null
        // button also reaches SetIcon.
        PelraRel.Core.RibbonIconHelper.SetIcon(send, "ico_cde_send.png");
        PelraRel.Core.RibbonIconHelper.SetIcon(open, "ico_cde_open.png");
        PelraRel.Core.RibbonIconHelper.SetIcon(status, "ico_cde_status.png");
        PelraRel.Core.RibbonIconHelper.SetIcon(links, "ico_cde_links.png");
        PelraRel.Core.RibbonIconHelper.SetIcon(workPlan, "ico_cde_workplan.png");
        PelraRel.Core.RibbonIconHelper.SetIcon(nwcGlb, "ico_cde_nwc_glb.png");
        PelraRel.Core.RibbonIconHelper.SetIcon(nwd, "ico_cde_nwd.png");
        PelraRel.Core.RibbonIconHelper.SetIcon(zones, "ico_cde_zones.png");
        PelraRel.Core.RibbonIconHelper.SetIcon(modelCheck, "ico_cde_check.png");

        if (send != null) send.ToolTip = "Актив RVT моделини PelraRel CDE лойиҳасига юбориш.";
        if (open != null) open.ToolTip = "CDE'дан Project → Document → Version танлаб RVT'ни очиш.";
        if (status != null) status.ToolTip = "Document'ни ISO 19650 бўйича WIP → Shared → Published ҳолатига ўтказиш ва версия тарихини кўриш.";
        if (links != null) links.ToolTip = "Ҳамкорлар (АР / КР / ИТС) СОДда Shared / Published қилган RVT моделларини олиб, жорий моделдаги Revit линкларини янги версияга алмаштириш ёки янги линк қўшиш. Модел очилганда янги версия борлигини ўзи текширади.";
        if (workPlan != null) workPlan.ToolTip = "Моделдаги варақларни CDE'даги «Иш режаси» билан синхронлаш: режадаги варақ ҳолати (варақ яратилган, кўринишлар бор, моделда йўқ) ўзи янгиланади. СОДга юборилганда ўзи ҳам синхронланади.";
        if (nwcGlb != null) nwcGlb.ToolTip = "Актив Revit моделидан NWC native файл ва GLB browser preview тайёрлаб, PelraRel CDE Models / 3D бўлимига бирга юбориш.";
        if (nwd != null) nwd.ToolTip = "Тайёр Autodesk Navisworks NWD файлни танлаб, PelraRel CDE'нинг Models / 3D бўлимига юбориш.";
        if (zones != null) zones.ToolTip = "Танланган элементларни ҳажмлари билан СОДдаги иш бўлагига юбориш (муддат, ҳолат, бажарилиш %) ёки иш бўлаги элементларини моделда танлаш.";
        if (modelCheck != null) modelCheck.ToolTip = "Моделни СОДдаги қоидалар бўйича текшириш (параметрлар тўлдирилгани, қийматлар) ва натижани СОДга юбориш.";

        // Тешик кесиш командалари фақат TeshikCdeEnabled ёқилганда қўшилади.
        if (TeshikCdeEnabled) RegisterOpeningButtons(panel, asm);

        // Services start only after all nine buttons, and the optional three, are in place, so an
        // exception from any AddItem leaves both uninitialised. CdeDocumentEvents gets the
        // application object, while CdeRevitBridge.Init takes no arguments.
        PelraRel._08_CDE.Services.CdeRevitBridge.Init();
        PelraRel._08_CDE.Services.CdeDocumentEvents.Init(application);
    }

    /// <summary>
    /// Adds the opening-task group after a separator, reusing the assembly path Register computed.
    /// Because it runs after the nine main buttons are added, the group lands at the right end of
    /// the panel.
    /// </summary>
    private static void RegisterOpeningButtons(RibbonPanel panel, string assemblyPath)
    {
        panel.AddSeparator();
        var sendBtn = panel.AddItem(new PushButtonData(
            "PelraRel_CDE_OpeningSend", "Тешиклар\nCDE'га", assemblyPath,
            "PelraRel._08_CDE.Teshiklar.OpeningSendCommand")) as PushButton;
        var reviewBtn = panel.AddItem(new PushButtonData(
            "PelraRel_CDE_OpeningReview", "Тешик\nтопшириқлари", assemblyPath,
            "PelraRel._08_CDE.Teshiklar.OpeningReviewCommand")) as PushButton;
        var cutBtn = panel.AddItem(new PushButtonData(
            "PelraRel_CDE_OpeningCut", "Тешикларни\nкесиш", assemblyPath,
            "PelraRel._08_CDE.Teshiklar.OpeningCutCommand")) as PushButton;

        PelraRel.Core.RibbonIconHelper.SetIcon(sendBtn, "ico_cde_opening_send.png");
        PelraRel.Core.RibbonIconHelper.SetIcon(reviewBtn, "ico_cde_opening_review.png");
        PelraRel.Core.RibbonIconHelper.SetIcon(cutBtn, "ico_cde_opening_cut.png");

        // The null checks mirror Register: a failed cast leaves that button without a tooltip but
        // does not stop the others.
        if (sendBtn != null) sendBtn.ToolTip = "MEP: «Тешик вазифаси» билан қўйилган топшириқларни бир тугма билан CDE серверига юбориш. 50 мм ичида сурилган топшириқ эски рақамини сақлайди; архитектор қарори ҳар бир вазифанинг параметрига қайтади.";
        if (reviewBtn != null) reviewBtn.ToolTip = "АР/КР: CDE'даги тешик топшириқларини кўриб чиқиш — тасдиқлаш ёки сабаб билан рад этиш, тарих. Топшириқлар моделга енгил элемент бўлиб, ҳолатига қараб рангли юкланади (MEP link керак эмас).";
        if (cutBtn != null) cutBtn.ToolTip = "АР/КР: тасдиқланган топшириқларни бир босишда девор/плитада тоза тешик билан алмаштириш ва CDE'да «Кесилди» деб белгилаш.";
    }
}
