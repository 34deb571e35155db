/*
 * Builds the settings dialog for constructing an architectural model from a DWG album, seeded from
 * the recognized building `b` and the settings `s`. It shows the recognizer's summary and one
 * checkbox per model part, each preset from the matching flag in `s`. It also shows slab-thickness
 * and window-sill fields. When the build button's callback runs, every checkbox and both numbers
 * are copied back into `s`. The same callback then pushes the sill height onto every window of
 * `b`, so both objects change in place before the build uses them.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PelraRel.Core;
using PelraRel.Core.UI;
using Lang = PelraRel.Core.Localization.Lang;

namespace PelraRel._09_Arxitektura.DwgArModel;

/// <summary>DWG АР чизмадан бино қуриш — қатлам ва ўлчамлар бўйича созлаш.</summary>
internal sealed class DwgArModelForm : PelrarelForm
{
    /// <summary>
    /// The file name is only placed into the bilingual hint text and the window title pair. Nothing
    /// here opens the file.
    /// </summary>
    public DwgArModelForm(ArBuilding b, DwgArSettings s, string fileName)
    {
        var panel = UiKit.SetupForm(this,
            Lang.Pick("PelraRel — DWG'дан АР модел", "PelraRel — АР модель из DWG"), 520);
        panel.Controls.Add(UiKit.Hint(Lang.Pick(
            $"«{fileName}» альбомидаги қават режаларидан бино қурилади. Деворлар қатлам ва қалинлиги бўйича лойиҳадаги (ADSK) турлардан олинади ёки нусхаланади; эшик-деразалар маркаси ва ўлчами «Спецификация элементов заполнения проемов»дан. Модел ўқ 1/А кесишмасига (0,0) жойлашади. Ҳаммаси битта Ctrl+Z билан бекор қилинади.",
            $"Здание строится по планам этажей альбома «{fileName}». Типы стен берутся из проекта (ADSK) по слою и толщине или копируются; марки и размеры дверей/окон — из «Спецификации элементов заполнения проемов». Модель привязана к пересечению осей 1/А (0,0). Всё отменяется одним Ctrl+Z."), 500));

        var found = UiKit.Group(panel, Lang.Pick("Топилди", "Найдено"), 1, 500);
        // TrimEnd strips trailing whitespace or newlines from the summary. A MaximumSize of 490
        // wide and 0 high lets the label wrap at 490 px and grow downward without a height limit.
        found.Controls.Add(new Label
        {
            Text = ArDwgRecognizer.Summary(b).TrimEnd(),
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(490, 0),
            Margin = new Padding(3, 6, 3, 3)
        });

        var chk = UiKit.Group(panel, Lang.Pick("Яратиш", "Создать"), 2, 500);
        var cLv = UiKit.Chk(Lang.Pick("Сатҳлар ва планлар", "Уровни и планы"), s.Levels);
        var cGr = UiKit.Chk(Lang.Pick("Ўқлар", "Оси"), s.Grids);
        var cWa = UiKit.Chk(Lang.Pick("Деворлар", "Стены"), s.Walls);
        var cCo = UiKit.Chk(Lang.Pick("Колонналар", "Колонны"), s.Columns);
        var cOp = UiKit.Chk(Lang.Pick("Эшик ва деразалар", "Двери и окна"), s.Openings);
        var cCu = UiKit.Chk(Lang.Pick("Витражлар", "Витражи"), s.Curtains);
        var cFl = UiKit.Chk(Lang.Pick("Перекрытиелар", "Перекрытия"), s.Floors);
        var cRf = UiKit.Chk(Lang.Pick("Том плитаси", "Плита покрытия"), s.Roof);
        var cRm = UiKit.Chk(Lang.Pick("Хоналар (рақам, ном)", "Помещения (номер, имя)"), s.Rooms);
        var cTg = UiKit.Chk(Lang.Pick("Хона маркалари", "Марки помещений"), s.Tags);
        var cSt = UiKit.Chk(Lang.Pick("Зиналар", "Лестницы"), s.Stairs);
        var cAl = UiKit.Chk(Lang.Pick("АР альбоми: маркалар, ўлчамлар, разрез, фасад, жадваллар, листлар",
            "Альбом АР: марки, размеры, разрезы, фасады, спецификации, листы"), s.Album);
        // The order of this array fixes the order in which the checkboxes appear inside the group.
        CheckBox[] all = { cLv, cGr, cWa, cCo, cOp, cCu, cFl, cRf, cRm, cTg, cSt, cAl };
        foreach (var cb in all) chk.Controls.Add(cb);

        var prm = UiKit.Group(panel, Lang.Pick("Параметрлар", "Параметры"), 2, 500);
        // The "0" format with the invariant culture shows whole millimetres with no group
        // separators, e.g. 220.6 becomes "221".
        var tSlab = UiKit.Num(s.SlabMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture), 80);
        var tSill = UiKit.Num(s.WindowSillMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture), 80);
        var src = Lang.Pick(" (чизмадан)", " (из чертежа)");
        // The "from drawing" suffix appears only when the recognized building carries a positive
        // slab thickness. The text box itself is filled from the settings value `s.SlabMm`, not
        // from `b.SlabMm`.
        prm.Controls.Add(UiKit.Lbl(Lang.Pick("Перекрытие қалинлиги, мм", "Толщина перекрытия, мм")
                                   + (b.SlabMm > 0 ? src : "") + ":"));
        prm.Controls.Add(tSlab);
        prm.Controls.Add(UiKit.Lbl(Lang.Pick("Дераза токчаси (подоконник), мм", "Высота подоконника, мм")
                                   + (b.SillMm > 0 ? src : "") + ":"));
        prm.Controls.Add(tSill);

        // This callback is the only place where the dialog writes anything back. Closing the
        // dialog any other way leaves both `s` and `b` unchanged.
        UiKit.Buttons(this, panel, Lang.Pick("Қуриш", "Построить"), () => {
            var slab = UiKit.ReadDouble(tSlab, Lang.Pick("Перекрытие қалинлиги", "Толщина перекрытия"), 50);
            var sill = UiKit.ReadDouble(tSill, Lang.Pick("Подоконник", "Подоконник"), 0);
            // Each flag is overwritten from its checkbox, including those the user left untouched.
            s.Levels = cLv.Checked; s.Grids = cGr.Checked; s.Walls = cWa.Checked; s.Columns = cCo.Checked;
            s.Openings = cOp.Checked; s.Curtains = cCu.Checked; s.Floors = cFl.Checked; s.Roof = cRf.Checked;
            s.Rooms = cRm.Checked; s.Tags = cTg.Checked; s.Stairs = cSt.Checked; s.Album = cAl.Checked;
            // The following loop rewrites the sill of every window on every floor of `b`,
            // replacing any per-window value. It runs even when the openings checkbox is cleared.
            s.SlabMm = slab; s.WindowSillMm = sill;
            // барча деразаларга умумий подоконник
            foreach (var op in b.Floors.SelectMany(f => f.Openings).Where(o => o.Kind == ArOpeningKind.Window))
                op.Sill = sill;
            // The callback returns true after both objects have been updated.
            return true;
        }, 500);
    }
}
