/*
 * Dialog where the user gives each DWG layer a role, chooses what to create and the levels to use,
 * and sees what the recognizer finds before confirming. The constructor builds one role combo per
 * layer that has at least one polyline in the optional region. Each combo starts on the saved
 * role, or on a guess from the layer name. Any change to a role combo or a creation checkbox
 * reruns DwgRecognizer.Recognize through UpdatePreview. The create button checks the input, writes
 * the choices back into the settings object and stores the outcome in Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using PelraRel.Core;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;
using static PelraRel.Core.UiKit;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

internal sealed class DwgModelForm : PelrarelForm
{
    /// <summary>
    /// The order of this array links combo index to role: the combo items, their initial
    /// SelectedIndex and CurrentRoles all index into it.
    /// </summary>
    private static readonly DwgLayerRole[] Roles = { DwgLayerRole.Ignore, DwgLayerRole.Axes,
        DwgLayerRole.Columns, DwgLayerRole.Walls, DwgLayerRole.Slab };

    /// <summary>
    /// A TopLevel of null means walls take their height from the height field rather than from a
    /// level.
    /// </summary>
    public sealed class Choice
    {
        public DwgRecognizeResult Recognized;
        public Level BaseLevel, TopLevel;
    }
    /// <summary>
    /// Stays null until the create button passes every check.
    /// </summary>
    public Choice Result { get; private set; }

    private readonly Dictionary<string, List<Poly2>> _layers;
    private readonly DwgModelSettings _s;
    private readonly DwgRecognizeOptions _opt;
    private readonly List<Level> _levels;
    private readonly Dictionary<string, ComboBox> _roleBoxes = new Dictionary<string, ComboBox>();
    private readonly ComboBox _base = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly ComboBox _top = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly TextBox _height, _slabT;
    private readonly CheckBox _grids, _cols, _walls, _structural, _select, _slab;
    private readonly System.Windows.Forms.Label _preview;

    private static string RoleText(DwgLayerRole r) => r switch
    {
        DwgLayerRole.Axes => Lang.Pick("Ўқлар", "Оси"),
        DwgLayerRole.Columns => Lang.Pick("Колонналар", "Колонны"),
        DwgLayerRole.Walls => Lang.Pick("Деворлар", "Стены"),
        DwgLayerRole.Slab => Lang.Pick("Плита", "Плита"),
        _ => "—"
    };

    public DwgModelForm(Dictionary<string, List<Poly2>> layers, DwgModelSettings s, List<Level> levels,
        Level defBase, DwgRecognizeOptions opt)
    {
        _layers = layers; _s = s; _opt = opt; _levels = levels;
        var col = SetupForm(this, Lang.Pick("PelraRel — DWG'дан модел", "PelraRel — Модель из DWG"), 500);
        col.Controls.Add(Hint(Lang.Pick(
            "Қатламлар вазифасини текширинг. Ўқлар 1, 2, 3… (чапдан ўнгга) ва А, Б, В… (пастдан юқорига) деб номланади. Колонна ва девор турлари ўлчамига қараб лойиҳадаги бетон/девор турларидан олинади ёки нусхаланади.",
            "Проверьте назначение слоёв. Оси именуются 1, 2, 3… (слева направо) и А, Б, В… (снизу вверх). Типы колонн и стен берутся из проекта по размеру или создаются копированием."), 480));

        // Saved roles take precedence over the role guessed from the layer name.
        var saved = s.RoleMap();
        var layGrp = new GroupBox
        {
            Text = Lang.Pick("DWG қатламлари", "Слои DWG"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new System.Drawing.Size(480, 0), Padding = new Padding(8, 4, 8, 6)
        };
        var roleGrid = new TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Location = new System.Drawing.Point(8, 20)
        };
        // The panel is fixed at 260 px high, so a long layer list scrolls instead of growing the
        // dialog.
        var roleScroll = new System.Windows.Forms.Panel { AutoScroll = true, Width = 470, Height = 260, Location = new System.Drawing.Point(6, 20) };
        roleScroll.Controls.Add(roleGrid);
        roleGrid.Location = new System.Drawing.Point(0, 0);
        layGrp.Controls.Add(roleScroll);
        col.Controls.Add(layGrp);
        // The count next to each name is the number of its polylines inside the region, and layers
        // with zero are left out. Non-ignored layers sort first, then by name ignoring case; e.g.
        // "Text" (Ignore) appears after "Walls" (Walls).
        foreach (var e in layers
                     .Select(kv => new { Name = kv.Key, Count = kv.Value.Count(p => InRegion(p, opt)) })
                     .Where(x => x.Count > 0)
                     .Select(x => new { x.Name, x.Count,
                         Role = saved.TryGetValue(x.Name, out var r) ? r : DwgRecognizer.GuessRole(x.Name) })
                     .OrderBy(x => x.Role == DwgLayerRole.Ignore ? 1 : 0).ThenBy(x => x.Name,
                         StringComparer.CurrentCultureIgnoreCase)
                     .ToList())
        {
            roleGrid.Controls.Add(new System.Windows.Forms.Label { Text = e.Name + "  (" + e.Count + ")", AutoSize = true,
                Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3),
                MaximumSize = new System.Drawing.Size(290, 0) });
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
            foreach (var r in Roles) box.Items.Add(RoleText(r));
            // If the role is missing from Roles, IndexOf gives -1 and the box starts empty;
            // CurrentRoles then treats it as Ignore.
            box.SelectedIndex = System.Array.IndexOf(Roles, e.Role);
            box.SelectedIndexChanged += (o, ev) => UpdatePreview();
            roleGrid.Controls.Add(box);
            // Keyed by layer name; a hidden layer has no box and so gets no entry in CurrentRoles.
            _roleBoxes[e.Name] = box;
        }

        var gen = Group(col, Lang.Pick("Яратиш", "Создать"), 1, 480);
        _grids = Chk(Lang.Pick("Ўқлар", "Оси"), s.Grids);
        _cols = Chk(Lang.Pick("Колонналар (бетон, тўғри тўртбурчак)", "Колонны (бетонные, прямоугольные)"), s.Columns);
        _walls = Chk(Lang.Pick("Деворлар", "Стены"), s.Walls);
        _structural = Chk(Lang.Pick("Деворлар юк кўтарувчи (монолит)", "Стены несущие (монолит)"), s.WallsStructural);
        _slab = Chk(Lang.Pick("Плита («Плита» қатламидаги контур бўйича)", "Плита (по контуру слоя «Плита»)"), s.Slab);
        foreach (var ch in new[] { _grids, _cols, _walls, _structural, _slab })
        {
            gen.Controls.Add(ch);
            ch.CheckedChanged += (o, e) => UpdatePreview();
        }
        var sFlow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(18, 0, 0, 0) };
        // The "0" format with invariant culture shows whole millimetres with no group separators.
        _slabT = Num(s.SlabThicknessMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture), 70);
        sFlow.Controls.Add(Lbl(Lang.Pick("Плита қалинлиги, мм:", "Толщина плиты, мм:")));
        sFlow.Controls.Add(_slabT);
        gen.Controls.Add(sFlow);

        var lv = Group(col, Lang.Pick("Сатҳлар", "Уровни"), 2, 480);
        foreach (var l in levels) _base.Items.Add(l.Name);
        // If defBase is not in the list, FindIndex returns -1 and the first level is selected.
        _base.SelectedIndex = System.Math.Max(0, levels.FindIndex(l => l.Id == defBase.Id));
        // Entry 0 is "by height", so every level sits one index higher in _top than in _levels.
        _top.Items.Add(Lang.Pick("— баландлик бўйича —", "— по высоте —"));
        foreach (var l in levels) _top.Items.Add(l.Name);
        // Picking a base level resets the top level, overriding any earlier top choice.
        _base.SelectedIndexChanged += (o, e) => DefaultTop();
        DefaultTop();
        _height = Num(s.HeightMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture), 80);
        lv.Controls.Add(Lbl(Lang.Pick("Пастки сатҳ:", "Нижний уровень:"))); lv.Controls.Add(_base);
        lv.Controls.Add(Lbl(Lang.Pick("Юқори сатҳ:", "Верхний уровень:"))); lv.Controls.Add(_top);
        lv.Controls.Add(Lbl(Lang.Pick("Баландлик (юқори сатҳ бўлмаса), мм:", "Высота (если нет верхнего уровня), мм:")));
        lv.Controls.Add(_height);

        var prev = Group(col, Lang.Pick("Топилди", "Найдено"), 1, 480);
        _preview = new System.Windows.Forms.Label { AutoSize = true, MaximumSize = new System.Drawing.Size(470, 0), Margin = new Padding(3, 6, 3, 3) };
        prev.Controls.Add(_preview);
        _select = Chk(Lang.Pick("Яратилганларни танлаб қўйиш", "Выделить созданные"), s.SelectAfter);
        col.Controls.Add(_select);
        Buttons(this, col, Lang.Pick("Яратиш", "Создать"), () =>
        {
            // The height is read even when a top level is chosen, and before recognition runs.
            double h = UiKit.ReadDouble(_height, Lang.Pick("Баландлик", "Высота"), 300d);
            var rec = Recognize();
            // These counts are taken before unchecked categories are cleared below. So a found
            // category still lets the dialog pass even if its checkbox is off.
            if (rec.Grids.Count + rec.Columns.Count + rec.Walls.Count == 0
                && !(_slab.Checked && rec.SlabOutline != null))
            {
                LMessageBox.Show(this, Lang.Pick(
                    "Ҳеч нарса топилмади — қатламлар вазифасини текширинг.", "Ничего не найдено — проверьте назначение слоёв."),
                    "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            var b = _levels[_base.SelectedIndex];
            // Undoes the one-place shift from the "by height" entry: top index 1 is _levels[0].
            var t = _top.SelectedIndex > 0 ? _levels[_top.SelectedIndex - 1] : null;
            // Equal elevations are rejected as well; the 1e-6 margin is in Revit internal units.
            if (t != null && t.Elevation <= b.Elevation + 1e-6)
            {
                LMessageBox.Show(this, Lang.Pick("Юқори сатҳ пасткисидан баланд бўлиши керак.",
                    "Верхний уровень должен быть выше нижнего."), "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            _s.Grids = _grids.Checked; _s.Columns = _cols.Checked; _s.Walls = _walls.Checked;
            _s.WallsStructural = _structural.Checked; _s.HeightMm = h; _s.SelectAfter = _select.Checked;
            _s.Slab = _slab.Checked;
            // Slab thickness is read and saved only when the slab box is checked; otherwise the
            // stored value stays as it was.
            if (_slab.Checked) _s.SlabThicknessMm = UiKit.ReadDouble(_slabT, Lang.Pick("Плита қалинлиги", "Толщина плиты"), 50d);
            _s.SetRoles(CurrentRoles());
            // Only grids, columns and walls are cleared here; SlabOutline stays in the result
            // whatever the slab checkbox says.
            if (!_s.Grids) rec.Grids.Clear();
            if (!_s.Columns) rec.Columns.Clear();
            if (!_s.Walls) rec.Walls.Clear();
            Result = new Choice { Recognized = rec, BaseLevel = b, TopLevel = t };
            return true;
        }, 480);
        // Fills the preview once the form first appears, after every control exists.
        Shown += (o, e) => UpdatePreview();
    }

    private void DefaultTop()
    {
        int i = _base.SelectedIndex;
        // With base index 0 and three levels, i + 1 < 3 gives top index 2, which is _levels[1],
        // the next level in the list. With the last level as base, the top falls back to "by
        // height".
        _top.SelectedIndex = i + 1 < _levels.Count ? i + 2 : 0;
    }

    private static bool InRegion(Poly2 p, DwgRecognizeOptions o)
    {
        // With no region set, every polyline counts.
        if (o.RegionMin == null || o.RegionMax == null) return true;
        var a = o.RegionMin.Value; var b = o.RegionMax.Value;
        // A polyline counts if any one vertex lies inside the rectangle; the edges are included.
        return p.Pts.Any(q => q.X >= a.X && q.X <= b.X && q.Y >= a.Y && q.Y <= b.Y);
    }

    private Dictionary<string, DwgLayerRole> CurrentRoles() =>
        _roleBoxes.ToDictionary(kv => kv.Key, kv => Roles[System.Math.Max(0, kv.Value.SelectedIndex)]);

    /// <summary>
    /// Roles are rebuilt from the combos on each call, so the preview and the create button always
    /// use what is currently shown.
    /// </summary>
    private DwgRecognizeResult Recognize() => DwgRecognizer.Recognize(_layers, CurrentRoles(), _opt);

    private void UpdatePreview()
    {
        // Errors from recognition appear as preview text instead of escaping the event handler.
        try
        {
            var r = Recognize();
            var t = r.Summary(Lang.IsTranslated);
            // Notes from the recognizer are added as extra lines under the summary.
            if (r.Notes.Count > 0) t += "\n" + string.Join("\n", r.Notes);
            _preview.Text = t;
        }
        catch (System.Exception ex) { _preview.Text = ex.Message; }
    }
}
