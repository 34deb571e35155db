/*
 * Shows a WinForms dialog that collects wall panel layout options. The controls are filled from a
 * default SendvichSettings whose Layout is replaced by fixedLayout when one is given. The controls
 * sit in two-column groups: each label is followed by its input, and empty labels pad checkbox
 * rows. A hint shows the catalogue support span for the panel thickness. The confirm callback
 * reads every control back into a new settings object.
 */
using System.Windows.Forms;
using PelraRel.Core;
using PelraRel.Core.UI;

namespace PelraRel._09_Arxitektura.SendvichPanel
{
    /// <summary>
    /// Девор панеллари раскладкаси созламалари. Тугма йўналишни белгиласа (fixedLayout), у
    /// сўралмайди; Settings фақат OK да тўлади.
    /// </summary>
    public sealed class SendvichForm : PelrarelForm
    {
        /// <summary>
        /// W sets the width of the groups and hints, and the form itself is 20 wider.
        /// </summary>
        private const int W = 500;
        private readonly RadioButton _horizontal, _vertical;
        private readonly TextBox _module, _maxLen, _gap, _bays, _prefix;
        private readonly CheckBox _grids, _fromEnd, _merge, _redo, _schedule, _show, _tag;
        private readonly RalCombo _ral;

        public SendvichSettings Settings { get; private set; }

        public SendvichForm(string info, double thickMm, SpLayout? fixedLayout)
        {
            // d supplies only the initial control values; the result is built separately when the
            // user confirms.
            var d = new SendvichSettings { Layout = fixedLayout ?? SpLayout.Horizontal };
            var root = UiKit.SetupForm(this, "PelraRel — Сэндвич панел раскладкаси", W + 20);
            root.Controls.Add(UiKit.Hint(info, W));

            var g = UiKit.Group(root, "Раскладка", 2, W);
            g.Controls.Add(_horizontal = new RadioButton { Text = "Горизонтал (панеллар ётиқ)", AutoSize = true, Checked = d.Layout == SpLayout.Horizontal });
            g.Controls.Add(_vertical = new RadioButton { Text = "Вертикал (панеллар тик)", AutoSize = true, Checked = d.Layout == SpLayout.Vertical });
            // When a layout is fixed, both radios are disabled while the matching one is already
            // checked. The value read on confirm therefore always equals fixedLayout.
            _horizontal.Enabled = _vertical.Enabled = fixedLayout == null;
            g.Controls.Add(UiKit.Lbl("Панел эни (модул), мм:"));
            g.Controls.Add(_module = UiKit.Num(d.ModuleMm.ToString(), 80));
            g.Controls.Add(UiKit.Lbl("Энг катта узунлик, мм:"));
            g.Controls.Add(_maxLen = UiKit.Num(d.MaxLengthMm.ToString(), 80));
            g.Controls.Add(UiKit.Lbl("Чок, мм:"));
            g.Controls.Add(_gap = UiKit.Num(d.GapMm.ToString(), 80));
            g.Controls.Add(_grids = UiKit.Chk("Тик чоклар грид ўқларида; панел оралиқлари:", d.JointsAtGrids));
            g.Controls.Add(_bays = UiKit.Num(d.BaysPerPanel.ToString(), 80));
            g.Controls.Add(_fromEnd = UiKit.Chk("Тик панеллар девор охиридан", d.StartFromEnd));
            // This empty label fills the second column, so the next checkbox starts a new row.
            g.Controls.Add(new Label());
            // MaxSupportSpanMm takes the last catalogue row whose thickness is at most thickMm +
            // 0.5. For example, 140 mm falls on the 120 row and gives 4500 mm, and anything under
            // 50 mm gives 3000 mm.
            var hint = UiKit.Hint("Панел қалинлиги " + System.Math.Round(thickMm) + " мм: таянчлар орасидаги энг катта масофа " + SpCatalog.MaxSupportSpanMm(thickMm) + " мм (каталог).", W - 20);
            g.Controls.Add(hint); g.SetColumnSpan(hint, 2);

            var m = UiKit.Group(root, "Марка, ранг ва натижа", 2, W);
            m.Controls.Add(UiKit.Lbl("Марка префикси:"));
            m.Controls.Add(_prefix = UiKit.Txt(d.Prefix, 80));
            m.Controls.Add(UiKit.Lbl("Ранг (RAL):"));
            m.Controls.Add(_ral = new RalCombo(true) { Width = 260 });
            m.Controls.Add(_merge = UiKit.Chk("Девор қатламларини битта панелга бирлаштириш", d.MergeLayers));
            m.Controls.Add(new Label());
            m.Controls.Add(_redo = UiKit.Chk("Parts бор деворни қайта бўлиш", d.Redo));
            m.Controls.Add(new Label());
            m.Controls.Add(_schedule = UiKit.Chk("Ведомость ва спецификация", d.CreateSchedule));
            m.Controls.Add(new Label());
            m.Controls.Add(_show = UiKit.Chk("Фасадларда панелларни кўрсатиш", d.ShowPartsInView));
            m.Controls.Add(new Label());
            m.Controls.Add(_tag = UiKit.Chk("Актив фасадда маркалар", d.TagInView));

            // The callback replaces Settings with a fresh object and sets all fourteen of its
            // properties from the controls, so nothing is kept from an earlier run.
            UiKit.Buttons(this, root, "Бўлиш", () =>
            {
                Settings = new SendvichSettings
                {
                    Layout = _vertical.Checked ? SpLayout.Vertical : SpLayout.Horizontal,
                    ModuleMm = UiKit.ReadDouble(_module, "Панел эни", 100),
                    MaxLengthMm = UiKit.ReadDouble(_maxLen, "Энг катта узунлик", 500),
                    GapMm = UiKit.ReadDouble(_gap, "Чок", 0),
                    JointsAtGrids = _grids.Checked,
                    BaysPerPanel = UiKit.ReadInt(_bays, "Панел оралиқлари", 1),
                    StartFromEnd = _fromEnd.Checked,
                    Prefix = _prefix.Text.Trim(),
                    BaseRal = _ral.Value,
                    MergeLayers = _merge.Checked,
                    Redo = _redo.Checked,
                    CreateSchedule = _schedule.Checked,
                    ShowPartsInView = _show.Checked,
                    TagInView = _tag.Checked,
                };
                return true;
            }, W);
        }
    }
}
