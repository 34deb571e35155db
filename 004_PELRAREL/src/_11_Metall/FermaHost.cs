/*
 * Defines a fixed set of shared parameters for truss members in Revit and keeps per-element truss
 * metadata in extensible storage. FermaParams builds fifteen parameter specs with GUIDs that are
 * the same on every run, binds them as instance parameters to structural framing plus any extra
 * categories, and offers setters and a reader that ignore unusable parameters. FermaStore writes
 * one entity per element holding a truss id, role code, serialized settings and a placement
 * string, reads it back, and collects every element that carries a given truss id.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Forms = System.Windows.Forms;
namespace PelraRel._11_Metall
{
    internal static class FermaParams
    {
        private const string P = "PELRAREL_FR_";
        public const string Marka = P + "MARKA", Element = P + "ELEMENT", Tartib = P + "TARTIB", Poz = P + "POZ",
            Uzunlik = P + "UZUNLIK", Massa1m = P + "MASSA_1M", MassaDona = P + "MASSA_DONA", Massa = P + "MASSA",
            PozN = P + "POZ_N", Sechenie = P + "SECHENIE", Stal = P + "STAL", ProfilNomi = P + "PROFIL", Razmer = P + "RAZMER",
            MassaT = P + "MASSA_T", MassaT2 = P + "MASSA_T2";
        /// <summary>
        /// Each spec GUID is this 30-character prefix plus "6a" and a four-digit counter, giving
        /// the 36 characters of a full GUID.
        /// </summary>
        private const string GuidBase = "7c2e9a41-5b3d-4f8e-a6c1-2d9f0e";
        private const string Group = "PelraRel_Ferma";
        private const string FileName = "PelraRel_Ferma_SharedParameters.txt";
        private sealed class Spec { public string Name; public Guid Guid; public ForgeTypeId Type; public string Desc; }
        private static IEnumerable<Spec> Specs()
        {
            int i = 0;
            // The counter restarts at zero on every call to Specs(), so each spec always gets the
            // same GUID: Marka ends in 0001 and MassaT2 in 0015. Reordering or inserting specs
            // would change the GUIDs of every spec after that point.
            Func<string, ForgeTypeId, string, Spec> s = (n, t, d) => new Spec { Name = n, Type = t, Desc = "PelraRel ферма: " + d, Guid = new Guid(GuidBase + "6a" + (++i).ToString("0000")) };
            yield return s(Marka, SpecTypeId.String.Text, "ферма маркаси");
            yield return s(Element, SpecTypeId.String.Text, "элемент (ВП, НП, Р, С)");
            yield return s(Tartib, SpecTypeId.Int.Integer, "гуруҳ тартиби");
            yield return s(Poz, SpecTypeId.String.Text, "позиция");
            yield return s(Uzunlik, SpecTypeId.Length, "стержень узунлиги");
            yield return s(Massa1m, SpecTypeId.Number, "1 п.м. массаси, кг");
            yield return s(MassaDona, SpecTypeId.Number, "1 дона массаси, кг");
            yield return s(Massa, SpecTypeId.Number, "масса, кг");
            yield return s(PozN, SpecTypeId.Int.Integer, "позиция (сон)");
            yield return s(Sechenie, SpecTypeId.String.Text, "кесим");
            yield return s(Stal, SpecTypeId.String.Text, "пўлат маркаси");
            yield return s(ProfilNomi, SpecTypeId.String.Text, "профиль номи, ГОСТ");
            yield return s(Razmer, SpecTypeId.String.Text, "профиль ўлчами");
            yield return s(MassaT, SpecTypeId.Number, "масса, т");
            yield return s(MassaT2, SpecTypeId.Number, "умумий масса, т");
        }
        /// <summary>
        /// Returns InvalidElementId when the name is not one of the specs or its shared parameter
        /// does not exist in the document yet.
        /// </summary>
        public static ElementId IdOf(Document doc, string name)
        {
            Spec sp = Specs().FirstOrDefault(x => x.Name == name);
            SharedParameterElement spe = sp != null ? SharedParameterElement.Lookup(doc, sp.Guid) : null;
            return spe != null ? spe.Id : ElementId.InvalidElementId;
        }
        /// <summary>
        /// Works in two phases: it first widens existing bindings so they cover the required
        /// categories, then creates and binds the specs whose GUIDs are not yet in the document.
        /// Per-parameter failures are added to warnings instead of stopping the loop.
        /// </summary>
        public static void Ensure(Document doc, List<string> warnings, IEnumerable<Category> extra = null)
        {
            Autodesk.Revit.ApplicationServices.Application app = doc.Application;
            List<Category> cats = new List<Category>();
            Category st = Category.GetCategory(doc, BuiltInCategory.OST_StructuralFraming);
            cats.Add(st);
            // Extra categories are deduplicated by Id and skipped if they cannot take bound
            // parameters.
            if (extra != null) foreach (Category c in extra) if (c != null && cats.All(x => x.Id != c.Id) && c.AllowsBoundParameters) cats.Add(c);

            var bound = new Dictionary<string, KeyValuePair<Definition, ElementBinding>>();
            Autodesk.Revit.DB.DefinitionBindingMapIterator de = doc.ParameterBindings.ForwardIterator();
            while (de.MoveNext())
            {
                Definition d = de.Key; if (d == null) continue;
                // Only bindings whose name carries the PelraRel_FR prefix are kept; a later
                // binding with the same name overwrites an earlier one.
                if (d.Name.StartsWith(P, StringComparison.Ordinal)) bound[d.Name] = new KeyValuePair<Definition, ElementBinding>(d, de.Current as ElementBinding);
            }
            foreach (Spec spec in Specs())
            {
                KeyValuePair<Definition, ElementBinding> ex;
                // Specs that are unbound, or whose binding is not an ElementBinding, are left for
                // the second phase.
                if (!bound.TryGetValue(spec.Name, out ex) || ex.Value == null) continue;
                CategorySet cur = ex.Value.Categories;
                // Skips the rebind when the current binding already includes every required
                // category.
                if (cats.All(c => cur.Contains(c))) continue;
                try
                {
                    CategorySet cs = app.Create.NewCategorySet();
                    // The new set is the union of the current and required categories, so
                    // categories bound elsewhere are kept. ReInsert then replaces the binding with
                    // an instance binding under the Data group.
                    foreach (Category c in cur) cs.Insert(c);
                    foreach (Category c in cats) if (!cs.Contains(c)) cs.Insert(c);
                    doc.ParameterBindings.ReInsert(ex.Key, app.Create.NewInstanceBinding(cs), GroupTypeId.Data);
                }
                catch (Exception ex2) { warnings.Add(spec.Name + ": " + ex2.Message); }
            }

            // A spec counts as missing by its GUID, not its name, so a parameter with the same
            // name but a different GUID does not satisfy it.
            List<Spec> missing = Specs().Where(s => SharedParameterElement.Lookup(doc, s.Guid) == null).ToList();
            if (missing.Count == 0) return;
            // The user's shared-parameter file path is swapped for this tool's own file and
            // restored in the finally block, or set to empty if it was null.
            string orig = app.SharedParametersFilename;
            string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "Ferma", FileName);
            try
            {
                PelraRel.Core.Utils.SharedParamFileUtil.Ensure(path, Group);
                app.SharedParametersFilename = path;
                DefinitionFile sp = app.OpenSharedParameterFile() ?? throw new InvalidOperationException("PelraRel параметрлар файлини очиб бўлмади: " + path);
                // Reuses the group if the file already has it.
                DefinitionGroup grp = sp.Groups[Group] ?? sp.Groups.Create(Group);
                foreach (Spec spec in missing)
                {
                    try
                    {
                        // Reuses a definition already in the file under this name, and creates one
                        // with the spec's GUID only when there is none.
                        ExternalDefinition def = grp.Definitions[spec.Name] as ExternalDefinition;
                        if (def == null) def = grp.Definitions.Create(new ExternalDefinitionCreationOptions(spec.Name, spec.Type) { GUID = spec.Guid, Description = spec.Desc, Visible = true, UserModifiable = true }) as ExternalDefinition;
                        CategorySet cs = app.Create.NewCategorySet();
                        foreach (Category c in cats) cs.Insert(c);
                        InstanceBinding ib = app.Create.NewInstanceBinding(cs);
                        // Insert returns false when the definition is already bound, and ReInsert
                        // then replaces that binding.
                        if (!doc.ParameterBindings.Insert(def, ib, GroupTypeId.Data)) doc.ParameterBindings.ReInsert(def, ib, GroupTypeId.Data);
                    }
                    catch (Exception e) { warnings.Add(spec.Name + ": " + e.Message); }
                }
            }
            finally { try { app.SharedParametersFilename = orig ?? string.Empty; } catch { } }
        }
        /// <summary>
        /// Each setter quietly does nothing when the element or parameter is missing, the parameter
        /// is read-only, or the storage type does not fit, and it swallows errors from Set. A null
        /// text value is stored as an empty string.
        /// </summary>
        public static void SetText(Element e, string name, string v) { Parameter p = e == null ? null : e.LookupParameter(name); if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return; try { p.Set(v ?? string.Empty); } catch { } }
        public static void SetNumber(Element e, string name, double v) { Parameter p = e == null ? null : e.LookupParameter(name); if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return; try { p.Set(v); } catch { } }
        /// <summary>
        /// Adapts to the storage type: 5 is written as integer 5, as double 5.0, or as the
        /// invariant string "5".
        /// </summary>
        public static void SetInt(Element e, string name, int v) { Parameter p = e == null ? null : e.LookupParameter(name); if (p == null || p.IsReadOnly) return; try { if (p.StorageType == StorageType.Integer) p.Set(v); else if (p.StorageType == StorageType.Double) p.Set((double)v); else if (p.StorageType == StorageType.String) p.Set(v.ToString(System.Globalization.CultureInfo.InvariantCulture)); } catch { } }
        /// <summary>
        /// Text parameters return their raw string and others their formatted display value. The
        /// result is null when the parameter is absent.
        /// </summary>
        public static string Text(Element e, string name) { Parameter p = e == null ? null : e.LookupParameter(name); if (p == null) return null; return p.StorageType == StorageType.String ? p.AsString() : p.AsValueString(); }
    }

    internal static class FermaStore
    {
        private static readonly Guid SchemaGuid = new Guid("B4E1C7D2-3A95-4F06-8E2B-7C1D9A5F3E68");
        /// <summary>
        /// Reuses the registered schema or builds one with four public string fields. Save calls
        /// this method, so the first save registers the schema.
        /// </summary>
        private static Schema GetSchema()
        {
            Schema s = Schema.Lookup(SchemaGuid);
            if (s != null) return s;
            SchemaBuilder b = new SchemaBuilder(SchemaGuid);
            b.SetSchemaName("PelraRelFerma");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.SetDocumentation("PelraRel: металл ферма — ферма ID, элемент вазифаси, созламалар ва жойлашув.");
            b.AddSimpleField("FermaId", typeof(string));
            b.AddSimpleField("Role", typeof(string));
            b.AddSimpleField("Settings", typeof(string));
            b.AddSimpleField("Placement", typeof(string));
            return b.Finish();
        }
        /// <summary>
        /// LevelId stays invalid, and Origin and Direction stay null, when the stored placement is
        /// missing or short.
        /// </summary>
        public sealed class Record { public string FermaId, Role; public FermaSettings Settings; public XYZ Origin, Direction; public ElementId LevelId = ElementId.InvalidElementId; }
        public static void Save(Element e, string fermaId, FermaRole role, FermaSettings s, XYZ origin, XYZ dir, ElementId levelId) { Save(e, fermaId, FermaMember.Code(role), s, origin, dir, levelId); }
        public static void Save(Element e, string fermaId, string role, FermaSettings s, XYZ origin, XYZ dir, ElementId levelId)
        {
            try
            {
                Entity ent = new Entity(GetSchema());
                ent.Set("FermaId", fermaId);
                ent.Set("Role", role);
                ent.Set("Settings", s.Serialize());
                // Placement is seven semicolon-separated fields: six coordinates in round-trip "R"
                // format with invariant culture, then the level id. For example, origin (1,2,0),
                // direction (1,0,0) and level 311 give "1;2;0;1;0;0;311".
                ent.Set("Placement", string.Join(";", new[] { origin.X, origin.Y, origin.Z, dir.X, dir.Y, dir.Z }.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture))) + ";" + levelId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Replaces any earlier entity of this schema on the element. If any step throws,
                // nothing is saved and no error is reported.
                e.SetEntity(ent);
            }
            catch { }
        }
        public static Record Read(Element e)
        {
            try
            {
                // Uses Lookup rather than GetSchema, so reading never registers the schema.
                Schema sch = Schema.Lookup(SchemaGuid);
                if (sch == null || e == null) return null;
                Entity ent = e.GetEntity(sch);
                if (ent == null || !ent.IsValid()) return null;
                Record r = new Record { FermaId = ent.Get<string>("FermaId"), Role = ent.Get<string>("Role"), Settings = FermaSettings.Parse(ent.Get<string>("Settings")) };
                string[] p = (ent.Get<string>("Placement") ?? "").Split(';');
                // A coordinate that fails to parse throws, and the catch then discards the whole
                // record. An unparsable level id only leaves LevelId invalid.
                if (p.Length >= 7)
                {
                    double[] v = p.Take(6).Select(t => double.Parse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    r.Origin = new XYZ(v[0], v[1], v[2]); r.Direction = new XYZ(v[3], v[4], v[5]);
                    long lv; if (long.TryParse(p[6], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out lv)) r.LevelId = new ElementId(lv);
                }
                // A record without a truss id is treated as absent.
                return string.IsNullOrEmpty(r.FermaId) ? null : r;
            }
            catch { return null; }
        }
        public static List<Element> Members(Document doc, string fermaId)
        {
            List<Element> list = new List<Element>();
            try
            {
                if (Schema.Lookup(SchemaGuid) == null) return list;
                // The storage filter narrows the search to non-type elements that carry an entity
                // of this schema. Ids are then compared by exact string equality.
                foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(new ExtensibleStorageFilter(SchemaGuid)))
                {
                    Record r = Read(e);
                    if (r != null && r.FermaId == fermaId) list.Add(e);
                }
            }
            catch { }
            // If an exception occurs partway through, the elements found before it are still
            // returned.
            return list;
        }
    }
}
