/*
 * Stores steel connection data in Revit Extensible Storage and finds connection parts again. The
 * main DirectShape of a connection carries an entity with kind, primary and secondary element ids
 * and serialized settings. Every part shares the connection GUID, either in its DirectShape
 * ApplicationDataId or in a small proxy-schema entity on a family instance. Read, FromPart and All
 * rebuild records from that data, and Parts collects all elements that share one GUID.
 */
namespace PelraRel._11_Metall;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

internal static class SteelStorage
{
    private const string SchemaName = "PelraRel_MetallConnection";
    /// <summary>
    /// The schemas are looked up by these GUIDs. A registered schema can't change its fields, so
    /// the field list below must stay as it is under the same GUID.
    /// </summary>
    private static readonly Guid SchemaGuid = new Guid("6f1c0b3e-2a5d-4c8e-9b1f-3d7a5e2c4b91");
    private static readonly Guid ProxyGuid = new Guid("2b8e5d4a-7c1f-4e9a-8d3b-6a5f1c2e9d07");

    private static Schema GetSchema(bool create)
    {
        Schema schema = Schema.Lookup(SchemaGuid);
        // With create false, a document that never saved a connection yields null, and callers
        // treat that as having no records.
        if (schema != null || !create)
            return schema;

        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField("ConnectionId", typeof(string));
        builder.AddSimpleField("Kind", typeof(int));
        builder.AddSimpleField("Primary", typeof(ElementId));
        builder.AddSimpleField("Secondary", typeof(ElementId));
        builder.AddSimpleField("Settings", typeof(string));
        builder.AddSimpleField("Version", typeof(int));
        // Finish registers the schema, which makes later Schema.Lookup calls return it.
        return builder.Finish();
    }

    public static void Save(Element main, SteelConnectionRecord r)
    {
        // Creates the connection schema on first use, which is why Save must run inside an open
        // transaction, like any entity write.
        var e = new Entity(GetSchema(true));
        e.Set("ConnectionId", r.Id.ToString());
        e.Set("Kind", (int)r.Kind);
        // Null ids are stored as InvalidElementId because an entity field can't hold null.
        e.Set("Primary", r.PrimaryId ?? ElementId.InvalidElementId);
        e.Set("Secondary", r.SecondaryId ?? ElementId.InvalidElementId);
        e.Set("Settings", r.Settings != null ? r.Settings.Serialize() : string.Empty);
        // Version is always written as 1.
        e.Set("Version", 1);
        // SetEntity replaces any earlier entity of this schema on the element, so saving again
        // overwrites the record.
        main.SetEntity(e);
    }

    public static SteelConnectionRecord Read(Element main)
    {
        Schema s = GetSchema(false);
        if (s == null || main == null)
            return null;
        Entity e = main.GetEntity(s);
        if (e == null || !e.IsValid())
            return null;
        // An entity without a parseable GUID is treated as not being a connection record.
        if (!Guid.TryParse(e.Get<string>("ConnectionId"), out Guid id))
            return null;

        // The stored int is cast back to the enum without a range check.
        SteelConnectionKind kind = (SteelConnectionKind)e.Get<int>("Kind");
        var r = new SteelConnectionRecord
        {
            Id = id,
            Kind = kind,
            PrimaryId = e.Get<ElementId>("Primary"),
            SecondaryId = e.Get<ElementId>("Secondary"),
            Settings = SteelConnectionSettings.Parse(e.Get<string>("Settings"), kind),
            MainPartId = main.Id
        };
        // PartIds lists every DirectShape and proxy that shares the GUID, including the main
        // element itself.
        r.PartIds.AddRange(Parts(main.Document, id).Select(x => x.Id));
        return r;
    }

    private static Schema ProxySchema(bool create)
    {
        Schema schema = Schema.Lookup(ProxyGuid);
        if (schema != null || !create)
            return schema;
        var builder = new SchemaBuilder(ProxyGuid);
        builder.SetSchemaName("PelraRel_MetallKmProxy");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField("ConnectionId", typeof(string));
        return builder.Finish();
    }

    public static void LinkProxy(Element e, Guid id)
    {
        // Creates the proxy schema on first use and overwrites any earlier link on the element.
        var ent = new Entity(ProxySchema(true));
        ent.Set("ConnectionId", id.ToString());
        e.SetEntity(ent);
    }

    public static List<Element> AllProxies(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType()
            .Where(SteelKm.IsProxy).ToList();

    private static string ProxyOf(Element e)
    {
        Schema s = ProxySchema(false);
        if (s == null)
            return null;
        Entity ent = e.GetEntity(s);
        return ent != null && ent.IsValid() ? ent.Get<string>("ConnectionId") : null;
    }

    /// <summary>
    /// A DirectShape is a part when it has this app's ApplicationId. A family instance is a part
    /// only when it carries the proxy entity.
    /// </summary>
    public static bool IsPart(Element e) =>
        e is DirectShape ds ? ds.ApplicationId == SteelShapeWriter.AppId
        : e is FamilyInstance && ProxyOf(e) != null;

    public static List<DirectShape> AllParts(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
            .Where(d => d.ApplicationId == SteelShapeWriter.AppId).ToList();

    public static List<Element> LinkedInstances(Document doc) =>
        ProxySchema(false) == null ? new List<Element>() :
        new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType()
            .Where(e => ProxyOf(e) != null).ToList();

    public static List<Element> Parts(Document doc, Guid id)
    {
        string key = id.ToString();
        // DirectShapes match on ApplicationDataId and proxies match on the stored GUID string,
        // both compared with the GUID's default string form.
        var result = AllParts(doc).Where(d => d.ApplicationDataId == key).Cast<Element>().ToList();
        result.AddRange(LinkedInstances(doc).Where(p => ProxyOf(p) == key));
        return result;
    }

    public static SteelConnectionRecord FromPart(Element part)
    {
        // A proxy family instance resolves to its stored GUID. Other elements resolve to null, so
        // null is returned.
        string id = part is DirectShape ds && ds.ApplicationId == SteelShapeWriter.AppId ? ds.ApplicationDataId
                  : part is FamilyInstance ? ProxyOf(part) : null;
        if (id == null || !Guid.TryParse(id, out Guid guid))
            return null;
        // Only DirectShape parts are tried, and the first one that holds a readable connection
        // entity is returned as the main record.
        foreach (DirectShape d in Parts(part.Document, guid).OfType<DirectShape>())
        {
            SteelConnectionRecord r = Read(d);
            if (r != null)
                return r;
        }
        return null;
    }

    public static List<SteelConnectionRecord> All(Document doc)
    {
        Schema s = GetSchema(false);
        var result = new List<SteelConnectionRecord>();
        if (s == null)
            return result;
        // Only shapes carrying the connection entity become records, so a connection with several
        // parts appears once, through its main element.
        foreach (DirectShape d in AllParts(doc))
        {
            Entity e = d.GetEntity(s);
            if (e != null && e.IsValid())
            {
                SteelConnectionRecord r = Read(d);
                if (r != null)
                    result.Add(r);
            }
        }
        return result;
    }

    public static string Key(SteelConnectionKind kind, ElementId a, ElementId b)
    {
        // The key is order-independent, so swapping a and b gives the same key. For example, kind
        // 3 with ids 100 and 50 gives "3|50|100", and a null id counts as -1.
        long x = a != null ? a.Value : -1, y = b != null ? b.Value : -1;
        return ((int)kind) + "|" + Math.Min(x, y) + "|" + Math.Max(x, y);
    }
}
