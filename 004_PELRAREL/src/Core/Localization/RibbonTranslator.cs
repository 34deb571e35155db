using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace PelraRel.Core.Localization;

/// <summary>
/// Puts the PelraRel tab's panel titles, button texts and tooltips into the current language.
/// The Uzbek source texts are kept, so a later language change translates from them again.
/// </summary>
public static class RibbonTranslator
{
	private const string Tab = "PelraRel";

	private static readonly Dictionary<object, (string Text, string Tip)> Source = new Dictionary<object, (string, string)>();

	private static UIControlledApplication _app;

	public static void Apply(UIControlledApplication application)
	{
		if (_app == null)
		{
			Lang.Changed += delegate { Translate(); };
		}
		_app = application;
		Translate();
	}

	private static void Translate()
	{
		if (_app == null)
		{
			return;
		}
		foreach (RibbonPanel panel in _app.GetRibbonPanels(Tab))
		{
			if (!Source.TryGetValue(panel, out var p))
			{
				Source[panel] = p = (panel.Title, null);
			}
			panel.Title = Lang.T(p.Text);
			foreach (RibbonItem item in panel.GetItems())
			{
				TranslateItem(item);
				if (item is PulldownButton pulldown)
				{
					foreach (PushButton child in pulldown.GetItems())
					{
						TranslateItem(child);
					}
				}
			}
		}
	}

	private static void TranslateItem(RibbonItem item)
	{
		if (!Source.TryGetValue(item, out var s))
		{
			Source[item] = s = (item.ItemText, item.ToolTip);
		}
		item.ItemText = Lang.T(s.Text);
		item.ToolTip = Lang.T(s.Tip);
	}
}
