/*
 * Declares the names of ten apartment and room shared parameters, binds any the document lacks to
 * the Rooms category, and offers tolerant helpers for reading and writing their values. Ensure
 * first finds which specs have no binding by name. It then points the application at a per-user
 * shared parameter file, creates or reuses definitions in one group, binds each as an instance
 * parameter, and restores the previous file path. The Set helpers look a parameter up by name and
 * write according to its storage type, doing nothing when it is absent, read-only or throws.
 * GetText returns an empty string in those cases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.Kvartira.Services;

/// <summary>
/// Квартира ва хоналар учун умумий параметрлар: уларни Rooms категориясига
/// улаш ҳамда қийматларни ўқиш/ёзиш ёрдамчилари.
/// </summary>
public static class KvartiraParams
{
    /// <summary>
    /// Apartment-level names. They serve as the shared definition names and as the lookup keys for
    /// LookupParameter, so each must match its entry in Specs.
    /// </summary>
    public const string KvNomer = "PELRAREL_KV_NOMER";
    public const string KvTuri = "PELRAREL_KV_TURI";
    public const string KvXonalar = "PELRAREL_KV_XONALAR";
    public const string KvYashash = "PELRAREL_KV_YASHASH";
    public const string KvMaydon = "PELRAREL_KV_MAYDON";
    public const string KvUmumiy = "PELRAREL_KV_UMUMIY";

    /// <summary>
    /// Room-level names, used in the same two ways as the apartment names.
    /// </summary>
    public const string XonaToifa = "PELRAREL_XONA_TOIFA";
    public const string XonaTuri = "PELRAREL_XONA_TURI";
    public const string XonaKoef = "PELRAREL_XONA_KOEF";
    public const string XonaMaydonK = "PELRAREL_XONA_MAYDON_K";

    /// <summary>
    /// One row per parameter: the name, a Kind that SpecOf maps to a Revit data type, the GUID
    /// given to a newly created definition, and its description.
    /// </summary>
    private sealed class Spec
    {
        public string Name;
        public Kind Kind;
        public Guid Guid;
        public string Desc;
    }

    /// <summary>
    /// Text is also the fallback in SpecOf for any unlisted value.
    /// </summary>
    private enum Kind { Text, Int, Area, Number }

    /// <summary>
    /// The GUID and description apply only when a definition is created; a definition already in
    /// the group under the same name is reused with whatever type and GUID it has.
    /// </summary>
    private static readonly Spec[] Specs =
    {
        new Spec { Name = KvNomer, Kind = Kind.Text, Guid = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7a01"), Desc = "Квартира рақами" },
        new Spec { Name = KvTuri, Kind = Kind.Text, Guid = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7a02"), Desc = "Квартира тури: 1К, 2К …" },
        new Spec { Name = KvXonalar, Kind = Kind.Int, Guid = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7a03"), Desc = "Яшаш хоналари сони" },
        new Spec { Name = KvYashash, Kind = Kind.Area, Guid = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7a04"), Desc = "Квартиранинг яшаш майдони" },
        new Spec { Name = KvMaydon, Kind = Kind.Area, Guid = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7a05"), Desc = "Квартира майдони (ёзги хоналарсиз)" },
        new Spec { Name = KvUmumiy, Kind = Kind.Area, Guid = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7a06"), Desc = "Квартиранинг умумий майдони (ёзги хоналар коэффициент билан)" },

        new Spec { Name = XonaToifa, Kind = Kind.Text, Guid = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7a07"), Desc = "Хона тоифаси (ҳисобланган)" },
        new Spec { Name = XonaTuri, Kind = Kind.Text, Guid = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7a08"), Desc = "Хона тури — қўлда (Жилое, Подсобное, Лоджия, Балкон, Терраса, Веранда, МОП, Нежилое)" },
        new Spec { Name = XonaKoef, Kind = Kind.Number, Guid = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7a09"), Desc = "Майдон коэффициенти" },
        new Spec { Name = XonaMaydonK, Kind = Kind.Area, Guid = new Guid("6b1a3c20-5e1f-4b0a-9a21-0d5f8c1e7a0a"), Desc = "Коэффициент билан майдон" },
    };

    // ===================================================================
    // Регистрация
    // ===================================================================

    /// <summary>Етишмаётган параметрларни Rooms категориясига уланади; яратилган/уланган сони.</summary>
    public static int Ensure(Document doc, List<string> errors)
    {
        var app = doc.Application;
        var cat = Category.GetCategory(doc, BuiltInCategory.OST_Rooms);

        // Bound matches by name only, so a same-named parameter bound to any category counts as
        // present and is not rebound to Rooms.
        var missing = new List<Spec>();
        foreach (var s in Specs)
        {
            if (!Bound(doc, s.Name))
                missing.Add(s);
        }
        // Returns 0 both when nothing is missing and when the Rooms category is unavailable.
        if (missing.Count == 0 || cat == null)
            return 0;

        // The user's shared parameter file setting is changed only for the duration of this
        // method; the finally block puts this value back.
        var prevFile = app.SharedParametersFilename;
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "Arxitektura");
        var txt = Path.Combine(dir, "PelraRel_Kvartira_SharedParameters.txt");

        int created = 0;
        try
        {
            Directory.CreateDirectory(dir);
            Core.Utils.SharedParamFileUtil.Ensure(txt, "PelraRel Kvartira");
            app.SharedParametersFilename = txt;

            // A null result throws out of the outer try, past the per-parameter catch, so the
            // caller receives the exception after finally restores the path.
            var def = app.OpenSharedParameterFile()
                ?? throw new InvalidOperationException("PelraRel параметрлар файлини очиб бўлмади: " + txt);
            var group = def.Groups["PelraRel Kvartira"] ?? def.Groups.Create("PelraRel Kvartira");

            // Each parameter has its own try, so one failure is recorded in errors with its name
            // and the rest are still processed.
            foreach (var s in missing)
            {
                try
                {
                    var ext = group.Definitions[s.Name] as ExternalDefinition;
                    if (ext == null)
                    {
                        var opts = new ExternalDefinitionCreationOptions(s.Name, SpecOf(s.Kind))
                        {
                            GUID = s.Guid,
                            Description = s.Desc,
                            Visible = true,
                            UserModifiable = true,
                        };
                        ext = group.Definitions.Create(opts) as ExternalDefinition;
                    }

                    // Each binding gets a fresh category set containing only Rooms.
                    var cats = app.Create.NewCategorySet();
                    cats.Insert(cat);
                    var binding = app.Create.NewInstanceBinding(cats);
                    // Insert returns false when the definition is already bound, and ReInsert then
                    // replaces that binding. Both outcomes count toward created.
                    if (doc.ParameterBindings.Insert(ext!, binding, GroupTypeId.Data)
                        || doc.ParameterBindings.ReInsert(ext!, binding, GroupTypeId.Data))
                        created++;
                    else
                        errors.Add(s.Name + ": уланмади");
                }
                catch (Exception ex)
                {
                    errors.Add(s.Name + ": " + ex.Message);
                }
            }
        }
        finally
        {
            // A null previous path is restored as an empty string, and a failed restore is
            // swallowed so it cannot hide an exception from the try.
            try { app.SharedParametersFilename = prevFile ?? string.Empty; } catch { }
        }
        // Can be lower than the number of missing specs; the shortfall is explained in errors.
        return created;
    }

    private static ForgeTypeId SpecOf(Kind k) => k switch
    {
        Kind.Int => SpecTypeId.Int.Integer,
        Kind.Area => SpecTypeId.Area,
        Kind.Number => SpecTypeId.Number,
        _ => SpecTypeId.String.Text,
    };

    // ===================================================================
    // Ўқиш/ёзиш ёрдамчилари
    // ===================================================================

    private static bool Bound(Document doc, string name)
    {
        // Walks every binding in the document; the iterator's Key is the bound Definition.
        var it = doc.ParameterBindings.ForwardIterator();
        it.Reset();
        while (it.MoveNext())
        {
            var d = it.Key;
            // Case-insensitive, and it ignores which categories the binding covers.
            if (d != null && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Writes only to String storage, turning null into an empty string; other storage types are
    /// left untouched.
    /// </summary>
    public static void SetText(Element e, string name, string value)
    {
        var p = e.LookupParameter(name);
        if (p == null || p.IsReadOnly) return;
        try
        {
            if (p.StorageType == StorageType.String)
                p.Set(value ?? string.Empty);
        }
        catch { }
    }

    /// <summary>
    /// Double storage receives the raw number with no unit conversion, and String storage receives
    /// the integer's text.
    /// </summary>
    public static void SetInt(Element e, string name, int value)
    {
        var p = e.LookupParameter(name);
        if (p == null || p.IsReadOnly) return;
        try
        {
            if (p.StorageType == StorageType.Integer) p.Set(value);
            else if (p.StorageType == StorageType.Double) p.Set((double)value);
            else if (p.StorageType == StorageType.String) p.Set(value.ToString());
        }
        catch { }
    }

    /// <summary>Майдон м² да берилади; Area турдаги параметр учун ички бирликка айлантирилади.</summary>
    public static void SetArea(Element e, string name, double m2)
    {
        // Area-typed doubles are converted from m² to internal units, so 12.5 becomes about 134.55
        // square feet. Other doubles get the raw value, and strings get "12.50" with a period
        // separator.
        var p = e.LookupParameter(name);
        if (p == null || p.IsReadOnly) return;
        try
        {
            if (p.StorageType == StorageType.Double)
            {
                bool isArea = false;
                // GetDataType can throw for some definitions, and that case is treated as not an
                // area.
                try { isArea = p.Definition.GetDataType() == SpecTypeId.Area; } catch { }
                p.Set(isArea ? UnitUtils.ConvertToInternalUnits(m2, UnitTypeId.SquareMeters) : m2);
            }
            else if (p.StorageType == StorageType.String)
                p.Set(m2.ToString("0.00", CultureInfo.InvariantCulture));
        }
        catch { }
    }

    /// <summary>
    /// No unit conversion is applied. String output keeps up to two decimals, so 0.5 becomes "0.5"
    /// and 1.0 becomes "1".
    /// </summary>
    public static void SetNumber(Element e, string name, double v)
    {
        var p = e.LookupParameter(name);
        if (p == null || p.IsReadOnly) return;
        try
        {
            if (p.StorageType == StorageType.Double) p.Set(v);
            else if (p.StorageType == StorageType.String) p.Set(v.ToString("0.##", CultureInfo.InvariantCulture));
        }
        catch { }
    }

    /// <summary>
    /// Non-string parameters are read with AsValueString, so the text comes out formatted with the
    /// document's units. A missing parameter, no value, null or an exception all yield an empty
    /// string.
    /// </summary>
    public static string GetText(Element e, string name)
    {
        var p = e.LookupParameter(name);
        if (p == null || !p.HasValue) return string.Empty;
        try
        {
            string s = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
            return s ?? string.Empty;
        }
        catch { return string.Empty; }
    }
}
