/*
 * Holds the settings of a truss and can dump its built geometry for debugging. FermaSettings keeps
 * the user's choices and stores them through SimpleStateFile. ToInput turns them into a
 * FermaInput. Serialize and Parse copy the properties listed in Keys to and from an escaped
 * key=value&key=value string, and Clone is built on that pair. FermaDebug writes the edges of the
 * given elements to a text file, but only when a flag file holds the word "on".
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Forms;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using MSTransactionStatus = Autodesk.Revit.DB.TransactionStatus;

namespace PelraRel._11_Metall;

internal static class FermaDebug
{
    /// <summary>
    /// Writes one "E id tag a b c" line for each tessellated edge segment of every solid. The
    /// coordinates are in millimetres, relative to origin: distance along u, height, and distance
    /// across u in plan. Every error is swallowed, so a debug failure can never break the caller.
    /// </summary>
    public static void Geometry(Document doc, IList<ElementId> ids, XYZ origin, XYZ u)
    {
        try
        {
            string dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel");
            string on = System.IO.Path.Combine(dir, "ferma_debug.on");
            // The dump is switched off unless ferma_debug.on exists and its trimmed text is
            // exactly "on".
            if (!System.IO.File.Exists(on) || System.IO.File.ReadAllText(on).Trim() != "on") return;
            // Regenerating first makes sure that elements created in the same transaction already
            // have geometry to read.
            doc.Regenerate();
            // This is the horizontal direction perpendicular to u, used as the third output axis.
            XYZ n = u.CrossProduct(XYZ.BasisZ).Normalize();
            var sb = new System.Text.StringBuilder();
            Func<XYZ, string> f = p =>
            {
                XYZ r = p - origin;
                // Internal units are feet, and 304.8 converts them to millimetres. For example,
                // 1.5 ft along u prints as 457.2.
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} {1:0.#} {2:0.#}",
                    r.DotProduct(u) * 304.8, r.Z * 304.8, r.DotProduct(n) * 304.8);
            };
            foreach (ElementId id in ids)
            {
                Element e = doc.GetElement(id);
                if (e == null) continue;
                // Framing members are tagged F, parts are tagged P, and anything else, including
                // elements without a category, is tagged ?.
                string tag = e.Category != null && e.Category.Id.Value == (long)BuiltInCategory.OST_StructuralFraming
                    ? "F" : (e.Category != null && e.Category.Id.Value == (long)BuiltInCategory.OST_Parts ? "P" : "?");
                GeometryElement ge = e.get_Geometry(new Options
                { DetailLevel = ViewDetailLevel.Fine });
                if (ge == null) continue;
                foreach (Solid s in Solids(ge))
                    foreach (Edge ed in s.Edges)
                    {
                        IList<XYZ> pts = ed.Tessellate();
                        // A polyline of k points gives k−1 segment lines.
                        for (int i = 0; i + 1 < pts.Count; i++)
                            sb.AppendLine("E " + id.Value + " " + tag + " " + f(pts[i]) + " " + f(pts[i + 1]));
                    }
            }
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "Ferma_geom.txt"), sb.ToString());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Recurses into family instances through GetInstanceGeometry, so the points come out in model
    /// coordinates. Solids with a volume of 1e-9 or less are dropped as empty.
    /// </summary>
    private static IEnumerable<Solid> Solids(GeometryElement ge)
    {
        foreach (GeometryObject o in ge)
        {
            if (o is Solid s && s.Volume > 1e-9) yield return s;
            else if (o is GeometryInstance gi)
                foreach (Solid x in Solids(gi.GetInstanceGeometry()))
                    yield return x;
        }
    }
}

/// <summary>
/// Параметры фермы.
/// </summary>
public sealed class FermaSettings
{
    /// <summary>
    /// This is the order and the set of properties that Serialize writes and that Clone therefore
    /// copies.
    /// </summary>
    private static readonly string[] Keys =
    {
        "Mark", "Shape", "Lattice", "SpanMm", "SupportHeightMm", "RidgeHeightMm", "Panels",
        "SplitChords", "TopProfile", "BottomProfile", "DiagonalProfile", "PostProfile",
        "LevelName", "OffsetMm", "Count", "StepMm", "CreateDrawing", "NodePlates", "GussetT",
        "Spacers",
        "SupportFlange", "SteelGrade", "SteelGost", "SupportDiagonalProfile", "Hollow",
        "SeriesMark",
    };

    public string Mark { get; set; } = "Ф-1";
    public FermaShape Shape { get; set; }
    public FermaLattice Lattice { get; set; } = FermaLattice.WarrenPosts;
    public double SpanMm { get; set; } = 18000;
    public double SupportHeightMm { get; set; } = 2250;
    public double RidgeHeightMm { get; set; } = 3150;
    public int Panels { get; set; } = 6;
    public bool SplitChords { get; set; }
    public string TopProfile { get; set; } = "";
    public string BottomProfile { get; set; } = "";
    public string DiagonalProfile { get; set; } = "";
    public string PostProfile { get; set; } = "";
    public string SupportDiagonalProfile { get; set; } = "";
    public bool Hollow { get; set; }
    public string SeriesMark { get; set; } = "";
    public bool SpanFromPoints { get; set; }
    public string LevelName { get; set; } = "";
    public double OffsetMm { get; set; }
    public int Count { get; set; } = 1;
    public double StepMm { get; set; } = 6000;
    public bool CreateDrawing { get; set; } = true;
    public bool NodePlates { get; set; } = true;
    public double GussetT { get; set; }
    public bool Spacers { get; set; } = true;
    public bool SupportFlange { get; set; } = true;
    public string SteelGrade { get; set; } = "С255";
    public string SteelGost { get; set; } = "ГОСТ 27772-2015";

    public FermaInput ToInput()
    {
        // The hollow variant applies only when a series mark is also given. With Hollow set but
        // SeriesMark empty, the regular layout is used.
        bool hollow = Hollow && !string.IsNullOrEmpty(SeriesMark);
        return new FermaInput
        {
            Shape = Shape,
            Lattice = Lattice,
            SpanMm = SpanMm,
            SupportHeightMm = Shape == FermaShape.Triangle ? 0 : SupportHeightMm,
            RidgeHeightMm = Shape == FermaShape.Flat ? SupportHeightMm : RidgeHeightMm,
            Panels = Panels,
            SplitChords = SplitChords,
            SupportPosts = !hollow,
            RidgePost = !hollow || Lattice != FermaLattice.KingPost,
            BottomChordExtMm = hollow ? 0 : -1,
            SupportDiagonalUp = !hollow,
            SupportAtBottom = !hollow,
        };
    }

    /// <summary>
    /// Any role other than the two chords and the post falls back to DiagonalProfile.
    /// </summary>
    public string ProfileOf(FermaRole r) => r switch
    {
        FermaRole.TopChord => TopProfile,
        FermaRole.BottomChord => BottomProfile,
        FermaRole.Post => PostProfile,
        _ => DiagonalProfile,
    };

    public FermaSettings Clone()
    {
        // A round trip through the string format. If Parse returns null, a default instance is
        // used instead.
        return Parse(Serialize()) ?? new FermaSettings();
    }

    private static string PathOf()
        => Core.Utils.SimpleStateFile.PathOf("Metall_Ferma.txt");

    public static FermaSettings Load()
    {
        try
        {
            // A failed or empty load falls back to the defaults shown on the properties.
            var loaded = Core.Utils.SimpleStateFile.Load<FermaSettings>(PathOf());
            if (loaded != null) return loaded;
        }
        catch
        {
        }

        return new FermaSettings();
    }

    public void Save()
    {
        try
        {
            Core.Utils.SimpleStateFile.Save(this, PathOf());
        }
        catch
        {
        }
    }

    public string Serialize()
    {
        var pairs = new List<string>();
        foreach (string k in Keys)
        {
            object v = typeof(FermaSettings).GetProperty(k).GetValue(this, null);
            // Doubles use "R" so they parse back to the same value. Enums skip the IFormattable
            // branch and are written by name, which Enum.Parse reads back.
            string s = v is double d ? d.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                : v is IFormattable f && !(v is Enum)
                    ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture)
                    : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            // Escaping keeps any '&' or '=' inside a value, and non-ASCII text such as the mark,
            // from breaking the pair format.
            pairs.Add(k + "=" + Uri.EscapeDataString(s ?? string.Empty));
        }

        return string.Join("&", pairs);
    }

    public static FermaSettings Parse(string text)
    {
        // Null or empty text gives null rather than defaults, and Clone relies on this.
        if (string.IsNullOrEmpty(text)) return null;
        var s = new FermaSettings();
        foreach (string part in text.Split('&'))
        {
            int eq = part.IndexOf('=');
            // Parts with no '=' or with an empty key are ignored.
            if (eq <= 0) continue;
            string key = part.Substring(0, eq);
            string val = Uri.UnescapeDataString(part.Substring(eq + 1));
            var pi = typeof(FermaSettings).GetProperty(key);
            // Unknown keys are skipped, so strings from other settings sets still parse.
            if (pi == null || !pi.CanWrite) continue;
            try
            {
                Type t = pi.PropertyType;
                object o;
                if (t == typeof(string)) o = val;
                else if (t == typeof(double))
                    o = double.Parse(val, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture);
                else if (t == typeof(int))
                    o = int.Parse(val, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture);
                else if (t == typeof(bool)) o = bool.Parse(val);
                else if (t.IsEnum) o = Enum.Parse(t, val);
                else continue;
                // A value that fails to parse leaves that property at its default and does not
                // stop the remaining keys.
                pi.SetValue(s, o, null);
            }
            catch
            {
            }
        }

        return s;
    }
}
