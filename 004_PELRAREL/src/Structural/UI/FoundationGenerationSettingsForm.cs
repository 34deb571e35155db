/*
 * Shows a modal dialog that edits FoundationGenerationSettings. It seeds six whole-number spinners
 * and a checkbox from the given settings or from defaults, laid out as label/control rows in a
 * two-column table. The OK handler copies every control into a new settings object, sets
 * DialogResult.OK and closes. Cancel closes without building anything. The object passed in is
 * never modified, so callers must read Settings after OK.
 */
using System.Windows.Forms;

namespace PELRAREL.Structural.UI;

public sealed class FoundationGenerationSettingsForm : Form
{
    readonly NumericUpDown _bottomCover;
    readonly NumericUpDown _topCover;
    readonly NumericUpDown _sideCover;
    readonly NumericUpDown _minSpacing;
    readonly NumericUpDown _maxSpacing;
    readonly NumericUpDown _spacingStep;
    readonly CheckBox _generateTop;

    /// <summary>
    /// This is null unless OK was clicked.
    /// </summary>
    public FoundationGenerationSettings Settings { get; private set; }

    public FoundationGenerationSettingsForm(
        FoundationGenerationSettings? initial = null)
    {
        var current = initial ?? new FoundationGenerationSettings();

        Text = "PelraRel — Пойдевор арматураси созламалари";
        Width = 520;
        Height = 430;
        StartPosition = FormStartPosition.CenterParent;

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 8,
            Padding = new Padding(12),
            AutoSize = true
        };

        // Each cover accepts 0–200 mm in 1 mm steps, so the 50/40/50 defaults fit.
        _bottomCover = CreateNumeric(current.BottomCoverMm, 0, 200, 1);
        _topCover = CreateNumeric(current.TopCoverMm, 0, 200, 1);
        _sideCover = CreateNumeric(current.SideCoverMm, 0, 200, 1);
        // Both spacing spinners share the 50–500 range with 10 mm steps. The default 100 and 300
        // lie inside it.
        _minSpacing = CreateNumeric(current.MinSpacingMm, 50, 500, 10);
        _maxSpacing = CreateNumeric(current.MaxSpacingMm, 50, 500, 10);
        // The spacing step accepts 5–100 in increments of 5, which covers the default of 10.
        _spacingStep = CreateNumeric(current.SpacingStepMm, 5, 100, 5);

        _generateTop = new CheckBox
        {
            Text = "Юқори тўрни минимал конструктив тўр сифатида яратиш",
            Checked = current.GenerateTopGridWhenRequiredIsZero,
            AutoSize = true
        };

        AddRow(table, "Пастки ҳимоя қатлами, мм", _bottomCover, 0);
        AddRow(table, "Юқори ҳимоя қатлами, мм", _topCover, 1);
        AddRow(table, "Ён ҳимоя қатлами, мм", _sideCover, 2);
        AddRow(table, "Энг кичик қадам, мм", _minSpacing, 3);
        AddRow(table, "Энг катта қадам, мм", _maxSpacing, 4);
        AddRow(table, "Қадам карралиги, мм", _spacingStep, 5);

        // The checkbox goes in row 6 and spans both columns because it carries its own text and
        // has no separate label.
        table.Controls.Add(_generateTop, 0, 6);
        table.SetColumnSpan(_generateTop, 2);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            FlowDirection = FlowDirection.RightToLeft
        };

        var ok = new Button { Text = "OK", Width = 100 };
        var cancel = new Button { Text = "Бекор қилиш", Width = 100 };

        ok.Click += (_, _) =>
        {
            // A fresh object is built rather than editing the initial one, so cancelling leaves
            // the caller's settings untouched.
            Settings = new FoundationGenerationSettings
            {
                BottomCoverMm = (double)_bottomCover.Value,
                TopCoverMm = (double)_topCover.Value,
                SideCoverMm = (double)_sideCover.Value,
                MinSpacingMm = (double)_minSpacing.Value,
                MaxSpacingMm = (double)_maxSpacing.Value,
                SpacingStepMm = (double)_spacingStep.Value,
                GenerateTopGridWhenRequiredIsZero = _generateTop.Checked
            };

            DialogResult = DialogResult.OK;
            Close();
        };

        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);

        // The table is added before the button panel so that, with reverse-order docking, the Fill
        // table takes the space left above the bottom-docked buttons.
        Controls.Add(table);
        Controls.Add(buttons);
    }

    /// <summary>
    /// DecimalPlaces 0 displays whole millimetres. Value is assigned after Minimum and Maximum, so
    /// an initial value outside them throws ArgumentOutOfRangeException.
    /// </summary>
    static NumericUpDown CreateNumeric(
        double value,
        decimal min,
        decimal max,
        decimal increment) =>
        new()
        {
            Minimum = min,
            Maximum = max,
            Increment = increment,
            DecimalPlaces = 0,
            Value = (decimal)value,
            Width = 140
        };

    /// <summary>
    /// The label goes in column 0 of the given row and the editor in column 1.
    /// </summary>
    static void AddRow(
        TableLayoutPanel table,
        string label,
        Control control,
        int row)
    {
        table.Controls.Add(
            new Label
            {
                Text = label,
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            },
            0,
            row);

        table.Controls.Add(control, 1, row);
    }
}
