// Stand-in for Revit's API (Autodesk.Revit.UI application surface): Revit is a host program and is not rebuilt here.
// The host (stubs/RevitHost, or a test) drives it through Autodesk.Revit.StandIn.Host.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Both application classes route events, ribbon and panes to StandIn.Host, so every instance
    /// shares one state. Some members return fixed values where Revit reports its own:
    /// MainWindowHandle gives zero and VersionLanguage gives English_USA.
    /// </summary>
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; set; }
        public View View => Application?.ActiveUIDocument?.Document?.ActiveView;
        public IDictionary<string, string> JournalData { get; set; } = new Dictionary<string, string>();
    }

    public class UIApplication
    {
        public UIApplication(Application app) { Application = app; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument => StandIn.Host.ActiveDocument == null ? null : new UIDocument(StandIn.Host.ActiveDocument);
        public event EventHandler<IdlingEventArgs> Idling { add => StandIn.Host.Idling += value; remove => StandIn.Host.Idling -= value; }
        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add => StandIn.Host.ViewActivated += value; remove => StandIn.Host.ViewActivated -= value; }
        public DockablePane GetDockablePane(DockablePaneId id) => StandIn.Host.Pane(id);
        public static bool IsValidObject => true;
        public RibbonPanel[] GetRibbonPanels(string tabName) => StandIn.Host.Ribbon.PanelsOf(tabName).ToArray();
        /// <summary>
        /// Revit queues the command to run once the API call returns; this stub only logs its name.
        /// </summary>
        public void PostCommand(RevitCommandId id) => StandIn.Host.Log("PostCommand " + id?.Name);
        public bool CanPostCommand(RevitCommandId id) => id != null;
        public UIDocument OpenAndActivateDocument(string path) => new UIDocument(StandIn.Host.Open(path));
        public Autodesk.Windows.RibbonControl Ribbon => Autodesk.Windows.ComponentManager.Ribbon;
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public class UIControlledApplication
    {
        public UIControlledApplication(ControlledApplication app) { ControlledApplication = app; }
        public ControlledApplication ControlledApplication { get; }
        public AddInId ActiveAddInId { get; set; } = new AddInId(Guid.NewGuid());
        public LanguageType VersionLanguage => LanguageType.English_USA;
        public string VersionNumber => ControlledApplication.VersionNumber;
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public event EventHandler<IdlingEventArgs> Idling { add => StandIn.Host.Idling += value; remove => StandIn.Host.Idling -= value; }
        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add => StandIn.Host.ViewActivated += value; remove => StandIn.Host.ViewActivated -= value; }

        public void CreateRibbonTab(string tabName) => StandIn.Host.Ribbon.CreateTab(tabName);
        public RibbonPanel CreateRibbonPanel(string panelName) => StandIn.Host.Ribbon.CreatePanel("Add-Ins", panelName);
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => StandIn.Host.Ribbon.CreatePanel(tabName, panelName);
        public List<RibbonPanel> GetRibbonPanels() => StandIn.Host.Ribbon.PanelsOf("Add-Ins");
        public List<RibbonPanel> GetRibbonPanels(string tabName) => StandIn.Host.Ribbon.PanelsOf(tabName);
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) => StandIn.Host.RegisterPane(id, title, provider);
        public DockablePane GetDockablePane(DockablePaneId id) => StandIn.Host.Pane(id);
    }

    public class RevitCommandId
    {
        public string Name { get; private set; }
        public int Id { get; private set; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand c) => new RevitCommandId { Name = c.ToString(), Id = (int)c };
        public static RevitCommandId LookupCommandId(string name) => new RevitCommandId { Name = name };
    }

    public enum PostableCommand { Default = 0 }

    public class AddInCommandBinding { }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        /// <summary>
        /// Revit keeps raising Idling without waiting for user input after this call; in this stub
        /// it changes nothing.
        /// </summary>
        public bool SetRaiseWithoutDelay() => true;
        public void SetRaiseWithoutDelay(bool _ = true) { }
    }

    public class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(View previous, View current) { PreviousActiveView = previous; CurrentActiveView = current; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
        public Document Document => CurrentActiveView?.Document;
    }
}
