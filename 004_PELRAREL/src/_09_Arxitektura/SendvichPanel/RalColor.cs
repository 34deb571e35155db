/*
 * Holds a RAL colour with its prefixed code, a display name and red, green and blue bytes parsed
 * from a hex string.
 */
using System.Globalization;

namespace PelraRel._09_Arxitektura.SendvichPanel;

/// <summary>RAL ранги: код, номи ва RGB қийматлари.</summary>
public sealed class RalColor
{
    /// <summary>«RAL 9006» кўринишидаги код.</summary>
    public string Code { get; private set; }

    public string Name { get; private set; }

    public byte R { get; private set; }

    public byte G { get; private set; }

    public byte B { get; private set; }

    /// <summary>
    /// hex must hold at least six hex digits with no leading '#', read in pairs, so "FF8000" gives
    /// R=255, G=128, B=0.
    /// </summary>
    internal RalColor(string code, string hex, string name)
    {
        Code = "RAL " + code;
        Name = name;
        R = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
        G = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
        B = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
    }

    public override string ToString() => Code + " — " + Name;
}
