/*
 * Shows floor rows for rooms and stair floor cells in one editable grid, then writes the user's
 * edits back into the same PolRow and StairRow objects it was given. Room rows are added first and
 * stair rows after them, so grid row i maps to Rows[i] and grid row Rows.Count + i maps to
 * Stairs[i]. The apply and copy buttons both call Commit first; apply then closes with OK, and
 * copy puts the room rows on the clipboard as tab-separated text. The close button and Escape
 * return Cancel without calling Commit.
 */
using PelraRel.Core.Localization;
using PelraRel.Core.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Win = System.Windows.Forms;
namespace PelraRel._09_Arxitektura.PolEksplikatsiya;
/// <summary>Pol ekspliqatsiyasi formasi: xonalar va zinapoya pol qatorlarini ko‘rsatadi,
/// tahrirlarni qatorlarga yozadi (Commit) va jadvalni Excel uchun buferga nusxalaydi.</summary>
public sealed class PolForm : PelrarelForm
{
    /// <summary>
    /// Column order is fixed (0 level, 1 rooms, 2 type, 3 data, 4 plinth, 5 area), and Commit reads
    /// cells back by these same indices.
    /// </summary>
    private readonly Win.DataGridView _grid;
    public List<PolRow> Rows { get; private set; }
    public List<ZinapoyaPol.StairRow> Stairs { get; private set; }   // pol klетkalari (zinapoya)
    protected override bool PelrarelResizable => true;
    public PolForm(List<PolRow> rows, IEnumerable<string> notes, bool showLevel,
        List<ZinapoyaPol.StairRow> stairs = null)
    {
        Rows = rows;
        // A null stairs argument becomes an empty list, so the Count checks and loops further down
        // need no null test.
        Stairs = stairs ?? new List<ZinapoyaPol.StairRow>();
        Text = "PelraRel — Экспликация полов";
        StartPosition = Win.FormStartPosition.CenterParent;
        Font = new System.Drawing.Font("Segoe UI", 9f);
        Size = new System.Drawing.Size(940, 640);
        MinimumSize = new System.Drawing.Size(680, 400);
        _grid = new Win.DataGridView
        {
            Dock = Win.DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, BackgroundColor = System.Drawing.Color.White,
            AutoSizeColumnsMode = Win.DataGridViewAutoSizeColumnsMode.Fill,
            AutoSizeRowsMode = Win.DataGridViewAutoSizeRowsMode.AllCells
        };
        _grid.DefaultCellStyle.WrapMode = Win.DataGridViewTriState.True;
        // The level column is read-only and is shown only when showLevel is true, unless stair
        // rows later force it visible.
        _grid.Columns.Add(new Win.DataGridViewTextBoxColumn { HeaderText = "Қават", FillWeight = 12, ReadOnly = true, Visible = showLevel });
        _grid.Columns.Add(new Win.DataGridViewTextBoxColumn { HeaderText = "Хоналар", FillWeight = 20 });
        _grid.Columns.Add(new Win.DataGridViewTextBoxColumn { HeaderText = "Тип", FillWeight = 7 });
        _grid.Columns.Add(new Win.DataGridViewTextBoxColumn { HeaderText = "Пол элементлари (номи, қалинлиги, асос)", FillWeight = 55 });
        _grid.Columns.Add(new Win.DataGridViewTextBoxColumn { HeaderText = "Плинтус", FillWeight = 14 });
        _grid.Columns.Add(new Win.DataGridViewTextBoxColumn { HeaderText = "Майдон, м²", FillWeight = 11 });
        foreach (PolRow r in rows)
        {
            // Area is shown as text formatted by PolService.F; Commit parses that text back with
            // the ru-RU culture.
            int idx = _grid.Rows.Add(r.Level, r.Rooms, r.Type, r.Data, r.Plinth, PolService.F(r.Area));
            if (r.FromParameter)
            {
                // параметрдан олинган матн — бошқачароқ ранг билан кўрсатилади
                _grid.Rows[idx].Cells[3].Style.BackColor = System.Drawing.Color.FromArgb(255, 246, 225);
            }
        }
        // Zinapoya pol klеtkalari — mustaqil qatorlar, xonalardan keyin qo‘shiladi
        // (tur va matn tahrir qilinadi)
        foreach (ZinapoyaPol.StairRow s in Stairs)
        {
            // A stair row puts fixed text in the level column and appends " п.м." to the plinth
            // length, so that cell is display text only; Commit never reads it for stairs.
            int row = _grid.Rows.Add("Зинапоя", s.Name, s.Type, s.Data,
                PolService.F(s.PlinthM) + " п.м.", PolService.F(s.AreaM2));
            Win.DataGridViewRow gr = _grid.Rows[row];
            // Name, plinth and area are locked for stairs because Commit stores only the type and
            // data cells of stair rows.
            gr.Cells[1].ReadOnly = true;
            gr.Cells[4].ReadOnly = true;
            gr.Cells[5].ReadOnly = true;
            gr.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(30, 60, 110);
            // The Unknown check runs first, so an unknown stair cell gets the warning colour even
            // when its source is the floor-cell source.
            if (s.Unknown)
            {
                gr.Cells[2].Style.BackColor = gr.Cells[3].Style.BackColor = System.Drawing.Color.FromArgb(255, 246, 225);
            }
            else if (s.Source == "пол клетки")
            {
                gr.Cells[2].Style.BackColor = gr.Cells[3].Style.BackColor = System.Drawing.Color.FromArgb(225, 238, 252);
            }
        }
        if (Stairs.Count > 0)
        {
            // The level column holds the stair label, so it is shown whenever stairs exist, even
            // if showLevel is false.
            _grid.Columns[0].Visible = true; // "Қават" устуни — зинапоя қаватни топади
        }
        List<string> noteLines = (notes ?? Enumerable.Empty<string>()).ToList();
        // The explanation text is inserted at index 0 so it appears above the caller's notes;
        // Lang.Pick chooses one of the two language variants.
        noteLines.Insert(0, Lang.Pick("Қатламлар поль элементлари турларидан (Floor type) олинди — устидан пастга. Матнни ўзгартириш мумкин; сариқ катаклар — поль элементи топилмаган хоналар (қатламларни ёзинг). Натижа хоналар параметрларига ёзилади ва Revit жадвалида кўрсатилади; схема (штриховка билан) расм сифатида листда кўринади. Модель ўзгарса — буйруқни қайта ишга туширинг, майдонни жадвал ўзи янгилайди.",
            "Слои взяты из типов перекрытий (Floor type) — сверху вниз. Текст можно изменить; жёлтые ячейки — помещения без элементов пола (впишите слои). Результат записывается в параметры помещений и выводится в спецификации Revit; схема (со штриховкой) видна на листе как изображение. При изменении модели запустите команду повторно — площадь спецификация обновляет сама."));
        // A maximum width with height 0 makes the auto-sized label wrap long note lines instead of
        // growing wider than the form.
        var info = new Win.Label
        {
            Dock = Win.DockStyle.Bottom, AutoSize = true, Padding = new Win.Padding(8),
            MaximumSize = new System.Drawing.Size(920, 0),
            ForeColor = System.Drawing.Color.FromArgb(40, 70, 120),
            Text = string.Join("\n", noteLines)
        };
        var buttons = new Win.FlowLayoutPanel
        {
            Dock = Win.DockStyle.Bottom, FlowDirection = Win.FlowDirection.RightToLeft,
            AutoSize = true, Padding = new Win.Padding(6)
        };
        var close = new Win.Button { Text = "Ёпиш", AutoSize = true, DialogResult = Win.DialogResult.Cancel };
        var apply = new Win.Button { Text = "Жадвалга ёзиш", AutoSize = true };
        var copy = new Win.Button { Text = "Нусха олиш (Excel учун)", AutoSize = true };
        apply.Click += (_, __) => { Commit(); DialogResult = Win.DialogResult.OK; };
        copy.Click += (_, __) =>
        {
            Commit();
            var sb = new StringBuilder();
            foreach (PolRow r in Rows)
            {
                if (showLevel)
                {
                    sb.Append(r.Level).Append('\t');
                }
                // Data is wrapped in quotes, with inner quotes doubled, so multi-line floor text
                // stays in one cell when pasted into Excel. Stair rows are not copied.
                sb.Append(r.Rooms).Append('\t').Append(r.Type).Append('\t').Append('"')
                  .Append((r.Data ?? "").Replace("\"", "\"\"")).Append('"').Append('\t')
                  .Append(r.Plinth ?? "").Append('\t').Append(PolService.F(r.Area)).Append("\r\n");
            }
            // Any clipboard failure is swallowed, so the copy button does nothing visible instead
            // of raising an error.
            try { Win.Clipboard.SetText(sb.ToString()); } catch { }
        };
        buttons.Controls.Add(close);
        buttons.Controls.Add(apply);
        buttons.Controls.Add(copy);
        // The grid is added first, so it is docked last and fills whatever space is left above the
        // info label and the button bar.
        Controls.Add(_grid);
        Controls.Add(info);
        Controls.Add(buttons);
        CancelButton = close;
    }
    private void Commit()
    {
        // Ends any open cell edit so the value being typed is included in what is read below.
        _grid.EndEdit();
        // The loop stops at the shorter of Rows and the grid, so rows beyond either count are left
        // untouched.
        for (int i = 0; i < Rows.Count && i < _grid.Rows.Count; i++)
        {
            Rows[i].Rooms = Convert.ToString(_grid.Rows[i].Cells[1].Value) ?? "";
            Rows[i].Type = Convert.ToString(_grid.Rows[i].Cells[2].Value) ?? "";
            Rows[i].Data = Convert.ToString(_grid.Rows[i].Cells[3].Value) ?? "";
            Rows[i].Plinth = Convert.ToString(_grid.Rows[i].Cells[4].Value) ?? "";
            // Area changes only when the cell parses. For example, "12,5" gives 12.5 under ru-RU,
            // while unparsable text keeps the previous Area.
            if (double.TryParse(Convert.ToString(_grid.Rows[i].Cells[5].Value),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), out double a))
            {
                Rows[i].Area = a;
            }
        }
        // Zinapoya pol klетkalari — turi va tarkibi qo‘lda tahrir qilingan bo‘lsa saqlanadi
        for (int i = 0; i < Stairs.Count && Rows.Count + i < _grid.Rows.Count; i++)
        {
            // Stair rows start right after the room rows, so the first stair is read from grid row
            // Rows.Count.
            Win.DataGridViewRow sr = _grid.Rows[Rows.Count + i];
            Stairs[i].Type = Convert.ToString(sr.Cells[2].Value) ?? "";
            Stairs[i].Data = Convert.ToString(sr.Cells[3].Value) ?? "";
        }
    }
}
