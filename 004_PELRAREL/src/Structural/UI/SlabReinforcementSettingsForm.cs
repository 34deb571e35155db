/*
 * Dialog that edits slab reinforcement settings, prefilled from the passed instance or from a new
 * default SlabReinforcementSettings. On OK it creates a fresh settings object from the controls
 * rather than changing the one passed in, so the caller's object is left as it was. Settings stays
 * null after Cancel. One cover input drives all three cover values.
 */
using System.Drawing;
using System.Windows.Forms;
using PELRAREL.Structural.Slab;

namespace PELRAREL.Structural.UI;

public sealed class SlabReinforcementSettingsForm : Form
{
    private readonly NumericUpDown _cover;
    private readonly NumericUpDown _minSpacing;
    private readonly NumericUpDown _maxSpacing;
    private readonly NumericUpDown _openingClearance;
    private readonly CheckBox _clip;

    public SlabReinforcementSettings? Settings { get; private set; }

    public SlabReinforcementSettingsForm(SlabReinforcementSettings? initial = null)
    {
        SlabReinforcementSettings s = initial ?? new SlabReinforcementSettings();
        Text = "PelraRel — Плита арматураси созламалари";
        Width = 540; Height = 380; StartPosition = FormStartPosition.CenterParent;

        TableLayoutPanel grid = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12)
        };

        // Only BottomCoverMm seeds the cover field; the incoming top and side covers are not shown
        // and are replaced by this one value on OK.
        _cover = Num(s.BottomCoverMm, 15, 100, 5);
        // Minimum spacing is limited to 50–300 mm and maximum spacing to 100–500 mm, both in 10 mm
        // steps.
        _minSpacing = Num(s.MinSpacingMm, 50, 300, 10);
        _maxSpacing = Num(s.MaxSpacingMm, 100, 500, 10);
        _openingClearance = Num(s.OpeningClearanceMm, 0, 500, 10);
        // The checkbox mirrors SkipBarsCrossingOpenings in both directions: it is seeded from it
        // and written back to it on OK.
        _clip = new CheckBox
        {
            Text = "Проёмдан ўтувчи асосий стерженларни кесиш",
            Checked = s.SkipBarsCrossingOpenings,
            AutoSize = true
        };

        Add(grid, "Ҳимоя қатлами, мм", _cover, 0);
        Add(grid, "Энг кичик қадам, мм", _minSpacing, 1);
        Add(grid, "Энг катта қадам, мм", _maxSpacing, 2);
        Add(grid, "Проёмгача масофа, мм", _openingClearance, 3);
        // The checkbox sits in row 4 and spans both columns because it has no separate label.
        grid.Controls.Add(_clip, 0, 4);
        grid.SetColumnSpan(_clip, 2);

        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft };
        Button ok = new() { Text = "OK", Width = 100 };
        Button cancel = new() { Text = "Бекор қилиш", Width = 100 };
        ok.Click += (_, _) =>
        {
            Settings = new SlabReinforcementSettings
            {
                BottomCoverMm = (double)_cover.Value,
                TopCoverMm = (double)_cover.Value,
                SideCoverMm = (double)_cover.Value,
                MinSpacingMm = (double)_minSpacing.Value,
                MaxSpacingMm = (double)_maxSpacing.Value,
                OpeningClearanceMm = (double)_openingClearance.Value,
                SkipBarsCrossingOpenings = _clip.Checked
            };
            DialogResult = DialogResult.OK;
            Close();
        };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        // The Fill grid is added before the Bottom button bar, so docking gives the bar its edge
        // first and the grid takes the rest.
        Controls.Add(grid);
        Controls.Add(buttons);
    }

    /// <summary>
    /// The bounds are set before Value, so each initial setting must fall inside them, for example
    /// cover 15–100 mm. Otherwise the Value setter throws ArgumentOutOfRangeException. The double
    /// is cast to decimal, and DecimalPlaces stays at 0.
    /// </summary>
    private static NumericUpDown Num(double value, decimal min, decimal max, decimal inc)
        => new() { Minimum = min, Maximum = max, Increment = inc, Value = (decimal)value, Width = 140 };

    private static void Add(TableLayoutPanel t, string label, Control c, int row)
    {
        t.Controls.Add(new Label { Text = label, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        t.Controls.Add(c, 1, row);
    }
}
