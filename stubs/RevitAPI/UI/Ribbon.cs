// Stand-in for Revit's API (Autodesk.Revit.UI ribbon): Revit is a host program and is not rebuilt here.
// The ribbon only records what the add-in adds, so the host can print it and press its buttons.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    public enum RibbonItemType { PushButton, PulldownButton, SplitButton, ToggleButton, RadioButtonGroup, ComboBox, TextBox, SplitButtonData }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
#if NETFRAMEWORK
        private object _image;
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)_image; set => _image = value; }
        private object _largeImage;
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)_largeImage; set => _largeImage = value; }
        private object _toolTipImage;
        public System.Windows.Media.ImageSource ToolTipImage { get => (System.Windows.Media.ImageSource)_toolTipImage; set => _toolTipImage = value; }
#endif
        public void SetContextualHelp(ContextualHelp help) { }
    }

    public class ButtonData : RibbonItemData
    {
        public ButtonData(string name, string text) : base(name) { Text = text; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public class SplitButtonData : PulldownButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
    }

    public enum ContextualHelpType { None, Url, ChmFile, HelpTopicId }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType type, string path) { HelpType = type; HelpPath = path; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }

    public abstract class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public abstract RibbonItemType ItemType { get; }
        public void SetContextualHelp(ContextualHelp help) { }
        public ContextualHelp GetContextualHelp() => null;
#if NETFRAMEWORK
        private object _toolTipImage;
        public System.Windows.Media.ImageSource ToolTipImage { get => (System.Windows.Media.ImageSource)_toolTipImage; set => _toolTipImage = value; }
#endif
        internal void CopyFrom(RibbonItemData data)
        {
            Name = data.Name;
            ItemText = data.Text;
            ToolTip = data.ToolTip;
            LongDescription = data.LongDescription;
        }
    }

    public class RibbonButton : RibbonItem
    {
#if NETFRAMEWORK
        private object _image;
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)_image; set => _image = value; }
        private object _largeImage;
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)_largeImage; set => _largeImage = value; }
#endif
        public override RibbonItemType ItemType => RibbonItemType.PushButton;
    }

    public class PushButton : RibbonButton
    {
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }
        public string AvailabilityClassName { get; set; }
    }

    public class PulldownButton : RibbonButton
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        public override RibbonItemType ItemType => RibbonItemType.PulldownButton;
        public PushButton AddPushButton(PushButtonData data)
        {
            var b = RibbonPanel.MakeButton(data);
            _items.Add(b);
            return b;
        }
        public void AddSeparator() { }
        public IList<PushButton> GetItems() => _items.OfType<PushButton>().ToList();
    }

    public class SplitButton : PulldownButton
    {
        public override RibbonItemType ItemType => RibbonItemType.SplitButton;
        public PushButton CurrentButton { get; set; }
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        internal RibbonPanel(string tab, string name) { TabName = tab; Name = name; Title = name; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string TabName { get; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData data)
        {
            RibbonItem item;
            if (data is SplitButtonData) item = new SplitButton();
            else if (data is PulldownButtonData) item = new PulldownButton();
            else if (data is PushButtonData p) item = MakeButton(p);
            else throw new Autodesk.Revit.Exceptions.ArgumentException("Unsupported ribbon item.");
            item.CopyFrom(data);
            if (_items.Any(i => i.Name == item.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("An item with the name \"" + item.Name + "\" already exists in the panel.");
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b) => new List<RibbonItem> { AddItem(a), AddItem(b) };
        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b, RibbonItemData c) => new List<RibbonItem> { AddItem(a), AddItem(b), AddItem(c) };
        public void AddSeparator() { }
        public void AddSlideOut() { }
        public IList<RibbonItem> GetItems() => _items.ToList();

        internal static PushButton MakeButton(PushButtonData data)
        {
            var b = new PushButton { AssemblyName = data.AssemblyName, ClassName = data.ClassName, AvailabilityClassName = data.AvailabilityClassName };
            b.CopyFrom(data);
            return b;
        }
    }
}

namespace Autodesk.Revit.StandIn
{
    using Autodesk.Revit.UI;

    /// <summary>What the add-in put on the ribbon: tabs in order, panels in order.</summary>
    public sealed class RibbonModel
    {
        private readonly List<string> _tabs = new List<string> { "Add-Ins" };
        private readonly List<RibbonPanel> _panels = new List<RibbonPanel>();

        public IReadOnlyList<string> Tabs => _tabs;
        public IReadOnlyList<RibbonPanel> Panels => _panels;

        public void CreateTab(string name)
        {
            if (_tabs.Contains(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The tab \"" + name + "\" already exists.");
            if (_tabs.Count >= 21) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Too many tabs.");
            _tabs.Add(name);
        }

        public RibbonPanel CreatePanel(string tab, string name)
        {
            if (!_tabs.Contains(tab))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The tab \"" + tab + "\" does not exist.");
            if (_panels.Any(p => p.TabName == tab && p.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A panel named \"" + name + "\" already exists in the tab.");
            var panel = new RibbonPanel(tab, name);
            _panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> PanelsOf(string tab)
        {
            if (!_tabs.Contains(tab))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The tab \"" + tab + "\" does not exist.");
            return _panels.Where(p => p.TabName == tab).ToList();
        }

        /// <summary>Every push button, with the pulldown or split button it sits in (or null).</summary>
        public IEnumerable<(RibbonPanel Panel, PulldownButton Parent, PushButton Button)> Buttons()
        {
            foreach (var p in _panels)
                foreach (var item in p.GetItems())
                {
                    if (item is PushButton pb) yield return (p, null, pb);
                    else if (item is PulldownButton pd)
                        foreach (var child in pd.GetItems()) yield return (p, pd, child);
                }
        }
    }
}
