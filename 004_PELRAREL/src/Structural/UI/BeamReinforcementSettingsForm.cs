/*
 * Shows a modal dialog for editing beam reinforcement settings, seeded from the given settings or
 * from defaults. The OK handler builds a new BeamReinforcementSettings from the four spinners,
 * sets DialogResult and closes. One cover spinner feeds the side, top and bottom cover alike. The
 * support zone is shown as a percentage of L but stored as a fraction.
 */
using System.Drawing;
using System.Windows.Forms;
using PELRAREL.Structural.Beam;

namespace PELRAREL.Structural.UI;

public sealed class BeamReinforcementSettingsForm : Form
{
    readonly NumericUpDown _cover;
    readonly NumericUpDown _mid;
    readonly NumericUpDown _support;
    readonly NumericUpDown _ratio;
    /// <summary>
    /// This is assigned only in the OK handler, so it stays null after Cancel or after closing the
    /// window any other way.
    /// </summary>
    public BeamReinforcementSettings Settings { get; private set; }
    public BeamReinforcementSettingsForm(BeamReinforcementSettings? initial = null)
    {
        var s = initial ?? new BeamReinforcementSettings();
        Text = "PelraRel — Тўсин арматураси созламалари";
        Width = 520;
        Height = 360;
        StartPosition = FormStartPosition.CenterParent;
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        // Only SideCoverMm seeds the cover spinner, yet on OK its value is written to all three
        // cover properties.
        _cover = Num(s.SideCoverMm, 20, 100, 5);
        _mid = Num(s.StirrupSpacingMidMm, 50, 400, 10);
        _support = Num(s.StirrupSpacingSupportMm, 50, 300, 10);
        // The fraction is shown as a percent, for example 0.25 becomes 25. The 10–45 range limits
        // the stored ratio to 0.10–0.45.
        _ratio = Num(s.SupportZoneLengthRatio * 100, 10, 45, 5);
        Add(table, "Ҳимоя қатлами, мм", _cover, 0);
        Add(table, "Оралиқда хомут қадами, мм", _mid, 1);
        Add(table, "Таянчда хомут қадами, мм", _support, 2);
        Add(table, "Таянч зонаси, L дан %", _ratio, 3);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft };
        var ok = new Button { Text = "OK", Width = 100 };
        var cancel = new Button { Text = "Бекор қилиш", Width = 100 };
        // The percent is divided back to a fraction, for example 30 becomes 0.30.
        ok.Click += (_, _) => { Settings = new BeamReinforcementSettings { SideCoverMm = (double)_cover.Value, TopCoverMm = (double)_cover.Value, BottomCoverMm = (double)_cover.Value, StirrupSpacingMidMm = (double)_mid.Value, StirrupSpacingSupportMm = (double)_support.Value, SupportZoneLengthRatio = (double)_ratio.Value / 100 }; DialogResult = DialogResult.OK; Close(); };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        panel.Controls.Add(ok); panel.Controls.Add(cancel);
        Controls.Add(table); Controls.Add(panel);
    }
    /// <summary>
    /// Minimum and Maximum are assigned before Value, so the range check uses the new limits.
    /// NumericUpDown throws ArgumentOutOfRangeException when the initial value falls outside them.
    /// </summary>
    static NumericUpDown Num(double value, decimal min, decimal max, decimal inc) => new() { Minimum=min,Maximum=max,Increment=inc,Value=(decimal)value,Width=140 };
    static void Add(TableLayoutPanel t, string label, Control c, int row) { t.Controls.Add(new Label { Text=label, AutoSize=true, TextAlign=ContentAlignment.MiddleLeft }, 0, row); t.Controls.Add(c, 1, row); }
}
