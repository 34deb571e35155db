using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PelraRel.Core.UI
{
    /// <summary>The add-in's dialog base: one font, fixed frame, sized to its content.</summary>
    public class PelrarelForm : Form
    {
        public PelrarelForm()
        {
            Font = new Font("Segoe UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = PelrarelResizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = PelrarelResizable;
            MinimizeBox = false;
            ShowIcon = false;
        }

        /// <summary>A form with a grid that the user may stretch says true here.</summary>
        protected virtual bool PelrarelResizable => false;

        /// <summary>Gives a button the add-in's look and returns it.</summary>
        public static Button StyleButton(Button button)
        {
            if (button == null) return null;
            button.FlatStyle = FlatStyle.System;
            button.UseVisualStyleBackColor = true;
            if (button.Height < 26) button.Height = 26;
            return button;
        }

        /// <summary>
        /// Revit's command thread has no WinForms synchronization context; callbacks that post back to
        /// the form (ContinueWith, BeginInvoke) need one.
        /// </summary>
        public static void EnsureUiContext()
        {
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        /// <summary>Sizes the form again after its content changed (visibility, text length).</summary>
        protected void Refit()
        {
            PerformLayout();
            if (AutoSize)
            {
                AutoSize = false;
                AutoSize = true;
            }
        }
    }
}
