/*
 * Read-only grid preview of column design rows, shown before rebar generation. Confirmed becomes
 * true only when the generate button closes the dialog.
 */
using System.Drawing;
using System.Windows.Forms;
using PELRAREL.Structural.Workflow;

namespace PELRAREL.Structural.UI;

public sealed class ShnqColumnPreviewFormV26 : Form {
    public bool Confirmed { get; private set; }

    public ShnqColumnPreviewFormV26(IReadOnlyList<ShnqColumnDesignRowV26> rows) {
        Text = "PELRAREL SHNQ Column v2.6 — Preview";
        Width = 1350; Height = 720; StartPosition = FormStartPosition.CenterParent;
        var table = rows.Select(x => new {x.Demand.RevitElementId,NKN=x.Demand.NKN,Mx=x.Demand.MxKNm,My=x.Demand.MyKNm,N=x.Uniaxial?.Best?.TotalBars??0,D=x.Uniaxial?.Best?.BarDiameterMm??0,As=x.Uniaxial?.Best?.AsTotalMm2??0,In=x.Biaxial?.Residual??double.NaN,x.Status}).ToList();
        // Any status other than exactly READY_TO_DETAIL counts as Review, so 10 rows with 7 ready
        // read Ready: 7 | Review: 3.
        Label summary = new() { Dock = DockStyle.Top, Height = 48, TextAlign = ContentAlignment.MiddleLeft, Text = $"Columns: {rows.Count} | Ready: {rows.Count(x=>x.Status=="READY_TO_DETAIL")} | Review: {rows.Count(x=>x.Status!="READY_TO_DETAIL")}" };
        DataGridView grid = new(){Dock=DockStyle.Fill,ReadOnly=true,AutoGenerateColumns=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells,DataSource=table};
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft };
        Button ok = new() { Text = "Generate ready columns", Width = 190 }; Button cancel = new() { Text = "Cancel", Width = 100 };
        ok.Click += (_, _) => { Confirmed = true; DialogResult = DialogResult.OK; Close(); }; cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // Docking is laid out from the last-added control backwards, so the summary and buttons
        // added after the Fill grid take their edges first and the grid fills what remains.
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel); Controls.Add(grid); Controls.Add(summary); Controls.Add(buttons);
    }
}
