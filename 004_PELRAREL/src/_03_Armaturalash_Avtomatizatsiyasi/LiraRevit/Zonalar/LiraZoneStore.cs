/*
 * Records which calculation placed each automatic rebar and rewrites a slab's rebar from a new
 * calculation. Each rebar gets a provenance record stored in three places, each best effort: an
 * Extensible Storage entity under a fixed schema, a set of string parameters, and a Mark holding a
 * fixed prefix plus the zone code. ReadExisting scans a host's rebars and recovers that record
 * from the entity, or only the zone code from the Mark prefix, and counts every other rebar as
 * manual. Apply carries out a ZoneUpdatePlan in order: it deletes obsolete rebars, retags
 * unchanged ones in place, then places changed and new zones and edges through callbacks that call
 * Write on each created rebar. Because Apply deletes and creates elements, the document must have
 * an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Zonalar
{
    /// <summary>
    /// PelraRel belgisi — ruxsat berilgan mexanizm bilan, shablonsiz loyihalarda
    /// ham ishlaydi. Ikki darajali:
    ///   1) Extensible Storage — asosiy (yashirin, modeldan/IFC'dan chiqmaydi)
    ///   2) Rebar Mark parametri — zaxira (IFC export'da ko'rinadi)
    /// Qayta hisoblash shu belgi orqali yangisini almashtiradi.
    /// </summary>
    public static class LiraZoneStore
    {
        /// <summary>
        /// Written into every entity and compared by Read, so an entity carrying any other Source
        /// value counts as untagged.
        /// </summary>
        public const string Source = "PelraRel.LIRA.PlitaZonalari";

        /// <summary>
        /// Fixed schema identity: if it changes, Read finds no entity on old rebars, and they fall
        /// back to Mark matching.
        /// </summary>
        private static readonly Guid SchemaGuid =
            new Guid("6C0B7E52-2D7A-4F3B-9A61-3E1F0B5D8A27");

        /// <summary>
        /// Key names shared by GetSchema, Write and Read; every field is a plain string.
        /// </summary>
        private static readonly string[] Fields =
        { "Source", "CalculationId", "ZoneId", "ResultVersion",
          "Owner", "Checksum", "CreatedAt" };

        #region Schema

        /// <summary>
        /// Reuses the schema if it is already registered in the session and builds it only on first
        /// use, so Write can be called repeatedly.
        /// </summary>
        private static Schema GetSchema()
        {
            Schema s = Schema.Lookup(SchemaGuid);
            if (s != null) return s;

            SchemaBuilder b = new SchemaBuilder(SchemaGuid);
            b.SetSchemaName("PelraRel_LiraZoneRebar");
            // Public read and write access lets any add-in read or overwrite the entity.
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.SetDocumentation("PelraRel: LIRA плита зоналари арматураси белгиси");
            foreach (string f in Fields)
                b.AddSimpleField(f, typeof(string));
            return b.Finish();
        }

        /// <summary>
        /// Provenance values for one rebar; Source is absent because it is always the constant
        /// above.
        /// </summary>
        public sealed class Tag
        {
            public string CalculationId = "";
            public string ZoneId = "";
            public string ResultVersion = "";
            public string Owner = "";
            public string Checksum = "";
            public string CreatedAt = "";
        }

        /// <summary>
        /// Does nothing for a null rebar or tag; the entity, parameter and Mark steps are
        /// independent, so a failure in one still lets the later ones run.
        /// </summary>
        public static void Write(Rebar r, Tag t)
        {
            if (r == null || t == null) return;
            try
            {
                Entity e = new Entity(GetSchema());
                e.Set("Source", Source);
                e.Set("CalculationId", t.CalculationId ?? "");
                e.Set("ZoneId", t.ZoneId ?? "");
                e.Set("ResultVersion", t.ResultVersion ?? "");
                e.Set("Owner", t.Owner ?? "");
                e.Set("Checksum", t.Checksum ?? "");
                e.Set("CreatedAt", t.CreatedAt ?? "");
                r.SetEntity(e);
            }
            catch
            {
                // Entity yozib bo'lmasa ham, parametr belgisi ishlaydi
            }
            // SetParam skips parameters that are missing, read-only or not string-typed, so
            // projects without these parameters still get the entity and Mark.
            SetParam(r, "PelraRel_Source", Source);
            SetParam(r, "PelraRel_CalculationId", t.CalculationId);
            SetParam(r, "PelraRel_ZoneId", t.ZoneId);
            SetParam(r, "PelraRel_ResultVersion", t.ResultVersion);
            SetParam(r, "PelraRel_Owner", t.Owner);
            SetParam(r, "PelraRel_Checksum", t.Checksum);
            SetParam(r, "PelraRel_CreatedAt", t.CreatedAt);
            try
            {
                // ReadExisting parses this same prefix back out of the Mark, so the prefix text
                // must stay identical in both places.
                Parameter mark = r.get_Parameter(BuiltInParameter.REBAR_ELEM_MARK);
                if (mark != null) mark.Set("PelraRel LIRA зона " + t.ZoneId);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the schema is not registered, the rebar has no valid entity, Source
        /// differs, or any call throws; callers treat null as "no entity tag".
        /// </summary>
        public static Tag Read(Rebar r)
        {
            try
            {
                Schema s = Schema.Lookup(SchemaGuid);
                if (s == null) return null;
                Entity e = r.GetEntity(s);
                if (e == null || !e.IsValid()) return null;
                if (e.Get<string>("Source") != Source) return null;
                return new Tag
                {
                    CalculationId = e.Get<string>("CalculationId"),
                    ZoneId = e.Get<string>("ZoneId"),
                    ResultVersion = e.Get<string>("ResultVersion"),
                    Owner = e.Get<string>("Owner"),
                    Checksum = e.Get<string>("Checksum"),
                    CreatedAt = e.Get<string>("CreatedAt"),
                };
            }
            catch { return null; }
        }

        #endregion

        /// <summary>Hududdagi — PelraRel belgili — mavjud armaturalar.
        /// Belgisiz PelraRel avvalgi versiyasi Mark orqali qaytadi (eski loyiha
        /// buzilib qolmaydi); qolganlari — qo'lda qo'yilgan — tegilmaydi.</summary>
        public static List<ExistingZoneRebar> ReadExisting(Element host, out int manual)
        {
            manual = 0;
            List<ExistingZoneRebar> list = new List<ExistingZoneRebar>();
            RebarHostData hd = null;
            // A host that cannot hold rebar gives null or throws; either way the result is an
            // empty list with manual = 0.
            try { hd = RebarHostData.GetRebarHostData(host); } catch { }
            if (hd == null) return list;

            foreach (Rebar r in hd.GetRebarsInHost())
            {
                // The entity path is the only one that yields a fingerprint (Checksum) and
                // calculation id.
                Tag t = Read(r);
                if (t != null)
                {
                    list.Add(new ExistingZoneRebar
                    {
                        RebarId = r.Id.Value, Code = t.ZoneId,
                        Fingerprint = t.Checksum,
                        CalculationId = t.CalculationId,
                    });
                    continue;
                }
                string mark = null;
                try { mark = r.get_Parameter(BuiltInParameter.REBAR_ELEM_MARK)?.AsString(); }
                catch { }
                // Mark fallback fills only Code, e.g. prefix + "A3" gives Code "A3"; its empty
                // Fingerprint sends the rebar to the planner's Legacy group, which deletes it so
                // the zone is placed again.
                if (mark != null && mark.StartsWith("PelraRel LIRA зона "))
                    list.Add(new ExistingZoneRebar
                    {
                        RebarId = r.Id.Value,
                        Code = mark.Substring("PelraRel LIRA зона ".Length),
                    });
                else
                    manual++;
            }
            return list;
        }

        /// <summary>
        /// Writes value (null becomes empty) only to an existing, writable string parameter; any
        /// exception is swallowed.
        /// </summary>
        private static void SetParam(Element e, string name, string value)
        {
            try
            {
                Parameter p = e.LookupParameter(name);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                    p.Set(value ?? "");
            }
            catch { }
        }

        /// <summary>
        /// Local time to the second, so two calls within the same second return the same id.
        /// </summary>
        public static string NewCalculationId()
        {
            return DateTime.Now.ToString("yyyyMMdd-HHmmss",
                                         System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Hisob natijasini smart-diff bilan yozadi: o'zgarmagan
        /// armaturaga tegilmaydi, faqat uning belgisi yangi hisob natijasiga
        /// ko'tariladi; o'zgarganlari almashtiriladi; kerak bo'lsa, kerakmaganlari
        /// o'chiriladi.</summary>
        public static ApplyResult Apply(
            Document doc, SlabInfo slab, BackgroundDetect det, LayerBackground[] bg,
            ZoneUpdatePlan plan, bool removeObsolete, Func<double, RebarBarType> barType,
            string calculationId, string resultVersion, double sideCoverMm = 40)
        {
            // Steps run in order: delete, retag Unchanged, place zones, place edges; counts from
            // each step are added into ar.
            ApplyResult ar = new ApplyResult();
            // One owner and one timestamp are shared by every rebar tagged in this call.
            string owner = Environment.UserName;
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                                 System.Globalization.CultureInfo.InvariantCulture);

            // 1) O'zgargan (va kerak bo'lsa kerakmas) eski armaturalarni o'chirish
            List<ElementId> del = new List<ElementId>();
            foreach (long id in plan.ToDelete(removeObsolete))
                del.Add(new ElementId(id));
            // Ids that no longer resolve are dropped so Delete receives only live elements;
            // Deleted counts the ids passed in.
            del.RemoveAll(id => doc.GetElement(id) == null);
            if (del.Count > 0) { doc.Delete(del); ar.Deleted = del.Count; }

            // 2) O'zgarmaganlarni belgisini yangilash (qayta qo'ymasdan)
            foreach (ZoneUpdateItem it in plan.Items)
            {
                // Only Unchanged items keep their geometry; their rebars just receive the new
                // calculation id, version and fingerprint.
                if (it.Action != ZoneUpdateAction.Unchanged) continue;
                foreach (long id in it.OldRebarIds)
                {
                    Element e = doc.GetElement(new ElementId(id));
                    // Ids that no longer resolve to a Rebar are skipped and are not counted.
                    if (!(e is Rebar r)) continue;
                    // The old CreatedAt is kept when present, so it records first placement rather
                    // than the latest retag.
                    Tag old = Read(r);
                    Write(r, new Tag
                    {
                        CalculationId = calculationId, ZoneId = it.Code,
                        ResultVersion = resultVersion, Owner = owner,
                        Checksum = it.NewFingerprint,
                        CreatedAt = old != null && !string.IsNullOrEmpty(old.CreatedAt)
                                        ? old.CreatedAt : now,
                    });
                    ar.Retagged++;
                }
            }

            // 3) O'zgargan va yangilarni qo'yish
            Dictionary<SlabZone, string> fps = plan.Items
                .Where(it => it.NewZone != null)
                .ToDictionary(it => it.NewZone, it => it.NewFingerprint);

            // The callback tags each placed rebar with its zone's fingerprint from fps; building
            // fps requires each NewZone to appear in only one item, since ToDictionary throws on
            // duplicate keys. A zone missing from fps gets an empty Checksum and becomes Legacy on
            // the next run.
            LiraZoneRevit.PlaceResult pr = LiraZoneRevit.Place(
                doc, slab, det, bg, plan.ToPlace(), barType,
                (z, rb) => Write(rb, new Tag
                {
                    CalculationId = calculationId, ZoneId = z.Code,
                    ResultVersion = resultVersion, Owner = owner,
                    Checksum = fps.ContainsKey(z) ? fps[z] : "", CreatedAt = now,
                }));
            ar.Sets += pr.Sets;
            ar.Bars += pr.Bars;
            ar.Warnings.AddRange(pr.Warnings);

            // Same lookup for edge items, keyed by EdgeItem; the same one-item-per-edge rule
            // applies.
            Dictionary<EdgeItem, string> efps = plan.Items
                .Where(it => it.Edge != null)
                .ToDictionary(it => it.Edge, it => it.NewFingerprint);
            List<EdgeItem> edges = plan.ToPlaceEdges();
            // Edge placement is skipped entirely when the plan holds no Changed or Added edges.
            if (edges.Count > 0)
            {
                LiraZoneRevit.PlaceResult ep = LiraEdgeRevit.Place(
                    doc, slab, det, bg, edges, barType, sideCoverMm,
                    (e, rb) => Write(rb, new Tag
                    {
                        CalculationId = calculationId, ZoneId = e.Code,
                        ResultVersion = resultVersion, Owner = owner,
                        Checksum = efps.ContainsKey(e) ? efps[e] : "", CreatedAt = now,
                    }));
                ar.Sets += ep.Sets;
                ar.Bars += ep.Bars;
                ar.Warnings.AddRange(ep.Warnings);
            }
            return ar;
        }

        /// <summary>
        /// Sets and Bars are summed over zone and edge placement, Retagged counts rebars rather
        /// than items, and Warnings from both placements are concatenated.
        /// </summary>
        public sealed class ApplyResult
        {
            public int Deleted, Sets, Bars, Retagged;
            public List<string> Warnings = new List<string>();
        }
    }
}
