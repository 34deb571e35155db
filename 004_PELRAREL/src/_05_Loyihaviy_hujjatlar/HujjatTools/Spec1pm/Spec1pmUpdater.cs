/*
 * Revit dynamic updater that reruns Spec1pmEngine.Recompute when rebar is added, changes geometry
 * or is deleted, or when the geometry of likely host categories changes. Register creates the
 * shared instance, registers it once and adds its triggers. For each change set, Execute requires
 * a deletion, a changed element with a positive PELRAREL_SP_TARTIB value, or a rebar whose host
 * has such a value. It also requires Spec1pmParams.Marked to return at least one element before
 * recomputing. While the static Suppress flag is set, Execute does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Spec1pm
{
    /// <summary>
    /// Арматура қўшилганда, ўзгарганда ёки ўчирилганда — «Спец 1 п.м» қийматларини
    /// автоматик янгилайди.
    /// </summary>
    public sealed class Spec1pmUpdater : IUpdater
    {
        private static Spec1pmUpdater _instance;
        /// <summary>
        /// Together with the add-in id, this GUID identifies the updater to Revit across sessions.
        /// </summary>
        private static readonly Guid UpdaterGuid = new Guid("3F1A9C62-7D4B-4E85-B2A0-6C9E1D8F5B37");
        private readonly UpdaterId _id;

        /// <summary>Рост бўлса, янгилаш ишламайди.</summary>
        public static bool Suppress;

        private Spec1pmUpdater(AddInId addInId)
        {
            _id = new UpdaterId(addInId, UpdaterGuid);
        }

        /// <summary>Updater'ни рўйхатга олиш ва триггерларини қўшиш.</summary>
        public static void Register(UIControlledApplication app)
        {
            try
            {
                _instance = new Spec1pmUpdater(app.ActiveAddInId);
                // Returning here when the updater is already registered keeps its triggers from
                // being added twice.
                if (UpdaterRegistry.IsUpdaterRegistered(_instance.GetUpdaterId()))
                    return;
                // The true argument registers the updater as optional in the Revit API.
                UpdaterRegistry.RegisterUpdater(_instance, true);

                UpdaterId id = _instance.GetUpdaterId();
                // Якка ва тизимдаги арматура.
                var rebarFilter = new LogicalOrFilter(new List<ElementFilter>
                {
                    new ElementClassFilter(typeof(Rebar)),
                    new ElementClassFilter(typeof(RebarInSystem)),
                });
                // Covers both single rebar and rebar in area or path systems, for additions and
                // geometry changes. Deletions are caught through the OST_Rebar category instead.
                UpdaterRegistry.AddTrigger(id, rebarFilter, Element.GetChangeTypeElementAddition());
                UpdaterRegistry.AddTrigger(id, rebarFilter, Element.GetChangeTypeGeometry());
                UpdaterRegistry.AddTrigger(id, new ElementCategoryFilter(BuiltInCategory.OST_Rebar),
                    Element.GetChangeTypeElementDeletion());
                // Арматура жойлашган конструкциялар геометрияси ўзгарганда ҳам.
                var anchorFilter = new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_StructuralColumns,
                    BuiltInCategory.OST_StructuralFraming,
                    BuiltInCategory.OST_StructuralFoundation,
                    BuiltInCategory.OST_Walls,
                    BuiltInCategory.OST_GenericModel,
                });
                // Any geometry change in these categories fires the updater. Execute then decides
                // whether the element or its rebar is relevant.
                UpdaterRegistry.AddTrigger(id, anchorFilter, Element.GetChangeTypeGeometry());
            }
            catch (Exception ex)
            {
                // Failures are reported and swallowed, so startup goes on without the updater.
                CrashReporter.Report("Spec1pmUpdater.Register", ex, "startup");
            }
        }

        public void Execute(UpdaterData data)
        {
            if (Suppress) return;
            try
            {
                Document doc = data.GetDocument();
                // Фақат лойиҳа ҳужжатида ва параметрлар мавжуд бўлса.
                if (doc.IsFamilyDocument || !Spec1pmParams.Exists(doc)) return;
                // Any deletion triggers a recompute without checking what was deleted.
                bool touched = data.GetDeletedElementIds().Count > 0;
                if (!touched)
                {
                    foreach (ElementId id in data.GetAddedElementIds().Concat(data.GetModifiedElementIds()))
                    {
                        Element e = doc.GetElement(id);
                        if (e == null) continue;
                        // The loop stops at the first element that is marked itself or is a rebar
                        // whose host is marked.
                        if (Spec1pmParams.GetInt(e, "PELRAREL_SP_TARTIB") > 0) { touched = true; break; }
                        ElementId host = (e as Rebar)?.GetHostId() ?? (e as RebarInSystem)?.GetHostId();
                        if (host != null && Spec1pmParams.GetInt(doc.GetElement(host),
                            "PELRAREL_SP_TARTIB") > 0)
                        { touched = true; break; }
                    }
                }
                // The engine runs only when the document has marked elements.
                if (touched && Spec1pmParams.Marked(doc).Count > 0)
                    Spec1pmEngine.Recompute(doc, null);
            }
            catch (Exception ex)
            {
                // Errors are reported and do not leave Execute, so the change that fired the
                // updater still goes through.
                CrashReporter.Report("Spec1pmUpdater", ex, "updater");
            }
        }

        public UpdaterId GetUpdaterId() { return _id; }
        /// <summary>
        /// Runs in Revit's rebar priority group.
        /// </summary>
        public ChangePriority GetChangePriority() { return ChangePriority.Rebar; }
        public string GetUpdaterName() { return "PelraRel — Спецификация на 1 п.м"; }
        public string GetAdditionalInformation()
        {
            return "Арматура ўзгарганда «Спецификация на 1 п.м» жадвали қийматларини янгилайди.";
        }
    }
}
