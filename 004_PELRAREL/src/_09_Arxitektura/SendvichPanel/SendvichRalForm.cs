/*
 * A modal dialog that collects a RAL colour and a scope for colouring sandwich panels, then hands
 * them back through the Settings property. The constructor lays the controls out top to bottom
 * with a running y offset and preselects code 9003. Changes in the colour combo repaint the
 * swatch. The row radio button turns the two row-number boxes on and off. On OK, OnOk checks that
 * a colour is chosen, packs the colour, the mode and the row range into SpColorSettings, and
 * closes with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._09_Arxitektura.SendvichPanel
{
    /// <summary>
    /// Кўп панелга RAL ранги бериш: танланган панеллар (режим 1), панеллар турган деворлар
    /// (режим 2) ёки шу деворларда пастдан қаторлар бўйича (режим 3).
    /// </summary>
    public sealed class SendvichRalForm : PelrarelForm
    {
        /// <summary>
        /// Value is null while no valid colour is chosen or typed, so both Swatch and OnOk test it
        /// before using R, G and B.
        /// </summary>
        private readonly RalCombo _ral;
        private readonly Panel _swatch;
        /// <summary>
        /// All three buttons sit directly on the form, so checking one unchecks the others, and
        /// OnOk reads them as a single mode.
        /// </summary>
        private readonly RadioButton _sel, _wall, _rows;
        /// <summary>
        /// Each box is limited to 1–99, and the user may enter them in either order because OnOk
        /// sorts the pair.
        /// </summary>
        private readonly NumericUpDown _from, _to;

        /// <summary>
        /// This stays null unless OK succeeds with a valid colour, so a caller should read it only
        /// after ShowDialog returns OK.
        /// </summary>
        public SpColorSettings Settings { get; private set; }

        public SendvichRalForm(string info)
        {
            Text = "PelraRel — Панел ранги (RAL)";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);

            Controls.Add(new Label { Text = "Сэндвич панелларга RAL ранг бериш",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold), AutoSize = true, Location = new Point(18, 14) });
            Controls.Add(new Label { Text = info, ForeColor = Color.FromArgb(20, 90, 160), AutoSize = false,
                Size = new Size(444, 34), Location = new Point(18, 42) });

            // The y offset drives every row's position and the final window height: the radios
            // land at 124, 150 and 176, the note at 210 and the buttons at 254.
            int y = 84;
            Controls.Add(new Label { Text = "Ранг (RAL):", AutoSize = true, Location = new Point(18, y + 4) });
            _ral = new RalCombo(false) { Location = new Point(130, y), Size = new Size(280, 26) };
            Controls.Add(_ral);
            _swatch = new Panel { Location = new Point(420, y), Size = new Size(42, 24), BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(_swatch);
            // The selection is made before the change handlers are attached, so the explicit
            // Swatch call at the end of the constructor paints this first colour.
            _ral.SelectCode("9003");

            y += 40;
            _sel = Radio("Танланган панелларга", y, true); y += 26;
            _wall = Radio("Танланган панеллар деворидаги барча панелларга", y, false); y += 26;
            _rows = Radio("Шу деворларда пастдан қаторлар бўйича:", y, false);
            Controls.Add(new Label { Text = "дан", AutoSize = true, Location = new Point(338, y + 2) });
            _from = new NumericUpDown { Location = new Point(292, y - 2), Size = new Size(44, 26), Minimum = 1, Maximum = 99, Value = 1 };
            Controls.Add(_from);
            _to = new NumericUpDown { Location = new Point(370, y - 2), Size = new Size(44, 26), Minimum = 1, Maximum = 99, Value = 1 };
            Controls.Add(_to);
            Controls.Add(new Label { Text = "гача", AutoSize = true, Location = new Point(416, y + 2) });
            y += 34;

            Controls.Add(new Label {
                Text = "Материал «Сэндвич-панель RAL …» яратилади (ранг ва заливка). Ранг берилгач, маркалар ва ведомость қайта ҳисобланади.",
                ForeColor = Color.Gray, AutoSize = false, Size = new Size(444, 34), Location = new Point(18, y) });
            y += 44;

            var ok = new Button { Text = "Ранг бериш", Size = new Size(130, 34), Location = new Point(234, y) };
            ok.Click += OnOk;
            Controls.Add(ok);
            var cancel = new Button { Text = "Бекор", Size = new Size(90, 34), Location = new Point(372, y), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            // With the buttons at y = 254, the client area becomes 480 × 304.
            ClientSize = new Size(480, y + 50);

            _ral.SelectedIndexChanged += (_, __) => Swatch();
            // TextChanged is handled too, because typing a code can change Value without changing
            // the selected index.
            _ral.TextChanged += (_, __) => Swatch();
            _rows.CheckedChanged += (_, __) => _from.Enabled = _to.Enabled = _rows.Checked;
            // Row mode starts unchecked, and CheckedChanged fires only on a change, so the boxes
            // must be disabled here by hand.
            _from.Enabled = _to.Enabled = false;
            Swatch();
        }

        private RadioButton Radio(string text, int y, bool on)
        {
            var r = new RadioButton { Text = text, AutoSize = true, Checked = on, Location = new Point(18, y) };
            Controls.Add(r); return r;
        }

        private void Swatch()
        {
            var c = _ral.Value;
            // When no colour is chosen, the swatch falls back to the control background and looks
            // empty.
            _swatch.BackColor = c != null ? Color.FromArgb(c.R, c.G, c.B) : SystemColors.Control;
        }

        private void OnOk(object sender, EventArgs e)
        {
            var c = _ral.Value;
            // The method returns without setting DialogResult, so the dialog stays open for
            // another try.
            if (c == null) { LMessageBox.Show("RAL рангни рўйхатдан танланг ёки кодини ёзинг (масалан, 9003).", "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            Settings = new SpColorSettings
            {
                Ral = c,
                Mode = _wall.Checked ? SpColorMode.Wall : _rows.Checked ? SpColorMode.BottomRows : SpColorMode.Selected,
                RowFrom = (int)Math.Min(_from.Value, _to.Value),
                RowTo = (int)Math.Max(_from.Value, _to.Value)
            };
            DialogResult = DialogResult.OK; Close();
        }
    }
}
