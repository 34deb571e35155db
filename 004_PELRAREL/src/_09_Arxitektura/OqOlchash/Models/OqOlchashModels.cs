using Autodesk.Revit.UI;

namespace PelraRel._09_Arxitektura.OqOlchash.Models;

// Ўқлар панелидаги ўлчам тури — ComboBox'да кўрсатиш учун
public sealed class DimTypeOption
{
    /// <summary>
    /// Text the combo box shows for this option, since ToString returns it.
    /// </summary>
    public string Name { get; set; }
    public object Tag { get; set; }
    public override string ToString() => Name;
}

/// <summary>
/// Settings the dialog returns. It creates them only on OK.
/// </summary>
public sealed class OqOlchashSettings
{
    public bool Chain { get; set; }             // Оралиқ ўлчамлар (o'qdan o'qqacha zanjir)
    public bool Overall { get; set; }           // Умумий ўлчам (биринчи-охирги)
    /// <summary>
    /// Starts true so that a plan, which has no axis checkbox, still dimensions its axes.
    /// </summary>
    public bool Grids { get; set; } = true;     // Оси (кесим/фасад)
    public bool Levels { get; set; }            // Уровни (отметкалар орасидаги баландликлар, тик занжир)
    public OqSide Side { get; set; }
    /// <summary>
    /// Offset and gap are paper millimetres, not model units.
    /// </summary>
    public double OffsetMm { get; set; }        // Ўқ учидан масофа, қоғоз мм
    public double GapMm { get; set; }           // Занжирлар орасидаги масофа
    public DimTypeOption DimType { get; set; }
}
