/*
 * Builds a two-column dialog for foundation or slab reinforcement settings and writes the user's
 * choices into a private copy of the settings. Each control helper adds its control to a group and
 * registers a deferred setter in _apply. Nothing reaches the copy until Apply runs those setters
 * in order and then checks that each enabled mesh has bar types and that something is turned on.
 * Slab mode changes the titles and one label, and it leaves out the side-mesh and dowel groups.
 * The section preview is drawn from the settings at construction and again after each Apply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core;
using PelraRel.Core.UI;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash
{
    /// <summary>
    /// Фундамент/плита арматуралаш созламалари: пастки ва юқори тўрлар, ҳимоя қатламлари,
    /// П-скобалар, қўшимчалар, уланиш, (фундаментда) ён сетка ва выпусклар. OK босилганда Settings
    /// формадаги қийматлар билан қайтади.
    /// </summary>
    public class FundamentArmaturaForm : PelrarelForm
    {
        /// <summary>Set by the command while the form is open: runs the LIRA exchange and returns its summary, or null.</summary>
        public static Func<IWin32Window, string> LiraHook;

        /// <summary>
        /// Bar types in one fixed order, shared by every bar combo box.
        /// </summary>
        private readonly List<RebarBarType> _bars;
        private readonly FundamentArmaturaSettings _s;
        /// <summary>
        /// Deferred setters, one per control, which copy control values into _s when Apply runs.
        /// </summary>
        private readonly List<Action> _apply = new List<Action>();
        private readonly FundamentPreviewControl _preview;

        /// <summary>
        /// Returns the edited copy, not the object passed to the constructor.
        /// </summary>
        public FundamentArmaturaSettings Settings => _s;

        public FundamentArmaturaForm(List<RebarBarType> barTypes, FundamentArmaturaSettings settings, string info, bool slabMode, int concrete)
        {
            // Sorts once by the rank that BarComboFilter gives each name, then by diameter, so
            // every combo box lists the types the same way.
            _bars = barTypes.OrderBy(b => BarComboFilter.ClassRank(b.Name)).ThenBy(b => b.BarNominalDiameter).ToList();
            // The form works on a clone, so the caller's settings object is never written to here.
            _s = settings.Clone();
            var root = UiKit.SetupForm(this, slabMode ? "PelraRel — Плита арматуралаш" : "PelraRel — Фундамент арматуралаш", 980);
            // The concrete class is appended only when positive. For example, 25 adds "Бетон:
            // B25".
            root.Controls.Add(UiKit.Hint(info + (concrete > 0 ? "   Бетон: B" + concrete : string.Empty), 960));
            var cols = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, Margin = new Padding(0) };
            var left = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
            var right = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
            cols.Controls.Add(left); cols.Controls.Add(right);
            root.Controls.Add(cols);

            Tor(left, "Пастки тўр", _s.Bottom);
            Tor(left, "Юқори тўр", _s.Top);
            var cov = UiKit.Group(left, "Ҳимоя қатлами, мм", 6, 470);
            Num(cov, "паст", _s.BottomCoverMm, 0, v => _s.BottomCoverMm = v);
            Num(cov, "юқори", _s.TopCoverMm, 0, v => _s.TopCoverMm = v);
            Num(cov, "ён", _s.SideCoverMm, 0, v => _s.SideCoverMm = v);

            var sk = UiKit.Group(left, "П-скобалар (четлар)", 4, 470);
            Chk(sk, "ёқилган", _s.Skoba.Enabled, v => _s.Skoba.Enabled = v);
            Bar(sk, _s.Skoba.BarType, 12, v => _s.Skoba.BarType = v);
            Num(sk, "қадам", _s.Skoba.StepMm, 50, v => _s.Skoba.StepMm = v);
            Num(sk, "оёқ", _s.Skoba.LegLengthMm, 0, v => _s.Skoba.LegLengthMm = v);

            var sp = UiKit.Group(right, "Уланиш (нахлест)", 4, 470);
            Chk(sp, "узунларини улаш", _s.SpliceLongBars, v => _s.SpliceLongBars = v);
            Num(sp, "стержень, мм", _s.StockLengthMm, 1000, v => _s.StockLengthMm = v);
            Chk(sp, "меъёр бўйича", _s.LapByNorm, v => _s.LapByNorm = v);
            Num(sp, "ёки ×d", _s.LapFactor, 0, v => _s.LapFactor = v);
            Chk(sp, "разбежка", _s.Stagger, v => _s.Stagger = v);
            // The entered value is truncated to an integer, so 25.7 is stored as 25.
            Num(sp, "бетон B (0 — авто)", _s.ConcreteClass, 0, v => _s.ConcreteClass = (int)v);

            var ex = UiKit.Group(right, "Қўшимча", 4, 470);
            Chk(ex, FoundationSlabText(slabMode, "колонна остида", "колонна устида"), _s.ColumnTopBars, v => _s.ColumnTopBars = v);
            Bar(ex, _s.ColumnTopBarType, 12, v => _s.ColumnTopBarType = v);
            Num(ex, "ярим узунлик", _s.ColumnTopHalfMm, 100, v => _s.ColumnTopHalfMm = v);
            Chk(ex, "пролёт ўртаси", _s.MidspanBottomBars, v => _s.MidspanBottomBars = v);
            Bar(ex, _s.MidspanBottomBarType, 12, v => _s.MidspanBottomBarType = v);
            // Only 4 is kept. Any other value becomes 3, so 5 gives 3, and 4.9 truncates to 4 and
            // stays 4.
            Num(ex, "пролёт / (3 ёки 4)", _s.MidspanSpanDivider, 3, v => _s.MidspanSpanDivider = (int)v == 4 ? 4 : 3);
            Chk(ex, "лягушка", _s.SpatialFrame, v => _s.SpatialFrame = v);
            Bar(ex, _s.FrameBarType, 10, v => _s.FrameBarType = v);
            Num(ex, "қадам", _s.FrameStepMm, 200, v => _s.FrameStepMm = v);
            var kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
            kind.Items.AddRange(new object[] { "лягушка", "тик каркас" });
            // The enum's numeric value is used directly as the list index, so the item order above
            // must match the FundamentFrameKind values.
            kind.SelectedIndex = (int)_s.FrameKind;
            ex.Controls.Add(UiKit.Lbl("тури")); ex.Controls.Add(kind);
            _apply.Add(() => _s.FrameKind = (FundamentFrameKind)kind.SelectedIndex);
            Chk(ex, "шпилька", _s.SlabShpilka, v => _s.SlabShpilka = v);
            Bar(ex, _s.SlabShpilkaBarType, 8, v => _s.SlabShpilkaBarType = v);
            Num(ex, "қадам", _s.SlabShpilkaStepMm, 100, v => _s.SlabShpilkaStepMm = v);
            Chk(ex, "фиксатор", _s.Fixator, v => _s.Fixator = v);
            Num(ex, "қадам", _s.FixatorStepMm, 200, v => _s.FixatorStepMm = v);

            // The side mesh and column dowel groups exist only in foundation mode. Their settings
            // keep their cloned values in slab mode.
            if (!slabMode)
            {
                var ys = UiKit.Group(right, "Ён сетка (подколонник / девор)", 4, 470);
                Chk(ys, "ёқилган", _s.YonSetka.Enabled, v => _s.YonSetka.Enabled = v);
                Num(ys, "ҳимоя", _s.YonSetka.CoverMm, 0, v => _s.YonSetka.CoverMm = v);
                Bar(ys, _s.YonSetka.BarTypeV, 10, v => _s.YonSetka.BarTypeV = v);
                Num(ys, "вертикал қадам", _s.YonSetka.StepVMm, 50, v => _s.YonSetka.StepVMm = v);
                Bar(ys, _s.YonSetka.BarTypeH, 10, v => _s.YonSetka.BarTypeH = v);
                Num(ys, "горизонтал қадам", _s.YonSetka.StepHMm, 50, v => _s.YonSetka.StepHMm = v);
                Chk(ys, "шпилька", _s.YonSetka.Shpilka, v => _s.YonSetka.Shpilka = v);
                Bar(ys, _s.YonSetka.ShpilkaBarType, 8, v => _s.YonSetka.ShpilkaBarType = v);

                var vp = UiKit.Group(right, "Колонна выпуски", 4, 470);
                Chk(vp, "ёқилган", _s.Vipusk.Enabled, v => _s.Vipusk.Enabled = v);
                Bar(vp, _s.Vipusk.BarType, 16, v => _s.Vipusk.BarType = v);
                Num(vp, "қадам", _s.Vipusk.SpacingMm, 50, v => _s.Vipusk.SpacingMm = v);
                Num(vp, "чиқиш", _s.Vipusk.LengthMm, 0, v => _s.Vipusk.LengthMm = v);
                Chk(vp, "хомут", _s.Vipusk.Homut, v => _s.Vipusk.Homut = v);
                Bar(vp, _s.Vipusk.HomutBarType, 8, v => _s.Vipusk.HomutBarType = v);
            }

            var opt = UiKit.Group(right, "Натижа", 2, 470);
            Chk(opt, "бир хил стерженларни набор қилиш", _s.GroupIntoSets, v => _s.GroupIntoSets = v);
            Chk(opt, "КЖ листи", _s.CreateSheet, v => _s.CreateSheet = v);
            // The hook is read once, while the form is built. If it is set later, no button
            // appears.
            if (LiraHook != null)
            {
                var lira = new Button { Text = "ЛИРА натижаси…", AutoSize = true };
                var lbl = UiKit.Hint(string.Empty, 300);
                // A null summary leaves the label's previous text in place.
                lira.Click += (o, e) => { string msg = LiraHook(this); if (msg != null) lbl.Text = msg; };
                opt.Controls.Add(lira); opt.Controls.Add(lbl);
            }

            _preview = new FundamentPreviewControl { Width = 470, Height = 200, Caption = slabMode ? "Плита кесими" : "Фундамент кесими" };
            right.Controls.Add(_preview);
            // Apply is handed over as the callback for the main button.
            UiKit.Buttons(this, root, "Арматуралаш", Apply, 960);
            BarComboFilter.AttachOnShown(this);
            // The preview first shows the incoming settings. Control edits do not redraw it until
            // Apply has copied them into _s.
            UpdatePreview();
        }

        /// <summary>
        /// Picks the floor-slab wording in slab mode and the foundation wording otherwise.
        /// </summary>
        private static string FoundationSlabText(bool slab, string foundation, string floor) => slab ? floor : foundation;

        /// <summary>
        /// Redraws the preview at the given section width and thickness in millimetres. The other
        /// preview values are left as they are.
        /// </summary>
        public void SetPreviewSize(double widthMm, double thicknessMm)
        {
            _preview.WidthMm = widthMm;
            _preview.ThicknessMm = thicknessMm;
            _preview.Invalidate();
        }

        private void UpdatePreview()
        {
            // Copies the mesh, cover, P-bar and column-extra values the preview draws, then
            // invalidates it so it repaints.
            _preview.ShowBottom = _s.Bottom.Enabled; _preview.ShowTop = _s.Top.Enabled;
            _preview.BottomBend = _s.Bottom.BendEnds; _preview.TopBend = _s.Top.BendEnds;
            _preview.Skoba = _s.Skoba.Enabled; _preview.ColumnTop = _s.ColumnTopBars;
            _preview.BottomStepMm = _s.Bottom.StepXMm; _preview.TopStepMm = _s.Top.StepXMm;
            _preview.BottomBendMm = _s.Bottom.BendLengthMm; _preview.TopBendMm = _s.Top.BendLengthMm;
            _preview.CoverBottomMm = _s.BottomCoverMm; _preview.CoverTopMm = _s.TopCoverMm; _preview.CoverSideMm = _s.SideCoverMm;
            _preview.SkobaLegMm = _s.Skoba.LegLengthMm;
            _preview.Invalidate();
        }

        private bool Apply()
        {
            // Setters run in the order their controls were created. If one throws, the setters
            // before it have already written to _s.
            foreach (Action a in _apply) a();
            // A mesh that is on needs both bar types.
            foreach (var t in new[] { _s.Bottom, _s.Top })
                if (t.Enabled && (t.BarTypeX == null || t.BarTypeY == null)) throw new FormatException("Тўр учун арматура турини танланг.");
            // At least one of the bottom mesh, the top mesh or the P-bars must be on. The column
            // extras, frames and pins alone are not enough.
            if (!_s.Bottom.Enabled && !_s.Top.Enabled && !_s.Skoba.Enabled) throw new FormatException("Камида битта тўр ёки П-скоба ёқилган бўлиши керак.");
            // Refreshes the preview so it shows the values just applied.
            UpdatePreview();
            return true;
        }

        /// <summary>
        /// The setters capture the mesh object t itself, so they write into _s.Bottom or _s.Top of
        /// the clone.
        /// </summary>
        private void Tor(Control parent, string title, FundamentTorSettings t)
        {
            var g = UiKit.Group(parent, title, 4, 470);
            Chk(g, "ёқилган", t.Enabled, v => t.Enabled = v);
            Chk(g, "учларини букиш", t.BendEnds, v => t.BendEnds = v);
            Bar(g, t.BarTypeX, 12, v => t.BarTypeX = v);
            Num(g, "X қадам", t.StepXMm, 50, v => t.StepXMm = v);
            Bar(g, t.BarTypeY, 12, v => t.BarTypeY = v);
            Num(g, "Y қадам", t.StepYMm, 50, v => t.StepYMm = v);
            Num(g, "букиш, мм", t.BendLengthMm, 0, v => t.BendLengthMm = v);
        }

        private void Chk(TableLayoutPanel g, string text, bool value, Action<bool> set)
        {
            var c = UiKit.Chk(text, value);
            g.Controls.Add(c);
            // The check box spans two cells, the width that a label and its box take in Num.
            g.SetColumnSpan(c, 2);
            _apply.Add(() => set(c.Checked));
        }

        private void Num(TableLayoutPanel g, string text, double value, double min, Action<double> set)
        {
            // Shows at most two decimals with a point whatever the system culture, so 12.345
            // appears as "12.35" and 50 as "50".
            var box = UiKit.Num(value.ToString("0.##", CultureInfo.InvariantCulture), 70);
            g.Controls.Add(UiKit.Lbl(text)); g.Controls.Add(box);
            // The label text and the lower bound min are passed to ReadDouble together with the
            // box.
            _apply.Add(() => set(UiKit.ReadDouble(box, text, min)));
        }

        /// <summary>A bar type list: the stored type, else the first of the default diameter, else none.</summary>
        private void Bar(TableLayoutPanel g, RebarBarType selected, double defMm, Action<RebarBarType> set)
        {
            var cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, DisplayMember = "Name" };
            foreach (RebarBarType b in _bars) cmb.Items.Add(b);
            // Matches the stored type by element Id, so a different RebarBarType object for the
            // same type still finds its entry.
            int idx = selected != null ? _bars.FindIndex(b => b.Id == selected.Id) : -1;
            // BarNominalDiameter is in feet. Times 304.8 it is millimetres, for example 0.03937 ft
            // × 304.8 ≈ 12.0, which must be within 0.6 of defMm.
            if (idx < 0) idx = _bars.FindIndex(b => Math.Abs(b.BarNominalDiameter * 304.8 - defMm) < 0.6);
            // With an empty list the index stays −1, so nothing is selected.
            if (idx < 0 && _bars.Count > 0) idx = 0;
            cmb.SelectedIndex = idx;
            g.Controls.Add(cmb);
            g.SetColumnSpan(cmb, 2);
            // With no selection the setter receives null. For an enabled mesh, Apply then rejects
            // the form.
            _apply.Add(() => set(cmb.SelectedItem as RebarBarType));
        }
    }
}
