/*
 * Keeps rebar elements linked to door and window family instances in step when those openings
 * move, resize, change type or are deleted. Revit calls Execute after changes that match the
 * triggers set in Register. Deletions first mark link records as orphans. Each modified instance,
 * or each job-carrying instance of a modified symbol, then goes through Sync. Sync compares the
 * opening's current OpeningState with the snapshot stored in each element's OpeningLink and moves
 * the element by the difference, or flags the link NeedsUpdate when it cannot. Ids that need
 * recomputing are collected in one list and handed to RebarSync.AddPending once, at the end of
 * Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Storage;

namespace PelraRel._04_Boshlangich_elementlar.Serdechnik
{
    /// <summary>
    /// Eshik/deraza (FamilyInstance) siljiganda yoki o'lchami o'zgarganda unga
    /// bog'langan serdechnik va peremychka elementlarini u bilan birga
    /// siljitadi; siljitib bo'lmasa — qayta hisoblash uchun belgilaydi.
    /// </summary>
    internal sealed class OpeningSyncUpdater : IUpdater
    {
        // ~1 mm (Revit ichki birlik: fut).
        private const double Tol = 0.001 / 0.3048;

        /// <summary>
        /// Combined with the add-in id, this fixed GUID forms the UpdaterId, so it must stay
        /// constant for the IsUpdaterRegistered check in Register to recognise an earlier
        /// registration.
        /// </summary>
        private static readonly Guid UpdaterGuid = new Guid("5F2B8D41-9C07-4E3A-A6D1-8B4E2C70F915");

        /// <summary>
        /// While true, Execute returns at once and ignores every triggered change.
        /// </summary>
        public static bool Suppress;

        /// <summary>
        /// Holds the registered instance so that Unregister can rebuild its id.
        /// </summary>
        private static OpeningSyncUpdater _instance;

        private readonly UpdaterId _id;

        private OpeningSyncUpdater(AddInId addInId)
        {
            _id = new UpdaterId(addInId, UpdaterGuid);
        }

        // ------------------------------------------------------------ Register

        internal const string SerdechnikTool = "Serdechnik";
        /// <summary>
        /// Refresh accepts this tool, together with "Balka", on the linked element itself after a
        /// move.
        /// </summary>
        internal const string CoreTool = "SerdechnikCore";
        internal const string PeremychkaTool = "Peremychka";

        public static void Register(UIControlledApplication app)
        {
            try
            {
                // _instance is assigned before the registered check, so Unregister still has the
                // id when an earlier registration exists.
                _instance = new OpeningSyncUpdater(app.ActiveAddInId);
                UpdaterId id = _instance.GetUpdaterId();
                if (UpdaterRegistry.IsUpdaterRegistered(id)) return;
                // The updater is registered as optional.
                UpdaterRegistry.RegisterUpdater(_instance, true);
                ElementMulticategoryFilter opOnly = new ElementMulticategoryFilter(
                    new List<BuiltInCategory> { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows });
                // Fires on any change to door or window instances that carry RebarJobStore data,
                // so openings without stored jobs never wake the updater.
                UpdaterRegistry.AddTrigger(id, new LogicalAndFilter(new List<ElementFilter>
                {
                    new ElementClassFilter(typeof(FamilyInstance)), opOnly,
                    new ExtensibleStorageFilter(RebarJobStore.SchemaGuid),
                }), Element.GetChangeTypeAny());
                // Changes to a door or window type arrive as the FamilySymbol; Execute expands
                // them to that type's instances.
                UpdaterRegistry.AddTrigger(id, new LogicalAndFilter(new List<ElementFilter>
                {
                    new ElementClassFilter(typeof(FamilySymbol)), opOnly,
                }), Element.GetChangeTypeAny());
                // Deleting any door or window fires this trigger, with no storage filter, so that
                // MarkOrphans can look for links to it.
                UpdaterRegistry.AddTrigger(id, opOnly, Element.GetChangeTypeElementDeletion());
            }
            catch (Exception e)
            {
                // Errors are reported and not rethrown, so add-in startup continues.
                CrashReporter.Report("OpeningSyncUpdater.Register", e, "startup", false);
            }
        }

        public static void Unregister()
        {
            try
            {
                if (_instance != null && UpdaterRegistry.IsUpdaterRegistered(_instance.GetUpdaterId()))
                    UpdaterRegistry.UnregisterUpdater(_instance.GetUpdaterId());
            }
            catch { }
        }

        // --------------------------------------------------------------- Execute

        public void Execute(UpdaterData data)
        {
            if (Suppress) return;
            try
            {
                Document doc = data.GetDocument();
                // Family documents are skipped.
                if (doc == null || doc.IsFamilyDocument) return;

                List<ElementId> notify = new List<ElementId>();
                ICollection<ElementId> deleted = data.GetDeletedElementIds();
                // Deleted ids are compared by their numeric Value against link.OpeningId.
                if (deleted != null && deleted.Count > 0)
                    MarkOrphans(doc, new HashSet<long>(deleted.Select(x => x.Value)), notify);

                // Keying by id means an instance modified directly and also through its symbol in
                // the same call is synced only once.
                Dictionary<ElementId, FamilyInstance> openings = new Dictionary<ElementId, FamilyInstance>();
                foreach (ElementId id in data.GetModifiedElementIds())
                {
                    Element e = doc.GetElement(id);
                    // A deleted id resolves to null here and matches neither branch.
                    if (e is FamilyInstance fi)
                    {
                        openings[id] = fi;
                    }
                    else if (e is FamilySymbol symbol)
                    {
                        foreach (FamilyInstance inst in InstancesWithJobs(doc, symbol.Id))
                            openings[inst.Id] = inst;
                    }
                }

                foreach (FamilyInstance fi in openings.Values)
                {
                    try
                    {
                        // A failure is caught per opening, so one bad opening does not stop the
                        // others.
                        Sync(doc, fi, notify);
                    }
                    catch (Exception ex)
                    {
                        CrashReporter.Report("OpeningSyncUpdater.Sync", ex, "updater", false);
                    }
                }

                // Distinct is needed because Sync may add the same opening id once per link.
                if (notify.Count > 0)
                    RebarSync.AddPending(doc, notify.Distinct().ToList());
            }
            catch (Exception e)
            {
                CrashReporter.Report("OpeningSyncUpdater", e, "updater", false);
            }
        }

        private static IEnumerable<FamilyInstance> InstancesWithJobs(Document doc, ElementId symbolId)
        {
            // Scans every family instance that carries the job schema and keeps those of the given
            // type.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(new ExtensibleStorageFilter(RebarJobStore.SchemaGuid))
                .Cast<FamilyInstance>()
                .Where(f => f.Symbol != null && f.Symbol.Id == symbolId);
        }

        /// <summary>Eshik/derazaga bog'langan sterjenlar va ularning bog'lanish yozuvlari.</summary>
        internal static List<KeyValuePair<Element, OpeningLink>> Linked(Document doc, FamilyInstance fi)
        {
            List<KeyValuePair<Element, OpeningLink>> result = new List<KeyValuePair<Element, OpeningLink>>();
            HashSet<ElementId> seen = new HashSet<ElementId>();
            // Both tools' jobs are read, and the seen set keeps an element listed by both jobs
            // from being returned twice.
            foreach (string tool in new[] { SerdechnikTool, PeremychkaTool })
            {
                RebarJob job = RebarJobStore.Load(fi, tool);
                if (job == null || job.Tool != tool) continue;
                foreach (Element rebar in job.ExistingRebars(doc))
                {
                    if (!seen.Add(rebar.Id)) continue;
                    OpeningLink link = OpeningLinkStore.Load(rebar);
                    // Only elements whose link points back to this opening's UniqueId are kept.
                    if (link != null && link.OpeningUid == fi.UniqueId)
                        result.Add(new KeyValuePair<Element, OpeningLink>(rebar, link));
                }
            }
            return result;
        }

        private static void Sync(Document doc, FamilyInstance fi, List<ElementId> notify)
        {
            List<KeyValuePair<Element, OpeningLink>> links = Linked(doc, fi);
            if (links.Count == 0) return;

            // If state is null, sameWall is false, and every non-orphan link is flagged instead of
            // moved.
            OpeningState state = OpeningState.Of(doc, fi);
            bool movedAny = false;
            foreach (KeyValuePair<Element, OpeningLink> pair in links)
            {
                Element host = pair.Key;
                OpeningLink link = pair.Value;
                if (link.Orphan) continue;

                // The element follows the opening only while the opening stays in the same wall
                // with a direction whose dot product with the stored one is above 0.9999.
                bool sameWall = state != null && state.WallId == link.WallId
                    && state.Dir.DotProduct(new XYZ(link.DirX, link.DirY, 0)) > 0.9999;
                if (!sameWall)
                {
                    // The link is saved only on the first flag, so repeated triggers do not
                    // rewrite storage.
                    if (!link.NeedsUpdate)
                    {
                        link.NeedsUpdate = true;
                        OpeningLinkStore.Save(host, link);
                    }
                    notify.Add(fi.Id);
                    continue;
                }

                bool isLintel = link.Kind == "lintel";
                double dWidth = state.Width - link.Width;
                // For example, if the opening widens from 0.9 to 1.2 ft with Side = 1, then dWidth
                // = 0.3 and the element moves a further 0.15 ft along Dir. With Side = -1 it moves
                // 0.15 ft the opposite way. A lintel instead follows the change in head height.
                XYZ shift = new XYZ(state.Loc.X - link.X, state.Loc.Y - link.Y, 0);
                if (isLintel)
                    shift += XYZ.BasisZ * (state.Head - link.Head);
                else
                    shift += state.Dir * (link.Side * dWidth / 2);

                bool moved = false;
                if (shift.GetLength() > Tol)
                {
                    // If the move fails, the element is left in place and flagged, the same way as
                    // a wall change.
                    if (!Move(doc, host, shift))
                    {
                        if (!link.NeedsUpdate)
                        {
                            link.NeedsUpdate = true;
                            OpeningLinkStore.Save(host, link);
                        }
                        notify.Add(fi.Id);
                        continue;
                    }
                    moved = movedAny = true;
                }

                // Moving cannot adapt a lintel to a new width, so it is flagged. The flag is saved
                // below, because a dWidth above Tol also makes changed true.
                if (isLintel && Math.Abs(dWidth) > Tol)
                {
                    link.NeedsUpdate = true;
                    notify.Add(fi.Id);
                }

                // The snapshot is rewritten for any difference above 1e-6, even when the shift
                // stayed under Tol and nothing moved, so the next comparison starts from the
                // current opening state.
                bool changed = Math.Abs(state.Loc.X - link.X) > 1e-6
                    || Math.Abs(state.Loc.Y - link.Y) > 1e-6
                    || Math.Abs(state.Loc.Z - link.Z) > 1e-6
                    || Math.Abs(dWidth) > 1e-6
                    || Math.Abs(state.Head - link.Head) > 1e-6;
                if (changed || moved)
                {
                    link.X = state.Loc.X;
                    link.Y = state.Loc.Y;
                    link.Z = state.Loc.Z;
                    link.Width = state.Width;
                    link.Head = state.Head;
                    OpeningLinkStore.Save(host, link);
                }

                // The element's own job timestamp is refreshed only after a successful move that
                // did not flag it.
                if (moved && !link.NeedsUpdate)
                    Refresh(host, CoreTool, "Balka");
            }

            // After any move, the opening's job is refreshed once, whichever tool it belongs to.
            if (movedAny)
                Refresh(fi, SerdechnikTool, PeremychkaTool);
        }

        /// <summary>Elementni siljitadi; u bilan birga siljimagan ichki sterjenlarni ham surib qo'yadi.</summary>
        private static bool Move(Document doc, Element e, XYZ d)
        {
            try
            {
                List<ElementId> rebarIds = new List<ElementId>();
                try
                {
                    // Elements that are not valid rebar hosts may throw here; the error is
                    // swallowed and the rebar list stays empty.
                    RebarHostData hostData = RebarHostData.GetRebarHostData(e);
                    if (hostData != null)
                        rebarIds = hostData.GetRebarsInHost().Select(r => r.Id).ToList();
                }
                catch { }

                // Bounding-box centres are recorded before the move so that each bar's actual
                // travel can be measured afterwards.
                Dictionary<ElementId, XYZ> before = new Dictionary<ElementId, XYZ>();
                foreach (ElementId id in rebarIds)
                {
                    XYZ center = Center(doc.GetElement(id));
                    if (center != null) before[id] = center;
                }

                ElementTransformUtils.MoveElement(doc, e.Id, d);
                // The document is regenerated so that the bounding boxes read below reflect the
                // move.
                try { doc.Regenerate(); } catch { }

                // A bar lags if its travel projected on d is less than half of d. For example,
                // with d = 0.2 ft, dd = 0.04; a bar that moved 0.05 ft along d gives 0.01, which
                // is below 0.02, so it is moved by the full d.
                double dd = d.DotProduct(d);
                List<ElementId> lagging = before
                    .Where(kv =>
                    {
                        XYZ now = Center(doc.GetElement(kv.Key));
                        // Bars without a bounding box are never moved.
                        return now != null && (now - kv.Value).DotProduct(d) < dd / 2;
                    })
                    .Select(kv => kv.Key)
                    .ToList();
                if (lagging.Count > 0)
                    ElementTransformUtils.MoveElements(doc, lagging, d);
                return true;
            }
            catch
            {
                // Any failure reports false, and Sync then flags the link.
                return false;
            }
        }

        private static XYZ Center(Element e)
        {
            // A null view gives the model bounding box.
            BoundingBoxXYZ box = e?.get_BoundingBox(null);
            if (box != null) return (box.Min + box.Max) / 2;
            return null;
        }

        private static void Refresh(Element e, params string[] tools)
        {
            try
            {
                // The job is loaded without a tool name and rewritten only if its Tool is one of
                // those given.
                RebarJob job = RebarJobStore.Load(e);
                if (job == null || !tools.Contains(job.Tool)) return;
                job.CreatedUtc = DateTime.UtcNow;
                RebarJobStore.Save(e, job);
            }
            catch { }
        }

        private static void MarkOrphans(Document doc, HashSet<long> deleted, List<ElementId> notify)
        {
            // The element holding the link is queued, not the opening, because the opening no
            // longer exists.
            foreach (Element e in OpeningLinkStore.All(doc))
            {
                try
                {
                    OpeningLink link = OpeningLinkStore.Load(e);
                    // Links already marked as orphans are skipped, so each is flagged and queued
                    // once.
                    if (link == null || link.Orphan || !deleted.Contains(link.OpeningId)) continue;
                    link.Orphan = true;
                    OpeningLinkStore.Save(e, link);
                    notify.Add(e.Id);
                }
                catch { }
            }
        }

        public UpdaterId GetUpdaterId()
        {
            return _id;
        }

        public ChangePriority GetChangePriority()
        {
            return (ChangePriority)5;
        }

        public string GetUpdaterName()
        {
            return "PelraRel — сердечник/перемычка проём билан";
        }

        public string GetAdditionalInformation()
        {
            return "Эшик/дераза силжиганда PelraRel сердечник ва перемычкаларини у билан бирга силжитади.";
        }
    }
}
