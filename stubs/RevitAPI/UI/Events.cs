// Stand-in for Revit's API (external events and dockable panes): Revit is a host program and is not rebuilt here.
// A raised external event runs when the host's loop calls StandIn.Host.RunExternalEvents().
using System;

namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalEvent : IDisposable
    {
        internal readonly IExternalEventHandler Handler;
        internal bool Raised;
        private bool _disposed;
        private ExternalEvent(IExternalEventHandler handler) { Handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            var e = new ExternalEvent(handler);
            StandIn.Host.AddExternalEvent(e);
            return e;
        }

        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            lock (this)
            {
                if (Raised) return ExternalEventRequest.Pending;
                Raised = true;
            }
            return ExternalEventRequest.Accepted;
        }

        public bool IsPending => Raised;

        public void Dispose()
        {
            _disposed = true;
            StandIn.Host.RemoveExternalEvent(this);
        }
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is DockablePaneId d && d.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public enum DockPosition { Top, Left, Right, Bottom, Floating, Tabbed }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
        public DockablePaneId TabBehind { get; set; }
    }

    public class DockablePaneProviderData
    {
#if NETFRAMEWORK
        // Held as object so that a host without WPF can still load this type.
        private object _frameworkElement;
        public System.Windows.FrameworkElement FrameworkElement { get => (System.Windows.FrameworkElement)_frameworkElement; set => _frameworkElement = value; }
#endif
        public bool VisibleByDefault { get; set; } = true;
        public DockablePaneState InitialState { get; set; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePane
    {
        internal DockablePane(DockablePaneId id, string title, bool shown) { Id = id; Title = title; _shown = shown; }
        private bool _shown;
        public DockablePaneId Id { get; }
        public string Title { get; }
        public bool IsShown() => _shown;
        public void Show() => _shown = true;
        public void Hide() => _shown = false;
        public string GetTitle() => Title;
        public static bool PaneExists(DockablePaneId id) => StandIn.Host.Pane(id) != null;
        public static bool PaneIsRegistered(DockablePaneId id) => StandIn.Host.Pane(id) != null;
    }
}
