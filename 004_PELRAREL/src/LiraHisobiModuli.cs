/*
 * Builds the LIRA calculation panel on the PelraRel ribbon tab and fills it with push buttons. The
 * buttons cover LIRA import, alignment, slab zones and wall floors, plus the column, beam, slab,
 * wall and foundation calculations and the parameter setup. Register finds or creates the panel,
 * then calls Add once for each button. Add only describes a button; Revit loads the named command
 * class from this assembly when the button is pressed. Register needs a UIControlledApplication,
 * so it runs only where Revit supplies one.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using PelraRel.Core;

namespace PelraRel;

/// <summary>
/// ЛИРА ҳисоби панели ва унинг тугмаларини лентада рўйхатдан ўтказади.
/// </summary>
public static class LiraHisobiModuli
{
    /// <summary>
    /// The panel is matched by this exact string, so any other code that shares the panel must use
    /// the same text. The constant is public so that code can refer to it.
    /// </summary>
    public const string PanelName = "ЛИРА ҳисоби";

    /// <summary>
    /// Reuses the "PelraRel" tab's panel when one with this name already exists, so calling this
    /// after another module has created it adds buttons to the same panel. The tab itself must
    /// already exist, because CreateRibbonPanel does not create tabs.
    /// </summary>
    public static void Register(UIControlledApplication application)
    {
        // Stays null when the tab has no panel with this name, which leads to the
        // CreateRibbonPanel call below.
        RibbonPanel panel = null;
        foreach (RibbonPanel existing in application.GetRibbonPanels("PelraRel"))
        {
            if (existing.Name == PanelName)
            {
                panel = existing;
                break;
            }
        }

        if (panel == null)
            panel = application.CreateRibbonPanel("PelraRel", PanelName);

        // Every button points at this one file path, so all eleven command classes, in both
        // namespaces used below, must be compiled into this assembly.
        string asm = Assembly.GetExecutingAssembly().Location;

        // The first string is the internal button name and must be unique in the panel. The second
        // is the visible label, and its \n breaks it onto two ribbon lines.
        Add(panel, asm, "LiraModel", "LIRA модели\n→ Revit", "PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.LiraModelCommand", "ico_lira_revit.png",
            "Revit'да модель ҳали йўқ бўлса — ЛИРА-САПР ҳисоб моделидан (*.lir) сатҳлар, колонналар, балкалар, плиталар, деворлар ва фундамент плитасини яратиш.",
            "Кесимлар бикрлик номидан («CLM - 700x700», «SLB - 200») ёки бикрлик параметрларидан (b×h, t) олинади. Ҳар кесим учун юкланган колонна/балка оиласидан «LIRA bxh» тури яратилади. Ёрдамчи элементлар (АЖТ, фиктив, стержень аналоги, қозиқлар) ўтказиб юборилади.");
        // Uses the same icon file as the LiraModel button, so both buttons show the same image.
        Add(panel, asm, "LiraRevit", "LIRA →\nRevit", "PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.LiraRevitCommand", "ico_lira_revit.png",
            "ЛИРА-САПР ҳисоб натижаларидан (универсал CSV экспорт) колонна, балка, девор, плита ва фундаментни арматуралаш: LIRA элементлари Revit элементларига координата бўйича мосланади, талаб (AU/AS/ASW) бўйича диаметр, сон ва қадам танланади.",
            "Натижалар жадвалида ҳар элемент учун LIRA талаби ва арматура таклифи кўрсатилади. Арматуралаш PelraRel модуллари орқали бажарилади (ўз созламалари ва ҳужжатлари билан); LIRA фақат кучайтиради — модул созламаси етарли бўлса ўзгармайди.");
        Add(panel, asm, "LiraAlign", "ЛИРА\nбоғлаш", "PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.LiraAlignCommand", "ico_lira_align.png",
            "ЛИРА координаталарини Revit'га боғлаш: икки назорат нуқтаси (кўчириш, бурилиш, масштаб) ёки Revit умумий координаталари (Survey).",
            "ЛИРА планида A ва B нуқталари танланади, Revit'да уларга мос нуқталар кўрсатилади. Тасдиқлашдан олдин назорат тўри кўринишда вақтинча кўрсатилади (модель ўзгармайди), мослаш фоизи ва мос келмаган элементлар чиқади. Трансформация лойиҳа ичида сақланади ва барча ЛИРА буйруқларида автоматик қўлланади; назорат нуқталари файлда бўлса қайта боғлаш талаб қилинмайди.");
        Add(panel, asm, "LiraZones", "Плита\nзоналари", "PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Zonalar.LiraZoneCommand", "ico_lira_zones.png",
            "LIRA натижасидан плита учун XD/YD/XU/YU қатламлари бўйича фондан ортиқ талаб зоналарини автоматик аниқлаш ва қўшимча арматурани фон стерженлари орасига қўйиш.",
            "Интерактив ойнада плита плани, LIRA талаби ва зоналар кўринади. Фон (Ø/қадам) моделдан аниқланади ёки қўлда берилади; рухсат этилган Ø ва узунликлар, «Оптимизация ↔ Унификация» созланади; сарф прогнози (кг, кг/м³) ҳисобланади. Зоналарни файлга сақлаш ва қайта юклаш мумкин. Тешик ва контур ҳисобга олинади; қайта ишга туширилса олдинги зоналар алмаштирилади.");
        Add(panel, asm, "LiraWallFloors", "Девор\nқаватлар", "PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Devorlar.LiraWallFloorsCommand", "ico_lira_wall_floors.png",
            "Девор ва пилонларни ЛИРА натижаси бўйича қаватма-қават таҳлил қилиш ва арматуралаш: вертикал/горизонтал As, минимал фоиз, олов бардошлилиги (REI 90/120/180), қаватлар гуруҳи ва масса.",
            "Бир нечта девор танланади (бошқа қаватлардаги устма-уст деворлар автоматик топилади), бир нечта ЛИРА файли — огибающая. Жадвал ва графикда ЛИРА, минимум ва қабул қилинган Ø/қадам кўринади; «Ўзгариш» билан арматура ўзгарадиган қаватни белгилаш мумкин. Арматура «Девор арматуралаш» модули орқали қўйилади; ўзгармаган деворлар қайта арматураланмайди.");
        // From this button on, names and class names use the PELRAREL.Structural namespace instead
        // of the PelraRel prefix used above. The class string must match the command type's full
        // name exactly.
        Add(panel, asm, "PELRAREL.Structural.Calculate", "Колонна\nҳисоби", "PELRAREL.Structural.RevitAdapter.PelrarelShnqColumnFinalCommandV28", "ico_lira_column_calc.png",
            "ШНҚ 2.03.01-24 бўйича колонна ҳисоби: N, Mx, My кучларидан бўйлама арматура танлаш, N–Mx–My текшируви ва арматуралаш.",
            "Кучлар колонна параметрларидан олинади (PELRAREL_N_DESIGN_KN, PELRAREL_MX_DESIGN_KNM, PELRAREL_MY_DESIGN_KNM, PELRAREL_M_LONGTERM_KNM, PELRAREL_L0_M). Танланган колонналар (ёки барчаси) ҳисобланади, ўзгаришлар кўрсатилади; тасдиқлангач арматура «Колонна арматуралаш» модули билан қўйилади. Ўзгармаган колонналар ўтказиб юборилади, қўлда қўйилган арматурага тегилмайди. Дастлабки ҳисоб — ЛИРА-САПР ёки қўл ҳисоби билан солиштиринг.");
        Add(panel, asm, "PELRAREL.Hisob.Balka", "Балка\nҳисоби", "PELRAREL.Structural.Hisob.BalkaHisobiCommand", "ico_calc_balka.png",
            "ШНҚ 2.03.01-24 бўйича балка ҳисоби: пролёт ва таянч моментларидан бўйлама арматура, кўндаланг кучдан хомут қадами; «Балка арматуралаш» модули билан арматуралаш.",
            "Кучлар PELRAREL_BEAM_M_SPAN_KNM, PELRAREL_BEAM_M_SUPPORT_KNM, PELRAREL_BEAM_Q_KN параметрларидан олинади. Бўлмаса — Revit'нинг балкага қўйилган чизиқли/нуқтали юклари (γf билан), хусусий оғирлик ва PELRAREL_BEAM_LOAD_KN_M дан танланган схема бўйича (эркин, узлуксиз, қистирилган) ҳисобланади.");
        Add(panel, asm, "PELRAREL.Hisob.Plita", "Плита\nҳисоби", "PELRAREL.Structural.Hisob.PlitaHisobiCommand", "ico_calc_plita.png",
            "Плита (перекрытие) ҳисоби: X/Y йўналишидаги пролёт ва таянч моментларидан (кН·м/м) пастки ва юқори тўр; «Плита арматуралаш» модули билан арматуралаш.",
            "Моментлар PELRAREL_SLAB_MX/MY_BOTTOM/TOP_KNM_M параметрларидан ёки тайёр талаб PELRAREL_AS_X/Y_BOTTOM/TOP_MM2_M дан (масалан ЛИРА'дан). Минимал арматура текширилади.");
        Add(panel, asm, "PELRAREL.Hisob.Devor", "Девор\nҳисоби", "PELRAREL.Structural.Hisob.DevorHisobiCommand", "ico_calc_devor.png",
            "Девор ҳисоби: 1 м узунликка N ва текисликдан ташқари M дан номарказий сиқилиш (эгилувчанлик билан) — вертикал ва горизонтал арматура; «Девор арматуралаш» модули билан.",
            "Кучлар PELRAREL_WALL_N_KN_M, PELRAREL_WALL_M_KNM_M (ихтиёрий PELRAREL_WALL_L0_M) ёки тайёр талаб PELRAREL_WALL_AS_VERT/HOR_MM2_M параметрларидан.");
        Add(panel, asm, "PELRAREL.Hisob.Fundament", "Фундамент\nҳисоби", "PELRAREL.Structural.Hisob.FundamentHisobiCommand", "ico_calc_fundament.png",
            "Фундамент ҳисоби: грунт босими (R), эгилиш ва тешиб ўтиш текшируви, подошва тўри; алоҳида, тасмасимон ва плитали фундаментлар — PelraRel фундамент модули билан арматуралаш.",
            "Алоҳида фундамент юки PELRAREL_FND_N_KN, PELRAREL_FND_MX/MY_KNM дан, бўш бўлса — устидаги колоннанинг PELRAREL_N/MX/MY_DESIGN параметрларидан. Тасмасимон — PELRAREL_FND_N_KN_M ёки устидаги деворнинг PELRAREL_WALL_N_KN_M. Грунт қаршилиги — PELRAREL_SOIL_R_KPA ёки ойнадаги қиймат.");
        // Its tooltip describes attaching the PELRAREL_ shared parameters that the earlier
        // calculation tooltips name as their force sources.
        Add(panel, asm, "PELRAREL.Structural.Parameters", "Ҳисоб\nпараметрлари", "PELRAREL.Structural.RevitAdapter.PelrarelInstallStructuralParametersCommandV29", "ico_lira_params.png",
            "Ҳисоб учун умумий параметрларни лойиҳага улаш: колонна, балка, плита, девор ва фундаментларга кучлар, арматурага белгилар.",
            "Бир марта бажарилади. Фойдаланувчининг умумий параметрлар файли ўзгармайди — алоҳида PelraRel файли ишлатилади.");
    }

    /// <summary>
    /// Builds one push button from its name, label, assembly path and command class, attaches both
    /// tooltips, and passes the icon file name to RibbonIconHelper.
    /// </summary>
    static void Add(RibbonPanel panel, string asm, string name, string text, string cls, string icon, string tip, string longTip)
    {
        // ToolTip is shown on hover, and LongDescription is shown in the extended tooltip when the
        // hover lasts longer.
        PushButtonData data = new(name, text, asm, cls)
        {
            ToolTip = tip,
            LongDescription = longTip
        };
        // AddItem rejects a name already used in the panel, so calling Register twice on the same
        // panel fails at the first Add. The as cast gives null if the item is not a PushButton.
        PushButton button = panel.AddItem(data) as PushButton;
        RibbonIconHelper.SetIcon(button, icon);
    }
}
