/*
 * Shows a fixed-size modal dialog for choosing a linked structural model, the wall types whose
 * openings count, the insert types, the overlap depth and the deletion settings, and packs the
 * choices into an ArKrLinkOptions. The constructor builds one top-down column of controls and
 * fills the door and window type lists. It then selects the first link, which raises
 * SelectedIndexChanged and runs LoadLink. LoadLink collects the openings, lists them grouped by
 * wall type name, refreshes the count label and pre-checks the host wall types whose names also
 * occur in the link. Checking or unchecking a wall type refreshes the count after the check state
 * has changed. Accept validates the choices, fills Options and closes the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;
using Color = System.Drawing.Color;

namespace PelraRel._07_ModelTekshiruvi.ArKrLink
{
    public sealed class ArKrLinkForm : PelrarelForm
    {
        private readonly Document _doc;
        /// <summary>
        /// Only iterated in the constructor to fill the link combo. The selected item's wrapped
        /// instance is what LoadLink and Accept use.
        /// </summary>
        private readonly List<RevitLinkInstance> _links;
        /// <summary>
        /// Stays null unless Accept passes validation, so callers should read it only after the
        /// dialog returns DialogResult.OK.
        /// </summary>
        public ArKrLinkOptions Options { get; private set; }

        /// <summary>
        /// Holds every opening collected for the currently selected link, not only those in checked
        /// wall types. LoadLink replaces the whole list each time the selection changes.
        /// </summary>
        public List<KrOpening> Openings => _openings;
        private List<KrOpening> _openings = new List<KrOpening>();

        private readonly ComboBox _link = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
        /// <summary>
        /// Each item's Value is a wall type name string, which SelectedTypes casts back. LoadLink
        /// adds every group already checked.
        /// </summary>
        private readonly CheckedListBox _types = new CheckedListBox { Width = 420, Height = 120, CheckOnClick = true };
        private readonly Label _found = new Label { AutoSize = true, ForeColor = Color.DimGray };
        private readonly CheckBox _place = new CheckBox { AutoSize = true, Checked = true };
        private readonly ComboBox _door = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
        private readonly ComboBox _win = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
        /// <summary>
        /// The overlap in millimetres, limited to 0–300 and starting at 50. Accept passes it on as
        /// OverlapMm.
        /// </summary>
        private readonly NumericUpDown _ov = new NumericUpDown { Minimum = 0, Maximum = 300, Value = 50, Width = 80 };
        private readonly CheckBox _rb = new CheckBox { AutoSize = true, Checked = true };
        private readonly CheckBox _orph = new CheckBox { AutoSize = true, Checked = false };
        private readonly CheckBox _transfer = new CheckBox { AutoSize = true, Checked = true };
        private readonly CheckBox _resize = new CheckBox { AutoSize = true, Checked = true };
        /// <summary>
        /// Master switch for deletion. While unchecked, UpdateDel disables the four kind boxes and
        /// the wall type list, but Accept still copies their states.
        /// </summary>
        private readonly CheckBox _del = new CheckBox { AutoSize = true, Checked = false };
        private readonly CheckBox _delCol = new CheckBox { AutoSize = true, Checked = true };
        private readonly CheckBox _delBeam = new CheckBox { AutoSize = true, Checked = true };
        private readonly CheckBox _delFnd = new CheckBox { AutoSize = true, Checked = true };
        private readonly CheckBox _delSlab = new CheckBox { AutoSize = true, Checked = true };
        /// <summary>
        /// Each item's Value is an ElementId of a host wall type. Accept copies the checked ids
        /// into Options.DeleteWallTypeIds.
        /// </summary>
        private readonly CheckedListBox _arTypes = new CheckedListBox { Width = 420, Height = 110, CheckOnClick = true };

        public ArKrLinkForm(Document doc, List<RevitLinkInstance> links)
        {
            _doc = doc;
            _links = links;
            Text = Lang.Pick("PelraRel — АР+КР боғлаш", "PelraRel — Связь АР+КР");
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // AutoSize with GrowAndShrink makes the fixed dialog take the size of its content
            // column instead of a set size.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            layout.Controls.Add(Caption(Lang.Pick("Боғланган КР модели:", "Связанная модель КР:")));
            layout.Controls.Add(_link);
            layout.Controls.Add(Caption(Lang.Pick("Қайси КР деворларидаги проёмлар олинсин:",
                                                  "Проёмы в каких стенах КР учитывать:")));
            layout.Controls.Add(_types);
            layout.Controls.Add(_found);
            _transfer.Text = Lang.Pick(
                "Архитекторнинг ўз эшик/деразаларини КР проёмига кўчириш (тури, марка, параметрлари сақланади)",
                "Перенести двери/окна архитектора в проёмы КР (тип, марка, параметры сохраняются)");
            layout.Controls.Add(_transfer);
            _resize.Text = Lang.Pick(
                "Ўлчамини КР проёмига мослаш (белгиланмаса — архитектор ўлчами қолади, фарқ ҳисоботда)",
                "Подогнать размер под проём КР (иначе остаётся размер АР, разница — в отчёте)");
            // The left padding indents this box under _transfer, whose CheckedChanged handler
            // enables it.
            _resize.Padding = new Padding(18, 0, 0, 0);
            layout.Controls.Add(_resize);
            _place.Text = Lang.Pick("Мос эшик/дераза топилмаган проёмга шу турни қўйиш (ўлчами — КР проёми бўйича)",
                                    "В проёмы без двери/окна АР вставить этот тип (размер — по проёму КР)");
            layout.Controls.Add(_place);
            layout.Controls.Add(Caption(Lang.Pick("АР эшик тури:", "Тип двери АР:")));
            layout.Controls.Add(_door);
            layout.Controls.Add(Caption(Lang.Pick("АР дераза тури:", "Тип окна АР:")));
            layout.Controls.Add(_win);

            var ovPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            ovPanel.Controls.Add(new Label
            {
                AutoSize = true,
                Padding = new Padding(0, 4, 4, 0),
                Text = Lang.Pick("Заполнение КР деворига кириши (ён ва тепадан), мм:",
                                 "Заход заполнения в стену КР (с боков и сверху), мм:")
            });
            ovPanel.Controls.Add(_ov);
            layout.Controls.Add(ovPanel);
            _rb.Text = Lang.Pick("КР линкини помещение чегараси қилиш (Room Bounding)",
                                 "Сделать связь КР границей помещений (Room Bounding)");
            layout.Controls.Add(_rb);
            _orph.Text = Lang.Pick("КРда йўқолган проёмларнинг заполнениесини ўчириш",
                                   "Удалить заполнения проёмов, которых больше нет в КР");
            layout.Controls.Add(_orph);

            layout.Controls.Add(Caption(Lang.Pick("АР моделидаги конструктив элементлар (КРда бор):",
                                                  "Конструктив в модели АР (есть в КР):")));
            _del.Text = Lang.Pick("Кўчиришдан кейин ўчириш", "Удалить после переноса");
            layout.Controls.Add(_del);
            // Wraps the four kind checkboxes onto extra rows once they exceed 440 pixels. Zero
            // height in MaximumSize leaves the height unbounded.
            var kinds = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = true,
                MaximumSize = new Size(440, 0),
                Padding = new Padding(18, 0, 0, 0)
            };
            _delCol.Text = Lang.Pick("Колонналар", "Колонны");
            _delBeam.Text = Lang.Pick("Балкалар", "Балки");
            _delFnd.Text = Lang.Pick("Фундаментлар", "Фундаменты");
            _delSlab.Text = Lang.Pick("Несущий плиталар", "Несущие плиты");
            kinds.Controls.AddRange(new Control[] { _delCol, _delBeam, _delFnd, _delSlab });
            layout.Controls.Add(kinds);
            layout.Controls.Add(new Label
            {
                AutoSize = true,
                Padding = new Padding(18, 4, 0, 2),
                Text = Lang.Pick("Ўчириладиган АР девор турлари (КРдаги номи бир хиллари белгиланган):",
                                 "Удаляемые типы стен АР (отмечены совпадающие по имени с КР):")
            });
            layout.Controls.Add(_arTypes);
            layout.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                ForeColor = Color.DimGray,
                Padding = new Padding(0, 4, 0, 0),
                Text = Lang.Pick("Устида кўчирилмаган эшик/дераза қолган девор ўчирилмайди — ҳисоботда кўрсатилади.",
                                 "Стена, на которой осталась неперенесённая дверь/окно, не удаляется — она будет в отчёте.")
            });
            layout.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                ForeColor = Color.DimGray,
                Padding = new Padding(0, 6, 0, 6),
                Text = Lang.Pick(
                    "Қайта ишга туширсангиз: ўзгармаган проёмлар ўтказилади, ўлчами ёки жойи ўзгарганлари қайта яратилади.",
                    "При повторном запуске неизменённые проёмы пропускаются, изменённые по размеру или положению — пересоздаются.")
            });
            // With RightToLeft flow, the first button added (Cancel) sits at the right edge and OK
            // appears to its left.
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = 440 };
            var bOk = new Button { Text = Lang.Pick("Бажариш", "Выполнить"), Width = 110, Height = 28 };
            // Cancel closes the dialog through its DialogResult alone. OK has none, so Accept can
            // show a warning and keep the dialog open.
            var bCancel = new Button { Text = Lang.Pick("Бекор қилиш", "Отмена"), Width = 110, Height = 28, DialogResult = DialogResult.Cancel };
            bOk.Click += (s, e) => Accept();
            buttons.Controls.Add(bCancel);
            buttons.Controls.Add(bOk);
            layout.Controls.Add(buttons);

            Controls.Add(layout);
            // Enter runs Accept through the OK button, and Escape cancels.
            AcceptButton = bOk;
            CancelButton = bCancel;

            // The items are added before the SelectedIndexChanged handler is attached, so filling
            // the combo does not start LoadLink.
            foreach (var li in links) _link.Items.Add(new Item(li, li.Name));
            _link.SelectedIndexChanged += (s, e) => LoadLink();
            // The door and window type choices only matter when inserting into empty openings, so
            // they are enabled only while _place is checked.
            _place.CheckedChanged += (s, e) => { _door.Enabled = _win.Enabled = _place.Checked; };
            _transfer.CheckedChanged += (s, e) => { _resize.Enabled = _transfer.Checked; };
            _del.CheckedChanged += (s, e) => UpdateDel();
            // Applies the initial unchecked state of _del, so the deletion controls open disabled.
            UpdateDel();
            // ItemCheck fires before CheckedItems changes. BeginInvoke defers UpdateCount until
            // after the change, so the count reflects the new state.
            _types.ItemCheck += (s, e) =>
            {
                // BeginInvoke needs a window handle. Before the handle exists the update is
                // skipped, and LoadLink calls UpdateCount directly.
                if (IsHandleCreated) BeginInvoke(new Action(UpdateCount));
            };

            // The symbol lists depend only on the host document, so they are filled once, before
            // the first link loads.
            FillSymbols(_door, BuiltInCategory.OST_Doors);
            FillSymbols(_win, BuiltInCategory.OST_Windows);
            // Setting the index raises SelectedIndexChanged, which loads the first link
            // immediately. With no links the lists stay empty and Accept warns.
            if (_link.Items.Count > 0) _link.SelectedIndex = 0;
        }

        private static Label Caption(string t) => new Label
        {
            Text = t,
            AutoSize = true,
            Padding = new Padding(0, 8, 0, 2),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };

        /// <summary>
        /// Puts a "none" entry with a null Value first, then every type of the category sorted by
        /// family name and then type name.
        /// </summary>
        private void FillSymbols(ComboBox cb, BuiltInCategory cat)
        {
            cb.Items.Clear();
            cb.Items.Add(new Item(null, Lang.Pick("— қўймаслик —", "— не вставлять —")));
            foreach (var s in new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
                         .OfCategory(cat).Cast<FamilySymbol>().OrderBy(x => x.FamilyName).ThenBy(x => x.Name))
                cb.Items.Add(new Item(s, s.FamilyName + " : " + s.Name));
            // Defaults to the first real type when any exists, otherwise to "none". For example,
            // with three door types there are four items and index 1 is selected.
            cb.SelectedIndex = cb.Items.Count > 1 ? 1 : 0;
        }

        /// <summary>
        /// Rebuilds the wall type list and the opening set for the selected link. Clearing comes
        /// before the null check, so an empty selection leaves no stale openings.
        /// </summary>
        private void LoadLink()
        {
            var li = (_link.SelectedItem as Item)?.Value as RevitLinkInstance;
            _types.Items.Clear();
            _openings = new List<KrOpening>();
            if (li == null) return;
            int hostless;
            // Besides the openings, this returns the count of openings that were left out, which
            // is reported in the found label.
            _openings = ArKrLinkService.Collect(li, out hostless);
            // One checked entry per distinct WallTypeName in ordinal order, labelled with its
            // opening count, such as "Name  (12)".
            var groups = _openings.GroupBy(o => o.WallTypeName).OrderBy(g => g.Key);
            foreach (var g in groups)
                _types.Items.Add(new Item(g.Key, g.Key + "  (" + g.Count() + ")"), true);
            UpdateCount();
            FillArWallTypes(li);
            // Runs after UpdateCount because UpdateCount rewrites the whole label. Appending
            // afterwards keeps the skipped count visible.
            if (hostless > 0)
                _found.Text += "   " + Lang.Pick("эгри деворлардаги проёмлар ўтказилди: ",
                                                "пропущены проёмы в криволинейных стенах: ") + hostless;
        }

        private void UpdateDel()
        {
            bool a = _del.Checked;
            _delCol.Enabled = a;
            _delBeam.Enabled = a;
            _delFnd.Enabled = a;
            _delSlab.Enabled = a;
            _arTypes.Enabled = a;
        }

        /// <summary>
        /// Lists the host document's wall types and pre-checks those whose name also appears on a
        /// wall in the link, compared without regard to case.
        /// </summary>
        private void FillArWallTypes(RevitLinkInstance li)
        {
            _arTypes.Items.Clear();
            var krNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ld = li.GetLinkDocument();
            // A null link document leaves krNames empty, so no wall type is pre-checked.
            if (ld != null)
                foreach (Wall w in new FilteredElementCollector(ld).OfClass(typeof(Wall)).Cast<Wall>())
                    if (w.WallType != null) krNames.Add(w.WallType.Name);
            // Walls with no type, or whose type name starts with the fixed prefix, are left out of
            // the list. The rest are grouped by type id, sorted by the type name of each group's
            // first wall, and labelled with their wall count.
            var groups = new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>()
                .Where(w => w.WallType != null && !w.WallType.Name.StartsWith("PelraRel_Заполнение", StringComparison.Ordinal))
                .GroupBy(w => w.GetTypeId())
                .OrderBy(g => g.First().WallType.Name);
            foreach (var g in groups)
            {
                string name = g.First().WallType.Name;
                _arTypes.Items.Add(new Item(g.Key, name + "  (" + g.Count() + ")"), krNames.Contains(name));
            }
        }

        /// <summary>
        /// Counts openings whose wall type is checked and splits them into doors and everything
        /// else. For example, 10 matching openings with 4 doors give 4 doors and 6 windows.
        /// </summary>
        private void UpdateCount()
        {
            var sel = SelectedTypes();
            int n = _openings.Count(o => sel.Contains(o.WallTypeName));
            int d = _openings.Count(o => sel.Contains(o.WallTypeName) && o.IsDoor);
            _found.Text = Lang.Pick("Проёмлар: ", "Проёмов: ") + n +
                          "  (" + Lang.Pick("эшик", "дверных") + " " + d + ", " + Lang.Pick("дераза", "оконных") + " " + (n - d) + ")";
        }

        /// <summary>
        /// Uses an ordinal, case-sensitive set, unlike the case-insensitive name match in
        /// FillArWallTypes.
        /// </summary>
        private HashSet<string> SelectedTypes()
        {
            var r = new HashSet<string>(StringComparer.Ordinal);
            foreach (var it in _types.CheckedItems.Cast<Item>()) r.Add((string)it.Value);
            return r;
        }

        /// <summary>
        /// Checks the link first and the wall types second. A failed check shows a warning and
        /// returns, so the dialog stays open and Options stays unset.
        /// </summary>
        private void Accept()
        {
            var li = (_link.SelectedItem as Item)?.Value as RevitLinkInstance;
            if (li == null)
            {
                LMessageBox.Show(this, Lang.Pick("КР линкини танланг.", "Выберите связь КР."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var types = SelectedTypes();
            if (types.Count == 0)
            {
                LMessageBox.Show(this, Lang.Pick("Камида битта девор турини белгиланг.", "Отметьте хотя бы один тип стен."),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The symbols are null when "none" is chosen. The deletion flags are copied even when
            // _del is unchecked.
            Options = new ArKrLinkOptions
            {
                Link = li,
                WallTypes = types,
                PlaceInserts = _place.Checked,
                DoorSymbol = (_door.SelectedItem as Item)?.Value as FamilySymbol,
                WindowSymbol = (_win.SelectedItem as Item)?.Value as FamilySymbol,
                OverlapMm = (double)_ov.Value,
                LinkRoomBounding = _rb.Checked,
                DeleteOrphans = _orph.Checked,
                TransferArInserts = _transfer.Checked,
                ResizeToKr = _resize.Checked,
                DeleteArStructure = _del.Checked,
                DelColumns = _delCol.Checked,
                DelFraming = _delBeam.Checked,
                DelFoundations = _delFnd.Checked,
                DelStructuralFloors = _delSlab.Checked
            };
            foreach (var it in _arTypes.CheckedItems.Cast<Item>())
                Options.DeleteWallTypeIds.Add((ElementId)it.Value);
            // Setting DialogResult on a modal form already ends ShowDialog with OK, and Close
            // follows it.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Pairs a value with its display text. The combo and list boxes show the text through
        /// ToString, and the code casts Value back when reading a selection.
        /// </summary>
        private sealed class Item
        {
            public Item(object v, string t) { Value = v; Text = t; }
            public object Value { get; }
            public string Text { get; }
            public override string ToString() => Text;
        }
    }
}
