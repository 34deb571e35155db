using System;
using System.Windows.Forms;
using PelraRel.Core.Feedback;
using PelraRel.Core.UI;

namespace PelraRel.Core.Licensing
{
    /// <summary>
    /// Every command asks here first. Without a usable licence the licence prompt opens; the command
    /// runs only if the user got a licence from it.
    /// </summary>
    public static class LicenseGuard
    {
        public static bool Demand(Type commandType)
        {
            try
            {
                if (LicenseManager.Evaluate().IsUsable)
                {
                    UserRegion.AskIfNeeded();
                    return true;
                }
                using (var prompt = new TrialPromptForm(Updates.UpdateManager.RevitYear))
                {
                    RevitOwner.Show(prompt);
                }
                return LicenseManager.Evaluate().IsUsable;
            }
            catch (Exception ex)
            {
                CrashReporter.Report("LicenseGuard." + (commandType == null ? "?" : commandType.Name), ex, "command", false);
                return false;
            }
        }
    }

    /// <summary>Startup part of the licence: refreshes the token in the background, at most once a day.</summary>
    public static class LicenseGate
    {
        public static void Register(Autodesk.Revit.UI.UIControlledApplication application)
        {
            LicenseManager.RefreshInBackground(false);
        }
    }

    /// <summary>Lets the user pick one of the devices the key is active on.</summary>
    public sealed class DeviceListForm : Form
    {
        private readonly ListBox _list;

        private DeviceListForm(System.Collections.Generic.List<ApiDevice> devices, string prompt)
        {
            Text = "PelraRel";
            Width = 440;
            Height = 320;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            var label = new Label { Text = prompt, Dock = DockStyle.Top, Height = 48, Padding = new Padding(8, 8, 8, 0) };
            _list = new ListBox { Dock = DockStyle.Fill };
            foreach (var d in devices) _list.Items.Add(d);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = "Бекор қилиш", DialogResult = DialogResult.Cancel, AutoSize = true };
            var ok = new Button { Text = "Бўшатиш", DialogResult = DialogResult.OK, AutoSize = true };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(_list);
            Controls.Add(buttons);
            Controls.Add(label);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>The chosen device, or null when the user cancelled.</summary>
        public static ApiDevice Pick(IWin32Window owner, System.Collections.Generic.List<ApiDevice> devices, string prompt)
        {
            using (var f = new DeviceListForm(devices ?? new System.Collections.Generic.List<ApiDevice>(), prompt))
            {
                return f.ShowDialog(owner) == DialogResult.OK ? f._list.SelectedItem as ApiDevice : null;
            }
        }
    }
}
