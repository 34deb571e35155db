/*
 * Lets the user view and edit where lap splices of the beam's top and bottom longitudinal bars go,
 * and returns them as a BalkaManualSplices, or null when the automatic placement is kept. The
 * constructor computes lap length and stagger for each layer once, builds the dialog, and fills
 * both grids either from the passed-in manual splices or from the automatic layer plan. Each user
 * edit goes through OnEdited, which clears the automatic state and calls Revalidate. Revalidate
 * writes a check result into every row, collects errors and warnings, updates the status label and
 * repaints the schematic. The nested SpliceCanvas reads the same grids through LayerCenters to
 * draw the splices, and adds rows through AddAt on double-click.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using PelraRel.Core;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka
{
    /// <summary>
    /// Нахлест (стык) стерженлари жойларини қўлда белгилаш ойнаси. Юқори ва пастки
    /// стерженлар учун алоҳида жадваллар; схема — СП 63.13330 нормлари билан
    /// (юқори стерженлар — пролёт ўртасидаги 1/3 да, пастки — таянч атрофида).
    /// Автоматик келиб чиқиш ўзгармайди — «Автомат» тугмаси шунга қайтаради.
    /// </summary>
    public class BalkaSpliceForm : PelrarelForm
    {
        /// <summary>
        /// Converts the geometry's internal length unit (feet) to the millimetres shown in the
        /// grids. For example 1.5 ft × 304.8 = 457.2 mm, which the "0" format displays as 457.
        /// </summary>
        private const double MmPerFt = 304.8;

        private readonly BalkaGeometry _g;
        private readonly BalkaSettings _s;
        /// <summary>
        /// Chain length in internal units. Grid offsets are measured from ChainStart, and
        /// ValidateLayer checks them against the range 0 to this value less the side cover.
        /// </summary>
        private readonly double _length;
        /// <summary>
        /// Lap length and stagger distance s for top and bottom bars, computed once by
        /// LapAndStagger in the constructor; every later check and drawing uses these cached
        /// values.
        /// </summary>
        private readonly double _lapTop, _lapBottom, _stTop, _stBottom;
        /// <summary>
        /// True only when stagger is on and the layer has at least two bars. ManualCenters receives
        /// it to decide whether rows yield separate A and B centres.
        /// </summary>
        private readonly bool _twoTop, _twoBottom;   // разбежка ёқилган бўлса ҳар икки гуруҳ

        private DataGridView _gridTop = null!, _gridBottom = null!;
        private SpliceCanvas _canvas = null!;
        private Label _lblStatus = null!;
        /// <summary>
        /// Set while code itself fills or annotates grid cells, so the CellValueChanged and
        /// RowsRemoved handlers do not count those writes as user edits.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True while the grids still hold untouched automatic rows. In that state OnOk returns a
        /// null Result instead of the rows.
        /// </summary>
        private bool _isAuto;
        /// <summary>
        /// Combo values for single-group rows. ParseRow maps exactly these strings to A and B, and
        /// any other text to Both.
        /// </summary>
        private const string GroupA = "A";
        private const string GroupB = "B";
        /// <summary>
        /// Also used as the combo's null display value and as the default for new rows, so an empty
        /// group cell reads and parses as Both.
        /// </summary>
        private static string GroupBoth => Lang.Pick("Барча (A+B)", "Все (A+B)");

        /// <summary>OK босилганда қўлланадиган жойлар (мм ишора билан, бошидан). null — автоматик.</summary>
        public BalkaManualSplices? Result { get; private set; }

        /// <summary>
        /// Both lists are rebuilt by every Revalidate. Errors stop OnOk from closing; warnings need
        /// the user's confirmation.
        /// </summary>
        private readonly List<string> _errors = new List<string>();
        private readonly List<string> _warnings = new List<string>();

        /// <summary>
        /// current is used only when both its Top and Bottom lists are non-null; otherwise the
        /// dialog starts with automatic rows. probe supplies bar types, counts, stagger and side
        /// cover.
        /// </summary>
        public BalkaSpliceForm(BalkaGeometry geometry, BalkaSettings probe, BalkaManualSplices? current)
        {
            _g = geometry;
            _s = probe;
            _length = _g.ChainEnd - _g.ChainStart;
            // Must run before BuildUi, because the header label prints these lap and stagger
            // values.
            BalkaRebarService.LapAndStagger(_g, _s, _s.TopBarType, out _lapTop, out _stTop);
            BalkaRebarService.LapAndStagger(_g, _s, _s.BottomBarType, out _lapBottom, out _stBottom);
            _twoTop = _s.Stagger && _s.TopCount >= 2;
            _twoBottom = _s.Stagger && _s.BottomCount >= 2;
            // Creates the grids and the canvas that Fill and Revalidate write to.
            BuildUi();
            if (current != null && current.Top != null && current.Bottom != null)
            {
                Fill(_gridTop, current.Top);
                Fill(_gridBottom, current.Bottom);
                // Loaded manual rows leave the dialog in manual state even if they match the
                // automatic ones; Fill itself never changes _isAuto.
                _isAuto = false;
            }
            else
            {
                FillAuto();
            }
            // First validation pass, which fills the check column and the status label before the
            // dialog is shown.
            Revalidate();
        }

        // ---------------- UI ----------------

        private void BuildUi()
        {
            // Fixed-size dialog that sizes itself to its content. Top to bottom it holds an info
            // label, the schematic, the two grid groups side by side, a help label, the status
            // label and the button row.
            Text = Lang.Pick("PelraRel — Нахлест жойлари (қўлда)", "PelraRel — Места нахлестов (вручную)");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9f);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var root = new FlowLayoutPanel
            { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
            Controls.Add(root);

            // Clear span lengths in mm joined with " + ". For example spans of 6000 and 4500 mm
            // give "6000 + 4500"; with no spans the label shows a dash.
            string spans = string.Join(" + ", _g.Spans.Select(x => (x.Length * MmPerFt).ToString("0")));
            root.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(1000, 0),
                ForeColor = Color.FromArgb(40, 70, 120),
                Margin = new Padding(3, 0, 3, 6),
                Text = string.Format(Lang.Pick(
                    "Занжир узунлиги {0:0} мм (масофа — четки колонна ташқи юзасидан/балка бошидан), пролётлар (соф): {1} мм. Нахлест: юқори {2:0} мм, пастки {3:0} мм. Разбежка s: юқори {4:0}, пастки {5:0} мм.",
                    "Длина цепочки {0:0} мм (отсчёт — от наружной грани крайней колонны/начала балки), пролёты (в свету): {1} мм. Нахлест: верх {2:0} мм, низ {3:0} мм. Разбежка s: верх {4:0}, низ {5:0} мм."),
                    _length * MmPerFt, string.IsNullOrEmpty(spans) ? "—" : spans,
                    _lapTop * MmPerFt, _lapBottom * MmPerFt, _stTop * MmPerFt, _stBottom * MmPerFt)
            });

            // One tooltip is shared by the canvas, both grids and the Auto button. AutoPopDelay
            // keeps the long norm text visible for 30 s.
            var tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 300 };
            string normTip = Lang.Pick("СП 63.13330 (10.3.29–10.3.31) бўйича: юқори стерженлар уланиши — пролёт ўртасидаги 1/3 қисмда (таянч устида юқори зона чўзилади); пастки стерженлар — таянч атрофида (L/4 гача), пролёт ўртасидаги 1/3 дан ташқарида. Бир кесимда стерженларнинг 50% дан кўпи уланмасин (разбежка). Колонна (тугун) ичида уланиш мумкин эмас. Зонадан ташқаридаги жой — огоҳлантириш, тақиқ эмас.",
                                       "По СП 63.13330 (10.3.29–10.3.31): стыки верхних стержней — в средней трети пролёта (над опорой верхняя зона растянута); " +
                                       "нижних — у опор (до L/4), вне средней трети пролёта. В одном сечении стыкуется не более 50% стержней (разбежка). " +
                                       "Стык внутри колонны (узла) не допускается. Вне зоны — предупреждение, не запрет.");

            // The canvas keeps a reference to this form, so it can read geometry and live grid
            // rows while painting and call AddAt.
            _canvas = new SpliceCanvas(this) { Width = 1000, Height = 230, Margin = new Padding(3, 3, 3, 6) };
            tip.SetToolTip(_canvas, normTip + "\n\n" + Lang.Pick("Икки марта босинг — шу жойга уланиш қўшилади (балканинг юқори ярми — юқори, пастки ярми — пастки стерженлар).", "Двойной щелчок — добавить стык в этом месте (верхняя половина балки — верхние, нижняя — нижние стержни)."));
            root.Controls.Add(_canvas);

            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            root.Controls.Add(row);
            // Both layers get identical grids and handlers from GridGroup. The flag only controls
            // whether the "group B unused" note appears.
            _gridTop = GridGroup(row, Lang.Pick("Юқори стерженлар уланиши", "Стыки верхних стержней"), tip, normTip, _twoTop);
            _gridBottom = GridGroup(row, Lang.Pick("Пастки стерженлар уланиши", "Стыки нижних стержней"), tip, normTip, _twoBottom);

            root.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(1000, 0), ForeColor = Color.DimGray, Margin = new Padding(3, 4, 3, 3), Text = Lang.Pick("Гуруҳ: «Барча (A+B)» — разбежка ёқилган бўлса A гуруҳи (бурчак AU1, AU3…) c − s/2 да, B гуруҳи (AU2, AU4…) c + s/2 да уланади; «A»/«B» — фақат шу гуруҳ, айнан шу жойда. Разбежка ўчирилган бўлса барча стерженлар «Барча» ва «A» қаторлари бўйича уланади. Нахлест узунлиги автоматик (СП 63 ёки × d). Ҳеч қатор бўлмаса — шу қатлам уланишсиз.", "Группа: «Все (A+B)» — при включённой разбежке группа A (угловые AU1, AU3…) стыкуется в c − s/2, группа B (AU2, AU4…) — в c + s/2; «A»/«B» — только эта группа, ровно в этом месте. Без разбежки все стержни стыкуются по строкам «Все» и «A». Длина нахлеста — автоматически (СП 63 или × d). Нет строк — слой без стыков.") });

            _lblStatus = new Label { AutoSize = true, MaximumSize = new Size(1000, 0), Margin = new Padding(3, 6, 3, 3) };
            root.Controls.Add(_lblStatus);

            // Right-to-left flow puts the first added button, Cancel, at the far right, followed
            // by Apply and then Auto.
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, MinimumSize = new Size(1000, 0) };
            var btnCancel = new Button { Text = Lang.Pick("Бекор қилиш", "Отмена"), Width = 110, DialogResult = DialogResult.Cancel };
            var btnOk = new Button { Text = Lang.Pick("Қўллаш", "Применить"), Width = 110 };
            var btnAuto = new Button { Text = Lang.Pick("Автомат", "Автомат"), Width = 110 };
            // Apply has no DialogResult of its own; OnOk decides whether the dialog closes.
            btnOk.Click += OnOk;
            // Overwrites both grids with automatic rows and sets _isAuto. Fill suppresses change
            // events, so the flag holds until the next user edit.
            btnAuto.Click += (s, e) => { FillAuto(); Revalidate(); };
            tip.SetToolTip(btnAuto, Lang.Pick("Автоматик ҳисобга қайтиш: жадваллар автоматик жойлар билан тўлдирилади ва ўзгартирилмаса арматуралаш автоматик зоналар бўйича бажарилади.", "Вернуть автоматический расчёт: таблицы заполняются автоматическими местами, и если их не менять, армирование выполняется по автоматическим зонам."));
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnOk);
            buttons.Controls.Add(btnAuto);
            root.Controls.Add(buttons);
            // Enter runs OnOk. Esc closes with Cancel and leaves Result null.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private DataGridView GridGroup(FlowLayoutPanel parent, string title, ToolTip tip, string normTip, bool two)
        {
            var box = new GroupBox { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8, 4, 8, 6) };
            var col = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(8, 20) };
            box.Controls.Add(col);

            // The grid has three columns: offset in mm from the chain start, group, and a
            // read-only check column that ValidateLayer writes. Every reader skips the new-row
            // placeholder.
            var grid = new DataGridView
            {
                Width = 470,
                Height = 190,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                AllowUserToResizeRows = false,
                RowHeadersWidth = 28,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lang.Pick("Бошидан, мм", "От начала, мм"), Width = 100, ToolTipText = normTip, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
            var colGroup = new DataGridViewComboBoxColumn
            {
                HeaderText = Lang.Pick("Гуруҳ", "Группа"),
                Width = 105,
                FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton
            };
            // The items are the GroupBoth label and literal A and B, the same strings ParseRow
            // compares against.
            colGroup.Items.AddRange(new object[] { GroupBoth, "A", "B" });
            colGroup.DefaultCellStyle.NullValue = GroupBoth;
            grid.Columns.Add(colGroup);
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lang.Pick("Текширув", "Проверка"), ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, DefaultCellStyle = { ForeColor = Color.DimGray } });
            // This also fires when ValidateLayer writes the check column. Revalidate sets
            // _loading, so those writes return early in OnEdited instead of looping.
            grid.CellValueChanged += (s, e) => OnEdited();
            grid.RowsRemoved += (s, e) => OnEdited();
            // Fresh rows start with Both, so the group cell of new input is never empty.
            grid.DefaultValuesNeeded += (s, e) => e.Row.Cells[1].Value = GroupBoth;
            // Commits a combo choice immediately, so validation runs on selection rather than only
            // when the cell is left.
            grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewComboBoxCell) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Suppresses the grid's default exception dialog for cell data errors, such as a value
            // that is not among the combo items.
            grid.DataError += (s, e) => { e.ThrowException = false; };
            col.Controls.Add(grid);

            var btns = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
            var btnDel = new Button { Text = Lang.Pick("Танланганни ўчириш", "Удалить выбранное"), AutoSize = true };
            btnDel.Click += (s, e) =>
            {
                // Selected rows are copied to a list before removal, because removing rows changes
                // SelectedRows while it is being enumerated. The new-row placeholder cannot be
                // removed, so it is filtered out.
                foreach (DataGridViewRow r in grid.SelectedRows.Cast<DataGridViewRow>().Where(x => !x.IsNewRow).ToList()) grid.Rows.Remove(r);
                OnEdited();
            };
            var btnSort = new Button { Text = Lang.Pick("Тартиблаш", "Сортировать"), AutoSize = true };
            btnSort.Click += (s, e) =>
            {
                // ReadRows drops blank and unparsable rows, so sorting also discards them. Fill
                // rewrites the offsets as whole mm, for example "1500.4" becomes "1500".
                var all = ReadRows(grid, null);
                Fill(grid, all.OrderBy(x => x.Offset).ToList());
                // Fill ran with _loading set, so this explicit call is what marks the state as
                // manual and revalidates.
                OnEdited();
            };
            btns.Controls.Add(btnDel);
            btns.Controls.Add(btnSort);

            if (!two)
            {
                btns.Controls.Add(new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(6, 8, 3, 3), Text = Lang.Pick("Разбежка ўчирилган — гуруҳ «B» ишлатилмайди.", "Разбежка выключена — группа «B» не используется.") });
            }
            col.Controls.Add(btns);

            tip.SetToolTip(grid, normTip);

            parent.Controls.Add(box);
            return grid;
        }

        /// <summary>Автоматик ҳолат: ҳисобланган жойлар жадвалларда.</summary>
        private void FillAuto()
        {
            // Fills both grids from the current automatic layer plans and marks the dialog as
            // automatic.
            Fill(_gridTop, AutoRows(true));
            Fill(_gridBottom, AutoRows(false));
            _isAuto = true;
        }

        /// <summary>Бир қатлам учун автоматик жойлар (мм ишора): разбежка бўлса — A гуруҳи ва B гуруҳи, акс ҳолда — «Барча» гуруҳи.</summary>
        private List<ManualSplice> AutoRows(bool top)
        {
            var rows = new List<ManualSplice>();
            MainLayerPlan plan;
            // Any exception from the plan service yields an empty list, so the layer then shows no
            // splices.
            try { plan = BalkaRebarService.LayerPlan(_g, _s, top, null); }
            catch { return rows; }
            // Plan centres are absolute positions along the beam; subtracting ChainStart turns
            // them into the chain-relative offsets the grids use.
            double o = _g.ChainStart;
            // With a single pattern only pattern A's centres are used, and each becomes a Both
            // row.
            if (!plan.TwoPatterns)
            {
                rows.AddRange(plan.A.SpliceCenters.Select(c => new ManualSplice(c - o, ManualSpliceGroup.Both)));
                return rows;
            }
            rows.AddRange(plan.A.SpliceCenters.Select(c => new ManualSplice(c - o, ManualSpliceGroup.A)));
            rows.AddRange(plan.B.SpliceCenters.Select(c => new ManualSplice(c - o, ManualSpliceGroup.B)));
            // A and B rows are merged and sorted by offset, so the two groups appear interleaved
            // in the grid.
            return rows.OrderBy(x => x.Offset).ToList();
        }

        private void Fill(DataGridView grid, List<ManualSplice> rows)
        {
            // The try/finally ensures _loading is cleared even if adding a row throws.
            _loading = true;
            try
            {
                grid.Rows.Clear();
                foreach (var x in rows)
                {
                    string g = x.Group == ManualSpliceGroup.A ? GroupA : x.Group == ManualSpliceGroup.B ? GroupB : GroupBoth;
                    // The offset goes back to mm as an invariant whole number, a format ParseRow
                    // accepts; the check column starts empty.
                    grid.Rows.Add((x.Offset * MmPerFt).ToString("0", CultureInfo.InvariantCulture), g, string.Empty);
                }
            }
            finally { _loading = false; }
        }

        /// <summary>Жадвалдан қаторларни ўқиш (Offset — мм ишора).</summary>
        private static List<ManualSplice> ReadRows(DataGridView grid, List<string>? errors, string? layer = null)
        {
            // When errors is given, each unparsable offset adds a message with the layer name and
            // the 1-based row number. Blank offsets are skipped silently.
            var list = new List<ManualSplice>();
            foreach (DataGridViewRow r in grid.Rows)
            {
                if (r.IsNewRow) continue;
                var m = ParseRow(r, out bool bad);
                if (bad && errors != null)
                    errors.Add(layer + ", " + Lang.Pick("қатор ", "строка ") + (r.Index + 1) + ": " + Lang.Pick("сон нотўғри", "неверное число") + " («" + Convert.ToString(r.Cells[0].Value, CultureInfo.InvariantCulture) + "»).");
                if (m != null) list.Add(m);
            }
            return list;
        }

        private static ManualSplice? ParseRow(DataGridViewRow r, out bool bad)
        {
            bad = false;
            // bad becomes true only for non-blank text that fails to parse. Blank text returns
            // null with bad left false.
            string s = Convert.ToString(r.Cells[0].Value, CultureInfo.InvariantCulture) ?? "";
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Commas are accepted as the decimal point and all spaces are removed, so "1 250,5"
            // parses as 1250.5. Signs and exponents are accepted as well; ValidateLayer does the
            // range checks.
            if (!double.TryParse(s.Trim().Replace(',', '.').Replace(" ", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double mm))
            {
                bad = true;
                return null;
            }
            string? g = Convert.ToString(r.Cells[1].Value);
            // Any group text other than A or B, including null, becomes Both.
            var group = g == GroupA ? ManualSpliceGroup.A : g == GroupB ? ManualSpliceGroup.B : ManualSpliceGroup.Both;
            // Stores the offset in internal units, for example 1250.5 mm / 304.8 ≈ 4.1027 ft.
            return new ManualSplice(mm / MmPerFt, group);
        }

        // ---------------- Текшириш ----------------

        private void OnEdited()
        {
            // Programmatic grid writes stop here; only genuine user changes clear the automatic
            // state.
            if (_loading) return;
            _isAuto = false;                // қўлда ўзгартирилди — автоматик эмас
            Revalidate();
        }

        /// <summary>Схемадан қўшиш: шу нуқтадаги қатлам (юқори ярми — юқори стерженлар) жадвалига.</summary>
        internal void AddAt(bool top, double offset)
        {
            var grid = top ? _gridTop : _gridBottom;
            // Converts to mm rounded to 10 mm. For example 1.2345 ft = 376.28 mm, which becomes
            // 37.63, rounds to 38, and gives 380 mm. From here on, offset holds mm rather than
            // internal units.
            offset = Math.Round(offset * MmPerFt / 10) * 10; // 10 мм аниқлик
            // The new row is added with group Both above the placeholder row, and the following
            // OnEdited validates it.
            grid.Rows.Add(offset.ToString("0", CultureInfo.InvariantCulture), GroupBoth, string.Empty);
            OnEdited();
        }

        private void Revalidate()
        {
            _errors.Clear();
            _warnings.Clear();
            // The previous value is restored rather than cleared, so a Revalidate run during
            // loading does not end the loading state early.
            bool prev = _loading;
            _loading = true; // ячейкаларни ёзиш OnEdited'га қайтмасин
            try
            {
                ValidateLayer(_gridTop, top: true);
                ValidateLayer(_gridBottom, top: false);
            }
            finally { _loading = prev; }

            // The status shows, in order: the automatic note, errors, then distinct warnings. When
            // there are no errors or warnings, a success line is added, alongside the automatic
            // note when it is shown.
            var parts = new List<string>();
            if (_isAuto) parts.Add(Lang.Pick("Ҳолат: автоматик (ўзгартирилмаса — автоматик зоналар бўйича).", "Состояние: автоматически (без изменений — по автоматическим зонам)."));
            parts.AddRange(_errors.Select(x => "✗ " + x));
            parts.AddRange(_warnings.Distinct().Select(x => "⚠ " + x));
            if (_errors.Count == 0 && _warnings.Count == 0) parts.Add(Lang.Pick("✓ Барча жойлар норма зонасида.", "✓ Все места в нормативной зоне."));
            // At most 14 lines are displayed, with a trailing ellipsis when more exist.
            _lblStatus.Text = string.Join("\n", parts.Take(14)) + (parts.Count > 14 ? "\n…" : "");
            _lblStatus.ForeColor = _errors.Count > 0 ? Color.FromArgb(190, 20, 20) : Color.FromArgb(40, 70, 120);
            // Repaints the schematic, which re-reads the grids through LayerCenters.
            _canvas?.Invalidate();
        }

        /// <summary>Бир қатлам: қаторлар қийматлари ва ҳар бир гуруҳ жойларини нормага нисбатан текшириш (жадвалга ҳам изоҳ ёзилади).</summary>
        private void ValidateLayer(DataGridView grid, bool top)
        {
            string layer = top ? Lang.Pick("Юқори", "Верх") : Lang.Pick("Пастки", "Низ");
            double lap = top ? _lapTop : _lapBottom, st = top ? _stTop : _stBottom;
            bool two = top ? _twoTop : _twoBottom;
            double o = _g.ChainStart;
            double cover = _s.SideCover;
            // Norm zones for the layer: 1/3 for top bars and 0.25 for bottom bars. The canvas
            // shades its background with the same calls and fractions.
            var zone = top ? BalkaLayout.TopSpliceZones(_g.Supports, 0, 1.0 / 3) : BalkaLayout.BottomSpliceZones(_g.Supports, 0, 0.25); // мутлоқ

            var rowErrs = new List<string>();
            // Parse errors are collected once here. The loop below parses each row again only to
            // annotate it.
            ReadRows(grid, rowErrs, layer);
            _errors.AddRange(rowErrs);

            // Collects rows without errors (warnings allowed); they are passed to LayerPlan to
            // obtain placement warnings.
            var sane = new List<ManualSplice>();
            foreach (DataGridViewRow r in grid.Rows)
            {
                if (r.IsNewRow) continue;
                var m = ParseRow(r, out bool bad);
                if (m == null)
                {
                    // Blank rows get an empty check cell and unparsable rows a red mark; neither
                    // is added to sane.
                    r.Cells[2].Value = bad ? "✗ " + Lang.Pick("сон нотўғри", "неверное число") : string.Empty;
                    r.Cells[2].Style.ForeColor = Color.FromArgb(190, 20, 20);
                    continue;
                }
                // Expands this one row into the centres it actually produces with stagger st, as
                // lists for A and B. ignored counts any of its centres that are dropped, reported
                // below as "stagger off".
                BalkaLayout.ManualCenters(new List<ManualSplice> { m }, st, two, out var ca, out var cb, out int ignored);
                // Message prefix made of the layer name, the 1-based row number and the offset in
                // mm.
                string pre = layer + ", " + Lang.Pick("қатор ", "строка ") + (r.Index + 1) + " (" + (m.Offset * MmPerFt).ToString("0") + "): ";
                string hint;
                bool err = false, warn = false;
                if (ignored > 0)
                {
                    hint = Lang.Pick("разбежка ўчирилган — ҳисобга олинмайди", "разбежка выключена — не учитывается");
                    warn = true;
                }
                else
                {
                    hint = string.Empty;
                    // Every produced centre is checked. The first error stops the loop, while a
                    // warning from a later centre can overwrite an earlier centre's warning text.
                    foreach (double v in ca.Concat(cb))
                    {
                        // u is the absolute position along the beam; v stays relative to the chain
                        // start.
                        double u = o + v;
                        // Error when either end of the lap comes within side cover of a chain end.
                        // For example, with lap 800 mm and cover 30 mm, a centre at 420 mm gives
                        // 420 − 400 = 20 ≤ 30, so it is an error. The 1e-6 tolerance counts
                        // touching as outside.
                        if (v - lap / 2 <= cover + 1e-6 || v + lap / 2 >= _length - cover - 1e-6)
                        { hint = Lang.Pick("занжирдан ташқарида / учга жуда яқин", "вне цепочки / слишком близко к концу"); err = true; break; }
                        // Error when the centre lies strictly inside any support that has non-zero
                        // width, whether or not it is a column.
                        if (_g.Supports.FirstOrDefault(s => s.B - s.A > 1e-6 && u > s.A + 1e-6 && u < s.B - 1e-6) != null)
                        { hint = Lang.Pick("колонна (таянч) ичида — мумкин эмас", "внутри колонны (опоры) — нельзя"); err = true; break; }
                        // Warning when the lap band overlaps a column. Because of the else-if, the
                        // norm-zone check runs only when there is no such overlap.
                        if (lap > 0 && _g.Supports.Any(s => s.IsColumn && u + lap / 2 > s.A + 1e-6 && u - lap / 2 < s.B - 1e-6))
                        { hint = Lang.Pick("нахлест колонна ичига киради", "нахлест заходит в колонну"); warn = true; }
                        else if (!zone.Any(z => u >= z.A - 1e-6 && u <= z.B + 1e-6))
                        { hint = top ? Lang.Pick("пролёт ўртасидаги 1/3 дан ташқарида (СП 63)", "вне средней трети пролёта (СП 63)") : Lang.Pick("таянч зонасидан ташқарида (СП 63)", "вне приопорной зоны (СП 63)"); warn = true; }
                    }
                }
                // A row with neither error nor warning gets as its hint the span position of its
                // first A centre, or of its raw offset when it has no A centre.
                if (err) _errors.Add(pre + hint);
                else if (warn) _warnings.Add(pre + hint);
                else hint = SpanText(o + (ca.Count > 0 ? ca[0] : m.Offset));
                // Rows with only warnings still count as usable for the placement plan.
                if (!err) sane.Add(m);
                r.Cells[2].Value = (err ? "✗ " : warn ? "⚠ " : "✓ ") + hint;
                // The check cell gets a symbol and a colour: red for errors, blue for warnings,
                // green for rows that pass.
                r.Cells[2].Style.ForeColor = err ? Color.FromArgb(190, 20, 20) : warn ? Color.FromArgb(40, 70, 120) : Color.FromArgb(0, 110, 60);
            }

            // Жойлаштириш огоҳлантиришлари
            try
            {
                // Plans the layer with the usable rows and prefixes each warning from both
                // patterns with the layer name. Exceptions are swallowed so that validation still
                // completes.
                var p = BalkaRebarService.LayerPlan(_g, _s, top, sane);
                foreach (var w in p.A.Warnings.Concat(p.B.Warnings)) _warnings.Add(layer + ": " + w);
            }
            catch { }
        }

        /// <summary>
        /// Finds the first span containing u (ends inclusive) and reports the distance to its
        /// nearer end. For example, u 1500 mm inside a 6000 mm second span gives "span 2, from
        /// support 1500 mm". Outside every span it reports "over support".
        /// </summary>
        private string SpanText(double u)
        {
            var spans = _g.Spans;
            for (int i = 0; i < spans.Count; i++)
                if (u >= spans[i].A - 1e-6 && u <= spans[i].B + 1e-6)
                    return Lang.Pick("пролёт ", "пролёт ") + (i + 1) + ", " + Lang.Pick("таянчдан ", "от опоры ") + (Math.Min(u - spans[i].A, spans[i].B - u) * MmPerFt).ToString("0") + " мм";
            return Lang.Pick("таянч устида", "над опорой");
        }

        private void OnOk(object? sender, EventArgs e)
        {
            // EndEdit commits any cell still being typed into, so the final Revalidate and
            // ReadRows see that value.
            _gridTop.EndEdit();
            _gridBottom.EndEdit();
            Revalidate();
            // Automatic state takes precedence over errors and warnings: Result stays null and the
            // caller keeps automatic placement.
            if (_isAuto)
            {
                Result = null; // ҳисобга қайтиш — автоматик жойлар
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // Errors keep the dialog open, and the first 15 are shown.
            if (_errors.Count > 0)
            {
                LMessageBox.Show(this, string.Join("\n", _errors.Take(15)), "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Warnings need an explicit Yes; any other answer keeps the dialog open for editing.
            if (_warnings.Count > 0 && LMessageBox.Show(this, Lang.Pick("Огоҳлантиришлар бор (норма зонасидан ташқарида ва ҳ.к.):\n\n", "Есть предупреждения (вне нормативной зоны и т.п.):\n\n") + string.Join("\n", _warnings.Distinct().Take(12)) + Lang.Pick("\n\nШу жойлар билан давом этилсинми?", "\n\nПродолжить с этими местами?"), "PelraRel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Rows are read again and sorted by offset, in internal units. Unparsable rows cannot
            // reach this point, because they add entries to _errors.
            Result = new BalkaManualSplices
            {
                Top = ReadRows(_gridTop, null).OrderBy(x => x.Offset).ToList(),
                Bottom = ReadRows(_gridBottom, null).OrderBy(x => x.Offset).ToList()
            };
            DialogResult = DialogResult.OK;
            Close();
        }

        // ---------------- SCHEMA ----------------

        internal BalkaGeometry Geometry => _g;
        /// <summary>Қатлам нуқталари: A ва B гуруҳлари, нахлест узунлиги.</summary>
        internal void LayerCenters(bool top, out List<double> sa, out List<double> sb, out double lap)
        {
            // Reads the grid rows live, so the canvas draws unsaved edits, including rows that
            // parse but fail validation. The ignored count is discarded.
            lap = top ? _lapTop : _lapBottom;
            BalkaLayout.ManualCenters(ReadRows(top ? _gridTop : _gridBottom, null), top ? _stTop : _stBottom, top ? _twoTop : _twoBottom, out sa, out sb, out int _);
        }

        /// <summary>
        /// Балка схемаси: уланишлар (юқори/пастки), норматив зоналар фон, колонналар.
        /// Нуқта — уланиш маркази; чизиқ — нахлест узунлиги.
        /// </summary>
        private class SpliceCanvas : Panel
        {
            private readonly BalkaSpliceForm _f;
            /// <summary>
            /// Left margin in pixels. X and U also subtract it from the width, so the drawable band
            /// runs from Left0 to the width less Left0.
            /// </summary>
            private const int Left0 = 30;
            /// <summary>
            /// Vertical pixel bounds of the beam body. Their midpoint, 105, separates top-layer
            /// from bottom-layer double-clicks.
            /// </summary>
            private const int BeamTop = 70, BeamBottom = 140;
            /// <summary>
            /// A value of -1 means the cursor is outside the canvas and no cursor line is drawn.
            /// </summary>
            private int _hoverX = -1;

            public SpliceCanvas(BalkaSpliceForm form)
            {
                _f = form;
                // Double buffering matters here because every mouse move triggers a repaint.
                DoubleBuffered = true;
                BackColor = Color.White;
                BorderStyle = BorderStyle.FixedSingle;
                Cursor = Cursors.Cross;
            }

            /// <summary>
            /// The drawn range extends 200 mm beyond each chain end, converted to internal units.
            /// </summary>
            private double ULo => _f.Geometry.ChainStart - 200 / MmPerFt;
            private double UHi => _f.Geometry.ChainEnd + 200 / MmPerFt;
            /// <summary>
            /// Linear map from beam position to pixels, and U is its inverse. For example, at width
            /// 1000 px the usable band is 30 to 970 px, so the middle of the range maps to 30 + 0.5
            /// × 940 = 500.
            /// </summary>
            private float X(double u) { int w = ClientSize.Width - Left0; return (float)(Left0 + (u - ULo) / (UHi - ULo) * (w - Left0)); }
            private double U(int x) { int w = ClientSize.Width - Left0; return ULo + (double)(x - Left0) / (double)(w - Left0) * (UHi - ULo); }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                _hoverX = e.X;
                // Repaints so the dashed cursor line and its mm label follow the mouse.
                Invalidate();
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                _hoverX = -1;
                Invalidate();
            }

            protected override void OnMouseDoubleClick(MouseEventArgs e)
            {
                base.OnMouseDoubleClick(e);
                var g = _f.Geometry;
                double u = U(e.X);
                // Clicks outside the chain's open interval are ignored. Clicks above the beam's
                // midline add to the top layer, others to the bottom.
                if (u <= g.ChainStart || u >= g.ChainEnd) return;
                _f.AddAt(top: e.Y < (BeamTop + BeamBottom) / 2, u - g.ChainStart);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var gr = e.Graphics;
                gr.SmoothingMode = SmoothingMode.AntiAlias;
                gr.Clear(Color.White);
                var g = _f.Geometry;
                // Without supports, or with an empty range, only the white background is drawn.
                if (g == null || g.Supports == null || g.Supports.Count == 0 || UHi <= ULo) return;
                using var font = new Font(Font.FontFamily, 8f);

                // Нормавий зоналар (СП 63): юқори — ҳар пролёт ўртасидаги 1/3; пастки — таянч атрофида (L/4)
                using (var zoneBrush = new SolidBrush(Color.FromArgb(215, 232, 250)))
                {
                    // Top zones are shaded above the beam and bottom zones below it, each at least
                    // 1 px wide so narrow zones stay visible.
                    foreach (var z in BalkaLayout.TopSpliceZones(g.Supports, 0, 1.0 / 3))
                        gr.FillRectangle(zoneBrush, X(z.A), BeamTop - 34f, Math.Max(1f, X(z.B) - X(z.A)), 30f);
                    foreach (var z in BalkaLayout.BottomSpliceZones(g.Supports, 0, 0.25))
                        gr.FillRectangle(zoneBrush, X(z.A), BeamBottom + 4f, Math.Max(1f, X(z.B) - X(z.A)), 30f);
                }

                // Балка тани (колонна ҳудудлари ҳам тасвирланади)
                using (var colBrush = new HatchBrush(HatchStyle.BackwardDiagonal, Color.FromArgb(150, 150, 150), Color.FromArgb(235, 235, 235)))
                using (var colPen = new Pen(Color.Gray))
                    foreach (var c in g.Supports.Where(s => s.IsColumn))
                    {
                        // Column rectangles are drawn before the beam body, which then paints over
                        // the part they share.
                        float l = X(c.A), r = X(c.B);
                        gr.FillRectangle(colBrush, l, BeamTop - 40f, Math.Max(2f, r - l), 150f);
                        gr.DrawRectangle(colPen, l, BeamTop - 40f, Math.Max(2f, r - l), 150f);
                    }
                using (var beamBody = new SolidBrush(Color.FromArgb(246, 248, 252)))
                using (var pen = new Pen(Color.Black, 1.5f))
                {
                    // Beam body from X(UMin) to X(UMax), outlined in black.
                    float l = X(g.UMin), r = X(g.UMax);
                    gr.FillRectangle(beamBody, l, BeamTop, r - l, BeamBottom - BeamTop);
                    gr.DrawRectangle(pen, l, BeamTop, r - l, BeamBottom - BeamTop);
                }

                // Пролётлар
                var spans = g.Spans;
                for (int i = 0; i < spans.Count; i++)
                {
                    var s = spans[i];
                    // Each span's clear length in mm is centred inside the beam between its ends.
                    string t = "L" + (i + 1) + " = " + (s.Length * MmPerFt).ToString("0");
                    var sz = gr.MeasureString(t, font);
                    gr.DrawString(t, font, Brushes.DimGray, (X(s.A) + X(s.B)) / 2 - sz.Width / 2, (BeamTop + BeamBottom) / 2f - sz.Height / 2);
                }
                // Колонна гридлари (мм, занжир бошидан)
                var marks = new List<double> { g.ChainStart, g.ChainEnd };
                // Ticks mark the chain ends and every column face, labelled in mm from the chain
                // start. Distinct merges faces that coincide.
                foreach (var c in g.Supports.Where(s => s.IsColumn)) { marks.Add(c.A); marks.Add(c.B); }
                float lastX = -1000;
                using (var gridPen = new Pen(Color.Silver, 1f))
                    foreach (double u in marks.Distinct().OrderBy(x => x))
                    {
                        float x = X(u);
                        gr.DrawLine(gridPen, x, BeamBottom + 40f, x, BeamBottom + 48f);
                        // A label is skipped when it would sit less than 34 px after the last
                        // drawn one. For example, ticks at 100, 120 and 140 px get labels at 100
                        // and 140 only.
                        if (x - lastX >= 34f) // ёзувлар устма-уст тушмаслиги учун
                        {
                            string t = ((u - g.ChainStart) * MmPerFt).ToString("0");
                            var sz = gr.MeasureString(t, font);
                            gr.DrawString(t, font, Brushes.Gray, x - sz.Width / 2, BeamBottom + 48f);
                            lastX = x;
                        }
                    }

                // Уланишлар (A — тўқ, B — оч)
                DrawLayer(gr, font, top: true, BeamTop + 8f, BeamTop - 2f);
                DrawLayer(gr, font, top: false, BeamBottom - 8f, BeamBottom + 2f);

                // Курсор изи (мм)
                if (_hoverX >= 0)
                {
                    double u = U(_hoverX);
                    // The cursor line and its position are shown only inside the chain.
                    if (u > g.ChainStart && u < g.ChainEnd)
                    {
                        using var mark = new Pen(Color.FromArgb(120, Left0, 60, BeamBottom), 1f) { DashStyle = DashStyle.Dash };
                        gr.DrawLine(mark, _hoverX, 18, _hoverX, ClientSize.Height - 20);
                        string t = ((u - g.ChainStart) * MmPerFt).ToString("0") + " мм";
                        gr.DrawString(t, font, Brushes.Black, _hoverX + 3, 18);
                    }
                }

                // Изоҳ
                gr.DrawString(Lang.Pick(
                    "▼ юқори / ▲ пастки уланиш (чизиқ — нахлест узунлиги; тўқ — A, оч — B)   ▒ норма зонаси (СП 63)   икки марта босиш — қўшиш",
                    "▼ верхний / ▲ нижний стык (линия — длина нахлеста; тёмная — A, светлая — B)   ▒ нормативная зона (СП 63)   двойной щелчок — добавить"), font,
                    Brushes.DimGray, 6f, 2f);
            }

            /// <summary>Бир қатлам уланишларини чизиш: A — тўқ, B — оч.</summary>
            private void DrawLayer(Graphics gr, Font font, bool top, float yBar, float yMark)
            {
                // Lap length and live centres come from the form, so the drawing matches the grids
                // exactly.
                _f.LayerCenters(top, out var sa, out var sb, out double lap);
                double o = _f.Geometry.ChainStart;
                var colA = Color.FromArgb(20, 60, 160);
                var colB = Color.FromArgb(110, 150, 220);
                DrawSet(gr, sa, o, lap, colA, yBar, yMark, top, 0);
                // B laps are drawn 6 px further toward the beam's middle, so overlapping A and B
                // laps stay distinguishable.
                DrawSet(gr, sb, o, lap, colB, yBar, yMark, top, top ? 6 : -6);
            }

            private void DrawSet(Graphics gr, List<double> centers, double o, double lap, Color color, float yBar, float yMark, bool top, float shift)
            {
                using var linePen = new Pen(color, 3f);
                using var markBrush = new SolidBrush(color);
                foreach (double s in centers)
                {
                    float x = X(o + s);
                    // The bar covers the lap length around the centre, and is at least 2 px wide
                    // so a zero lap still shows.
                    float l = X(o + s - lap / 2), r = X(o + s + lap / 2);
                    float yb = yBar + shift;
                    gr.DrawLine(linePen, Math.Min(l, x - 1f), yb, Math.Max(r, x + 1f), yb);
                    float m = 5f;
                    // Each triangle's tip touches yMark from outside the beam: it points down for
                    // top splices and up for bottom splices.
                    PointF[] pts = top
                        ? new[] { new PointF(x - m, yMark - m * 1.6f), new PointF(x + m, yMark - m * 1.6f), new PointF(x, yMark) }
                        : new[] { new PointF(x - m, yMark + m * 1.6f), new PointF(x + m, yMark + m * 1.6f), new PointF(x, yMark) };
                    gr.FillPolygon(markBrush, pts);
                }
            }
        }
    }
}
