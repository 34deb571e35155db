/*
 * Holds one rebar specification row: group, position, steel, diameter, count, length and mass.
 */
using System.Globalization;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

/// <summary>Строка спецификации арматуры.</summary>
public sealed class RebarSpecRow
{
    public string? Group, Pos, Steel;
    public int DiameterMm;
    public int Count;
    public double LengthMm;
    public double MassKg;
    /// <summary>
    /// Length is printed rounded when positive, otherwise the " п.м" marker is printed.
    /// </summary>
    public override string ToString() => $"{Pos}: Ø{DiameterMm} {Steel}" + (LengthMm > 0 ? $" L={LengthMm.ToString("0", CultureInfo.InvariantCulture)}" : " п.м") + " × " + Count.ToString();
}
