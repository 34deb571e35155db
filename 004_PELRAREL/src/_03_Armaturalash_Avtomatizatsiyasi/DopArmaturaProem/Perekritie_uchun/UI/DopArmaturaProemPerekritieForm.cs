/*
 * Shows the floor openings in a checkable list and lets the user edit main, diagonal and stirrup
 * bar settings for one opening at a time, then creates rebar for the checked ones. The constructor
 * loads the global saved state, applies it to every opening, then restores per-element values over
 * it unless adding, and fills the list. The controls hold only the selected opening's values, so
 * SaveCurrentSettings must copy them back into `_selectedProem` before the selection changes,
 * before creation and before the state is persisted. The stirrup count is never typed: it is
 * recomputed from the opening size, stirrup spacing, stirrup first offset and main anchorage.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Perekritie_uchun.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Perekritie_uchun.Services;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Perekritie_uchun.Settings;
using PelraRel.Core.Localization;
using PelraRel.Core.Storage;
using PelraRel.Core.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using View = System.Windows.Forms.View;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Perekritie_uchun.UI
{
    public partial class DopArmaturaProemPerekritieForm : PelrarelForm
    {
        private readonly Document _document;
        private readonly List<ProemInfo> _proems;
        private readonly RebarShapeService _rebarShapeService;
        /// <summary>
        /// The opening whose settings the controls currently display; null until the first row
        /// selection, and left unchanged when the selection becomes empty.
        /// </summary>
        private ProemInfo? _selectedProem;
        /// <summary>
        /// Global settings loaded once at construction, updated from the selected opening and
        /// written back on closing and after creation.
        /// </summary>
        private readonly PerekritieProemFormState _state;
        /// <summary>
        /// Ids of openings to pre-check in the list; an empty set means every row starts checked.
        /// </summary>
        private readonly HashSet<ElementId> _focusIds;
        private readonly RebarCreatorService _rebarCreator;
        /// <summary>
        /// Created lazily on the first successful auto-count so that the count label and spacing
        /// box share one tooltip instance.
        /// </summary>
        private ToolTip? _stirrupTip;

        // focusProems — проёмы, выбранные в основном окне; только они по умолчанию
        // отмечены чекбоксом (если пусто — отмечены все).
        public DopArmaturaProemPerekritieForm(
            Document document,
            List<ProemInfo> proems,
            System.Collections.Generic.ICollection<ElementId>? focusProems = null,
            ReeditChoice choice = ReeditChoice.Replace)
        {
            // Must run first because every following line reads or wires designer controls.
            InitializeComponent();

            // Хомутлар СОНИ ҳисобланади — юқори чегара кенгайтирилган.
            this.numericStirrupCount.Maximum = 1000;
            // Хомутлар СОНИ — автоматик, ручной ввод отключён; пояснение в подсказке.
            this.numericStirrupCount.Enabled = false;
            // These handlers are wired before `_selectedProem` is set, so value changes during
            // construction hit the null guard in UpdateStirrupAutoCount and compute nothing.
            this.numericStirrupSpacing.ValueChanged += (s, e) => UpdateStirrupAutoCount();
            // Бошлаш/Анкер хомутлар счётига ҳам таъсир қилади — пересчитывать и их.
            this.numericStirrupFirstOffset.ValueChanged += (s, e) => UpdateStirrupAutoCount();
            // The count formula uses the main bars' anchorage, not the stirrup anchorage box, so
            // the main anchorage control is the one that triggers a recount.
            this.numericMainAnchorage.ValueChanged += (s, e) => UpdateStirrupAutoCount();
            _document = document;
            // A null list is tolerated and treated as no openings.
            _proems = proems ?? new List<ProemInfo>();
            _focusIds = focusProems != null
                ? new HashSet<ElementId>(focusProems)
                : new HashSet<ElementId>();
            // The re-edit choice passed in is handed to the creator, which uses it when creating
            // rebar.
            _rebarCreator = new RebarCreatorService(_document) { Choice = choice };
            _rebarShapeService = new RebarShapeService(_document);
            // Loaded before the shape list and ApplySavedState, both of which read `_state`.
            _state = PerekritieProemSettingsStore.Load();
            // Shapes must be in the combo box before ApplySavedState, which resolves the saved
            // shape name by searching the combo items.
            LoadRebarShapes();
            // Global defaults go onto every opening first, so the element restore below can
            // overwrite them with each opening's own values.
            ApplySavedState();
            // Каждый проём запоминает свои параметры — при запуске они
            // восстанавливаются с элементов.
            if (choice != ReeditChoice.Add)
            {
                // Skipped in Add mode; any failure is swallowed so the dialog still opens with the
                // global defaults.
                try { RebarCreatorService.PerekritieProemJob.RestoreAll(_document, _proems); }
                catch { }
            }
            // Fills the list only after the openings carry their final settings, because row
            // status and check state are computed here.
            LoadProems();
            // Closing persists the state through SaveState, so closing the window also keeps the
            // last edits.
            this.FormClosing += OnFormClosing;

            // Selects the first checked row, or the first row if none is checked, so the dialog
            // opens with an opening selected; nothing is selected when the list is empty.
            if (listViewProems.Items.Count > 0)
            {
                var first = listViewProems.Items.Cast<ListViewItem>().FirstOrDefault(x => x.Checked) ?? listViewProems.Items[0];
                first.Selected = true;
                first.Focused = true;
                first.EnsureVisible();
            }
        }

        /// <summary>
        /// Rebuilds the list from `_proems`, with each row's Tag holding its ProemInfo. Null
        /// entries are skipped but still advance `i`, so the "№" label matches the position in
        /// `_proems`.
        /// </summary>
        private void LoadProems()
        {
            listViewProems.Items.Clear();

            listViewProems.View = View.Details;
            listViewProems.FullRowSelect = true;
            listViewProems.GridLines = true;
            // Check state chooses which openings are created, independent of the selected row,
            // which only chooses which opening is being edited.
            listViewProems.CheckBoxes = true;

            // Replaces the single designer column with the five columns used here;
            // RefreshJobStatus relies on status being the last one.
            listViewProems.Columns.Clear();
            listViewProems.Columns.Add("Проём", 70);
            listViewProems.Columns.Add("Эни", 85);
            listViewProems.Columns.Add("Бўйи", 85);
            listViewProems.Columns.Add("Майдон", 90);
            listViewProems.Columns.Add(Lang.Pick("Ҳолат", "Статус"), 110);

            for (var i = 0; i < _proems.Count; i++)
            {
                var proem = _proems[i];
                if (proem == null) continue;

                var widthMm = ToMm(proem.Width);
                var lengthMm = ToMm(proem.Length);
                // Example: a 1200 mm by 800 mm opening gives 960000 / 1000000 = 0.96 m².
                var areaM2 = widthMm * lengthMm / 1_000_000.0;

                var item = new ListViewItem($"№{i + 1}");
                item.SubItems.Add($"{widthMm:0} мм");
                item.SubItems.Add($"{lengthMm:0} мм");
                item.SubItems.Add($"{areaM2:0.00} м²");
                item.SubItems.Add(JobStatus(proem));
                item.Tag = proem;
                // With no focus ids every row is checked; otherwise only the openings whose
                // ElementId is in the set are checked.
                item.Checked = _focusIds.Count == 0 || _focusIds.Contains(proem.ElementId);

                listViewProems.Items.Add(item);
            }
        }

        // Қўйилган/ўзгарган белгиси.
        private string JobStatus(ProemInfo proem)
        {
            // Reads the job record stored on the element under the "ProemPerekritie" key. It
            // returns empty when there is none or when the record belongs to another tool, a
            // warning mark when RebarSync reports the element as stale, and otherwise the
            // reinforced text. Any exception also yields an empty status.
            try
            {
                var element = _document.GetElement(proem.ElementId);
                var job = RebarJobStore.Load(element, "ProemPerekritie");
                if (job == null || job.Tool != "ProemPerekritie") return string.Empty;
                return RebarSync.IsStale(element) ? "⚠ " + Lang.Pick("ўзгарган", "изменён") : Lang.Pick("арматураланган", "армирован");
            }
            catch { return string.Empty; }
        }

        // Қўйиш/ўчириш натижасини списокда дарҳол кўрсатиш учун.
        private void RefreshJobStatus()
        {
            // Index of the last column, which is 4 with the five columns LoadProems adds.
            var statusColumn = listViewProems.Columns.Count - 1;
            foreach (ListViewItem item in listViewProems.Items)
            {
                if (item.Tag is not ProemInfo proem) continue;
                if (item.SubItems.Count > statusColumn) item.SubItems[statusColumn].Text = JobStatus(proem);
            }
        }

        /// <summary>
        /// The combo box holds RebarShape objects themselves and shows their Name, so later code
        /// can cast items back to read Id and Name.
        /// </summary>
        private void LoadRebarShapes()
        {
            comboBoxStirrupShape.Items.Clear();

            foreach (var shape in _rebarShapeService.GetShapesForStirrup())
            {
                comboBoxStirrupShape.Items.Add(shape);
            }

            comboBoxStirrupShape.DisplayMember = "Name";

            comboBoxStirrupShape.SelectedIndex = this.DefaultStirrupShapeIndex();
        }

        /// <summary>
        /// Looks first for a shape matching "Х_51" through ShpilkaShape.IsNamed, then for "Х_52".
        /// It falls back to index 0 when neither is found and returns -1 when the combo box is
        /// empty.
        /// </summary>
        private int DefaultStirrupShapeIndex()
        {
            if (this.comboBoxStirrupShape.Items.Count == 0) return -1;
            foreach (var number in new[] { "Х_51", "Х_52" })
            {
                for (var i = 0; i < this.comboBoxStirrupShape.Items.Count; i++)
                {
                    if (this.comboBoxStirrupShape.Items[i] is RebarShape shape && ShpilkaShape.IsNamed(shape, number))
                        return i;
                }
            }
            return 0;
        }

        private void ApplySavedState()
        {
            // Stays InvalidElementId when no name is saved or no shape's name matches it exactly
            // under ordinal comparison.
            var savedShapeId = ElementId.InvalidElementId;
            if (!string.IsNullOrEmpty(_state.StirrupShapeName))
            {
                foreach (var item in comboBoxStirrupShape.Items)
                {
                    if (item is RebarShape shape && string.Equals(shape.Name, _state.StirrupShapeName, StringComparison.Ordinal))
                    {
                        savedShapeId = shape.Id;
                        break;
                    }
                }
            }

            // Фирмавий (глоб.) тартиблаш — ҳар бир проёмга қўлланади.
            foreach (var proem in _proems)
            {
                // Applies the same global state and resolved shape id to each opening.
                PerekritieProemSettingsStore.ApplyTo(_state, proem, savedShapeId);
            }
        }

        /// <summary>
        /// Without a selected opening, the existing `_state` is persisted unchanged. Otherwise the
        /// controls are first flushed into the opening, and its settings and stirrup shape name are
        /// captured into `_state`.
        /// </summary>
        private void SaveState()
        {
            if (_selectedProem != null)
            {
                SaveCurrentSettings();
                // A missing or non-shape element gives a null shape, so a null name is captured.
                var shape = _document.GetElement(_selectedProem.StirrupSettings?.RebarShapeId ?? ElementId.InvalidElementId) as RebarShape;
                PerekritieProemSettingsStore.CaptureFrom(_state, _selectedProem, shape?.Name);
            }

            PerekritieProemSettingsStore.Save(_state);
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            SaveState();
        }

        /// <summary>
        /// Uses the check boxes, not the selection, and drops rows whose Tag is not a ProemInfo.
        /// </summary>
        private List<ProemInfo> GetCheckedProems()
        {
            return listViewProems.Items
                .Cast<ListViewItem>()
                .Where(x => x.Checked)
                .Select(x => x.Tag as ProemInfo)
                .Where(x => x != null)
                .ToList();
        }

        /// <summary>
        /// Saves the outgoing opening's controls before `_selectedProem` is reassigned; without
        /// this, edits are lost when switching rows.
        /// </summary>
        private void listViewProems_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_selectedProem != null)
            {
                SaveCurrentSettings();
            }

            // With no row selected, `_selectedProem` keeps the previous opening, so a later save
            // still targets it.
            if (listViewProems.SelectedItems.Count == 0)
            {
                return;
            }

            _selectedProem = listViewProems.SelectedItems[0].Tag as ProemInfo;

            if (_selectedProem == null)
            {
                return;
            }

            LoadCurrentSettings();
        }

        /// <summary>
        /// Replaces null settings objects with new defaults and stores them back on the opening, so
        /// later saves and creation always find objects to work with.
        /// </summary>
        private void LoadCurrentSettings()
        {
            if (_selectedProem == null)
            {
                return;
            }

            var rebar = _selectedProem.RebarSettings ?? new RebarSettings();
            var diagonal = _selectedProem.DiagonalRebarSettings ?? new DiagonalRebarSettings();
            var stirrup = _selectedProem.StirrupSettings ?? new StirrupSettings();

            _selectedProem.RebarSettings = rebar;
            _selectedProem.DiagonalRebarSettings = diagonal;
            _selectedProem.StirrupSettings = stirrup;

            // Clamp fits stored values into each control's range; for example, a stored diameter
            // of 50 is shown as 40, the box maximum.
            numericMainDiameter.Value = Clamp(numericMainDiameter, rebar.DiameterMm);
            numericMainCount.Value = Clamp(numericMainCount, rebar.Count);
            numericMainSpacing.Value = Clamp(numericMainSpacing, rebar.SpacingMm);
            numericMainFirstOffset.Value = Clamp(numericMainFirstOffset, rebar.FirstOffsetMm);
            numericMainAnchorage.Value = Clamp(numericMainAnchorage, rebar.AnchorageLengthMm);

            checkBoxDiagonal.Checked = diagonal.Enabled;
            numericDiagonalDiameter.Value = Clamp(numericDiagonalDiameter, diagonal.DiameterMm);
            numericDiagonalCount.Value = Clamp(numericDiagonalCount, diagonal.Count);
            numericDiagonalSpacing.Value = Clamp(numericDiagonalSpacing, diagonal.SpacingMm);
            numericDiagonalFirstOffset.Value = Clamp(numericDiagonalFirstOffset, diagonal.FirstOffsetMm);
            numericDiagonalAnchorage.Value = Clamp(numericDiagonalAnchorage, diagonal.AnchorageLengthMm);

            checkBoxStirrup.Checked = stirrup.Enabled;
            numericStirrupDiameter.Value = Clamp(numericStirrupDiameter, stirrup.DiameterMm);
            // This value is overwritten by the recount at the end of the method.
            numericStirrupCount.Value = Clamp(numericStirrupCount, stirrup.Count);
            // Хомутлар СОНИ — автоматик, қўлда киритилмайди.
            this.numericStirrupCount.Enabled = false;
            // Setting the spacing, first offset and main anchorage boxes fires recounts with
            // partially loaded values; the final call below recomputes with all of them in place.
            numericStirrupSpacing.Value = Clamp(numericStirrupSpacing, stirrup.SpacingMm);
            numericStirrupFirstOffset.Value = Clamp(numericStirrupFirstOffset, stirrup.FirstOffsetMm);
            numericStirrupAnchorage.Value = Clamp(numericStirrupAnchorage, stirrup.AnchorageLengthMm);

            // Cleared so that the previous opening's shape does not stay selected when this
            // opening's id is missing or not in the list.
            comboBoxStirrupShape.SelectedIndex = -1;
            if (stirrup.RebarShapeId != null && stirrup.RebarShapeId != ElementId.InvalidElementId)
            {
                for (var i = 0; i < comboBoxStirrupShape.Items.Count; i++)
                {
                    if (comboBoxStirrupShape.Items[i] is RebarShape shape && shape.Id == stirrup.RebarShapeId)
                    {
                        comboBoxStirrupShape.SelectedIndex = i;
                        break;
                    }
                }
            }

            // Falls back to the default shape when the stored id matched no item.
            if (comboBoxStirrupShape.SelectedIndex < 0 && comboBoxStirrupShape.Items.Count > 0)
            {
                comboBoxStirrupShape.SelectedIndex = this.DefaultStirrupShapeIndex();
            }

            this.UpdateStirrupAutoCount();
        }

        // Пересчитывает авто-количество хомутов (наибольшее из ширины и длины)
        // и показывает пояснение в подсказке к «СОНИ:» и шагу.
        private void UpdateStirrupAutoCount()
        {
            if (_selectedProem == null) return;
            try
            {
                var stepMm = (double)numericStirrupSpacing.Value;
                var startOffsetMm = (double)numericStirrupFirstOffset.Value;
                var anchorageMm = (double)this.numericMainAnchorage.Value;
                var countWidth = StirrupCreatorService.AutoCount(ToMm(_selectedProem.Width) + 2 * anchorageMm - 2 * startOffsetMm, stepMm);
                var countLength = StirrupCreatorService.AutoCount(ToMm(_selectedProem.Length) + 2 * anchorageMm - 2 * startOffsetMm, stepMm);
                // Clamped to the 1..1000 range set in the constructor.
                this.numericStirrupCount.Value = Clamp(this.numericStirrupCount, Math.Max(countWidth, countLength));
                if (this._stirrupTip == null)
                {
                    this._stirrupTip = new ToolTip();
                }
                var tip = "Автоматик: эни бўйлаб — " + countWidth.ToString() + " та, бўйи бўйлаб — " + countLength.ToString()
                    + " та (ҳар томонда). Формула: (стержень узунлиги − 2 × биринчи масофа) / қадам + 1";
                this._stirrupTip.SetToolTip(this.labelStirrupCount, tip);
                this._stirrupTip.SetToolTip(this.numericStirrupSpacing, tip);
            }
            catch { }
        }

        /// <summary>
        /// Copies every control into the selected opening's settings objects, creating them if they
        /// are null. The stirrup shape id is kept unchanged when no shape is selected.
        /// </summary>
        private void SaveCurrentSettings()
        {
            if (_selectedProem == null)
            {
                return;
            }

            var rebar = _selectedProem.RebarSettings ?? new RebarSettings();
            var diagonal = _selectedProem.DiagonalRebarSettings ?? new DiagonalRebarSettings();
            var stirrup = _selectedProem.StirrupSettings ?? new StirrupSettings();

            rebar.DiameterMm = (double)numericMainDiameter.Value;
            rebar.Count = (int)numericMainCount.Value;
            rebar.SpacingMm = (double)numericMainSpacing.Value;
            rebar.FirstOffsetMm = (double)numericMainFirstOffset.Value;
            rebar.AnchorageLengthMm = (double)numericMainAnchorage.Value;

            diagonal.Enabled = checkBoxDiagonal.Checked;
            diagonal.DiameterMm = (double)numericDiagonalDiameter.Value;
            diagonal.Count = (int)numericDiagonalCount.Value;
            diagonal.SpacingMm = (double)numericDiagonalSpacing.Value;
            diagonal.FirstOffsetMm = (double)numericDiagonalFirstOffset.Value;
            diagonal.AnchorageLengthMm = (double)numericDiagonalAnchorage.Value;

            stirrup.Enabled = checkBoxStirrup.Checked;
            stirrup.DiameterMm = (double)numericStirrupDiameter.Value;
            stirrup.Count = (int)numericStirrupCount.Value;
            stirrup.SpacingMm = (double)numericStirrupSpacing.Value;
            stirrup.FirstOffsetMm = (double)numericStirrupFirstOffset.Value;
            stirrup.AnchorageLengthMm = (double)numericStirrupAnchorage.Value;

            if (comboBoxStirrupShape.SelectedItem is RebarShape selectedShape)
            {
                stirrup.RebarShapeId = selectedShape.Id;
            }

            _selectedProem.RebarSettings = rebar;
            _selectedProem.DiagonalRebarSettings = diagonal;
            _selectedProem.StirrupSettings = stirrup;
        }

        /// <summary>
        /// Only updates the in-memory opening; nothing is persisted until the dialog closes or
        /// rebar is created.
        /// </summary>
        private void buttonApply_Click(object sender, EventArgs e)
        {
            SaveCurrentSettings();
            LMessageBox.Show(Lang.Pick("Проём параметрлари сақланди.", "Параметры проёма сохранены."), Lang.Pick("Тайёр", "Готово"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Flushes the current edits, refuses when all openings are null or none are checked, and
        /// creates rebar for the checked openings. It then refreshes the status column, captures
        /// bar type names into `_state` and persists it. An exception is shown as an error message,
        /// and the status and state are then not updated.
        /// </summary>
        private void buttonCreate_Click(object sender, EventArgs e)
        {
            if (_selectedProem != null)
            {
                SaveCurrentSettings();
            }

            if (_proems.All(x => x == null))
            {
                LMessageBox.Show(Lang.Pick("Проёмлар топилмади.", "Проёмы не найдены."), Lang.Pick("Диққат", "Внимание"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var proems = GetCheckedProems();
            if (proems.Count == 0)
            {
                LMessageBox.Show(Lang.Pick("Камида битта проёмни белгилаб қўйинг.", "Отметьте хотя бы один проём."), Lang.Pick("Диққат", "Внимание"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                var created = _rebarCreator.CreateRebars(proems);
                RefreshJobStatus();
                foreach (var proem in proems)
                {
                    PerekritieProemSettingsStore.CaptureBarTypeNames(_state, proem);
                }

                SaveState();
                LMessageBox.Show(Lang.Pick("Яратилган стерженлар: ", "Создано стержней: ") + created.ToString(), Lang.Pick("Тайёр", "Готово"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                LMessageBox.Show(ex.Message, Lang.Pick("Хато", "Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns the value limited to the control's Minimum and Maximum, so assigning it to Value
        /// never exceeds the range.
        /// </summary>
        private static decimal Clamp(NumericUpDown control, double value)
        {
            var decimalValue = (decimal)value;
            if (decimalValue < control.Minimum) return control.Minimum;
            if (decimalValue > control.Maximum) return control.Maximum;
            return decimalValue;
        }

        /// <summary>
        /// Converts a length from the platform's internal units, which are feet, to millimetres.
        /// </summary>
        private static double ToMm(double internalValue)
        {
            return UnitUtils.ConvertFromInternalUnits(internalValue, UnitTypeId.Millimeters);
        }
    }
}
