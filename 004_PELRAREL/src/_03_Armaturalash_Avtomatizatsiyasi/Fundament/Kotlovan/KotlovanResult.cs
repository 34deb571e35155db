using System; using System.Collections.Generic; using Autodesk.Revit.DB;
namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Kotlovan;

public class KotlovanResult
{
    public DirectShape? Shape;
    public DirectShape? GroundShape;
    public string? Mark;
    public double ZGround;             // грунт сатҳи
    public double ZForSlope;
    public double GroundLo, GroundHi;
    public KotlovanTerrain? Terrain;   // грунт сиртнинг танланган аппроксимацияси
    public double TerrainFallback;     // унинг ташқарисида — шу сатҳ
    public List<PitPart> Parts = new();        // барча бўлаклар — асосий + ҳар бир ёнлама
    public double ZeroZ;               // ±0 — белгилар шунга нисбатан
    /// <summary>
    /// Without Terrain, the flat ZGround is used. Where the terrain returns NaN (outside its
    /// surface), TerrainFallback is used.
    /// </summary>
    public double GroundAt(double x, double y) { if (Terrain == null) return ZGround; double d = Terrain.Z(x, y); return double.IsNaN(d) ? TerrainFallback : d; }
    /// <summary>
    /// Converts internal feet relative to ZeroZ into metres with three decimals and a comma
    /// separator. Example: 1 ft above ZeroZ gives 0.3048, shown as "+0,305". Values rounding to
    /// zero print "±0,000" without a sign.
    /// </summary>
    public string Elev(double z) { double mm = Math.Round((z - ZeroZ) * 304.8 / 1000.0, 3); if (Math.Abs(mm) < 5e-4) return "±0,000"; string a = Math.Abs(mm).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ','); return (mm > 0 ? "+" : "-") + a; }
    /// <summary>
    /// Excludes side parts (IsSub), leaving only the main parts.
    /// </summary>
    public IEnumerable<PitPart> MainParts => System.Linq.Enumerable.Where(Parts, p => !p.IsSub);   // ёнлама бўлакларсиз
    public List<Solid> Solids = new();
    public List<Solid> ShapeSolids = new();
    // Миқдорлар
    public double VolumeExcavation;   // грунт қазиш ҳажми
    public double VolumeStructures;   // грунт сатҳидан пастдаги конструкция ва тайёрлов ҳажми
    /// <summary>
    /// Kept separately, although VolumeStructures already includes the blinding.
    /// </summary>
    public double VolumePrep;         // тайёрлов алоҳида
    public double VolumeBackfill;     // тескари тўлдириш ҳажми
    public double BottomArea;         // таг юзаси
    public double MaxDepth;            // энг катта чуқурлик
    public List<List<XYZ>> Brovka = new();   // бровканинг 3D контурлари
    public string SlopeText = string.Empty;   // "1:0,50"
    public string GroundSourceText = string.Empty;
    public List<string> Warnings = new();
}
