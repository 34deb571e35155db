using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace PelraRel.Core.UI
{
    /// <summary>
    /// WinForms диалогларини <b>Revit асосий ойнаси эгаси остида</b> очиш учун <c>IWin32Window</c>.
    /// Эга сифатида жорий процесснинг асосий ойнаси олинади.
    /// </summary>
    public sealed class RevitOwner : IWin32Window
    {
        /// <summary>Ягона нусха.</summary>
        public static readonly RevitOwner Instance = new RevitOwner();

        public IntPtr Handle
        {
            get
            {
                // If the lookup throws, the handle is zero and the dialog opens with no owner
                // window.
                try { return Process.GetCurrentProcess().MainWindowHandle; }
                catch { return IntPtr.Zero; }
            }
        }

        /// <summary>
        /// Диалогни экран марказида, энг устида ва Revit ойнаси эгаси остида очади.
        /// Форма берилмаса <c>Cancel</c> қайтаради.
        /// </summary>
        public static DialogResult Show(Form form)
        {
            // A null form is reported as Cancel, so callers can treat it like a dismissed dialog.
            if (form == null)
                return DialogResult.Cancel;
            form.StartPosition = FormStartPosition.CenterScreen;
            // TopMost keeps the dialog above Revit's window, even if Revit is activated while the
            // dialog is open.
            form.TopMost = true;
            form.ShowInTaskbar = true;
            return form.ShowDialog(Instance);
        }
    }
}
