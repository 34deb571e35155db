/*
 * Shows the outcome of one calculation run as a grid with one row per HisobRow, and lets the user
 * tick which elements to reinforce. Each grid row keeps its HisobRow in Tag, so Commit can copy
 * the ticks back into Demand.Selected. The reinforce button commits the ticks and closes with OK.
 * The close button or Escape closes with Cancel and leaves Selected as it was when the form
 * opened.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelraRel.Core.Localization;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit;

namespace PELRAREL.Structural.Hisob
{
    /// <summary>
    /// Ҳисоб натижалари: ҳар элементга ✓, маълумотлар, кучлар, Aₛ талаби,
    /// таклиф ва ҳолат. Белгиланган элементлар арматуралаш модуллари
    /// орқали арматураланади.
    /// </summary>
    public sealed class HisobResultForm : Form
    {
        private readonly DataGridView _grid;
        private readonly List<HisobRow> _rows;

        public HisobResultForm(HisobTuri t, List<HisobRow> rows, IEnumerable<string> warnings)
        {
            _rows = rows;
            Text = "PelraRel — " + HisobSettingsForm.Title(t) + ": натижалар";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 640);
            MinimumSize = new Size(800, 400);
            Font = new Font("Segoe UI", 9F);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                BackgroundColor = Color.White
            };
            // Column 0 is the tick box; Commit and the select-all and clear buttons address it by
            // index 0, so it must stay first.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "✓", Width = 32 });
            AddCol(_grid, "Элемент", 170);
            AddCol(_grid, "Маълумот ва кучлар", 300);
            AddCol(_grid, "Талаб (As)", 220);
            AddCol(_grid, "Таклиф", 230);
            AddCol(_grid, "Ҳолат", 300);

            foreach (var r in rows)
            {
                // Values are passed in column order: the tick state from Demand.Selected, the
                // element name, then the translated input, demand, proposal and status texts.
                int i = _grid.Rows.Add(r.Demand.Selected, HisobRevit.NameOf(r.Demand.Host),
                    T(r.Input), T(r.Demand.DemandText), T(r.Demand.ProposalText), T(r.Status));
                _grid.Rows[i].Tag = r;
                // Failed rows get a light orange background, and only rows that passed but had no
                // input are greyed, so a failing row never shows grey text.
                if (!r.Ok) _grid.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(255, 236, 222);
                else if (!r.HasInput) _grid.Rows[i].DefaultCellStyle.ForeColor = Color.Gray;
            }
            // Starting at 1 leaves the tick column as the only editable one.
            for (int c = 1; c < _grid.Columns.Count; c++) _grid.Columns[c].ReadOnly = true;

            // A null warnings sequence is treated as empty, so the label then shows only the count
            // line.
            var warnList = (warnings ?? Enumerable.Empty<string>()).ToList();
            var warn = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(8),
                ForeColor = Color.FromArgb(40, 70, 120),
                Text = "Элементлар: " + rows.Count + " (OK: " + rows.Count(x => x.Ok) + "). " +
                       "Белгиланганлари PelraRel арматуралаш модуллари орқали арматураланади — модул ойнаси очилади, " +
                       "диаметр/сон/қадам ҳар элементга ҳисоб бўйича қўйилади (фақат кучайтирилади)." +
                       (warnList.Count > 0 ? "\n" + string.Join("\n", warnList) : string.Empty)
            };
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Padding = new Padding(6)
            };
            var close = new Button { Text = "Ёпиш", DialogResult = DialogResult.Cancel, AutoSize = true };
            var reinf = new Button { Text = "Белгиланганларни арматуралаш", AutoSize = true };
            var all = new Button { Text = "Барчасини белгилаш", AutoSize = true };
            var none = new Button { Text = "Белгини олиш", AutoSize = true };
            // Commit runs before DialogResult is set, so the ticks are stored before the modal
            // form closes.
            reinf.Click += (_, __) => { Commit(); DialogResult = DialogResult.OK; };
            all.Click += (_, __) => { foreach (DataGridViewRow r in _grid.Rows) r.Cells[0].Value = true; };
            none.Click += (_, __) => { foreach (DataGridViewRow r in _grid.Rows) r.Cells[0].Value = false; };
            // With right-to-left flow the first added button sits rightmost: Close, then
            // reinforce, clear, and select-all on the left.
            panel.Controls.Add(close);
            panel.Controls.Add(reinf);
            panel.Controls.Add(none);
            panel.Controls.Add(all);

            // The Fill grid is added before the Top label and Bottom panel, so docking gives it
            // only the space they leave.
            Controls.Add(_grid);
            Controls.Add(warn);
            Controls.Add(panel);
            CancelButton = close;
            try { UiTranslator.Apply(this); } catch { }
        }

        /// <summary>
        /// Uses an empty string in place of null for the lookup; if the lookup throws, s is
        /// returned as given, null included.
        /// </summary>
        private static string T(string s)
        {
            try
            {
                return Lang.T(s ?? string.Empty);
            }
            catch
            {
                return s;
            }
        }

        private static void AddCol(DataGridView g, string header, int width)
        {
            g.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                Width = width,
                DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True }
            });
        }

        private void Commit()
        {
            // EndEdit pushes a tick the user has just clicked into the cell's Value, which may
            // otherwise still hold the old state.
            _grid.EndEdit();
            foreach (DataGridViewRow r in _grid.Rows)
            {
                // Any value other than a boolean true, including null, counts as unticked.
                if (r.Tag is HisobRow row)
                    row.Demand.Selected = r.Cells[0].Value is bool b && b;
            }
        }
    }

    public sealed class HisobRow
    {
        public LiraHostDemand Demand;
        public bool Ok;
        public bool HasInput;
        public string Input = string.Empty;
        public string Status = string.Empty;
        public int FoundationKind;
    }
}
