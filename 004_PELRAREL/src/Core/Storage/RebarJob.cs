/*
 * Stores rebar-placement records on a host element through Revit Extensible Storage, so that a
 * tool's placement can be found and edited later. RebarJob holds one record and resolves its saved
 * UniqueIds back to live elements. RebarJobStore keeps one primary record in its own schema. Any
 * further records, one per tool, are serialized into a single string field of a second schema.
 * Save moves a displaced primary record into that extras list before writing the new one.
 * SnapshotRebars and NewRebarUniqueIds are used as a pair around placement to collect the
 * UniqueIds of rebars created in between.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;

namespace PelraRel.Core.Storage
{
    /// <summary>
    /// Элементга қўйилган арматура ёзуви: асбоб, унинг созламалари ва яратилган
    /// арматураларнинг UniqueId'лари. Ёзув хост элементда Extensible Storage орқали
    /// сақланади ва арматурани қайта таҳрирлаш учун ишлатилади.
    /// </summary>
    public sealed class RebarJob
    {
        public string Tool         { get; set; }              // асбоб идентификатори
        public string Settings     { get; set; }              // созламалар матни
        /// <summary>
        /// Starts empty, so a new record serializes to an empty Rebars field; Load and LoadExtras
        /// replace it with the split stored string.
        /// </summary>
        public List<string> RebarUniqueIds { get; set; } = new List<string>();
        public string Mark         { get; set; }
        public string PluginVersion{ get; set; }
        /// <summary>
        /// The default value marks an unset time: Save and SaveExtras write the current UTC time
        /// instead, and Load leaves it at default when the stored text does not parse.
        /// </summary>
        public DateTime CreatedUtc { get; set; }

        /// <summary>Ёзувдаги арматуралардан лойиҳада ҳали мавжудлари.</summary>
        public List<Element> ExistingRebars(Document doc)
        {
            var list = new List<Element>();
            foreach (string uid in RebarUniqueIds)
            {
                Element e = null;
                // Lookup is by UniqueId string. A lookup that throws is treated like a missing
                // element, and IsValidObject filters out deleted elements, so the result holds
                // only rebars still in the model, in stored order.
                try { e = doc.GetElement(uid); } catch { }
                if (e != null && e.IsValidObject) list.Add(e);
            }
            return list;
        }
    }

    public static class RebarJobStore
    {
        public static readonly Guid SchemaGuid = new Guid("B1A7F3C2-0E4D-4C59-8A6B-3D2E9F71C584");

        private const int FormatVersion = 1;
        private const char FieldSep = '\u001F';   // ёзув ичида майдонларни ажратувчи
        private const char JobSep   = '\u001E';   // ёзувлар орасидаги ажратувчи
        /// <summary>
        /// Reuses the schema already registered in the session for this GUID and builds it only on
        /// first use; the field names here must match those written in Save and read in Load.
        /// </summary>
        private static Schema GetSchema()
        {
            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            var sb = new SchemaBuilder(SchemaGuid);
            sb.SetSchemaName("PelraRelRebarJob");
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.SetDocumentation("PelraRel: элементга қўйилган арматура ва унинг созламалари (қайта таҳрирлаш учун).");
            sb.AddSimpleField("Format",   typeof(int));     // 1
            sb.AddSimpleField("Tool",     typeof(string));  // "rebar.column"
            sb.AddSimpleField("Settings", typeof(string));  // созламалар матни
            sb.AddSimpleField("Rebars",   typeof(string));  // арматуралар UniqueId'лари, ";" билан ажратилган
            sb.AddSimpleField("Mark",     typeof(string));  // элемент белгиси
            sb.AddSimpleField("Version",  typeof(string));  // плагин_версия
            sb.AddSimpleField("Created",  typeof(string));  // "o" (round-trip UTC)
            return sb.Finish();
        }

        /// <summary>
        /// Ёзувни хостнинг асосий ёзуви сифатида сақлайди. Шу асбобнинг қўшимча ёзуви
        /// олиб ташланади; аввалги асосий ёзув бошқа асбобники бўлса, у қўшимча ёзувларга ўтказилади.
        /// </summary>
        public static bool Save(Element host, RebarJob job)
        {
            try
            {
                // Example: the primary record is tool A and extras hold B. Saving a B record drops
                // B from extras, moves A into extras and writes B as primary, so each tool keeps
                // at most one record on the host.
                RebarJob prev = Load(host);
                List<RebarJob> extras = LoadExtras(host);
                extras.RemoveAll(x => x.Tool == job.Tool);        // шу асбобнинг қўшимча ёзуви олиб ташланади
                if (prev != null && prev.Tool != job.Tool)
                {
                    // бошқа асбобнинг аввалги асосий ёзуви қўшимча ёзувларга ўтади
                    extras.RemoveAll(x => x.Tool == prev.Tool);
                    extras.Add(prev);
                }
                // Extras are written before the primary entity is replaced; SaveExtras catches its
                // own errors, so a failure there does not make Save return false.
                SaveExtras(host, extras);

                Entity e = new Entity(GetSchema());
                e.Set<int>   ("Format",   FormatVersion);
                e.Set<string>("Tool",     job.Tool ?? "");
                e.Set<string>("Settings", job.Settings ?? "");
                // UniqueIds are joined with ';' and Load splits them back with empty entries
                // removed, so an empty list round-trips as an empty string.
                e.Set<string>("Rebars",   string.Join(";", job.RebarUniqueIds ?? new List<string>()));
                e.Set<string>("Mark",     job.Mark ?? "");
                e.Set<string>("Version",  job.PluginVersion ?? "");
                // The round-trip "o" format keeps the DateTimeKind, so Load can parse it back with
                // RoundtripKind.
                e.Set<string>("Created",  (job.CreatedUtc == default(DateTime) ? DateTime.UtcNow : job.CreatedUtc)
                                          .ToString("o", CultureInfo.InvariantCulture));
                // Revit requires an open transaction for SetEntity; any exception here or in the
                // following call is swallowed and reported only as false.
                host.SetEntity(e);
                RebarSync.ClearStale(host);
                return true;
            }
            catch { return false; }
        }

        public static RebarJob Load(Element host)
        {
            try
            {
                if (host == null) return null;
                // Returns null when the host is null, the schema was never registered in this
                // session, the host has no valid entity, or reading throws.
                Schema sch = Schema.Lookup(SchemaGuid);
                if (sch == null) return null;
                Entity e = host.GetEntity(sch);
                if (e == null || !e.IsValid()) return null;

                // A failed parse leaves created at default(DateTime) rather than failing the load;
                // the stored Format field is not read.
                DateTime.TryParse(e.Get<string>("Created"), CultureInfo.InvariantCulture,
                                  DateTimeStyles.RoundtripKind, out DateTime created);
                return new RebarJob
                {
                    Tool = e.Get<string>("Tool"),
                    Settings = e.Get<string>("Settings"),
                    RebarUniqueIds = (e.Get<string>("Rebars") ?? "")
                                        .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                    Mark = e.Get<string>("Mark"),
                    PluginVersion = e.Get<string>("Version"),
                    CreatedUtc = created
                };
            }
            catch { return null; }
        }

        /// <summary>Берилган асбобнинг ёзуви: аввал асосий ёзувдан, бўлмаса қўшимча ёзувлардан.</summary>
        public static RebarJob Load(Element host, string tool)
        {
            RebarJob pri = Load(host);
            // Tool names are compared by ordinal equality, and the primary record wins when both
            // it and an extra match.
            if (pri != null && pri.Tool == tool) return pri;
            return LoadExtras(host).FirstOrDefault(x => x.Tool == tool);
        }

        // ── Бошқа асбобларнинг ёзувлари — алоҳида схемадаги битта матн майдонида ──
        public static readonly Guid ExtraSchemaGuid = new Guid("6D3C2A91-4F0B-4B8E-9C17-52E8A0D4B7F3");

        private static Schema GetExtraSchema()
        {
            Schema existing = Schema.Lookup(ExtraSchemaGuid);
            if (existing != null) return existing;
            var sb = new SchemaBuilder(ExtraSchemaGuid);
            sb.SetSchemaName("PelraRelRebarJobsExtra");
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.SetDocumentation("PelraRel: элементдаги бошқа буйруқларнинг арматура ёзувлари.");
            sb.AddSimpleField("Jobs", typeof(string));
            return sb.Finish();
        }

        private static List<RebarJob> LoadExtras(Element host)
        {
            var list = new List<RebarJob>();
            try
            {
                if (host == null) return list;
                Schema sch = Schema.Lookup(ExtraSchemaGuid);
                if (sch == null) return list;
                Entity e = host.GetEntity(sch);
                if (e == null || !e.IsValid()) return list;
                string raw = e.Get<string>("Jobs") ?? "";
                // Records are split on JobSep and fields on FieldSep. A record with fewer than six
                // fields is skipped, and any fields past the sixth are ignored.
                foreach (string part in raw.Split(new[] { JobSep }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] f = part.Split(FieldSep);                 // f[0]=Tool f[1]=Settings f[2]=Rebars f[3]=Mark f[4]=Ver f[5]=Created
                    if (f.Length < 6) continue;
                    DateTime.TryParse(f[5], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime created);
                    list.Add(new RebarJob
                    {
                        Tool = f[0], Settings = f[1],
                        RebarUniqueIds = f[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                        Mark = f[3], PluginVersion = f[4], CreatedUtc = created
                    });
                }
            }
            catch { }
            // Any exception returns the records parsed so far; a missing host, schema or entity
            // gives an empty list.
            return list;
        }

        private static void SaveExtras(Element host, List<RebarJob> extras)
        {
            try
            {
                // A null or empty list removes the extras entity instead of storing an empty
                // string, so LoadExtras then finds nothing.
                if (extras == null || extras.Count == 0)
                {
                    Schema sch = Schema.Lookup(ExtraSchemaGuid);
                    if (sch != null && host.GetEntity(sch) != null && host.GetEntity(sch).IsValid())
                        host.DeleteEntity(sch);
                    return;
                }
                var sb = new StringBuilder();
                foreach (var j in extras)
                {
                    if (sb.Length > 0) sb.Append(JobSep);
                    // Text fields pass through Clean, so a separator inside them cannot shift
                    // field or record boundaries when LoadExtras splits the string back.
                    sb.Append(Clean(j.Tool)).Append(FieldSep)
                      .Append(Clean(j.Settings)).Append(FieldSep)
                      .Append(string.Join(";", j.RebarUniqueIds ?? new List<string>())).Append(FieldSep)
                      .Append(Clean(j.Mark)).Append(FieldSep)
                      .Append(Clean(j.PluginVersion)).Append(FieldSep)
                      .Append((j.CreatedUtc == default ? DateTime.UtcNow : j.CreatedUtc).ToString("o", CultureInfo.InvariantCulture));
                }
                // The whole list is rewritten as one string each time, replacing the previous
                // extras entity.
                Entity e = new Entity(GetExtraSchema());
                e.Set<string>("Jobs", sb.ToString());
                host.SetEntity(e);
            }
            catch { }
        }

        private static string Clean(string v)
        {
            // Null becomes an empty string and each of the two separator characters becomes a
            // space, keeping stored fields splittable.
            return (v ?? "").Replace(FieldSep, ' ').Replace(JobSep, ' ');
        }

        /// <summary>Хостнинг асосий ёзувини ўчиради.</summary>
        public static void Clear(Element host)
        {
            try
            {
                Schema sch = Schema.Lookup(SchemaGuid);
                // Only the primary record is deleted; extras stay on the host, and errors such as
                // a missing transaction are swallowed.
                if (sch != null) host.DeleteEntity(sch);
            }
            catch { }
        }

        /// <summary>Лойиҳадаги барча арматураларнинг Id'лари (қўйишдан олдинги ҳолат).</summary>
        public static HashSet<ElementId> SnapshotRebars(Document doc)
            => new HashSet<ElementId>(
                new FilteredElementCollector(doc).OfClass(typeof(Rebar)).ToElementIds());

        /// <summary><paramref name="before"/> ҳолатидан кейин пайдо бўлган арматураларнинг UniqueId'лари.</summary>
        public static List<string> NewRebarUniqueIds(Document doc, HashSet<ElementId> before)
        {
            // Call SnapshotRebars before placing rebars and pass its set here afterwards. Any
            // Rebar whose ElementId is not in that set counts as new, including rebars created by
            // other code in between.
            var list = new List<string>();
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Rebar)))
                if (!before.Contains(e.Id)) list.Add(e.UniqueId);
            return list;
        }
    }
}
