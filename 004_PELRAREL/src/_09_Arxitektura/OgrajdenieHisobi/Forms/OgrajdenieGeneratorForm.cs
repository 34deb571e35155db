/*
 * A modal WinForms dialog that collects the dimensions, offsets and four profile rows of a
 * straight railing. On confirmation it packs them into an OgrajdenieGeneratorSettings object
 * exposed through Settings. The constructor builds every control through the static Add helpers,
 * which place labels and inputs at fixed pixel positions inside group boxes. Changing either
 * indent recomputes the length field from the source length given to the constructor. On OK, each
 * profile size text is parsed with its selected shape kind. If any step throws, the message is
 * shown and the dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelraRel._09_Arxitektura.OgrajdenieHisobi.Models;
using PelraRel._09_Arxitektura.OgrajdenieHisobi.Services;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._09_Arxitektura.OgrajdenieHisobi.Forms
{
    public sealed class OgrajdenieGeneratorForm : PelrarelForm
    {
        private readonly NumericUpDown _length, _height, _step, _density, _midCount, _baseHeight, _offset, _indentStart, _indentEnd;
        public OgrajdenieGeneratorSettings Settings { get; private set; }
        /// <summary>
        /// Kept so that indent changes always subtract from the original length, not from the
        /// current value of the length field.
        /// </summary>
        private readonly double _sourceLengthMm;
        private readonly ComboBox _postKind, _handKind, _midKind, _baseKind;
        private readonly TextBox _postProfile, _postDesignation, _handProfile, _handDesignation, _midProfile, _midDesignation, _baseProfile, _baseDesignation;
        private readonly CheckBox _baseEnabled;

        public OgrajdenieGeneratorForm(double sourceLengthMm)
        {
            Text = "PelraRel — Ограждение генератор";
            StartPosition = FormStartPosition.CenterScreen;
            Width = 830; Height = 740; MinimumSize = new Size(830, 740);
            _sourceLengthMm = sourceLengthMm;
            Font = new Font("Segoe UI", 9F);

            var title = new Label { Left = 20, Top = 16, Width = 770, Height = 28, Text = "Тўғри ограждение: геометрия + спецификация параметрлари", Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
            Controls.Add(title);

            var geom = new GroupBox { Left = 20, Top = 54, Width = 770, Height = 138, Text = "Асосий ўлчамлар" };
            Controls.Add(geom);
            // The starting length is the rounded source length but at least 100, e.g. 57.4 gives
            // 100 and 2345.6 gives 2346.
            _length = AddNumeric(geom, "Узунлик, мм", 18, 32, 100, 100000, (decimal)Math.Max(100, Math.Round(sourceLengthMm)), 1);
            _height = AddNumeric(geom, "Баландлик, мм", 272, 32, 100, 10000, 900, 1);
            _step = AddNumeric(geom, "Стойка шаги, мм", 526, 32, 100, 10000, 1000, 1);
            _density = AddNumeric(geom, "Плотность, кг/м³", 18, 82, 1, 30000, 7850, 1);
            // Zero decimal places keep the count whole, so the (int) cast in OnOk drops nothing.
            _midCount = AddNumeric(geom, "Оралиқ ригель сони", 272, 82, 0, 10, 1, 0);
            _baseHeight = AddNumeric(geom, "База пастки отметкаси, мм", 526, 82, 0, 2000, 0, 1);

            var offsetBox = new GroupBox { Left = 20, Top = 200, Width = 770, Height = 74, Text = "Привязка (смещение)" };
            Controls.Add(offsetBox);
            // The range is symmetric because the sign picks the side: plus is left, minus is
            // right, per the label.
            _offset = AddNumeric(offsetBox, "Смещение, мм (+ чапга, − ўнгга)", 18, 34, -10000, 10000, 0, 0);
            _indentStart = AddNumeric(offsetBox, "Бошидан чекиниш, мм", 272, 34, 0, 100000, 0, 0);
            _indentEnd = AddNumeric(offsetBox, "Охиридан чекиниш, мм", 526, 34, 0, 100000, 0, 0);
            // Worked example: source 6000, start indent 250 and end indent 150 give 5600. The
            // result is clamped to the length field's 100..100000 range, so indents that add up to
            // more than the source length give 100. Any manual edit of the length is overwritten
            // whenever an indent changes.
            EventHandler syncLength = delegate {
                decimal v = (decimal)Math.Round(_sourceLengthMm) - _indentStart.Value - _indentEnd.Value;
                _length.Value = Math.Min(_length.Maximum, Math.Max(_length.Minimum, v));
            };
            _indentStart.ValueChanged += syncLength;
            _indentEnd.ValueChanged += syncLength;

            var profiles = new GroupBox { Left = 20, Top = 285, Width = 770, Height = 270, Text = "Профиллар" };
            Controls.Add(profiles);
            AddProfileHeaders(profiles);
            // Each row is a shape combo, a size text, a designation text and a row label. The
            // label sits 4 px lower than the row top to line up with the inputs, which
            // AddKindCombo and AddText shift up by 4.
            _postKind = AddKindCombo(profiles, 125, 58, ProfileShapeKind.SquareTube); _postProfile = AddText(profiles, 330, 58, "40x40x2"); _postDesignation = AddText(profiles, 545, 58, "ГОСТ 30245-2003", 150); AddRowLabel(profiles, "Стойка", 18, 62);
            _handKind = AddKindCombo(profiles, 125, 103, ProfileShapeKind.SquareTube); _handProfile = AddText(profiles, 330, 103, "40x40x2"); _handDesignation= AddText(profiles,545,103,"ГОСТ 30245-2003",150); AddRowLabel(profiles, "Поручень", 18, 107);
            _midKind = AddKindCombo(profiles, 125, 148, ProfileShapeKind.SquareTube); _midProfile = AddText(profiles, 330, 148, "30x30x2"); _midDesignation= AddText(profiles,545,148,"ГОСТ 30245-2003",150); AddRowLabel(profiles, "Ригель", 18, 152);
            _baseKind = AddKindCombo(profiles, 125, 193, ProfileShapeKind.SquareTube); _baseProfile = AddText(profiles, 330, 193, "40x40x2"); _baseDesignation= AddText(profiles,545,193,"ГОСТ 30245-2003",150); AddRowLabel(profiles, "База", 18, 197);
            // When unchecked, CreateBaseRail is false, but the base profile text is still parsed
            // in OnOk, so it must stay valid.
            _baseEnabled = new CheckBox { Left = 18, Top = 232, Width = 260, Text = "Пастки база профилини яратиш", Checked = true };
            profiles.Controls.Add(_baseEnabled);

            var help = new Label
            {
                Left = 20,
                Top = 566,
                Width = 770,
                Height = 74,
                Text = "Форматлар: круглая труба 40x2; квадрат труба 40x2 ёки 40x40x2; прямоугольная труба 50x30x2; сплошной круг 20; сплошной прямоугольник 50x10.\n" +
                       "Стойкалар икки учида ҳам қўйилади; фактик шаг берилган шагдан катта бўлмайди. ГОСТ майдонини фойдаланувчи ўзгартира олади.\n" +
                       "База пастки отметкаси 0 бўлса, база профили пастки қирраси траектория Z сатҳидан бошланади."
            };
            Controls.Add(help);

            var ok = new Button { Text = "Яратиш", Left = 590, Top = 648, Width = 90, Height = 32 };
            // The OK button has no DialogResult of its own, so Enter or a click runs OnOk, and the
            // form closes only after parsing succeeds.
            ok.Click += OnOk; Controls.Add(ok); AcceptButton = ok;
            // Cancel closes the dialog through its DialogResult without running OnOk, so Settings
            // is not assigned.
            var cancel = new Button { Text = "Бекор қилиш", Left = 690, Top = 648, Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
            Controls.Add(cancel); CancelButton = cancel;
        }
        private void OnOk(object sender, EventArgs e)
        {
            try {
                var parser = new ProfileParserService();
                // The object initializer runs to completion before Settings is assigned. A parse
                // exception in any of the four profiles therefore leaves Settings unchanged.
                Settings = new OgrajdenieGeneratorSettings {
                    LengthMm=(double)_length.Value, OffsetMm=(double)_offset.Value, StartIndentMm=(double)_indentStart.Value, EndIndentMm=(double)_indentEnd.Value, HeightMm=(double)_height.Value, PostStepMm=(double)_step.Value, DensityKgM3=(double)_density.Value,
                    MidRailCount=(int)_midCount.Value, CreateBaseRail=_baseEnabled.Checked, BaseRailHeightMm=(double)_baseHeight.Value,
                    PostProfile=parser.Parse(GetKind(_postKind), _postProfile.Text), HandrailProfile=parser.Parse(GetKind(_handKind), _handProfile.Text),
                    MidRailProfile=parser.Parse(GetKind(_midKind), _midProfile.Text), BaseRailProfile=parser.Parse(GetKind(_baseKind), _baseProfile.Text),
                    PostDesignation=_postDesignation.Text.Trim(), HandrailDesignation=_handDesignation.Text.Trim(),
                    MidRailDesignation=_midDesignation.Text.Trim(), BaseRailDesignation=_baseDesignation.Text.Trim()
                };
                // DialogResult is set before Close so that the caller of ShowDialog sees OK.
                DialogResult=DialogResult.OK; Close();
            } catch(Exception ex){ LMessageBox.Show(ex.Message,"PelraRel",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// Places the label to the left and the input 152 px to its right, with vertical offsets to
        /// line them up. Value is clamped because Minimum and Maximum are set first in the
        /// initializer, and NumericUpDown throws when Value falls outside that range.
        /// </summary>
        private static NumericUpDown AddNumeric(Control parent, string label, int left, int top, decimal min, decimal max, decimal value, int decimals)
        {
            var l = new Label { Left=left, Top=top-9, Width=150, Height=34, Text=label, TextAlign=ContentAlignment.MiddleLeft }; parent.Controls.Add(l);
            var n = new NumericUpDown { Left=left+152, Top=top-4, Width=86, Minimum=min, Maximum=max, Value=Math.Min(max,Math.Max(min,value)), DecimalPlaces=decimals, ThousandsSeparator=true}; parent.Controls.Add(n); return n;
        }
        private static void AddProfileHeaders(Control parent)
        {
            parent.Controls.Add(new Label { Left=125, Top=28, Width=190, Text="Форма" });
            parent.Controls.Add(new Label { Left=330, Top=28, Width=190, Text="Ўлчам" });
            parent.Controls.Add(new Label { Left=545, Top=28, Width=150, Text="ГОСТ" });
        }
        private static void AddRowLabel(Control parent,string text,int left,int top){ parent.Controls.Add(new Label{Left=left,Top=top,Width=95,Text=text}); }
        private static ComboBox AddKindCombo(Control parent,int left,int top,ProfileShapeKind selected){
            var c=new ComboBox{Left=left,Top=top-4,Width=190,DropDownStyle=ComboBoxStyle.DropDownList};
            // The item order must match the underlying values of ProfileShapeKind, because
            // SelectedIndex is set from (int)selected and GetKind casts the index back.
            c.Items.Add("Круглая труба"); c.Items.Add("Квадратная труба"); c.Items.Add("Прямоугольная труба"); c.Items.Add("Сплошной круг"); c.Items.Add("Сплошной прямоугольник"); c.SelectedIndex=(int)selected; parent.Controls.Add(c); return c;
        }
        /// <summary>
        /// The default width of 190 matches the size column, and the designation column passes 150.
        /// </summary>
        private static TextBox AddText(Control parent, int left, int top, string value, int width = 190) { var t = new TextBox { Left = left, Top = top - 4, Width = width, Text = value }; parent.Controls.Add(t); return t; }
        /// <summary>
        /// SelectedIndex is -1 when nothing is selected, and Math.Max maps that to 0, the first
        /// shape in the list.
        /// </summary>
        private static ProfileShapeKind GetKind(ComboBox combo) { return (ProfileShapeKind)Math.Max(0, combo.SelectedIndex); }
    }
}
