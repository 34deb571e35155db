/*
 * Shows a modal Windows Forms dialog that collects wall reinforcement settings into a
 * DevorSettings object and stores them as key=value text files. The constructor filters and sorts
 * the bar types, collects rebar shapes from their document, and restores the last saved state
 * unless the wall info is marked Restored. It then builds the controls and fills them from the
 * settings. Changes to checkboxes, text boxes and combos call Refresh2, which enables dependent
 * controls and updates the preview. OK runs ReadControls to validate and copy values back into the
 * shared settings object before SaveState; templates go through the same ToDict, WriteDict,
 * ReadDict and ApplyDict path in their own folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core;
using PelraRel.Core.UI;
using PelraRel.Core.Localization;
using Color = System.Drawing.Color;
using PelraRel; namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.UI { /// <summary> Девор арматуралаш — настройки. </summary>
 /// <summary>
 /// Revit bar diameters are in feet, so every millimetre value shown or compared here goes through
 /// this factor. For example, a nominal diameter of 0.03937 ft × 304.8 gives 12 mm.
 /// </summary>
 public class DevorSettingsForm : PelrarelForm { const double MmPerFt = 304.8d;
/// <summary>
/// _settings is the object the caller passed in, or a new default one. ReadControls, ApplyDict and
/// LoadState change it in place, so the caller sees the results through it and through Settings.
/// _info describes the selected walls and is only read here.
/// </summary>
readonly List<RebarBarType> _barTypes; readonly PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models.DevorSettings _settings; readonly DevorWallInfo _info; CheckBox _chkOutside, _chkInside; ComboBox _cmbV, _cmbH; TextBox _txtStepV, _txtStepH, _txtCover, _txtStock, _txtShort, _txtRelease; CheckBox _chkRelease, _chkTopHook, _chkTopCap; TextBox _txtTopHook; CheckBox _chkTopOut; TextBox _txtTopAnchor; CheckBox _chkColJoin, _chkColSkip; CheckBox _chkTie;
ComboBox _cmbTieBar, _cmbTieShape; TextBox _txtTieX, _txtTieY; CheckBox _chkCorner; TextBox _txtCornerLap;
CheckBox _chkDowel; RadioButton _rbDowelLapka, _rbDowelStraight; TextBox _txtDowelLap;
CheckBox _chkDowelLong; ComboBox _cmbDowelLong; TextBox _txtDowelLongStep;
CheckBox _chkDowelShp; ComboBox _cmbDowelShp; TextBox _txtDowelShpStep;
/// <summary>
/// Holds every RebarShape in the document of the first bar type, sorted by name. It stays empty if
/// collecting them threw. The tie shape combo is filled from it, and ApplyDict uses it to turn a
/// saved shape name back into an id.
/// </summary>
readonly List<RebarShape> _shapes;
Label _lblNorm;
DevorPreviewControl _preview;
/// <summary>
/// An optional static callback. When it is set, BuildUi adds a button that calls it with this form
/// as owner and shows the returned text in _lblLira.
/// </summary>
public static System.Func<System.Windows.Forms.IWin32Window, string>? LiraHook; Label _lblLira;
ComboBox _cmbTemplate;
/// <summary>
/// Wraps a shape so the tie shape combo lists it by its Name while the item still carries the
/// element for reading its Id.
/// </summary>
sealed class ShapeItem { public readonly RebarShape Shape; public ShapeItem(RebarShape shape) { Shape = shape; } public override string ToString() { return Shape.Name; } }
/// <summary>
/// This is the same instance that ReadControls fills, so the caller should read it after the dialog
/// returns DialogResult.OK. The read-only properties below pass values straight through from it and
/// carry no copies of their own.
/// </summary>
public PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models.DevorSettings Settings => _settings;
public RebarBarType VerticalBarType => _settings.VerticalBarType; /// <summary> Горизонтал арматура тури (чизма бўйича). </summary>
 public RebarBarType HorizontalBarType => _settings.HorizontalBarType; /// <summary> Вертикал қадам, мм. </summary>
 public double VerticalStepMm => _settings.VerticalStepMm; /// <summary> Горизонтал қадам, мм. </summary>
 public double HorizontalStepMm => _settings.HorizontalStepMm; /// <summary> Ҳимоя қатлами, мм. </summary>
 public double CoverMm => _settings.CoverMm; /// <summary> Разбежка, мм. </summary>
 public double VerticalShortReductionMm => _settings.VerticalShortReductionMm; /// <summary> Юқорига выпуск узунлиги, мм. </summary>
 public double VerticalReleaseMm => _settings.VerticalReleaseMm; /// <summary> Юқорига выпуск ёқилганми? </summary>
 public bool VerticalReleaseEnabled => _settings.VerticalReleaseEnabled; /// <summary> Ички томон арматураланадими? </summary>
 public bool ReinforceInside => _settings.ReinforceInside; /// <summary> Ташқи томон арматураланадими? </summary>
 public bool ReinforceOutside => _settings.ReinforceOutside;

		/// <summary> Янги (ҳали девор арматураланмаган) девор учун созламалар ойнаси. </summary>
		public DevorSettingsForm(IList<RebarBarType> barTypes, PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models.DevorSettings settings)
				: this(barTypes, settings, null) { }
		/// <summary> Танланган деворлар ахбороти билан. Илк марта очилганда охирги сақланган созламалар тикланади. </summary>
		public DevorSettingsForm(IList<RebarBarType> barTypes, PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models.DevorSettings settings, DevorWallInfo? info)
		{
				// Drops null entries and types with zero or negative diameter, then sorts by
				// diameter, then BarComboFilter.ClassRank of the name, then the name. For example,
				// two 12 mm types are ordered by class rank before their names are compared. Every
				// bar combo lists items in this order.
				_barTypes = (barTypes ?? new List<RebarBarType>()).Where(x => x != null && x.BarNominalDiameter > 0)
						.OrderBy(x => x.BarNominalDiameter).ThenBy(x => BarComboFilter.ClassRank(x.Name)).ThenBy(x => x.Name).ToList();
				// An empty list is rejected at once. Shape collection below reads
				// _barTypes[0].Document, and every bar combo needs at least one item to select.
				if (_barTypes.Count == 0)
						throw new System.InvalidOperationException("Лойиҳада арматура турлари (RebarBarType) топилмади.");
				_shapes = new List<RebarShape>();
				// If collecting shapes throws, the list is left empty. The tie shape combo then
				// has no items, and ReadControls stores InvalidElementId as the tie shape.
				try
				{
						Document doc = _barTypes[0].Document;
						_shapes = new FilteredElementCollector(doc).OfClass(typeof(RebarShape)).Cast<RebarShape>()
								.OrderBy(x => x.Name).ToList();
				}
				catch
				{
						_shapes = new List<RebarShape>();
				}
				// A null settings argument becomes a default object. A null info argument becomes
				// an empty one, so later reads of Count, ThicknessMm and ConcreteClass never hit
				// null.
				_settings = settings ?? new PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models.DevorSettings();
				_info = info ?? new DevorWallInfo();
				// Unless the info is marked Restored, the state file overwrites the fields of the
				// settings object, including one passed in by the caller. Only fields present and
				// valid in the file are changed.
				if (!_info.Restored)
						LoadState(_settings, _barTypes, _shapes);
				// BuildUi must run before LoadValues, because LoadValues fills and wires the
				// controls that BuildUi creates. Both read _settings and _info, which are assigned
				// just above.
				BuildUi();
				LoadValues();
				// Attached only after all controls exist, so the Shown handler sees the finished
				// form.
				BarComboFilter.AttachOnShown(this);
		}

		/// <summary>
		/// Builds the root top-down panel in this order: a selection summary label, the template
		/// row, two side-by-side columns of groups, and the button row. Every input control is
		/// stored in a field, which FillControls, Refresh2 and ReadControls use later.
		/// </summary>
		void BuildUi()
		{
				Text = "PelraRel — Девор арматуралаш";
				FormBorderStyle = FormBorderStyle.FixedDialog;
				MaximizeBox = false;
				MinimizeBox = false;
				StartPosition = FormStartPosition.CenterScreen;
				AutoScaleMode = AutoScaleMode.Dpi;
				Font = new Font("Segoe UI", 9);
				// Баландлик мазмунга қараб ўзини мослайди — пастдаги тугмалар кесилиб қолмайди
				AutoSize = true;
				AutoSizeMode = AutoSizeMode.GrowAndShrink;

				var root = new FlowLayoutPanel
				{
						FlowDirection = FlowDirection.TopDown,
						WrapContents = false,
						AutoSize = true,
						AutoSizeMode = AutoSizeMode.GrowAndShrink,
						Padding = new Padding(10)
				};
				Controls.Add(root);

				// The width is fixed at 900 so the summary stays on one line across both columns.
				root.Controls.Add(new Label
				{
						Text = DescribeSelection(),
						AutoSize = false,
						Width = 900,
						Height = 22,
						ForeColor = Color.FromArgb(40, 70, 120)
				});
				root.Controls.Add(BuildTemplateRow());
				// Holds the left and right columns side by side. Without wrapping, the form grows
				// wide enough for both columns.
				var dual = new FlowLayoutPanel
				{
						FlowDirection = FlowDirection.LeftToRight,
						WrapContents = false,
						AutoSize = true,
						AutoSizeMode = AutoSizeMode.GrowAndShrink
				};
				root.Controls.Add(dual);
				var left = Column();
				var right = Column();
				dual.Controls.Add(left);
				dual.Controls.Add(right);

				// These are the two mesh faces. ReadControls needs at least one of them checked.
				var grpSides = NewGroup("Сетка томонлари");
				var tSides = NewTable(2);
				grpSides.Controls.Add(tSides);
				_chkOutside = new CheckBox { Text = "Ташқи томон", AutoSize = true };
				_chkInside = new CheckBox { Text = "Ички томон", AutoSize = true };
				tSides.Controls.Add(_chkOutside, 0, 0);
				tSides.Controls.Add(_chkInside, 1, 0);
				left.Controls.Add(grpSides);

				var grpV = NewGroup("Вертикал стерженлар (ички қатлам)");
				var tV = NewTable(4);
				grpV.Controls.Add(tV);
				tV.Controls.Add(NewLabel("Диаметр:"), 0, 0);
				_cmbV = NewBarCombo();
				tV.Controls.Add(_cmbV, 1, 0);
				tV.Controls.Add(NewLabel("Қадам, мм:"), 2, 0);
				_txtStepV = NewNumberBox();
				tV.Controls.Add(_txtStepV, 3, 0);
				left.Controls.Add(grpV);

				var grpH = NewGroup("Горизонтал стерженлар (ташқи қатлам, сиртга яқин)");
				var tH = NewTable(4);
				grpH.Controls.Add(tH);
				tH.Controls.Add(NewLabel("Диаметр:"), 0, 0);
				_cmbH = NewBarCombo();
				tH.Controls.Add(_cmbH, 1, 0);
				tH.Controls.Add(NewLabel("Қадам, мм:"), 2, 0);
				_txtStepH = NewNumberBox();
				tH.Controls.Add(_txtStepH, 3, 0);
				tH.Controls.Add(NewLabel("Стержень узунлиги, мм:"), 0, 1);
				_txtStock = NewNumberBox();
				tH.Controls.Add(_txtStock, 1, 1);
				left.Controls.Add(grpH);

				var grpCov = NewGroup("Ҳимоя қатлами (бетон сиртидан арматура сиртигача)");
				var tCov = NewTable(2);
				grpCov.Controls.Add(tCov);
				tCov.Controls.Add(NewLabel("Ҳимоя қатлами, мм:"), 0, 0);
				_txtCover = NewNumberBox();
				tCov.Controls.Add(_txtCover, 1, 0);
				left.Controls.Add(grpCov);

				// A three-column table. The norm button sits in column 2 and spans rows 0 and 1,
				// beside the reduction and release inputs.
				var grpLap = NewGroup("Вертикал стерженлар уланиши (СП 63)");
				var tLap = NewTable(3);
				grpLap.Controls.Add(tLap);
				tLap.Controls.Add(NewLabel("Разбежка (қисқа стерженлар пастдан), мм:"), 0, 0);
				_txtShort = NewNumberBox();
				tLap.Controls.Add(_txtShort, 1, 0);
				_chkRelease = new CheckBox
				{
						Text = "Юқорига выпуск, мм:",
						AutoSize = true,
						Margin = new Padding(3, 5, 3, 3)
				};
				tLap.Controls.Add(_chkRelease, 0, 1);
				_txtRelease = NewNumberBox();
				tLap.Controls.Add(_txtRelease, 1, 1);
				_chkTopCap = new CheckBox
				{
						Text = Lang.Pick("Устида девор бўлмаса (энг тепадаги девор) — выпуск ўрнига Г-қайириш", "Если сверху нет стены (верхняя стена) — вместо выпуска Г-образный загиб"),
						AutoSize = true,
						Margin = new Padding(20, 3, 3, 3)
				};
				tLap.Controls.Add(_chkTopCap, 0, 3);
				tLap.SetColumnSpan(_chkTopCap, 3);
				_chkTopHook = new CheckBox
				{
						Text = "Тепа учини қайириш (устида плита бўлса — плитага), мм:",
						AutoSize = true,
						Margin = new Padding(3, 5, 3, 3)
				};
				tLap.Controls.Add(_chkTopHook, 0, 4);
				_txtTopHook = NewNumberBox();
				tLap.Controls.Add(_txtTopHook, 1, 4);
				var btnNorm = new Button { Text = "СП 63 бўйича", AutoSize = true };
				// Fills the reduction and release boxes from the lap length. Their TextChanged
				// handlers then rerun Refresh2.
				btnNorm.Click += (s, e) => ApplyNorm();
				tLap.Controls.Add(btnNorm, 2, 0);
				tLap.SetRowSpan(btnNorm, 2);
				_lblNorm = new Label { AutoSize = true, MaximumSize = new Size(430, 0), ForeColor = Color.FromArgb(40, 70, 120) };
				tLap.Controls.Add(_lblNorm, 0, 2);
				tLap.SetColumnSpan(_lblNorm, 3);
				var lapNote = new Label
				{
						Text = "Стерженлар навбат билан узун/қисқа: қисқалари пастдан «разбежка» қадар юқоридан бошланади (50% уланиш бир кесимда эмас). Выпуск — юқори қават девори билан нахлест учун.",
						AutoSize = true,
						MaximumSize = new Size(430, 0),
						ForeColor = Color.DimGray
				};
				tLap.Controls.Add(lapNote, 0, 3);
				tLap.SetColumnSpan(lapNote, 3);
				var zeroNote = new Label
				{
						Text = "Разбежка = 0 — шахмат тартибсиз: барча вертикаллар бир хил узунликда, уланишлар бир кесимда.",
						AutoSize = true,
						MaximumSize = new Size(430, 0),
						ForeColor = Color.DimGray
				};
				tLap.Controls.Add(zeroNote, 0, 5);
				tLap.SetColumnSpan(zeroNote, 3);
				// Refresh2 enables this box from the top cap checkbox when release is on, and from
				// the top hook checkbox when release is off.
				_chkTopOut = new CheckBox { Text = Lang.Pick("Қайиришни девордан ташқарига (ригел/плитага), узунлик мм (0 — СП 63):", "Загиб наружу из стены (в ригель/плиту), длина мм (0 — СП 63):"),
						AutoSize = true, Margin = new Padding(20, 5, 3, 3) };
				tLap.Controls.Add(_chkTopOut, 0, 6);
				_txtTopAnchor = NewNumberBox();
				tLap.Controls.Add(_txtTopAnchor, 1, 6);
				var topNote = new Label { Text = Lang.Pick("Тепа қайириш ёки Г-қайиришда: ҳар қатлам ўз юзаси томонига, устидаги ригел/плита ичига (юқори арматура остида). Жой етмаса — хост ичида қисқаради.", "Для загиба верха и Г-загиба: каждый слой в сторону своей грани, в ригель/плиту сверху (под верхней арматурой). Если места мало — укорачивается внутри элемента."), AutoSize = true, MaximumSize = new Size(430, 0), ForeColor = Color.DimGray };
				tLap.Controls.Add(topNote, 0, 7);
				tLap.SetColumnSpan(topNote, 3);
				left.Controls.Add(grpLap);

				var grpTie = NewGroup("S-боғловчи (шпилька) — иккита сеткани боғлайди");
				var tTie = NewTable(4);
				grpTie.Controls.Add(tTie);
				// Refresh2 disables the tie diameter, shape and both step boxes while this box is
				// unchecked.
				_chkTie = new CheckBox { Text = "S-боғловчи қўйиш", AutoSize = true, Margin = new Padding(3, 5, 3, 3) };
				tTie.Controls.Add(_chkTie, 0, 0);
				tTie.SetColumnSpan(_chkTie, 4);
				tTie.Controls.Add(NewLabel("Диаметр:"), 0, 1);
				_cmbTieBar = NewBarCombo();
				tTie.Controls.Add(_cmbTieBar, 1, 1);
				tTie.Controls.Add(NewLabel("Шакли:"), 2, 1);
				_cmbTieShape = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
				tTie.Controls.Add(_cmbTieShape, 3, 1);
				tTie.Controls.Add(NewLabel("Қадам X, мм:"), 0, 2);
				_txtTieX = NewNumberBox();
				tTie.Controls.Add(_txtTieX, 1, 2);
				tTie.Controls.Add(NewLabel("Қадам Y, мм:"), 2, 2);
				_txtTieY = NewNumberBox();
				tTie.Controls.Add(_txtTieY, 3, 2);
				var tieNote = new Label { Text = "Шпилькалар шахмат тартибда жойлашади (одатда 400×400). Х_22 шакли — икки учида илмоқ.", AutoSize = true, MaximumSize = new Size(430, 0), ForeColor = Color.DimGray };
				tTie.Controls.Add(tieNote, 0, 3);
				tTie.SetColumnSpan(tieNote, 4);
				left.Controls.Add(grpTie);

				// Refresh2 writes its properties and calls Invalidate after each relevant change.
				_preview = new DevorPreviewControl { Width = 430, Height = 250, Margin = new Padding(3, 8, 3, 3) };
				right.Controls.Add(_preview);
				right.Controls.Add(new Label
				{
						Text = "Проёмлар (эшик/дераза) атрофида стерженлар ҳимоя қатлами билан узилади.\nКолонна зонасига тушган вертикаллар колонна гранидан 50 мм ичкарига олинади.",
						AutoSize = true,
						MaximumSize = new Size(430, 0),
						ForeColor = Color.DimGray,
						Margin = new Padding(3, 6, 3, 3)
				});

				var grpCorner = NewGroup("Девор бурчаги (Г) ва туташуви (Т)");
				grpCorner.MinimumSize = new Size(430, 0);
				var tCorner = NewTable(2);
				grpCorner.Controls.Add(tCorner);
				// Refresh2 enables the lap length box only while this box is checked. ReadControls
				// reads that box only in the same case.
				_chkCorner = new CheckBox
				{
						Text = "Горизонтал стерженларни қўшни деворга Г-илмоқ билан улаш",
						AutoSize = true,
						Margin = new Padding(3, 5, 3, 3)
				};
				tCorner.Controls.Add(_chkCorner, 0, 0);
				tCorner.SetColumnSpan(_chkCorner, 2);
				tCorner.Controls.Add(NewLabel("Илмоқ (нахлест) узунлиги, мм (0 — СП 63):"), 0, 1);
				_txtCornerLap = NewNumberBox();
				tCorner.Controls.Add(_txtCornerLap, 1, 1);
				var cornerNote = new Label { Text = "Бурчакдаги деворларнинг горизонталлари кесишмаслиги учун Y йўналишидаги деворники 1 диаметрга юқорига сурилади. Бир-бирига туташган деворларни бирга танланг.", AutoSize = true, MaximumSize = new Size(410, 0), ForeColor = Color.DimGray };
				tCorner.Controls.Add(cornerNote, 0, 2);
				tCorner.SetColumnSpan(cornerNote, 2);
				_chkColJoin = new CheckBox
				{
						Text = Lang.Pick("Колонна орқали бир чизиқдаги деворлар горизонталларини улаш (боғловчи стержень, нахлест)", "Соединять горизонтали соосных стен через колонну (соединительный стержень, нахлёст)"),
						AutoSize = true,
						MaximumSize = new Size(420, 0),
						Margin = new Padding(3, 5, 3, 3)
				};
				tCorner.Controls.Add(_chkColJoin, 0, 3);
				tCorner.SetColumnSpan(_chkColJoin, 2);
				_chkColSkip = new CheckBox
				{
						Text = Lang.Pick("Колонна ичига вертикал қўймаслик (девор колонна орқали ўтса)", "Не ставить вертикали внутри колонны (стена проходит через колонну)"),
						AutoSize = true,
						MaximumSize = new Size(420, 0),
						Margin = new Padding(3, 3, 3, 3)
				};
				tCorner.Controls.Add(_chkColSkip, 0, 4);
				tCorner.SetColumnSpan(_chkColSkip, 2);
				right.Controls.Add(grpCorner);

				// The lapka and straight radio buttons share their own panel, so they act as one
				// exclusive pair apart from any other radio buttons on the form.
				var grpDowel = NewGroup("Фундаментдан выпуск");
				grpDowel.MinimumSize = new Size(430, 0);
				var tDowel = NewTable(2);
				grpDowel.Controls.Add(tDowel);
				_chkDowel = new CheckBox
				{
						Text = "Девор остида фундамент бўлса — выпуск қўйиш (нахлест)",
						AutoSize = true,
						Margin = new Padding(3, 5, 3, 3)
				};
				tDowel.Controls.Add(_chkDowel, 0, 0);
				tDowel.SetColumnSpan(_chkDowel, 2);
				var dowelTypePanel = new FlowLayoutPanel
				{
						AutoSize = true,
						AutoSizeMode = AutoSizeMode.GrowAndShrink,
						WrapContents = false,
						Margin = new Padding(16, 0, 3, 0)
				};
				_rbDowelLapka = new RadioButton { Text = "Лапкали", AutoSize = true };
				_rbDowelStraight = new RadioButton { Text = "Тўғри (анкеровка)", AutoSize = true };
				dowelTypePanel.Controls.Add(_rbDowelLapka);
				dowelTypePanel.Controls.Add(_rbDowelStraight);
				tDowel.Controls.Add(dowelTypePanel, 0, 1);
				tDowel.SetColumnSpan(dowelTypePanel, 2);
				tDowel.Controls.Add(NewLabel("Нахлест узунлиги, мм (0 — СП 63):"), 0, 2);
				_txtDowelLap = NewNumberBox();
				tDowel.Controls.Add(_txtDowelLap, 1, 2);
				// Фундаментдаги қўшимча стерженлар: продольная ва/ёки шпилька — ихтиёрий (ёқилса)
				var topFill = NewTable(4);
				topFill.Location = new System.Drawing.Point(0, 0);
				topFill.Margin = new Padding(0);
				_chkDowelLong = new CheckBox
				{
						Text = "Продольная",
						AutoSize = true,
						Margin = new Padding(3, 5, 3, 3)
				};
				_cmbDowelLong = NewBarCombo();
				_cmbDowelLong.Width = 110;
				_txtDowelLongStep = NewNumberBox();
				topFill.Controls.Add(_chkDowelLong, 0, 0);
				topFill.Controls.Add(_cmbDowelLong, 1, 0);
				topFill.Controls.Add(NewLabel("қадам, мм:"), 2, 0);
				topFill.Controls.Add(_txtDowelLongStep, 3, 0);
				_chkDowelShp = new CheckBox
				{
						Text = "Шпилька (шахмат)",
						AutoSize = true,
						Margin = new Padding(3, 5, 3, 3)
				};
				_cmbDowelShp = NewBarCombo();
				_cmbDowelShp.Width = 110;
				_txtDowelShpStep = NewNumberBox();
				topFill.Controls.Add(_chkDowelShp, 0, 1);
				topFill.Controls.Add(_cmbDowelShp, 1, 1);
				topFill.Controls.Add(NewLabel("қадам, мм:"), 2, 1);
				topFill.Controls.Add(_txtDowelShpStep, 3, 1);
				tDowel.Controls.Add(topFill, 0, 4);
				tDowel.SetColumnSpan(topFill, 2);
				var dowelNote = new Label
				{
						Text = "Выпуск ҳар бир вертикал ёнида, худди шу диаметрда; узун/қисқа разбежка сақланади. Фундамент ичида продольная ва шпилька выпускларни боғлайди. «Юқорига выпуск» ёқилган (юқори қават) деворларда қўйилмайди.",
						AutoSize = true,
						MaximumSize = new Size(410, 0),
						ForeColor = Color.DimGray
				};
				tDowel.Controls.Add(dowelNote, 0, 3);
				tDowel.SetColumnSpan(dowelNote, 2);
				right.Controls.Add(grpDowel);

				// The panel flows right to left, so the first control added (Cancel) ends up
				// rightmost, OK sits to its left, and the optional hook button and label follow
				// further left.
				var buttons = new FlowLayoutPanel
				{
						FlowDirection = FlowDirection.RightToLeft,
						Width = 900,
						Height = 40
				};
				var btnCancel = new Button { Text = "Бекор қилиш", Width = 110, DialogResult = DialogResult.Cancel };
				// OK has no DialogResult of its own. OnOk sets it only after validation passes, so
				// invalid input keeps the dialog open.
				var btnOk = new Button { Text = "Арматуралаш", Width = 120 };
				btnOk.Click += OnOk;
				buttons.Controls.Add(btnCancel);
				buttons.Controls.Add(btnOk);
				// The extra button appears only when a hook is registered and LiraBatch.Active is
				// false.
				if (LiraHook != null && !PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.LiraBatch.Active)
				{
						var btnLira = new Button { Text = "ЛИРА натижаси…", Width = 140 };
						_lblLira = new Label { AutoSize = false, Width = 500, Height = 34, ForeColor = Color.FromArgb(40, 70, 120), TextAlign = ContentAlignment.MiddleLeft };
						btnLira.Click += (sndr, ev) =>
						{
								// A null result leaves the label unchanged. Any exception from the
								// hook is shown as a warning instead of escaping the click
								// handler.
								try { var msg = LiraHook(this); if (msg != null) _lblLira.Text = msg; }
								catch (System.Exception ex) { PelraRel.Core.Localization.LMessageBox.Show(this, ex.Message, "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
						};
						buttons.Controls.Add(btnLira);
						buttons.Controls.Add(_lblLira);
				}
				root.Controls.Add(buttons);

				// Enter runs OnOk and validation. Esc closes the dialog with Cancel through
				// btnCancel's DialogResult.
				AcceptButton = btnOk;
				CancelButton = btnCancel;
		}

		/// <summary>
		/// Builds the summary line. For example, Count 1, thickness 200, length 5234.6 and class 25
		/// give "…1 та девор — қалинлиги 200 мм, узунлиги 5235 мм, бетон B25". Length and height
		/// are rounded and left out when zero. The concrete class is added for any count.
		/// </summary>
		string DescribeSelection()
		{
				string text = "Танланди: " + _info.Count + " та девор";
				if (_info.Count == 1)
				{
						text += " — қалинлиги " + Fmt(_info.ThicknessMm) + " мм";
						if (_info.LengthMm > 0)
								text += ", узунлиги " + Fmt(System.Math.Round(_info.LengthMm)) + " мм";
						if (_info.HeightMm > 0)
								text += ", баландлиги " + Fmt(System.Math.Round(_info.HeightMm)) + " мм";
				}
				if (_info.ConcreteClass > 0)
						text += ", бетон B" + _info.ConcreteClass;
				return text;
		}

		/// <summary>
		/// A top-down, auto-sizing column that does not wrap. It holds one side of the two-column
		/// layout.
		/// </summary>
		static FlowLayoutPanel Column()
		{
				return new FlowLayoutPanel
				{
						FlowDirection = FlowDirection.TopDown,
						WrapContents = false,
						AutoSize = true,
						AutoSizeMode = AutoSizeMode.GrowAndShrink
				};
		}

		/// <summary>
		/// Group boxes are at least 450 wide, so both columns keep aligned widths. Some groups
		/// override this with 430.
		/// </summary>
		static GroupBox NewGroup(string title)
		{
				return new GroupBox
				{
						Text = title,
						AutoSize = true,
						AutoSizeMode = AutoSizeMode.GrowAndShrink,
						MinimumSize = new Size(450, 0),
						Padding = new Padding(8, 4, 8, 6)
				};
		}

		/// <summary>
		/// The table is placed at (8, 20) inside its group box, below the caption. Each column
		/// sizes to its widest control.
		/// </summary>
		static TableLayoutPanel NewTable(int columns)
		{
				var t = new TableLayoutPanel
				{
						Location = new System.Drawing.Point(8, 20),
						ColumnCount = columns,
						AutoSize = true,
						AutoSizeMode = AutoSizeMode.GrowAndShrink
				};
				for (int i = 0; i < columns; i++)
						t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
				return t;
		}

		/// <summary>
		/// The top margin of 6 lines the label's text up with the neighbouring text boxes and
		/// combos in the same table row.
		/// </summary>
		static Label NewLabel(string text)
		{
				return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) };
		}

		static TextBox NewNumberBox()
		{
				return new TextBox { Width = 70, TextAlign = HorizontalAlignment.Right };
		}

		/// <summary>
		/// An instance method because it reads _barTypes. Each combo gets one BarItem per filtered
		/// type, in the sorted order.
		/// </summary>
		ComboBox NewBarCombo()
		{
				var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
				foreach (var bt in _barTypes) combo.Items.Add(new BarItem(bt));
				return combo;
		}

		/// <summary>
		/// Handlers are attached only after FillControls, so setting the initial values does not
		/// rerun Refresh2 once per control. The last call sets the initial enabling and preview.
		/// Stock length, top anchor, corner lap and the dowel inputs other than the checkboxes are
		/// not wired, so editing them does not call Refresh2.
		/// </summary>
		void LoadValues()
		{
				FillControls();
				EventHandler recalc = (s, e) => Refresh2();
				foreach (var chk in new[] { _chkOutside, _chkInside, _chkRelease, _chkTopCap, _chkTopHook, _chkTopOut, _chkTie,
						_chkCorner, _chkDowel, _chkDowelLong, _chkDowelShp })
						chk.CheckedChanged += recalc;
				foreach (var box in new[] { _txtStepV, _txtStepH, _txtCover, _txtShort, _txtRelease, _txtTopHook,
						_txtTieX, _txtTieY })
						box.TextChanged += recalc;
				_cmbV.SelectedIndexChanged += recalc;
				_cmbH.SelectedIndexChanged += recalc;
				Refresh2();
		}

		/// <summary>
		/// Copies every setting into its control. When a settings diameter is zero, SelectBar falls
		/// back to a default diameter: 12 for vertical and longitudinal dowel bars, 10 for
		/// horizontal, and 8 for ties and shpilka. The tie shape list is cleared first because
		/// LoadTemplate calls this again and would otherwise add duplicates.
		/// </summary>
		void FillControls()
		{
				_chkOutside.Checked = _settings.ReinforceOutside;
				_chkInside.Checked = _settings.ReinforceInside;
				// SelectBar looks for the stored type by element id first. Only if that fails does
				// it match by diameter.
				SelectBar(_cmbV, _settings.VerticalBarType, _settings.VerticalDiameterMm > 0 ? _settings.VerticalDiameterMm : 12);
				SelectBar(_cmbH, _settings.HorizontalBarType, _settings.HorizontalDiameterMm > 0 ? _settings.HorizontalDiameterMm : 10);
				_txtStepV.Text = Fmt(_settings.VerticalStepMm);
				_txtStepH.Text = Fmt(_settings.HorizontalStepMm);
				_txtCover.Text = Fmt(_settings.CoverMm);
				_txtStock.Text = Fmt(_settings.StockLengthMm);
				_txtShort.Text = Fmt(_settings.VerticalShortReductionMm);
				_chkRelease.Checked = _settings.VerticalReleaseEnabled;
				_txtRelease.Text = Fmt(_settings.VerticalReleaseMm);
				_chkTopHook.Checked = _settings.VerticalTopHookEnabled;
				_chkTopCap.Checked = _settings.TopWallCapEnabled;
				_txtTopHook.Text = Fmt(_settings.VerticalTopHookMm);
				_chkTopOut.Checked = _settings.VerticalTopHookOutward;
				_txtTopAnchor.Text = Fmt(_settings.VerticalTopAnchorMm);
				_chkCorner.Checked = _settings.CornerJoinEnabled;
				_txtCornerLap.Text = Fmt(_settings.CornerLapMm);
				_chkColJoin.Checked = _settings.JoinHorizontalsThroughColumns;
				_chkColSkip.Checked = _settings.SkipVerticalsInColumns;
				_chkDowel.Checked = _settings.FoundationDowels;
				_rbDowelStraight.Checked = _settings.FoundationDowelStraight;
				// Both radio buttons are set explicitly so exactly one of them is checked,
				// matching the single FoundationDowelStraight flag.
				_rbDowelLapka.Checked = !_settings.FoundationDowelStraight;
				_txtDowelLap.Text = Fmt(_settings.DowelLapMm);
				_chkDowelLong.Checked = _settings.DowelLongitudinal;
				SelectBar(_cmbDowelLong, _settings.DowelLongBarType, _settings.DowelLongDiameterMm > 0 ? _settings.DowelLongDiameterMm : 12);
				_txtDowelLongStep.Text = Fmt(_settings.DowelLongStepMm);
				_chkDowelShp.Checked = _settings.DowelShpilka;
				SelectBar(_cmbDowelShp, _settings.DowelShpilkaBarType, _settings.DowelShpilkaDiameterMm > 0 ? _settings.DowelShpilkaDiameterMm : 8);
				_txtDowelShpStep.Text = Fmt(_settings.DowelShpilkaStepMm);
				_chkTie.Checked = _settings.TieEnabled;
				SelectBar(_cmbTieBar, _settings.TieBarType, _settings.TieDiameterMm > 0 ? _settings.TieDiameterMm : 8);
				_txtTieX.Text = Fmt(_settings.TieStepXMm);
				_txtTieY.Text = Fmt(_settings.TieStepYMm);
				_cmbTieShape.Items.Clear();
				foreach (var sh in _shapes) _cmbTieShape.Items.Add(new ShapeItem(sh));
				SelectTieShape();
		}

		/// <summary>
		/// Recomputes which controls are enabled and pushes the current inputs to the preview.
		/// Release and top hook exclude each other. For example, with release checked, the release
		/// box and top cap are enabled, the top hook is disabled, and outward bending follows the
		/// top cap checkbox. With release unchecked, outward bending follows the top hook checkbox
		/// instead.
		/// </summary>
		void Refresh2()
		{
				_txtRelease.Enabled = _chkRelease.Checked;
				_chkTopCap.Enabled = _chkRelease.Checked;
				// Тепа учи: ёки юқорига выпуск, ёки қайириш — бирга эмас
				_chkTopHook.Enabled = !_chkRelease.Checked;
				_txtTopHook.Enabled = _chkTopHook.Enabled && _chkTopHook.Checked;
				// Outward bending only matters when some top bend exists: the top cap bend with
				// release on, or the top hook with release off.
				_chkTopOut.Enabled = _chkRelease.Checked ? _chkTopCap.Checked : _chkTopHook.Checked;
				_txtTopAnchor.Enabled = _chkTopOut.Enabled && _chkTopOut.Checked;
				_cmbTieBar.Enabled = _chkTie.Checked;
				_cmbTieShape.Enabled = _chkTie.Checked;
				_txtTieX.Enabled = _chkTie.Checked;
				_txtTieY.Enabled = _chkTie.Checked;
				_txtCornerLap.Enabled = _chkCorner.Checked;
				_rbDowelLapka.Enabled = _chkDowel.Checked;
				_rbDowelStraight.Enabled = _chkDowel.Checked;
				_txtDowelLap.Enabled = _chkDowel.Checked;
				_chkDowelLong.Enabled = _chkDowel.Checked;
				_chkDowelShp.Enabled = _chkDowel.Checked;
				// Each dowel sub-row is enabled only while both the main dowel checkbox and its
				// own checkbox are checked.
				_cmbDowelLong.Enabled = _chkDowelLong.Checked && _chkDowel.Checked;
				_txtDowelLongStep.Enabled = _chkDowelLong.Checked && _chkDowel.Checked;
				_cmbDowelShp.Enabled = _chkDowelShp.Checked && _chkDowel.Checked;
				_txtDowelShpStep.Enabled = _chkDowelShp.Checked && _chkDowel.Checked;

				var vt = _cmbV.SelectedItem as BarItem;   // ички (вертикал)
				var ht = _cmbH.SelectedItem as BarItem;   // ташқи (горизонтал)

				// Unknown values fall back to preview defaults: thickness 200, cover 40, diameters
				// 12 and 10, steps 200, reduction 600. SafeParse also returns the fallback for
				// blank, unparsable or negative text.
				_preview.ThicknessMm = _info.ThicknessMm > 0 ? _info.ThicknessMm : 200;
				_preview.CoverMm = SafeParse(_txtCover, 40);
				_preview.VerticalDiameterMm = vt != null ? vt.DiameterMm : 12;
				_preview.HorizontalDiameterMm = ht != null ? ht.DiameterMm : 10;
				_preview.VerticalStepMm = SafeParse(_txtStepV, 200);
				_preview.HorizontalStepMm = SafeParse(_txtStepH, 200);
				_preview.Outside = _chkOutside.Checked;
				_preview.Inside = _chkInside.Checked;
				_preview.ShortMm = SafeParse(_txtShort, 600);
				// With release unchecked, the preview shows no release length, whatever the box
				// holds.
				_preview.ReleaseMm = _chkRelease.Checked ? SafeParse(_txtRelease, 0) : 0;
				_preview.Invalidate();
		}

		/// <summary>
		/// Takes the lap length from RebarNormsRevit in feet and converts it to mm. The reduction
		/// is 1.5 × lap rounded up to 10 mm. For example, lap 430 gives 645, then ceil(64.5) × 10 =
		/// 650. The concrete class defaults to 25 when the info has none. The release checkbox
		/// state is left unchanged.
		/// </summary>
		void ApplyNorm()
		{
				// With no vertical bar selected, nothing is written.
				var bt = _cmbV.SelectedItem as BarItem;
				if (bt == null)
						return;
				int concreteClass = _info.ConcreteClass > 0 ? _info.ConcreteClass : 25;
				double lapMm = RebarNormsRevit.LapLengthFt(bt.BarType, concreteClass) * MmPerFt;
				double shortMm = System.Math.Ceiling(1.5 * lapMm / 10.0) * 10.0;
				_txtShort.Text = Fmt(shortMm);
				_txtRelease.Text = Fmt(lapMm);
				_lblNorm.Text = "СП 63 (B" + concreteClass + ", Ø" + Fmt(bt.DiameterMm) + "): нахлест " + Fmt(lapMm) + " мм, разбежка 1.5·l = " + Fmt(shortMm) + " мм.";
		}

		/// <summary>
		/// Saves state and closes with OK only after validation. When validation fails, the message
		/// has already been shown and the form stays open.
		/// </summary>
		void OnOk(object? sender, System.EventArgs e)
		{
				if (!ReadControls())
						return;
				SaveState(_settings);
				DialogResult = DialogResult.OK;
				Close();
		}

		/// <summary>
		/// Validates in order and writes each value into _settings as it goes. The first invalid
		/// field raises a FormatException, which is shown as a warning, and the method returns
		/// false. Values assigned before that field stay in _settings. SaveTemplate also calls
		/// this, so saving a template updates _settings too.
		/// </summary>
		bool ReadControls()
		{
				try
				{
						// A mesh needs at least one face.
						if (!_chkOutside.Checked && !_chkInside.Checked)
								throw new System.FormatException("Камида битта томонни (ташқи ёки ички) танланг.");
						var vBar = _cmbV.SelectedItem as BarItem;
						var hBar = _cmbH.SelectedItem as BarItem;
						if (vBar == null)
								throw new System.FormatException("Вертикал стержень диаметрини танланг.");
						if (hBar == null)
								throw new System.FormatException("Горизонтал стержень диаметрини танланг.");

						_settings.ReinforceOutside = _chkOutside.Checked;
						_settings.ReinforceInside = _chkInside.Checked;
						_settings.VerticalBarType = vBar.BarType;
						_settings.HorizontalBarType = hBar.BarType;
						_settings.VerticalDiameterMm = vBar.DiameterMm;
						_settings.HorizontalDiameterMm = hBar.DiameterMm;
						// ReadPositive accepts a comma as the decimal separator and rejects blank,
						// unparsable, zero and negative values.
						_settings.VerticalStepMm = ReadPositive(_txtStepV, "Вертикал қадам");
						_settings.HorizontalStepMm = ReadPositive(_txtStepH, "Горизонтал қадам");
						_settings.CoverMm = ReadPositive(_txtCover, "Ҳимоя қатлами");
						// Stock length must first pass ReadPositive and then be at least 2000 mm.
						// ApplyDict applies the same minimum when restoring.
						double stock = ReadPositive(_txtStock, "Стержень узунлиги");
						if (stock < 2000)
						{
								_txtStock.Focus();
								throw new System.FormatException("Стержень узунлиги камида 2000 мм бўлиши керак.");
						}
						_settings.StockLengthMm = stock;
						_settings.VerticalShortReductionMm = ReadNonNegative(_txtShort, "Разбежка");
						_settings.VerticalReleaseEnabled = _chkRelease.Checked;
						_settings.TopWallCapEnabled = _chkTopCap.Checked;
						// The release length is read only when release is enabled. Otherwise the
						// previous value stays in _settings and is written to state.
						if (_settings.VerticalReleaseEnabled)
								_settings.VerticalReleaseMm = ReadPositive(_txtRelease, "Выпуск");
						// Mirrors Refresh2: a top hook counts only when release is off, even if
						// its checkbox was left checked.
						_settings.VerticalTopHookEnabled = !_chkRelease.Checked && _chkTopHook.Checked;
						if (_settings.VerticalTopHookEnabled)
								_settings.VerticalTopHookMm = ReadPositive(_txtTopHook, "Тепа қайириш узунлиги");
						// The flag comes from Checked even when Refresh2 has disabled the
						// checkbox. The anchor length is read only while the box is checked, and
						// blank means 0.
						_settings.VerticalTopHookOutward = _chkTopOut.Checked;
						if (_chkTopOut.Checked)
								_settings.VerticalTopAnchorMm = ReadNonNegative(_txtTopAnchor, Lang.Pick("Ташқарига қайириш узунлиги", "Длина загиба наружу"));
						_settings.JoinHorizontalsThroughColumns = _chkColJoin.Checked;
						_settings.SkipVerticalsInColumns = _chkColSkip.Checked;
						_settings.CornerJoinEnabled = _chkCorner.Checked;
						if (_settings.CornerJoinEnabled)
						{
								double corner;
								// Parsed inline instead of through ReadNonNegative, with the same
								// rules: blank gives 0, a comma becomes a dot, and negative or
								// unparsable input fails.
								string t = (_txtCornerLap.Text ?? string.Empty).Trim().Replace(',', '.');
								if (t.Length == 0)
										corner = 0;
								else if (!double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out corner) || corner < 0)
								{
										_txtCornerLap.Focus();
										throw new System.FormatException("Илмоқ узунлиги 0 ёки мусбат сон бўлиши керак.");
								}
								_settings.CornerLapMm = corner;
						}
						_settings.FoundationDowels = _chkDowel.Checked;
						// The straight/lapka choice is stored even when dowels are off, so it
						// survives the next session.
						_settings.FoundationDowelStraight = _rbDowelStraight.Checked;
						if (_settings.FoundationDowels)
						{
								double dl;
								string t = (_txtDowelLap.Text ?? string.Empty).Trim().Replace(',', '.');
								if (t.Length == 0)
										dl = 0;
								else if (!double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dl) || dl < 0)
								{
										_txtDowelLap.Focus();
										throw new System.FormatException("Выпуск нахлест узунлиги 0 ёки мусбат сон бўлиши керак.");
								}
								_settings.DowelLapMm = dl;
								// Продольная / Шпилька (ихтиёрий)
								_settings.DowelLongitudinal = _chkDowelLong.Checked;
								if (_settings.DowelLongitudinal)
								{
										var dl2 = _cmbDowelLong.SelectedItem as BarItem;
										if (dl2 == null)
												throw new System.FormatException("Продольная диаметрини танланг.");
										_settings.DowelLongBarType = dl2.BarType;
										_settings.DowelLongDiameterMm = dl2.DiameterMm;
										_settings.DowelLongStepMm = ReadPositive(_txtDowelLongStep, "Продольная қадами");
								}
								_settings.DowelShpilka = _chkDowelShp.Checked;
								if (_settings.DowelShpilka)
								{
										var dw2 = _cmbDowelShp.SelectedItem as BarItem;
										if (dw2 == null)
												throw new System.FormatException("Шпилька диаметрини танланг.");
										_settings.DowelShpilkaBarType = dw2.BarType;
										_settings.DowelShpilkaDiameterMm = dw2.DiameterMm;
										_settings.DowelShpilkaStepMm = ReadPositive(_txtDowelShpStep, "Шпилька қадами");
								}
						}
						_settings.TieEnabled = _chkTie.Checked;
						if (_settings.TieEnabled)
						{
								var tb = _cmbTieBar.SelectedItem as BarItem;
								if (tb == null)
										throw new System.FormatException("S-боғловчи диаметрини танланг.");
								_settings.TieBarType = tb.BarType;
								_settings.TieDiameterMm = tb.DiameterMm;
								_settings.TieStepXMm = ReadPositive(_txtTieX, "S-боғловчи қадам X");
								_settings.TieStepYMm = ReadPositive(_txtTieY, "S-боғловчи қадам Y");
								var ts = _cmbTieShape.SelectedItem as ShapeItem;
								// With no shape selected, the shape id becomes InvalidElementId.
								// TieShapeName then writes an empty name.
								_settings.TieShapeId = ts != null ? ts.Shape.Id : ElementId.InvalidElementId;
						}

						// Checked only when the thickness is known and both faces are on. For
						// example, cover 40 with 10 and 12 mm bars needs 2 × (40 + 10 + 12) = 124
						// mm, which fits a 200 mm wall, but a 120 mm wall fails.
						double thick = _info.ThicknessMm > 0 ? _info.ThicknessMm : 0;
						if (thick > 0 && _chkOutside.Checked && _chkInside.Checked)
						{
								double needed = 2 * (_settings.CoverMm + hBar.DiameterMm + vBar.DiameterMm);
								if (needed >= thick)
										throw new System.FormatException("Девор қалинлиги (" + Fmt(thick) + " мм) икки томонлама сетка учун етарли эмас. Ҳимоя қатламини ёки диаметрларни камайтиринг.");
						}
						return true;
				}
				catch (System.FormatException ex)
				{
						LMessageBox.Show(this, ex.Message, "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return false;
				}
		}

		/// <summary>
		/// Returns true only for a non-loop shape of standard style whose hook at end 0 is 180° or
		/// more and whose hook at end 1 is not below 180°. Null, loop shapes, other styles and any
		/// exception all give false. SelectTieShape uses it only to reject a saved choice.
		/// </summary>
		static bool IsBadTieShape(RebarShape? sh)
		{
				try
				{
						if (sh == null || ShpilkaShape.IsLoop(sh))
								return false;
						if (sh.RebarStyle != RebarStyle.Standard)
								return false;
						return RebarCompat.GetDefaultHookAngle(sh, 0) >= 180 && !(RebarCompat.GetDefaultHookAngle(sh, 1) < 180);
				}
				catch { return false; }
		}

		/// <summary>
		/// Chooses the tie shape by priority: the saved id if it passes IsBadTieShape, then a shape
		/// ShpilkaShape.IsNamed matches as "Х_22", then the first loop shape, then the first name
		/// containing "22" once spaces are removed, then the first item. Only the first step checks
		/// IsBadTieShape. An empty list leaves nothing selected.
		/// </summary>
		void SelectTieShape()
		{
				int found = -1;
				// 1) Сақланган танлов мавжуд ва яроқли бўлса — шуни олдин
				for (int i = 0; i < _cmbTieShape.Items.Count; i++)
				{
						var si = (ShapeItem)_cmbTieShape.Items[i];
						if (_settings.TieShapeId != null && _settings.TieShapeId != ElementId.InvalidElementId
								&& si.Shape.Id == _settings.TieShapeId && !IsBadTieShape(si.Shape))
						{
								found = i; break;
						}
				}
				// 2) Номи Х_22
				if (found < 0)
						for (int i = 0; i < _cmbTieShape.Items.Count; i++)
								if (ShpilkaShape.IsNamed(((ShapeItem)_cmbTieShape.Items[i]).Shape, "Х_22"))
								{
										found = i; break;
								}

				// 3) Илмоқли шакл
				if (found < 0)
						for (int i = 0; i < _cmbTieShape.Items.Count; i++)
								if (ShpilkaShape.IsLoop(((ShapeItem)_cmbTieShape.Items[i]).Shape))
								{
										found = i; break;
								}
				// 4) Номида "22" бор шакл
				if (found < 0)
						for (int i = 0; i < _cmbTieShape.Items.Count; i++)
								if (((ShapeItem)_cmbTieShape.Items[i]).Shape.Name.Replace(" ", "").IndexOf("22", System.StringComparison.OrdinalIgnoreCase) >= 0)
								{
										found = i; break;
								}
				// 5) Топилмаса — биринчиси
				if (found < 0 && _cmbTieShape.Items.Count > 0)
						found = 0;
				if (found >= 0)
						_cmbTieShape.SelectedIndex = found;
		}

		/// <summary>
		/// The combo uses DropDown style so a new name can be typed as well as picked from the
		/// list. It is filled once here and refreshed after save and delete.
		/// </summary>
		FlowLayoutPanel BuildTemplateRow()
		{
				var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
						AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 4) };
				row.Controls.Add(new Label { Text = "Шаблон:", AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
				_cmbTemplate = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 230 };
				row.Controls.Add(_cmbTemplate);
				var btnLoad = new Button { Text = "Юклаш", AutoSize = true };
				btnLoad.Click += (s, e) => LoadTemplate();
				row.Controls.Add(btnLoad);
				var btnSave = new Button { Text = "Сақлаш", AutoSize = true };
				btnSave.Click += (s, e) => SaveTemplate();
				row.Controls.Add(btnSave);
				var btnDel = new Button { Text = "Ўчириш", AutoSize = true };
				btnDel.Click += (s, e) => DeleteTemplate();
				row.Controls.Add(btnDel);
				row.Controls.Add(new Label { Text = "Номини ёзиб «Сақлаш» — барча созламалар (арматура тури, қадам, выпуск, шпилька) шаблон бўлади; рўйхатдан танлаб «Юклаш».", AutoSize = true, MaximumSize = new Size(330, 0), ForeColor = Color.DimGray, Margin = new Padding(8, 3, 3, 3) });
				FillTemplateList(null);
				return row;
		}

		/// <summary>
		/// Lives under roaming ApplicationData, next to the state file in the same Devor folder.
		/// WriteDict creates the folder on first save.
		/// </summary>
		static string TemplateDir
		{
				get { return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PelraRel", "Devor", "templates"); }
		}

		// Файл номида ярамайдиган белгилар "_" га алмаштирилади; рўйхатда "Name" майдонидаги ном кўрсатилади
		static string TemplatePath(string name)
		{
				// Each character that is invalid in file names becomes '_'. For example, "a/b"
				// maps to "a_b.txt", so names that differ only in such characters share one file.
				// The real name is kept in the file's Name key.
				var ch = System.IO.Path.GetInvalidFileNameChars();
				var sb = new System.Text.StringBuilder();
				string s = name.Trim();
				for (int i = 0; i < s.Length; i++)
						sb.Append(System.Array.IndexOf(ch, s[i]) >= 0 ? '_' : s[i]);
				return System.IO.Path.Combine(TemplateDir, sb + ".txt");
		}

		/// <summary>
		/// Lists each template by its Name key, or by file name when the key is missing, blank or
		/// unreadable. Names are sorted case-insensitively in the current culture. Any failure, per
		/// file or overall, is ignored, leaving whatever was listed. A non-empty select value is
		/// put back as the combo text.
		/// </summary>
		void FillTemplateList(string select)
		{
				try
				{
						_cmbTemplate.Items.Clear();
						if (System.IO.Directory.Exists(TemplateDir))
						{
								var names = new System.Collections.Generic.List<string>();
								foreach (var f in System.IO.Directory.GetFiles(TemplateDir, "*.txt"))
								{
										string disp = System.IO.Path.GetFileNameWithoutExtension(f);
										try
										{
												string dn;
												if (ReadDict(f).TryGetValue("Name", out dn) && !string.IsNullOrWhiteSpace(dn))
														disp = dn.Trim();
										}
										catch { }
										names.Add(disp);
								}
								names.Sort(System.StringComparer.CurrentCultureIgnoreCase);
								foreach (var n in names)
										_cmbTemplate.Items.Add(n);
						}
						if (!string.IsNullOrEmpty(select))
								_cmbTemplate.Text = select;
				}
				catch { }
		}

		/// <summary>
		/// Returns the trimmed combo text. When it is blank, returns null after an information
		/// message and focus on the combo.
		/// </summary>
		string TemplateName()
		{
				string n = (_cmbTemplate.Text ?? "").Trim();
				if (n.Length == 0)
				{
						LMessageBox.Show(this, "Шаблон номини ёзинг ёки рўйхатдан танланг.", "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
						_cmbTemplate.Focus();
						return null;
				}
				return n;
		}

		/// <summary>
		/// Validates and copies the form into _settings before saving, so an invalid form blocks
		/// the save. An existing file is overwritten only after a Yes answer. The state file is not
		/// written here.
		/// </summary>
		void SaveTemplate()
		{
				string name = TemplateName();
				if (name == null)
						return;
				if (!ReadControls())
						return;
				try
				{
						string path = TemplatePath(name);
						if (System.IO.File.Exists(path) && LMessageBox.Show(this, "«" + name + "» шаблони бор. Устидан ёзилсинми?", "PelraRel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
								return;
						var dict = ToDict(_settings);
						// Stores the typed name, because TemplatePath may have changed characters
						// in the file name.
						dict["Name"] = name;
						WriteDict(path, dict);
						FillTemplateList(name);
				}
				catch (System.Exception ex) { LMessageBox.Show(this, ex.Message, "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
		}

		/// <summary>
		/// Applies a template on top of the current settings. Keys missing from the file keep their
		/// current values. Afterwards the controls are refilled and Refresh2 updates the enabling
		/// and preview.
		/// </summary>
		void LoadTemplate()
		{
				string name = TemplateName();
				if (name == null)
						return;
				try
				{
						string path = TemplatePath(name);
						if (!System.IO.File.Exists(path))
						{
								LMessageBox.Show(this, "«" + name + "» шаблони топилмади.", "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return;
						}
						// Турлар ва шакл шаблондан қайта танланади; топилмаса — диаметр бўйича
						_settings.VerticalBarType = null;
						_settings.HorizontalBarType = null;
						_settings.TieBarType = null;
						_settings.DowelLongBarType = null;
						_settings.DowelShpilkaBarType = null;
						_settings.TieShapeId = ElementId.InvalidElementId;
						// ApplyDict sets a type only when name and diameter both match. Otherwise
						// the reference stays null and FillControls selects by diameter.
						ApplyDict(_settings, ReadDict(path), _barTypes, _shapes);
						FillControls();
						Refresh2();
				}
				catch (System.Exception ex) { LMessageBox.Show(this, ex.Message, "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
		}

		/// <summary>
		/// A name with no file returns silently. The list is rebuilt and the text cleared only
		/// after the file is deleted.
		/// </summary>
		void DeleteTemplate()
		{
				string name = TemplateName();
				if (name == null)
						return;
				try
				{
						string path = TemplatePath(name);
						if (!System.IO.File.Exists(path))
								return;
						if (LMessageBox.Show(this, "«" + name + "» шаблони ўчирилсинми?", "PelraRel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
								return;
						System.IO.File.Delete(path);
						FillTemplateList(null);
						_cmbTemplate.Text = "";
				}
				catch (System.Exception ex) { LMessageBox.Show(this, ex.Message, "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
		}

		static string StateFile
		{
				get { return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PelraRel", "Devor", "state.txt"); }
		}

		/// <summary>
		/// Errors are ignored, so OK still closes the dialog even when the state file cannot be
		/// written.
		/// </summary>
		static void SaveState(PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models.DevorSettings s)
		{
				try { WriteDict(StateFile, ToDict(s)); }
				catch { }
		}

		/// <summary>
		/// Creates the folder, then writes one key=value line per entry in UTF-8. Carriage returns
		/// and line feeds in values become spaces, so each entry stays on one line for ReadDict.
		/// </summary>
		static void WriteDict(string path, System.Collections.Generic.Dictionary<string, string> d)
		{
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
				var sb = new System.Text.StringBuilder();
				foreach (var kv in d)
						sb.AppendLine(kv.Key + "=" + (kv.Value ?? "").Replace("\r", " ").Replace("\n", " "));
				System.IO.File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
		}

		/// <summary>
		/// Keys are case-insensitive. Each line is split at its first '=', so a value may itself
		/// contain '='. Lines with no '=' or starting with '=' are skipped, and a repeated key
		/// keeps its last value.
		/// </summary>
		static System.Collections.Generic.Dictionary<string, string> ReadDict(string path)
		{
				var d = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
				foreach (var line in System.IO.File.ReadAllLines(path))
				{
						int i = line.IndexOf('=');
						if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1);
				}
				return d;
		}

		/// <summary>
		/// Numbers go through Fmt in invariant culture, and booleans become "1" or "0". Bar types
		/// and the tie shape are stored by name rather than element id, so ApplyDict resolves them
		/// by name against the current document.
		/// </summary>
		static System.Collections.Generic.Dictionary<string, string> ToDict(PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models.DevorSettings s)
		{
				return new System.Collections.Generic.Dictionary<string, string>
				{
						["VDia"] = Fmt(s.VerticalDiameterMm),
						["HDia"] = Fmt(s.HorizontalDiameterMm),
						["VStep"] = Fmt(s.VerticalStepMm),
						["HStep"] = Fmt(s.HorizontalStepMm),
						["Cover"] = Fmt(s.CoverMm),
						["Stock"] = Fmt(s.StockLengthMm),
						["Short"] = Fmt(s.VerticalShortReductionMm),
						["RelOn"] = s.VerticalReleaseEnabled ? "1" : "0",
						["Rel"] = Fmt(s.VerticalReleaseMm),
						["CapOn"] = s.TopWallCapEnabled ? "1" : "0",
						["HookOn"] = s.VerticalTopHookEnabled ? "1" : "0",
						["Hook"] = Fmt(s.VerticalTopHookMm),
						["HookOut"] = s.VerticalTopHookOutward ? "1" : "0",
						["TopAnchor"] = Fmt(s.VerticalTopAnchorMm),
						["ColJoin"] = s.JoinHorizontalsThroughColumns ? "1" : "0",
						["ColSkip"] = s.SkipVerticalsInColumns ? "1" : "0",
						["TieOn"] = s.TieEnabled ? "1" : "0",
						["TieDia"] = Fmt(s.TieDiameterMm),
						["TieX"] = Fmt(s.TieStepXMm),
						["TieY"] = Fmt(s.TieStepYMm),
						["In"] = s.ReinforceInside ? "1" : "0",
						["CornerOn"] = s.CornerJoinEnabled ? "1" : "0",
						["CornerLap"] = Fmt(s.CornerLapMm),
						["DowelOn"] = s.FoundationDowels ? "1" : "0",
						["DowelStraight"] = s.FoundationDowelStraight ? "1" : "0",
						["DowelLap"] = Fmt(s.DowelLapMm),
						["DLongOn"] = s.DowelLongitudinal ? "1" : "0",
						["DLongDia"] = Fmt(s.DowelLongDiameterMm),
						["DLongStep"] = Fmt(s.DowelLongStepMm),
						["DShpOn"] = s.DowelShpilka ? "1" : "0",
						["DShpDia"] = Fmt(s.DowelShpilkaDiameterMm),
						["DShpStep"] = Fmt(s.DowelShpilkaStepMm),
						["Out"] = s.ReinforceOutside ? "1" : "0",
						["VType"] = TypeName(s.VerticalBarType),
						["HType"] = TypeName(s.HorizontalBarType),
						["TieType"] = TypeName(s.TieBarType),
						["DLongType"] = TypeName(s.DowelLongBarType),
						["DShpType"] = TypeName(s.DowelShpilkaBarType),
						["TieShape"] = TieShapeName(s)
				};
		}

		/// <summary>
		/// Gives "" for a null or invalid element, or when reading the name throws.
		/// </summary>
		static string TypeName(Autodesk.Revit.DB.Structure.RebarBarType t)
		{
				try { return t != null && t.IsValidObject ? (t.Name ?? "") : ""; } catch { return ""; }
		}

		/// <summary>
		/// Resolves the shape id through the tie bar type's document, so a missing tie bar type, an
		/// invalid id or a non-shape element gives "".
		/// </summary>
		static string TieShapeName(PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models.DevorSettings s)
		{
				try
				{
						if (s.TieShapeId == null || s.TieShapeId == Autodesk.Revit.DB.ElementId.InvalidElementId || s.TieBarType == null)
								return "";
						Autodesk.Revit.DB.Element el = s.TieBarType.Document.GetElement(s.TieShapeId);
						Autodesk.Revit.DB.Structure.RebarShape sh = el as Autodesk.Revit.DB.Structure.RebarShape;
						return sh != null ? (sh.Name ?? "") : "";
				}
				catch { return ""; }
		}

		/// <summary>
		/// Returns the first type whose name equals the stored one and whose diameter is within
		/// 0.01 mm of diameterMm. A diameter of zero or less skips the diameter check. A missing or
		/// empty key gives null, so the caller keeps its current type.
		/// </summary>
		static Autodesk.Revit.DB.Structure.RebarBarType FindType(System.Collections.Generic.IList<Autodesk.Revit.DB.Structure.RebarBarType> types,
				System.Collections.Generic.Dictionary<string, string> d, string key, double diameterMm)
		{
				string name;
				if (types == null || !d.TryGetValue(key, out name) || string.IsNullOrEmpty(name))
						return null;
				foreach (var t in types)
						if (t != null && t.Name == name && (diameterMm <= 0 || System.Math.Abs(t.BarNominalDiameter * MmPerFt - diameterMm) < 0.01))
								return t;
				return null;
		}

		/// <summary>
		/// A missing file or any error leaves the settings unchanged.
		/// </summary>
		static void LoadState(PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models.DevorSettings s, System.Collections.Generic.IList<Autodesk.Revit.DB.Structure.RebarBarType> types, System.Collections.Generic.IList<Autodesk.Revit.DB.Structure.RebarShape> shapes)
		{
				try
				{
						if (!System.IO.File.Exists(StateFile))
								return;
						ApplyDict(s, ReadDict(StateFile), types, shapes);
				}
				catch { }
		}

		/// <summary>
		/// Each value is applied only when its key exists and passes its range check. Otherwise the
		/// current value stays. Booleans are true only for exactly "1". Diameters are set before
		/// types because FindType compares against them. An exception stops the remaining
		/// assignments without any message.
		/// </summary>
		static void ApplyDict(PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models.DevorSettings s, System.Collections.Generic.Dictionary<string, string> d,
				System.Collections.Generic.IList<Autodesk.Revit.DB.Structure.RebarBarType> types, System.Collections.Generic.IList<Autodesk.Revit.DB.Structure.RebarShape> shapes)
		{
				try
				{
						double v;
						if (TryD(d, "VDia", out v) && v > 0) s.VerticalDiameterMm = v;
						if (TryD(d, "HDia", out v) && v > 0) s.HorizontalDiameterMm = v;
						if (TryD(d, "VStep", out v) && v > 0) s.VerticalStepMm = v;
						if (TryD(d, "HStep", out v) && v > 0) s.HorizontalStepMm = v;
						if (TryD(d, "Cover", out v) && v > 0) s.CoverMm = v;
						// Uses the same 2000 mm minimum as ReadControls, so an older or edited
						// file cannot restore a shorter stock length.
						if (TryD(d, "Stock", out v) && v >= 2000) s.StockLengthMm = v;
						if (TryD(d, "Short", out v) && v >= 0) s.VerticalShortReductionMm = v;
						if (TryD(d, "Rel", out v) && v > 0) s.VerticalReleaseMm = v;
						if (d.ContainsKey("RelOn")) s.VerticalReleaseEnabled = d["RelOn"] == "1";
						if (d.ContainsKey("CapOn")) s.TopWallCapEnabled = d["CapOn"] == "1";
						if (TryD(d, "Hook", out v) && v > 0) s.VerticalTopHookMm = v;
						if (d.ContainsKey("HookOn")) s.VerticalTopHookEnabled = d["HookOn"] == "1";
						if (d.ContainsKey("HookOut")) s.VerticalTopHookOutward = d["HookOut"] == "1";
						if (TryD(d, "TopAnchor", out v) && v >= 0) s.VerticalTopAnchorMm = v;
						if (d.ContainsKey("ColJoin")) s.JoinHorizontalsThroughColumns = d["ColJoin"] == "1";
						if (d.ContainsKey("ColSkip")) s.SkipVerticalsInColumns = d["ColSkip"] == "1";
						if (TryD(d, "TieDia", out v) && v > 0) s.TieDiameterMm = v;
						if (TryD(d, "TieX", out v) && v > 0) s.TieStepXMm = v;
						if (TryD(d, "TieY", out v) && v > 0) s.TieStepYMm = v;
						if (d.ContainsKey("TieOn")) s.TieEnabled = d["TieOn"] == "1";
						if (d.ContainsKey("In")) s.ReinforceInside = d["In"] == "1";
						if (d.ContainsKey("CornerOn")) s.CornerJoinEnabled = d["CornerOn"] == "1";
						if (TryD(d, "CornerLap", out v) && v >= 0) s.CornerLapMm = v;
						if (d.ContainsKey("DowelOn")) s.FoundationDowels = d["DowelOn"] == "1";
						if (d.ContainsKey("DowelStraight")) s.FoundationDowelStraight = d["DowelStraight"] == "1";
						if (TryD(d, "DowelLap", out v) && v >= 0) s.DowelLapMm = v;
						if (d.ContainsKey("DLongOn")) s.DowelLongitudinal = d["DLongOn"] == "1";
						if (TryD(d, "DLongDia", out v) && v > 0) s.DowelLongDiameterMm = v;
						if (TryD(d, "DLongStep", out v) && v > 0) s.DowelLongStepMm = v;
						if (d.ContainsKey("DShpOn")) s.DowelShpilka = d["DShpOn"] == "1";
						if (TryD(d, "DShpDia", out v) && v > 0) s.DowelShpilkaDiameterMm = v;
						if (TryD(d, "DShpStep", out v) && v > 0) s.DowelShpilkaStepMm = v;
						if (d.ContainsKey("Out")) s.ReinforceOutside = d["Out"] == "1";

						// Each type is replaced only when FindType finds a match. An unmatched
						// name keeps the type already in the settings.
						Autodesk.Revit.DB.Structure.RebarBarType t;
						if ((t = FindType(types, d, "VType", s.VerticalDiameterMm)) != null) s.VerticalBarType = t;
						if ((t = FindType(types, d, "HType", s.HorizontalDiameterMm)) != null) s.HorizontalBarType = t;
						if ((t = FindType(types, d, "TieType", s.TieDiameterMm)) != null) s.TieBarType = t;
						if ((t = FindType(types, d, "DLongType", s.DowelLongDiameterMm)) != null) s.DowelLongBarType = t;
						if ((t = FindType(types, d, "DShpType", s.DowelShpilkaDiameterMm)) != null) s.DowelShpilkaBarType = t;
						string tieShape;
						// Takes the first shape with exactly the stored name. An empty name or no
						// match leaves TieShapeId unchanged.
						if (shapes != null && d.TryGetValue("TieShape", out tieShape) && !string.IsNullOrEmpty(tieShape))
								foreach (Autodesk.Revit.DB.Structure.RebarShape sh in shapes)
										if (sh != null && sh.Name == tieShape) { s.TieShapeId = sh.Id; break; }
				}
				catch { }
		}

		/// <summary>
		/// Parses in invariant culture without replacing commas, which fits values written by Fmt.
		/// A missing key returns false with v set to 0.
		/// </summary>
		static bool TryD(System.Collections.Generic.Dictionary<string, string> d, string k, out double v)
		{
				v = 0;
				return d.ContainsKey(k) && double.TryParse(d[k], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
		}

		/// <summary>
		/// Trims the text and turns a comma into a dot first, so "12,5" reads as 12.5. On failure
		/// it focuses the box and throws FormatException, which ReadControls catches and shows.
		/// </summary>
		static double ReadPositive(TextBox box, string name)
		{
				double value;
				if (!double.TryParse((box.Text ?? string.Empty).Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) || value <= 0)
				{
						box.Focus();
						throw new System.FormatException(name + " 0 дан катта сон бўлиши керак.");
				}
				return value;
		}

		/// <summary>
		/// Blank text returns 0 instead of failing. Otherwise it follows the same parsing as
		/// ReadPositive, but zero is allowed.
		/// </summary>
		static double ReadNonNegative(TextBox box, string name)
		{
				double value;
				string t = (box.Text ?? string.Empty).Trim().Replace(',', '.');
				if (t.Length == 0)
						return 0;
				if (!double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) || value < 0)
				{
						box.Focus();
						throw new System.FormatException(name + " 0 ёки мусбат сон бўлиши керак.");
				}
				return value;
		}

		/// <summary>
		/// Never throws. Blank, unparsable or negative text gives the fallback, so the preview
		/// always gets a usable number while the user is typing.
		/// </summary>
		static double SafeParse(TextBox box, double fallback)
		{
				double v;
				return double.TryParse((box.Text ?? string.Empty).Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) && v >= 0 ? v : fallback;
		}

		/// <summary>
		/// Up to three decimals in invariant culture, without trailing zeros. For example, 12.34567
		/// becomes "12.346" and 200.0 becomes "200".
		/// </summary>
		static string Fmt(double value)
		{
				return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Picks the item whose type has the same element id. Failing that, it picks the first item
		/// within 0.01 mm of the default diameter. Failing that too, it picks the first item. An
		/// empty combo is left with no selection.
		/// </summary>
		static void SelectBar(ComboBox combo, RebarBarType selected, double defaultDiameterMm)
		{
				if (selected != null)
				{
						for (int i = 0; i < combo.Items.Count; i++)
								if (combo.Items[i] is BarItem b && b.BarType.Id == selected.Id)
								{
										combo.SelectedIndex = i;
										return;
								}
				}
				// Тури топилмаса — диаметр бўйича
				for (int i = 0; i < combo.Items.Count; i++)
						if (combo.Items[i] is BarItem b && System.Math.Abs(b.DiameterMm - defaultDiameterMm) < 0.01)
						{
								combo.SelectedIndex = i;
								return;
						}
				if (combo.Items.Count > 0)
						combo.SelectedIndex = 0;
		}

		/// <summary>
		/// A combo item carrying the bar type and its diameter converted to mm, which is computed
		/// once when the item is created. ToString gives the type name the combo displays.
		/// </summary>
		[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
		sealed class BarItem
		{
				public RebarBarType BarType { get; private set; }
				public double DiameterMm { get; private set; }
				public BarItem(RebarBarType barType)
				{
						BarType = barType;
						DiameterMm = barType.BarNominalDiameter * MmPerFt;
				}
				public override string ToString() { return BarType.Name; }
		}
}
}
