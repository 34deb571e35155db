/*
 * Builds and runs a fixed-size modal dialog that gathers options for automatically placing
 * dimension chains and spot elevations on the active section view. The constructor lays controls
 * out top to bottom with a running y coordinate, using the Combo and Check helpers, which add each
 * control to the form as they create it. On OK, OnOk checks that at least one placement option is
 * ticked, copies every control's state into a new RazrezSettings, and closes the form with
 * DialogResult.OK. The caller reads Settings after ShowDialog returns OK; if the dialog is
 * cancelled, Settings stays null.
 */
namespace PelraRel._09_Arxitektura.RazrezOtmetka
{
    using System;
    using System.Collections.Generic;
    using Autodesk.Revit.DB;
    using PelraRel.Core.Localization;
    using PelraRel.Core.UI;

    /// <summary>PelraRel-uslubidagi modal forma — kesim ko‘rinishidagi belgilash sozlamalari.</summary>
    public sealed class RazrezOtmetkaForm : PelrarelForm
    {
        /// <summary>
        /// Control fields are kept only so OnOk can read their state; every other control is added
        /// to Controls and then left alone.
        /// </summary>
        private readonly System.Windows.Forms.ComboBox _dimType, _spotType, _side;
        private readonly System.Windows.Forms.CheckBox _gridChain, _gridOverall, _outerChain, _outerOverall;
        private readonly System.Windows.Forms.CheckBox _inner, _spots, _beams, _deleteOld;
        private readonly System.Windows.Forms.NumericUpDown _offset, _gap;

        /// <summary>
        /// Null until OnOk passes validation, so callers must check DialogResult before using it.
        /// </summary>
        public RazrezSettings Settings { get; private set; }

        /// <summary>
        /// dimDef and spotDef are preferred list indexes; Combo clamps them into range, so a value
        /// that is out of range still selects an item.
        /// </summary>
        public RazrezOtmetkaForm(string info, List<RzTypeOption> dimTypes, int dimDef,
            List<RzTypeOption> spotTypes, int spotDef)
        {
            Text = "PelraRel — Разрез: отметка ва ўлчамлар";
            ClientSize = new System.Drawing.Size(520, 486);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Font = new System.Drawing.Font("Segoe UI", 9F);

            Controls.Add(new System.Windows.Forms.Label
            {
                Text = "Актив разрезга отметка ва ўлчамларни автоматик қўйиш",
                AutoSize = true,
                Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold),
                Location = new System.Drawing.Point(18, 14),
            });
            // With AutoSize off, the fixed 484x34 box wraps a long info text inside its bounds
            // instead of widening the form.
            Controls.Add(new System.Windows.Forms.Label
            {
                Text = info,
                AutoSize = false,
                Size = new System.Drawing.Size(484, 34),
                ForeColor = System.Drawing.Color.FromArgb(20, 90, 160),
                Location = new System.Drawing.Point(18, 42),
            });

            // Each row adds its own height to y, so inserting a row pushes all later rows and the
            // buttons down.
            int y = 82;
            _dimType = Combo("Ўлчам тури:", y, dimTypes, dimDef);
            y += 34;
            _spotType = Combo("Отметка тури:", y, spotTypes, spotDef);
            // The larger step of 42, against 34, leaves a visual gap between the type combos and
            // the checkbox block.
            y += 42;

            _gridChain = Check("Ўқлар орасидаги ўлчамлар (пастда)", 18, y, true);
            _gridOverall = Check("Умумий узунлик", 300, y, true);
            y += 28;
            _outerChain = Check("Плита устлари бўйича баландлик занжири", 18, y, true);
            _outerOverall = Check("Умумий баландлик", 300, y, true);
            y += 28;
            _spots = Check("Отметкалар (плита, том, фундамент усти)", 18, y, true);
            y += 28;
            _inner = Check("Ички занжирлар: плита/балка қалинлиги ва баландликлар", 18, y, true);
            y += 28;
            _beams = Check("Балкаларни ҳам ҳисобга олиш", 36, y, true);
            y += 36;

            Controls.Add(new System.Windows.Forms.Label { Text = "Отметка ва баландлик:", AutoSize = true, Location = new System.Drawing.Point(18, y + 4) });
            // Item order matters: OnOk maps index 1 to RzSide.Right, index 2 to RzSide.Both and
            // anything else to RzSide.Left.
            _side = new System.Windows.Forms.ComboBox
            {
                DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(190, y), Size = new System.Drawing.Size(312, 26),
            };
            _side.Items.AddRange(new object[] { "Чап томонда", "Ўнг томонда", "Иккала томонда" });
            _side.SelectedIndex = 0;
            Controls.Add(_side);
            y += 36;

            Controls.Add(new System.Windows.Forms.Label { Text = "Биринчи занжиргача, мм:", AutoSize = true, Location = new System.Drawing.Point(18, y + 4) });
            // Paper millimetres in the range 2..100; the default of 10 matches the RazrezSettings
            // default.
            _offset = new System.Windows.Forms.NumericUpDown
            {
                Location = new System.Drawing.Point(190, y), Size = new System.Drawing.Size(70, 26),
                Minimum = 2, Maximum = 100, Value = 10,
            };
            Controls.Add(_offset);
            Controls.Add(new System.Windows.Forms.Label { Text = "Занжирлар оралиғи, мм:", AutoSize = true, Location = new System.Drawing.Point(280, y + 4) });
            // Spacing between successive chains, 4..50 mm, with a default of 8, matching
            // RazrezSettings.GapMm.
            _gap = new System.Windows.Forms.NumericUpDown
            {
                Location = new System.Drawing.Point(432, y), Size = new System.Drawing.Size(70, 26),
                Minimum = 4, Maximum = 50, Value = 8,
            };
            Controls.Add(_gap);
            y += 30;

            Controls.Add(new System.Windows.Forms.Label
            {
                Text = "(қоғоздаги мм — кўриниш масштабига автоматик ўгирилади)",
                AutoSize = true, ForeColor = System.Drawing.Color.Gray,
                Location = new System.Drawing.Point(18, y),
            });
            y += 28;

            _deleteOld = Check("Олдин шу буйруқ қўйган ўлчам ва отметкаларни ўчириш", 18, y, true);
            y += 40;

            // The OK button has no DialogResult, so OnOk can refuse and keep the dialog open;
            // Cancel closes directly with DialogResult.Cancel.
            var ok = new System.Windows.Forms.Button { Text = "Қўйиш", Size = new System.Drawing.Size(120, 34), Location = new System.Drawing.Point(284, y) };
            ok.Click += OnOk;
            Controls.Add(ok);
            var cancel = new System.Windows.Forms.Button { Text = "Бекор", Size = new System.Drawing.Size(90, 34), Location = new System.Drawing.Point(412, y), DialogResult = System.Windows.Forms.DialogResult.Cancel };
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            // Worked height: y runs 82→116→158→186→214→242→270→306→342→372→400→440, giving a
            // client area of 520x490.
            ClientSize = new System.Drawing.Size(520, y + 50);

            // Only a change fires this handler; _inner starts checked, so _beams starts enabled. A
            // disabled _beams still passes its Checked value to IncludeBeams.
            _inner.CheckedChanged += delegate { _beams.Enabled = _inner.Checked; };
        }

        /// <summary>
        /// With a null or empty list the combo has no selection, so SelectedItem, and therefore
        /// DimType or SpotType, ends up null. Example: def=5 with 3 items selects index 2; def=-1
        /// selects 0.
        /// </summary>
        private System.Windows.Forms.ComboBox Combo(string label, int y, List<RzTypeOption> items, int def)
        {
            Controls.Add(new System.Windows.Forms.Label { Text = label, AutoSize = true, Location = new System.Drawing.Point(18, y + 4) });
            var cb = new System.Windows.Forms.ComboBox
            {
                DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(190, y), Size = new System.Drawing.Size(312, 26),
            };
            foreach (var it in items ?? new List<RzTypeOption>())
            {
                cb.Items.Add(it);
            }

            if (cb.Items.Count > 0)
            {
                cb.SelectedIndex = Math.Max(0, Math.Min(def, cb.Items.Count - 1));
            }

            Controls.Add(cb);
            return cb;
        }

        private System.Windows.Forms.CheckBox Check(string text, int x, int y, bool on)
        {
            var c = new System.Windows.Forms.CheckBox { Text = text, AutoSize = true, Checked = on, Location = new System.Drawing.Point(x, y) };
            Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Only the six placement options count toward the at-least-one rule; IncludeBeams or
        /// DeleteOld ticked alone is rejected. Returning early leaves the form open.
        /// </summary>
        private void OnOk(object sender, EventArgs e)
        {
            if (!_gridChain.Checked && !_gridOverall.Checked && !_outerChain.Checked && !_outerOverall.Checked
                && !_spots.Checked && !_inner.Checked)
            {
                LMessageBox.Show("Камида битта бандни белгиланг.", "PelraRel", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // The combo selections are cast with `as`, so an empty combo yields a null type option
            // rather than an exception.
            Settings = new RazrezSettings
            {
                GridChain = _gridChain.Checked,
                GridOverall = _gridOverall.Checked,
                OuterChain = _outerChain.Checked,
                OuterOverall = _outerOverall.Checked,
                Spots = _spots.Checked,
                InnerChains = _inner.Checked,
                IncludeBeams = _beams.Checked,
                DeleteOld = _deleteOld.Checked,
                Side = _side.SelectedIndex == 1 ? RzSide.Right : (_side.SelectedIndex == 2 ? RzSide.Both : RzSide.Left),
                OffsetMm = (double)_offset.Value,
                GapMm = (double)_gap.Value,
                DimType = _dimType.SelectedItem as RzTypeOption,
                SpotType = _spotType.SelectedItem as RzTypeOption,
            };
            // Setting DialogResult on a modal form already ends ShowDialog; Close then closes the
            // form.
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
    }

    /// <summary>Ўлчам ёки отметка тури.</summary>
    public sealed class RzTypeOption
    {
        /// <summary>
        /// Display text for the combo; ToString returns it because ComboBox shows items through
        /// ToString.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The Revit element id of the chosen type, passed on untouched through RazrezSettings.
        /// </summary>
        public ElementId Id { get; set; }
        public override string ToString() { return Name; }
    }

    /// <summary>
    /// Carries the dialog's choices to the caller; the property defaults mirror the form's initial
    /// control states.
    /// </summary>
    public sealed class RazrezSettings
    {
        public bool GridChain { get; set; } = true;
        public bool GridOverall { get; set; } = true;
        public bool OuterChain { get; set; } = true;
        public bool OuterOverall { get; set; } = true;
        public bool InnerChains { get; set; } = true;
        public bool Spots { get; set; } = true;
        public bool IncludeBeams { get; set; } = true;
        public bool DeleteOld { get; set; } = true;
        public RzSide Side { get; set; }
        public RzTypeOption DimType { get; set; }
        public RzTypeOption SpotType { get; set; }
        public double OffsetMm { get; set; } = 10;
        public double GapMm { get; set; } = 8;
    }
}
