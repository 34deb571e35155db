/*
 * Adds the "DWG → RVT" panel to the PelraRel ribbon tab. It holds a pulldown with one
 * architectural model command, a pulldown with six structural commands, and four standalone
 * buttons for engineering-system models. Each button ties a command type name, given as a string,
 * to this assembly's file path. Revit loads that class when the button is pressed, so a mistyped
 * name goes unnoticed here. The three helpers set the tooltip and icon and skip an item when Revit
 * does not return the expected button type.
 */
namespace PelraRel
{
    using System.Reflection;
    using Autodesk.Revit.UI;
    using PelraRel.Core;

    public static class DwgModuli
    {
        public const string PanelName = "DWG → RVT";
        private const string Ns = "PelraRel._04_Boshlangich_elementlar.DwgModel.";

        /// <summary>
        /// The order of the calls below fixes the order of items on the panel and inside each
        /// pulldown.
        /// </summary>
        public static void Register(UIControlledApplication application)
        {
            // This needs the "PelraRel" tab to exist already, since Revit throws when the tab is
            // missing. A panel name can also be used only once per tab.
            RibbonPanel panel = application.CreateRibbonPanel("PelraRel", PanelName);
            // Every PushButtonData gets this path, so every command class named below must be in
            // this same assembly.
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            // The architectural pulldown gets a single item. A \n in a label splits it over two
            // lines on the ribbon, and the pulldown and its item use the same icon file.
            AddTo(AddPulldown(panel, "DwgAr", "DWG'дан\nАР модел", "Архитектура (АР) альбомидан (DWG) Revit модели: сатҳлар, ўқлар, деворлар, эшик-деразалар, витражлар, перекрытиелар, хоналар ва АР альбоми (листлар, жадваллар).", "ico_dwg_ar.png"),
                assemblyPath, "DwgArAlbum", "Бутун бино\n(АР альбоми)", "PelraRel._09_Arxitektura.DwgArModel.DwgArModelCommand",
                "АР альбомидан (DWG/DXF) бутун бинони қуради: сатҳлар ва планлар, ўқлар, ҳар қаватнинг деворлари (ташқи, тўсиқ, ГКЛ, монолит — қалинлиги бўйича ADSK турлари), эшик ва деразалар (марка ва ўлчами спецификациядан), витражлар, колонналар, перекрытиелар ва хоналар (рақами ва номи экспликациядан).",
                "ico_dwg_ar.png");

            // The structural pulldown is held in kr so the next five calls can add to it; if
            // AddPulldown returned null, each of those AddTo calls returns without adding
            // anything.
            PulldownButton kr = AddPulldown(panel, "DwgKr", "DWG'дан\nКР модел", "Конструктив (КЖ) альбомларидан (DWG) Revit модели: сатҳлар, ўқлар, колонналар, диафрагмалар ва деворлар, ригеллар, плиталар, фундамент, зиналар ва арматура.", "ico_dwg_kr.png");
            AddTo(kr, assemblyPath, "DwgKrAlbum", "Бутун бино\n(КЖ альбоми)", "PelraRel._04_Boshlangich_elementlar.DwgModel.KjAlbumCommand",
                "Битта КЖ альбомидан (DWG/DXF) бутун конструктив моделни қуради: сатҳлар, ўқлар, фундамент плитаси, ҳар қаватнинг колонналари ва диафрагмалари, ригеллар, перекрытие плиталари (зина ва лифт тешиклари билан). Режалар «Схема расположения колонн / ригелей / плит перекрытия … на отм. …» сарлавҳаларидан топилади.",
                "ico_dwg_kr.png");
            // This item rebuilds only the sheets of a model that is already built, as its tooltip
            // says, so its place after the whole-building item matches the order of use.
            AddTo(kr, assemblyPath, "DwgKrSheets", "КЖ листлари\n(моделдан)", "PelraRel._04_Boshlangich_elementlar.DwgModel.KjSheetsCommand",
                "Тайёр (қурилган ва арматураланган) моделда фақат оформление: КЖ альбоми (DWG) листлари рўйхати ва тартиби бўйича моделдан чизилган листлар — режалар (ўлчам ва маркалар билан), фундамент арматураси схемалари, колонна/ригель/диафрагма листлари. Моделни қайта қурмайди; қайта ишга туширилса эски листлар янгиланади.",
                "ico_dwg_kj_sheets.png");
            AddTo(kr, assemblyPath, "DwgKrProject", "Папкадан бутун\nлойиҳа", "PelraRel._04_Boshlangich_elementlar.DwgModel.DwgKrProjectCommand",
                "КЖ альбомлари (каркас, фундамент, плиталар, зиналар — алоҳида DWG файллар) турган папкадан бутун конструктив моделни қуради.",
                "ico_dwg_frame.png");
            AddTo(kr, assemblyPath, "DwgModel", "Импорт қилинган\nDWG'дан", "PelraRel._04_Boshlangich_elementlar.DwgModel.DwgModelCommand",
                "Revit'га қўйилган AutoCAD (DWG) режасидан ўқлар, колонналар ва деворларни автоматик яратади: қатламлар бўйича аниқлайди, ўқларни ГОСТ бўйича номлайди, колонна ва девор турларини ўлчамига қараб танлайди. КЖ альбомида «… на отм. …» қават режалари бўлса — бутун бинони (барча қаватлар: сатҳлар, колонналар, деворлар) битта ҳаракатда қуради.",
                "ico_dwg_model.png");
            AddTo(kr, assemblyPath, "DwgRebar", "DWG'дан\nдоп арматура", "PelraRel._04_Boshlangich_elementlar.DwgModel.DwgRebarCommand",
                "КЖ альбомидаги (DWG) «Схема дополнительного нижнего/верхнего армирования» видларидан қўшимча арматура зоналарини ўқиб, фундамент плитасига арматура тўпламларини қўяди; сонлари DWG спецификацияси билан солиштирилади.",
                "ico_dwg_rebar.png");
            AddTo(kr, assemblyPath, "DwgOpenings", "DWG'дан\nтешиклар", "PelraRel._04_Boshlangich_elementlar.DwgModel.DwgOpeningsCommand",
                "КЖ альбомидаги (DWG) «Развертка стен по оси …» видларидан дераза ва тешикларни ўқиб, моделдаги деворларда тешиклар яратади ва «обрамление отверстий» спецификацияси бўйича тешик атрофидаги арматурани қўяди.",
                "ico_dwg_openings.png");

            // These four are plain buttons placed straight on the panel, not inside a pulldown, so
            // each is checked and styled by AddButton.
            AddButton(panel, assemblyPath, "DwgOv", "DWG'дан\nОВ модел", "PelraRel._04_Boshlangich_elementlar.DwgModel.DwgOvModelCommand",
                "Иситиш ва вентиляция (ОВ) альбомидан (DWG) Revit модели: ҳаво қувурлари, иситиш қувурлари, радиаторлар, вентиляция ускуналари.",
                "ico_dwg_ov.png");
            AddButton(panel, assemblyPath, "DwgVk", "DWG'дан\nВК модел", "PelraRel._04_Boshlangich_elementlar.DwgModel.DwgVkModelCommand",
                "Сув таъминоти ва канализация (ВК) альбомидан (DWG) Revit модели: қувурлар, стояклар, санитария асбоблари.",
                "ico_dwg_vk.png");
            AddButton(panel, assemblyPath, "DwgEom", "DWG'дан\nЭОМ модел", "PelraRel._04_Boshlangich_elementlar.DwgModel.DwgEomModelCommand",
                "Электр таъминоти ва ёритиш (ЭОМ) альбомидан (DWG) Revit модели: щитлар, чироқлар, розеткалар, кабель трассалари.",
                "ico_dwg_eom.png");
            AddButton(panel, assemblyPath, "DwgSs", "DWG'дан\nСС модел", "PelraRel._04_Boshlangich_elementlar.DwgModel.DwgSsModelCommand",
                "Кам токли тизимлар (СС: алоқа, сигнализация, видеокузатув) альбомидан (DWG) Revit модели.",
                "ico_dwg_ss.png");
        }

        /// <summary>
        /// Returns null when the added item is not a PulldownButton; callers pass that null on, and
        /// AddTo checks for it.
        /// </summary>
        private static PulldownButton AddPulldown(RibbonPanel panel, string name, string text, string tip, string icon)
        {
            PulldownButton button = panel.AddItem(new PulldownButtonData(name, text)) as PulldownButton;
            if (button == null)
                return null;
            button.ToolTip = tip;
            RibbonIconHelper.SetIcon(button, icon);
            return button;
        }

        /// <summary>
        /// name identifies the item and text is its visible label; a null pulldown or a failed add
        /// leaves no tooltip or icon set, and the other items are still added.
        /// </summary>
        private static void AddTo(PulldownButton pb, string asm, string name, string text, string cls, string tip, string icon)
        {
            if (pb == null)
                return;
            PushButton button = pb.AddPushButton(new PushButtonData(name, text, asm, cls));
            if (button == null)
                return;
            button.ToolTip = tip;
            RibbonIconHelper.SetIcon(button, icon);
        }

        /// <summary>
        /// Works like AddTo but puts the button on the panel itself; a failed cast skips only the
        /// tooltip and icon.
        /// </summary>
        private static void AddButton(RibbonPanel panel, string asm, string name, string text, string cls, string tip, string icon)
        {
            PushButton button = panel.AddItem(new PushButtonData(name, text, asm, cls)) as PushButton;
            if (button == null)
                return;
            button.ToolTip = tip;
            RibbonIconHelper.SetIcon(button, icon);
        }
    }
}
