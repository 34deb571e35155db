/*
 * Collects the settings for one numbering run and hands them back as a RaqamlashSettings snapshot.
 * The category list fills the category combo, and choosing a category refills the parameter combo.
 * Each edit to the prefix, suffix, start, step, format or parameter rebuilds the settings and
 * redraws a three-value sample. The two mode radio buttons enable or disable the controls that
 * only the automatic mode uses. OK checks that a category and a parameter are chosen, then stores
 * Settings and closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using PelraRel._09_Arxitektura.Raqamlash.Models;
using Color = System.Drawing.Color;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._09_Arxitektura.Raqamlash.Forms
{
    /// <summary>
    /// "Рақамлаш" командасининг оқими: категория → параметр → префикс + бошланғич рақам + қадам + формат → усул.
    /// Pick — бирма-бир босиб рақамлаш; Auto — бирданига, позиция бўйича тартиблаб.
    /// </summary>
    public sealed class RaqamlashForm : PelrarelForm
    {
        /// <summary>
        /// The category combo holds CategoryOption objects and the parameter combo holds
        /// ParamOption objects, so SelectedItem is cast back to those types rather than parsed from
        /// text.
        /// </summary>
        private readonly ComboBox _catCombo, _paramCombo;
        private readonly TextBox _prefix, _suffix;
        private readonly NumericUpDown _start, _step;
        private readonly ComboBox _padCombo;
        private readonly RadioButton _rbPick, _rbAuto;
        private readonly ComboBox _sortCombo;
        private readonly NumericUpDown _tol;
        private readonly CheckBox _onlySel, _skipFilled;
        private readonly Label _preview, _kindHint;
        /// <summary>
        /// Kept so UpdateModeState can re-enable the selection checkbox later only when the caller
        /// reported a nonzero selection.
        /// </summary>
        private readonly int _selCount;

        /// <summary>
        /// Stays null unless OnOk passes both checks, so it is meaningful only after the dialog
        /// returns OK.
        /// </summary>
        public RaqamlashSettings Settings { get; private set; }

        /// <summary>
        /// The order must match the five strings added to _sortCombo, because BuildSettings maps
        /// the combo's SelectedIndex straight into this array; reordering one without the other
        /// silently changes the sort that is applied.
        /// </summary>
        private static readonly RaqamSortMode[] SortModes =
        {
            RaqamSortMode.Rows,
            RaqamSortMode.Columns,
            RaqamSortMode.LeftToRight,
            RaqamSortMode.TopToBottom,
            RaqamSortMode.ByLevel
        };

        public RaqamlashForm(List<CategoryOption> categories, int selectionCount)
        {
            // A null list is treated as empty, which leaves both combos empty and makes OK stop at
            // the category warning.
            if (categories == null)
                categories = new List<CategoryOption>();
            _selCount = selectionCount;

            Text = "PelraRel — Рақамлаш";
            Width = 600; Height = 610;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f);

            // ── Сарлавҳа ──
            Controls.Add(new Label
            {
                Text = "\u04b2\u0430\u0440 \u049b\u0430\u043d\u0434\u0430\u0439 \u043f\u0430\u0440\u0430\u043c\u0435\u0442\u0440\u043d\u0438 \u043a\u0435\u0442\u043c\u0430-\u043a\u0435\u0442 \u0440\u0430\u049b\u0430\u043c\u043b\u0430\u0448",
                AutoSize = true, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Location = new Point(18, 14)
            });

            // ── Категория ──
            AddLabel("\u041a\u0430\u0442\u0435\u0433\u043e\u0440\u0438\u044f:", 18, 54);
            _catCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, 50), Size = new Size(420, 26) };
            foreach (var c in categories)
                _catCombo.Items.Add(c);
            // Attached before any item is selected; the first selection happens at the end of the
            // constructor, after every control exists.
            _catCombo.SelectedIndexChanged += OnCategoryChanged;
            Controls.Add(_catCombo);

            // ── Параметр ──
            AddLabel("\u041f\u0430\u0440\u0430\u043c\u0435\u0442\u0440:", 18, 90);
            _paramCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, 86), Size = new Size(420, 26) };
            // A new parameter can switch between a value kind that ignores prefix, suffix and
            // format and one that uses them, so the hint and the sample are both refreshed.
            _paramCombo.SelectedIndexChanged += (s, e) => { UpdateKindHint(); UpdatePreview(); };
            Controls.Add(_paramCombo);

            _kindHint = new Label
            {
                AutoSize = false, Location = new Point(150, 114), Size = new Size(420, 18),
                ForeColor = Color.FromArgb(150, 90, 0)
            };
            Controls.Add(_kindHint);

            // ── Префикс / суффикс ──
            AddLabel("\u041f\u0440\u0435\u0444\u0438\u043a\u0441:", 18, 142);
            _prefix = new TextBox { Location = new Point(150, 138), Size = new Size(150, 26) };
            _prefix.TextChanged += (s, e) => UpdatePreview();
            Controls.Add(_prefix);

            AddLabel("\u0421\u0443\u0444\u0444\u0438\u043a\u0441:", 320, 142);
            _suffix = new TextBox { Location = new Point(400, 138), Size = new Size(170, 26) };
            _suffix.TextChanged += (s, e) => UpdatePreview();
            Controls.Add(_suffix);

            // ── Бошланғич рақам + қадам + format ──
            AddLabel("\u0411\u043e\u0448\u043b\u0430\u043d\u0493\u0438\u0447:", 18, 178);
            // With start at most 1000000 and step at most 1000, the preview's largest value is
            // 1000000 + 2·1000 = 1002000, well inside int range.
            _start = new NumericUpDown { Location = new Point(150, 174), Size = new Size(80, 26), Minimum = 0, Maximum = 1000000, Value = 1 };
            _start.ValueChanged += (s, e) => UpdatePreview();
            Controls.Add(_start);

            AddLabel("\u049a\u0430\u0434\u0430\u043c:", 245, 178);
            _step = new NumericUpDown { Location = new Point(295, 174), Size = new Size(60, 26), Minimum = 1, Maximum = 1000, Value = 1 };
            _step.ValueChanged += (s, e) => UpdatePreview();
            Controls.Add(_step);

            AddLabel("\u0424\u043e\u0440\u043c\u0430\u0442:", 370, 178);
            _padCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(430, 174), Size = new Size(140, 26) };
            // BuildSettings turns this index into Pad as index + 1, so the three entries give 1, 2
            // and 3 digits.
            _padCombo.Items.AddRange(new object[] { "1, 2, 3", "01, 02, 03", "001, 002, 003" });
            // Set before the handler is attached, so this initial choice does not call
            // UpdatePreview.
            _padCombo.SelectedIndex = 0;
            _padCombo.SelectedIndexChanged += (s, e) => UpdatePreview();
            Controls.Add(_padCombo);

            _preview = new Label
            {
                AutoSize = false, Location = new Point(150, 208), Size = new Size(420, 22),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(20, 90, 160)
            };
            Controls.Add(_preview);

            // ── Усул гуруҳи ──
            var grpMethod = new GroupBox { Text = "\u0423\u0441\u0443\u043b", Location = new Point(18, 240), Size = new Size(552, 250) };
            Controls.Add(grpMethod);

            // Pick is the default. Switching mode raises CheckedChanged on both buttons, and
            // UpdateModeState gives the same result both times.
            _rbPick = new RadioButton { Text = "\u0411\u0438\u0440\u043c\u0430-\u0431\u0438\u0440 \u0431\u043e\u0441\u0438\u0431 \u0440\u0430\u049b\u0430\u043c\u043b\u0430\u0448 (\u0442\u0443\u0433\u0430\u0442\u0438\u0448: Esc)", AutoSize = true, Location = new Point(14, 26), Checked = true };
            _rbPick.CheckedChanged += (s, e) => UpdateModeState();
            grpMethod.Controls.Add(_rbPick);

            _rbAuto = new RadioButton { Text = "\u0410\u0432\u0442\u043e\u043c\u0430\u0442\u0438\u043a \u2014 \u0436\u043e\u0439\u043b\u0430\u0448\u0443\u0432\u0438 \u0431\u045e\u0439\u0438\u0447\u0430 \u0442\u0430\u0440\u0442\u0438\u0431\u043b\u0430\u0431, \u0431\u0438\u0440\u0434\u0430\u043d\u0438\u0433\u0430", AutoSize = true, Location = new Point(14, 54) };
            _rbAuto.CheckedChanged += (s, e) => UpdateModeState();
            grpMethod.Controls.Add(_rbAuto);

            grpMethod.Controls.Add(new Label { Text = "\u0422\u0430\u0440\u0442\u0438\u0431:", AutoSize = true, Location = new Point(34, 90) });
            _sortCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, 86), Size = new Size(385, 26) };
            _sortCombo.Items.AddRange(new object[]
            {
                "\u049a\u0430\u0442\u043e\u0440\u043b\u0430\u0440: \u044e\u049b\u043e\u0440\u0438\u0434\u0430\u043d \u043f\u0430\u0441\u0442\u0433\u0430, \u04b3\u0430\u0440 \u049b\u0430\u0442\u043e\u0440 \u0447\u0430\u043f\u0434\u0430\u043d \u045e\u043d\u0433\u0433\u0430",
                "\u0423\u0441\u0442\u0443\u043d\u043b\u0430\u0440: \u0447\u0430\u043f\u0434\u0430\u043d \u045e\u043d\u0433\u0433\u0430, \u04b3\u0430\u0440 \u0443\u0441\u0442\u0443\u043d \u044e\u049b\u043e\u0440\u0438\u0434\u0430\u043d \u043f\u0430\u0441\u0442\u0433\u0430",
                "\u0424\u0430\u049b\u0430\u0442 \u0447\u0430\u043f\u0434\u0430\u043d \u045e\u043d\u0433\u0433\u0430",
                "\u0424\u0430\u049b\u0430\u0442 \u044e\u049b\u043e\u0440\u0438\u0434\u0430\u043d \u043f\u0430\u0441\u0442\u0433\u0430",
                "\u0410\u0432\u0432\u0430\u043b \u049b\u0430\u0432\u0430\u0442\u043b\u0430\u0440 (\u043f\u0430\u0441\u0442\u0434\u0430\u043d \u044e\u049b\u043e\u0440\u0438\u0433\u0430), \u043a\u0435\u0439\u0438\u043d \u049b\u0430\u0442\u043e\u0440\u043b\u0430\u0440"
            });
            _sortCombo.SelectedIndex = 0;
            grpMethod.Controls.Add(_sortCombo);

            grpMethod.Controls.Add(new Label { Text = "\u049a\u0430\u0442\u043e\u0440 \u0434\u043e\u043f\u0443\u0441\u043a\u0438, \u043c\u043c:", AutoSize = true, Location = new Point(34, 126) });
            // The tolerance is in millimetres, with a default of 500 and a minimum of 1, and is
            // passed on as a double.
            _tol = new NumericUpDown { Location = new Point(150, 122), Size = new Size(90, 26), Minimum = 1, Maximum = 100000, Value = 500 };
            grpMethod.Controls.Add(_tol);
            grpMethod.Controls.Add(new Label { Text = "(Y \u0431\u045e\u0439\u0438\u0447\u0430 \u0448\u0443 \u043e\u0440\u0430\u043b\u0438\u049b\u0434\u0430\u0433\u0438 \u044d\u043b\u0435\u043c\u0435\u043d\u0442\u043b\u0430\u0440 \u0431\u0438\u0442\u0442\u0430 \u049b\u0430\u0442\u043e\u0440 \u04b3\u0438\u0441\u043e\u0431\u043b\u0430\u043d\u0430\u0434\u0438)", AutoSize = true, ForeColor = Color.Gray, Location = new Point(248, 126) });

            // Enabled and checked only when the caller reported selected elements. UpdateModeState
            // at the end of the constructor disables it again while Pick is the mode.
            _onlySel = new CheckBox { Text = "\u0424\u0430\u049b\u0430\u0442 \u0442\u0430\u043d\u043b\u0430\u043d\u0433\u0430\u043d \u044d\u043b\u0435\u043c\u0435\u043d\u0442\u043b\u0430\u0440 (" + selectionCount + " \u0442\u0430)", AutoSize = true, Location = new Point(34, 160), Enabled = selectionCount > 0, Checked = selectionCount > 0 };
            grpMethod.Controls.Add(_onlySel);

            _skipFilled = new CheckBox { Text = "\u041f\u0430\u0440\u0430\u043c\u0435\u0442\u0440\u0438 \u0430\u043b\u043b\u0430\u049b\u0430\u0447\u043e\u043d \u0442\u045e\u043b\u0434\u0438\u0440\u0438\u043b\u0433\u0430\u043d\u043b\u0430\u0440\u043d\u0438 \u045e\u0442\u043a\u0430\u0437\u0438\u0431 \u044e\u0431\u043e\u0440\u0438\u0448", AutoSize = true, Location = new Point(34, 188) };
            grpMethod.Controls.Add(_skipFilled);

            grpMethod.Controls.Add(new Label { Text = "\u0410\u0432\u0442\u043e\u043c\u0430\u0442\u0438\u043a \u0440\u0435\u0436\u0438\u043c\u0434\u0430 \u0440\u0430\u049b\u0430\u043c\u043b\u0430\u0448\u0434\u0430\u043d \u043e\u043b\u0434\u0438\u043d \u0442\u0430\u0441\u0434\u0438\u049b\u043b\u0430\u0448 \u0441\u045e\u0440\u0430\u043b\u0430\u0434\u0438.", AutoSize = true, ForeColor = Color.Gray, Location = new Point(34, 218) });

            // ── Форма тугмалари ──
            var ok = new Button { Text = "\u0411\u043e\u0448\u043b\u0430\u0448", Size = new Size(130, 34), Location = new Point(340, 510) };
            ok.Click += OnOk;
            Controls.Add(ok);
            // Closing through this button leaves Settings null, because OnOk is not run.
            var cancel = new Button { Text = "\u0411\u0435\u043a\u043e\u0440", Size = new Size(90, 34), Location = new Point(480, 510), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);

            // Enter runs OnOk with its validation and Esc cancels.
            AcceptButton = ok;
            CancelButton = cancel;

            // Selecting index 0 raises OnCategoryChanged, which fills the parameter combo before
            // the first preview is drawn.
            if (_catCombo.Items.Count > 0)
                _catCombo.SelectedIndex = 0;
            UpdateModeState();
            UpdatePreview();
        }

        private void AddLabel(string text, int x, int y)
        {
            Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(x, y) });
        }

        private void OnCategoryChanged(object sender, EventArgs e)
        {
            // The old parameter name is read before the list is cleared, so switching category
            // keeps the same-named parameter. Example: "Mark" was chosen, and the new category
            // lists [Comments, Mark], so keep becomes 1.
            string prev = SelectedParam() != null ? SelectedParam().Name : null;
            _paramCombo.Items.Clear();

            var cat = _catCombo.SelectedItem as CategoryOption;
            // With no category the parameter list stays empty, and OK later warns about the
            // category.
            if (cat == null) return;
            int keep = -1;
            for (int i = 0; i < cat.Params.Count; i++)
            {
                _paramCombo.Items.Add(cat.Params[i]);
                if (prev != null && cat.Params[i].Name == prev) keep = i;
            }
            // An empty parameter list leaves nothing selected, so ParameterName becomes null and
            // OK warns.
            if (_paramCombo.Items.Count > 0)
                _paramCombo.SelectedIndex = keep >= 0 ? keep : 0;
            // Called directly so the hint is also cleared when the new category has no parameters
            // and no selection event follows.
            UpdateKindHint();
        }

        private ParamOption SelectedParam()
        {
            return _paramCombo.SelectedItem as ParamOption;
        }

        private void UpdateKindHint()
        {
            var p = SelectedParam();
            // The hint appears only when a parameter is selected and its Kind differs from one
            // fixed kind string; otherwise it is blank.
            _kindHint.Text = p != null && p.Kind != "\u043c\u0430\u0442\u043d"
                ? "\u0421\u043e\u043d \u043f\u0430\u0440\u0430\u043c\u0435\u0442\u0440: \u043f\u0440\u0435\u0444\u0438\u043a\u0441, \u0441\u0443\u0444\u0444\u0438\u043a\u0441 \u0432\u0430 \u0444\u043e\u0440\u043c\u0430\u0442 \u0451\u0437\u0438\u043b\u043c\u0430\u0439\u0434\u0438 \u2014 \u0444\u0430\u049b\u0430\u0442 \u0440\u0430\u049b\u0430\u043c."
                : string.Empty;
        }

        private void UpdateModeState()
        {
            bool auto = _rbAuto.Checked;
            _sortCombo.Enabled = auto;
            _tol.Enabled = auto;
            _skipFilled.Enabled = auto;
            // The selection checkbox needs both automatic mode and a nonzero selection count.
            _onlySel.Enabled = auto && _selCount > 0;
        }

        private RaqamlashSettings BuildSettings()
        {
            // Builds a fresh snapshot on every call. Math.Max turns a missing sort selection (-1)
            // into the first mode. OnlySelection needs the checkbox to be enabled as well as
            // checked, so a checked box that Pick mode disabled counts as false.
            return new RaqamlashSettings
            {
                Category = _catCombo.SelectedItem as CategoryOption,
                ParameterName = SelectedParam() != null ? SelectedParam().Name : null,
                Prefix = _prefix.Text ?? string.Empty,
                Suffix = _suffix.Text ?? string.Empty,
                StartNumber = (int)_start.Value,
                Step = (int)_step.Value,
                Pad = _padCombo.SelectedIndex + 1,
                AutoMode = _rbAuto.Checked,
                SortMode = SortModes[Math.Max(0, _sortCombo.SelectedIndex)],
                ToleranceMm = (double)_tol.Value,
                OnlySelection = _onlySel.Enabled && _onlySel.Checked,
                SkipFilled = _skipFilled.Checked
            };
        }

        private void UpdatePreview()
        {
            // Returns while any of these controls is still null, so a handler that fires before
            // the constructor has created them does nothing.
            if (_preview == null || _padCombo == null || _sortCombo == null || _tol == null || _onlySel == null || _skipFilled == null)
                return;
            var s = BuildSettings();
            int x = s.StartNumber;
            // Shows the first three values start, start+step and start+2·step. Example: prefix
            // "A-", start 1, step 2, format index 1 (Pad 2) gives "A-01, A-03, A-05".
            _preview.Text = "Намуна:  " + s.Format(x) + ",  " + s.Format(x + s.Step) + ",  " + s.Format(x + 2 * s.Step) + " …";
        }

        private void OnOk(object sender, EventArgs e)
        {
            var s = BuildSettings();
            // The category is checked before the parameter, and each failure returns with the form
            // still open so the user can correct it.
            if (s.Category == null)
            {
                LMessageBox.Show("\u041a\u0430\u0442\u0435\u0433\u043e\u0440\u0438\u044f\u043d\u0438 \u0442\u0430\u043d\u043b\u0430\u043d\u0433.", "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(s.ParameterName))
            {
                LMessageBox.Show("\u041f\u0430\u0440\u0430\u043c\u0435\u0442\u0440\u043d\u0438 \u0442\u0430\u043d\u043b\u0430\u043d\u0433.", "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Settings is assigned only after both checks pass, so a caller that sees OK always
            // receives a category and a non-blank parameter name.
            Settings = s;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
