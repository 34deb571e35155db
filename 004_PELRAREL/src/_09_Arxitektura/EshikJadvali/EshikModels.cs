/*
 * Holds the data of the door schedule: DoorInfo for one instance with its type, MarkRow for one
 * type row that gathers its doors, and LevelRow for one level. EshikSettings keeps the options,
 * with its maps and lists packed into single strings. In those strings items are separated by "||"
 * and each key is joined to its value by "=>".
 */
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.EshikJadvali;

/// <summary>Битта эшик экземпляри + унинг тури.</summary>
public sealed class DoorInfo
{
    public string Mark = string.Empty;       // ADSK_Марка / Mark
    public string Section = string.Empty;    // Блоклар
    public string Name = string.Empty;       // ADSK_Наименование
    public int WidthMm;
    public int HeightMm;
    public string LevelName = string.Empty;
    public double LevelElevM;
    public double BottomElevM;               // эшик оёғи
    public string WallMaterial = string.Empty;
    public string FireRating = string.Empty;
    public string Column = string.Empty;     // устун.рақами
    public ElementId Id;
    public Element El;
    public ElementType Type;
    /// <summary>
    /// Together with the size and CurtainSig, this forms the type key used when marking.
    /// </summary>
    public ElementId SymbolId;
    public string CurtainSig = string.Empty;
    /// <summary>
    /// Null when El is not a FamilyInstance.
    /// </summary>
    public FamilyInstance Fi => El as FamilyInstance;
}

/// <summary>Бир қатор (тур): тартиб №, Марка, Блоклар, номи, ўлчами, юзаси, эслатма.</summary>
public sealed class MarkRow               // №, қатор рақами
{
    public string Mark;                      // ДВ-1, ДВ-2…
    public string Section;
    public int SectionIndex;
    public int Order;
    public string Name;
    public Dictionary<string, int> Counts = new Dictionary<string, int>();
    /// <summary>
    /// Derived from Doors, not from the sum of Counts.
    /// </summary>
    public int Total => Doors.Count;
    public int WidthMm;
    public int HeightMm;
    public string Gabarit;
    public string Area;
    public string Note;                       // Эслатма
    public List<DoorInfo> Doors = new List<DoorInfo>();
    public List<double> Elevations = new List<double>();
    public string ShowName = string.Empty;
    public string ShowGabarit = string.Empty;
    public string ShowArea = string.Empty;
    public string ShowNote = string.Empty;
}

public sealed class EshikSettings
{
    public bool MakeSchedule { get; set; } = true;
    public bool MakeLegend { get; set; } = true;
    public bool HideInnerBorders { get; set; } = true;
    public bool AutoMark { get; set; } = false;
    public bool GroupBySection { get; set; } = true;
    public bool PlaceOnSheet { get; set; } = true;
    public string MarkParam { get; set; } = "ADSK_Марка";
    public string MarkPrefix { get; set; } = "ДВ-";
    public string SectionParam { get; set; } = "Описание";
    public string NameParam { get; set; } = "ADSK_Наименование";
    public string LevelMap { get; set; } = string.Empty;
    public string SectionOrder { get; set; } = string.Empty;
    public string MaterialMap { get; set; } = string.Empty;

    /// <summary>
    /// Splits on "||" and drops empty pieces, then cuts each piece at its first "=&gt;"; a piece
    /// with no "=&gt;" or starting with it is ignored. Keys are case-insensitive and later ones
    /// overwrite, so "A=&gt;1||b=&gt;2||a=&gt;3" gives A→3 and b→2.
    /// </summary>
    public static Dictionary<string, string> DecodeMap(string s)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(s)) return d;
        foreach (var p in s.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = p.IndexOf("=>", StringComparison.Ordinal);
            if (kv > 0) d[p.Substring(0, kv)] = p.Substring(kv + 2);
        }
        return d;
    }

    /// <summary>
    /// Entries with a null or empty key are dropped, and keys and values pass through Clean first.
    /// </summary>
    public static string EncodeMap(Dictionary<string, string> d) =>
        string.Join("||", d.Where(kv => !string.IsNullOrEmpty(kv.Key))
            .Select(kv => Clean(kv.Key) + "=>" + Clean(kv.Value)));

    /// <summary>
    /// Empty entries are removed, so an empty item written by EncodeList does not come back.
    /// </summary>
    public static List<string> DecodeList(string s) =>
        string.IsNullOrEmpty(s) ? new List<string>() :
        s.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries).ToList();

    public static string EncodeList(IEnumerable<string> l) =>
        string.Join("||", l.Select(Clean));

    /// <summary>
    /// Null becomes empty, "||" becomes "|" and "=&gt;" becomes "=", e.g. "x||y" becomes "x|y".
    /// </summary>
    private static string Clean(string v) =>
        (v ?? string.Empty).Replace("||", "|").Replace("=>", "=");
}

public sealed class LevelRow
{
    public string Name;
    public double ElevM;
    public int DoorCount;
    public string Column;             // устун.рақами
}
