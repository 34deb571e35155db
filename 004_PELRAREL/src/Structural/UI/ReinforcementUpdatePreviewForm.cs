/*
 * Lists ReinforcementUpdateRow items in a read-only grid, with a notice that only
 * PELRAREL-generated rebar is updated and hand-drawn rebar is not deleted. The caller gets
 * Confirmed = true and OK, or Cancel.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using PELRAREL.Structural.Update;

namespace PELRAREL.Structural.UI;

public sealed class ReinforcementUpdatePreviewForm : Form
{
    public bool Confirmed { get; private set; }
    public ReinforcementUpdatePreviewForm(IReadOnlyList<ReinforcementUpdateRow> rows)
    {
        Text = "PELRAREL — Арматура Preview / Update";
        Width = 1100;
        Height = 650;
        // Unlike the other dialogs here, this one centres on the screen rather than on its parent.
        StartPosition = FormStartPosition.CenterScreen;
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoGenerateColumns = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, DataSource = rows };
        var label = new Label { Dock = DockStyle.Top, Height = 42, TextAlign = ContentAlignment.MiddleLeft, Text = "Фақат PELRAREL-generated Rebar Update қилинади. Қўлда чизилган Rebar ўчирилмайди." };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft };
        var ok = new Button { Text="Generate / Update", Width=180 }; var cancel = new Button { Text="Отмена", Width=120 };
        // Confirmed is set only by the Generate / Update button.
        ok.Click += (_,_) => { Confirmed=true; DialogResult=DialogResult.OK; Close(); }; cancel.Click += (_,_)=>{DialogResult=DialogResult.Cancel;Close();};
        // The grid is added first so that, under reverse-order docking, it fills the space between
        // the top label and the bottom panel.
        panel.Controls.Add(ok); panel.Controls.Add(cancel); Controls.Add(grid); Controls.Add(label); Controls.Add(panel);
    }
}
