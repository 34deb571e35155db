/*
 * Shows a Windows Forms dialog for setting up a foundation pit and writes the user's choices back
 * into a KotlovanSettings object. The constructor builds four groups of controls (ground and
 * levels, pit shape, slope steepness, documents) and fills each control from the current settings.
 * Two handlers, UpdateGround and UpdateSoil, turn dependent inputs on or off and run once at build
 * time so the first view is correct. Apply reads and checks the inputs, then writes them into the
 * same settings instance that the Settings property exposes to the caller.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PelraRel.Core.UI;
using PelraRel.Core;
using Lang = PelraRel.Core.Localization.Lang;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Kotlovan
{
    /// <summary>
    /// Edits the settings object passed in directly; no copy is made, so after Apply runs the
    /// caller sees the new values through Settings or through its own reference.
    /// </summary>
    public class KotlovanForm : PelrarelForm
    {
        /// <summary>
        /// Shared with the caller; only Apply writes to it, and the constructor only reads it.
        /// </summary>
        private readonly KotlovanSettings _s;
        /// <summary>Формага бирикиб ишлаш учун берилган (ва бирга иш олиб бориладиган) созламалар.</summary>
        public KotlovanSettings Settings { get { return _s; } }

        private TextBox _txtGround, _txtPrep, _txtWz, _txtM, _txtMark;
        private ComboBox _cmbMode, _cmbSoil, _cmbPlanScale, _cmbSecScale, _cmbGround, _cmbLevel;
        private CheckBox _chkPlan, _chkSections, _chkSchedule, _chkSheet;
        private CheckBox _chkAlways, _chkGroundBody;
        private TextBox _txtGroundBody;
        private Label _lblTable;

        /// <summary>
        /// Picks the Uzbek or Russian text for each label, so every caption is given in both
        /// languages.
        /// </summary>
        private static string T(string uz, string ru) { return Lang.Pick(uz, ru); }

        /// <summary>
        /// selectionInfo is shown as a hint at the top; levelNames fills the level list, and null
        /// is treated as an empty list.
        /// </summary>
        public KotlovanForm(KotlovanSettings settings, string selectionInfo, IList<string> levelNames)
        {
            _s = settings;
            FlowLayoutPanel main = UiKit.SetupForm(this, T("PelraRel — Котлован", "PelraRel — Котлован"), 520);

            main.Controls.Add(UiKit.Hint(selectionInfo, 510));
            main.Controls.Add(UiKit.Hint(T("Котлован фундаментларнинг план изи + иш зонаси бўйича, откослар билан қурилади. Асосий сатҳдан чуқурроқ қисмлар (приямка ва ҳ.к.) иш зонасиз, шакли бўйича тайёрлов қалинлигида қазилади.",
                                            "Котлован строится по контуру фундаментов в плане + рабочая зона, с откосами. Части глубже основной отметки (приямки и т.п.) вынимаются без рабочей зоны, по их форме с отступом на толщину подготовки."), 510));

            TableLayoutPanel grp1 = UiKit.Group(main, T("Ер юзаси ва сатҳлар", "Поверхность земли и отметки"), 2, 510);
            _cmbGround = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
            _cmbGround.Items.AddRange(new object[] { T("Рельефдан (Toposolid / топоповерхность)", "По рельефу (Toposolid / топоповерхность)"),
                                                     T("Сатҳдан (Level)", "По уровню (Level)"), T("Қўлда", "Вручную") });
            // Clamps a stored source outside 0..2 into range, so a saved 5 selects "manual" (2)
            // and -1 selects relief (0).
            _cmbGround.SelectedIndex = Math.Max(0, Math.Min(_s.GroundSource, 2));
            grp1.Controls.Add(UiKit.Lbl(T("Ер юзаси", "Поверхность земли")));
            grp1.Controls.Add(_cmbGround);

            _cmbLevel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
            foreach (string n in levelNames ?? new List<string>()) _cmbLevel.Items.Add(n);
            // Looks for the saved level name first; the search below runs only when that name is
            // missing.
            int li = _cmbLevel.Items.IndexOf(_s.GroundLevel ?? string.Empty);
            if (li < 0)
                li = new List<string>(levelNames ?? new List<string>()).FindIndex(n =>
                {
                    string ln = (n ?? string.Empty).ToLowerInvariant();
                    return ln.Contains("земл") || ln.Contains("ground") || ln.Contains("рельеф") || ln.StartsWith("ер");
                });
            // An empty list keeps no selection, because setting index 0 on an empty combo would
            // throw; a failed search (-1) becomes 0.
            if (_cmbLevel.Items.Count > 0) _cmbLevel.SelectedIndex = Math.Max(0, li);
            grp1.Controls.Add(UiKit.Lbl(T("Сатҳ", "Уровень")));
            grp1.Controls.Add(_cmbLevel);

            _txtGround = UiKit.Num(F(_s.GroundM, "0.000"), 80);
            grp1.Controls.Add(UiKit.Lbl(T("Қўлда отметка, м (±0.000 дан; рельеф топилмаса ҳам шу олинади)",
                                           "Отметка вручную, м (от ±0.000; также если рельеф не найден)")));
            grp1.Controls.Add(_txtGround);
            // The handler is attached after _cmbLevel exists, and the direct call sets the first
            // enabled state without waiting for a change.
            _cmbGround.SelectedIndexChanged += (o, e) => UpdateGround();
            UpdateGround();

            _txtPrep = UiKit.Num(F(_s.PrepMm, "0"), 80);
            grp1.Controls.Add(UiKit.Lbl(T("Бетон тайёрлов қалинлиги, мм (моделда бўлса — 0)",
                                           "Толщина бетонной подготовки, мм (если смоделирована — 0)")));
            grp1.Controls.Add(_txtPrep);

            TableLayoutPanel grp2 = UiKit.Group(main, T("Котлован шакли", "Форма котлована"), 2, 510);
            _cmbMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
            _cmbMode.Items.AddRange(new object[] { T("Умумий котлован", "Общий котлован"),
                                                   T("Ҳар бир фундаментга алоҳида", "Отдельно под каждый фундамент") });
            // Only a stored Mode of 1 selects per-foundation pits; any other value falls back to
            // one common pit.
            _cmbMode.SelectedIndex = _s.Mode == 1 ? 1 : 0;
            grp2.Controls.Add(UiKit.Lbl(T("Тури", "Тип")));
            grp2.Controls.Add(_cmbMode);

            _txtWz = UiKit.Num(F(_s.WorkZoneMm, "0"), 80);
            grp2.Controls.Add(UiKit.Lbl(T("Иш зонаси (фундамент қиррасидан откос этагигача), мм",
                                           "Рабочая зона (от грани фундамента до подошвы откоса), мм")));
            grp2.Controls.Add(_txtWz);

            TableLayoutPanel grp3 = UiKit.Group(main, T("Откос тиклиги (СНиП 12-04-2002, 1-жадвал)", "Крутизна откосов (СНиП 12-04-2002, табл. 1)"), 2, 510);
            _cmbSoil = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
            _cmbSoil.Items.AddRange(KotlovanSoil.Names);
            // Clamps the stored soil index to the length of KotlovanSoil.Names.
            _cmbSoil.SelectedIndex = Math.Max(0, Math.Min(_s.Soil, KotlovanSoil.Names.Length - 1));
            grp3.Controls.Add(UiKit.Lbl(T("Грунт", "Грунт")));
            grp3.Controls.Add(_cmbSoil);

            _txtM = UiKit.Num(F(_s.ManualM, "0.##"), 80);
            grp3.Controls.Add(UiKit.Lbl(T("Қўлда: m (1:m)", "Вручную: m (1:m)")));
            grp3.Controls.Add(_txtM);

            _chkAlways = UiKit.Chk(T("1,5 м гача чуқурликда ҳам откос билан (тик девор эмас)", "Откосы и при глубине до 1,5 м (без вертикальных стенок)"), _s.AlwaysSlope);
            grp3.Controls.Add(_chkAlways); grp3.SetColumnSpan(_chkAlways, 2);

            _lblTable = UiKit.Hint(string.Empty, 490);
            grp3.Controls.Add(_lblTable); grp3.SetColumnSpan(_lblTable, 2);

            // UpdateSoil touches _txtM, _chkAlways and _lblTable, so it can only be wired and
            // called after all three are created.
            _cmbSoil.SelectedIndexChanged += (o, e) => UpdateSoil();
            UpdateSoil();


            TableLayoutPanel grp4 = UiKit.Group(main, T("Ҳужжатлар", "Документация"), 2, 510);
            _txtMark = UiKit.Txt(_s.Mark, 100);
            grp4.Controls.Add(UiKit.Lbl(T("Марка", "Марка"))); grp4.Controls.Add(_txtMark);

            _chkGroundBody = UiKit.Chk(T("Атрофдаги грунтни моделлаш, эни бровкадан, мм",
                                         "Моделировать грунт вокруг, ширина от бровки, мм"), _s.GroundBody);
            // Shows at least 1500 mm even when the stored width is smaller; Apply also passes 1500
            // when reading it.
            _txtGroundBody = UiKit.Num(F(Math.Max(1500, _s.GroundBodyMm), "0"), 80);
            grp4.Controls.Add(_chkGroundBody); grp4.Controls.Add(_txtGroundBody);
            _chkGroundBody.CheckedChanged += (o, e) => _txtGroundBody.Enabled = _chkGroundBody.Checked;
            // Sets the starting enabled state, because CheckedChanged only fires on later changes.
            _txtGroundBody.Enabled = _chkGroundBody.Checked;

            _chkPlan = UiKit.Chk(T("Котлован схемаси (план)", "Схема котлована (план)"), _s.CreatePlan);
            _cmbPlanScale = ScaleCombo(_s.PlanScale);
            grp4.Controls.Add(_chkPlan); grp4.Controls.Add(_cmbPlanScale);

            _chkSections = UiKit.Chk(T("Кесимлар 1-1 ва 2-2", "Разрезы 1-1 и 2-2"), _s.CreateSections);
            _cmbSecScale = ScaleCombo(_s.SectionScale);
            grp4.Controls.Add(_chkSections); grp4.Controls.Add(_cmbSecScale);

            _chkSchedule = UiKit.Chk(T("Ер ишлари ҳажмлари ведомости", "Ведомость объёмов земляных работ"), _s.CreateSchedule);
            grp4.Controls.Add(_chkSchedule); grp4.SetColumnSpan(_chkSchedule, 2);

            _chkSheet = UiKit.Chk(T("Листга жойлаш (ADSK_ОсновнаяНадпись «Форма 3»)", "Разместить на листе (ADSK_ОсновнаяНадпись «Форма 3»)"), _s.CreateSheet);
            grp4.Controls.Add(_chkSheet); grp4.SetColumnSpan(_chkSheet, 2);

            UiKit.Buttons(this, main, T("Яратиш", "Создать"), Apply, 510);
        }

        /// <summary>
        /// Drawing scales offered by both scale combos; the index of a combo item is an index into
        /// this array.
        /// </summary>
        private static readonly int[] Scales = new[] { 50, 100, 200, 500 };

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator whatever the system locale, e.g.
        /// 1.5 formats as "1.500" with "0.000".
        /// </summary>
        private static string F(double v, string fmt) { return v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture); }

        private static ComboBox ScaleCombo(int scale)
        {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
            // Defaults to 1:100 when the stored scale is not in Scales, e.g. 250 selects "1:100".
            int si = 1;
            for (int i = 0; i < Scales.Length; i++) { c.Items.Add("1:" + Scales[i]); if (Scales[i] == scale) si = i; }
            c.SelectedIndex = si;
            return c;
        }

        private void UpdateGround()
        {
            // The level list is used only for the "By level" source (index 1) and only when the
            // project has levels.
            _cmbLevel.Enabled = _cmbGround.SelectedIndex == 1 && _cmbLevel.Items.Count > 0;
        }

        private void UpdateSoil()
        {
            // Soil index 6 means a manual m. The typed m then applies at every depth, so the
            // "always slope" option is disabled and the table row is replaced by a note.
            bool manual = _cmbSoil.SelectedIndex == 6;
            _txtM.Enabled = manual;
            _chkAlways.Enabled = !manual;
            _lblTable.Text = manual
                ? T("Барча чуқурликлар учун берилган m олинади.", "Для всех глубин принимается заданное m.")
                : KotlovanSoil.RowText(_cmbSoil.SelectedIndex) + T("  (5 м дан чуқур ёки ер ости суви бўлса — ҳисоб билан).", "  (глубже 5 м или при грунтовых водах — по расчёту).");
        }

        /// <summary>
        /// Values are written into the shared settings one at a time. A FormatException thrown part
        /// way leaves the earlier fields already updated.
        /// </summary>
        private bool Apply()
        {
            _s.GroundSource = _cmbGround.SelectedIndex;
            // GroundLevel is only replaced when the level source is chosen; otherwise the
            // previously stored name is kept.
            if (_s.GroundSource == 1)
            {
                if (_cmbLevel.SelectedItem == null) throw new FormatException(T("Лойиҳада сатҳ йўқ — бошқа манбани танланг.",
                                                                               "В проекте нет уровней — выберите другой источник."));
                _s.GroundLevel = _cmbLevel.SelectedItem.ToString();
            }
            // Read for every source, since the label says this value is also used when no relief
            // is found.
            _s.GroundM = UiKit.ReadDouble(_txtGround, T("Ер юзаси отметкаси", "Отметка земли"), -1000);
            _s.PrepMm = UiKit.ReadDouble(_txtPrep, T("Тайёрлов", "Подготовка"), 0);
            _s.WorkZoneMm = UiKit.ReadDouble(_txtWz, T("Иш зонаси", "Рабочая зона"), 0);
            _s.Mode = _cmbMode.SelectedIndex;
            _s.Soil = _cmbSoil.SelectedIndex;
            _s.AlwaysSlope = _chkAlways.Checked;
            // ManualM and, below, GroundBodyMm are read only when their inputs are active, so text
            // in a disabled field is never checked.
            if (_s.Soil == 6) _s.ManualM = UiKit.ReadDouble(_txtM, "m", 0);
            string mk = (_txtMark.Text ?? string.Empty).Trim();
            // A mark that is empty after trimming is rejected; a valid one is stored trimmed.
            if (mk.Length == 0) throw new FormatException(T("Маркани киритинг.", "Введите марку."));
            _s.Mark = mk;
            _s.GroundBody = _chkGroundBody.Checked;
            if (_s.GroundBody)
                _s.GroundBodyMm = UiKit.ReadDouble(_txtGroundBody, T("Грунт эни", "Ширина грунта"), 1500);
            _s.CreatePlan = _chkPlan.Checked;
            _s.CreateSections = _chkSections.Checked;
            _s.CreateSchedule = _chkSchedule.Checked;
            _s.CreateSheet = _chkSheet.Checked;
            // Math.Max guards against an index of -1 before indexing into Scales.
            _s.PlanScale = Scales[Math.Max(0, _cmbPlanScale.SelectedIndex)];
            _s.SectionScale = Scales[Math.Max(0, _cmbSecScale.SelectedIndex)];
            return true;
        }
    }
}
