// Stand-in for Revit's API: the host side of the stand-in. Revit is a host program and is not rebuilt here;
// stubs/RevitHost and the tests drive the stand-in through this class (active document, picks, dialog
// answers, the ribbon, external events, Idling).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.StandIn
{
    /// <summary>
    /// Holds, in static fields shared by all stub classes, what Revit keeps itself: the active
    /// document, ribbon, external events, panes and per-document selection. Where Revit would ask
    /// the user, it hands out queued picks, points and dialog answers.
    /// </summary>
    public static class Host
    {
        private static readonly List<ExternalEvent> Events = new List<ExternalEvent>();
        private static readonly Dictionary<DockablePaneId, DockablePane> Panes = new Dictionary<DockablePaneId, DockablePane>();
        private static readonly Queue<List<ElementId>> Picks = new Queue<List<ElementId>>();
        private static readonly Queue<XYZ> Points = new Queue<XYZ>();
        private static readonly Queue<TaskDialogResult> Answers = new Queue<TaskDialogResult>();
        private static readonly Dictionary<Document, List<ElementId>> Selected = new Dictionary<Document, List<ElementId>>();

        public static RibbonModel Ribbon { get; private set; } = new RibbonModel();
        public static Document ActiveDocument { get; set; }
        public static ApplicationServices.Application Application { get; } = new ApplicationServices.Application();
        public static UIApplication UIApplication { get; } = new UIApplication(Application);
        public static Action<string> Output { get; set; } = Console.WriteLine;
        public static List<string> Logged { get; } = new List<string>();

        internal static event EventHandler<IdlingEventArgs> Idling;
        internal static event EventHandler<Autodesk.Revit.DB.Events.DocumentOpenedEventArgs> DocumentOpened;
        internal static event EventHandler<ViewActivatedEventArgs> ViewActivated;

        /// <summary>Starts over: a new ribbon, no events, panes, picks or answers.</summary>
        public static void Reset()
        {
            Ribbon = new RibbonModel();
            lock (Events) Events.Clear();
            Panes.Clear();
            Picks.Clear();
            Points.Clear();
            Answers.Clear();
            Selected.Clear();
            Logged.Clear();
            Idling = null;
            ViewActivated = null;
            DocumentOpened = null;
            ActiveDocument = null;
        }

        public static void Log(string text)
        {
            lock (Logged) Logged.Add(text);
            Output?.Invoke(text);
        }

        public static Document Open(string path)
        {
            ActiveDocument = Document.Load(path);
            DocumentOpened?.Invoke(Application, new Autodesk.Revit.DB.Events.DocumentOpenedEventArgs(ActiveDocument));
            return ActiveDocument;
        }

        /// <summary>Queues the elements the user picks at the next PickObject(s) call.</summary>
        public static void QueuePick(params ElementId[] ids) => Picks.Enqueue(ids.ToList());
        public static void QueuePoint(XYZ p) => Points.Enqueue(p);
        /// <summary>Queues the button the user presses in the next TaskDialog.</summary>
        public static void QueueAnswer(TaskDialogResult r) => Answers.Enqueue(r);

        internal static List<ElementId> TakePicks(Document doc)
        {
            // Each pick call takes one queued list, in order. With none queued it gets an empty
            // list, which Selection turns into a cancel, where Revit would wait for the user.
            if (Picks.Count > 0) return Picks.Dequeue();
            return new List<ElementId>();
        }
        internal static XYZ TakePoint() => Points.Count > 0 ? Points.Dequeue() : null;
        internal static TaskDialogResult? TakeAnswer() => Answers.Count > 0 ? Answers.Dequeue() : (TaskDialogResult?)null;

        internal static IEnumerable<ElementId> SelectedIds(Document doc) => Selected.TryGetValue(doc, out var l) ? l : Enumerable.Empty<ElementId>();
        internal static void SetSelectedIds(Document doc, ICollection<ElementId> ids) => Selected[doc] = ids?.ToList() ?? new List<ElementId>();
        public static void Preselect(Document doc, params ElementId[] ids) => Selected[doc] = ids.ToList();

        internal static void AddExternalEvent(ExternalEvent e) { lock (Events) Events.Add(e); }
        internal static void RemoveExternalEvent(ExternalEvent e) { lock (Events) Events.Remove(e); }
        public static int ExternalEventCount { get { lock (Events) return Events.Count; } }

        /// <summary>Runs every raised external event once, as Revit does between commands.</summary>
        public static int RunExternalEvents()
        {
            List<ExternalEvent> raised;
            lock (Events) raised = Events.Where(e => e.Raised).ToList();
            foreach (var e in raised)
            {
                lock (e) e.Raised = false;
                try { e.Handler.Execute(UIApplication); }
                catch (Exception ex) { Log("[ExternalEvent " + e.Handler.GetName() + "] " + ex.Message); }
            }
            return raised.Count;
        }

        /// <summary>Raises Idling once, then the raised external events.</summary>
        public static void Idle()
        {
            // Revit raises Idling from its own loop whenever it is idle; here it is raised only
            // when the host calls this method, once per call.
            Idling?.Invoke(UIApplication, new IdlingEventArgs());
            RunExternalEvents();
        }

        public static int IdlingHandlerCount => Idling?.GetInvocationList().Length ?? 0;

        public static void ActivateView(View view)
        {
            var doc = view?.Document ?? ActiveDocument;
            var previous = doc?.ActiveView;
            if (doc != null) doc.ActiveView = view;
            ViewActivated?.Invoke(UIApplication, new ViewActivatedEventArgs(previous, view));
        }

        internal static void RegisterPane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (Panes.ContainsKey(id)) throw new Autodesk.Revit.Exceptions.ArgumentException("The pane is already registered.");
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            Panes[id] = new DockablePane(id, title, data.VisibleByDefault);
        }

        internal static DockablePane Pane(DockablePaneId id) => Panes.TryGetValue(id, out var p) ? p : null;
    }
}
