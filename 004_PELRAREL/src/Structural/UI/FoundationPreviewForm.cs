/*
 * Previews a FoundationPreviewModel as a read-only grid under a summary of row, error and punching
 * warning counts. The model decides whether Generate can be clicked. Generate sets Confirmed and
 * returns OK, and Cancel returns Cancel.
 */
using System.Windows.Forms;
using System.Drawing;
using PELRAREL.Structural.Workflow;

namespace PELRAREL.Structural.UI;

public sealed class FoundationPreviewForm : Form
{
    /// <summary>
    /// This becomes true only through the Generate button.
    /// </summary>
    public bool Confirmed { get; private set; }

    public FoundationPreviewForm(FoundationPreviewModel model)
    {
        Text = "PELRAREL — Foundation Calculate / Preview / Reinforce";
        Width = 1250;
        Height = 700;
        StartPosition = FormStartPosition.CenterParent;

        var summary = new Label
        {
            Dock = DockStyle.Top,
            Height = 48,
            TextAlign = ContentAlignment.MiddleLeft,
            Text =
                $"Foundations: {model.Rows.Count} | " +
                $"Errors: {model.ErrorCount} | " +
                $"Punching warnings: {model.WarningCount}"
        };

        // The columns come from the public properties of the row type in model.Rows and are
        // stretched to fill the grid width.
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AutoGenerateColumns = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            DataSource = model.Rows
        };

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.RightToLeft
        };

        // When CanGenerate is false the button starts disabled, so only Cancel can close the
        // dialog with a result.
        var generate = new Button
        {
            Text = "Generate Foundations",
            Width = 190,
            Enabled = model.CanGenerate
        };

        var cancel = new Button
        {
            Text = "Cancel",
            Width = 110
        };

        generate.Click += (_, _) =>
        {
            Confirmed = true;
            DialogResult = DialogResult.OK;
            Close();
        };

        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        panel.Controls.Add(generate);
        panel.Controls.Add(cancel);

        // The Fill grid is added first so that the top summary and bottom panel, docked earlier in
        // layout, keep their heights.
        Controls.Add(grid);
        Controls.Add(summary);
        Controls.Add(panel);
    }
}
