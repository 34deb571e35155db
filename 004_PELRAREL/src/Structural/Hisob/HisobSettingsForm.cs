/*
 * Edits a HisobSettings object for one calculation type in a two-column dialog of labelled inputs.
 * The constructor lays out only the inputs that apply to the chosen HisobTuri. LoadValues then
 * copies the current settings into every input, shown or not. On OK, Save writes every input back
 * into the same Settings instance the caller passed in, so the caller sees the changes through its
 * own reference. Cancel skips Save and leaves that instance untouched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelraRel.Core.Localization;

namespace PELRAREL.Structural.Hisob
{
    /// <summary>
    /// Ҳисоб параметрлари: бетон/пўлат синфи, ҳимоя қатлами, ишчи диаметр,
    /// хомут параметрлари, ҳисоб схемаси ва юк коэффициентлари (γf).
    /// </summary>
    public sealed class HisobSettingsForm : Form
    {
        /// <summary>
        /// The type decides which rows are shown and whether the shared diameter input maps to the
        /// bar or the mesh diameter.
        /// </summary>
        private readonly HisobTuri _t;

        /// <summary>
        /// This is the caller's instance, which Save changes in place.
        /// </summary>
        public HisobSettings Settings { get; private set; }

        public HisobSettingsForm(HisobTuri t, HisobSettings s)
        {
            _t = t;
            Settings = s;
            Text = "PelraRel — " + Title(t) + " (ШНҚ 2.03.01-24)";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Font = new Font("Segoe UI", 9F);

            var grid = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Padding = new Padding(12),
                Dock = DockStyle.Fill
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // ── Асосийлари ─────────────
            Row(grid, "Бетон синфи", _concrete);
            Row(grid, "Бўйлама арматура синфи", _rebar);
            Row(grid, "Ҳимоя қатлами, мм", _cover);

            // Beams get bar, stirrup, scheme and load-factor inputs; every other type gets only
            // the mesh diameter in the same _bar input.
            if (t == HisobTuri.Balka)
            {
                Row(grid, "Бўйлама стержень диаметри (ҳисоб учун), мм", _bar);
                Row(grid, "Хомут синфи", _stirrup);
                Row(grid, "Хомут диаметри, мм", _sDia);
                Row(grid, "Хомут шохлари сони", _legs);
                Row(grid, "Ҳисоб схемаси", _scheme);
                Row(grid, "γf: доимий юк", _fDead);
                Row(grid, "γf: вақтинча юк", _fLive);
                Row(grid, "γf: қор юки", _fSnow);
                Row(grid, "", _self);
            }
            else
            {
                Row(grid, "Тўр стержени диаметри (ҳисоб учун), мм", _bar);
            }
            if (t == HisobTuri.Devor)
                Row(grid, "Ҳисобий узунлик коэффициенти (l0 = k·H)", _l0);
            if (t == HisobTuri.Fundament)
            {
                Row(grid, "Грунтнинг ҳисобий қаршилиги R, кПа (параметр бўлмаса)", _soil);
                Row(grid, "Юклар бўйича ўртача γf (норматив босим учун)", _fAvg);
                Row(grid, "Жойлашув чуқурлиги, м", _depth);
            }
            // The write-result tick is added for every type, after the type-specific rows.
            Row(grid, "", _write);

            var note = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(560, 0),
                ForeColor = Color.FromArgb(70, 80, 95),
                Margin = new Padding(3, 10, 3, 3),
                Text = Note(t)
            };
            // The note and the button panel go into the next free row and span both columns;
            // RowCount is raised by hand because they bypass Row.
            grid.Controls.Add(note, 0, grid.RowCount);
            grid.SetColumnSpan(note, 2);
            grid.RowCount++;

            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 10, 3, 3)
            };
            var cancel = new Button { Text = "Бекор қилиш", DialogResult = DialogResult.Cancel, AutoSize = true };
            // OK has no DialogResult of its own, so Save runs in its handler before the dialog
            // closes; through AcceptButton, Enter triggers it too.
            var ok = new Button { Text = "Ҳисоблаш", AutoSize = true };
            ok.Click += (_, __) => { Save(); DialogResult = DialogResult.OK; };
            panel.Controls.Add(cancel);
            panel.Controls.Add(ok);
            grid.Controls.Add(panel, 0, grid.RowCount);
            grid.SetColumnSpan(panel, 2);
            grid.RowCount++;

            Controls.Add(grid);
            AcceptButton = ok;
            CancelButton = cancel;
            // Loading runs after all inputs are placed and before translation.
            LoadValues();
            try { UiTranslator.Apply(this); } catch { }
        }

        /// <summary>
        /// Any value other than Balka, Plita or Devor falls to the foundation title; the results
        /// form reuses this for its caption.
        /// </summary>
        public static string Title(HisobTuri t) => t switch
        {
            HisobTuri.Balka => "Балка ҳисоби",
            HisobTuri.Plita => "Плита ҳисоби",
            HisobTuri.Devor => "Девор ҳисоби",
            _ => "Фундамент ҳисоби"
        };

        /// <summary>
        /// Gives help text naming the element parameters each calculation reads forces from; as
        /// with Title, any other value gets the foundation text.
        /// </summary>
        private static string Note(HisobTuri t) => t switch
        {
            HisobTuri.Balka =>
                "Кучлар: PELRAREL_BEAM_M_SPAN_KNM, PELRAREL_BEAM_M_SUPPORT_KNM, PELRAREL_BEAM_Q_KN " +
                "тўлдирилган бўлса — шулар олинади. Бўлмаса юк Revit'нинг балкага қўйилган чизиқли ва нуқтали юкларидан " +
                "(доимий/вақтинча/қор × γf), хусусий оғирликдан ва PELRAREL_BEAM_LOAD_KN_M (қўшимча ҳисобий юк, масалан " +
                "плитадан) дан йиғилади ва танланган схема бўйича M, Q топилади.",
            HisobTuri.Plita =>
                "Кучлар (1 м энига): PELRAREL_SLAB_MX/MY_BOTTOM_KNM_M — пролёт, PELRAREL_SLAB_MX/MY_TOP_KNM_M — таянч " +
                "(колонна устида). Ёки тайёр талаб (масалан ЛИРА'дан): PELRAREL_AS_X/Y_BOTTOM/TOP_MM2_M. " +
                "Каттаси олинади, минимал арматура текширилади.",
            HisobTuri.Devor =>
                "Кучлар (1 м узунликка): PELRAREL_WALL_N_KN_M (сиқилиш, мусбат), PELRAREL_WALL_M_KNM_M (текисликдан " +
                "ташқари момент), ихтиёрий PELRAREL_WALL_L0_M. Ёки тайёр талаб: PELRAREL_WALL_AS_VERT/HOR_MM2_M (ҳар юзага). " +
                "Номарказий сиқилиш, эгилувчанлик ва минимал μ ҳисобга олинади.",
            _ =>
                "Алоҳида фундамент: PELRAREL_FND_N_KN, PELRAREL_FND_MX/MY_KNM; бўш бўлса — устидаги колоннанинг " +
                "PELRAREL_N/MX/MY_DESIGN параметрлари. Тасмасимон: PELRAREL_FND_N_KN_M ёки устидаги деворнинг " +
                "PELRAREL_WALL_N_KN_M. Фундамент плитаси — плита каби (моментлар/As). Грунт: PELRAREL_SOIL_R_KPA ёки шу " +
                "ердаги қиймат. Текширилади: грунт босими, эгилиш, тешиб ўтиш."
        };

        // ── контроллар ─────────────────────────────────────────────
        private readonly ComboBox _concrete = Combo("B15", "B20", "B25", "B30", "B35", "B40", "B45", "B50");
        /// <summary>
        /// With DropDownList, Text always equals a listed item, so these lists are the only class
        /// names Save can store.
        /// </summary>
        private readonly ComboBox _rebar = Combo("A240", "A300", "A400", "A500", "A600");
        private readonly ComboBox _stirrup = Combo("A240", "A300", "A400", "A500");
        /// <summary>
        /// The order matters, because Save stores the selected index 0–2 and not the text.
        /// </summary>
        private readonly ComboBox _scheme = Combo(
            "Эркин таянч (qL²/8)",
            "Узлуксиз, кўп пролётли (qL²/11)",
            "Икки учи қистирилган (qL²/24, qL²/12)");
        private readonly NumericUpDown _cover = Num(10, 100, 0);
        /// <summary>
        /// One input serves both bar and mesh diameter; LoadValues and Save pick the field by _t.
        /// </summary>
        private readonly NumericUpDown _bar = Num(6, 40, 0);
        private readonly NumericUpDown _sDia = Num(6, 16, 0);
        private readonly NumericUpDown _legs = Num(2, 6, 0);
        private readonly NumericUpDown _fDead = Num(1.0m, 2.0m, 2);
        private readonly NumericUpDown _fLive = Num(1.0m, 2.0m, 2);
        private readonly NumericUpDown _fSnow = Num(1.0m, 2.0m, 2);
        private readonly CheckBox _self = new CheckBox { Text = "Хусусий оғирликни қўшиш (25 кН/м³)", AutoSize = true };
        private readonly NumericUpDown _l0 = Num(0.5m, 3.0m, 2);
        private readonly NumericUpDown _soil = Num(50, 1000, 0);
        private readonly NumericUpDown _fAvg = Num(1.0m, 1.5m, 2);
        private readonly NumericUpDown _depth = Num(0.3m, 10.0m, 2);
        private readonly CheckBox _write = new CheckBox { Text = "Натижани элементнинг PELRAREL_HISOB_NATIJA параметрига ёзиш", AutoSize = true };

        /// <summary>
        /// Places one row at the current RowCount and then increments it, so calls must be made in
        /// display order. With an empty label the control starts in column 0 and spans both
        /// columns, as the tick boxes do.
        /// </summary>
        private static void Row(TableLayoutPanel g, string label, Control c)
        {
            c.Margin = new Padding(3, 4, 3, 4);
            if (!string.IsNullOrEmpty(label))
                g.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 7, 12, 3) }, 0, g.RowCount);
            g.Controls.Add(c, string.IsNullOrEmpty(label) ? 0 : 1, g.RowCount);
            if (string.IsNullOrEmpty(label))
                g.SetColumnSpan(c, 2);
            g.RowCount++;
        }

        private static ComboBox Combo(params string[] items)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            c.Items.AddRange(items);
            return c;
        }

        /// <summary>
        /// Whole-number inputs step by 1 and inputs with decimals by 0.05, e.g. γf 1.15 steps to
        /// 1.20.
        /// </summary>
        private static NumericUpDown Num(decimal min, decimal max, int dec)
            => new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = dec,
                Increment = dec > 0 ? 0.05m : 1m,
                Width = 100
            };

        /// <summary>
        /// A missing or null value selects the first item, e.g. "B60" shows as B15 and is saved as
        /// B15 on OK.
        /// </summary>
        private static void Pick(ComboBox c, string v)
        {
            int i = c.Items.IndexOf(v ?? string.Empty);
            c.SelectedIndex = i >= 0 ? i : 0;
        }

        /// <summary>
        /// Clamps into the input's range, e.g. a cover of 5 mm shows as 10 and is saved back as 10;
        /// converting NaN or an infinite double to decimal throws OverflowException.
        /// </summary>
        private static void Set(NumericUpDown n, double v)
        {
            decimal d = (decimal)v;
            n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, d));
        }

        private void LoadValues()
        {
            var s = Settings;
            Pick(_concrete, s.ConcreteClass);
            Pick(_rebar, s.RebarClass);
            Pick(_stirrup, s.StirrupClass);
            // The stored scheme index is clamped to 0..2, e.g. 5 becomes 2 and -1 becomes 0.
            _scheme.SelectedIndex = Math.Max(0, Math.Min(2, s.BeamScheme));
            Set(_cover, s.CoverMm);
            Set(_bar, _t == HisobTuri.Balka ? s.BarDiameterMm : s.MeshDiameterMm);
            Set(_sDia, s.StirrupDiameterMm);
            Set(_legs, s.StirrupLegs);
            Set(_fDead, s.FactorDead);
            Set(_fLive, s.FactorLive);
            Set(_fSnow, s.FactorSnow);
            _self.Checked = s.SelfWeight;
            Set(_l0, s.WallL0Factor);
            Set(_soil, s.SoilRKPa);
            Set(_fAvg, s.LoadFactorAverage);
            Set(_depth, s.FoundationDepthM);
            _write.Checked = s.WriteResult;
        }

        /// <summary>
        /// Writes back every input, including those hidden for this type, which hold whatever
        /// LoadValues put in them.
        /// </summary>
        private void Save()
        {
            var s = Settings;
            s.ConcreteClass = _concrete.Text;
            s.RebarClass = _rebar.Text;
            s.StirrupClass = _stirrup.Text;
            s.BeamScheme = _scheme.SelectedIndex;
            s.CoverMm = (double)_cover.Value;
            // Only the diameter field for the current type is overwritten; the other keeps its
            // stored value.
            if (_t == HisobTuri.Balka) s.BarDiameterMm = (double)_bar.Value;
            else s.MeshDiameterMm = (double)_bar.Value;
            s.StirrupDiameterMm = (double)_sDia.Value;
            s.StirrupLegs = (int)_legs.Value;
            s.FactorDead = (double)_fDead.Value;
            s.FactorLive = (double)_fLive.Value;
            s.FactorSnow = (double)_fSnow.Value;
            s.SelfWeight = _self.Checked;
            s.WallL0Factor = (double)_l0.Value;
            s.SoilRKPa = (double)_soil.Value;
            s.LoadFactorAverage = (double)_fAvg.Value;
            s.FoundationDepthM = (double)_depth.Value;
            s.WriteResult = _write.Checked;
        }
    }
}
