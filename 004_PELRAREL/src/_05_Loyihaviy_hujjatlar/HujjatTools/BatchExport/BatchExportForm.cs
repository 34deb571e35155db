/*
 * Builds a modal batch-export dialog: the right-hand list shows the documents, the grid shows the
 * sheets, views and schedules of the selected document, and the left panel holds the format
 * options, seeded from a starting BatchExportSettings. Tick state lives on each ExportItem, not in
 * the grid, so the grid is rebuilt freely on any document, kind or filter change without losing
 * choices. RVT files added from disk go through the caller's openFile delegate and are appended to
 * the shared document list, which the caller can read back through Docs. Pressing Export validates
 * the inputs, builds a new BatchExportSettings, stores it in Settings and closes the dialog with
 * OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.BatchExport
{
    /// <summary>
    /// Пакетный экспорт: список листов/видов/спецификаций всех открытых проектов
    /// и RVT-файлов с флажками, общие форматы и имя файла с макросами. «Экспорт»
    /// закрывает окно и возвращает настройки.
    /// </summary>
    public sealed class BatchExportForm : PelrarelForm
    {
        /// <summary>
        /// The caller's list, used directly: files added in OnAddFile are appended to this same
        /// instance.
        /// </summary>
        private readonly List<DocEntry> _docs;
        /// <summary>
        /// Supplied by the caller to turn a chosen RVT path into a DocEntry; a null result is
        /// ignored and an exception is reported per file.
        /// </summary>
        private readonly Func<string, DocEntry> _openFile;

        private readonly ListBox _docList;
        private readonly ComboBox _kind;
        private readonly TextBox _filter;
        private readonly DataGridView _grid;
        private readonly Label _count;

        // Форматы
        private readonly CheckBox _pdf, _pdfCombine, _dwg, _dwf, _dwfx, _img, _csv;
        private readonly ComboBox _pdfColor, _dwgSetup, _imgFormat, _imgDpi;
        private readonly NumericUpDown _dwgDimText;
        private readonly TextBox _pdfName;
        // Вывод
        private readonly TextBox _folder, _template;
        private readonly CheckBox _perFormat, _perDoc, _openFolder;

        /// <summary>
        /// Assigned only by a successful OnRun, just before the dialog closes with OK.
        /// </summary>
        public BatchExportSettings Settings { get; private set; }
        /// <summary>
        /// Returns the same list passed to the constructor, including any documents added while the
        /// dialog was open.
        /// </summary>
        public List<DocEntry> Docs => _docs;

        public BatchExportForm(List<DocEntry> docs, IList<string> dwgSetups,
            BatchExportSettings start, Func<string, DocEntry> openFile)
        {
            _docs = docs;
            _openFile = openFile;

            Text = "PelraRel — " + Lang.Pick("Пакет экспорт", "Пакетный экспорт");
            Width = 1240;
            Height = 720;
            MinimumSize = new Size(1000, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f);

            // — нижняя панель: папка, имя файла, кнопки —
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 192 };
            // WinForms docks controls in reverse z-order, so this bottom panel, added first, takes
            // the full width and the side panels fit above it.
            Controls.Add(bottom);
            bottom.Controls.Add(new Label { Left = 12, Top = 12, Width = 110,
                                            Text = Lang.Pick("Папка:", "Папка:") });
            _folder = new TextBox { Left = 125, Top = 9, Width = 640, Text = start.Folder };
            bottom.Controls.Add(_folder);
            var browse = new Button { Left = 772, Top = 7, Width = 36, Height = 26, Text = "…" };
            // The dialog opens at the folder currently typed in, and the text box changes only
            // when the user confirms with OK.
            browse.Click += (a, b) =>
            {
                using (var fb = new FolderBrowserDialog { SelectedPath = _folder.Text })
                    if (fb.ShowDialog(this) == DialogResult.OK) _folder.Text = fb.SelectedPath;
            };
            bottom.Controls.Add(browse);

            bottom.Controls.Add(new Label { Left = 12, Top = 44, Width = 110,
                                            Text = Lang.Pick("Файл номи:", "Имя файла:") });
            _template = new TextBox { Left = 125, Top = 41, Width = 300, Text = start.NameTemplate };
            bottom.Controls.Add(_template);
            var tokens = new Label
            {
                Left = 125, Top = 67, Width = 640, Height = 20, ForeColor = Color.DimGray,
                AutoEllipsis = true,
                Text = "{Шифр} {Номер} {Номи} {Бўлим} {Лойиҳа} {Файл} {Сана}"
            };
            bottom.Controls.Add(tokens);

            var flags = new FlowLayoutPanel { Left = 8, Top = 90, Width = 800, Height = 54, WrapContents = true };
            _perFormat = new CheckBox
            {
                AutoSize = true, Margin = new Padding(4, 3, 16, 3),
                Text = Lang.Pick("Ҳар формат — алоҳида папка", "Каждый формат — своя папка"),
                Checked = start.FolderPerFormat
            };
            _perDoc = new CheckBox
            {
                AutoSize = true, Margin = new Padding(4, 3, 16, 3),
                Text = Lang.Pick("Ҳар лойиҳа — алоҳида папка", "Каждый проект — своя папка"),
                Checked = start.FolderPerDocument
            };
            _openFolder = new CheckBox
            {
                AutoSize = true, Margin = new Padding(4, 3, 16, 3),
                Text = Lang.Pick("Тугагач папкани очиш", "Открыть папку по окончании"),
                Checked = start.OpenFolder
            };
            flags.Controls.Add(_perFormat);
            flags.Controls.Add(_perDoc);
            flags.Controls.Add(_openFolder);
            bottom.Controls.Add(flags);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 46,
                FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
                Padding = new Padding(0, 0, 8, 0)
            };
            var cancelBtn = new Button { Width = 100, Height = 40,
                                          Text = Lang.Pick("Ёпиш", "Закрыть"),
                                          DialogResult = DialogResult.Cancel };
            var runBtn = new Button
            {
                Width = 150, Height = 40, Text = Lang.Pick("Экспорт", "Экспорт"),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                BackColor = Color.FromArgb(26, 98, 200), ForeColor = Color.White
            };
            // The run button has no DialogResult, so the form stays open when OnRun rejects the
            // input; only OnRun sets OK and closes.
            runBtn.Click += (a, b) => OnRun();
            buttons.Controls.Add(cancelBtn);
            buttons.Controls.Add(runBtn);
            bottom.Controls.Add(buttons);
            // Escape triggers the Cancel-result button, closing the dialog with Settings never
            // assigned.
            CancelButton = cancelBtn;

            // поля раскладываются по ширине окна (и не вырезаются справа)
            bottom.Resize += (a, b) =>
            {
                // The folder box gets whatever width is left after the browse button and margins,
                // clamped to 160..640; for example w = 700 gives 700-125-36-7-12 = 520, and w =
                // 900 gives 720, which is capped at 640.
                int w = bottom.ClientSize.Width;
                _folder.Width = Math.Max(160, Math.Min(640,
                    w - _folder.Left - browse.Width - 7 - 12));
                browse.Left = _folder.Right + 7;
                flags.Width = Math.Max(200, w - flags.Left - 8);
                tokens.Width = Math.Max(160, w - tokens.Left - 8);
            };

            // — левая панель: форматы и параметры —
            var left = new Panel { Dock = DockStyle.Left, Width = 330, Padding = new Padding(8) };
            Controls.Add(left);
            int y = 6;
            left.Controls.Add(new Label
            {
                Left = 8, Top = y, Width = 300,
                Text = Lang.Pick("Форматлар", "Форматы"),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold)
            }); y += 30;

            // Chk adds each checkbox at the current y and moves y down, so the order of these
            // calls sets the vertical layout.
            _pdf = Chk(left, "PDF", start.Pdf, ref y);
            _pdfCombine = Chk(left, Lang.Pick("ҳар лойиҳа — битта PDF (альбом)",
                "один PDF на проект (альбом)"), start.PdfCombine, ref y, indent: 20);
            // The name and colour fields sit under the combine option with no enable or disable
            // logic; OnRun reads them whatever the checkboxes say.
            left.Controls.Add(new Label { Left = 28, Top = y + 3, Width = 70,
                Text = Lang.Pick("Номи:", "Имя:") });
            _pdfName = new TextBox { Left = 100, Top = y, Width = 210,
                Text = start.PdfCombinedName };
            left.Controls.Add(_pdfName);
            y += 30;
            left.Controls.Add(new Label { Left = 28, Top = y + 3, Width = 70,
                Text = Lang.Pick("Ранг:", "Цвет:") });
            _pdfColor = new ComboBox { Left = 100, Top = y, Width = 210,
                DropDownStyle = ComboBoxStyle.DropDownList };
            _pdfColor.Items.AddRange(new object[]
            {
                Lang.Pick("Рангли", "Цветной"),
                Lang.Pick("Оқ-қора", "Чёрно-белый"),
                Lang.Pick("Кулранг", "Оттенки серого")
            });
            // Clamps the stored colour index into the three entries, so a stored 5 selects 2 and
            // -1 selects 0 rather than throwing.
            _pdfColor.SelectedIndex = Math.Max(0, Math.Min(2, start.PdfColor));
            left.Controls.Add(_pdfColor);
            y += 38;

            _dwg = Chk(left, "DWG", start.Dwg, ref y);
            left.Controls.Add(new Label { Left = 28, Top = y + 3, Width = 70,
                Text = Lang.Pick("Созлама:", "Настройка:") });
            _dwgSetup = new ComboBox { Left = 100, Top = y, Width = 210,
                DropDownStyle = ComboBoxStyle.DropDownList };
            // Entry 0 stands for the default setup; OnRun turns index 0 back into an empty
            // DwgSetup string.
            _dwgSetup.Items.Add(Lang.Pick("(стандарт)", "(по умолчанию)"));
            foreach (string s in dwgSetups ?? new List<string>()) _dwgSetup.Items.Add(s);
            // A saved setup name missing from the current list gives IndexOf -1, which falls back
            // to the default entry.
            int si = string.IsNullOrEmpty(start.DwgSetup) ? 0 : _dwgSetup.Items.IndexOf(start.DwgSetup);
            _dwgSetup.SelectedIndex = si >= 0 ? si : 0;
            left.Controls.Add(_dwgSetup);
            y += 30;
            left.Controls.Add(new Label { Left = 28, Top = y + 3, Width = 200,
                Text = Lang.Pick("Размер матни, мм (листда):", "Текст размеров, мм (на листе):") });
            _dwgDimText = new NumericUpDown
            {
                Left = 230, Top = y, Width = 80, DecimalPlaces = 1, Increment = 0.5M,
                Minimum = 0M, Maximum = 20
            };
            decimal dt = (decimal)start.DwgDimText;
            // Assigning a value outside Minimum..Maximum would throw, so an out-of-range stored
            // size such as 25 or -1 is replaced by 3.5.
            _dwgDimText.Value = dt >= 0 && dt <= 20 ? dt : 3.5M;
            left.Controls.Add(_dwgDimText);
            y += 38;

            _dwf = Chk(left, "DWF", start.Dwf, ref y);
            _dwfx = Chk(left, "DWFx", start.Dwfx, ref y);
            y += 8;
            _img = Chk(left, Lang.Pick("Расм", "Изображение"), start.Image, ref y);
            _imgFormat = new ComboBox { Left = 28, Top = y, Width = 90,
                                        DropDownStyle = ComboBoxStyle.DropDownList };
            _imgFormat.Items.AddRange(new object[] { "PNG", "JPG", "TIFF", "BMP" });
            // Setting SelectedItem to a string not in the list leaves the index at -1, so the next
            // line falls back to PNG.
            _imgFormat.SelectedItem = start.ImageFormat;
            if (_imgFormat.SelectedIndex < 0) _imgFormat.SelectedIndex = 0;
            _imgDpi = new ComboBox { Left = 126, Top = y, Width = 90,
                                     DropDownStyle = ComboBoxStyle.DropDownList };
            _imgDpi.Items.AddRange(new object[] { "72 dpi", "150 dpi", "300 dpi", "600 dpi" });
            // Rounds the stored DPI down to the nearest offered value: 200 selects 150 dpi and
            // anything under 150 selects 72; OnRun maps the index back, so 200 comes back as 150.
            _imgDpi.SelectedIndex = start.ImageDpi >= 600 ? 3 : start.ImageDpi >= 300 ? 2
                : start.ImageDpi >= 150 ? 1 : 0;
            left.Controls.Add(_imgFormat);
            left.Controls.Add(_imgDpi);
            y += 38;

            _csv = Chk(left, Lang.Pick("Жадваллар → CSV (Excel)", "Спецификации → CSV (Excel)"),
                       start.ScheduleCsv, ref y);
            y += 10;
            left.Controls.Add(new Label
            {
                Left = 8, Top = y, Width = 310, Height = 90, ForeColor = Color.DimGray,
                Text = Lang.Pick(
                    "Жадваллар фақат PDF ва CSV га чиқади. DWG «Созлама» — лойиҳада сақланган Export Setup. Дискдан қўшилган RVT фонда очилади ва охирида сақламасдан ёпилади.",
                    "Спецификации выгружаются только в PDF и CSV. «Настройка» DWG — сохранённый в проекте Export Setup. RVT, добавленные с диска, открываются в фоне и закрываются без сохранения.")
            });

            // — правая колонка документов —
            var leftDocs = new Panel { Dock = DockStyle.Right, Width = 270, Padding = new Padding(8) };
            Controls.Add(leftDocs);
            leftDocs.Controls.Add(new Label
            {
                Dock = DockStyle.Top, Height = 26,
                Text = Lang.Pick("Лойиҳалар", "Проекты"),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold)
            });
            var addBtn = new Button { Dock = DockStyle.Bottom, Height = 32,
                Text = Lang.Pick("+ RVT файл қўшиш…", "+ Добавить RVT…") };
            addBtn.Click += (a, b) => OnAddFile();

            // Changing the selected document rebuilds the grid for that document.
            _docList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            _docList.SelectedIndexChanged += (a, b) => FillGrid();
            leftDocs.Controls.Add(_docList);
            leftDocs.Controls.Add(addBtn);
            // The fill-docked list must come after the bottom-docked add button in dock order, or
            // it would overlap the button.
            _docList.BringToFront();

            // — центральная часть: сетка —
            var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 8, 4, 4) };
            Controls.Add(right);
            // Brought to front so it is docked last and fills the space between the left and right
            // panels.
            right.BringToFront();
            var tools = new Panel { Dock = DockStyle.Top, Height = 54 };
            _kind = new ComboBox { Left = 0, Top = 4, Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
            _kind.Items.AddRange(new object[]
            {
                Lang.Pick("Листлар", "Листы"), Lang.Pick("Кўринишлар", "Виды"),
                Lang.Pick("Жадваллар", "Спецификации"), Lang.Pick("Барчаси", "Все")
            });
            // Set before the event handler is attached, so no FillGrid runs while the grid does
            // not exist yet.
            _kind.SelectedIndex = 0;
            _kind.SelectedIndexChanged += (a, b) => FillGrid();
            _filter = new TextBox { Left = 158, Top = 4, Width = 200 };
            _filter.TextChanged += (a, b) => FillGrid();
            var all = new Button { Left = 366, Top = 2, Width = 90, Height = 27,
                                   Text = Lang.Pick("Барчаси ✓", "Все ✓") };
            all.Click += (a, b) => SetVisible(true);
            var none = new Button { Left = 460, Top = 2, Width = 90, Height = 27,
                                    Text = Lang.Pick("Ҳеч бири", "Снять") };
            none.Click += (a, b) => SetVisible(false);
            _count = new Label { Left = 0, Top = 33, Width = 560, ForeColor = Color.DimGray,
                                 AutoEllipsis = true };
            tools.Controls.AddRange(new Control[] { _kind, _filter, all, none, _count });
            // Счётчик подстраивается к ширине панели
            tools.Resize += (a, b) => _count.Width = Math.Max(60, tools.ClientSize.Width - _count.Left - 4);
            right.Controls.Add(tools);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "on", HeaderText = "", FillWeight = 12 });
            _grid.Columns.Add("kind", Lang.Pick("Тури", "Тип"));
            _grid.Columns["kind"].FillWeight = 30; _grid.Columns["kind"].ReadOnly = true;
            _grid.Columns.Add("sec", Lang.Pick("Бўлим", "Раздел"));
            _grid.Columns["sec"].FillWeight = 40; _grid.Columns["sec"].ReadOnly = true;
            _grid.Columns.Add("no", Lang.Pick("Рақам", "Номер"));
            _grid.Columns["no"].FillWeight = 30; _grid.Columns["no"].ReadOnly = true;
            _grid.Columns.Add("name", Lang.Pick("Номи", "Название"));
            _grid.Columns["name"].FillWeight = 120; _grid.Columns["name"].ReadOnly = true;
            // Commits a checkbox edit at once, so CellValueChanged fires on the click itself
            // rather than when the cell loses focus.
            _grid.CurrentCellDirtyStateChanged += (a, b) =>
            {
                if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _grid.CellValueChanged += (s, e) =>
            {
                // Skips changes while FillGrid repopulates rows, header-row events, and every
                // column except the checkbox column 0.
                if (_filling || e.RowIndex < 0 || e.ColumnIndex != 0) return;
                var it = _grid.Rows[e.RowIndex].Tag as ExportItem;
                // Writes the tick back to the ExportItem held in the row Tag; Equals treats a null
                // cell value as unticked.
                if (it != null) it.Checked = Equals(_grid.Rows[e.RowIndex].Cells[0].Value, true);
                UpdateCount();
            };
            right.Controls.Add(_grid);
            _grid.BringToFront();

            // Selecting the first document fires SelectedIndexChanged, which fills the grid for
            // the first time.
            RefreshDocs(0);
        }

        /// <summary>
        /// Adds a checkbox at y, then advances y by 28 for the next control; the indent shifts it
        /// right and shrinks its width, so the right edge stays at 308.
        /// </summary>
        private static CheckBox Chk(Control parent, string text, bool on, ref int y, int indent = 0)
        {
            var c = new CheckBox { Left = 8 + indent, Top = y, Width = 300 - indent, Height = 24,
                                   Text = text, Checked = on };
            parent.Controls.Add(c);
            y += 28;
            return c;
        }

        // ------------------------------------------------------------------
        #region Списки

        private void RefreshDocs(int select)
        {
            // After Clear the selection is -1, so the assignment below always counts as a change
            // and FillGrid runs; with no documents nothing is selected and the grid is left as it
            // was.
            _docList.Items.Clear();
            foreach (var d in _docs) _docList.Items.Add(d);
            // Clamps the requested index, so passing _docs.Count - 1 or a too-large value selects
            // the last document.
            if (_docList.Items.Count > 0)
                _docList.SelectedIndex = Math.Max(0, Math.Min(select, _docList.Items.Count - 1));
        }

        private DocEntry CurrentDoc => _docList.SelectedItem as DocEntry;

        /// <summary>
        /// Returns a lazy query over the current document's items; it is empty when no document is
        /// selected, and kind index 3 ("all") skips the kind filter.
        /// </summary>
        private IEnumerable<ExportItem> VisibleItems()
        {
            var doc = CurrentDoc;
            if (doc == null) return Enumerable.Empty<ExportItem>();
            IEnumerable<ExportItem> q = doc.Items;
            switch (_kind.SelectedIndex)
            {
                case 0: q = q.Where(i => i.Kind == ExportKind.Sheet); break;
                case 1: q = q.Where(i => i.Kind == ExportKind.View); break;
                case 2: q = q.Where(i => i.Kind == ExportKind.Schedule); break;
            }
            // The filter searches number, name and section joined with spaces, ignoring case under
            // the current culture, so "A-1" matches an item numbered "a-101".
            string f = (_filter.Text ?? "").Trim();
            if (f.Length > 0)
                q = q.Where(i => (i.Number + " " + i.Name + " " + i.Section).IndexOf(f,
                        StringComparison.CurrentCultureIgnoreCase) >= 0);
            return q;
        }

        private void FillGrid()
        {
            // The flag stops the CellValueChanged handler from writing back to items while rows
            // are being added.
            _filling = true;
            _grid.Rows.Clear();
            foreach (var it in VisibleItems())
            {
                int r = _grid.Rows.Add(it.Checked, KindText(it.Kind), it.Section, it.Number, it.Name);
                // The Tag links each row to its ExportItem; the checkbox handler and SetVisible
                // rely on this to change the item's state.
                _grid.Rows[r].Tag = it;
            }
            _filling = false;
            UpdateCount();
        }

        private static string KindText(ExportKind k)
        {
            switch (k)
            {
                case ExportKind.Sheet: return Lang.Pick("Лист", "Лист");
                case ExportKind.Schedule: return Lang.Pick("Жадвал", "Спецификация");
                default: return Lang.Pick("Кўриниш", "Вид");
            }
        }

        /// <summary>
        /// Ticks or unticks only the items that pass the current document, kind and filter, then
        /// rebuilds the grid to show the new state.
        /// </summary>
        private void SetVisible(bool on)
        {
            foreach (var it in VisibleItems()) it.Checked = on;
            FillGrid();
        }

        /// <summary>
        /// True only inside FillGrid, while rows are being recreated.
        /// </summary>
        private bool _filling;

        private void UpdateCount()
        {
            // Counts ticked items across all documents, not just the one shown, so the label
            // reflects the whole export.
            int total = _docs.Sum(d => d.Items.Count(i => i.Checked));
            _count.Text = Lang.Pick("Танланган (барча лойиҳалар): ", "Выбрано (все проекты): ") + total;
        }

        #endregion

        /// <summary>
        /// Adds one or more RVT files through the caller's delegate; a failure on one file does not
        /// stop the others.
        /// </summary>
        private void OnAddFile()
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = "Revit (*.rvt)|*.rvt", Multiselect = true,
                Title = Lang.Pick("RVT файллар", "Файлы RVT")
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Cursor = Cursors.WaitCursor;
                var failed = new List<string>();
                foreach (var path in dlg.FileNames)
                {
                    // Skips paths already in the list, comparing case-insensitively, including
                    // files added earlier in this same loop.
                    if (_docs.Any(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    try
                    {
                        var d = _openFile(path);
                        if (d != null) _docs.Add(d);
                    }
                    catch (Exception ex)
                    {
                        // Collects the file name and error so all failures are reported together
                        // in one warning after the loop.
                        failed.Add(Path.GetFileName(path) + ": " + ex.Message);
                    }
                }
                Cursor = Cursors.Default;
                // Selects the last document in the list, which is the newest one added when at
                // least one file opened.
                RefreshDocs(_docs.Count - 1);
                if (failed.Count > 0)
                    LMessageBox.Show(this, string.Join("\n", failed), Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Checks, in order, that at least one format is ticked, a folder is given, something is
        /// selected and the folder can be created; the first failure shows a message and leaves the
        /// dialog open with Settings unchanged.
        /// </summary>
        private void OnRun()
        {
            var s = new BatchExportSettings
            {
                Folder = (_folder.Text ?? "").Trim(),
                NameTemplate = _template.Text,
                FolderPerFormat = _perFormat.Checked,
                FolderPerDocument = _perDoc.Checked,
                OpenFolder = _openFolder.Checked,
                Pdf = _pdf.Checked,
                PdfCombine = _pdfCombine.Checked,
                PdfCombinedName = _pdfName.Text,
                PdfColor = _pdfColor.SelectedIndex,
                Dwg = _dwg.Checked,
                DwgSetup = _dwgSetup.SelectedIndex > 0 ? _dwgSetup.SelectedItem as string : "",
                DwgDimText = (double)_dwgDimText.Value,
                Dwf = _dwf.Checked,
                Dwfx = _dwfx.Checked,
                Image = _img.Checked,
                ImageFormat = _imgFormat.SelectedItem as string ?? "PNG",
                ImageDpi = new[] { 72, 150, 300, 600 }[Math.Max(0, _imgDpi.SelectedIndex)],
                ScheduleCsv = _csv.Checked
            };
            // AnyFormat is decided by BatchExportSettings from the format flags set above.
            if (!s.AnyFormat)
            {
                LMessageBox.Show(this, Lang.Pick("Камида битта форматни белгиланг.",
                    "Отметьте хотя бы один формат."), Text);
                return;
            }
            if (s.Folder.Length == 0)
            {
                LMessageBox.Show(this, Lang.Pick("Папкани кўрсатинг.", "Укажите папку."), Text);
                return;
            }
            // The selection check covers every document, so items ticked in a document that is not
            // currently shown still count.
            bool any = _docs.Any(d => d.Items.Any(i => i.Checked));
            if (!any)
            {
                LMessageBox.Show(this, Lang.Pick("Ҳеч нарса танланмаган.",
                    "Ничего не выбрано."), Text);
                return;
            }
            // Creates the output folder, and any missing parent folders, before closing; an
            // invalid path or a denied access shows the exception message and keeps the dialog
            // open.
            try { Directory.CreateDirectory(s.Folder); }
            catch (Exception ex) { LMessageBox.Show(this, ex.Message, Text); return; }

            // The text size is saved through DwgDimTextPref only once every check has passed.
            DwgDimTextPref.Save(s.DwgDimText);

            // Settings is assigned before DialogResult and Close, so a caller that sees OK can
            // read it.
            Settings = s;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
