/*
 * A dialog that collects search options, shows every match returned by the supplied finder in a
 * grid, and lets the user untick rows before confirming. The Search button builds an FrSettings
 * from the controls, calls the finder, and fills the grid with one row per FrMatch, keeping the
 * match object in the row's Tag. Each tick or untick writes straight to that match's Apply flag,
 * and the OK button gathers the ticked matches into ToApply and closes with DialogResult.OK.
 * Searching again replaces the list and ticks every row again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.FindReplace
{
    /// <summary>
    /// Қидириш ва алмаштириш интерфейси — хужжат бўйлаб qidiriladi, қаерда бўлса кўрсатилади,
    /// фақат танланган (Apply) жойлар алмаштирилади.
    /// </summary>
    public sealed class FindReplaceForm : PelrarelForm
    {
        private readonly Func<FrSettings, List<FrMatch>> _finder;
        /// <summary>
        /// Starts empty, so pressing OK before any search finds nothing to apply and shows a
        /// warning.
        /// </summary>
        private List<FrMatch> _matches = new List<FrMatch>();
        /// <summary>
        /// Set only in OnOk, so it stays null when the dialog is cancelled.
        /// </summary>
        public List<FrMatch> ToApply { get; private set; }

        private readonly TextBox _find, _replace, _param;
        private readonly CheckBox _case, _sheets, _views, _texts, _rooms, _useParam;
        private readonly DataGridView _grid;
        private readonly Label _status;

        public FindReplaceForm(Func<FrSettings, List<FrMatch>> finder)
        {
            _finder = finder;
            Text = "PelraRel — Қидириш ва алмаштириш";
            Width = 1060;
            Height = 680;
            MinimumSize = new Size(900, 560);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f);

            Controls.Add(new Label { Text = "Қидириш:", AutoSize = true, Location = new Point(14, 18) });
            _find = new TextBox { Location = new Point(110, 14), Size = new Size(320, 26) };
            Controls.Add(_find);

            Controls.Add(new Label { Text = "Алмаштириш:", AutoSize = true, Location = new Point(14, 52) });
            _replace = new TextBox { Location = new Point(110, 48), Size = new Size(320, 26) };
            Controls.Add(_replace);

            _case = new CheckBox { Text = "Катта-кичик ҳарфни фарқлаш", AutoSize = true, Location = new Point(110, 80) };
            Controls.Add(_case);

            // — қаерда қидириш —
            var target = new GroupBox { Text = "Қаерда", Location = new Point(460, 8), Size = new Size(560, 104) };
            _sheets = Cb("Лист номлари", 14, 22, true); target.Controls.Add(_sheets);
            _views = Cb("Кўриниш номлари", 14, 48, true); target.Controls.Add(_views);
            _texts = Cb("Матнлар (Text)", 180, 22, true); target.Controls.Add(_texts);
            _rooms = Cb("Хона номлари", 180, 48, false); target.Controls.Add(_rooms);
            _useParam = Cb("Параметр қиймати:", 14, 74, false); target.Controls.Add(_useParam);
            // The prefilled parameter name is used only while the checkbox beside it is ticked.
            _param = new TextBox { Location = new Point(160, 71), Size = new Size(200, 24), Text = "Комментарии" };
            target.Controls.Add(_param);
            Controls.Add(target);

            var searchBtn = new Button { Text = "Қидириш", Location = new Point(14, 116), Size = new Size(120, 32) };
            searchBtn.Click += OnSearch;
            Controls.Add(searchBtn);

            _status = new Label { AutoSize = true, Location = new Point(146, 124), ForeColor = Color.FromArgb(20, 90, 160) };
            Controls.Add(_status);

            _grid = new DataGridView
            {
                Location = new Point(14, 156),
                Size = new Size(1016, 430),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                RowHeadersVisible = false, AutoGenerateColumns = false,
                BackgroundColor = Color.White
            };
            // Column 0 holds the Apply checkbox and the other columns are read-only, so the ticks
            // are the only thing the user can edit.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "✓", Width = 34 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Тури", ReadOnly = true, Width = 110 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Элемент", ReadOnly = true, Width = 220 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Ҳозир", ReadOnly = true, Width = 320 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Кейин", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            // A checkbox edit normally commits only when the cell loses focus; committing while it
            // is dirty makes CellValueChanged fire on each click.
            _grid.CurrentCellDirtyStateChanged += (s, e) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            _grid.CellValueChanged += (s, e) =>
            {
                // Ignores the header row (index -1) and any column other than the checkbox.
                if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
                var m = _grid.Rows[e.RowIndex].Tag as FrMatch;
                object v = _grid.Rows[e.RowIndex].Cells[0].Value;
                // A null or non-bool cell value counts as unticked.
                if (m != null) m.Apply = v is bool && (bool)v;
            };
            Controls.Add(_grid);

            var okBtn = new Button
            {
                Text = "Алмаштириш", Size = new Size(140, 34),
                Location = new Point(Width - 270, Height - 86),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            okBtn.Click += OnOk;
            Controls.Add(okBtn);

            var cancelBtn = new Button
            {
                Text = "Бекор", Size = new Size(90, 34),
                Location = new Point(Width - 120, Height - 86),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                DialogResult = DialogResult.Cancel
            };
            Controls.Add(cancelBtn);

            // Enter runs a search until the first search finishes.
            AcceptButton = searchBtn;
            CancelButton = cancelBtn;
        }

        private static CheckBox Cb(string text, int x, int y, bool on)
        {
            return new CheckBox { Text = text, AutoSize = true, Checked = on, Location = new Point(x, y) };
        }

        private FrSettings Build()
        {
            return new FrSettings
            {
                Find = _find.Text ?? "",
                Replace = _replace.Text ?? "",
                MatchCase = _case.Checked,
                SheetNames = _sheets.Checked,
                ViewNames = _views.Checked,
                TextNotes = _texts.Checked,
                RoomNames = _rooms.Checked,
                ParamName = _useParam.Checked ? (_param.Text ?? "").Trim() : null
            };
        }

        private void OnSearch(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_find.Text))
            {
                LMessageBox.Show("Қидириладиган матнни киритинг.", "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The wait cursor is restored in finally even if the finder throws, and a null result
            // is treated as an empty list.
            Cursor = Cursors.WaitCursor;
            try { _matches = _finder(Build()) ?? new List<FrMatch>(); }
            finally { Cursor = Cursors.Default; }

            _grid.Rows.Clear();
            foreach (FrMatch m in _matches)
            {
                // Every new match starts ticked, in step with the true value placed in its
                // checkbox cell.
                m.Apply = true;
                int i = _grid.Rows.Add(true, m.TargetText, m.Where, m.OldText, m.NewText);
                _grid.Rows[i].Tag = m;
            }
            // The 5000 here equals the command's Limit, so reaching it means the list may be cut
            // short.
            _status.Text = "Топилди: " + _matches.Count + (_matches.Count >= 5000 ? " (биринчи 5000 таси)" : "");
            // Clearing AcceptButton stops Enter from re-running the search, which would rebuild
            // the grid and tick again any rows the user had unticked.
            AcceptButton = null;
        }

        private void OnOk(object sender, EventArgs e)
        {
            // EndEdit commits any pending cell edit, so the last click is counted before the
            // ticked matches are read.
            _grid.EndEdit();
            var apply = _matches.Where(m => m.Apply).ToList();
            if (apply.Count == 0)
            {
                LMessageBox.Show("Аввал «Қидириш» ни босинг ва алмаштириладиганларни белгиланг.", "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ToApply = apply;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
