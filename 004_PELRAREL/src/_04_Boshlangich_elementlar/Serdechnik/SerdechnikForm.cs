/*
 * Builds a WinForms dialog that lets the user pick a base family symbol and rebar bar types and
 * edit the Serdechnik numbers, starting from the values in a SerdechnikSettings object. When the
 * create button is confirmed, the edited values are written back into that same settings object.
 * The caller reads the chosen family through SelectedBase. A reinforcement checkbox turns the
 * whole reinforcement group and the documentation checkbox on or off together.
 */
using Autodesk.Revit.DB.Structure;

namespace PelraRel._04_Boshlangich_elementlar.Serdechnik;

internal sealed class SerdechnikForm : PelraRel.Core.UI.PelrarelForm
{
    private readonly System.Windows.Forms.CheckBox _docs;
    private readonly System.Windows.Forms.ComboBox _family = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 320 };
    private readonly System.Windows.Forms.ComboBox _stBar = Combo();
    private readonly System.Windows.Forms.TextBox _width;
    private readonly System.Windows.Forms.ComboBox _bar = Combo();
    private readonly System.Windows.Forms.TextBox _fourFrom;
    private readonly System.Windows.Forms.CheckBox _reinf;
    private readonly System.Windows.Forms.TextBox _outlet, _anchor;
    private readonly System.Collections.Generic.List<Autodesk.Revit.DB.FamilySymbol> _bases;
    private readonly System.Collections.Generic.List<RebarBarType> _bars;
    private readonly System.Windows.Forms.CheckBox _select;
    private readonly SerdechnikSettings _s;
    private readonly System.Windows.Forms.CheckBox _skip;
    private readonly System.Windows.Forms.CheckBox _stirrups;
    private readonly System.Windows.Forms.TextBox _stStep;
    /// <summary>
    /// The family combo items are added in the same order as _bases, so the combo index maps
    /// straight to the list index.
    /// </summary>
    public Autodesk.Revit.DB.FamilySymbol SelectedBase => _bases[_family.SelectedIndex];

    /// <summary>
    /// Formats with at most two decimals in invariant culture, so 225 becomes "225" and 6.125
    /// becomes "6.13".
    /// </summary>
    private static string F(double v) { return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }

    private const int LabelWidth = 250;
    private const int FieldWidth = 260;

    /// <summary>
    /// Run this after every control is in its table. Column 0 controls get a minimum width of 250
    /// and other controls are set to 260. Each combo's drop-down grows to its widest item's
    /// measured text plus 24 px, and is never narrower than 260.
    /// </summary>
    private static void Align(params System.Windows.Forms.TableLayoutPanel[] tables)
    {
        foreach (System.Windows.Forms.TableLayoutPanel t in tables)
        {
            foreach (System.Windows.Forms.Control c in t.Controls)
            {
                if (t.GetColumn(c) == 0)
                {
                    c.MinimumSize = new System.Drawing.Size(LabelWidth, 0);
                }
                else
                {
                    c.Width = FieldWidth;
                    if (c is System.Windows.Forms.ComboBox cb)
                    {
                        int w = FieldWidth;
                        using (System.Drawing.Graphics g = cb.CreateGraphics())
                        {
                            foreach (object item in cb.Items)
                            {
                                w = System.Math.Max(w, (int)g.MeasureString(item.ToString(), cb.Font).Width + 24);
                            }
                        }
                        cb.DropDownWidth = w;
                    }
                }
            }
        }
    }

    private static System.Windows.Forms.ComboBox Combo() => new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 200 };

    /// <summary>
    /// Gives an empty string when nothing is selected.
    /// </summary>
    private static string NameOf(System.Windows.Forms.ComboBox c) => (c.SelectedItem as BarItem)?.Name ?? "";

    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    private sealed class BarItem
    {
        public BarItem(RebarBarType b)
        {
                    // The display text is only the name; ToString returns it so the combo shows
                    // bar names.
                    Name = b.Name;
                    // The nominal diameter is in feet and is converted to millimetres by
                    // multiplying by 304.8.
                    DiameterMm = b.BarNominalDiameter * 304.8;
        }
        public string Name { get; }
        public double DiameterMm { get; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// Fills the combo with every bar type in _bars order, so the item index equals the list index
    /// used by FindIndex. The selection falls back in this order: the saved name; for stirrups
    /// only, a bar within 0.6 mm of defMm whose ClassRank is 3; any bar within 0.6 mm of defMm; the
    /// first bar. If the list is empty, nothing is selected.
    /// </summary>
    private void FillBars(System.Windows.Forms.ComboBox c, string saved, double defMm, bool stirrup)
    {
        foreach (RebarBarType b in _bars)
        {
            c.Items.Add(new BarItem(b));
        }
        int idx = _bars.FindIndex(b => b.Name == saved);
        if (idx < 0 & stirrup)
        {
            // For example, with defMm 6, a bar of 0.019685 ft is 6.0 mm, which is within 0.6 mm,
            // so it matches if its class rank is 3.
            idx = _bars.FindIndex(b => System.Math.Abs(b.BarNominalDiameter * 304.8 - defMm) < 0.6 && PelraRel.Core.BarComboFilter.ClassRank(b.Name) == 3);
        }
        if (idx < 0)
        {
            idx = _bars.FindIndex(b => System.Math.Abs(b.BarNominalDiameter * 304.8 - defMm) < 0.6);
        }
        if (idx < 0 && _bars.Count > 0)
        {
            idx = 0;
        }
        if (idx >= 0)
        {
            c.SelectedIndex = idx;
        }
    }

    public SerdechnikForm(System.Collections.Generic.List<Autodesk.Revit.DB.FamilySymbol> bases, System.Collections.Generic.List<RebarBarType> bars,
        SerdechnikSettings s, int openingCount)
    {
        // _bars, _bases and _s are assigned before any combo is filled, because FillBars and the
        // family lookup read them.
        PelraRel.Core.BarComboFilter.AttachOnShown(this);
        _bases = bases;
        _bars = bars;
        _s = s;
        System.Windows.Forms.FlowLayoutPanel root = PelraRel.Core.UiKit.SetupForm(this, PelraRel.Core.Localization.Lang.Pick("PelraRel — Сердечник", "PelraRel — Сердечники"), 460);
        root.Controls.Add(PelraRel.Core.UiKit.Hint(PelraRel.Core.Localization.Lang.Pick("Танланган проёмлар: ", "Выбрано проёмов: ") + openingCount +
                                               PelraRel.Core.Localization.Lang.Pick(". Ҳар проёмнинг икки ёнига сердечник. Фақат ғишт деворлар. Қалинлиги — ғишт қатлами, ости ва баландлиги — девор бўйича (автоматик). Плагин асос оиладан «PelraRel_Сердечник ЭниxҚалинлик» турини ўзи яратади.",
                                                                                  ". Сердечники с двух сторон каждого проёма. Только кирпичные стены. Толщина — кирпичный слой, низ и высота — по стене (автоматически). Плагин сам создаёт тип «PelraRel_Сердечник ШиринаxТолщина» из базового семейства."), 440));
        System.Windows.Forms.TableLayoutPanel g1 = PelraRel.Core.UiKit.Group(root, PelraRel.Core.Localization.Lang.Pick("Сердечник", "Сердечник"), 2, 440);
        foreach (Autodesk.Revit.DB.FamilySymbol b in bases)
        {
            _family.Items.Add(b.FamilyName);
        }
        int fi = bases.FindIndex(b => b.FamilyName == s.BaseFamily);
        // Falls back to the first family when the saved family name is not among the bases.
        _family.SelectedIndex = fi >= 0 ? fi : 0;
        g1.Controls.Add(PelraRel.Core.UiKit.Lbl(PelraRel.Core.Localization.Lang.Pick("Асос оила (колонна):", "Базовое семейство (колонна):")));
        g1.Controls.Add(_family);
        _width = PelraRel.Core.UiKit.Num(F(s.WidthMm), 80);
        g1.Controls.Add(PelraRel.Core.UiKit.Lbl(PelraRel.Core.Localization.Lang.Pick("Эни (девор бўйлаб), мм:", "Ширина (вдоль стены), мм:")));
        g1.Controls.Add(_width);
        // Starts unchecked when there are no bar types, even if the saved setting asks for
        // reinforcement.
        _reinf = PelraRel.Core.UiKit.Chk(PelraRel.Core.Localization.Lang.Pick("Арматуралаш", "Армировать"), s.Reinforce && bars.Count > 0);
        root.Controls.Add(_reinf);
        System.Windows.Forms.TableLayoutPanel g2 = PelraRel.Core.UiKit.Group(root, PelraRel.Core.Localization.Lang.Pick("Арматура", "Арматура"), 2, 440);
        // The defaults used when no saved name matches are 12 mm for working bars and 6 mm for
        // stirrups.
        FillBars(_bar, s.BarType, 12, false);
        FillBars(_stBar, s.StirrupBarType, 6, true);
        g2.Controls.Add(PelraRel.Core.UiKit.Lbl(PelraRel.Core.Localization.Lang.Pick("Ишчи арматура:", "Рабочая арматура:")));
        g2.Controls.Add(_bar);
        _fourFrom = PelraRel.Core.UiKit.Num(F(s.FourBarsFromMm), 80);
        g2.Controls.Add(PelraRel.Core.UiKit.Lbl(PelraRel.Core.Localization.Lang.Pick("4 та бурчак арматура — эни, мм дан:", "4 угловых стержня — при ширине от, мм:")));
        g2.Controls.Add(_fourFrom);
        _outlet = PelraRel.Core.UiKit.Num(F(s.OutletMm), 80);
        g2.Controls.Add(PelraRel.Core.UiKit.Lbl(PelraRel.Core.Localization.Lang.Pick("Девордан тепага чиқиши, мм:", "Выпуск выше стены, мм:")));
        g2.Controls.Add(_outlet);
        _anchor = PelraRel.Core.UiKit.Num(F(s.AnchorD), 80);
        g2.Controls.Add(PelraRel.Core.UiKit.Lbl(PelraRel.Core.Localization.Lang.Pick("90° анкеровка, d:", "Анкеровка 90°, d:")));
        g2.Controls.Add(_anchor);
        _stirrups = PelraRel.Core.UiKit.Chk(PelraRel.Core.Localization.Lang.Pick("Хомут / шпилька:", "Хомут / шпилька:"), s.Stirrups);
        g2.Controls.Add(_stirrups);
        g2.Controls.Add(_stBar);
        _stStep = PelraRel.Core.UiKit.Num(F(s.StirrupStepMm), 80);
        g2.Controls.Add(PelraRel.Core.UiKit.Lbl(PelraRel.Core.Localization.Lang.Pick("Хомут / шпилька қадами, мм:", "Шаг хомутов / шпилек, мм:")));
        g2.Controls.Add(_stStep);
        _docs = PelraRel.Core.UiKit.Chk(PelraRel.Core.Localization.Lang.Pick("Лист, кесимлар ва спецификация яратиш", "Создать лист, разрезы и спецификацию"), s.CreateDocs);
        root.Controls.Add(_docs);
        // The handler fires only when the box changes, so the two lines below apply the starting
        // enabled state once.
        _reinf.CheckedChanged += (o, e) => { g2.Enabled = _reinf.Checked; _docs.Enabled = _reinf.Checked; };
        g2.Enabled = _reinf.Checked;
        _docs.Enabled = _reinf.Checked;
        // Called only after both groups are filled, because it walks the controls already in them
        // and measures the combo items.
        Align(g1, g2);
        _skip = PelraRel.Core.UiKit.Chk(PelraRel.Core.Localization.Lang.Pick("Колонна/сердечник бор жойларни ўтказиб юбориш", "Пропускать места, где уже есть колонна/сердечник"), s.SkipExisting);
        _select = PelraRel.Core.UiKit.Chk(PelraRel.Core.Localization.Lang.Pick("Яратилганларни танлаб қўйиш", "Выделить созданные"), s.SelectAfter);
        root.Controls.Add(_skip);
        root.Controls.Add(_select);
        // The callback copies every field into _s, the object the caller passed in. Nothing in
        // this form calls Save, so writing to disk is left to the caller.
        PelraRel.Core.UiKit.Buttons(this, root, PelraRel.Core.Localization.Lang.Pick("Яратиш", "Создать"), () =>
        {
            _s.WidthMm = PelraRel.Core.UiKit.ReadDouble(_width, PelraRel.Core.Localization.Lang.Pick("Эни", "Ширина"), 50);
            _s.Reinforce = _reinf.Checked;
            // Bar types are stored by name. An empty name matches nothing in FillBars next time,
            // so the diameter fallback applies.
            _s.BarType = NameOf(_bar);
            _s.StirrupBarType = NameOf(_stBar);
            _s.Stirrups = _stirrups.Checked;
            _s.StirrupStepMm = PelraRel.Core.UiKit.ReadDouble(_stStep, PelraRel.Core.Localization.Lang.Pick("Хомут қадами", "Шаг хомутов"), 50);
            _s.FourBarsFromMm = PelraRel.Core.UiKit.ReadDouble(_fourFrom, PelraRel.Core.Localization.Lang.Pick("Эни чегараси", "Граница ширины"), 0);
            _s.OutletMm = PelraRel.Core.UiKit.ReadDouble(_outlet, PelraRel.Core.Localization.Lang.Pick("Чиқиши", "Выпуск"), 0);
            _s.AnchorD = PelraRel.Core.UiKit.ReadDouble(_anchor, PelraRel.Core.Localization.Lang.Pick("Анкеровка", "Анкеровка"), 0);
            _s.SkipExisting = _skip.Checked;
            _s.SelectAfter = _select.Checked;
            // The docs box can stay checked while it is disabled, so documentation is stored as on
            // only when reinforcement is also on.
            _s.CreateDocs = _docs.Checked && _reinf.Checked;
            return true;
        }, 440);
    }
}
