/*
 * Holds the per-type dialog data and the dialog in which the user names an element and assigns
 * marks. Each TypeGroup is a set of hosts of one type that share reinforcement. The form shows one
 * grid row per group in list order and rebuilds the mark column from the base mark on every edit
 * of the mark box. OnOk checks the base mark and every grid mark, stores the marks back into the
 * TypeGroup objects, and exposes ElementName and MakeSheet to the caller.
 */
using System.Drawing;
using System.Windows.Forms;
using PelraRel.Core;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Spec1pm;

/// <summary>Диалогда: битта турдаги элементлар (арматуралари баробар эмаслари алоҳида
/// марка олади) + янги марка номи.</summary>
public sealed class TypeGroup
{
    public List<HostInfo> Hosts = new();
    /// <summary>
    /// Filled only by OnOk from the grid's mark column.
    /// </summary>
    public string Mark;
    /// <summary>Гуруҳда танланган элемент борми — у ҳолда суффикссиз асосий марка олади.</summary>
    public bool HasPicked;
    /// <summary>
    /// Host lengths are in millimetres, so two hosts of 3000 mm give 6.0.
    /// </summary>
    public double LenM => Hosts.Sum(h => h.LenMm) / 1000.0;
    /// <summary>
    /// The grid shows only the first host's summary for the whole group.
    /// </summary>
    public string Summary => Hosts.Count > 0 ? Hosts[0].Summary : "";
}

public sealed class Spec1pmForm : PelrarelForm
{
    private readonly TextBox _name, _mark;
    private readonly DataGridView _grid;
    private readonly CheckBox _sheet;
    private readonly List<TypeGroup> _groups;

    public string ElementName { get; private set; }
    public bool MakeSheet { get; private set; }

    public Spec1pmForm(string typeName, string defaultName, string defaultMark, List<TypeGroup> groups)
    {
        _groups = groups;
        var root = UiKit.SetupForm(this, "PelraRel — Спецификация на 1 п.м", 560);

        var total = groups.Sum(g => g.Hosts.Count);
        root.Controls.Add(UiKit.Hint(Lang.Pick(
            "Тур: " + typeName + "\nМоделда шу турдаги " + total + " та элемент топилди. "
            + "Арматураси фарқ қилганлари алоҳида марка олади.",
            "Тип: " + typeName + "\nВ модели элементов этого типа: " + total + ". "
            + "Элементы с разным армированием получат отдельные марки."), 540));

        var p = UiKit.Group(root, "Элемент", 2, 540);
        p.Controls.Add(UiKit.Lbl("Наименование:"));
        _name = UiKit.Txt(defaultName, 300);
        p.Controls.Add(_name);
        p.Controls.Add(UiKit.Lbl("Марка:"));
        _mark = UiKit.Txt(defaultMark, 120);
        p.Controls.Add(_mark);

        // Тур ичидаги марка олувчи гуруҳлар рўйхати.
        _grid = new DataGridView
        {
            Width = 540,
            Height = Math.Max(120, Math.Min(60 + groups.Count * 24, 260)),
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = SystemColors.Window
        };
        // Only the mark column is editable. The grid height is 60 + 24 per group, clamped to
        // 120..260, so 3 groups give 132.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Марка", FillWeight = 22 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Сони", FillWeight = 12, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "п.м", FillWeight = 14, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Арматура", FillWeight = 52, ReadOnly = true });
        foreach (var g in groups)
            _grid.Rows.Add("", g.Hosts.Count, g.LenM.ToString("0.00"), g.Summary + (g.HasPicked ? "   ← танланган" : ""));
        // Marks are filled once for the initial value and again on each change of the mark box,
        // which replaces any hand edits in column 0.
        FillMarks();
        _mark.TextChanged += (_, _) => FillMarks();
        root.Controls.Add(_grid);

        _sheet = UiKit.Chk("Янги лист очиб жадвалларни жойлаш (ADSK_ОсновнаяНадпись «Форма 3»)", true);
        root.Controls.Add(_sheet);
        root.Controls.Add(UiKit.Hint("Ҳамма элементга «Марка» ёзилади. Арматура ўзгарса жадваллар ўзи янгиланади.", 540));

        UiKit.Buttons(this, root, "Яратиш", OnOk, 540);
    }

    // Танланмаган гуруҳлар маркасига қўшимча: См1а, См1б ...; рўйхатдан ошса — «-N».
    private static readonly string[] Suffix = ["", "а", "б", "в", "г", "д", "е", "ж", "з", "и", "к", "л", "м", "н"];

    private void FillMarks()
    {
        var baseMark = (_mark.Text ?? "").Trim();
        var k = 0;
        for (var i = 0; i < _groups.Count; i++)
        {
            // k counts only unpicked groups, so Suffix[0] is never used. Base "См1" with groups
            // picked, unpicked, unpicked gives "См1", "См1а", "См1б", and the 14th unpicked group
            // gets "См1-14".
            var m = _groups[i].HasPicked ? baseMark
                : baseMark + (++k < Suffix.Length ? Suffix[k] : "-" + k);
            _grid.Rows[i].Cells[0].Value = m;
        }
    }

    private bool OnOk()
    {
        ElementName = (_name.Text ?? "").Trim();
        // Validation failures throw FormatException carrying the message; the base mark is checked
        // here before the grid marks are checked one by one.
        if ((_mark.Text ?? "").Trim().Length == 0) throw new FormatException("Маркани киритинг (масалан, См1).");
        // Marks are compared ordinally after trimming, so "См1" and "См1 " collide but "См1" and
        // "см1" do not.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < _groups.Count; i++)
        {
            var m = (Convert.ToString(_grid.Rows[i].Cells[0].Value) ?? "").Trim();
            if (m.Length == 0) throw new FormatException(Lang.Pick((i + 1) + "-қаторда марка бўш.", "Строка " + (i + 1) + ": марка не заполнена."));
            if (!seen.Add(m)) throw new FormatException(Lang.Pick("«" + m + "» маркаси икки марта ёзилган.", "Марка «" + m + "» указана дважды."));
            // Groups are updated as each row passes, so an exception on a later row leaves earlier
            // groups already holding their new marks.
            _groups[i].Mark = m;
        }
        MakeSheet = _sheet.Checked;
        return true;
    }
}
