/*
 * Preview for replacing generated column rebar. For every design row it counts the generated Rebar
 * already collected for that column in the Revit document and passes that count, with the new bar
 * count and diameter, to the planner. It then lists the planner's state and message per column.
 * ToList evaluates all of this in the constructor, so the grid does not follow model changes made
 * while the dialog is open. Confirmed is set only by the update button.
 */
using Autodesk.Revit.DB;
using System.Drawing;
using System.Windows.Forms;
using PELRAREL.Structural.Update;
using PELRAREL.Structural.Workflow;

namespace PELRAREL.Structural.UI;

public sealed class ShnqColumnUpdatePreviewFormV27 : System.Windows.Forms.Form {
    public bool Confirmed { get; private set; }

    public ShnqColumnUpdatePreviewFormV27(Document doc, IReadOnlyList<ShnqColumnDesignRowV26> rows) {
        Text = "PELRAREL SHNQ Column v2.7 — Safe Update Preview";
        Width = 1300; Height = 700; StartPosition = FormStartPosition.CenterParent;

        var table = rows.Select(x => {
            int oldCount = ShnqColumnGeneratedCollectorV27.Collect(doc, x.Demand.RevitElementId).Count;
            // No plan is built when the row has no best uniaxial option, and the Action column
            // then shows ERROR.
            ShnqColumnUpdatePlanV27? plan = x.Uniaxial?.Best == null ? null : ShnqColumnUpdatePlannerV27.Build(x.Demand.RevitElementId, oldCount, x.Uniaxial.Best.TotalBars, x.Uniaxial.Best.BarDiameterMm);
            // Rows that are not READY_TO_DETAIL show SKIP in Detail even when a plan exists, while
            // their Action still shows the planner state.
            return new { x.Demand.RevitElementId, OldGenerated = oldCount, New = x.Uniaxial?.Best?.TotalBars ?? 0, D = x.Uniaxial?.Best?.BarDiameterMm ?? 0, Action = plan?.State.ToString() ?? "ERROR", x.Status, Detail = x.Status == "READY_TO_DETAIL" ? plan?.Message : "SKIP" };
        }).ToList();

        Label summary = new() { Dock = DockStyle.Top, Height = 52, TextAlign = ContentAlignment.MiddleLeft, Text = "Only PELRAREL-owned Rebar for the same column is replaced. Manual Rebar is untouched. Any per-column failure rolls that column update back." };
        DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AutoGenerateColumns = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, DataSource = table };
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft };
        Button ok = new() { Text = "Safe Generate / Update", Width = 190 }; Button cancel = new() { Text = "Cancel", Width = 100 };
        ok.Click += (_, _) => { Confirmed = true; DialogResult = DialogResult.OK; Close(); }; cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        Controls.Add(grid); Controls.Add(summary); Controls.Add(buttons);
    }
}
