using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using PelraRel.Core.Localization;

namespace PelraRel.Core
{
    /// <summary>Small builders for the add-in's settings dialogs: a top-down body, titled groups, fields and OK/Cancel.</summary>
    public static class UiKit
    {
        /// <summary>Sets the form up as an auto-sized dialog and returns its top-down body.</summary>
        public static FlowLayoutPanel SetupForm(Form form, string title, int width)
        {
            form.Text = title;
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            var root = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10),
                MinimumSize = new Size(width, 0)
            };
            form.Controls.Add(root);
            return root;
        }

        /// <summary>Adds a titled group to the parent and returns its grid of the given columns.</summary>
        public static TableLayoutPanel Group(Control parent, string title, int columns, int width)
        {
            var box = new GroupBox { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(width, 0), Padding = new Padding(6) };
            var grid = new TableLayoutPanel { ColumnCount = Math.Max(1, columns), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill };
            box.Controls.Add(grid);
            parent.Controls.Add(box);
            return grid;
        }

        public static Label Lbl(string text) => new Label { Text = text, AutoSize = true, Margin = new Padding(3, 6, 3, 3) };

        public static CheckBox Chk(string text, bool value) => new CheckBox { Text = text, Checked = value, AutoSize = true };

        public static TextBox Txt(string text, int width) => new TextBox { Text = text ?? string.Empty, Width = width };

        public static TextBox Num(string text, int width) => new TextBox { Text = text ?? string.Empty, Width = width, TextAlign = HorizontalAlignment.Right };

        public static Label Hint(string text, int width) => new Label { Text = text, AutoSize = true, MaximumSize = new Size(width, 0), ForeColor = Color.DimGray };

        /// <summary>
        /// Adds OK and Cancel. OK closes the dialog only when onOk returns true; an exception from it
        /// keeps the dialog open and shows its message.
        /// </summary>
        public static void Buttons(Form form, Control container, string okText, Func<bool> onOk, int width = 0)
        {
            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
            if (width > 0) row.MinimumSize = new Size(width, 0);
            var cancel = new Button { Text = Lang.Pick("Бекор қилиш", "Отмена"), DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(100, 28) };
            var ok = new Button { Text = okText, AutoSize = true, MinimumSize = new Size(100, 28) };
            ok.Click += delegate
            {
                try
                {
                    if (onOk == null || onOk())
                    {
                        form.DialogResult = DialogResult.OK;
                        form.Close();
                    }
                }
                catch (Exception ex)
                {
                    LMessageBox.Show(form, ex.Message, "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            row.Controls.Add(cancel);
            row.Controls.Add(ok);
            container.Controls.Add(row);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
        }

        /// <summary>The box's number (a comma is read as the decimal point); throws with the field's name when it is not a number of at least min.</summary>
        public static double ReadDouble(TextBox box, string name, double min)
        {
            string text = (box?.Text ?? string.Empty).Trim().Replace(',', '.');
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || double.IsNaN(v) || double.IsInfinity(v) || v < min)
            {
                box?.Focus();
                throw new FormatException("«" + name + "»: " + min.ToString(CultureInfo.InvariantCulture) + Lang.Pick(" дан кичик бўлмаган сон киритинг.", " — введите число не меньше этого."));
            }
            return v;
        }

        public static int ReadInt(TextBox box, string name, int min)
        {
            string text = (box?.Text ?? string.Empty).Trim();
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) || v < min)
            {
                box?.Focus();
                throw new FormatException("«" + name + "»: " + min.ToString(CultureInfo.InvariantCulture) + Lang.Pick(" дан кичик бўлмаган бутун сон киритинг.", " — введите целое число не меньше этого."));
            }
            return v;
        }
    }
}
