/*
 * Builds a WinForms dialog for truss settings from a FermaSettings object and, when the user
 * accepts, writes the edited values back into that same object. Span-from-points, count and step
 * are created only when placing a new truss, so when editing those fields stay null and Apply
 * leaves the matching settings unchanged. Choosing a series mark refills shape, sizes and profiles
 * from the series table, using a scratch settings object. Apply reads each field and throws
 * FormatException for a blank mark, missing profiles or invalid geometry; otherwise it returns
 * true.
 */
using System.Globalization;
using System.Windows.Forms;

namespace PelraRel._11_Metall;

/// <summary>
/// Ферма созламалари: шакл, панжара, ўлчамлар, профиллар, жойлашув ва тугунлар. OK берилган
/// созламаларни ўзида ўзгартиради; серия маркаси танланса (1.460.3-23.98), унинг қийматлари
/// қўйилади.
/// </summary>
internal sealed class FermaForm : PelraRel.Core.UI.PelrarelForm
{
    /// <summary>
    /// Parallel to ShapeNames: a combo index is an index into both arrays. Lattices and
    /// LatticeNames follow the same rule.
    /// </summary>
    private static readonly FermaShape[] Shapes = { FermaShape.Parallel, FermaShape.Triangle, FermaShape.Trapezoid, FermaShape.SingleSlope };
    private static readonly string[] ShapeNames = { "Параллел белбоғли", "Учбурчак", "Трапеция", "Бир нишабли" };
    private static readonly FermaLattice[] Lattices = { FermaLattice.WarrenPosts, FermaLattice.Warren, FermaLattice.Pratt };
    private static readonly string[] LatticeNames = { "Учбурчак, стойкалар билан", "Учбурчак", "Раскосли" };

    private readonly FermaSettings _s;
    private readonly List<string> _profiles;
    private readonly bool _editing;

    private TextBox _mark, _span, _hSup, _hRidge, _panels, _offset, _count, _step, _gusset, _grade, _gost;
    private ComboBox _series, _shape, _lattice, _top, _bottom, _diag, _supDiag, _post, _level;
    private CheckBox _fromPoints, _split, _drawing, _plates, _spacers, _flange;

    public FermaForm(FermaSettings s, List<string> profileNames, List<string> levelNames, bool editing)
    {
        _s = s;
        _profiles = profileNames;
        _editing = editing;
        // When editing, the truss mark is appended to the window title.
        var host = PelraRel.Core.UiKit.SetupForm(this, "PelraRel — Ферма" + (editing ? " " + s.Mark : ""), 460);
        host.Controls.Add(PelraRel.Core.UiKit.Hint(editing
            ? "Шу маркадаги барча фермалар янги созламалар билан қайта қурилади."
            : "Биринчи таянч нуқтаси ва ферма йўналишидаги иккинчи нуқта планда кўрсатилади.", 440));

        var g = PelraRel.Core.UiKit.Group(host, "Ферма", 2, 440);
        _mark = Field(g, "Марка:", s.Mark);
        _series = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        // Index 0 is the "—" entry meaning no series, which is why the series marks start at index
        // 1 below.
        _series.Items.Add("—");
        _series.Items.AddRange(FermaSeries.Marks.Cast<object>().ToArray());
        // A series is restored only for hollow settings. An unknown mark gives null, or an IndexOf
        // of -1, and either way selects "—".
        FermaSeriesMark cur = s.Hollow ? FermaSeries.Find(s.SeriesMark) : null;
        _series.SelectedIndex = cur != null ? Array.IndexOf(FermaSeries.Marks, cur) + 1 : 0;
        g.Controls.Add(PelraRel.Core.UiKit.Lbl("Серия " + FermaSeries.Code + ":"));
        g.Controls.Add(_series);
        // Max(0, …) selects the first entry when the stored shape is not in the array. The same
        // fallback applies to lattice and level.
        _shape = Combo(g, "Шакли:", ShapeNames, Math.Max(0, Array.IndexOf(Shapes, s.Shape)));
        _lattice = Combo(g, "Панжара:", LatticeNames, Math.Max(0, Array.IndexOf(Lattices, s.Lattice)));
        _span = Row(g, "Пролёт, мм:", s.SpanMm);
        // This checkbox is created only when placing a new truss; when editing it stays null.
        if (!editing)
        {
            _fromPoints = PelraRel.Core.UiKit.Chk("Пролёт — кўрсатилган нуқталар оралиғи", s.SpanFromPoints);
            g.Controls.Add(_fromPoints);
            g.SetColumnSpan(_fromPoints, 2);
        }
        _hSup = Row(g, "Таянчдаги баландлик, мм:", s.SupportHeightMm);
        _hRidge = Row(g, "Ўртадаги (охиридаги) баландлик, мм:", s.RidgeHeightMm);
        _panels = Row(g, "Панеллар сони:", s.Panels);
        _split = PelraRel.Core.UiKit.Chk("Белбоғлар ўртада бўлинади (монтаж стыки)", s.SplitChords);
        g.Controls.Add(_split);
        g.SetColumnSpan(_split, 2);

        var p = PelraRel.Core.UiKit.Group(host, "Профиллар", 2, 440);
        _top = Profile(p, "Юқори белбоғ (ВП):", s.TopProfile, "ВП", s.Hollow);
        _bottom = Profile(p, "Пастки белбоғ (НП):", s.BottomProfile, "НП", s.Hollow);
        _diag = Profile(p, "Раскослар (Р):", s.DiagonalProfile, "Р", s.Hollow);
        _supDiag = Profile(p, "Таянч раскоси (бўш — Р каби):", s.SupportDiagonalProfile, null, s.Hollow);
        _post = Profile(p, "Стойкалар (С):", s.PostProfile, "С", s.Hollow);

        var l = PelraRel.Core.UiKit.Group(host, "Жойлашув", 2, 440);
        // A missing level name falls back to the first level. With no levels, Combo leaves nothing
        // selected.
        _level = Combo(l, "Сатҳ:", levelNames.ToArray(), Math.Max(0, levelNames.IndexOf(s.LevelName)));
        _offset = Row(l, "Сатҳдан пастки белбоғ ўқигача, мм:", s.OffsetMm);
        if (!editing)
        {
            _count = Row(l, "Фермалар сони:", s.Count);
            _step = Row(l, "Қадами, мм:", s.StepMm);
        }

        var n = PelraRel.Core.UiKit.Group(host, "Тугунлар ва чизма", 2, 440);
        _plates = Check(n, "Тугун пластиналари (фасонка, фланец, прогон пластинаси)", s.NodePlates);
        _gusset = Row(n, "Фасонка қалинлиги, мм (0 — профилдан):", s.GussetT);
        _spacers = Check(n, "Прокладкалар", s.Spacers);
        _flange = Check(n, "Таянч фланеци", s.SupportFlange);
        _grade = Field(n, "Пўлат маркаси:", s.SteelGrade);
        _gost = Field(n, "Пўлат ГОСТ:", s.SteelGost);
        _drawing = Check(n, "Чизма ва спецификация (лист)", s.CreateDrawing);

        PelraRel.Core.UiKit.Buttons(this, host, editing ? "Янгилаш" : "Жойлаш", Apply, 440);
        // The handler is attached after the initial SelectedIndex is set, so opening the form does
        // not overwrite the loaded settings with series values.
        _series.SelectedIndexChanged += (o, e) => SeriesChanged();
    }

    /// <summary>A series mark fills shape, sizes and tube profiles from the series table.</summary>
    private void SeriesChanged()
    {
        // The "—" entry is a plain string, so choosing it keeps the current field values.
        if (!(_series.SelectedItem is FermaSeriesMark m)) return;
        // A scratch settings object receives the series values, so _s is not changed before the
        // user accepts.
        var t = new FermaSettings();
        FermaSeries.Apply(t, m);
        _shape.SelectedIndex = Array.IndexOf(Shapes, t.Shape);
        _lattice.SelectedIndex = Array.IndexOf(Lattices, t.Lattice);
        _span.Text = Mm.F(t.SpanMm);
        _hSup.Text = Mm.F(t.SupportHeightMm);
        _hRidge.Text = Mm.F(t.RidgeHeightMm);
        _panels.Text = t.Panels.ToString(CultureInfo.InvariantCulture);
        _split.Checked = t.SplitChords;
        _top.Text = t.TopProfile;
        _bottom.Text = t.BottomProfile;
        _diag.Text = t.DiagonalProfile;
        _supDiag.Text = t.SupportDiagonalProfile;
        _post.Text = t.PostProfile;
        // The series supplies the span, so span-from-points is cleared when that checkbox exists.
        if (_fromPoints != null) _fromPoints.Checked = false;
    }

    /// <summary>Returns true to accept; bad input surfaces as a FormatException with the user's message.</summary>
    private bool Apply()
    {
        // Fields are written into _s one by one, so any fields written before an exception stay
        // changed in _s.
        string mark = (_mark.Text ?? string.Empty).Trim();
        if (mark.Length == 0) throw new FormatException("Ферма маркасини киритинг.");
        _s.Mark = mark;
        var series = _series.SelectedItem as FermaSeriesMark;
        // Hollow is true only when a series mark is selected; otherwise the series mark becomes
        // empty.
        _s.Hollow = series != null;
        _s.SeriesMark = series != null ? series.Mark : "";
        // An unselected combo reads as the first shape or lattice.
        _s.Shape = Shapes[Math.Max(0, _shape.SelectedIndex)];
        _s.Lattice = Lattices[Math.Max(0, _lattice.SelectedIndex)];
        _s.SpanMm = PelraRel.Core.UiKit.ReadDouble(_span, "Пролёт", 0);
        if (_fromPoints != null) _s.SpanFromPoints = _fromPoints.Checked;
        _s.SupportHeightMm = PelraRel.Core.UiKit.ReadDouble(_hSup, "Таянчдаги баландлик", 0);
        _s.RidgeHeightMm = PelraRel.Core.UiKit.ReadDouble(_hRidge, "Ўртадаги баландлик", 0);
        _s.Panels = PelraRel.Core.UiKit.ReadInt(_panels, "Панеллар сони", 1);
        _s.SplitChords = _split.Checked;
        _s.TopProfile = (_top.Text ?? string.Empty).Trim();
        _s.BottomProfile = (_bottom.Text ?? string.Empty).Trim();
        _s.DiagonalProfile = (_diag.Text ?? string.Empty).Trim();
        _s.SupportDiagonalProfile = (_supDiag.Text ?? string.Empty).Trim();
        _s.PostProfile = (_post.Text ?? string.Empty).Trim();
        // The support diagonal is not checked because it may stay blank.
        if (_s.TopProfile.Length == 0 || _s.BottomProfile.Length == 0 || _s.DiagonalProfile.Length == 0 || _s.PostProfile.Length == 0)
            throw new FormatException("Белбоғлар, раскослар ва стойкалар профилини танланг.");
        // With no level selected, an empty level name is stored.
        _s.LevelName = _level.SelectedItem as string ?? "";
        _s.OffsetMm = PelraRel.Core.UiKit.ReadDouble(_offset, "Сатҳдан баландлик", double.MinValue);
        if (_count != null) _s.Count = PelraRel.Core.UiKit.ReadInt(_count, "Фермалар сони", 1);
        if (_step != null) _s.StepMm = PelraRel.Core.UiKit.ReadDouble(_step, "Қадам", 0);
        _s.NodePlates = _plates.Checked;
        _s.GussetT = PelraRel.Core.UiKit.ReadDouble(_gusset, "Фасонка қалинлиги", 0);
        _s.Spacers = _spacers.Checked;
        _s.SupportFlange = _flange.Checked;
        _s.SteelGrade = (_grade.Text ?? string.Empty).Trim();
        _s.SteelGost = (_gost.Text ?? string.Empty).Trim();
        _s.CreateDrawing = _drawing.Checked;
        // The span is checked later against the picked points when it comes from them.
        if (!_s.SpanFromPoints)
        {
            // An error text returned by the geometry check is shown to the user as a
            // FormatException.
            string err = FermaGeometry.Validate(_s.ToInput());
            if (err != null) throw new FormatException(err);
        }
        return true;
    }

    private ComboBox Profile(TableLayoutPanel t, string label, string value, string role, bool hollow)
    {
        // Editable, so a series tube type that the project does not hold yet can stand in it; an
        // empty value takes the best guess for the role.
        var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 260 };
        // Only the role-less combo, the support diagonal, gets a blank first entry so that it can
        // be cleared.
        if (role == null) cb.Items.Add(string.Empty);
        cb.Items.AddRange(_profiles.Cast<object>().ToArray());
        if (!string.IsNullOrEmpty(value)) cb.Text = value;
        else if (role != null)
        {
            // A negative index from Guess leaves the combo text empty.
            int i = FermaProfiles.Guess(_profiles, role, hollow);
            if (i >= 0) cb.Text = _profiles[i];
        }
        t.Controls.Add(PelraRel.Core.UiKit.Lbl(label));
        t.Controls.Add(cb);
        return cb;
    }

    private static ComboBox Combo(TableLayoutPanel t, string label, string[] items, int index)
    {
        var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        cb.Items.AddRange(items.Cast<object>().ToArray());
        // The index is clamped to the last item. An empty item list leaves nothing selected.
        if (items.Length > 0) cb.SelectedIndex = Math.Min(index, items.Length - 1);
        t.Controls.Add(PelraRel.Core.UiKit.Lbl(label));
        t.Controls.Add(cb);
        return cb;
    }

    private static TextBox Row(TableLayoutPanel t, string label, double v)
    {
        // Shows at most two decimals in invariant culture. Example: 1500.5 shows "1500.5" and 12.0
        // shows "12".
        var tb = PelraRel.Core.UiKit.Num(v.ToString("0.##", CultureInfo.InvariantCulture), 80);
        t.Controls.Add(PelraRel.Core.UiKit.Lbl(label));
        t.Controls.Add(tb);
        return tb;
    }

    private static TextBox Field(TableLayoutPanel t, string label, string v)
    {
        var tb = PelraRel.Core.UiKit.Txt(v, 160);
        t.Controls.Add(PelraRel.Core.UiKit.Lbl(label));
        t.Controls.Add(tb);
        return tb;
    }

    private static CheckBox Check(TableLayoutPanel t, string text, bool value)
    {
        var c = PelraRel.Core.UiKit.Chk(text, value);
        t.Controls.Add(c);
        // The checkbox spans both columns of the two-column group.
        t.SetColumnSpan(c, 2);
        return c;
    }
}
