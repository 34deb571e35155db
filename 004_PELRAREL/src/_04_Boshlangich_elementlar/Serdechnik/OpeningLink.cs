/*
 * Records, on a core or lintel element itself, which door or window opening it belongs to, so the
 * element can follow that opening. OpeningLink holds the link data. OpeningLinkStore writes that
 * data as "key=value" lines into one ExtensibleStorage string field, reads it back leniently, and
 * finds every element that carries the schema. OpeningState captures an opening's current
 * position, wall direction, width and head elevation from its host wall. Storage errors are
 * swallowed: Save writes nothing, Load returns null, and All returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using PelraRel._04_Boshlangich_elementlar.Peremychka;

namespace PelraRel._04_Boshlangich_elementlar.Serdechnik
{
    /// <summary>
    /// Сердечник ёки перемычка қайси эшик/деразага тегишли — яъни у проём
    /// билан бирга силжиши/ўчиши керак. Алоқа элементнинг ўзида сақланади.
    /// </summary>
    internal sealed class OpeningLink
    {
        /// <summary>
        /// These are the two Kind values, stored under key "K". Load copies the stored text back
        /// without checking it, so a record with no "K" line gets an empty Kind rather than Core.
        /// </summary>
        public const string Core = "core";
        public const string Lintel = "lintel";

        public long OpeningId;          // проёмнинг ElementId-си
        /// <summary>
        /// Stored under "S" as an integer; Load parses it as a long and casts it to int.
        /// </summary>
        public int Side;
        public double X, Y, Z;          // проём маркази
        public double Width;            // проём эни
        public double Head;             // проём юқори белгиси
        public long WallId;             // проём турган девор
        public double DirX, DirY;       // проём йўналиши (бирлик вектор)
        public bool Orphan;             // проём топилмаган
        public bool NeedsUpdate;        // проём силжиди — элементни янгилаш керак
        public string Kind = Core;      // Core — сердечник, Lintel — перемычка
        public string OpeningUid = "";  // проёмнинг UniqueId-си
        public string GroupKey = "";
        public OpeningLink() { }
    }

    internal static class OpeningLinkStore
    {
        /// <summary>
        /// The fixed GUID identifies the schema in every document. Changing it would make links
        /// already saved unreadable by Load and invisible to All.
        /// </summary>
        public static readonly System.Guid SchemaGuid =
            new System.Guid("A4E1C7D2-3B95-4F60-8E2A-7C19D05B6F38");
        const string Field = "Data";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Returns the registered schema if Lookup finds one. Otherwise it builds the schema with a
        /// single public string field "Data". Only Save calls this; Load and All use Lookup and
        /// never create the schema.
        /// </summary>
        static Schema GetSchema()
        {
            Schema s = Schema.Lookup(SchemaGuid);
            if (s != null) return s;
            SchemaBuilder b = new SchemaBuilder(SchemaGuid);
            b.SetSchemaName("PelraRelOpeningLink");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.SetDocumentation("PelraRel: сердечник/перемычка қайси эшик/деразага тегишли (проём билан бирга силжиши учун).");
            b.AddSimpleField(Field, typeof(string));
            return b.Finish();
        }

        public static void Save(Element e, OpeningLink l)
        {
            try
            {
                if (e == null || l == null) return;
                StringBuilder sb = new StringBuilder();
                // Newlines in a value become spaces because '\n' ends each record. An '=' inside a
                // value is kept, because Load splits only on the first '='.
                Action<string, string> kv = (k, v) => sb.Append(k).Append('=')
                    .Append((v ?? "").Replace("\n", " ")).Append('\n');
                kv("K", l.Kind);
                kv("U", l.OpeningUid);
                kv("I", l.OpeningId.ToString(Inv));
                kv("S", l.Side.ToString(Inv));
                // The "R" round-trip format with invariant culture parses back to exactly the same
                // double in any locale, e.g. 0.1 is written "0.1", never "0,1".
                kv("X", l.X.ToString("R", Inv));
                kv("Y", l.Y.ToString("R", Inv));
                kv("Z", l.Z.ToString("R", Inv));
                kv("W", l.Width.ToString("R", Inv));
                kv("H", l.Head.ToString("R", Inv));
                kv("WI", l.WallId.ToString(Inv));
                kv("DX", l.DirX.ToString("R", Inv));
                kv("DY", l.DirY.ToString("R", Inv));
                kv("O", l.Orphan ? "1" : "0");
                kv("N", l.NeedsUpdate ? "1" : "0");
                kv("G", l.GroupKey);

                Entity ent = new Entity(GetSchema());
                ent.Set(Field, sb.ToString());
                // SetEntity replaces any earlier entity of this schema on the element. Any failure
                // here lands in the empty catch, so the caller gets no sign that nothing was
                // written.
                e.SetEntity(ent);
            }
            catch { }
        }

        public static OpeningLink Load(Element e)
        {
            try
            {
                if (e == null) return null;
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return null;
                Entity ent = e.GetEntity(schema);
                if (ent == null || !ent.IsValid()) return null;
                string raw = ent.Get<string>(Field);
                if (string.IsNullOrEmpty(raw)) return null;

                Dictionary<string, string> d = new Dictionary<string, string>(System.StringComparer.Ordinal);
                // The trailing empty piece after the last '\n' is skipped, as is any line with no
                // '=' or starting with '=' (i > 0). A repeated key keeps its last value.
                foreach (string line in raw.Split('\n'))
                {
                    int i = line.IndexOf('=');
                    if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1);
                }
                // A missing or unparsable key falls back to "" or 0, so partial records still
                // load; e.g. a record without a "WI" line gives WallId 0.
                Func<string, string> g = k => d.TryGetValue(k, out string v) ? v : "";
                Func<string, double> gd = k => double.TryParse(g(k), NumberStyles.Float, Inv, out double v) ? v : 0;
                Func<string, long> gl = k => long.TryParse(g(k), NumberStyles.Integer, Inv, out long v) ? v : 0;

                return new OpeningLink
                {
                    Kind = g("K"),
                    OpeningUid = g("U"),
                    OpeningId = gl("I"),
                    Side = (int)gl("S"),
                    X = gd("X"), Y = gd("Y"), Z = gd("Z"),
                    Width = gd("W"), Head = gd("H"),
                    WallId = gl("WI"),
                    DirX = gd("DX"), DirY = gd("DY"),
                    Orphan = g("O") == "1",
                    NeedsUpdate = g("N") == "1",
                    GroupKey = g("G"),
                };
            }
            catch { return null; }
        }

        /// <summary>Файл ичидаги барча боғланган сердечник/перемычкалар.</summary>
        public static List<Element> All(Document doc)
        {
            try
            {
                // If the schema is unknown, no element can carry it, so the document is not
                // scanned.
                if (Schema.Lookup(SchemaGuid) == null) return new List<Element>();
                return new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(new ExtensibleStorageFilter(SchemaGuid))
                    .ToElements()
                    .ToList();
            }
            catch { return new List<Element>(); }
        }
    }

    internal sealed class OpeningState
    {
        public XYZ Loc;
        public XYZ Dir;
        public double Width, Head;
        public long WallId;

        /// <summary>
        /// Returns null unless the instance is hosted in a Wall whose location curve is a straight
        /// Line. The wall direction is flattened to XY and normalized. Position comes from
        /// LocationPoint, falling back to the bounding-box centre; e.g. Min (0,0,0) and Max (2,1,3)
        /// give (1,0.5,1.5). Width and head come from PeremychkaCommand using the same box and
        /// direction. Any exception gives null.
        /// </summary>
        public static OpeningState Of(Document doc, FamilyInstance fi)
        {
            try
            {
                Wall w = fi?.Host as Wall;
                Line baseCurve = (w?.Location as LocationCurve)?.Curve as Line;
                if (baseCurve == null) return null;
                XYZ dir = new XYZ(baseCurve.Direction.X, baseCurve.Direction.Y, 0).Normalize();
                BoundingBoxXYZ bb = fi.get_BoundingBox(null);
                XYZ loc = (fi.Location as LocationPoint)?.Point;
                if (loc == null && bb != null) loc = (bb.Min + bb.Max) / 2;
                if (loc == null) return null;
                return new OpeningState
                {
                    Loc = loc,
                    Dir = dir,
                    Width = PeremychkaCommand.OpeningWidth(fi, bb, dir),
                    Head = PeremychkaCommand.HeadElevation(doc, fi, bb),
                    WallId = w.Id.Value,
                };
            }
            catch { return null; }
        }
    }
}
