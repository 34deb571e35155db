/*
 * Catalogue data for the finishing items (flashings, corners, reveals and support profiles) of a
 * sandwich-panel wall envelope. Each factory method builds a new SpDoborItem. Some items take
 * their sizes from the panel thickness t in mm, while others have fixed sizes. ScrewLength maps a
 * thickness to a fastener length through a step table. SpDoborSettings holds the on/off choices
 * for which item groups to include, and SpQty is one row of a quantity summary.
 */
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.SendvichPanel;

/// <summary>One finishing (flashing) item of the sandwich envelope.</summary>
internal sealed class SpDoborItem
{
    public string Node;      // узел
    public string Code;      // marka raqami
    public string Name;
    /// <summary>
    /// For the flashing items below, DevMm equals LegAMm + LegBMm, so the developed width is the
    /// sum of the two legs.
    /// </summary>
    public double DevMm;     // lentadan kesim
    public double LegAMm;    // asosiy bukilish ko'lami
    public double LegBMm;    // yon bukilish ko'lami
}

/// <summary>
/// Catalogue of the finishing items of the sandwich envelope.
/// </summary>
internal static class SpDobor
{
    public const double SteelKgM2 = 4.91;       // sheet steel mass, kg/m²

    public const double PhgKgM2 = 15.7;          // ПХГ profile mass, kg/m²

    /// <summary>ПХГ-3 — the intermediate panel support.</summary>
    public static SpDoborItem Phg3() => new SpDoborItem
    {
        Node = NodeSub, Code = "ПХГ-3", Name = "Профиль шляпный 55-80-55, h=50 мм (промежуточная опора панели)",
        DevMm = 290, LegAMm = 80, LegBMm = 55,
    };

    /// <summary>ПХГ-2 — the panel joint support.</summary>
    public static SpDoborItem Phg2() => new SpDoborItem
    {
        Node = NodeSub, Code = "ПХГ-2", Name = "Профиль шляпный 55-220-55, h=50 мм (стык панелей)",
        DevMm = 430, LegAMm = 220, LegBMm = 55,
    };

    public const string AppDataId = "PelraRel.SendvichDobor";
    /// <summary>
    /// Node labels are stored in SpDoborItem.Node, and items that share a label (window sill and
    /// window side) share the same node heading.
    /// </summary>
    public const string NodeBase = "Узел 1.3 — Цоколь";
    public const string NodeInner = "Узел 1.4 — Внутренний угол";
    public const string NodeOuter = "Узел 1.5 — Наружный угол";
    public const string NodeTop = "Узел — Верх стены";
    public const string NodeWindow = "Узел 1.8, 1.9 — Оконный проём";
    public const string NodeDoor = "Узел 1.10 — Дверной проём";
    public const string NodeGate = "Узел 1.11 — Воротный проём";
    public const string NodePanels = "Крепление панелей";
    public const string NodeSub = "Узел — Опорный профиль ПХГ (к колонне / ригелю)";

    /// <summary>
    /// Base, Outer and Inner ignore t and return the same sizes for every panel thickness.
    /// </summary>
    public static SpDoborItem Base(double t) => new SpDoborItem
    {
        Node = NodeBase, Code = "ФИ2", Name = "Цокольный отлив",
        DevMm = 250, LegAMm = 60, LegBMm = 190,
    };

    public static SpDoborItem Outer(double t) => new SpDoborItem
    {
        Node = NodeOuter, Code = "ФИ10", Name = "Уголок наружный",
        DevMm = 300, LegAMm = 150, LegBMm = 150,
    };

    public static SpDoborItem Inner(double t) => new SpDoborItem
    {
        Node = NodeInner, Code = "ФИ8", Name = "Уголок внутренний",
        DevMm = 250, LegAMm = 125, LegBMm = 125,
    };

    /// <summary>
    /// With t = 100 this gives LegA 150 + LegB 100 = DevMm 250, so the apron covers the full panel
    /// thickness plus a 50 mm overhang.
    /// </summary>
    public static SpDoborItem Top(double t) => new SpDoborItem
    {
        Node = NodeTop, Code = "ФИ14", Name = "Фартук верха стены",
        DevMm = t + 150, LegAMm = t + 50, LegBMm = 100,
    };

    /// <summary>
    /// LegA equals t, so the reveal spans exactly the panel depth; with t = 80 the result is 80 +
    /// 100 = 180 mm.
    /// </summary>
    public static SpDoborItem WinSide(double t) => new SpDoborItem
    {
        Node = NodeWindow, Code = "ФИ16", Name = "Откос оконный (боковой, верхний)",
        DevMm = t + 100, LegAMm = t, LegBMm = 100,
    };

    public static SpDoborItem WinSill(double t) => new SpDoborItem
    {
        Node = NodeWindow, Code = "ФИ17", Name = "Отлив оконный",
        DevMm = t + 150, LegAMm = t + 100, LegBMm = 50,
    };

    public static SpDoborItem DoorSide(double t) => new SpDoborItem
    {
        Node = NodeDoor, Code = "ФИ18", Name = "Обрамление дверного проёма",
        DevMm = t + 100, LegAMm = t, LegBMm = 100,
    };

    public static SpDoborItem GateSide(double t) => new SpDoborItem
    {
        Node = NodeGate, Code = "ФИ21", Name = "Обрамление воротного проёма",
        DevMm = t + 150, LegAMm = t, LegBMm = 150,
    };

    /// <summary>Self-tapping screw length for a panel thickness, from a step table.</summary>
    public static int ScrewLength(double t)
    {
        // Each row is {maximum thickness, screw length}, and the first row whose threshold plus
        // 0.5 is at least t wins. For example, t = 110 passes 100 and matches the 120 row, giving
        // 160, while t = 100.4 still gives 140.
        int[,] steps = {{50, 105}, {60, 105}, {80, 115}, {100, 140}, {120, 160}, {150, 190}, {170, 240}, {180, 240}, {200, 240}, {250, 315}, {300, 350}};
        for (int i = 0; i < steps.GetLength(0); i++)
            if (t <= steps[i, 0] + 0.5) return steps[i, 1];
        // Thicknesses above 300.5 mm fall through to the longest screw.
        return 350;
    }
}

internal sealed class SpDoborSettings
{
    public RalColor Ral;
    /// <summary>
    /// Every item group is enabled by default.
    /// </summary>
    public bool Base = true;
    public bool Corners = true;
    public bool Top = true;
    public bool Openings = true;
    public bool Fasteners = true;
    public bool Substructure = true;   // PHG-3 / PHG-2 опорные профили к колонне / ригелю
    public bool Drawings = true;
    public bool Redo = true;
}

/// <summary>One quantity row of a summary.</summary>
internal sealed class SpQty
{
    public string Node;
    public string Code;
    public string Name;
    public string Unit;
    public string Note;
    public double Qty;
}
