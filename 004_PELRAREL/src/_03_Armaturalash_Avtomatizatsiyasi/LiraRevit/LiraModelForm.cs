/*
 * Lets the user pick a LIRA .lir file, parses it with LirFile.Read and LiraModelAnalyzer.Analyze
 * into a LiraModelPlan, and shows a text summary of what was found. The same successful read
 * refills the storey list from the plan's levels and enables the create button. Accept then copies
 * the checkboxes and combo choices into Options, Reinforce, StoreyM and ReinforceFoundation and
 * closes with DialogResult.OK. The Revit document is used only to list family symbols for the
 * column and beam combos. Callers should read Plan and the option properties only after an OK
 * result.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core.UI;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit
{
    // ЛИРА-САПР .lir файлини танлаш + параметрлар + старт контроли.
    public sealed class LiraModelForm : PelrarelForm
    {
        /// <summary>
        /// Queried by Combo while the UI is built, so it must be assigned before BuildUi runs.
        /// </summary>
        private readonly Document _doc;
        private TextBox _txtFile, _txtInfo;
        private CheckBox _cLevels, _cCols, _cBeams, _cSlabs, _cWalls, _cFnd, _cRebar;
        private CheckBox _cRebarFnd;
        private ComboBox _cmbStorey;
        public LiraModelPlan Plan { get; private set; }
        public LiraModelOptions Options { get; private set; }
        /// <summary>
        /// Read from the text box on each access and trimmed, so it reflects the current text
        /// rather than the path last passed to Read.
        /// </summary>
        public string FilePath { get { return _txtFile.Text.Trim(); } }
        /// <summary>
        /// Stays NaN when the first storey entry is chosen, because that entry is a plain string
        /// rather than a StoreyItem.
        /// </summary>
        public double StoreyM { get; private set; } = double.NaN;
        // Тўлиқ занжир: яратилган элементларни ЛИРА натижасига қараб арматуралаш.
        public bool Reinforce { get; private set; }
        public bool ReinforceFoundation { get; private set; }
        private ComboBox _cmbCol, _cmbBeam;
        private Button _ok;

        public LiraModelForm(Document doc)
        {
            // Assigned first because BuildUi calls Combo, which collects family symbols from this
            // document.
            _doc = doc;
            Text = "PelraRel — LIRA модели → Revit";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9f);
            Size = new Size(760, 640);
            MinimumSize = new Size(640, 520);
            BuildUi();
        }

        private void BuildUi()
        {
            // Four rows: file picker, options group, summary box taking all remaining height (the
            // 100 percent row), and the button bar.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(10) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            // Файл
            var fileRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, AutoSize = true };
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fileRow.Controls.Add(new Label { Text = "LIRA файли (*.lir):", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 6, 0) }, 0, 0);
            _txtFile = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 6, 3) };
            fileRow.Controls.Add(_txtFile, 1, 0);
            var browse = new Button { Text = "…", Width = 34, Height = 26 };
            browse.Click += (s, e) =>
            {
                // Choosing a file reads it at once, so the «Ўқиш» button is only needed after
                // typing or editing the path by hand.
                using (var o = new OpenFileDialog { Filter = "ЛИРА-САПР модели (*.lir)|*.lir|Барча файллар|*.*" })
                    if (o.ShowDialog(this) == DialogResult.OK) { _txtFile.Text = o.FileName; Read(); }
            };
            fileRow.Controls.Add(browse, 2, 0);
            var rd = new Button { Text = "Ўқиш", Width = 90, Height = 26 };
            rd.Click += (s, e) => Read();
            fileRow.Controls.Add(rd, 3, 0);
            root.Controls.Add(fileRow, 0, 0);

            // Параметрлар
            var grp = new GroupBox { Text = "Яратиладиган элементлар", Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(8) };
            var g = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true };
            for (int i = 0; i < 3; i++) g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            // Every box made by Chk starts checked, so all element kinds are created unless the
            // user opts out.
            _cLevels = Chk("Сатҳлар (уровни)"); _cCols = Chk("Колонналар"); _cBeams = Chk("Балкалар / ригеллар");
            _cSlabs = Chk("Плиталар (перекрытия)"); _cWalls = Chk("Деворлар / диафрагмалар"); _cFnd = Chk("Фундамент плитаси");
            g.Controls.Add(_cLevels, 0, 0); g.Controls.Add(_cCols, 1, 0); g.Controls.Add(_cBeams, 2, 0);
            g.Controls.Add(_cSlabs, 0, 1); g.Controls.Add(_cWalls, 1, 1); g.Controls.Add(_cFnd, 2, 1);
            // БОСҚИЧ 2 — арматуралаш (элементлар пайдо бўлганидан кейин)
            _cRebar = Chk("2-босқич: кейин арматуралаш (ЛИРА конструктив арматураси + СП 63 минимал)");
            g.Controls.Add(_cRebar, 0, 4); g.SetColumnSpan(_cRebar, 3);
            g.Controls.Add(new Label { Text = "Арматуралаш қавати:", AutoSize = true, Margin = new Padding(3, 10, 3, 0) }, 0, 5);
            _cmbStorey = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(3, 6, 3, 3) };
            // Holds only the all-storeys entry until a successful Read rebuilds the list.
            _cmbStorey.Items.Add("<барча қаватлар>"); _cmbStorey.SelectedIndex = 0;
            g.Controls.Add(_cmbStorey, 1, 5);
            _cRebarFnd = new CheckBox { Text = "Фундаментни ҳам арматуралаш", Checked = false, AutoSize = true, Margin = new Padding(3, 8, 3, 4) };
            g.Controls.Add(_cRebarFnd, 2, 5);
            g.Controls.Add(new Label { Text = "Колонна оиласи:", AutoSize = true, Margin = new Padding(3, 10, 3, 0) }, 0, 2);
            _cmbCol = Combo(BuiltInCategory.OST_StructuralColumns);
            g.Controls.Add(_cmbCol, 1, 2); g.SetColumnSpan(_cmbCol, 2);
            g.Controls.Add(new Label { Text = "Балка оиласи:", AutoSize = true, Margin = new Padding(3, 10, 3, 0) }, 0, 3);
            _cmbBeam = Combo(BuiltInCategory.OST_StructuralFraming);
            g.Controls.Add(_cmbBeam, 1, 3); g.SetColumnSpan(_cmbBeam, 2);
            grp.Controls.Add(g);
            root.Controls.Add(grp, 0, 1);

            // Ахборот
            _txtInfo = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 9f), BackColor = SystemColors.Window,
                Text = "Файлни танланг ва «Ўқиш» тугмасини босинг.\r\n\r\n" +
                       "Тавсия: бўш (ёки шаблон) лойиҳада ишлатинг; конструктив колонна ва балка оилалари\r\n" +
                       "(b/h кесим параметрли бетон оилалар) олдиндан юкланган бўлсин — ҳар кесим учун «LIRA bxh» тури яратилади.",
            };
            root.Controls.Add(_txtInfo, 0, 2);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            var cancel = new Button { Text = "Бекор", Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
            // Stays disabled until Read succeeds, so Accept cannot run without a parsed plan.
            _ok = new Button { Text = "Яратиш", Width = 120, Height = 30, Enabled = false };
            _ok.Click += (s, e) => Accept();
            bar.Controls.Add(cancel); bar.Controls.Add(_ok);
            root.Controls.Add(bar, 0, 3);
            CancelButton = cancel;
        }

        private static CheckBox Chk(string text) { return new CheckBox { Text = text, Checked = true, AutoSize = true, Margin = new Padding(3, 4, 3, 4) }; }

        /// <summary>
        /// Builds a family picker whose first entry carries InvalidElementId as the automatic
        /// choice. The query keeps symbols for which SizeParams finds size parameters, keeps one
        /// symbol per family (the first in each GroupBy group), and drops steel families. It lists
        /// concrete families first, then orders by family name.
        /// </summary>
        private ComboBox Combo(BuiltInCategory cat)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(3, 6, 3, 3) };
            c.Items.Add(new Item { Id = ElementId.InvalidElementId, Text = "<автоматик — b/h параметрли бетон оила>" });
            foreach (var fs in new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).OfCategory(cat)
                     .Cast<FamilySymbol>()
                     .Where(x => LiraModelBuilder.SizeParams(x) != null).GroupBy(x => x.Family.Id).Select(g => g.First())
                     .Where(x => !LiraModelBuilder.IsSteelFamily(x)).OrderBy(x => LiraModelBuilder.IsConcreteFamily(x) ? 0 : 1).ThenBy(x => x.Family.Name))
                c.Items.Add(new Item { Id = fs.Id, Text = fs.Family.Name + " : " + fs.Name });
            c.SelectedIndex = 0;
            // When no family qualifies, the automatic entry is swapped for a warning text but
            // keeps InvalidElementId, so Accept passes the same id either way.
            if (c.Items.Count == 1) c.Items[0] = new Item { Id = ElementId.InvalidElementId, Text = "<b/h параметрли оила юкланмаган — аввал оилани юкланг>" };
            int w = c.Items.Cast<object>().Select(o => TextRenderer.MeasureText(o.ToString(), c.Font).Width).DefaultIfEmpty(0).Max();
            // Widens the drop-down to fit the longest entry plus 30 px of padding, never narrower
            // than 200 px.
            c.DropDownWidth = Math.Max(200, w + 30);
            return c;
        }

        private void Read()
        {
            var p = FilePath;
            // On a missing path only the message changes; Plan and the create button keep whatever
            // state an earlier read left.
            if (string.IsNullOrEmpty(p) || !File.Exists(p)) { _txtInfo.Text = "Файл топилмади."; return; }
            var oldCur = Cursor.Current; Cursor.Current = Cursors.WaitCursor;
            _ok.Enabled = false;
            // Refresh paints the message immediately, because the parse below blocks the UI
            // thread.
            _txtInfo.Text = "Ўқилмоқда… (катта моделда 10–60 сония)"; _txtInfo.Refresh();
            try
            {
                var t0 = DateTime.Now;
                var f = LirFile.Read(p);
                Plan = LiraModelAnalyzer.Analyze(f);
                _txtInfo.Text = Summary(f, Plan, (DateTime.Now - t0).TotalSeconds);
                _cmbStorey.Items.Clear();
                _cmbStorey.Items.Add("<барча қаватлар>");
                var ci = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
                // Makes one storey per pair of adjacent levels, so N levels give N−1 entries, each
                // labelled bottom … top with Z set to the bottom. For levels −3.0, 0.0, 3.3 this
                // gives "-3,000 … +0,000" (Z −3.0) and "+0,000 … +3,300" (Z 0.0); ru-RU supplies
                // the decimal comma.
                for (int i = 0; i + 1 < Plan.LevelsM.Count; i++)
                    _cmbStorey.Items.Add(new StoreyItem { Z = Plan.LevelsM[i],
                        Text = (Plan.LevelsM[i] >= 0 ? "+" : "") + Plan.LevelsM[i].ToString("0.000", ci) + " … " +
                               (Plan.LevelsM[i + 1] >= 0 ? "+" : "") + Plan.LevelsM[i + 1].ToString("0.000", ci) });
                // Preselects the first storey whose bottom is at or above −0.001, allowing a small
                // tolerance around zero. In the example above that is index 2 (Z 0.0). If every
                // storey is lower, index 0 (all storeys) stays selected.
                int pick = 0;
                for (int i = 1; i < _cmbStorey.Items.Count; i++)
                    if (((StoreyItem)_cmbStorey.Items[i]).Z >= -1e-3) { pick = i; break; }
                _cmbStorey.SelectedIndex = pick;
                _ok.Enabled = true;
            }
            catch (Exception ex) { Plan = null; _txtInfo.Text = "Файлни ўқиб бўлмади:\r\n" + ex.Message; }
            finally { Cursor.Current = oldCur; }
        }

        /// <summary>
        /// Z holds the storey's bottom value from Plan.LevelsM; ToString supplies the combo text.
        /// </summary>
        private sealed class StoreyItem { public double Z; public string Text; public override string ToString() { return Text; } }

        /// <summary>
        /// Builds the report: header with format version and read time, node, element and stiffness
        /// counts, all level elevations, then per-kind counts with their most common sizes and up
        /// to 30 skipped entries.
        /// </summary>
        private static string Summary(LirFile f, LiraModelPlan p, double sec)
        {
            var ci = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(f.Version + "   (" + sec.ToString("0.0", ci) + " с)");
            sb.AppendLine("Тугунлар: " + f.NodeCount.ToString("N0", ci) + "   ЧЭ: " + f.ElementCount.ToString("N0", ci) + "   бикрлик турлари: " + f.StiffnessNames.Count);
            sb.AppendLine();
            sb.AppendLine("Сатҳлар (" + p.LevelsM.Count + "): " + string.Join("; ", p.LevelsM.Select(z => (z >= 0 ? "+" : "") + z.ToString("0.000", ci))));
            sb.AppendLine("Колонналар: " + p.Columns.Count + Sizes(p.Columns));
            sb.AppendLine("Балкалар:   " + p.Beams.Count + Sizes(p.Beams));
            sb.AppendLine("Плиталар:   " + p.Slabs.Count + Thick(p.Slabs));
            sb.AppendLine("Деворлар:   " + p.Walls.Count + Thick(p.Walls));
            sb.AppendLine("Фундамент:  " + p.Foundations.Count + Thick(p.Foundations));
            if (p.Skipped.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Ўтказиб юборилди (ҳисоб учун ёрдамчи элементлар):");
                foreach (var s in p.Skipped.Take(30)) sb.AppendLine("  • " + s);
            }
            // Normalises line breaks for the multiline TextBox: an existing "\r\n" first becomes
            // "\r\r\n" and then returns to "\r\n", while a lone "\n" ends up as "\r\n".
            return sb.ToString().Replace("\n", "\r\n").Replace("\r\r", "\r");
        }
        private static string Sizes(System.Collections.Generic.List<LiraModelPlan.Member> m)
        {
            if (m.Count == 0) return "";
            // Groups members by B and H rounded to whole numbers and lists up to the eight most
            // frequent sizes with their counts, for example "(400x400×12, 300x600×5)".
            return "   (" + string.Join(", ", m.GroupBy(x => x.B.ToString("0") + "x" + x.H.ToString("0")).OrderByDescending(g => g.Count()).Take(8)
                .Select(g => g.Key + "×" + g.Count())) + ")";
        }
        private static string Thick(System.Collections.Generic.List<LiraModelPlan.Shell> m)
        {
            if (m.Count == 0) return "";
            // Same grouping by rounded thickness T, printed with an "мм" suffix, such as "(200
            // мм×40)".
            return "   (" + string.Join(", ", m.GroupBy(x => x.T.ToString("0")).OrderByDescending(g => g.Count()).Take(8)
                .Select(g => g.Key + " мм×" + g.Count())) + ")";
        }

        private void Accept()
        {
            // Guards against a call without a parsed plan; the button is normally disabled in that
            // case anyway.
            if (Plan == null) return;
            Options = new LiraModelOptions
            {
                Levels = _cLevels.Checked, Columns = _cCols.Checked, Beams = _cBeams.Checked,
                Slabs = _cSlabs.Checked, Walls = _cWalls.Checked, Foundations = _cFnd.Checked,
                ColumnSymbolId = ((Item)_cmbCol.SelectedItem).Id,
                BeamSymbolId = ((Item)_cmbBeam.SelectedItem).Id,
            };
            Reinforce = _cRebar.Checked;
            var si = _cmbStorey.SelectedItem as StoreyItem;
            // Only real storeys are StoreyItem, so choosing "<барча қаватлар>" gives NaN.
            StoreyM = si != null ? si.Z : double.NaN;
            ReinforceFoundation = _cRebarFnd.Checked;
            // Setting DialogResult before Close gives the caller OK and signals that the
            // properties above are filled.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Pairs an element id with its display text so the combo shows the text while Accept reads
        /// back the id.
        /// </summary>
        private sealed class Item { public ElementId Id; public string Text; public override string ToString() { return Text; } }
    }
}
