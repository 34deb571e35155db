/*
 * Links the framing elements of a wall opening (posts and lintels) to a door or window insert by
 * storing an "id|role" string in an ExtensibleStorage entity under a fixed schema GUID. Save
 * builds the schema on first use and writes the entity. Has and ByInsert only look the schema up,
 * so they report nothing until it exists. ByInsert groups every tagged element by the id parsed
 * from its string. All methods swallow exceptions and return false or an empty or partial result.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelraRel._11_Metall
{
    // Йиғилган каркас (стойка/перемычка) элементи учун эшик/дераза InsertID'ни
    // сақлайдиған Revit ExtensibleStorage entity.
    internal static class ProyomLinkStore
    {
        private static readonly Guid SchemaGuid = new Guid("6C2F4A19-8E3D-4B57-9A1E-3D5C7B2E9F41");
        private const string Field = "Data"; // "<InsertID>|<role>"

        private static Schema GetSchema()
        {
            // Look up first so the schema is built only when none is registered under this GUID.
            var s = Schema.Lookup(SchemaGuid);
            if (s != null)
            {
                return s;
            }

            var b = new SchemaBuilder(SchemaGuid);
            b.SetSchemaName("PelraRelProyomKarkas");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.SetDocumentation("PelraRel: газоблок проём каркаси (стойка/перемычка) — эшик/дераза ID ва ўрни.");
            b.AddSimpleField(Field, typeof(string));
            return b.Finish();
        }

        public static void Save(Element e, long insertId, string role)
        {
            try
            {
                Entity ent = new Entity(GetSchema());
                // The invariant culture keeps the id free of group separators. For example, id
                // 1234 with role "R" is stored as "1234|R".
                ent.Set(Field, insertId.ToString(CultureInfo.InvariantCulture) + "|" + role);
                // SetEntity replaces any earlier entity of this schema, so each element holds one
                // link. Any exception is ignored and the element stays unchanged.
                e.SetEntity(ent);
            }
            catch
            {
            }
        }

        public static bool Has(Element e)
        {
            try
            {
                Schema s = Schema.Lookup(SchemaGuid);
                // If the schema is missing, no element can carry the entity.
                if (s == null) return false;
                Entity ent = e.GetEntity(s);
                return ent != null && ent.IsValid();
            }
            catch
            {
                return false;
            }
        }

        // InsertID -> шу инсертга боғланган каркас элементлари.
        public static Dictionary<long, List<Element>> ByInsert(Document doc)
        {
            var dict = new Dictionary<long, List<Element>>();
            try
            {
                Schema s = Schema.Lookup(SchemaGuid);
                if (s == null) return dict;
                var col = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(new ExtensibleStorageFilter(SchemaGuid));
                foreach (Element e in col)
                {
                    Entity ent = e.GetEntity(s);
                    string val = ent != null && ent.IsValid() ? ent.Get<string>(Field) : null;
                    if (string.IsNullOrEmpty(val))
                    {
                        continue;
                    }

                    // Only the text before the first '|' is parsed, so the role never affects
                    // grouping.
                    string[] parts = val.Split('|');
                    long id;
                    if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    {
                        continue;
                    }

                    List<Element> list;
                    if (!dict.TryGetValue(id, out list))
                    {
                        // Elements with the same id share one list.
                        dict[id] = list = new List<Element>();
                    }

                    list.Add(e);
                }
            }
            catch
            {
            }

            // If an exception stops the scan partway, the groups built so far are still returned.
            return dict;
        }
    }
}
