/*
 * Modal dialog that collects an axial force N and two bending moments Mx and My for one biaxial
 * column check. The three NumericUpDown fields hold the editable values, and only the Check
 * handler copies them into the public properties and closes with DialogResult.OK. Callers should
 * read NKN, MxKNm and MyKNm only after that result; after Cancel they keep their default of 0.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PELRAREL.Structural.UI;

public sealed class ShnqColumnBiaxialSettingsFormV25 : Form {
    private readonly NumericUpDown _mx;
    private readonly NumericUpDown _my;
    private readonly NumericUpDown _n;
    public double NKN { get; private set; }
    public double MxKNm { get; private set; }
    public double MyKNm { get; private set; }
    public ShnqColumnBiaxialSettingsFormV25() {
        Text = "PELRAREL SHNQ — Column N-Mx-My Check";
        Width = 520; Height = 320; StartPosition = FormStartPosition.CenterParent;
        TableLayoutPanel grid = new() { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14) };
        // The starting values are 800 kN, 80 kNm and 40 kNm, and the symmetric ±100000 range also
        // accepts negative values.
        _n = Num(800, -100000, 100000, 10); _mx = Num(80, -100000, 100000, 5); _my = Num(40, -100000, 100000, 5);
        Add(grid, "N, kN", _n, 0); Add(grid, "Mx, kNm", _mx, 1); Add(grid, "My, kNm", _my, 2);
        Label note = new() { Text = "v2.5 uses a coarse equilibrium search for biaxial groundwork, not a production interaction surface.", AutoSize = true };
        grid.Controls.Add(note, 0, 3); grid.SetColumnSpan(note, 2);
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft };
        Button ok = new() { Text = "Check", Width = 100 }; Button cancel = new() { Text = "Cancel", Width = 100 };
        // The decimal control values are converted to double only at this point, so edits made
        // before Check never reach the properties.
        ok.Click += (_, _) => { NKN = (double)_n.Value; MxKNm = (double)_mx.Value; MyKNm = (double)_my.Value; DialogResult = DialogResult.OK; Close(); };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel); Controls.Add(grid); Controls.Add(buttons);
    }
    /// <summary>
    /// Minimum and Maximum come before Value in the initializer, so a start value such as 800 lies
    /// inside the range by the time it is assigned. The control's default 0–100 range would reject
    /// it.
    /// </summary>
    private static NumericUpDown Num(decimal v, decimal min, decimal max, decimal inc) => new() { Minimum = min, Maximum = max, Increment = inc, Value = v, DecimalPlaces = 2, Width = 150 };
    private static void Add(TableLayoutPanel t, string label, Control c, int row) { t.Controls.Add(new Label { Text = label, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft }, 0, row); t.Controls.Add(c, 1, row); }
}
