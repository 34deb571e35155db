/*
 * Loads, edits and saves steel connection settings for each connection kind. SteelSettingsStore
 * maps a kind, and optionally a profile type, to a UTF-8 text file. It falls back from the profile
 * file to the kind file and then to built-in defaults, and it swallows every I/O or parse error.
 * SteelSettingsForm works on the object returned by Clone, builds only the groups that suit the
 * kind, keeps control enablement in step through Sync, and writes the fields back in Apply, which
 * throws FormatException for rejected values. Save picks its file from the settings' own Kind and
 * ProfileType, so settings loaded for a profile are written back to that profile's file.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using PelraRel.Core.Utils;


namespace PelraRel._11_Metall
{
    /// <summary>Metall tugun sozlamalarini fayldan o‘qish va faylga yozish.</summary>
    internal static class SteelSettingsStore
    {
        /// <summary>
        /// Kind-level file name, built from the enum's text, e.g. "Metall_ColumnBase.txt", resolved
        /// through SimpleStateFile.PathOf.
        /// </summary>
        private static string PathOf(SteelConnectionKind k) =>
            SimpleStateFile.PathOf("Metall_" + k + ".txt");

        /// <summary>Faylda saqlangan sozlamalar. Aks holda — standart.</summary>
        public static SteelConnectionSettings Load(SteelConnectionKind k)
        {
            // Any exception from reading or Parse lands in the empty catch, so a corrupt file
            // gives defaults rather than an error to the caller.
            try
            {
                string p = PathOf(k);
                if (File.Exists(p))
                    return SteelConnectionSettings.Parse(File.ReadAllText(p, System.Text.Encoding.UTF8), k);
            }
            catch
            {
            }
            return SteelConnectionSettings.Defaults(k);
        }

        /// <summary>Profil bo‘yicha sozlama: Metall_&lt;Kind&gt;_&lt;Profil&gt;.txt — yo‘q bo‘lsa, asosiy (Metall_&lt;Kind&gt;.txt), yo‘q — standart.</summary>
        public static SteelConnectionSettings Load(SteelConnectionKind k, string profile)
        {
            // Null or empty profile means the kind-level file, with ProfileType left as Load(k)
            // returns it.
            if (string.IsNullOrEmpty(profile)) return Load(k);
            try
            {
                string p = SimpleStateFile.PathOf("Metall_" + k + "_" + profile + ".txt");
                if (File.Exists(p))
                {
                    var s0 = SteelConnectionSettings.Parse(File.ReadAllText(p, System.Text.Encoding.UTF8), k);
                    // ProfileType is set from the argument whatever the file held, so a later Save
                    // targets this same profile file.
                    s0.ProfileType = profile;
                    return s0;
                }
            }
            catch
            {
            }
            // No profile file, or it failed to read: the kind file or defaults are used, but
            // stamped with the profile so the first Save creates the profile-specific file instead
            // of overwriting the shared one.
            var s = Load(k);
            s.ProfileType = profile;
            return s;
        }

        public static void Save(SteelConnectionSettings s)
        {
            try
            {
                // The same naming rule as the profile Load, so Save and Load agree on the path for
                // a given Kind and ProfileType.
                string p = !string.IsNullOrEmpty(s.ProfileType)
                    ? SimpleStateFile.PathOf("Metall_" + s.Kind + "_" + s.ProfileType + ".txt")
                    : PathOf(s.Kind);
                // The folder is created first because WriteAllText fails if it is missing;
                // failures here are swallowed like read failures.
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                // UTF8Encoding(false) writes no byte-order mark; Load reads with Encoding.UTF8,
                // which accepts the file either way.
                File.WriteAllText(p, s.Serialize(), new System.Text.UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }

    internal sealed class SteelSettingsForm : PelraRel.Core.UI.PelrarelForm
    {
        /// <summary>
        /// Bolt sizes offered in the dropdown; index 2 ("20") is the fallback selection, and Apply
        /// parses the chosen entry back to a double.
        /// </summary>
        private static readonly string[] Diameters = { "12", "16", "20", "24", "27", "30", "36", "42", "48" };

        /// <summary>
        /// The settings object the form edits; it is also what Result hands back.
        /// </summary>
        private readonly SteelConnectionSettings _s;

        /// <summary>
        /// Which of these stay null depends on the kind: _autoPlate and _margin are null for
        /// BraceGusset, _weld for ColumnBase, _stiffT and _anchor outside column kinds (_anchor
        /// only for ColumnBase); the rest are always created.
        /// </summary>
        private TextBox _t, _w, _h, _margin, _grade, _boltClass, _rows, _cols, _edge, _clear, _weld, _stiffT, _anchor;
        private ComboBox _dia;
        private CheckBox _autoPlate, _autoBolt, _welds, _stiff;
        /// <summary>
        /// Created only for ColumnBase and BeamToColumn; _calcNode, _calcNMin, _calcConcrete,
        /// _calcFL and _calcFB only for ColumnBase.
        /// </summary>
        private CheckBox _calc, _calcRigid;
        private ComboBox _calcNode;
        private TextBox _calcNMax, _calcNMin, _calcM, _calcQ, _calcConcrete, _calcFL, _calcFB;

        public SteelConnectionSettings Result => _s;

        public SteelSettingsForm(SteelConnectionSettings s, string okText)
        {
            // The form edits the object returned by Clone, not the one passed in.
            _s = s.Clone();
            var k = _s.Kind;
            bool isCb = k == SteelConnectionKind.ColumnBase;
            bool isBc = k == SteelConnectionKind.BeamToColumn;
            // isCol selects the two-column layout and the calculation group; ColumnBase and
            // BeamToColumn are the only kinds that get them.
            bool isCol = isCb || isBc;
            bool isBrace = k == SteelConnectionKind.BraceGusset;
            string prof = SteelProfiles.Name(_s.ProfileType);
            // The profile name is added to the title only when SteelProfiles.Name returns
            // non-empty text.
            var host = PelraRel.Core.UiKit.SetupForm(this, "PelraRel — " + SteelConnectionRecord.KindName(k) + (prof.Length > 0 ? " — " + prof : ""), 460);
            host.Controls.Add(PelraRel.Core.UiKit.Hint(Describe(k), 440));
            if (prof.Length > 0)
                host.Controls.Add(PelraRel.Core.UiKit.Hint(PelraRel.Core.Localization.Lang.Pick(
                    "Бу созламалар фақат «" + prof + "» колонналари учун сақланади — бошқа профил турлари учун алоҳида.",
                    "Эти настройки сохраняются только для колонн «" + prof + "» — для других профилей отдельно."), 440));

            // Колонна уланишларида: чапда асосий бўлимлар, ўнгда ҳисоб блоки
            Control form = host;
            // Both targets start as host, so for the other kinds every group is added straight to
            // host in one column.
            Control rightHost = host;
            if (isCol)
            {
                var cols = new System.Windows.Forms.FlowLayoutPanel { FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
                var left = new System.Windows.Forms.FlowLayoutPanel { FlowDirection = System.Windows.Forms.FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
                var right = new System.Windows.Forms.FlowLayoutPanel { FlowDirection = System.Windows.Forms.FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink, Margin = new Padding(8, 0, 0, 0) };
                cols.Controls.Add(left);
                cols.Controls.Add(right);
                host.Controls.Add(cols);
                form = left;
                rightHost = right;
            }

            // The calculation group goes into the right column and is built before the left-hand
            // groups.
            if (isCol)
            {
                var calcG = PelraRel.Core.UiKit.Group(rightHost, "Ҳисоб (ШНҚ 2.03.05-13" + (isCb ? " / КМК 2.03.01-96)" : ") — BASE Yz1 / Yz11"), 2, 440);
                _calc = PelraRel.Core.UiKit.Chk(isCb ? "Ўлчамларни ҳисобдан олиш (пластина, анкер, чок)" : "Ўлчамларни ҳисобдан олиш (устқўйма, фасонка, болт, чок)", _s.DesignByCalc);
                calcG.Controls.Add(_calc);
                calcG.SetColumnSpan(_calc, 2);
                _calcRigid = PelraRel.Core.UiKit.Chk(isCb ? "Қаттиқ база (моментни қабул қилади)" : "Қаттиқ уланиш (Yz1: устқўйма + остки пластина)", _s.CalcRigid);
                calcG.Controls.Add(_calcRigid);
                calcG.SetColumnSpan(_calcRigid, 2);
                if (isCb)
                {
                    _calcNode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
                    _calcNode.Items.AddRange(new object[] { "1 — фақат пластина (Ds1 / Dz1)", "2 — траверса (Ds2 / Dz2)", "3 — траверса + қовурға (Ds3 / Dz3)" });
                    // CalcNodeType is 1-based; it is clamped into indexes 0..2, e.g. 0 selects
                    // index 0 and 5 selects index 2.
                    _calcNode.SelectedIndex = Math.Max(0, Math.Min(2, _s.CalcNodeType - 1));
                    calcG.Controls.Add(PelraRel.Core.UiKit.Lbl("Тугун (BASE):"));
                    calcG.Controls.Add(_calcNode);
                }
                // The same field holds the column axial force for ColumnBase and the beam's axial
                // force for BeamToColumn; only the label changes.
                _calcNMax = Row(calcG, isCb ? "N max, кН (сиқилиш +):" : "N, кН (балка бўйлама кучи):", _s.CalcNMaxKn);
                if (isCb) _calcNMin = Row(calcG, "N min, кН (кўтарилиш −):", _s.CalcNMinKn);
                _calcM = Row(calcG, isCb ? "M, кН·м (кучли ўқ):" : "M, кН·м (балка учида):", _s.CalcMKnm);
                _calcQ = Row(calcG, "Q, кН:", _s.CalcQKn);
                if (isCb)
                {
                    _calcConcrete = PelraRel.Core.UiKit.Txt(_s.CalcConcrete, 80);
                    calcG.Controls.Add(PelraRel.Core.UiKit.Lbl("Бетон синфи:"));
                    calcG.Controls.Add(_calcConcrete);
                    _calcFL = Row(calcG, "Пойдевор усти L, мм (0 — йўқ):", _s.CalcFoundationLMm);
                    _calcFB = Row(calcG, "Пойдевор усти B, мм (0 — йўқ):", _s.CalcFoundationBMm);
                }
                var calcHint = PelraRel.Core.UiKit.Hint(isCb
                    ? "Юклар ҳисобий. Барча танланган колонналарга бир хил қўлланади. Пўлат маркалари — пластина ва анкер бўлимларидан, траверса/қовурға қалинлиги — «Қовурғалар» бўлимидан. Лойиҳада КМ шаблони (ADSK) оилалари бўлса, база шулар билан қурилади."
                    : "Юклар ҳисобий, балка учида. Болтлар — «Болтлар» бўлимидаги синф (монтаж: M20). Колонна токчасига ҳам, стенкасига ҳам уланади. Лойиҳада КМ шаблони (ADSK) оилалари бўлса, тугун шулар билан қурилади.", 440);
                // The hint spans both columns of the group so it does not push the label/box
                // pairing out of step.
                calcG.Controls.Add(calcHint);
                calcG.SetColumnSpan(calcHint, 2);
            }

            var pl = PelraRel.Core.UiKit.Group(form, "Пластина", 2, 440);
            _t = Row(pl, "Қалинлиги, мм:", _s.PlateThicknessMm);
            if (!isBrace)
            {
                _autoPlate = PelraRel.Core.UiKit.Chk(isCb ? "Ўлчамлари колонна кесимидан (авто)" : "Ўлчамлари балка кесимидан (авто)", _s.AutoPlateSize);
                pl.Controls.Add(_autoPlate);
                pl.SetColumnSpan(_autoPlate, 2);
                _margin = Row(pl, isCb ? "Кесимдан чиқиши, мм:" : "Кесимдан чиқиши (ҳар томон), мм:", _s.PlateMarginMm);
            }
            // Labels change by kind, but the values always come from PlateWidthMm and
            // PlateHeightMm.
            _w = Row(pl, isCb ? "Ўлчам (колонна X ўқи), мм:" : isBrace ? "Узунлиги (боғлагич бўйлаб), мм:" : "Эни, мм:", _s.PlateWidthMm);
            _h = Row(pl, isCb ? "Ўлчам (колонна Y ўқи), мм:" : isBrace ? "Баландлиги, мм:" : "Баландлиги, мм:", _s.PlateHeightMm);
            _grade = PelraRel.Core.UiKit.Txt(_s.SteelGrade, 80);
            pl.Controls.Add(PelraRel.Core.UiKit.Lbl("Пўлат маркаси:"));
            pl.Controls.Add(_grade);

            var bo = PelraRel.Core.UiKit.Group(form, isCb ? "Анкер болтлар" : "Болтлар", 2, 440);
            _dia = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
            _dia.Items.AddRange(Diameters.Select(x => (object)("M" + x)).ToArray());
            // The stored diameter is passed through Mm.F and looked up as text in Diameters; a
            // miss selects index 2 (M20).
            int di = Array.IndexOf(Diameters, Mm.F(_s.BoltDiameterMm));
            _dia.SelectedIndex = di >= 0 ? di : 2;
            bo.Controls.Add(PelraRel.Core.UiKit.Lbl("Диаметри:"));
            bo.Controls.Add(_dia);
            _boltClass = PelraRel.Core.UiKit.Txt(_s.BoltClass, 80);
            bo.Controls.Add(PelraRel.Core.UiKit.Lbl(isCb ? "Пўлат маркаси:" : "Мустаҳкамлик синфи:"));
            bo.Controls.Add(_boltClass);
            _autoBolt = PelraRel.Core.UiKit.Chk("Жойлашуви автоматик", _s.AutoBoltLayout);
            bo.Controls.Add(_autoBolt);
            bo.SetColumnSpan(_autoBolt, 2);
            _rows = Row(bo, isCb ? "Сони (Y бўйлаб):" : isBrace ? "Қаторлар (кўндаланг):" : "Қаторлар (тик):", _s.BoltRows);
            _cols = Row(bo, isCb ? "Сони (X бўйлаб):" : isBrace ? "Сони (боғлагич бўйлаб):" : "Устунлар (горизонтал):", _s.BoltColumns);
            _edge = Row(bo, "Тешик марказидан четгача, мм:", _s.BoltEdgeMm);
            _clear = Row(bo, "Тешик зазори (d + …), мм:", _s.HoleClearanceMm);
            // Only ColumnBase gets the anchor length row, so _anchor stays null for the other
            // kinds.
            if (isCb)
                _anchor = Row(bo, "Анкер узунлиги, мм (0 — 25d):", _s.AnchorLengthMm);

            // ColumnBase has no weld group, so _welds and _weld are null there and both Sync and
            // Apply skip them.
            if (!isCb)
            {
                var wl = PelraRel.Core.UiKit.Group(form, "Пайванд", 2, 440);
                _welds = PelraRel.Core.UiKit.Chk("Пайванд чокларини яратиш", _s.CreateWelds);
                wl.Controls.Add(_welds);
                wl.SetColumnSpan(_welds, 2);
                _weld = Row(wl, "Катет, мм:", _s.WeldSizeMm);
            }

            // Same condition as isCol: the stiffener group exists only for the two column kinds.
            if (k == SteelConnectionKind.ColumnBase || k == SteelConnectionKind.BeamToColumn)
            {
                var st = PelraRel.Core.UiKit.Group(form, "Қовурғалар", 2, 440);
                _stiff = PelraRel.Core.UiKit.Chk(isCb ? "База қовурғалари (4 томонда)" : "Колонна кўндаланг қовурғалари (токчага уланганда)", _s.CreateStiffeners);
                st.Controls.Add(_stiff);
                st.SetColumnSpan(_stiff, 2);
                _stiffT = Row(st, "Қалинлиги, мм:", _s.StiffenerThicknessMm);
            }

            // Apply is handed over as the OK callback; it returns true on success and throws
            // FormatException with a message on rejected input.
            PelraRel.Core.UiKit.Buttons(this, host, okText, Apply, 440);

            // One handler is shared by every checkbox that affects enablement; null checkboxes are
            // skipped.
            var sync = new EventHandler((o, e) => Sync());
            if (_autoPlate != null) _autoPlate.CheckedChanged += sync;
            _autoBolt.CheckedChanged += sync;
            if (_welds != null) _welds.CheckedChanged += sync;
            if (_stiff != null) _stiff.CheckedChanged += sync;
            if (_calc != null) _calc.CheckedChanged += sync;
            // Called once here so the initial enabled state matches the loaded checkbox values
            // before the user touches anything.
            Sync();
        }

        private static string Describe(SteelConnectionKind k) => k switch
        {
            SteelConnectionKind.ColumnBase => "Колонна тагида база пластинаси, анкер болтлар (шайба, гайка ва контргайка, пастки илмоқ) ва қовурғалар. Колонна пластина устида туради: пластина устки юзаси — колонна пастки сатҳида.",
            SteelConnectionKind.BeamToColumn => "Балка учида торцевая пластина колонна юзасида (токча ёки стенка), болтлар, пайванд ва колонна кўндаланг қовурғалари.",
            SteelConnectionKind.BeamToBeam => "Бир ўқдаги балкалар — иккита пластина (стык); кесишган балкалар — иккинчи даражали балка учида асосий балка стенкасига пластина.",
            _ => "Боғлагич учида фасонка: боғлагич текислигида, таянч юзасидан бошланади; болтлар ва таянчга пайванд.",
        };

        private void Sync()
        {
            // With no auto-plate checkbox (BraceGusset) the size is always manual, so width and
            // height stay editable and there is no margin box.
            bool manual = _autoPlate == null || !_autoPlate.Checked;
            _w.Enabled = manual;
            _h.Enabled = manual;
            if (_margin != null) _margin.Enabled = !manual;
            _rows.Enabled = !_autoBolt.Checked;
            _cols.Enabled = !_autoBolt.Checked;
            if (_weld != null) _weld.Enabled = _welds.Checked;
            if (_stiffT != null) _stiffT.Enabled = _stiff.Checked;
            // The calculation block runs last on purpose: when calculation is on, it overrides the
            // enablement set by the lines above.
            if (_calc != null)
            {
                bool calc = _calc.Checked;
                foreach (var c in new Control[] { _calcRigid, _calcNode, _calcNMax, _calcNMin, _calcM, _calcQ, _calcConcrete, _calcFL, _calcFB })
                    if (c != null) c.Enabled = calc;
                if (calc)
                {
                    // In calculation mode the sizes come from the calculation, so all geometry
                    // inputs are disabled; grade, bolt class, hole clearance, welds and stiffeners
                    // stay editable.
                    foreach (var c in new Control[] { _t, _autoPlate, _margin, _w, _h, _dia, _autoBolt, _rows, _cols, _edge, _anchor })
                        if (c != null) c.Enabled = false;
                }
                else if (_t != null)
                {
                    // Only the controls not governed by another checkbox are re-enabled here;
                    // width, height, margin, rows and columns keep the state the lines above gave
                    // them.
                    _t.Enabled = true;
                    if (_autoPlate != null) _autoPlate.Enabled = true;
                    _dia.Enabled = true;
                    _autoBolt.Enabled = true;
                    _edge.Enabled = true;
                    if (_anchor != null) _anchor.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Adds a label and a numeric box in sequence, so in a two-column table each label sits
        /// left of its box.
        /// </summary>
        private static TextBox Row(TableLayoutPanel t, string label, double v)
        {
            // Invariant "0.##" drops trailing zeros and keeps at most two decimals, e.g. 10 shows
            // as "10" and 12.345 as "12.35".
            var tb = PelraRel.Core.UiKit.Num(v.ToString("0.##", CultureInfo.InvariantCulture), 80);
            t.Controls.Add(PelraRel.Core.UiKit.Lbl(label));
            t.Controls.Add(tb);
            return tb;
        }

        /// <summary>
        /// Fields are assigned to _s before the checks, so a FormatException thrown part-way leaves
        /// the earlier values already written to _s.
        /// </summary>
        private bool Apply()
        {
            _s.PlateThicknessMm = PelraRel.Core.UiKit.ReadDouble(_t, "Пластина қалинлиги", 4);
            if (_autoPlate != null) _s.AutoPlateSize = _autoPlate.Checked;
            if (_margin != null) _s.PlateMarginMm = PelraRel.Core.UiKit.ReadDouble(_margin, "Кесимдан чиқиши", 0);
            _s.PlateWidthMm = PelraRel.Core.UiKit.ReadDouble(_w, "Пластина эни", 50);
            _s.PlateHeightMm = PelraRel.Core.UiKit.ReadDouble(_h, "Пластина баландлиги", 50);
            _s.SteelGrade = (_grade.Text ?? string.Empty).Trim();
            // Math.Max guards against SelectedIndex -1, which would otherwise index outside the
            // array.
            _s.BoltDiameterMm = double.Parse(Diameters[Math.Max(0, _dia.SelectedIndex)], CultureInfo.InvariantCulture);
            _s.BoltClass = (_boltClass.Text ?? string.Empty).Trim();
            _s.AutoBoltLayout = _autoBolt.Checked;
            _s.BoltRows = PelraRel.Core.UiKit.ReadInt(_rows, "Болт қаторлари", 1);
            _s.BoltColumns = PelraRel.Core.UiKit.ReadInt(_cols, "Болт устунлари", 1);
            // The product is limited, not each count: 8×8 = 64 passes, while 9×8 = 72 throws.
            if (_s.BoltRows * _s.BoltColumns > 64) throw new FormatException("Болтлар сони 64 тадан ошмасин.");
            _s.BoltEdgeMm = PelraRel.Core.UiKit.ReadDouble(_edge, "Четгача масофа", 10);
            _s.HoleClearanceMm = PelraRel.Core.UiKit.ReadDouble(_clear, "Тешик зазори", 0);
            if (_anchor != null) _s.AnchorLengthMm = PelraRel.Core.UiKit.ReadDouble(_anchor, "Анкер узунлиги", 0);
            if (_welds != null)
            {
                _s.CreateWelds = _welds.Checked;
                _s.WeldSizeMm = PelraRel.Core.UiKit.ReadDouble(_weld, "Пайванд катети", 3);
                // Checked whenever the weld group exists, even with welds unticked; with a 10 mm
                // plate, 12 mm passes and 12.5 mm throws.
                if (_s.WeldSizeMm > _s.PlateThicknessMm * 1.2) throw new FormatException("Пайванд катети пластина қалинлигидан катта (камида 1,2·t дан кичик бўлсин).");
            }
            if (_stiff != null)
            {
                _s.CreateStiffeners = _stiff.Checked;
                _s.StiffenerThicknessMm = PelraRel.Core.UiKit.ReadDouble(_stiffT, "Қовурға қалинлиги", 4);
            }
            if (_calc != null)
            {
                _s.DesignByCalc = _calc.Checked;
                _s.CalcRigid = _calcRigid.Checked;
                // The 0-based dropdown index is stored as the 1-based node type, 1..3.
                if (_calcNode != null) _s.CalcNodeType = _calcNode.SelectedIndex + 1;
                _s.CalcNMaxKn = PelraRel.Core.UiKit.ReadDouble(_calcNMax, "N", double.MinValue);
                if (_calcNMin != null) _s.CalcNMinKn = PelraRel.Core.UiKit.ReadDouble(_calcNMin, "N min", double.MinValue);
                _s.CalcMKnm = PelraRel.Core.UiKit.ReadDouble(_calcM, "M", double.MinValue);
                _s.CalcQKn = PelraRel.Core.UiKit.ReadDouble(_calcQ, "Q", double.MinValue);
                if (_calcConcrete != null) _s.CalcConcrete = (_calcConcrete.Text ?? string.Empty).Trim();
                if (_calcFL != null) _s.CalcFoundationLMm = PelraRel.Core.UiKit.ReadDouble(_calcFL, "Пойдевор усти L", 0);
                if (_calcFB != null) _s.CalcFoundationBMm = PelraRel.Core.UiKit.ReadDouble(_calcFB, "Пойдевор усти B", 0);
                // All four loads near zero with calculation on is rejected; for BeamToColumn there
                // is no N min box, so whatever CalcNMinKn already holds takes part in this test.
                if (_s.DesignByCalc && Math.Abs(_s.CalcNMaxKn) < 1e-9 && Math.Abs(_s.CalcNMinKn) < 1e-9
                    && Math.Abs(_s.CalcMKnm) < 1e-9 && Math.Abs(_s.CalcQKn) < 1e-9)
                    throw new FormatException("Ҳисоб учун юкларни киритинг (N ёки M).");
                // In calculation mode the d ≤ 3t check below is skipped, because the plate and
                // bolt sizes are not taken from the form.
                if (_s.DesignByCalc) return true; // ўлчамлар хисобдан олинади
            }
            // With t = 6 mm the limit is 18 mm, so M16 passes and M20 throws.
            if (_s.BoltDiameterMm > _s.PlateThicknessMm * 3) throw new FormatException("Болт диаметри пластина қалинлигига нисбатан жуда катта (d ≤ 3t).");
            return true;
        }
    }
}
