using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PelraRel.Core.Localization;

/// <summary>
/// Translates the texts of the add-in's WinForms windows into the current language. The hook looks
/// at the open forms whenever the UI thread goes idle and translates each form once.
/// </summary>
public static class UiTranslator
{
	private static readonly ConditionalWeakTable<Form, object> Done = new ConditionalWeakTable<Form, object>();

	private static bool _installed;

	public static void InstallHook()
	{
		if (_installed)
		{
			return;
		}
		System.Windows.Forms.Application.Idle += OnIdle;
		_installed = true;
	}

	public static void RemoveHook()
	{
		if (!_installed)
		{
			return;
		}
		System.Windows.Forms.Application.Idle -= OnIdle;
		_installed = false;
	}

	private static void OnIdle(object sender, EventArgs e)
	{
		if (!Lang.IsTranslated)
		{
			return;
		}
		var forms = new List<Form>();
		foreach (Form form in System.Windows.Forms.Application.OpenForms)
		{
			forms.Add(form);
		}
		foreach (Form form in forms)
		{
			if (!Done.TryGetValue(form, out _))
			{
				Done.Add(form, null);
				Apply(form);
			}
		}
	}

	/// <summary>Translates the form's caption and the texts of all its controls.</summary>
	public static void Apply(Form form)
	{
		if (form == null || !Lang.IsTranslated)
		{
			return;
		}
		form.Text = Lang.T(form.Text);
		ApplyTo(form.Controls);
	}

	private static void ApplyTo(Control.ControlCollection controls)
	{
		foreach (Control c in controls)
		{
			// Text boxes hold the user's values, not interface text.
			if (!(c is TextBoxBase) && !(c is NumericUpDown) && !(c is ComboBox))
			{
				c.Text = Lang.T(c.Text);
			}
			if (c.HasChildren)
			{
				ApplyTo(c.Controls);
			}
		}
	}
}
