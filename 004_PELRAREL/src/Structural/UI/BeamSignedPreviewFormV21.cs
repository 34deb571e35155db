/*
 * Shows beam design results as a read-only grid under a header with the beam count and design
 * engine name, then waits for a decision. Generate sets Confirmed and returns OK. Cancel returns
 * Cancel and leaves Confirmed false.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using PELRAREL.Structural.Core;

namespace PELRAREL.Structural.UI;

public sealed class BeamSignedPreviewFormV21 : Form
{
    /// <summary>
    /// Only the Generate handler sets this to true, so callers can use it in place of checking
    /// DialogResult.
    /// </summary>
    public bool Confirmed { get; private set; }

    public BeamSignedPreviewFormV21(IReadOnlyList<BeamDesignResultV20> rows, string codeName)
    {
        Text = "PELRAREL Structural v2.1 — Signed Beam Design";
        Width = 1350;
        Height = 720;
        StartPosition = FormStartPosition.CenterParent;

        var header = new Label
        {
            Dock = DockStyle.Top,
            Height = 52,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Text =
                $"Beams: {rows.Count} | Design engine: {codeName} | " +
                "M+ -> Bottom As, M- -> Top As"
        };

        // The columns are generated from the public properties of BeamDesignResultV20, so changing
        // that type changes the grid.
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AutoGenerateColumns = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
            DataSource = rows
        };

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.RightToLeft
        };

        var generate = new Button { Text = "Generate Beam Rebar", Width = 190 };
        var cancel = new Button { Text = "Cancel", Width = 100 };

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
        // WinForms docks controls in reverse order of addition. Adding the Fill grid first makes
        // it take whatever space the top header and bottom panel leave.
        Controls.Add(grid);
        Controls.Add(header);
        Controls.Add(panel);
    }
}
