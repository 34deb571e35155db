/*
 * Collects the list of sheets to create: each grid row holds a sheet number, a name and any number
 * of extra parameter columns whose header text is the parameter name. Rows can be typed in, pasted
 * with Ctrl+V or the paste button as tab-separated clipboard text, or loaded from a .xlsx/.csv
 * file. Every paste or file load goes through LoadRows, which rebuilds the columns and replaces
 * all rows. On OK, the rows with a non-blank number, the extra headers and the chosen title block
 * are stored in Result and the form closes with DialogResult.OK, so callers read Result only after
 * that.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;
using ExcelDataReader;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.SheetsFromExcel;

public sealed class SheetsFromExcelForm : PelrarelForm
{
    private readonly DataGridView _grid;
    private readonly ComboBox _tb;
    private readonly Label _info;

    public SheetsFromExcelResult Result { get; private set; }

    /// <summary>
    /// titleBlocks may be null; the combo box always starts with a "(no title block)" item whose
    /// Tag is null.
    /// </summary>
    public SheetsFromExcelForm(System.Collections.Generic.List<TbTypeOption> titleBlocks)
    {
        Text = "PelraRel — Листларни рўйхатдан яратиш";
        Width = 980; Height = 640; MinimumSize = new System.Drawing.Size(820, 520);
        StartPosition = FormStartPosition.CenterScreen; Font = new System.Drawing.Font("Segoe UI", 9f);
        KeyPreview = true;

        Controls.Add(new Label { Text = "Листлар рўйхати", AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold), Location = new System.Drawing.Point(14, 12) });
        Controls.Add(new Label
        {
            Text = "Excel'дан устунларни нусхалаб, жадвални босиб Ctrl+V қилинг ёки файлдан юкланг. 1-устун — Номер, 2-устун — Номи, қолган устунлар — лист/штамп параметрлари (сарлавҳаси — параметр номи).",
            AutoSize = false, Size = new System.Drawing.Size(930, 36), ForeColor = System.Drawing.Color.Gray, Location = new System.Drawing.Point(14, 38),
        });

        var btnLoad = new Button { Text = "Файлдан юклаш (.xlsx, .csv)…", Location = new System.Drawing.Point(14, 78), Size = new System.Drawing.Size(210, 30) };
        btnLoad.Click += OnLoadFile;
        Controls.Add(btnLoad);
        var btnPaste = new Button { Text = "Буфердан қўйиш", Location = new System.Drawing.Point(232, 78), Size = new System.Drawing.Size(140, 30) };
        btnPaste.Click += (_, _) => PasteClipboard();
        Controls.Add(btnPaste);
        var btnCol = new Button { Text = "Параметр устуни қўшиш", Location = new System.Drawing.Point(380, 78), Size = new System.Drawing.Size(180, 30) };
        btnCol.Click += OnAddColumn;
        Controls.Add(btnCol);
        var btnClear = new Button { Text = "Тозалаш", Location = new System.Drawing.Point(568, 78), Size = new System.Drawing.Size(90, 30) };
        btnClear.Click += (_, _) => ResetColumns();
        Controls.Add(btnClear);

        _grid = new DataGridView
        {
            Location = new System.Drawing.Point(14, 116), Size = new System.Drawing.Size(936, 400),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            AllowUserToAddRows = true, AllowUserToDeleteRows = true, RowHeadersVisible = true,
            BackgroundColor = System.Drawing.Color.White,
        };
        // Ctrl+V on the grid loads the whole clipboard table through PasteClipboard; setting
        // Handled stops the key from being processed any further.
        _grid.KeyDown += (s, e) => { if (e.Control && e.KeyCode == Keys.V) { PasteClipboard(); e.Handled = true; } };
        // The row counter is refreshed on every add or remove, including the grid's own empty new
        // row.
        _grid.RowsAdded += (_, _) => UpdateInfo();
        _grid.RowsRemoved += (_, _) => UpdateInfo();
        Controls.Add(_grid);

        Controls.Add(new Label { Text = "Штамп (асосий ёзув):", AutoSize = true, Location = new System.Drawing.Point(14, 534), Anchor = AnchorStyles.Bottom | AnchorStyles.Left });
        _tb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new System.Drawing.Point(190, 530), Size = new System.Drawing.Size(360, 26), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        _tb.Items.Add(new TbTypeOption { Name = "(штампсиз)", Tag = null });
        foreach (var t in titleBlocks ?? new System.Collections.Generic.List<TbTypeOption>())
        {
            _tb.Items.Add(t);
        }

        // Preselects the first real title block (index 1) when one exists, and otherwise the
        // placeholder at index 0.
        _tb.SelectedIndex = _tb.Items.Count > 1 ? 1 : 0;
        Controls.Add(_tb);
        _info = new Label { AutoSize = true, Location = new System.Drawing.Point(566, 534), ForeColor = System.Drawing.Color.FromArgb(20, 90, 160), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        Controls.Add(_info);

        // Button positions come from the initial form size; the bottom-right anchor keeps them in
        // place when the form is resized.
        var ok = new Button { Text = "Листларни яратиш", Size = new System.Drawing.Size(160, 34), Location = new System.Drawing.Point(Width - 290, Height - 86), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        ok.Click += OnOk;
        Controls.Add(ok);
        // DialogResult.Cancel plus CancelButton let this button and the Esc key close the form
        // with Result left null.
        var cancel = new Button { Text = "Бекор", Size = new System.Drawing.Size(90, 34), Location = new System.Drawing.Point(Width - 120, Height - 86), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
        Controls.Add(cancel);
        CancelButton = cancel;

        ResetColumns();
    }

    private void ResetColumns(System.Collections.Generic.IList<string> extra = null)
    {
        // Clears all rows and leaves the Number and Name columns followed by one column per extra
        // header, in the given order.
        _grid.Rows.Clear();
        _grid.Columns.Clear();
        _grid.Columns.Add("c0", "Номер");
        _grid.Columns.Add("c1", "Номи");
        _grid.Columns[0].Width = 110;
        _grid.Columns[1].Width = 360;

        if (extra != null)
        {
            foreach (var h in extra)
            {
                AddColumn(h);
            }
        }

        UpdateInfo();
    }

    private void AddColumn(string header)
    {
        // The internal column name uses the current column count, giving c2, c3 and so on; header
        // texts may repeat.
        var i = _grid.Columns.Add("c" + _grid.Columns.Count, header);
        _grid.Columns[i].Width = 180;
    }

    private void UpdateInfo()
    {
        // Grid row events are wired earlier in the constructor than _info is created, so calls
        // that arrive before then are ignored.
        if (_info == null)
        {
            return;
        }

        // Shows the count of rows that Collect would return, which are only the rows with a
        // non-blank Number.
        _info.Text = "Қаторлар: " + Collect().Count;
    }

    private void OnAddColumn(object sender, System.EventArgs e)
    {
        var h = Prompt("Параметр номи (лист ёки штампдаги):", "Разработал");
        // A blank or cancelled entry adds no column; the header text is trimmed.
        if (!string.IsNullOrWhiteSpace(h))
        {
            AddColumn(h.Trim());
        }
    }

    private void PasteClipboard()
    {
        string text;
        // A clipboard error ends the paste silently.
        try { text = System.Windows.Forms.Clipboard.GetText(); } catch { return; }
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Line endings are normalised to \n, blank lines are dropped and each line is split on
        // tabs, which is the format Excel puts on the clipboard.
        var rows = text.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).Select(l => l.Split('\t')).ToList();
        LoadRows(rows);
    }

    private void OnLoadFile(object sender, System.EventArgs e)
    {
        using var dlg = new OpenFileDialog();
        dlg.Filter = Lang.T("Excel ва CSV (*.xlsx;*.csv;*.txt)|*.xlsx;*.csv;*.txt|Барча файллар|*.*");
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // Only .xlsx goes to the Excel reader; .csv, .txt and any other chosen file are read
            // as delimited text. A read error is shown in a message box and leaves the grid
            // unchanged.
            var rows = Path.GetExtension(dlg.FileName).ToLowerInvariant() == ".xlsx"
                ? ReadXlsx(dlg.FileName)
                : ReadCsv(dlg.FileName);
            LoadRows(rows);
        }
        catch (System.Exception ex)
        {
            LMessageBox.Show("Файлни ўқиб бўлмади:\n" + ex.Message, "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static System.Collections.Generic.List<string[]> ReadXlsx(string path)
    {
        var result = new System.Collections.Generic.List<string[]>();
        // FileShare.ReadWrite lets the workbook be read while another program holds it open for
        // writing.
        using var stream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
        using var reader = ExcelDataReader.ExcelReaderFactory.CreateOpenXmlReader(stream);
        var ds = reader.AsDataSet();
        if (ds.Tables.Count == 0)
        {
            return result;
        }

        // Reads only the first worksheet; null and DBNull cells become empty strings, and rows
        // with no visible text are dropped.
        foreach (System.Data.DataRow row in ds.Tables[0].Rows)
        {
            var cells = row.ItemArray.Select(c => c == null || c is System.DBNull ? "" : System.Convert.ToString(c)).ToArray();
            if (cells.Any(c => !string.IsNullOrWhiteSpace(c)))
            {
                result.Add(cells);
            }
        }

        return result;
    }

    private static System.Collections.Generic.List<string[]> ReadCsv(string path)
    {
        // Файл кодлаши номаълум — икки вариант синаб кўрамиз (UTF-8 / CP1251).
        var lines = System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8);
        // A U+FFFD replacement character means some bytes weren't valid UTF-8, so the file is
        // re-read as code page 1251; if that encoding can't be obtained, the UTF-8 text is kept.
        if (lines.Any(l => l.IndexOf('�') >= 0))
        {
            try { lines = System.IO.File.ReadAllLines(path, System.Text.Encoding.GetEncoding(1251)); } catch { }
        }

        lines = lines.Where(l => l.Trim().Length > 0).ToArray();
        if (lines.Length == 0)
        {
            return new System.Collections.Generic.List<string[]>();
        }

        // Ажратгич: табуляция / нуқтали вергул / вергул.
        var first = lines[0];
        // The separator is chosen from the first non-blank line only: tab if present, else
        // semicolon, else comma. Each cell is trimmed of spaces and then of surrounding double
        // quotes.
        char sep = first.IndexOf('\t') >= 0 ? '\t' : first.IndexOf(';') >= 0 ? ';' : ',';
        return lines.Select(l => l.Split(sep).Select(c => c.Trim().Trim('"')).ToArray()).ToList();
    }

    private void LoadRows(System.Collections.Generic.List<string[]> rows)
    {
        if (rows == null || rows.Count == 0)
        {
            return;
        }

        // Сарлавҳа қатори бўлса — унда устун номлари бор.
        var hasHeader = LooksLikeHeader(rows[0]);
        // Extra columns cover every index from 2 up to the widest row. Each header comes from the
        // header row, or is "Параметр N" with N = c - 1; e.g. a four-column paste without a header
        // row gets "Параметр 1" and "Параметр 2".
        var maxCols = rows.Max(r => r.Length);
        var extra = new System.Collections.Generic.List<string>();
        for (var c = 2; c < maxCols; c++)
        {
            var h = hasHeader && c < rows[0].Length ? rows[0][c].Trim() : "";
            extra.Add(string.IsNullOrWhiteSpace(h) ? "Параметр " + (c - 1) : h);
        }

        // Rebuilding the columns clears all rows, so a load or paste replaces the table instead of
        // appending to it.
        ResetColumns(extra);

        // A detected header row is skipped; shorter rows are padded with empty strings so that
        // every cell array matches the column count.
        foreach (var r in rows.Skip(hasHeader ? 1 : 0))
        {
            var cells = new object[_grid.Columns.Count];
            for (var i = 0; i < cells.Length; i++)
            {
                cells[i] = i < r.Length ? r[i].Trim() : "";
            }

            _grid.Rows.Add(cells);
        }

        UpdateInfo();
    }

    private static bool LooksLikeHeader(string[] row)
    {
        // A row counts as a header when its first cell, lowercased, equals "№" or starts with one
        // of the listed number or sheet words; otherwise row 0 is treated as data.
        if (row.Length == 0)
        {
            return false;
        }

        var first = (row[0] ?? "").Trim().ToLowerInvariant();
        return first.StartsWith("номер") || first.StartsWith("number") || first == "№" || first.StartsWith("лист") || first.StartsWith("рақам") || first.StartsWith("raqam");
    }

    private System.Collections.Generic.List<string[]> Collect()
    {
        var result = new System.Collections.Generic.List<string[]>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Skips the grid's empty new-row placeholder.
            if (row.IsNewRow)
            {
                continue;
            }

            var cells = new string[_grid.Columns.Count];
            for (var i = 0; i < cells.Length; i++)
            {
                cells[i] = (System.Convert.ToString(row.Cells[i].Value) ?? "").Trim();
            }

            // Rows with a blank Number are dropped, so a name without a number creates no sheet.
            if (!string.IsNullOrWhiteSpace(cells[0]))
            {
                result.Add(cells);
            }
        }

        return result;
    }

    private void OnOk(object sender, System.EventArgs e)
    {
        // EndEdit commits a cell that is still being edited, so Collect sees its value.
        _grid.EndEdit();
        var rows = Collect();
        if (rows.Count == 0)
        {
            // With no usable rows, the warning is shown and the form stays open.
            LMessageBox.Show("Жадвалда лист йўқ. Номер устуни тўлдирилган бўлиши керак.", "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var extra = new System.Collections.Generic.List<string>();
        for (var c = 2; c < _grid.Columns.Count; c++)
        {
            extra.Add(_grid.Columns[c].HeaderText);
        }

        // TitleBlock is the placeholder item, whose Tag is null, when "(no title block)" is
        // selected.
        Result = new SheetsFromExcelResult { Rows = rows, ExtraColumns = extra, TitleBlock = _tb.SelectedItem as TbTypeOption };
        DialogResult = DialogResult.OK;
        Close();
    }

    private static string Prompt(string text, string def)
    {
        // A small modal text prompt: Enter confirms through AcceptButton, and null is returned on
        // cancel or close.
        using var f = new Form
        {
            Text = "PelraRel", Width = 420, Height = 160, FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, Font = new System.Drawing.Font("Segoe UI", 9f),
        };
        var l = new Label { Text = text, AutoSize = true, Location = new System.Drawing.Point(12, 14) };
        var t = new TextBox { Text = def, Location = new System.Drawing.Point(12, 38), Width = 380 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(222, 74), Size = new System.Drawing.Size(80, 28) };
        var cancel = new Button { Text = "Бекор", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(310, 74), Size = new System.Drawing.Size(80, 28) };
        f.Controls.AddRange(new Control[] { l, t, ok, cancel });
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        return f.ShowDialog() == DialogResult.OK ? t.Text : null;
    }
}
