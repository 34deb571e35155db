/*
 * Builds the same kind of update preview as the v2.7 form, but the planner also receives two
 * fingerprints. One is read from the host column in the document, the other is built from the
 * current design row, and both sit beside the existing generated count and the new bar layout.
 * ToList runs every Revit read during construction, before the dialog appears. Confirmed turns
 * true only through the apply button.
 */
using Autodesk.Revit.DB;
using System.Drawing;
using System.Windows.Forms;
using PELRAREL.Structural.Update;
using PELRAREL.Structural.Workflow;

namespace PELRAREL.Structural.UI;

public sealed class ShnqColumnUpdatePreviewFormV28 : System.Windows.Forms.Form
{
    public bool Confirmed { get; private set; }

    public ShnqColumnUpdatePreviewFormV28(Document doc, IReadOnlyList<ShnqColumnDesignRowV26> rows)
    {
        Text = "PelraRel — Колонна ҳисоби: ўзгаришлар";
        Width = 1350; Height = 720; StartPosition = FormStartPosition.CenterParent;

        var table = rows.Select(x =>
        {
            int id=x.Demand.RevitElementId;
            var snap=ShnqColumnGeneratedCollectorV27.Collect(doc,id);
            // fp comes from what the document stores for this host, while planned is derived from
            // the design row, so the planner has both to compare.
            string fp=ShnqColumnFingerprintReaderV28.ReadForHost(doc,id);
            string planned=ShnqColumnFingerprintAdapterV30.Build(x);
            // Without a best uniaxial option no plan is made and Harakat shows ERROR, though the
            // collector and fingerprint reads above have already run for that column.
            ShnqColumnUpdatePlanV28? plan=x.Uniaxial?.Best==null?null:ShnqColumnUpdatePlannerV28.Build(id,snap.Count,x.Uniaxial.Best.TotalBars,x.Uniaxial.Best.BarDiameterMm,fp,planned);
            // Izoh carries the planner message only for READY_TO_DETAIL rows; every other status
            // shows SKIP.
            return new{RevitId=id,EskiSoni=snap.Count,YangiSoni=x.Uniaxial?.Best?.TotalBars??0,Diametr=x.Uniaxial?.Best?.BarDiameterMm??0,Status=x.Status,Harakat=plan?.State.ToString()??"ERROR",Izoh=x.Status=="READY_TO_DETAIL"?plan?.Message:"SKIP"};
        }).ToList();

        Label summary = new() { Dock = DockStyle.Top, Height = 56, TextAlign = ContentAlignment.MiddleLeft, Text = "Ўзгармаган колонналар ўтказиб юборилади. Янгилашда фақат шу ҳисоб яратган арматура алмашади; қўлда қўйилган арматурага тегилмайди." };
        DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AutoGenerateColumns = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, DataSource = table };
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft };
        Button ok = new() { Text = "Қўллаш", Width = 150 }; Button cancel = new() { Text = "Бекор қилиш", Width = 100 };
        ok.Click += (_, _) => { Confirmed = true; DialogResult = DialogResult.OK; Close(); };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        Controls.Add(grid); Controls.Add(summary); Controls.Add(buttons);
    }
}
