/*
 * Places steel plate family instances for a truss in a Revit document and sizes them from plate
 * data given in millimetres. The constructor picks the plate family type once. Place then converts
 * truss-plane coordinates to model feet and chooses an insertion direction and sketch plane for
 * each plate kind. It writes length, width, thickness, rotation and corner cut parameters through
 * tolerant setters that skip parameters that are absent, read-only or of the wrong storage type,
 * and it reports missing parameters as text in the shared notes list instead of throwing. Place
 * creates elements and sketch planes, so it must run inside an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._11_Metall;

internal sealed class FermaPlates
{
    /// <summary>
    /// Find checks these in order, so an earlier entry wins whenever several of these families are
    /// loaded.
    /// </summary>
    internal static readonly string[] Families =
    {
        "ADSK_Лист_Прокат_ГОСТ 19903-2015_v4",
        "ADSK_Лист_Прокат_ГОСТ 19903-2015_v3",
        "ADSK_Лист_Прокат_ГОСТ 19903-2015_v2",
        "ADSK_Лист_Прокат_ГОСТ 19903-2015",
        "ADSK_ОбобщеннаяМодель_Лист_Прокат_ГОСТ 19903-2015",
    };

    /// <summary>
    /// Revit stores lengths in feet, so every millimetre value is divided by 304.8 before it is set
    /// and multiplied back in the debug output.
    /// </summary>
    private const double MmPerFt = 304.8;
    private readonly Document _doc;
    private readonly List<string> _notes;
    /// <summary>
    /// Set on the first Place so that Dump runs once per FermaPlates object; each new object
    /// overwrites the same debug file.
    /// </summary>
    private bool _dumped;
    public FamilySymbol Symbol { get; private set; }

    /// <summary>
    /// Horizontal sketch planes cached by height in tenths of a millimetre, so plates at the same
    /// elevation reuse one plane instead of creating a new one each time.
    /// </summary>
    private readonly Dictionary<long, SketchPlane> _planes = new Dictionary<long, SketchPlane>();

    public FermaPlates(Document doc, List<string> notes)
    {
        _doc = doc;
        _notes = notes;
        Symbol = Find(doc);
    }

    /// <summary>
    /// Returns the first type of the earliest family in Families that is loaded. If none is loaded,
    /// it falls back to any family whose name contains the shared name fragment and none of the
    /// three excluded words. It returns null when nothing matches, and Place then does nothing.
    /// </summary>
    public static FamilySymbol Find(Document doc)
    {
        var all = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
        foreach (var name in Families)
        {
            var s = all.FirstOrDefault(x => x.FamilyName == name);
            if (s != null) return s;
        }

        return all.FirstOrDefault(x => x.FamilyName.IndexOf("Лист_Прокат", StringComparison.OrdinalIgnoreCase) >= 0
                                       && x.FamilyName.IndexOf("Условный", StringComparison.OrdinalIgnoreCase) < 0
                                       && x.FamilyName.IndexOf("Вложенный", StringComparison.OrdinalIgnoreCase) < 0
                                       && x.FamilyName.IndexOf("переменного", StringComparison.OrdinalIgnoreCase) < 0);
    }

    public FamilyInstance Place(FermaPlate pl, XYZ origin, XYZ u, Level level)
    {
        if (Symbol == null) return null;
        // An inactive type cannot be used to create instances, and regeneration makes the
        // activation take effect before placement.
        if (!Symbol.IsActive)
        {
            Symbol.Activate();
            _doc.Regenerate();
        }

        // Horizontal direction across the truss plane, perpendicular to the chord direction u;
        // plates are offset or centred along it.
        var axis = u.CrossProduct(XYZ.BasisZ).Normalize();

        // Maps a point given in millimetres in the truss plane (x along u, z up) to model
        // coordinates; for example, x = 1500 and z = 0 gives origin plus u times about 4.921 ft.
        XYZ At(double x, double z) => origin + u * (x / MmPerFt) + XYZ.BasisZ * (z / MmPerFt);

        FamilyInstance fi;
        switch (pl.Kind)
        {
            case FermaPlateKind.Flange:
            {
                // The start point is moved back by half the plate length along axis, so a 300 mm
                // flange ends up centred on the truss plane, with 150 mm on each side.
                var p = At(pl.X0, pl.Z0) - axis * (pl.Length / 2.0 / MmPerFt);
                fi = _doc.Create.NewFamilyInstance(p, Symbol, axis, PlaneAt(p.Z), StructuralType.NonStructural);
                Size(fi, pl);
                Vertical(fi);
                break;
            }
            case FermaPlateKind.Pad:
            {
                var p = At(pl.X0, pl.Z0);
                var dir = (u * pl.DirX + XYZ.BasisZ * pl.DirZ).Normalize();
                // A purely horizontal direction can use the shared horizontal plane, but a sloped
                // one needs its own plane that contains both axis and dir.
                if (Math.Abs(pl.DirZ) < 1e-6)
                    fi = _doc.Create.NewFamilyInstance(p, Symbol, dir, PlaneAt(p.Z), StructuralType.NonStructural);
                else
                {
                    var n = axis.CrossProduct(dir).Normalize();
                    // The normal is flipped to point upward so that the plane's orientation does
                    // not depend on whether dir slopes up or down.
                    if (n.Z < 0) n = n.Negate();
                    var sp = SketchPlane.Create(_doc, Plane.CreateByNormalAndOrigin(n, p));
                    fi = _doc.Create.NewFamilyInstance(p, Symbol, dir, sp, StructuralType.NonStructural);
                }
                Size(fi, pl);
                break;
            }
            case FermaPlateKind.Spacer:
            {
                // N shifts the plate sideways off the truss plane along axis.
                var p = At(pl.X0, pl.Z0) + axis * (pl.N / MmPerFt);
                var dir = (u * pl.DirX + XYZ.BasisZ * pl.DirZ).Normalize();
                if (Math.Abs(pl.DirZ) < 1e-6)
                {
                    fi = _doc.Create.NewFamilyInstance(p, Symbol, dir, PlaneAt(p.Z), StructuralType.NonStructural);
                    Size(fi, pl);
                    Vertical(fi);
                }
                else
                {
                    // Sloped spacers lie in a plane whose normal is axis, which makes it parallel
                    // to the truss plane.
                    var sp = SketchPlane.Create(_doc, Plane.CreateByNormalAndOrigin(axis, p));
                    fi = _doc.Create.NewFamilyInstance(p, Symbol, dir, sp, StructuralType.NonStructural);
                    Size(fi, pl);
                }
                break;
            }
            default:
            {
                var p = At(pl.X0, pl.Z0) + axis * (pl.N / MmPerFt);
                // Other kinds are laid along u, turned upright and given corner cuts.
                fi = _doc.Create.NewFamilyInstance(p, Symbol, u, PlaneAt(p.Z), StructuralType.NonStructural);
                Size(fi, pl);
                Vertical(fi);
                Cuts(fi, pl);
                break;
            }
        }

        if (!_dumped)
        {
            _dumped = true;
            Dump(fi);
        }

        return fi;
    }

    private void Size(FamilyInstance fi, FermaPlate pl)
    {
        // The non-short-circuit & makes all three setters run even when an earlier one fails, so a
        // partly matching family still gets every size it can take.
        bool ok = SetFirst(fi, LengthNames, pl.Length) & SetFirst(fi, WidthNames, pl.Width) & SetFirst(fi, ThickNames, pl.Thickness);
        if (!ok)
            _notes.Add("«" + Symbol.FamilyName + "»: пластина ўлчам параметрлари (узунлик/эни/қалинлик) тўлиқ топилмади — Ferma_debug.txt га қаранг.");
    }

    private static void Vertical(FamilyInstance fi)
    {
        // Sets the section rotation to π/2 radians (90°) to stand the plate upright; the step is
        // skipped silently if the family has no writable double parameter of this name.
        var p = fi.LookupParameter("Угол поворота сечения");
        if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
            p.Set(Math.PI / 2.0);
    }

    private void Cuts(FamilyInstance fi, FermaPlate pl)
    {
        // All four corner flags are cleared first so that only the cuts listed in pl end up
        // enabled.
        for (int i = 1; i <= 4; i++)
            SetInt(fi, "Угловой вырез_" + i, 0);

        foreach (var cut in pl.Cuts)
        {
            var flag = fi.LookupParameter("Угловой вырез_" + cut.Index);
            // A missing flag is taken to mean the family has no corner cut parameters, so one note
            // is added and the remaining cuts are skipped.
            if (flag == null)
            {
                _notes.Add("«" + Symbol.FamilyName + "»да «Угловой вырез» параметрлари йўқ — фасонкалар тўғри тўртбурчак бўлиб қолди.");
                break;
            }

            SetInt(fi, "Угловой вырез_" + cut.Index, 1);
            SetMm(fi, "Угол " + cut.Index + "_Сторона 1", cut.Side1);
            SetMm(fi, "Угол " + cut.Index + "_Сторона 2", cut.Side2);
        }
    }

    private SketchPlane PlaneAt(double zFt)
    {
        // The key rounds the height to 0.1 mm; for example, zFt = 1.0 gives 304.8 mm and key 3048,
        // so heights within about 0.05 mm share a plane.
        var key = (long)Math.Round(zFt * MmPerFt * 10);
        if (!_planes.TryGetValue(key, out var sp))
        {
            sp = SketchPlane.Create(_doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, zFt)));
            _planes[key] = sp;
        }

        return sp;
    }

    private static readonly string[] LengthNames = { "ADSK_Размер_Длина", "Длина", "L", "Длина листа" };
    private static readonly string[] WidthNames = { "b", "ADSK_Размер_Ширина", "Ширина", "B", "Ширина листа" };
    private static readonly string[] ThickNames = { "a", "ADSK_Размер_Толщина", "Толщина", "t", "Толщина листа" };

    /// <summary>
    /// Tries the names in list order and writes the value, converted to feet, into the first
    /// writable double parameter it finds; for example, 300 mm becomes about 0.984 ft. Returns
    /// false if no name matches.
    /// </summary>
    private static bool SetFirst(Element e, string[] names, double mm)
    {
        foreach (var n in names)
        {
            var p = e.LookupParameter(n);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
            {
                p.Set(mm / MmPerFt);
                return true;
            }
        }

        return false;
    }

    private static void SetMm(Element e, string name, double mm)
    {
        var p = e.LookupParameter(name);
        if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
            p.Set(mm / MmPerFt);
    }

    /// <summary>
    /// Accepts integer or double storage so that flags modelled either way get set; other storage
    /// types are ignored.
    /// </summary>
    private static void SetInt(Element e, string name, int v)
    {
        var p = e.LookupParameter(name);
        if (p == null || p.IsReadOnly) return;
        if (p.StorageType == StorageType.Integer)
            p.Set(v);
        else if (p.StorageType == StorageType.Double)
            p.Set((double)v);
    }

    /* ------------- диагностика: пластининг тан шаблони ва унинг барча параметрлари ------------- */
    private void Dump(FamilyInstance fi)
    {
        // Any failure here is swallowed so that diagnostics never abort plate placement.
        try
        {
            // Regenerating first lets the transform and bounding box reflect the sizes just set.
            _doc.Regenerate();
            var sb = new StringBuilder();
            sb.AppendLine("Family: " + Symbol.FamilyName + " : " + Symbol.Name + "  category: " + (fi.Category != null ? fi.Category.Name : "?"));
            var t = fi.GetTransform();
            sb.AppendLine("Origin " + V(t.Origin) + " X " + V(t.BasisX) + " Y " + V(t.BasisY) + " Z " + V(t.BasisZ));
            var bb = fi.get_BoundingBox(null);
            if (bb != null) sb.AppendLine("BBox " + V(bb.Min) + " - " + V(bb.Max));
            sb.AppendLine("-- instance");
            foreach (Parameter p in fi.Parameters) sb.AppendLine(Line(p));
            sb.AppendLine("-- type");
            foreach (Parameter p in Symbol.Parameters) sb.AppendLine(Line(p));
            // The file is written under the user's application data folder; the folder is created
            // if missing, and the file is replaced each time.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "Ferma_debug.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Converts feet back to millimetres using the invariant culture, so the debug file always uses
    /// dot decimals.
    /// </summary>
    private static string V(XYZ v) => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.###},{1:0.###},{2:0.###})", v.X * MmPerFt, v.Y * MmPerFt, v.Z * MmPerFt);

    /// <summary>
    /// Formats one parameter as its name, storage type, read-only flag and value. Doubles show the
    /// raw internal value plus Revit's display string, and any read error gives "?".
    /// </summary>
    private static string Line(Parameter p)
    {
        string v;
        try
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    v = p.AsString();
                    break;
                case StorageType.Double:
                    v = p.AsDouble().ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + " | " + p.AsValueString();
                    break;
                case StorageType.Integer:
                    v = p.AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);
                    break;
                default:
                    v = p.AsValueString();
                    break;
            }
        }
        catch
        {
            v = "?";
        }

        return p.Definition.Name + " [" + p.StorageType + (p.IsReadOnly ? ",RO" : "") + "] = " + v;
    }
}
