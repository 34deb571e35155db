/*
 * Describes the three schedule kinds as fixed static instances, each holding its category, the
 * texts for the schedule, legend and sheet, the old parameter prefix, the default mark prefix, the
 * state file name and the size parameters. Setters are private, so the values can be set only by
 * the initializers in this class. The static Current holds the active kind and starts as Door.
 */
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.EshikJadvali;

/// <summary>
/// Жадвал тури: эшиклар, деразалар ёки витражлар. Сервислар жорий турни <see cref="Current"/>
/// дан ўқийди; буйруқ ишни бошлашдан олдин уни танлайди.
/// </summary>
public sealed class JadvalKind
{
    /// <summary>
    /// Door does not set WidthBip or HeightBip, so it keeps the DOOR_WIDTH and DOOR_HEIGHT
    /// defaults.
    /// </summary>
    public static readonly JadvalKind Door = new JadvalKind
    {
        Category = BuiltInCategory.OST_Doors, Plural = "эшиклар", Title = "PelraRel — Эшиклар жадвали",
        ScheduleName = "PelraRel — Спецификация дверей", TitleText = "Спецификация элементов заполнения дверных проемов",
        LegendName = "PelraRel — Развертка дверей", SheetName = "Спецификация дверей", NoSection = "Двери",
        ParamPrefix = "PELRAREL_ESHIK_", DefaultPrefix = "ДВ-", StateFile = "EshikJadvali.txt",
    };

    public static readonly JadvalKind Window = new JadvalKind
    {
        Category = BuiltInCategory.OST_Windows, Plural = "деразалар", Title = "PelraRel — Деразалар жадвали",
        ScheduleName = "PelraRel — Спецификация окон", TitleText = "Спецификация элементов заполнения оконных проемов",
        LegendName = "PelraRel — Развертка окон", SheetName = "Спецификация окон", NoSection = "Окна",
        ParamPrefix = "PELRAREL_DERAZA_", DefaultPrefix = "ОК-", StateFile = "DerazaJadvali.txt",
        WidthBip = BuiltInParameter.WINDOW_WIDTH, HeightBip = BuiltInParameter.WINDOW_HEIGHT,
    };

    /// <summary>
    /// Curtain walls use the wall category, with IsCurtain set; width is the wall's curve length
    /// and height is its user height.
    /// </summary>
    public static readonly JadvalKind Curtain = new JadvalKind
    {
        Category = BuiltInCategory.OST_Walls, IsCurtain = true, Plural = "витражлар", Title = "PelraRel — Витражлар жадвали",
        ScheduleName = "PelraRel — Спецификация витражей", TitleText = "Спецификация витражей",
        LegendName = "PelraRel — Развертка витражей", SheetName = "Спецификация витражей", NoSection = "Витражи",
        ParamPrefix = "PELRAREL_VITRAJ_", DefaultPrefix = "ВТ-", StateFile = "VitrajJadvali.txt",
        WidthBip = BuiltInParameter.CURVE_ELEM_LENGTH, HeightBip = BuiltInParameter.WALL_USER_HEIGHT_PARAM,
    };

    /// <summary>Жорий тур; буйруқ ёки агент уни ишдан олдин ўрнатади.</summary>
    public static JadvalKind Current { get; set; } = Door;

    /// <summary>
    /// The Revit category the kind's elements belong to.
    /// </summary>
    public BuiltInCategory Category { get; private set; }
    public bool IsCurtain { get; private set; }
    public string Plural { get; private set; } = string.Empty;
    public string Title { get; private set; } = string.Empty;
    public string ScheduleName { get; private set; } = string.Empty;
    public string TitleText { get; private set; } = string.Empty;
    public string LegendName { get; private set; } = string.Empty;
    public string SheetName { get; private set; } = string.Empty;
    /// <summary>«Описание» бўш элементлар тушадиган бўлим номи.</summary>
    public string NoSection { get; private set; } = string.Empty;
    /// <summary>Эски ёрдамчи умумий параметрлар префикси.</summary>
    public string ParamPrefix { get; private set; } = string.Empty;
    /// <summary>Автоматик марка префикси (сақланган созлама бўлмаса).</summary>
    public string DefaultPrefix { get; private set; } = string.Empty;
    /// <summary>Созламалар сақланадиган файл номи.</summary>
    public string StateFile { get; private set; } = string.Empty;
    /// <summary>
    /// The defaults suit doors; Window and Curtain replace both size parameters.
    /// </summary>
    public BuiltInParameter WidthBip { get; private set; } = BuiltInParameter.DOOR_WIDTH;
    public BuiltInParameter HeightBip { get; private set; } = BuiltInParameter.DOOR_HEIGHT;

    /// <summary>
    /// A kind is shown by its plural word, e.g. in lists or string joins.
    /// </summary>
    public override string ToString() => Plural;
}
