/*
 * Shows a fixed-size dialog that collects axis-dimensioning options and, on confirmation, packs
 * them into an OqOlchashSettings object exposed through Settings. The constructor lays out every
 * control once. In section mode (isSection) it reveals the grid and level checkboxes, pushes every
 * control below them down by 56 px and enlarges the window to match. OnOk validates the choices,
 * maps the side combo to OqSide, fills Settings and closes with OK. Cancel closes without touching
 * Settings, so callers should read Settings only after DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;
using PelraRel._09_Arxitektura.OqOlchash.Models;

namespace PelraRel._09_Arxitektura.OqOlchash.Forms;

/// <summary>
/// Sealed dialog whose only output is the Settings property; all option controls are kept as fields
/// so OnOk can read them after layout.
/// </summary>
public sealed class OqOlchashForm : PelrarelForm
{
    private readonly ComboBox _typeCombo;
    private readonly CheckBox _chain;
    private readonly CheckBox _overall;
    private readonly ComboBox _sideCombo;
    private readonly NumericUpDown _offset;
    private readonly NumericUpDown _gap;
    private readonly CheckBox _grids;
    private readonly CheckBox _levels;

    /// <summary>
    /// Stays null until OnOk passes validation; closing or cancelling the dialog leaves it null.
    /// </summary>
    public OqOlchashSettings Settings { get; private set; }

    /// <summary>
    /// Plan-view overload: with isSection and hasLevels false, the grid and level checkboxes stay
    /// hidden, so the result always has Grids true and Levels false.
    /// </summary>
    public OqOlchashForm(string info, List<DimTypeOption> types, int defaultTypeIndex)
        : this(info, types, defaultTypeIndex, false, false)
    {
    }

    public OqOlchashForm(string info, List<DimTypeOption> types, int defaultTypeIndex, bool isSection, bool hasLevels)
    {
        Text = "PelraRel — Ўқларни ўлчаш";
        // The 56 px height difference equals the extra offset applied to the lower controls in
        // section mode.
        Width = 520; Height = isSection ? 456 : 400;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9);

        Controls.Add(new Label { Text = isSection
                ? Lang.Pick("Кесим/фасадда ўқлар ва сатҳларга ўлчам занжирларини қўйиш", "Простановка размерных цепочек к осям и уровням на разрезе/фасаде")
                : "Актив планда ўқларга ўлчам занжирларини қўйиш",
            AutoSize = true, Font = new Font("Segoe UI", 11, FontStyle.Bold), Location = new Point(18, 14) });
        Controls.Add(new Label { Text = info, AutoSize = false, Size = new Size(470, 36),
            ForeColor = Color.FromArgb(20, 90, 160), Location = new Point(18, 44) });

        Controls.Add(new Label { Text = "Ўлчам тури:", AutoSize = true, Location = new Point(18, 92) });
        _typeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(230, 88), Size = new Size(258, 26) };
        // A null list is treated as empty, which leaves the combo with no selection and makes
        // DimType null in the result.
        foreach (var t in types ?? new List<DimTypeOption>()) _typeCombo.Items.Add(t);
        // Clamps the default into range, e.g. index 5 with 3 items selects 2, and -1 selects 0.
        if (_typeCombo.Items.Count > 0) _typeCombo.SelectedIndex = Math.Max(0, Math.Min(defaultTypeIndex, _typeCombo.Items.Count - 1));
        Controls.Add(_typeCombo);

        // Vertical shift that makes room for the two section-only checkboxes above the chain
        // options.
        int extra = isSection ? 56 : 0;
        _grids = new CheckBox { Text = Lang.Pick("Ўқлар (ўқдан ўққача)", "Оси (от оси до оси)"), AutoSize = true, Checked = true, Location = new Point(18, 124), Visible = isSection };
        Controls.Add(_grids);
        // Starts checked only when the view is a section that has levels; when there are no levels
        // it is disabled and unchecked, so it cannot be ticked.
        _levels = new CheckBox { Text = Lang.Pick("Сатҳлар (отметкалар орасидаги баландликлар)", "Уровни (высоты между отметками)"), AutoSize = true, Checked = isSection && hasLevels, Location = new Point(18, 150), Visible = isSection, Enabled = hasLevels };
        Controls.Add(_levels);
        _chain = new CheckBox { Text = "Оралиқ ўлчамлар (ўқдан ўққача занжир)", AutoSize = true, Checked = true, Location = new Point(18, 128 + extra) };
        Controls.Add(_chain);
        _overall = new CheckBox { Text = "Умумий ўлчам (биринчи ва охирги ўқ)", AutoSize = true, Checked = true, Location = new Point(18, 156 + extra) };
        Controls.Add(_overall);

        Controls.Add(new Label { Text = "Қайси томонда:", AutoSize = true, Location = new Point(18, 194 + extra) });
        _sideCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(230, 190 + extra), Size = new Size(258, 26) };
        _sideCombo.Items.AddRange(new object[] { "Юқори ва ўнг", "Пастки ва чап", "Иккала томонда" });
        _sideCombo.SelectedIndex = 0;
        Controls.Add(_sideCombo);

        Controls.Add(new Label { Text = "Ўқ учидан масофа, мм:", AutoSize = true, Location = new Point(18, 230 + extra) });
        _offset = new NumericUpDown { Location = new Point(230, 226 + extra), Size = new Size(80, 26), Minimum = 0, Maximum = 200, Value = 10 };
        Controls.Add(_offset);
        Controls.Add(new Label { Text = "Занжирлар оралиғи, мм:", AutoSize = true, Location = new Point(18, 266 + extra) });
        _gap = new NumericUpDown { Location = new Point(230, 262 + extra), Size = new Size(80, 26), Minimum = 2, Maximum = 100, Value = 8 };
        Controls.Add(_gap);
        Controls.Add(new Label { Text = "(қоғоздаги мм — кўриниш масштабига автоматик ўгирилади)",
            AutoSize = true, MaximumSize = new Size(178, 0), ForeColor = Color.Gray, Location = new Point(316, 236 + extra) });

        var ok = new Button { Text = "Ўлчаш", Size = new Size(120, 34), Location = new Point(270, 310 + extra) };
        ok.Click += OnOk;
        Controls.Add(ok);
        // Uses DialogResult instead of a handler, so it closes the form without running OnOk.
        var cancel = new Button { Text = "Бекор", Size = new Size(90, 34), Location = new Point(398, 310 + extra), DialogResult = DialogResult.Cancel };
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private void OnOk(object sender, EventArgs e)
    {
        // Applies only in section mode, since _grids is hidden in plan view; at least one of grids
        // or levels must be chosen.
        if (_grids.Visible && !_grids.Checked && !_levels.Checked)
        {
            LMessageBox.Show(Lang.Pick("Ўқлар ёки сатҳларни белгиланг.", "Отметьте оси или уровни."), "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // At least one chain type must be on, otherwise there would be nothing to dimension.
        if (!_chain.Checked && !_overall.Checked)
        {
            LMessageBox.Show("Камида битта занжирни белгиланг.", "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Index 1 gives PastkiVaChap and index 2 gives IkkalasiTomonda; index 0, the default,
        // gives YuqoriVaOng.
        OqSide side = _sideCombo.SelectedIndex == 1 ? OqSide.PastkiVaChap
                    : _sideCombo.SelectedIndex == 2 ? OqSide.IkkalasiTomonda : OqSide.YuqoriVaOng;
        // A hidden grid checkbox counts as grids on. Levels needs its checkbox to be visible,
        // enabled and checked. The offset and gap are copied as paper millimetres, from the
        // spinner ranges 0–200 and 2–100.
        Settings = new OqOlchashSettings
        {
            Chain = _chain.Checked,
            Overall = _overall.Checked,
            Grids = !_grids.Visible || _grids.Checked,
            Levels = _levels.Visible && _levels.Enabled && _levels.Checked,
            Side = side,
            OffsetMm = (double)_offset.Value,
            GapMm = (double)_gap.Value,
            DimType = _typeCombo.SelectedItem as DimTypeOption,
        };
        DialogResult = DialogResult.OK;
        Close();
    }
}
