/*
 * A dialog that lets the user pick sheets and edit a list of StampRow entries, then hands back the
 * rows marked for applying together with the checked sheets. FillGrid rebuilds the grid from _rows
 * whenever the filter text changes. Each grid row's Tag points to its StampRow, so OnCellChanged
 * writes edits straight into those objects. The _filling flag keeps that handler from reacting to
 * changes the code makes itself. OnOk validates the choice, sets SelectedSheets and RowsToApply,
 * and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Shtamp;

/// <summary>Штампни тўлдириш ойнаси: чапда — листлар рўйхати, ўнгда — параметрлар жадвали (қидириш билан).
/// Қатор «Янги қиймат» га ёзилганда ўзи белгиланади.</summary>
public sealed class ShtampForm : PelrarelForm
{
    private readonly SheetChecklist _sheets;
    private readonly DataGridView _grid;
    private readonly TextBox _filter;
    private readonly List<StampRow> _rows;
    /// <summary>
    /// True while the grid is being rebuilt or a cell is set by code, so that OnCellChanged ignores
    /// those changes.
    /// </summary>
    private bool _filling;

    /// <summary>
    /// Both stay null unless OnOk accepts the input.
    /// </summary>
    public List<SheetInfo> SelectedSheets { get; private set; }
    public List<StampRow> RowsToApply { get; private set; }

    public ShtampForm(List<SheetInfo> sheets, IEnumerable<SheetInfo> preChecked, List<StampRow> rows)
    {
        // A null list gives an empty grid; otherwise the caller's own StampRow objects are edited
        // in place.
        _rows = rows ?? new List<StampRow>();

        Text = "PelraRel — Штампни тўлдириш"; Width = 1180; Height = 680;
        MinimumSize = new Size(1000, 560); StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.0f);

        Controls.Add(new Label { Text = "Листлар, штамп ва лойиҳа параметрларини бирданига тўлдириш",
            AutoSize = true, Font = new Font("Segoe UI", 11.0f, FontStyle.Bold), Location = new Point(14, 12) });

        _sheets = new SheetChecklist(sheets, preChecked) { Location = new Point(14, 44), Size = new Size(360, 540), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left };
        Controls.Add(_sheets);

        Controls.Add(new Label { Text = "Параметр қидириш:", AutoSize = true, Location = new Point(390, 50) });
        _filter = new TextBox { Location = new Point(520, 46), Size = new Size(260, 26) };
        // Every keystroke rebuilds the grid, and ticks and new values persist because they live in
        // the StampRow objects, not in the grid cells.
        _filter.TextChanged += (a, b) => FillGrid();
        Controls.Add(_filter);
        var hint = new Label { Text = "«Янги қиймат» га ёзсангиз, қатор ўзи белгиланади. «Разработал», «Проверил», «Утвердил» ни тўлдирсангиз,\nштампдаги (ADSK_Штамп_N) шу лавозим қаторининг фамилияси ҳам ўзи тўлдирилади.",
            AutoSize = true, ForeColor = Color.Gray, Location = new Point(390, 74) };
        Controls.Add(hint);

        _grid = new DataGridView
        {
            Location = new Point(390, 108), Size = new Size(760, 476),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, AutoGenerateColumns = false, BackgroundColor = Color.White,
            SelectionMode = DataGridViewSelectionMode.CellSelect
        };
        // OnCellChanged finds the checkbox at column index 0 and the new value at index 5, so the
        // column order must stay as added.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Apply", HeaderText = "✓", Width = 34 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Scope", HeaderText = "Қаерда", ReadOnly = true, Width = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Параметр", ReadOnly = true, Width = 220 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Hint", HeaderText = "Штампда", ReadOnly = true, Width = 130,
            DefaultCellStyle = new DataGridViewCellStyle { ForeColor = Color.FromArgb(20, 90, 160) } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Current", HeaderText = "Ҳозирги қиймат", ReadOnly = true, Width = 160 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "New", HeaderText = "Янги қиймат", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        // A checkbox cell normally commits only when focus leaves it; committing while it is dirty
        // makes CellValueChanged fire on the click itself, so Apply updates immediately.
        _grid.CurrentCellDirtyStateChanged += (a, b) => { if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellValueChanged += OnCellChanged;
        Controls.Add(_grid);

        // The buttons are placed from the form's starting size, and their anchors keep them at the
        // bottom right when the form is resized.
        var ok = new Button { Text = "Қўллаш", Size = new Size(130, 34), Location = new Point(Width - 260, Height - 86), Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
        ok.Click += OnOk; Controls.Add(ok);
        // This button's DialogResult closes the form as Cancel, and as CancelButton it also
        // responds to Esc.
        var cancel = new Button { Text = "Бекор", Size = new Size(90, 34), Location = new Point(Width - 120, Height - 86), Anchor = AnchorStyles.Right | AnchorStyles.Bottom, DialogResult = DialogResult.Cancel };
        Controls.Add(cancel);
        CancelButton = cancel;

        FillGrid();
    }

    /// <summary>Жадвални қидириш матнига мос қаторлар билан тўлдириш.</summary>
    private void FillGrid()
    {
        _filling = true;
        try
        {
            _grid.EndEdit();
            _grid.Rows.Clear();
            var f = (_filter.Text ?? "").Trim();
            foreach (var row in _rows)
            {
                // Only the parameter name is matched, ignoring case, and an empty or blank filter
                // shows every row; for example "разраб" keeps "Разработал".
                if (f.Length > 0 && row.Name.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                var idx = _grid.Rows.Add(row.Apply, row.ScopeText, row.Name, row.Hint ?? "", row.Current, row.NewValue);
                // The Tag lets edits reach the right StampRow even though filtering changes which
                // grid index each row has.
                _grid.Rows[idx].Tag = row;
            }
        }
        finally { _filling = false; }
    }

    private void OnCellChanged(object sender, DataGridViewCellEventArgs e)
    {
        // A negative row index comes from the header row and is ignored.
        if (_filling || e.RowIndex < 0) return;
        var row = _grid.Rows[e.RowIndex]; var r = row.Tag as StampRow; if (r == null) return;
        if (e.ColumnIndex == 0)
        {
            var v = row.Cells[0].Value;
            // A null or unticked cell sets Apply to false.
            r.Apply = v is bool b && b;
            return;
        }
        if (e.ColumnIndex == 5)
        {
            r.NewValue = Convert.ToString(row.Cells[5].Value) ?? "";
            // Editing the value ticks the row, and _filling is raised around the tick so setting
            // the cell does not re-enter this handler; clearing the value later leaves the row
            // ticked.
            if (!r.Apply) { r.Apply = true; _filling = true; row.Cells[0].Value = true; _filling = false; }
        }
    }

    private void OnOk(object s, EventArgs e)
    {
        // A cell still being edited is committed here so that its value reaches its StampRow
        // before the marked rows are read.
        _grid.EndEdit();
        var all = _rows.Where(r => r.Apply).ToList();
        if (all.Count == 0) { LMessageBox.Show("Ҳеч бир параметр белгиланмаган.", "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        var sel = _sheets.Selected;
        // Rows scoped to the project need no sheet; a sheet is required only when some marked row
        // has another scope.
        if (all.Any(r => r.Scope != StampScope.Project) && sel.Count == 0)
        {
            LMessageBox.Show("Камида битта листни белгиланг.", "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The dialog closes with OK only here, after both checks pass.
        SelectedSheets = sel; RowsToApply = all; DialogResult = DialogResult.OK; Close();
    }
}
