/*
 * A modal dialog that collects foundation reinforcement settings: bottom and top bar types, a
 * rebar shape, and spacings and covers in millimetres. The constructor filters and sorts the bar
 * types and shapes, builds the controls, owner-draws the two bar combos, wires their events and
 * loads the lists, preselecting the bars closest to 12 mm. Typing in a bar combo refilters its
 * list by name or diameter, and the _internalUpdate flag stops handlers from reacting while lists
 * are rebuilt. The Create button checks the selections and parses every numeric field, and it
 * closes with OK only if all of them pass, after which callers read the public properties.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Umumiy
{
    public class FoundationReinforcementForm : PelrarelForm
    {
        /// <summary>
        /// Master list with nulls removed, sorted by the steel grade parsed from the name, then
        /// nominal diameter, then name; filtering always copies from here, so a combo's Items can
        /// shrink without losing entries.
        /// </summary>
        private readonly List<RebarBarType> _barTypes;
        /// <summary>
        /// Holds only shapes with the standard style and SimpleLine set, sorted by name.
        /// </summary>
        private readonly List<RebarShape> _shapes;

        /// <summary>
        /// Set while code rebuilds or refilters a bar combo, so the KeyUp and SelectedIndexChanged
        /// handlers ignore events caused by those changes.
        /// </summary>
        private bool _internalUpdate;

        private ComboBox cmbBottomDiameter;
        private ComboBox cmbTopDiameter;
        private ComboBox cmbShape;

        private TextBox txtBottomSpacing;
        private TextBox txtTopSpacing;
        private TextBox txtBottomCover;
        private TextBox txtTopCover;
        private TextBox txtSideCover;

        private Label lblBottomDiameter;
        private Label lblTopDiameter;

        private Button btnCreate;
        private Button btnCancel;

        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        private Label label6;
        private Label label7;
        private Label label8;

        /// <summary>
        /// Null when nothing is selected, for example after a filter cleared the selection;
        /// btnCreate_Click checks for this.
        /// </summary>
        public RebarBarType BottomBarType => cmbBottomDiameter.SelectedItem as RebarBarType;
        public RebarBarType TopBarType => cmbTopDiameter.SelectedItem as RebarBarType;
        public RebarShape RebarShape => cmbShape.SelectedItem as RebarShape;

        /// <summary>
        /// Each read parses the text box again and throws InvalidOperationException naming the
        /// field when the value is not a positive number.
        /// </summary>
        public double BottomSpacingMm => ParseValue(txtBottomSpacing, "Pastki qadam");
        public double TopSpacingMm => ParseValue(txtTopSpacing, "Yuqori qadam");
        public double BottomCoverMm => ParseValue(txtBottomCover, "Pastki himoya qatlami");
        public double TopCoverMm => ParseValue(txtTopCover, "Yuqori himoya qatlami");
        public double SideCoverMm => ParseValue(txtSideCover, "Yon himoya qatlami");

        public FoundationReinforcementForm(
            IEnumerable<RebarBarType> barTypes,
            IEnumerable<RebarShape> shapes)
        {
            // OrderBy(GetSteelGrade) puts names with no A-number last, because they map to
            // int.MaxValue.
            _barTypes = barTypes
                .Where(x => x != null)
                .OrderBy(GetSteelGrade)
                .ThenBy(x => x.BarNominalDiameter)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _shapes = shapes
                .Where(x => x != null &&
                            x.RebarStyle == RebarStyle.Standard &&
                            x.SimpleLine)
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The controls must exist before CenterComboBoxText and ConfigureControls use them;
            // ConfigureControls then replaces the top combo's DropDownList style set here with the
            // editable DropDown.
            InitializeComponent();

            CenterComboBoxText(cmbBottomDiameter);
            CenterComboBoxText(cmbTopDiameter);

            ConfigureControls();
            LoadData();
        }

        private void ConfigureControls()
        {
            // Both bar combos become editable so that typed text can drive filtering.
            cmbBottomDiameter.DropDownStyle = ComboBoxStyle.DropDown;
            cmbTopDiameter.DropDownStyle = ComboBoxStyle.DropDown;

            cmbBottomDiameter.FormattingEnabled = true;
            cmbTopDiameter.FormattingEnabled = true;

            // Format shows each bar type by its Name rather than by the object's ToString.
            cmbBottomDiameter.Format += BarType_Format;
            cmbTopDiameter.Format += BarType_Format;

            cmbBottomDiameter.KeyUp += BarTypeCombo_KeyUp;
            cmbTopDiameter.KeyUp += BarTypeCombo_KeyUp;

            cmbBottomDiameter.SelectedIndexChanged += cmbBottomDiameter_SelectedIndexChanged;
            cmbTopDiameter.SelectedIndexChanged += cmbTopDiameter_SelectedIndexChanged;
        }

        private void CenterComboBoxText(ComboBox comboBox)
        {
            // OwnerDrawFixed sends item painting to ComboBox_DrawItem, and ItemHeight adds 6
            // pixels of padding to the font height.
            comboBox.DrawMode = DrawMode.OwnerDrawFixed;
            comboBox.DrawItem += ComboBox_DrawItem;

            comboBox.ItemHeight = comboBox.Font.Height + 6;
        }

        private void ComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            var combo = sender as ComboBox;
            // Index is -1 when there is no item to paint.
            if (combo == null || e.Index < 0)
                return;

            e.DrawBackground();

            // GetItemText goes through the Format handler, so the centred text is the bar name.
            string text = combo.GetItemText(combo.Items[e.Index]);

            using (var format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;

                e.Graphics.DrawString(
                    text,
                    e.Font,
                    SystemBrushes.ControlText,
                    e.Bounds,
                    format);
            }

            e.DrawFocusRectangle();
        }

        private void LoadData()
        {
            FillBarTypes(cmbBottomDiameter, _barTypes);
            FillBarTypes(cmbTopDiameter, _barTypes);

            cmbShape.Items.Clear();

            foreach (var shape in _shapes)
                cmbShape.Items.Add(shape);

            cmbShape.DisplayMember = "Name";

            // Nominal diameters are in feet, so SelectClosestBar multiplies by 304.8 to compare in
            // millimetres against the 12 mm default.
            SelectClosestBar(cmbBottomDiameter, 12.0);
            SelectClosestBar(cmbTopDiameter, 12.0);

            if (cmbShape.Items.Count > 0)
                cmbShape.SelectedIndex = 0;

            UpdateDiameterText();
        }

        private void FillBarTypes(ComboBox combo, IEnumerable<RebarBarType> types)
        {
            _internalUpdate = true;
            try
            {
                combo.Items.Clear();

                foreach (var type in types)
                    combo.Items.Add(type);
            }
            finally
            {
                // Resetting in finally means an exception during the fill does not leave the
                // handlers muted.
                _internalUpdate = false;
            }
        }

        private void SelectClosestBar(ComboBox combo, double diameterMm)
        {
            RebarBarType best = null;
            double bestDelta = double.MaxValue;

            foreach (var item in combo.Items)
            {
                if (!(item is RebarBarType bar))
                    continue;

                var barDiameter = bar.BarNominalDiameter * 304.8;
                var delta = Math.Abs(barDiameter - diameterMm);
                // Only a strictly smaller delta replaces best, so on ties the earlier item in the
                // sorted list wins; for example, 0.0393701 ft gives 12.0 mm and a delta of 0.
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    best = bar;
                }
            }

            // An empty list leaves the selection unchanged.
            if (best != null)
                combo.SelectedItem = best;
        }

        private void BarType_Format(object sender, ListControlConvertEventArgs e)
        {
            if (!(e.ListItem is RebarBarType bar))
                return;

            e.Value = bar.Name;
        }

        private void BarTypeCombo_KeyUp(object sender, KeyEventArgs e)
        {
            if (_internalUpdate)
                return;

            // Navigation, Enter and Escape are left to the combo itself, so they do not rebuild
            // the list.
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down ||
                e.KeyCode == Keys.Left || e.KeyCode == Keys.Right ||
                e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
                return;

            var combo = sender as ComboBox;
            if (combo == null)
                return;

            var query = combo.Text.Trim();

            FilterBarTypes(combo, query);
        }

        private void FilterBarTypes(ComboBox combo, string query)
        {
            _internalUpdate = true;
            try
            {
                // The current selection is kept if it survives the filter.
                var selected = combo.SelectedItem as RebarBarType;

                List<RebarBarType> filtered;

                // Blank text brings back the full list.
                if (string.IsNullOrWhiteSpace(query))
                    filtered = _barTypes.ToList();
                else
                    filtered = _barTypes
                        .Where(x => IsBarMatch(x, query))
                        .ToList();

                combo.Items.Clear();
                foreach (var item in filtered)
                    combo.Items.Add(item);

                if (filtered.Count > 0)
                {
                    if (selected != null && filtered.Contains(selected))
                        combo.SelectedItem = selected;
                    else
                        combo.SelectedIndex = -1;

                    // Opening the drop-down shows the matches while the user keeps typing.
                    combo.DroppedDown = true;
                }
                else
                {
                    combo.DroppedDown = false;
                    combo.SelectedIndex = -1;
                }

                // Clearing items and reselecting can overwrite the typed text, so it is restored
                // and the caret put back at the end.
                combo.Text = query;
                combo.SelectionStart = combo.Text.Length;
                combo.SelectionLength = 0;
            }
            finally
            {
                _internalUpdate = false;
            }
        }

        private static bool IsBarMatch(RebarBarType bar, string query)
        {
            if (bar == null)
                return false;

            var name = bar.Name ?? string.Empty;
            if (name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // The diameter is shown in mm with up to two decimals; for example, 0.0328084 ft gives
            // "10", so typing "1" matches 10 mm, 12 mm and 16 mm bars by prefix.
            var diameter = (bar.BarNominalDiameter * 304.8).ToString(
                "0.##",
                CultureInfo.InvariantCulture);

            return diameter.StartsWith(query, StringComparison.OrdinalIgnoreCase);
        }

        private static int GetSteelGrade(RebarBarType bar)
        {
            if (bar == null)
                return int.MaxValue;

            var name = bar.Name ?? string.Empty;

            // Takes the first A followed by optional spaces and digits, ignoring case; for
            // example, "12 A500C" gives 500.
            var match = Regex.Match(
                name,
                @"A\s*(\d+)",
                RegexOptions.IgnoreCase);

            if (match.Success &&
                int.TryParse(match.Groups[1].Value, out int value))
            {
                return value;
            }

            return int.MaxValue;
        }

        private static double ParseValue(TextBox textBox, string name)
        {
            // Commas become dots and InvariantCulture is used, so "50,5" and "50.5" both give
            // 50.5; zero, negative or unparsable text throws.
            if (!double.TryParse(
                textBox.Text.Trim().Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double value) || value <= 0)
            {
                throw new InvalidOperationException(name + " qiymati noto'g'ri.");
            }

            return value;
        }

        private void cmbBottomDiameter_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_internalUpdate)
                return;

            UpdateDiameterText();
        }

        private void cmbTopDiameter_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_internalUpdate)
                return;

            UpdateDiameterText();
        }

        private void UpdateDiameterText()
        {
            if (lblBottomDiameter != null && BottomBarType != null)
                lblBottomDiameter.Text =
                    $"Ø{BottomBarType.BarNominalDiameter * 304.8:F0} mm";

            if (lblTopDiameter != null && TopBarType != null)
                lblTopDiameter.Text =
                    $"Ø{TopBarType.BarNominalDiameter * 304.8:F0} mm";
        }

        private void btnCreate_Click(object sender, EventArgs e)
        {
            try
            {
                if (BottomBarType == null)
                {
                    MessageBox.Show(
                        "Pastki armatura diametri tanlanmagan.",
                        "PelraRel",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                if (TopBarType == null)
                {
                    MessageBox.Show(
                        "Yuqori armatura diametri tanlanmagan.",
                        "PelraRel",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                if (RebarShape == null)
                {
                    MessageBox.Show(
                        "Armatura shakli tanlanmagan.",
                        "PelraRel",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // Reading each property runs ParseValue, so an invalid field throws into the catch
                // below and the form stays open showing the message.
                _ = BottomSpacingMm;
                _ = TopSpacingMm;
                _ = BottomCoverMm;
                _ = TopCoverMm;
                _ = SideCoverMm;

                // DialogResult becomes OK only after every check passes; callers read the
                // properties after the dialog closes.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "PelraRel",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Builds and places all controls, with label1 to label8 as fixed captions; it also sets
        /// the default spacings of 200 and covers of 50 shown in the text boxes.
        /// </summary>
        private void InitializeComponent()
        {
            cmbBottomDiameter = new ComboBox();
            cmbTopDiameter = new ComboBox();
            cmbShape = new ComboBox();
            txtBottomSpacing = new TextBox();
            txtTopSpacing = new TextBox();
            txtBottomCover = new TextBox();
            txtTopCover = new TextBox();
            txtSideCover = new TextBox();
            lblBottomDiameter = new Label();
            lblTopDiameter = new Label();
            btnCreate = new Button();
            btnCancel = new Button();
            label1 = new Label();
            label2 = new Label();
            label3 = new Label();
            label4 = new Label();
            label5 = new Label();
            label6 = new Label();
            label7 = new Label();
            label8 = new Label();
            SuspendLayout();
            // 
            // cmbBottomDiameter
            // 
            cmbBottomDiameter.Location = new Point(165, 20);
            cmbBottomDiameter.Name = "cmbBottomDiameter";
            cmbBottomDiameter.RightToLeft = RightToLeft.No;
            cmbBottomDiameter.Size = new Size(100, 23);
            cmbBottomDiameter.TabIndex = 8;
            // 
            // cmbTopDiameter
            // 
            cmbTopDiameter.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTopDiameter.Location = new Point(165, 111);
            cmbTopDiameter.Name = "cmbTopDiameter";
            cmbTopDiameter.Size = new Size(100, 23);
            cmbTopDiameter.TabIndex = 9;
            // 
            // cmbShape
            // 
            cmbShape.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbShape.Location = new Point(165, 315);
            cmbShape.Name = "cmbShape";
            cmbShape.Size = new Size(100, 23);
            cmbShape.TabIndex = 10;
            // 
            // txtBottomSpacing
            // 
            txtBottomSpacing.Location = new Point(165, 56);
            txtBottomSpacing.Name = "txtBottomSpacing";
            txtBottomSpacing.Size = new Size(100, 22);
            txtBottomSpacing.TabIndex = 11;
            txtBottomSpacing.Text = "200";
            txtBottomSpacing.TextAlign = HorizontalAlignment.Center;
            // 
            // txtTopSpacing
            // 
            txtTopSpacing.Location = new Point(165, 148);
            txtTopSpacing.Name = "txtTopSpacing";
            txtTopSpacing.Size = new Size(100, 22);
            txtTopSpacing.TabIndex = 12;
            txtTopSpacing.Text = "200";
            txtTopSpacing.TextAlign = HorizontalAlignment.Center;
            // 
            // txtBottomCover
            // 
            txtBottomCover.Location = new Point(165, 196);
            txtBottomCover.Name = "txtBottomCover";
            txtBottomCover.Size = new Size(100, 22);
            txtBottomCover.TabIndex = 13;
            txtBottomCover.Text = "50";
            txtBottomCover.TextAlign = HorizontalAlignment.Center;
            // 
            // txtTopCover
            // 
            txtTopCover.Location = new Point(165, 228);
            txtTopCover.Name = "txtTopCover";
            txtTopCover.Size = new Size(100, 22);
            txtTopCover.TabIndex = 14;
            txtTopCover.Text = "50";
            txtTopCover.TextAlign = HorizontalAlignment.Center;
            // 
            // txtSideCover
            // 
            txtSideCover.Location = new Point(165, 261);
            txtSideCover.Name = "txtSideCover";
            txtSideCover.Size = new Size(100, 22);
            txtSideCover.TabIndex = 15;
            txtSideCover.Text = "50";
            txtSideCover.TextAlign = HorizontalAlignment.Center;
            // 
            // lblBottomDiameter
            // 
            lblBottomDiameter.Location = new Point(380, 23);
            lblBottomDiameter.Name = "lblBottomDiameter";
            lblBottomDiameter.Size = new Size(70, 20);
            lblBottomDiameter.TabIndex = 16;
            // 
            // lblTopDiameter
            // 
            lblTopDiameter.Location = new Point(380, 103);
            lblTopDiameter.Name = "lblTopDiameter";
            lblTopDiameter.Size = new Size(70, 20);
            lblTopDiameter.TabIndex = 17;
            // 
            // btnCreate
            // 
            btnCreate.Location = new Point(20, 365);
            btnCreate.Name = "btnCreate";
            btnCreate.Size = new Size(90, 30);
            btnCreate.TabIndex = 18;
            btnCreate.Text = "Armaturalash";
            btnCreate.Click += btnCreate_Click;
            // 
            // btnCancel
            // 
            btnCancel.Location = new Point(175, 365);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(90, 30);
            btnCancel.TabIndex = 19;
            btnCancel.Text = "Bekor qilish";
            btnCancel.Click += btnCancel_Click;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(19, 25);
            label1.Name = "label1";
            label1.Size = new Size(138, 15);
            label1.TabIndex = 0;
            label1.Text = "Pastki armatura diametri:";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(19, 61);
            label2.Name = "label2";
            label2.Size = new Size(131, 15);
            label2.TabIndex = 1;
            label2.Text = "Pastki armatura qadami:";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(19, 116);
            label3.Name = "label3";
            label3.Size = new Size(139, 15);
            label3.TabIndex = 2;
            label3.Text = "Yuqori armatura diametri:";
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(19, 153);
            label4.Name = "label4";
            label4.Size = new Size(132, 15);
            label4.TabIndex = 3;
            label4.Text = "Yuqori armatura qadami:";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(19, 201);
            label5.Name = "label5";
            label5.Size = new Size(121, 15);
            label5.TabIndex = 4;
            label5.Text = "Pastki himoya qatlami:";
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new Point(19, 233);
            label6.Name = "label6";
            label6.Size = new Size(122, 15);
            label6.TabIndex = 5;
            label6.Text = "Yuqori himoya qatlami:";
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new Point(19, 266);
            label7.Name = "label7";
            label7.Size = new Size(108, 15);
            label7.TabIndex = 6;
            label7.Text = "Yon himoya qatlami:";
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new Point(19, 320);
            label8.Name = "label8";
            label8.Size = new Size(92, 15);
            label8.TabIndex = 7;
            label8.Text = "Armatura shakli:";
            // 
            // FoundationReinforcementForm
            // 
            ClientSize = new Size(284, 411);
            Controls.Add(label1);
            Controls.Add(label2);
            Controls.Add(label3);
            Controls.Add(label4);
            Controls.Add(label5);
            Controls.Add(label6);
            Controls.Add(label7);
            Controls.Add(label8);
            Controls.Add(cmbBottomDiameter);
            Controls.Add(cmbTopDiameter);
            Controls.Add(cmbShape);
            Controls.Add(txtBottomSpacing);
            Controls.Add(txtTopSpacing);
            Controls.Add(txtBottomCover);
            Controls.Add(txtTopCover);
            Controls.Add(txtSideCover);
            Controls.Add(lblBottomDiameter);
            Controls.Add(lblTopDiameter);
            Controls.Add(btnCreate);
            Controls.Add(btnCancel);
            Font = new Font("GOST Common", 8.999999F, FontStyle.Regular, GraphicsUnit.Point, 204);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(300, 450);
            Name = "FoundationReinforcementForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Fundament asosiy armaturalash";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
