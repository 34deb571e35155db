using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace PelraRel._09_Arxitektura.Kvartira.Models;

/// <summary>
/// Хона тоифаси. Квартирага МОП ва нотурар хоналар кирмайди; ёзги хоналар (лоджия, балкон,
/// терраса, веранда) умумий майдонга коэффициент билан қўшилади.
/// </summary>
public enum XonaToifa
{
    Yashash,
    Yordamchi,
    Lodjiya,
    Balkon,
    Terrasa,
    Veranda,
    Mop,
    Notarar
}

/// <summary>Тоифа номи (PELRAREL_XONA_TURI/TOIFA қийматлари) ва майдон коэффициенти (ШНҚ 2.08.01).</summary>
public static class XonaToifaInfo
{
    public static string Name(XonaToifa t) => t switch
    {
        XonaToifa.Yashash => "Жилое",
        XonaToifa.Yordamchi => "Подсобное",
        XonaToifa.Lodjiya => "Лоджия",
        XonaToifa.Balkon => "Балкон",
        XonaToifa.Terrasa => "Терраса",
        XonaToifa.Veranda => "Веранда",
        XonaToifa.Mop => "МОП",
        _ => "Нежилое",
    };

    /// <summary>Лоджия 0,5; балкон ва терраса 0,3; қолганлари 1.</summary>
    public static double Koef(XonaToifa t) => t switch
    {
        XonaToifa.Lodjiya => 0.5,
        XonaToifa.Balkon or XonaToifa.Terrasa => 0.3,
        _ => 1.0,
    };

    /// <summary>Ёзги хона: квартира майдонига кирмайди, умумий майдонга коэффициент билан.</summary>
    public static bool IsSummer(XonaToifa t) =>
        t == XonaToifa.Lodjiya || t == XonaToifa.Balkon || t == XonaToifa.Terrasa || t == XonaToifa.Veranda;
}

/// <summary>
/// Хона тури: аввал PELRAREL_XONA_TURI (қўлда) қиймати, бўлмаса хона номидаги сўзлар бўйича;
/// ҳеч бири тўғри келмаса — ёрдамчи хона.
/// </summary>
public static class XonaClassifier
{
    static readonly (XonaToifa Toifa, string[] Words)[] ByName =
    {
        (XonaToifa.Lodjiya, new[] { "лодж", "lodj" }),
        (XonaToifa.Balkon, new[] { "балкон", "balkon" }),
        (XonaToifa.Terrasa, new[] { "террас", "terras" }),
        (XonaToifa.Veranda, new[] { "веранд", "veranda" }),
        (XonaToifa.Mop, new[] { "моп", "лестни", "зинапоя", "лифт", "тамбур", "вестибюл", "холл", "мусор", "межквартир", "общий коридор", "умумий коридор", "электрощит", "колясоч" }),
        (XonaToifa.Notarar, new[] { "нежил", "нотурар", "офис", "магазин", "техническ", "венткамер", "насосн", "тепловой пункт", "паркинг", "автостоян" }),
        (XonaToifa.Yashash, new[] { "жилая", "жилое", "комната", "спальн", "гостин", "детская", "яшаш", "хона", "ётоқ", "меҳмонхона" }),
    };

    public static XonaToifa Classify(Room r)
    {
        string manual = Services.KvartiraParams.GetText(r, Services.KvartiraParams.XonaTuri).Trim();
        if (manual.Length > 0)
            foreach (XonaToifa t in Enum.GetValues(typeof(XonaToifa)))
                if (string.Equals(XonaToifaInfo.Name(t), manual, StringComparison.OrdinalIgnoreCase)) return t;
        return ClassifyName(r.Name);
    }

    public static XonaToifa ClassifyName(string name)
    {
        string n = (name ?? string.Empty).ToLowerInvariant();
        foreach (var (toifa, words) in ByName)
            if (words.Any(w => n.Contains(w))) return toifa;
        return XonaToifa.Yordamchi;
    }
}

/// <summary>Бир хона: тоифаси, майдони (м²), қавати, маркази ва мавжуд квартира рақами.</summary>
public sealed class XonaInfo
{
    public Room Room { get; set; }
    public XonaToifa Toifa { get; set; }
    public double AreaM2 { get; set; }
    public Level Level { get; set; }
    public XYZ Center { get; set; }
    public string ExistingNumber { get; set; } = string.Empty;

    /// <summary>Коэффициент билан майдон, м².</summary>
    public double AreaK => Math.Round(AreaM2 * XonaToifaInfo.Koef(Toifa), 2);
}

/// <summary>Бир квартира: хоналари ва улардан ҳисобланган кўрсаткичлар (м²).</summary>
public sealed class KvartiraInfo
{
    public string Number { get; set; } = string.Empty;
    public List<XonaInfo> Rooms { get; set; } = new List<XonaInfo>();
    public Level Level { get; set; }

    public int RoomCount => Rooms.Count(r => r.Toifa == XonaToifa.Yashash);
    public string Type => RoomCount + "К";
    public double Living => Math.Round(Rooms.Where(r => r.Toifa == XonaToifa.Yashash).Sum(r => r.AreaM2), 2);
    public double Area => Math.Round(Rooms.Where(r => !XonaToifaInfo.IsSummer(r.Toifa)).Sum(r => r.AreaM2), 2);
    public double Total => Math.Round(Rooms.Sum(r => r.AreaK), 2);

    /// <summary>Хоналар марказларининг ўртачаси (маркази йўқ хоналар ҳисобга олинмайди).</summary>
    public XYZ Center
    {
        get
        {
            var pts = Rooms.Where(r => r.Center != null).Select(r => r.Center).ToList();
            if (pts.Count == 0) return XYZ.Zero;
            return new XYZ(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
        }
    }
}

/// <summary>Квартирография режими (KvartiraSettings.Rejim).</summary>
public enum KvartiraRejim
{
    Avto,
    Mavjud,
    Tanlangan
}
