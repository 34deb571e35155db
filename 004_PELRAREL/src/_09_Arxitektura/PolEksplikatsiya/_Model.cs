/*
 * Plain data holders: a settings object with three flags, a named layer with a number, and a row
 * gathering text fields, layer and room lists, an area and lengths per key.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.PolEksplikatsiya;
public sealed class PolSettings {
    public bool AllLevels { get; set; } = true;
    public bool PerLevel { get; set; }
    public bool IncludeSlab { get; set; } = true;
}

public sealed class PolLayer {
    public string? Name;
    public double Mm;
}

public sealed class PolRow {
    public string? Level, Type, Rooms, Data;
    public List<PolLayer> Layers = [];
    public List<string> RoomNumbers = [];
    public List<ElementId> RoomIds = [];
    public List<string> Existing = [];
    public double Area;
    public bool FromParameter;
    public string? Mark;
    public string? Key;
    public string Plinth = string.Empty;
    /// <summary>
    /// Keys compare ignoring case, so "A" and "a" share one length entry.
    /// </summary>
    public Dictionary<string, double> PlinthLen = new(System.StringComparer.OrdinalIgnoreCase);
}
