/*
 * Builds a two-column dialog for lift-pit reinforcement settings, fills its controls from the
 * settings object passed in, and writes the edited values back into that same object when
 * confirmed. The constructor sorts the bar types once, and every bar combo box is filled from that
 * sorted list, starting on a stored type id or a default diameter. Apply is the confirm callback.
 * It copies every control back into the settings, and callers read the result through Settings. It
 * throws FormatException when nothing is selected or no X bar type is picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core;
using PelraRel.Core.UI;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Priyamka
{
    public class PriyamkaForm : PelrarelForm
    {
        /// <summary>
        /// Sorted once in the constructor. Each bar combo box adds these items in this order, so an
        /// index found in this list is also the combo box index.
        /// </summary>
        private readonly List<RebarBarType> _barTypes;
        /// <summary>
        /// The caller's settings instance itself, not a copy. The constructor reads initial values
        /// from it, and Apply overwrites its fields in place.
        /// </summary>
        private readonly PriyamkaSettings _s;

        private CheckBox _chkX, _chkY, _chkGroup, _chkCoupler, _chkSheet, _chkAnchor, _chkHaunch, _chkFloor, _chkWalls;
        private ComboBox _cmbX, _cmbY, _cmbOrder, _cmbSplice, _cmbFloor, _cmbWallV, _cmbWallH;
        private TextBox _txtStepX, _txtStepY, _txtCover, _txtEnd, _txtAnchor, _txtFlatLeg, _txtStock, _txtLap, _txtStagger;
        private TextBox _txtFloorStep, _txtFloorExt, _txtWallVStep, _txtWallLeg, _txtWallHStep, _txtWallExt;

        public PriyamkaSettings Settings => _s;

        public PriyamkaForm(List<RebarBarType> barTypes, PriyamkaSettings settings, string selectionInfo)
        {
            // Sorts by the class rank from BarComboFilter first, then by nominal diameter, so bars
            // of one class sit together, smallest first.
            _barTypes = barTypes
                .OrderBy(b => BarComboFilter.ClassRank(b.Name))
                .ThenBy(b => b.BarNominalDiameter)
                .ToList();
            _s = settings;

            var page = UiKit.SetupForm(this, "PelraRel — Лифт приямкаси арматуралаш", 1000);
            page.Controls.Add(UiKit.Hint(selectionInfo, 990));
            page.Controls.Add(UiKit.Hint("Стерженлар элемент геометриясидан автоматик олинади. Арматура рўйхатида диаметр рақамини ёзинг (масалан 32) — мос тур танланади.", 990));

            var cols = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
            var left = Column();
            var right = Column();
            cols.Controls.Add(left);
            cols.Controls.Add(right);
            page.Controls.Add(cols);

            // === Чап устун ===
            var layers = UiKit.Group(left, "Пастки юзалар (туб ва откослар)", 4, 490);
            _chkX = UiKit.Chk("X йўналиш", _s.LayerX.Enabled); _cmbX = BarCombo(_s.LayerX.BarTypeId, 32); _txtStepX = UiKit.Num(Fmt(_s.LayerX.StepMm), 60);
            layers.Controls.Add(_chkX); layers.Controls.Add(_cmbX); layers.Controls.Add(UiKit.Lbl("қадам")); layers.Controls.Add(_txtStepX);
            _chkY = UiKit.Chk("Y йўналиш", _s.LayerY.Enabled); _cmbY = BarCombo(_s.LayerY.BarTypeId, 32); _txtStepY = UiKit.Num(Fmt(_s.LayerY.StepMm), 60);
            layers.Controls.Add(_chkY); layers.Controls.Add(_cmbY); layers.Controls.Add(UiKit.Lbl("қадам")); layers.Controls.Add(_txtStepY);

            layers.Controls.Add(UiKit.Lbl("Энг пастки қатлам"));
            _cmbOrder = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            _cmbOrder.Items.AddRange(new object[] { "X йўналиш", "Y йўналиш" });
            // Index 0 shows X as the lowest layer and index 1 shows Y; Apply maps this back with
            // the same rule.
            _cmbOrder.SelectedIndex = _s.YFirst ? 1 : 0;
            layers.Controls.Add(_cmbOrder); layers.SetColumnSpan(_cmbOrder, 3);

            _chkHaunch = UiKit.Chk("Откос (вут) гранига кўндаланг стерженлар — қия юза бўйлаб қадам билан", _s.Haunch);
            layers.Controls.Add(_chkHaunch); layers.SetColumnSpan(_chkHaunch, 4);

            var cover = UiKit.Group(right, "Ҳимоя қатлами ва учлар, мм", 2, 490);
            _txtCover = UiKit.Num(Fmt(_s.CoverMm), 80);
            cover.Controls.Add(UiKit.Lbl("Пастки, откос ва девор юзаларидан (з.с.)")); cover.Controls.Add(_txtCover);
            _txtEnd = UiKit.Num(Fmt(_s.EndCoverMm), 80);
            cover.Controls.Add(UiKit.Lbl("Ён ва юқори юзалардан стержень учигача")); cover.Controls.Add(_txtEnd);
            _chkAnchor = UiKit.Chk("Откос стержени асосий фундаментга тўғри киради, мм (0 — СП 63)", _s.Anchor);
            _txtAnchor = UiKit.Num(Fmt(_s.AnchorMm), 80);
            cover.Controls.Add(_chkAnchor); cover.Controls.Add(_txtAnchor);
            // The handler keeps the anchor length box enabled only while its checkbox is ticked.
            // The next line applies the same rule once, because the handler does not fire for the
            // initial value.
            _chkAnchor.CheckedChanged += (s, e) => _txtAnchor.Enabled = _chkAnchor.Checked;
            _txtAnchor.Enabled = _chkAnchor.Checked;
            _txtFlatLeg = UiKit.Num(Fmt(_s.FlatEndLegMm), 80);
            cover.Controls.Add(UiKit.Lbl("Ён юзада тугаса — юқорига букиш (0 — йўқ)")); cover.Controls.Add(_txtFlatLeg);

            // === Ўнг устун ===
            var floor = UiKit.Group(right, "Чуқурча таги остидаги сетка (X ва Y)", 4, 490);
            _chkFloor = UiKit.Chk("Қўйиш", _s.FloorMesh);
            _cmbFloor = BarCombo(_s.FloorBarTypeId, 32);
            _txtFloorStep = UiKit.Num(Fmt(_s.FloorStepMm), 60);
            floor.Controls.Add(_chkFloor); floor.Controls.Add(_cmbFloor); floor.Controls.Add(UiKit.Lbl("қадам")); floor.Controls.Add(_txtFloorStep);
            _txtFloorExt = UiKit.Num(Fmt(_s.FloorExtMm), 60);
            var floorExtLbl = UiKit.Lbl("Деворлардан ташқарига чиқиши, мм");
            floor.Controls.Add(floorExtLbl); floor.SetColumnSpan(floorExtLbl, 3); floor.Controls.Add(_txtFloorExt);

            var walls = UiKit.Group(right, "Чуқурча ички деворлари", 4, 490);
            _chkWalls = UiKit.Chk("Қўйиш", _s.Walls);
            walls.Controls.Add(_chkWalls); walls.SetColumnSpan(_chkWalls, 4);
            _cmbWallV = BarCombo(_s.WallVertTypeId, 25);
            _txtWallVStep = UiKit.Num(Fmt(_s.WallVertStepMm), 60);
            walls.Controls.Add(UiKit.Lbl("Тик (Г1)")); walls.Controls.Add(_cmbWallV); walls.Controls.Add(UiKit.Lbl("қадам")); walls.Controls.Add(_txtWallVStep);
            _txtWallLeg = UiKit.Num(Fmt(_s.WallTopLegMm), 60);
            var wallLegLbl = UiKit.Lbl("Г1 юқори оёғи (ташқарига), мм");
            walls.Controls.Add(wallLegLbl); walls.SetColumnSpan(wallLegLbl, 3); walls.Controls.Add(_txtWallLeg);
            _cmbWallH = BarCombo(_s.WallHorTypeId, 25);
            _txtWallHStep = UiKit.Num(Fmt(_s.WallHorStepMm), 60);
            walls.Controls.Add(UiKit.Lbl("Горизонтал (Поз.3)")); walls.Controls.Add(_cmbWallH); walls.Controls.Add(UiKit.Lbl("қадам")); walls.Controls.Add(_txtWallHStep);
            _txtWallExt = UiKit.Num(Fmt(_s.WallExtMm), 60);
            var wallExtLbl = UiKit.Lbl("Горизонтал — бурчакдан ташқарига чиқиши, мм");
            walls.Controls.Add(wallExtLbl); walls.SetColumnSpan(wallExtLbl, 3); walls.Controls.Add(_txtWallExt);

            // === Улаш (чап устунга қўшилади) ===
            var splice = UiKit.Group(left, "Узун стерженларни улаш", 2, 490);
            _txtStock = UiKit.Num(Fmt(_s.StockLengthMm), 80);
            splice.Controls.Add(UiKit.Lbl("Стержень узунлиги (склад), мм")); splice.Controls.Add(_txtStock);
            _cmbSplice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            _cmbSplice.Items.AddRange(new object[] { "Муфта (учма-уч)", "Нахлест" });
            // Assumes the enum values line up with the item order: coupler first and lap at index
            // 1, matching the mapping in Apply.
            _cmbSplice.SelectedIndex = (int)_s.Splice;
            splice.Controls.Add(UiKit.Lbl("Бирикиш тури")); splice.Controls.Add(_cmbSplice);
            _txtLap = UiKit.Num(Fmt(_s.LapMm), 80);
            splice.Controls.Add(UiKit.Lbl("Нахлест, мм (0 — СП 63 бўйича)")); splice.Controls.Add(_txtLap);
            _txtStagger = UiKit.Num(Fmt(_s.StaggerMm), 80);
            splice.Controls.Add(UiKit.Lbl("Разбежка (қўшни стерженлар орасида), мм")); splice.Controls.Add(_txtStagger);
            _chkCoupler = UiKit.Chk("Муфта оиласини жойлаш (лойиҳада бўлмаса — CPL юкланади)", _s.CouplerFamily);
            splice.Controls.Add(_chkCoupler); splice.SetColumnSpan(_chkCoupler, 2);

            // Lap length only matters for lap splices, and the coupler family option only for
            // couplers, so each one is disabled while the other splice type is chosen.
            Action spliceUi = () =>
            {
                bool lap = _cmbSplice.SelectedIndex == 1;
                _txtLap.Enabled = lap;
                _chkCoupler.Enabled = !lap;
            };
            _cmbSplice.SelectedIndexChanged += (s, e) => spliceUi();
            // Called once directly so the enabled states match the splice type loaded from
            // settings before any change event fires.
            spliceUi();

            // === Пастки — КЖ листи + набор тугмалари ===
            _chkSheet = UiKit.Chk("КЖ листи: план, 1-1 ва 2-2 кесим, спецификация, бетон, ведомость деталей, ВРС", _s.CreateSheet);
            page.Controls.Add(_chkSheet);
            _chkGroup = UiKit.Chk("Бир хил стерженларни набор (Rebar set) қилиш", _s.GroupSets);
            page.Controls.Add(_chkGroup);
            UiKit.Buttons(this, page, "Арматуралаш", Apply, 990);

            BarComboFilter.AttachOnShown(this);
        }

        /// <summary>
        /// Top-down column that sizes to its content; the 8-pixel right margin separates the left
        /// column from the right one.
        /// </summary>
        private static FlowLayoutPanel Column()
        {
            return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 8, 0) };
        }

        /// <summary>
        /// Chooses the initial item in three steps: the stored type id; otherwise the first bar
        /// whose diameter is within 0.5 mm of defaultDiaMm; otherwise the last bar in the sorted
        /// list. With an empty list the index stays -1, and the combo box starts with no selection.
        /// </summary>
        private ComboBox BarCombo(ElementId selected, double defaultDiaMm)
        {
            var cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            cmb.DisplayMember = "Name";
            foreach (var t in _barTypes)
            {
                cmb.Items.Add(t);
            }

            int idx = _barTypes.FindIndex(b => b.Id == selected);
            if (idx < 0)
            {
                // BarNominalDiameter is in Revit's internal feet, so multiplying by 304.8 gives
                // millimetres. A diameter of 0.105 ft gives 32.004 mm, which is within 0.5 of 32
                // and matches.
                idx = _barTypes.FindIndex(b => Math.Abs(b.BarNominalDiameter * 304.8 - defaultDiaMm) < 0.5);
            }
            if (idx < 0 && _barTypes.Count > 0)
            {
                idx = _barTypes.Count - 1;
            }
            cmb.SelectedIndex = idx;
            return cmb;
        }

        /// <summary>
        /// Returns InvalidElementId when nothing is selected, so callers can test for a missing
        /// choice without a null check.
        /// </summary>
        private static ElementId Picked(ComboBox cmb)
        {
            return cmb.SelectedItem is RebarBarType t ? t.Id : ElementId.InvalidElementId;
        }

        /// <summary>
        /// Copies the controls into the shared settings object in place and returns true once every
        /// read succeeds. If it throws partway through, the fields assigned before the throw keep
        /// their new values.
        /// </summary>
        private bool Apply()
        {
            _s.LayerX.Enabled = _chkX.Checked;
            _s.LayerY.Enabled = _chkY.Checked;
            _s.FloorMesh = _chkFloor.Checked;
            _s.Walls = _chkWalls.Checked;
            // The enable flags are stored first so this check can reject the case where the X
            // layer, the Y layer, the floor mesh and the walls are all switched off.
            if (!_s.LayerX.Enabled && !_s.LayerY.Enabled && !_s.FloorMesh && !_s.Walls)
            {
                throw new FormatException("Камида битта бандни танланг.");
            }

            _s.LayerX.BarTypeId = Picked(_cmbX);
            _s.LayerY.BarTypeId = Picked(_cmbY);
            _s.FloorBarTypeId = Picked(_cmbFloor);
            _s.WallVertTypeId = Picked(_cmbWallV);
            _s.WallHorTypeId = Picked(_cmbWallH);
            // Only the X layer's bar type is required here, and it is required even when the X
            // layer is disabled. The other four ids may stay InvalidElementId.
            if (_s.LayerX.BarTypeId == ElementId.InvalidElementId)
            {
                throw new FormatException("Арматура турини танланг.");
            }

            // Step fields pass 50 as the last ReadDouble argument, while cover, leg and extension
            // fields pass 0 and stock length passes 1000.
            _s.LayerX.StepMm = UiKit.ReadDouble(_txtStepX, "X қадам", 50);
            _s.LayerY.StepMm = UiKit.ReadDouble(_txtStepY, "Y қадам", 50);
            _s.YFirst = _cmbOrder.SelectedIndex == 1;
            _s.Haunch = _chkHaunch.Checked;
            _s.CoverMm = UiKit.ReadDouble(_txtCover, "Ҳимоя қатлами", 0);
            _s.EndCoverMm = UiKit.ReadDouble(_txtEnd, "Учигача ҳимоя қатлами", 0);
            _s.Anchor = _chkAnchor.Checked;
            // The anchor length is read even when its box is disabled, so the stored value keeps
            // whatever the box holds.
            _s.AnchorMm = UiKit.ReadDouble(_txtAnchor, "Анкеровка", 0);
            _s.FlatEndLegMm = UiKit.ReadDouble(_txtFlatLeg, "Юқорига букиш", 0);

            _s.FloorStepMm = UiKit.ReadDouble(_txtFloorStep, "Сетка қадами", 50);
            _s.FloorExtMm = UiKit.ReadDouble(_txtFloorExt, "Сетка чиқиши", 0);
            _s.WallVertStepMm = UiKit.ReadDouble(_txtWallVStep, "Г1 қадами", 50);
            _s.WallTopLegMm = UiKit.ReadDouble(_txtWallLeg, "Г1 юқори оёғи", 0);
            _s.WallHorStepMm = UiKit.ReadDouble(_txtWallHStep, "Поз.3 қадами", 50);
            _s.WallExtMm = UiKit.ReadDouble(_txtWallExt, "Поз.3 чиқиши", 0);

            _s.StockLengthMm = UiKit.ReadDouble(_txtStock, "Стержень узунлиги", 1000);
            // Maps index 1 to Lap and any other index to Coupler, matching the item order added in
            // the constructor.
            _s.Splice = _cmbSplice.SelectedIndex == 1 ? PriyamkaSplice.Lap : PriyamkaSplice.Coupler;
            // The lap length is also read while coupler is selected and the box is disabled.
            _s.LapMm = UiKit.ReadDouble(_txtLap, "Нахлест", 0);
            _s.StaggerMm = UiKit.ReadDouble(_txtStagger, "Разбежка", 0);
            _s.CouplerFamily = _chkCoupler.Checked;
            _s.CreateSheet = _chkSheet.Checked;
            _s.GroupSets = _chkGroup.Checked;
            return true;
        }

        /// <summary>
        /// Formats with at most two decimals and a dot separator whatever the UI culture, so 40
        /// shows as "40" and 12.5 as "12.5".
        /// </summary>
        private static string Fmt(double v)
        {
            return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
