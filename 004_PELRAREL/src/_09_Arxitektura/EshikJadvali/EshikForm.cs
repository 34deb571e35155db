/*
 * Builds a settings dialog with a scrolling stack of option groups: type-name fixes to tick,
 * automatic marking with a prefix, what to generate, level-to-column names, and material-to-note
 * text. The constructor fills these controls from the settings object and the lists it is given.
 * The callback passed to UiKit.Buttons runs on confirm and writes the choices back in place, into
 * the settings, each TypeFix.Apply, each LevelRow.Column and the materials dictionary. The caller
 * reads those same objects afterwards.
 */
using System.Drawing;
using System.Windows.Forms;
using PelraRel.Core;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._09_Arxitektura.EshikJadvali;

public sealed class EshikForm : PelrarelForm
{
    /// <summary>
    /// Content width that most sizes derive from: grids and hints use W - 20 = 580, and the scroll
    /// panel starts at W + 30 = 630.
    /// </summary>
    private const int W = 600;
    private readonly CheckBox _sched, _legend, _group, _sheet;
    /// <summary>
    /// _fixes stays null when no fixes are passed, so the confirm callback checks it before reading
    /// rows.
    /// </summary>
    private readonly DataGridView _levels, _materials, _fixes;
    private readonly CheckBox _autoMark;
    private readonly TextBox _prefix;
    
    public EshikForm(EshikSettings s, int doorCount, int markCount, List<LevelRow> levels, Dictionary<string, string> materials, List<string> warnings, bool exists, List<TypeFix> fixes)
    {
        var root = UiKit.SetupForm(this, JadvalKind.Current.Title, W + 20);
        var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
        var scroll = new Panel { AutoScroll = true, Width = W + 30, Margin = new Padding(0) };
        scroll.Controls.Add(flow);
        root.Controls.Add(scroll);
        
        flow.Controls.Add(UiKit.Hint($"Моделда {JadvalKind.Current.Plural}: {doorCount} та, маркалар: {markCount} та. Изоҳ — девор материали ва ADSK_Предел огнестойкости'дан.", W));
        
        var prowGroup = UiKit.Group(flow, "Тур номи ва ADSK_Наименование тузатиш (ўлчам — «Ширина / Высота»)", 1, W);
        if (fixes.Count == 0)
            prowGroup.Controls.Add(UiKit.Hint("Зиддият топилмади — номлар ўлчамларга мос.", W - 20));
        else
        {
            // The height allows a 26 px header plus 22 px per row, capped at 150: 3 fixes give 92,
            // and 6 fixes give 158, which is capped to 150.
            _fixes = Grid(W - 20, Math.Min(150, 26 + fixes.Count * 22));
            _fixes.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "✓", Width = 30 });
            _fixes.Columns.Add(TextCol("Оила / тур", 150, true));
            _fixes.Columns.Add(TextCol("Нима", 75, true));
            _fixes.Columns.Add(TextCol("Эски", 135, true));
            _fixes.Columns.Add(TextCol("Янги", 135, true));
            foreach (var f in fixes)
            {
                // Every fix starts ticked. The Tag keeps the TypeFix itself, so confirm sets Apply
                // on the caller's own object.
                int r = _fixes.Rows.Add(true, f.Family + ": " + f.Type, f.What == "Тур номи" ? "Тур номи" : "Наименов.", f.Old, f.New);
                _fixes.Rows[r].Tag = f;
            }
            prowGroup.Controls.Add(_fixes);
            prowGroup.Controls.Add(UiKit.Hint("Белгиланганлари тузатилади: фақат сонлар ўзгаради, қолган матн сақланади.", W - 20));
        }
        
        var gMark = UiKit.Group(flow, "Автоматик маркировка", 3, W);
        gMark.Controls.Add(_autoMark = UiKit.Chk("ADSK_Марка'ни қайта ёзиш — юза бўйича, энг каттаси биринчи. Префикс:", s.AutoMark));
        gMark.Controls.Add(_prefix = UiKit.Txt(s.MarkPrefix, 70));
        // An empty label fills the third cell of the three-column group, so the hint below starts
        // a new row and spans all three columns.
        gMark.Controls.Add(new Label());
        var h = UiKit.Hint($"Ҳар бир тур битта марка олади: {s.MarkPrefix}1, {s.MarkPrefix}2 … Мавжуд ADSK_Марка қийматлари алмаштирилади.", W - 20);
        gMark.Controls.Add(h); gMark.SetColumnSpan(h, 3);
        
        // The prefix box is enabled only while auto-marking is ticked and the current kind is not
        // a curtain kind. It is called once now so the initial state matches the checkbox.
        void MarkChanged(object? o, EventArgs? e) => _prefix.Enabled = _autoMark.Checked && !JadvalKind.Current.IsCurtain;
        _autoMark.CheckedChanged += MarkChanged; MarkChanged(null, null);
        
        var gSched = UiKit.Group(flow, "Нимани яратиш", 1, W);
        gSched.Controls.Add(_sched = UiKit.Chk("Спецификация (Revit жадвали)", s.MakeSchedule));
        gSched.Controls.Add(_group = UiKit.Chk("Бўлимларга ажратиш (сарлавҳа қатори ва ҳар бўлимда «Итого»)", s.GroupBySection));
        gSched.Controls.Add(_legend = UiKit.Chk(JadvalKind.Current.IsCurtain ? "Развертка (ҳар бир марка учун фасад-разрез)" : "Развертка (Legend кўриниши)", s.MakeLegend));
        gSched.Controls.Add(_sheet = UiKit.Chk("Листга жойлаш (янги лист, штампда раздел «АР»)", s.PlaceOnSheet));
        
        var gLvl = UiKit.Group(flow, "Сатҳ → жадвал устуни (бир хил ном — битта устун)", 1, W);
        _levels = Grid(W - 20, 130);
        _levels.Columns.Add(TextCol("Сатҳ", 200, true));
        _levels.Columns.Add(TextCol("Отметка", 80, true));
        _levels.Columns.Add(TextCol("Сони", 70, true));
        _levels.Columns.Add(TextCol("Устун номи", 200, false));
        foreach (var l in levels)
        {
            // Only the last column, the column name, is editable. The Tag links the row back to
            // its LevelRow.
            int i = _levels.Rows.Add(l.Name, EshikService.Elev(l.ElevM), l.DoorCount, l.Column);
            _levels.Rows[i].Tag = l;
        }
        gLvl.Controls.Add(_levels);
        
        var gMat = UiKit.Group(flow, "Девор материали → «Примечание» матни", 1, W);
        _materials = Grid(W - 20, 100);
        _materials.Columns.Add(TextCol("Материал", 220, true));
        _materials.Columns.Add(TextCol("Матн", 330, false));
        foreach (var m in materials) _materials.Rows.Add(m.Key, m.Value);
        gMat.Controls.Add(_materials);
        
        if (warnings.Count > 0)
        {
            // At most six warnings are listed, with an ellipsis line when there are more. A
            // MaximumSize height of 0 lets the label wrap at W and grow downward.
            flow.Controls.Add(new Label { Text = "⚠ " + string.Join("\n⚠ ", warnings.Take(6)) + (warnings.Count > 6 ? "\n…" : ""), AutoSize = true, MaximumSize = new Size(W, 0), ForeColor = Color.DarkOrange, Margin = new Padding(3, 6, 3, 3) });
        }
        
        // Clamps the height between 250 and the working-area height minus 170. For example, a 1000
        // px area with 900 px of content gives min(906, 830) = 830.
        int sh = Screen.FromPoint(Cursor.Position).WorkingArea.Height;
        scroll.Height = Math.Max(250, Math.Min(flow.PreferredSize.Height + 6, sh - 170));
        // This is recomputed on Load after a forced layout, because the preferred size measured in
        // the constructor may differ. The width also reserves room for a vertical scrollbar.
        Load += (_, _) => { flow.PerformLayout(); scroll.Width = flow.PreferredSize.Width + SystemInformation.VerticalScrollBarWidth + 6; scroll.Height = Math.Max(250, Math.Min(flow.PreferredSize.Height + 6, sh - 170)); };
        
        UiKit.Buttons(this, root, exists ? "Янгилаш" : "Яратиш", () =>
        {
            // EndEdit commits a cell still being edited, so its typed value is the one read below.
            _levels.EndEdit(); _materials.EndEdit();
            // Returns false before any setting is written when neither output is chosen.
            if (!_sched.Checked && !_legend.Checked) { LMessageBox.Show(this, "Камида биттасини танланг: спецификация ёки развертка.", "PelraRel"); return false; }
            s.MakeSchedule = _sched.Checked; s.MakeLegend = _legend.Checked; s.GroupBySection = _group.Checked; s.PlaceOnSheet = _sheet.Checked;
            
            if (_fixes != null)
            {
                _fixes.EndEdit();
                foreach (DataGridViewRow row in _fixes.Rows)
                    if (row.Tag is TypeFix t) t.Apply = Convert.ToBoolean(row.Cells[0].Value ?? false);
            }
            
            s.AutoMark = _autoMark.Checked; s.MarkPrefix = _prefix.Text.Trim();
            
            // The stored map is decoded first, so entries for levels not shown this time survive.
            // Rows overwrite by level name, so with duplicate names the last row wins.
            var lm = EshikSettings.DecodeMap(s.LevelMap);
            foreach (DataGridViewRow row in _levels.Rows)
            {
                if (row.Tag is not LevelRow l) continue;
                l.Column = Convert.ToString(row.Cells[3].Value ?? "").Trim();
                lm[l.Name] = l.Column;
            }
            s.LevelMap = EshikSettings.EncodeMap(lm);
            
            var mm = EshikSettings.DecodeMap(s.MaterialMap);
            foreach (DataGridViewRow row in _materials.Rows)
            {
                string key = Convert.ToString(row.Cells[0].Value ?? "");
                // Rows with an empty material key are skipped. The trimmed text goes into both the
                // caller's dictionary and the persisted map.
                if (key.Length == 0) continue;
                string txt = Convert.ToString(row.Cells[1].Value ?? "").Trim();
                materials[key] = txt; mm[key] = txt;
            }
            s.MaterialMap = EshikSettings.EncodeMap(mm);
            return true;
        }, W);
    }
    
    /// <summary>
    /// A fixed-size grid with no row adding, deleting or resizing. EditOnEnter starts editing as
    /// soon as a cell gets focus.
    /// </summary>
    private static DataGridView Grid(int w, int h) => new()
    {
        Width = w, Height = h, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
        RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
        BackgroundColor = SystemColors.Window, EditMode = DataGridViewEditMode.EditOnEnter
    };
    
    /// <summary>
    /// Read-only columns get a light gray background so the editable ones stand out. Sorting is off
    /// so rows keep the order they were added in.
    /// </summary>
    private static DataGridViewTextBoxColumn TextCol(string header, int width, bool readOnly)
    {
        var c = new DataGridViewTextBoxColumn { HeaderText = header, Width = width, ReadOnly = readOnly, SortMode = DataGridViewColumnSortMode.NotSortable };
        if (readOnly) c.DefaultCellStyle.BackColor = Color.FromArgb(245, 245, 245);
        return c;
    }
}
