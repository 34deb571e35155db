/*
 * Defines the PELRAREL_KT_ pit parameters as shared parameters with fixed GUIDs, makes sure a
 * Revit document has them bound to Generic Model instances, and writes values to them. Specs is
 * the one list of name, data type and GUID that both IdOf and Ensure read, so parameters are
 * matched by GUID rather than by name. Ensure works through a per-user shared parameter file and
 * then restores the application's previous setting. The Set helpers look parameters up by name and
 * skip any that are missing, read-only or of the wrong storage type.
 */
using System; using System.Collections.Generic; using System.Linq;
using System.IO;
using Autodesk.Revit.DB;
using PelraRel.Core.Utils;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Kotlovan;

/// <summary>KotlovanParams — PELRAREL_KT_* котлован параметрлари ва уларни таъминлаш.</summary>
public static class KotlovanParams
{
    const string P = "PELRAREL_KT_";
    public const string Chuqurlik = P + "CHUQURLIK";   // энг катта чуқурлик
    public const string Qiyalik = P + "QIYALIK";       // откос
    public const string Grunt = P + "GRUNT";           // грунт тури
    public const string Tub = P + "TUB";               // таг юзаси
    public const string Qazish = P + "QAZISH";         // грунт қазиш ҳажми
    public const string Konstr = P + "KONSTR";         // грунт сатҳидан пастдаги конструкция ва тайёрлов ҳажми
    public const string Teskari = P + "TESKARI";       // тескари тўлдириш ҳажми
    public const string Tayyorlov = P + "TAYYORLOV";   // бетон тайёрлов ҳажми
    const string GuidBase = "3a6f1c2e-8d4b-4e7a-9c15-6b2d8e";
    const string Group = "PelraRel_Kotlovan";
    const string FileName = "PelraRel_Kotlovan_SharedParameters.txt";

    sealed class Spec { public string Name; public Guid Guid; public ForgeTypeId Type; public string Desc; }
    static IEnumerable<Spec> Specs() {
        // The counter i restarts at 0 on each enumeration, so a GUID depends only on yield order:
        // Qazish, the fifth entry, gets ++i = 5 and the suffix 4f0005. Reordering or inserting
        // entries would change the GUIDs expected for parameters already in projects.
        int i = 0; Spec s(string n, ForgeTypeId t, string d) => new() { Name = n, Type = t, Guid = new($"{GuidBase}4f{++i:0000}"), Desc = "PelraRel котлован: " + d };
        yield return s(Chuqurlik, SpecTypeId.Length, "энг катта чуқурлик");
        yield return s(Qiyalik, SpecTypeId.String.Text, "откос тиклиги 1:m");
        yield return s(Grunt, SpecTypeId.String.Text, "грунт тури");
        yield return s(Tub, SpecTypeId.Area, "котлован таги юзаси");
        yield return s(Qazish, SpecTypeId.Volume, "грунт қазиш ҳажми");
        yield return s(Konstr, SpecTypeId.Volume, "грунт сатҳидан пастдаги конструкция ва тайёрлов ҳажми");
        yield return s(Teskari, SpecTypeId.Volume, "тескари тўлдириш ҳажми");
        yield return s(Tayyorlov, SpecTypeId.Volume, "моделланмаган бетон тайёрлов ҳажми (конструкциялар остида)");
    }

    /// <summary>
    /// This is the same GUID that the fifth Specs entry produces, written out in full.
    /// </summary>
    internal static Guid QazishGuid => new("3a6f1c2e-8d4b-4e7a-9c15-6b2d8e4f0005");

    public static ElementId IdOf(Document doc, string name)
    {
        // An unknown name and a parameter not yet in doc both give InvalidElementId.
        var s = Specs().FirstOrDefault(x => x.Name == name);
        var p = s != null ? SharedParameterElement.Lookup(doc, s.Guid) : null;
        return p?.Id ?? ElementId.InvalidElementId;
    }

    public static void Ensure(Document doc, List<string> warnings)
    {
        var app = doc.Application;
        var cat = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel);
        // Only specs whose GUID is absent from doc are processed. When all of them exist, the
        // shared parameter file setting is never touched.
        var need = Specs().Where(s => SharedParameterElement.Lookup(doc, s.Guid) == null).ToList();
        if (need.Count == 0) return;
        // The old setting is saved so the finally block can restore it; a null value is restored
        // as an empty string.
        string oldF = app.SharedParametersFilename;
        // This per-user file sits under ApplicationData, apart from any file the user has
        // configured.
        string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "Kotlovan", FileName);
        try
        {
            SharedParamFileUtil.Ensure(f, Group);
            app.SharedParametersFilename = f;
            var df = app.OpenSharedParameterFile() ?? throw new InvalidOperationException("PelraRel параметрлар файлини очиб бўлмади: " + f);
            var grp = df.Groups[Group] ?? df.Groups.Create(Group);
            foreach (var s in need)
            {
                // If one parameter fails, its error goes to warnings and the loop carries on with
                // the rest.
                try
                {
                    // A definition with the same name that already exists in the group is reused,
                    // so its GUID comes from the file and not from the spec.
                    Definition? def = grp.Definitions[s.Name] as ExternalDefinition
                        ?? grp.Definitions.Create(new ExternalDefinitionCreationOptions(s.Name, s.Type) { GUID = s.Guid, Description = s.Desc, Visible = true, UserModifiable = true });
                    var ed = def as ExternalDefinition;
                    var set = app.Create.NewCategorySet(); set.Insert(cat);
                    var binding = app.Create.NewInstanceBinding(set);
                    // The parameter is bound as an instance parameter of Generic Model only. If
                    // Insert reports an existing binding, ReInsert replaces it. Binding changes
                    // need an open transaction on doc.
                    if (!doc.ParameterBindings.Insert(ed, binding, GroupTypeId.Data)) doc.ParameterBindings.ReInsert(ed, binding, GroupTypeId.Data);
                }
                catch (Exception ex) { warnings.Add(s.Name + ": " + ex.Message); }
            }
        }
        finally { try { app.SharedParametersFilename = oldF ?? string.Empty; } catch { } }
    }

    public static void SetDouble(Element? e, string name, double v)
    {
        var p = e?.LookupParameter(name);
        // A null element, a missing or read-only parameter, or storage that is not double is
        // skipped silently. Exceptions from Set are swallowed, and values are in Revit internal
        // units.
        if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return;
        try { p.Set(v); } catch { }
    }
    public static void SetText(Element? e, string name, string v)
    {
        var p = e?.LookupParameter(name);
        if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return;
        // Null text is written as an empty string.
        try { p.Set(v ?? string.Empty); } catch { }
    }

    /// <summary>Конструкция — PelraRel меъёрида: марка + ёнма-ён ADSK нусхалари (DirectShape).</summary>
    public static void SetIdentity(Element e, string mark)
    {
        // The mark is written to both the built-in Mark and ADSK_Марка. Each write is skipped when
        // its parameter is missing or read-only.
        var bm = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
        if (bm != null && !bm.IsReadOnly) try { bm.Set(mark); } catch { }
        SetText(e, "ADSK_Марка", mark);
        SetText(e, "ADSK_Наименование", "Котлован");
        var d = e.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
        if (d != null && !d.IsReadOnly) try { d.Set("PelraRel: котлован"); } catch { }
    }
}
