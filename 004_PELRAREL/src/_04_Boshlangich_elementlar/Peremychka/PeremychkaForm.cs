/*
 * A WinForms dialog that shows the current peremychka settings and writes the user's choices back
 * into the same PeremychkaSettings object. The constructor prefills every control from that
 * object, builds grouped panels for the family, support lengths, rebar and option flags, and
 * passes UiKit.Buttons a callback that copies the values back and returns true. The caller then
 * reads the updated settings, and reads SelectedBase for the family type chosen in the combo box.
 */
using System.Windows.Forms;
using PelraRel.Core;
using PelraRel.Core.UI;
using PelraRel.Core.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._04_Boshlangich_elementlar.Peremychka;

/// <summary>Перемычка диалоги.</summary>
internal sealed class PeremychkaForm : PelrarelForm
{
    private readonly TextBox _height;
    private readonly TextBox _support;
    private readonly TextBox _supportWide;
    private readonly TextBox _wideFrom;
    private readonly CheckBox _skip;
    private readonly CheckBox _select;
    /// <summary>
    /// Kept in the same order as the _family items, so _family.SelectedIndex indexes this list
    /// directly in SelectedBase.
    /// </summary>
    private readonly List<FamilySymbol> _bases;

    /// <summary>Танланган асос тур.</summary>
    public FamilySymbol SelectedBase => _bases[_family.SelectedIndex];
    /// <summary>
    /// This settings object is both the source of the initial values and the target of the writes
    /// in the confirm callback.
    /// </summary>
    private readonly PeremychkaSettings _s;
    private readonly List<RebarBarType> _bars;
    private readonly CheckBox _reinf;
    private readonly CheckBox _stirrups;
    private readonly TextBox _stStep;
    private readonly CheckBox _docs;

    /// <summary>
    /// Field initializers run before the constructor body, so the combo boxes and counters already
    /// exist when the constructor fills and places them.
    /// </summary>
    private readonly ComboBox _family = new ComboBox
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 320
    };
    private readonly ComboBox _top = Combo();
    private readonly ComboBox _bottom = Combo();
    private readonly ComboBox _stBar = Combo();
    /// <summary>
    /// The 2..10 range set by Count() is why the stored counts are clamped before they are
    /// assigned.
    /// </summary>
    private readonly NumericUpDown _topN = Count();
    private readonly NumericUpDown _bottomN = Count();

    /// <summary>Ctor.</summary>
    public PeremychkaForm(List<FamilySymbol> bases, List<RebarBarType> bars,
        PeremychkaSettings s, int openingCount)
    {
        BarComboFilter.AttachOnShown(this);
        _bars = bars;
        _bases = bases;
        _s = s;
        var panel = UiKit.SetupForm(this, Lang.Pick("PelraRel — Перемычка", "PelraRel — Перемычки"), 460);

        panel.Controls.Add(UiKit.Hint(Lang.Pick("Танланган проёмлар: ", "Выбрано проёмов: ")
            + openingCount + Lang.Pick(". Фақат ғишт деворлардаги проёмлар (газоблок — йўқ). Перемычка эни — ғишт қатлами қалинлиги (автоматик), ғишт ўртасига қўйилади. Плагин асос оиладан «PelraRel_Перемычка ЭниxБаландлик» турини ўзи яратади.",
            ". Только проёмы в кирпичных стенах (газоблок — нет). Ширина перемычки — толщина кирпичного слоя (автоматически), по оси кирпича. Плагин сам создаёт тип «PelraRel_Перемычка ШиринаxВысота» из базового семейства."), 440));

        var grp = UiKit.Group(panel, Lang.Pick("Перемычка", "Перемычка"), 2, 440);
        foreach (FamilySymbol fs in bases) _family.Items.Add(fs.FamilyName);
        // If the saved family name is not found, the first base family is selected instead.
        int fi = bases.FindIndex(b => b.FamilyName == s.BaseFamily);
        _family.SelectedIndex = fi >= 0 ? fi : 0;
        grp.Controls.Add(UiKit.Lbl(Lang.Pick("Асос оила:", "Базовое семейство:")));
        grp.Controls.Add(_family);

        _height = UiKit.Num(F(s.HeightMm), 80);
        grp.Controls.Add(UiKit.Lbl(Lang.Pick("Баландлиги, мм:", "Высота, мм:")));
        grp.Controls.Add(_height);

        var sup = UiKit.Group(panel,
            Lang.Pick("Таяниш (проёмдан ҳар томонга чиқиши)",
                      "Опирание (выступ за проём с каждой стороны)"), 2, 440);
        // Going by the labels, openings narrower than the threshold use the support length, and
        // openings at or above it use the wide support length.
        _wideFrom = UiKit.Num(F(s.WideFromMm), 80);
        _support = UiKit.Num(F(s.SupportMm), 80);
        _supportWide = UiKit.Num(F(s.SupportWideMm), 80);
        sup.Controls.Add(UiKit.Lbl(Lang.Pick("Проём кенглиги чегараси, мм:", "Граница ширины проёма, мм:")));
        sup.Controls.Add(_wideFrom);
        sup.Controls.Add(UiKit.Lbl(Lang.Pick("Чегарадан кичик бўлса, мм:", "Если меньше границы, мм:")));
        sup.Controls.Add(_support);
        sup.Controls.Add(UiKit.Lbl(Lang.Pick("Чегарага тенг ёки катта бўлса, мм:", "Если равно или больше, мм:")));
        sup.Controls.Add(_supportWide);

        // Starts unchecked when there are no bar types, even if the saved settings say to
        // reinforce.
        _reinf = UiKit.Chk(Lang.Pick("Арматуралаш", "Армировать"),
            s.Reinforce && bars.Count > 0);
        panel.Controls.Add(_reinf);

        var rb = UiKit.Group(panel, Lang.Pick("Арматура", "Арматура"), 3, 440);
        FillBars(_top, s.TopBarType, 12, false);
        FillBars(_bottom, s.BottomBarType, 12, false);
        FillBars(_stBar, s.StirrupBarType, 6, true);
        // NumericUpDown.Value throws if the value is outside Minimum..Maximum, so saved counts are
        // clamped first, e.g. 0 becomes 2 and 15 becomes 10.
        _topN.Value = Math.Max(2, Math.Min(10, s.TopCount));
        _bottomN.Value = Math.Max(2, Math.Min(10, s.BottomCount));

        rb.Controls.Add(UiKit.Lbl(Lang.Pick("Юқори:", "Верх:"))); rb.Controls.Add(_top); rb.Controls.Add(_topN);
        rb.Controls.Add(UiKit.Lbl(Lang.Pick("Пастки:", "Низ:"))); rb.Controls.Add(_bottom); rb.Controls.Add(_bottomN);
        _stirrups = UiKit.Chk(Lang.Pick("Хомут:", "Хомут:"), s.Stirrups);
        _stStep = UiKit.Num(F(s.StirrupStepMm), 60);
        rb.Controls.Add(_stirrups); rb.Controls.Add(_stBar);
        var st = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
        st.Controls.Add(UiKit.Lbl(Lang.Pick("қадам", "шаг")));
        st.Controls.Add(_stStep);
        rb.Controls.Add(st);

        _docs = UiKit.Chk(Lang.Pick("Лист, кесимлар ва спецификация яратиш",
            "Создать лист, разрезы и спецификацию"), s.CreateDocs);
        panel.Controls.Add(_docs);
        _reinf.CheckedChanged += (o, e) =>
        {
            rb.Enabled = _reinf.Checked;
            _docs.Enabled = _reinf.Checked;
        };
        // The handler fires only on a change, so the initial enabled state is set once here.
        rb.Enabled = _reinf.Checked;
        _docs.Enabled = _reinf.Checked;

        _skip = UiKit.Chk(Lang.Pick("Устида балка/перемычка бор проёмларни ўтказиб юбориш",
            "Пропускать проёмы, над которыми уже есть балка/перемычка"), s.SkipExisting);
        _select = UiKit.Chk(Lang.Pick("Яратилганларни танлаб қўйиш", "Выделить созданные"), s.SelectAfter);
        panel.Controls.Add(_skip);
        panel.Controls.Add(_select);

        UiKit.Buttons(this, panel, Lang.Pick("Яратиш", "Создать"), () =>
        {
            _s.HeightMm = UiKit.ReadDouble(_height, Lang.Pick("Баландлик", "Высота"), 50);
            _s.WideFromMm = UiKit.ReadDouble(_wideFrom, Lang.Pick("Чегара", "Граница"), 0);
            _s.SupportMm = UiKit.ReadDouble(_support, Lang.Pick("Таяниш", "Опирание"), 0);
            _s.SupportWideMm = UiKit.ReadDouble(_supportWide, Lang.Pick("Таяниш", "Опирание"), 0);
            _s.SkipExisting = _skip.Checked;
            _s.Reinforce = _reinf.Checked;
            _s.TopBarType = NameOf(_top);
            _s.BottomBarType = NameOf(_bottom);
            _s.StirrupBarType = NameOf(_stBar);
            _s.TopCount = (int)_topN.Value;
            _s.BottomCount = (int)_bottomN.Value;
            _s.Stirrups = _stirrups.Checked;
            _s.StirrupStepMm = UiKit.ReadDouble(_stStep, Lang.Pick("Хомут қадами", "Шаг хомутов"), 50);
            _s.SelectAfter = _select.Checked;
            // A docs box can stay checked while disabled, so it only counts when reinforcement is
            // also on.
            _s.CreateDocs = _docs.Checked && _reinf.Checked;
            return true;
        }, 440);
    }

    /// <summary>
    /// Formats with at most two decimals and a culture-independent point, e.g. 200 gives "200" and
    /// 250.5 gives "250.5".
    /// </summary>
    private static string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    private static ComboBox Combo() => new ComboBox
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 200
    };
    private static NumericUpDown Count() => new NumericUpDown
    { Minimum = 2, Maximum = 10, Width = 60 };

    /// <summary>
    /// Returns an empty string when nothing is selected, as happens when the bar type list is
    /// empty.
    /// </summary>
    private static string NameOf(ComboBox c) => (c.SelectedItem as BarItem)?.Name ?? "";

    /// <summary>Армирование танловлари.</summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    private sealed class BarItem
    {
        /// <summary>
        /// Revit stores lengths internally in feet, so multiplying by 304.8 gives millimetres.
        /// </summary>
        public BarItem(RebarBarType b) { Name = b.Name; DiameterMm = b.BarNominalDiameter * 304.8; }
        public string Name { get; }
        public double DiameterMm { get; }
        /// <summary>
        /// The combo box shows the text from ToString, so the bar type name is what appears in the
        /// list.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// Picks the initial item in this order: the saved name; for stirrups, a bar within 0.6 mm of
    /// defMm whose ClassRank is 3; any bar within 0.6 mm of defMm; the first bar. With defMm 12, a
    /// 12 mm bar matches but a 12.7 mm bar does not.
    /// </summary>
    private void FillBars(ComboBox c, string saved, double defMm, bool stirrup)
    {
        // Items are added in _bars order, so indexes found in _bars match the combo box indexes.
        foreach (RebarBarType b in _bars) c.Items.Add(new BarItem(b));
        int i = _bars.FindIndex(b => b.Name == saved);
        if (i < 0 && stirrup)
            i = _bars.FindIndex(b => Math.Abs(b.BarNominalDiameter * 304.8 - defMm) < 0.6 && BarComboFilter.ClassRank(b.Name) == 3);
        if (i < 0) i = _bars.FindIndex(b => Math.Abs(b.BarNominalDiameter * 304.8 - defMm) < 0.6);
        // When the list is empty, i stays -1 and nothing is selected.
        if (i < 0 && _bars.Count > 0) i = 0;
        if (i >= 0) c.SelectedIndex = i;
    }

}
