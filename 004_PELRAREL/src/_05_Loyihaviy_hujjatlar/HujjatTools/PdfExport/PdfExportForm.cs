/*
 * A WinForms dialog collects the PDF export choices and returns them as `PdfExportSettings`. On
 * the left, a `SheetChecklist` holds the sheets, and a section button opens a drop-down checked
 * list. Checking a section there checks all of its sheets, while each sheet change recomputes
 * every section's state and the button label. `_syncing` stops those programmatic updates from
 * feeding back as user clicks. The right side holds the folder, the separate/combined mode with
 * its name fields, the colour mode and the open-folder option. OK validates the input, fills
 * `Settings` and copies it to the static `_last`, which later openings use to restore mode,
 * template, colour and open-folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.PdfExport
{
    /// <summary>
    /// `PdfExportSettings` carries data from the dialog to the command and has no behaviour of its
    /// own.
    /// </summary>
    public sealed class PdfExportSettings
    {
        public List<SheetInfo> Sheets { get; set; }
        public string Folder { get; set; }
        public bool Combine { get; set; }
        public string NameTemplate { get; set; }
        public string CombinedName { get; set; }
        public int ColorMode { get; set; }     // 0 — ранг, 1 — оқ-қора, 2 — кулранг
        public bool OpenFolder { get; set; }
    }

    // Бўлим бўйича танлаш: тугма остидаги рўйхатда ҳар бир бўлим checkbox'ли —
    // белгиланса ўша бўлимнинг барча листлари белгиланади.
    public sealed class PdfExportForm : PelrarelForm
    {
        public PdfExportSettings Settings { get; private set; }

        private readonly SheetChecklist _sheets;
        private readonly Button _sectionBtn;
        private readonly ToolStripDropDown _sectionDrop;
        private readonly CheckedListBox _sectionList;
        /// <summary>
        /// Holds the distinct section values, with "" standing for no section. Its indexes match
        /// `_sectionList` items one to one, and `OnSectionCheck` and `SyncSections` rely on that.
        /// </summary>
        private readonly List<string> _sections;
        /// <summary>
        /// Set while `SyncSections` writes item states, so the `ItemCheck` events it raises are not
        /// treated as user clicks.
        /// </summary>
        private bool _syncing;
        private readonly TextBox _folder;
        private readonly RadioButton _rbSeparate, _rbCombine;
        private readonly TextBox _template, _combined;
        private readonly ComboBox _color;
        private readonly CheckBox _open;
        /// <summary>
        /// Static, so it is shared by every instance and survives across openings while the add-in
        /// stays loaded.
        /// </summary>
        private static PdfExportSettings _last;
        /// <summary>
        /// Only the displayed text uses this string; `_sections` keeps "" for the same entry.
        /// </summary>
        private const string NoSection = "(раздел кўрсатилмаган)";

        public PdfExportForm(List<SheetInfo> sheets, IEnumerable<SheetInfo> preChecked, string defaultFolder, string defaultCombinedName)
        {
            Text = "PelraRel — PDF экспорт";
            Width = 920; Height = 600;
            MinimumSize = new Size(820, 520);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f);

            Controls.Add(new Label { Text = "Листларни PDF га экспорт қилиш", AutoSize = true, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Location = new Point(14, 12) });

            // A null sheet list is treated as empty. Sections are ordered by `NaturalComparer`,
            // with the empty section last, matching the command's sheet order.
            _sections = (sheets ?? new List<SheetInfo>()).Select(i => i.Section ?? string.Empty)
                .Distinct().OrderBy(v => v.Length == 0 ? 1 : 0).ThenBy(v => v, NaturalComparer.Instance).ToList();

            Controls.Add(new Label { Text = "Раздел проекта:", AutoSize = true, Location = new Point(14, 50) });
            _sectionBtn = new Button { Location = new Point(118, 45), Size = new Size(316, 26), TextAlign = ContentAlignment.MiddleLeft, FlatStyle = FlatStyle.Standard };
            _sectionBtn.Click += OnSectionDrop;
            Controls.Add(_sectionBtn);

            _sectionList = new CheckedListBox
            {
                CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.None,
                Width = 314, Height = Math.Min(288, Math.Max(40, _sections.Count * 18 + 6))
            };
            foreach (var s in _sections) _sectionList.Items.Add(s.Length == 0 ? L(NoSection) : s);
            _sectionList.ItemCheck += OnSectionCheck;
            // `AutoSize` is off and the size is copied from the list, so the drop-down opens
            // exactly list-sized with no padding.
            var secHost = new ToolStripControlHost(_sectionList)
            {
                Margin = Padding.Empty, Padding = Padding.Empty,
                AutoSize = false, Size = _sectionList.Size
            };
            _sectionDrop = new ToolStripDropDown { Padding = Padding.Empty, AutoClose = true };
            _sectionDrop.Items.Add(secHost);

            _sheets = new SheetChecklist(sheets, preChecked)
            {
                Location = new Point(14, 78), Size = new Size(420, 466),
                Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Bottom
            };
            // Every sheet check change recomputes section states and the button label.
            _sheets.SelectionChanged += (a, b) => SyncSections();
            Controls.Add(_sheets);

            // ўнг томон: сақлаш
            int rx = 452;
            Controls.Add(new Label { Text = "Папка:", AutoSize = true, Location = new Point(rx, 50) });
            _folder = new TextBox { Text = defaultFolder, Location = new Point(rx, 70), Size = new Size(390, 26), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
            Controls.Add(_folder);
            var bBrowse = new Button { Text = "…", Location = new Point(rx + 396, 69), Size = new Size(40, 26), Anchor = AnchorStyles.Right | AnchorStyles.Top };
            bBrowse.Click += OnBrowse;
            Controls.Add(bBrowse);

            _rbSeparate = new RadioButton { Text = "Ҳар бир лист — алоҳида PDF", AutoSize = true, Checked = true, Location = new Point(rx, 110) };
            _rbSeparate.CheckedChanged += (a, b) => UpdateState();
            Controls.Add(_rbSeparate);
            Controls.Add(new Label { Text = "Файл номи шаблони:", AutoSize = true, Location = new Point(rx + 20, 138) });
            _template = new TextBox { Text = "{Шифр}_{Номер}_{Номи}", Location = new Point(rx + 20, 158), Size = new Size(416, 26), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
            Controls.Add(_template);
            Controls.Add(new Label { Text = "Белгилар: {Номер} {Номи} {Шифр} {Лойиҳа} {Сана}", AutoSize = true, ForeColor = Color.Gray, Location = new Point(rx + 20, 188) });

            _rbCombine = new RadioButton { Text = "Ҳаммаси битта PDF файлда", AutoSize = true, Location = new Point(rx, 220) };
            _rbCombine.CheckedChanged += (a, b) => UpdateState();
            Controls.Add(_rbCombine);
            Controls.Add(new Label { Text = "Файл номи:", AutoSize = true, Location = new Point(rx + 20, 248) });
            _combined = new TextBox { Text = defaultCombinedName, Location = new Point(rx + 20, 268), Size = new Size(416, 26), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
            Controls.Add(_combined);

            Controls.Add(new Label { Text = "Ранг:", AutoSize = true, Location = new Point(rx, 318) });
            _color = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(rx + 60, 314), Size = new Size(200, 26) };
            _color.Items.AddRange(new object[] { "Рангли", "Оқ-қора", "Кулранг" });
            _color.SelectedIndex = 0;
            Controls.Add(_color);

            _open = new CheckBox { Text = "Тайёр бўлгач папкани очиш", AutoSize = true, Checked = true, Location = new Point(rx, 352) };
            Controls.Add(_open);

            Controls.Add(new Label
            {
                AutoSize = false, Size = new Size(430, 60), Location = new Point(rx, 384), ForeColor = Color.Gray,
                Text = "Қоғоз ўлчами ва ориентацияси ҳар бир листнинг штампидан олинади. Кесиш чегаралари, " +
                       "scope box ва reference plane'лар PDF да кўринмайди."
            });

            // The buttons are placed from the initial size and anchored bottom-right, so they
            // follow resizing. Cancel closes through its `DialogResult`. OK closes only after
            // `OnOk` validates.
            var bOk = new Button { Text = "Экспорт", Size = new Size(130, 34), Location = new Point(Width - 260, Height - 90), Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
            bOk.Click += OnOk;
            Controls.Add(bOk);
            var bCancel = new Button { Text = "Бекор", Size = new Size(90, 34), Location = new Point(Width - 120, Height - 90), Anchor = AnchorStyles.Right | AnchorStyles.Bottom, DialogResult = DialogResult.Cancel };
            Controls.Add(bCancel);
            AcceptButton = bOk; CancelButton = bCancel;

            // Folder and combined name are not restored; they come from the caller's defaults on
            // each opening.
            if (_last != null)
            {
                _rbCombine.Checked = _last.Combine; _rbSeparate.Checked = !_last.Combine;
                if (!string.IsNullOrWhiteSpace(_last.NameTemplate)) _template.Text = _last.NameTemplate;
                if (_last.ColorMode >= 0 && _last.ColorMode < _color.Items.Count) _color.SelectedIndex = _last.ColorMode;
                _open.Checked = _last.OpenFolder;
            }
            // Both methods run once so the enabled fields and the section label match the restored
            // and pre-checked state.
            UpdateState();
            SyncSections();
        }

        static string L(string s) { return Lang.T(s); }

        private System.Collections.Generic.IEnumerable<SheetInfo> SheetsOf(string section)
        {
            // A null section counts as "", matching the `_sections` entries; equality is
            // culture-sensitive.
            return _sheets.All.Where(i => string.Equals(i.Section ?? string.Empty, section, StringComparison.CurrentCulture));
        }

        private void OnSectionDrop(object sender, EventArgs e)
        {
            // With no sections the drop-down never opens, and `SyncSections` also disables the
            // button.
            if (_sections.Count == 0) return;
            // States are refreshed before showing so the list reflects the current sheet checks.
            SyncSections();
            _sectionDrop.Show(_sectionBtn, new Point(0, _sectionBtn.Height));
        }

        private void OnSectionCheck(object sender, ItemCheckEventArgs e)
        {
            // Stale indexes and events raised by `SyncSections` itself are ignored.
            if (_syncing || e.Index < 0 || e.Index >= _sections.Count) return;
            // "қисман" ҳолатдан босиш тўлиқ танлашга олиб бориши керак
            if (e.CurrentValue == CheckState.Indeterminate) e.NewValue = CheckState.Checked;
            bool on = e.NewValue == CheckState.Checked;
            var sec = _sections[e.Index];
            // `ItemCheck` fires before the new state is committed, so the sheet update and resync
            // are deferred with `BeginInvoke`. The later `SyncSections` then overwrites the item
            // with the state derived from the sheets. `sec` is captured now so the deferred call
            // uses the clicked section.
            BeginInvoke(new Action(() => { _sheets.SetChecked(SheetsOf(sec), on); SyncSections(); }));
        }

        /// <summary>
        /// Recomputes each section from its sheets: none checked gives Unchecked, all checked gives
        /// Checked, anything else gives Indeterminate. A section of 4 sheets with 1 checked becomes
        /// Indeterminate and appears in the label as "Name*".
        /// </summary>
        private void SyncSections()
        {
            // Does nothing if either control has not been created yet.
            if (_sectionList == null || _sheets == null) return;
            _syncing = true;
            try
            {
                var parts = new List<string>();
                for (int i = 0; i < _sections.Count; i++)
                {
                    var group = SheetsOf(_sections[i]).ToList();
                    int c = group.Count(_sheets.IsChecked);
                    var state = c == 0 ? CheckState.Unchecked
                        : (c == group.Count ? CheckState.Checked : CheckState.Indeterminate);
                    _sectionList.SetItemCheckState(i, state);
                    // Only sections with at least one checked sheet appear in the label. The empty
                    // section shows as "—", and a partial one gets "*".
                    if (c > 0) parts.Add((_sections[i].Length == 0 ? "—" : _sections[i])
                                         + (state == CheckState.Indeterminate ? "*" : ""));
                }
                string label;
                // "All" appears only when every section is fully checked. With two sections, one
                // full and one partial, the label reads "A, B*".
                if (_sections.Count == 0) label = L("(листларда раздел йўқ)");
                else if (parts.Count == 0) label = L("Танланмаган");
                else if (parts.Count == _sections.Count && parts.All(x => !x.EndsWith("*"))) label = L("Ҳаммаси");
                else label = string.Join(", ", parts);
                _sectionBtn.Text = label + "   ▾";
                _sectionBtn.Enabled = _sections.Count > 0;
            }
            finally { _syncing = false; }
        }

        private void UpdateState()
        {
            // Only the name field of the selected mode is editable; the other keeps its text but
            // is disabled.
            _template.Enabled = _rbSeparate.Checked;
            _combined.Enabled = _rbCombine.Checked;
        }

        private void OnBrowse(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog { SelectedPath = _folder.Text, Description = Lang.T("PDF файллар сақланадиган папка") })
                if (dlg.ShowDialog(this) == DialogResult.OK) _folder.Text = dlg.SelectedPath;
        }

        private void OnOk(object sender, EventArgs e)
        {
            // With no checked sheet or a blank folder, a warning is shown and the dialog stays
            // open with no settings produced.
            var chosen = _sheets.Selected;
            if (chosen.Count == 0) { LMessageBox.Show("Камида битта листни белгиланг.", "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (string.IsNullOrWhiteSpace(_folder.Text)) { LMessageBox.Show("Папкани танланг.", "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Only the folder is trimmed. Template and combined name pass through unchanged, and
            // the command applies the template fallback and file-name sanitizing.
            Settings = new PdfExportSettings
            {
                Sheets = chosen,
                Folder = _folder.Text.Trim(),
                Combine = _rbCombine.Checked,
                NameTemplate = _template.Text,
                CombinedName = _combined.Text,
                ColorMode = _color.SelectedIndex,
                OpenFolder = _open.Checked
            };
            // Stored for the next opening of the dialog.
            _last = Settings;
            // Setting `DialogResult` to OK is what the command checks after `ShowDialog` returns.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
