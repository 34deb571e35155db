/*
 * A Windows Forms dialog that gathers settings for placing electrical sockets along room walls and
 * hands them back through public properties and methods. The caller passes a combined list of
 * rooms and spaces, the socket symbols, a default source and the room-type rules. The form filters
 * the room list by source kind and level, and keeps each selection on the RoomItem itself, so
 * selections survive refiltering. The rules appear in an editable grid. On OK it checks the
 * selection, the symbol and the numeric grid cells before closing with DialogResult.OK. The caller
 * then reads Chosen, ReadRules, SourceIndex and the control properties.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._10_MEP.Rozetkalar
{
  /// <summary>Хона тури қоидаси: калит сўзлар (хона номида) + нормалар. Биринчи мос келган қоида олинади.</summary>
  public sealed class SocketRule
  {
    public string Type;
    public string Keywords;     // вергул/нуқтали вергул билан ажратилган
    public double PerM;         // 1 та розетка — ҳар … м периметрга
    public int Min;             // хонадаги энг кам сони
    public double HeightMm;     // полдан ўрнатиш баландлиги
    public string Note;

    /// <summary>
    /// Splits Keywords on ',' and ';', trims each piece and drops blanks. A null Keywords gives an
    /// empty array. For example, "kitchen; ошхона, " becomes ["kitchen", "ошхона"].
    /// </summary>
    public string[] Words()
    {
      return (Keywords ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(w => w.Trim()).Where(w => w.Length > 0).ToArray();
    }

    /// <summary>
    /// True when any keyword occurs anywhere in the name, ignoring case under the current culture.
    /// A rule with no keywords never matches, and a null name is treated as empty. "Kitchen 12"
    /// matches the keyword "kitchen". The keywords are split again on every call.
    /// </summary>
    public bool Matches(string roomName)
    {
      var n = roomName ?? "";
      return Words().Any(w => n.IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0);
    }
  }

  /// <summary>Хона ёки пространства (бирлаштирилган рўйхат элементи).</summary>
  public sealed class RoomItem
  {
    public object Tag;
    /// <summary>
    /// Read by SourceAccepts to decide which source selection shows this item.
    /// </summary>
    public int Kind;          // 0=актив Space, 1=актив Room, 2=link Room
    public string Text;
    public string LevelName;
    /// <summary>
    /// Holds the selection; the list box only mirrors this flag, and Fill restores it from here.
    /// </summary>
    public bool Checked;
    public override string ToString() { return Text; }
  }

  public sealed class RozetkaForm : PelrarelForm
  {
    /// <summary>
    /// Sentinel that always sits first in the level combo; Fill turns off level filtering when it
    /// is selected.
    /// </summary>
    public const string AllLevels = "— Ҳамма қаватлар —";

    public ComboBox Symbol { get; private set; }
    public ComboBox Mode { get; private set; }
    public NumericUpDown Step { get; private set; }
    public NumericUpDown FixedCount { get; private set; }
    public DataGridView Rules { get; private set; }
    public CheckBox WetAllow { get; private set; }
    public NumericUpDown Corner { get; private set; }
    public NumericUpDown DoorGap { get; private set; }
    public NumericUpDown MinWall { get; private set; }
    public CheckBox Flip { get; private set; }
    public CheckBox WriteRoom { get; private set; }
    public CheckBox DeleteOld { get; private set; }

    /// <summary>
    /// Lays out controls top to bottom using the running y offset. Event handlers are attached only
    /// after every control exists. Fill and UpdateMode then run once so the initial list and
    /// enabled states match the defaults.
    /// </summary>
    public RozetkaForm(List<RoomItem> items, IEnumerable<object> symbols, int symbolIndex, int defaultSource,
      List<SocketRule> rules)
    {
      _items = items;
      // Сарлавҳа
      this.Text = "PelraRel — Розеткаларни жойлаш";
      this.FormBorderStyle = FormBorderStyle.FixedDialog; this.MaximizeBox = false; this.MinimizeBox = false;
      this.StartPosition = FormStartPosition.CenterScreen; this.Font = new Font("Segoe UI", 9f); this.Width = 820;
      int y = 12;
      this.Controls.Add(new Label { Text = "Хона деворлари бўйлаб розеткаларни автоматик жойлаш (ЭОМ)", AutoSize = false,
        Size = new Size(770, 26), Font = new Font("Segoe UI", 11f, FontStyle.Bold), Location = new Point(16, y) });
      y += 36;

      // Манба + қават
      this.Controls.Add(new Label { Text = "Манба:", AutoSize = true, Location = new Point(16, y + 3) });
      _source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(70, y), Size = new Size(320, 26) };
      foreach (var s in SourceNames) _source.Items.Add(s);
      // Clamps defaultSource to 0..3, the four SourceNames entries, so 7 becomes 3 and -1 becomes
      // 0.
      _source.SelectedIndex = Math.Max(0, Math.Min(3, defaultSource));
      this.Controls.Add(_source);
      this.Controls.Add(new Label { Text = "Қават:", AutoSize = true, Location = new Point(404, y + 3) });
      _level = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(452, y), Size = new Size(334, 26) };
      _level.Items.Add(AllLevels);
      // One entry per distinct level name, sorted case-insensitively under the current culture.
      foreach (var lv in items.Select(i => i.LevelName).Distinct().OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase))
        _level.Items.Add(lv);
      _level.SelectedIndex = 0;
      this.Controls.Add(_level);
      y += 34;

      // Рўйхат
      _list = new CheckedListBox { Location = new Point(16, y), Size = new Size(770, 170), CheckOnClick = true, IntegralHeight = false };
      this.Controls.Add(_list);
      y += 176;
      var btnAll = new Button { Text = "Ҳаммаси", Size = new Size(96, 28), Location = new Point(16, y) };
      var btnNone = new Button { Text = "Ҳеч бири", Size = new Size(96, 28), Location = new Point(120, y) };
      _count = new Label { AutoSize = true, Location = new Point(230, y + 6), ForeColor = Color.FromArgb(20, 90, 160) };
      this.Controls.Add(btnAll); this.Controls.Add(btnNone); this.Controls.Add(_count);
      y += 38;

      // Розетка тури
      Symbol = AddCombo("Розетка тури (Electrical Fixtures):", symbols, symbolIndex, 16, 230, ref y);

      // Режим
      Mode = AddCombo("Сонини аниқлаш усули:", new[]
      {
        "Хона тури қоидалари бўйича (норма)",
        "Периметр бўйича белгиланган қадам",
        "Ҳар бир хонага белгиланган сон",
      }, 0, 16, 230, ref y);
      this.Controls.Add(new Label { Text = "Қадам, м:", AutoSize = true, Location = new Point(230, y + 3) });
      Step = new NumericUpDown { Location = new Point(294, y), Size = new Size(80, 26), Minimum = 0.5m, Maximum = 50m,
        DecimalPlaces = 1, Increment = 0.5m, Value = 4.0m };
      this.Controls.Add(Step);
      this.Controls.Add(new Label { Text = "Сони (хонага):", AutoSize = true, Location = new Point(400, y + 3) });
      FixedCount = new NumericUpDown { Location = new Point(494, y), Size = new Size(70, 26), Minimum = 0, Maximum = 200, Value = 2 };
      this.Controls.Add(FixedCount);
      y += 36;

      // Қоидалар жадвали
      this.Controls.Add(new Label
      {
        Text = "Хона тури қоидалари (юқоридан пастга текширилади; охирги қатор — бошқа барча хоналар). Баландлик ҳамма усулларда шу жадвалдан олинади:",
        AutoSize = false, Size = new Size(770, 34), Location = new Point(16, y)
      });
      y += 36;
      Rules = new DataGridView
      {
        Location = new Point(16, y), Size = new Size(770, 178), AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false, RowHeadersVisible = false, BackgroundColor = Color.White,
        SelectionMode = DataGridViewSelectionMode.CellSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
      };
      Rules.Columns.Add("t", "Хона тури");
      Rules.Columns.Add("k", "Калит сўзлар (хона номида)");
      Rules.Columns.Add("p", "1 та / ҳар … м");
      Rules.Columns.Add("m", "Минимум, дона");
      Rules.Columns.Add("h", "Баландлик, мм");
      Rules.Columns.Add("n", "Изоҳ");
      Rules.Columns[0].ReadOnly = true;
      Rules.Columns[0].FillWeight = 70; Rules.Columns[1].FillWeight = 190; Rules.Columns[2].FillWeight = 55;
      Rules.Columns[3].FillWeight = 55; Rules.Columns[4].FillWeight = 55; Rules.Columns[5].FillWeight = 90;
      // Numbers are written with the invariant culture so that TryParse reads them back the same
      // way.
      foreach (var r in rules)
        Rules.Rows.Add(r.Type, r.Keywords, Num(r.PerM), r.Min.ToString(CultureInfo.InvariantCulture), Num(r.HeightMm), r.Note);
      this.Controls.Add(Rules);
      y += 184;

      // Параметрлар
      WetAllow = new CheckBox { Text = "Санузел/ванна/туалетга 1 та розетка рухсат этилсин (1500 мм, IP44, УЗО 30 мА)",
        AutoSize = true, Location = new Point(16, y) };
      this.Controls.Add(WetAllow);
      y += 30;
      Corner = AddNum("Бурчакдан масофа, мм:", 300, 0, 3000, 16, 230, ref y, "(девор бурчагидан розетка марказигача)");
      DoorGap = AddNum("Эшикдан четланиш, мм:", 150, 0, 3000, 16, 230, ref y, "(эшик эни + ҳар икки томонга)");
      MinWall = AddNum("Энг қисқа девор, мм:", 600, 0, 5000, 16, 230, ref y, "(бундан қисқа деворга қўйилмайди)");
      Flip = new CheckBox { Text = "Розеткани тескари буриш (семейство орқаси билан чизилган бўлса)", AutoSize = true, Location = new Point(16, y) };
      this.Controls.Add(Flip);
      y += 26;
      WriteRoom = new CheckBox { Text = "Хона рақамини «PelraRel_Хона» параметрига ёзиш", AutoSize = true, Checked = true, Location = new Point(16, y) };
      this.Controls.Add(WriteRoom);
      y += 26;
      DeleteOld = new CheckBox { Text = "Хонадаги шу турдаги мавжуд розеткаларни аввал ўчириш", AutoSize = true, Checked = false, Location = new Point(16, y) };
      this.Controls.Add(DeleteOld);
      y += 30;

      this.Controls.Add(new Label
      {
        Text = "Норма: СП 256.1325800 (яшаш хоналарида ҳар 4 м периметрга камида 1 та, ошхонада камида 4 та), " +
               "ПУЭ гл. 7.1 (ванна/санузел: IP44, УЗО 30 мА), ҚМҚ/ШНҚ. Мебель жойлашувини инобатга олиб натижани текширинг. " +
               "Эшик ўринлари деворга жойланган эшиклардан олинади; витраж (curtain) деворларга қўйилмайди.",
        AutoSize = false, Size = new Size(770, 54), ForeColor = Color.Gray, Location = new Point(16, y)
      });
      y += 60;
      var ok = new Button { Text = "Жойлаш", Size = new Size(140, 34), Location = new Point(this.Width - 290, y) };
      var cancel = new Button { Text = "Бекор", Size = new Size(96, 34), Location = new Point(this.Width - 138, y), DialogResult = DialogResult.Cancel };
      ok.Click += OnOk;
      this.Controls.Add(ok); this.Controls.Add(cancel);
      // With no AcceptButton, pressing Enter does not close the form through OK; only a click on
      // the button runs OnOk.
      this.AcceptButton = null; this.CancelButton = cancel;
      // Fits the client height to the last y position plus room for the buttons.
      this.ClientSize = new Size(this.ClientSize.Width, y + 48);

      _source.SelectedIndexChanged += (a, b) => Fill();
      _level.SelectedIndexChanged += (a, b) => Fill();
      _list.ItemCheck += (s, e) =>
      {
        // Fill and SetAll set _filling while they change check states in code, so any ItemCheck
        // raised then leaves RoomItem.Checked untouched.
        if (_filling) return;
        var it = _list.Items[e.Index] as RoomItem;
        if (it != null) it.Checked = e.NewValue == CheckState.Checked;
        // Posts the counter refresh to run after the event handler returns.
        this.BeginInvoke(new Action(UpdateCount));
      };
      btnAll.Click += (a, b) => SetAll(true);
      btnNone.Click += (a, b) => SetAll(false);
      Mode.SelectedIndexChanged += (a, b) => UpdateMode();
      Fill();
      UpdateMode();
    }

    /// <summary>0=Space (актив модел), 1=Room (актив модел), 2=Room (link), 3=Room (актив модел + link).</summary>
    public int SourceIndex { get { return _source.SelectedIndex; } }

    /// <summary>
    /// Returns only checked items that are in the list now, which means they pass the current
    /// source and level filters. Items checked earlier but filtered out are not returned.
    /// </summary>
    public List<RoomItem> Chosen()
    {
      return _list.Items.Cast<RoomItem>().Where(i => i.Checked).ToList();
    }

    /// <summary>
    /// Builds one rule per grid row, in display order. Blank or unparsable numbers become 0. Min is
    /// rounded with Math.Round's default midpoint handling, so "2.6" gives 3 and "2.5" gives 2.
    /// </summary>
    public List<SocketRule> ReadRules()
    {
      var list = new List<SocketRule>();
      foreach (DataGridViewRow row in Rules.Rows)
      {
        list.Add(new SocketRule
        {
          Type = Cell(row, 0),
          Keywords = Cell(row, 1),
          PerM = Parse(Cell(row, 2)),
          Min = (int)Math.Round(Parse(Cell(row, 3))),
          HeightMm = Parse(Cell(row, 4)),
          Note = Cell(row, 5),
        });
      }
      return list;
    }

    /// <summary>Танланган манба қабул қиладиган элемент турлари: 0 — Space (актив модел), 1 — Room (актив модел), 2 — Room (link), 3 — Room (актив модел + link).</summary>
    public static bool SourceAccepts(int source, int kind)
    {
      switch (source)
      {
        case 0: return kind == 0;
        case 1: return kind == 1;
        case 2: return kind == 2;
        default: return kind == 1 || kind == 2;
      }
    }

    private readonly List<RoomItem> _items;
    private readonly ComboBox _source, _level;
    private readonly CheckedListBox _list;
    private readonly Label _count;
    /// <summary>
    /// Set while the list is changed in code; see the ItemCheck handler.
    /// </summary>
    private bool _filling;

    private static readonly string[] SourceNames = new[]
    {
      "MEP пространства (Space) — актив модел",
      "Хоналар (Room) — актив модел",
      "Хоналар (Room) — link моделлар",
      "Хоналар (Room) — актив модел + link",
    };

    /// <summary>
    /// Rebuilds the visible list from _items with each item's own Checked flag, so selections
    /// persist when the source or level changes. A null selected level applies no level filter.
    /// </summary>
    private void Fill()
    {
      _filling = true;
      _list.BeginUpdate();
      _list.Items.Clear();
      var level = _level.SelectedItem as string;
      foreach (var it in _items)
      {
        if (!SourceAccepts(_source.SelectedIndex, it.Kind)) continue;
        if (level != null && level != AllLevels && it.LevelName != level) continue;
        _list.Items.Add(it, it.Checked);
      }
      _list.EndUpdate();
      _filling = false;
      UpdateCount();
    }

    /// <summary>
    /// Acts only on the items currently shown; hidden items keep their flags.
    /// </summary>
    private void SetAll(bool on)
    {
      _filling = true;
      for (int i = 0; i < _list.Items.Count; i++)
      {
        _list.SetItemChecked(i, on);
        ((RoomItem)_list.Items[i]).Checked = on;
      }
      _filling = false;
      UpdateCount();
    }

    private void UpdateCount()
    {
      // Shows checked over visible, for example "Белгиланган: 3 / 10".
      _count.Text = "Белгиланган: " + _list.Items.Cast<RoomItem>().Count(i => i.Checked) + " / " + _list.Items.Count;
    }

    /// <summary>
    /// Step is editable only in mode 1 and FixedCount only in mode 2; mode 0 disables both.
    /// </summary>
    private void UpdateMode()
    {
      Step.Enabled = Mode.SelectedIndex == 1;
      FixedCount.Enabled = Mode.SelectedIndex == 2;
    }

    private void OnOk(object sender, EventArgs e)
    {
      // Commits a cell still being edited so the validation below sees its value.
      Rules.EndEdit();
      string err = null;
      if (Chosen().Count == 0) err = "Хоналарни белгиланг.";
      else if (Symbol.SelectedItem == null) err = "Розетка турини танланг.";
      else
      {
        foreach (DataGridViewRow row in Rules.Rows)
        {
          // Checks columns 2 to 4 (per-metre, minimum, height). A blank cell passes as 0,
          // negatives are rejected, and the first bad cell ends the scan. The minimum is not
          // checked for being whole here; ReadRules rounds it.
          for (int c = 2; c <= 4; c++)
          {
            double v;
            if (!TryParse(Cell(row, c), out v) || v < 0)
            { err = "Қоидалар жадвалида нотўғри сон: «" + Cell(row, 0) + "», устун «" + Rules.Columns[c].HeaderText + "»."; break; }
          }
          if (err != null) break;
        }
      }
      // On an error the form stays open and keeps its DialogResult unchanged.
      if (err != null) { LMessageBox.Show(err, "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
      this.DialogResult = DialogResult.OK;
      Close();
    }

    /// <summary>
    /// Places a label from lx to 6 px short of fx, and a drop-down from fx to x = 786. The
    /// selection is clamped into range; an empty item list leaves nothing selected. Advances y by
    /// 34.
    /// </summary>
    private ComboBox AddCombo(string label, IEnumerable<object> items, int sel, int lx, int fx, ref int y)
    {
      this.Controls.Add(new Label { Text = label, AutoSize = false, Size = new Size(fx - lx - 6, 20), Location = new Point(lx, y + 3) });
      var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(fx, y), Size = new Size(786 - fx, 26) };
      foreach (var it in items) cb.Items.Add(it);
      if (cb.Items.Count > 0) cb.SelectedIndex = Math.Max(0, Math.Min(sel, cb.Items.Count - 1));
      this.Controls.Add(cb);
      y += 34;
      return cb;
    }

    private NumericUpDown AddNum(string label, decimal v, decimal min, decimal max, int lx, int fx, ref int y, string hint)
    {
      this.Controls.Add(new Label { Text = label, AutoSize = false, Size = new Size(fx - lx - 6, 20), Location = new Point(lx, y + 3) });
      // The step is fixed at 50 whatever range is passed. The initial value must lie within
      // min..max, or NumericUpDown throws.
      var n = new NumericUpDown { Location = new Point(fx, y), Size = new Size(90, 26), Minimum = min, Maximum = max, Increment = 50, Value = v };
      this.Controls.Add(n);
      if (!string.IsNullOrEmpty(hint)) this.Controls.Add(new Label { Text = hint, AutoSize = true, ForeColor = Color.Gray, Location = new Point(fx + 98, y + 3) });
      y += 32;
      return n;
    }

    private static string Cell(DataGridViewRow r, int i)
    {
      // An empty cell yields "" instead of null; text is trimmed.
      var v = r.Cells[i].Value; return v == null ? "" : v.ToString().Trim();
    }

    private static string Num(double v)
    {
      // Up to two decimals in invariant culture, so 4.0 gives "4" and 1.5 gives "1.5".
      return v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static bool TryParse(string s, out double v)
    {
      // A blank string counts as a valid 0. Commas become dots before parsing, so "2,5" reads as
      // 2.5, while "1,000" reads as 1.
      if (string.IsNullOrWhiteSpace(s)) { v = 0; return true; }
      return double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    private static double Parse(string s)
    {
      // Falls back to 0 for text that does not parse.
      double v; return TryParse(s, out v) ? v : 0;
    }
  }
}
