/*
 * Modal dialog that edits a PolSettings instance in place: scope is chosen between the active
 * view's level and all levels, and a separate option adds the load-bearing slab. The per-level
 * checkbox is usable only while "all levels" is selected, and the values are copied into the
 * settings object only when the action button's callback runs.
 */
using System.Windows.Forms;
using PelraRel.Core.UI;
using static PelraRel.Core.UiKit;

namespace PelraRel._09_Arxitektura.PolEksplikatsiya;

/// <summary>Пол экспликацияси созламалари — битта формада.</summary>
public sealed class PolSettingsForm : PelrarelForm
{
    private readonly RadioButton _level = new() { Text = "Актив кўриниш қавати", AutoSize = true };
    private readonly RadioButton _all = new() { Text = "Барча қаватлар", AutoSize = true };
    private readonly CheckBox _perLevel, _slab;

    public PolSettingsForm(PolSettings s, int roomCount)
    {
        FlowLayoutPanel page = SetupForm(this, "PelraRel — Экспликация полов", 520);
        page.Controls.Add(Hint("Жойлаштирилган хоналар: " + roomCount + ". Ҳар хона остидаги поль элементлари (чистовой пол ва плита) топилиб, бир хил тузилишли поллар битта типга бирлаштирилади. Поль элементи бўлмаса — хонанинг «Отделка пола» параметри олинади.", 500));

        TableLayoutPanel scope = Group(page, "Қамров", 2, 500);
        scope.Controls.Add(_level);
        scope.Controls.Add(_all);
        scope.Controls.Add(_perLevel = Chk("Ҳар қават учун алоҳида жадвал (типлар рақами умумий)", s.PerLevel));
        scope.SetColumnSpan(_perLevel, 2);

        TableLayoutPanel layers = Group(page, "Қатламлар", 1, 500);
        layers.Controls.Add(_slab = Chk("Юк кўтарувчи плитани асос сифатида қўшиш", s.IncludeSlab));

        _all.Checked = s.AllLevels;
        _level.Checked = !s.AllLevels;
        // Only _all has a handler, because switching either radio button changes _all as well. The
        // direct call sets the starting state.
        EventHandler sync = (_, _) => _perLevel.Enabled = _all.Checked;
        _all.CheckedChanged += sync;
        sync(null, null);

        Buttons(this, page, "Ҳисоблаш", () =>
        {
            s.AllLevels = _all.Checked;
            // With only the active level in scope, PerLevel is stored as false even if the box was
            // left checked.
            s.PerLevel = _all.Checked && _perLevel.Checked;
            s.IncludeSlab = _slab.Checked;
            return true;
        }, 500);
    }
}
