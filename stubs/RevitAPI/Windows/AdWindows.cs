// Stand-in for Revit's AdWindows (Autodesk.Windows and Autodesk.Internal.Windows): Revit is a host program and is not rebuilt here.
using System;

namespace Autodesk.Internal.Windows
{
    public class RibbonItemExecutedEventArgs : EventArgs
    {
        public RibbonItemExecutedEventArgs(Autodesk.Windows.RibbonItem item) { Item = item; }
        public Autodesk.Windows.RibbonItem Item { get; }
    }
}

namespace Autodesk.Windows
{
    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public object ToolTip { get; set; }
        public string Cookie { get; set; }
        public string AutomationName { get; set; }
    }

    public class RibbonControl { }

    public static class ComponentManager
    {
        public static event EventHandler<Autodesk.Internal.Windows.RibbonItemExecutedEventArgs> ItemExecuted;
        public static RibbonControl Ribbon { get; } = new RibbonControl();

        /// <summary>Called by the host when a ribbon button runs.</summary>
        public static void RaiseItemExecuted(RibbonItem item) => ItemExecuted?.Invoke(null, new Autodesk.Internal.Windows.RibbonItemExecutedEventArgs(item));
    }
}
