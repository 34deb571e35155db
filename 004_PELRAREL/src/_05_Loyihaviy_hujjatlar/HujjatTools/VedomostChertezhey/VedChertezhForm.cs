/*
 * Modal dialog that gathers the sheet-list options: title, schedule name, sheet-number prefix,
 * note parameter name, an only-scheduled flag and a target sheet. Rows are laid out top to bottom
 * with a running y offset, labels at x 18 and inputs at x 230. Clicking OK builds the settings
 * from the trimmed inputs and closes with DialogResult.OK. Cancel closes without assigning
 * Settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;
using PelraRel.Core.UI;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VedomostChertezhey
{
    public sealed class VedChertezhForm : PelrarelForm
    {
        private readonly TextBox _prefix, _note, _title, _name;
        private readonly CheckBox _onlyScheduled;
        private readonly ComboBox _placeOn;

        public VedChertezhSettings Settings { get; private set; } = null!;

        public VedChertezhForm(List<SheetInfo> sheets, string defaultName)
        {
            Text = "PelraRel — Ведомость рабочих чертежей";
            Width = 560; Height = 420;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);

            Controls.Add(new Label
            {
                Text = "Листлар рўйхатидан ведомость (ГОСТ 21.101)",
                AutoSize = true, Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Location = new Point(18, 14)
            });

            // Each row advances y by 26 to 38 pixels, and gray hint labels take their own 26-pixel
            // row beneath their input.
            int y = 56;
            AddLabel("Сарлавҳа:", y); _title = Box(
                "Ведомость рабочих чертежей основного комплекта", y); y += 38;
            AddLabel("Жадвал номи:", y); _name = Box(defaultName, y); y += 38;
            AddLabel("Фақат рақами шу билан бошланади:", y);
            _prefix = Box("", y); y += 26;
            Controls.Add(new Label
            {
                Text = "(масалан «АР-» — бўш қолдирсангиз, ҳамма листлар)",
                AutoSize = true, ForeColor = Color.Gray, Location = new Point(230, y)
            });
            y += 26;
            AddLabel("«Примечание» параметри:", y);
            _note = Box("Примечание", y); y += 26;
            Controls.Add(new Label
            {
                Text = "(листда шу номли параметр бўлса, устун қўшилади)",
                AutoSize = true, ForeColor = Color.Gray, Location = new Point(230, y)
            });
            y += 28;

            _onlyScheduled = new CheckBox
            {
                Text = "Фақат «Появляется в списке листов» белгиланганлар",
                AutoSize = true, Checked = true, Location = new Point(18, y)
            };
            Controls.Add(_onlyScheduled); y += 34;

            AddLabel("Қайси листга жойлаш:", y);
            _placeOn = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(230, y - 4), Size = new Size(300, 26)
            };
            // The first entry is a plain string, not a SheetInfo, so choosing it makes PlaceOn
            // null through the as cast.
            _placeOn.Items.Add("(листга жойламаслик)");
            // A null sheet list is tolerated and simply leaves only the no-placement entry.
            foreach (var sh in sheets ?? new List<SheetInfo>()) _placeOn.Items.Add(sh);
            // The first real sheet is preselected when any exist; otherwise the no-placement entry
            // is.
            _placeOn.SelectedIndex = _placeOn.Items.Count > 1 ? 1 : 0;
            Controls.Add(_placeOn);

            var ok = new Button { Text = "Яратиш", Size = new Size(120, 34), Location = new Point(310, 330) };
            ok.Click += OnOk;
            // Cancel closes through its DialogResult alone, while OK needs a handler so that
            // Settings is filled before the form closes.
            var cancel = new Button { Text = "Бекор", Size = new Size(90, 34), Location = new Point(440, 330), DialogResult = DialogResult.Cancel };
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
        }

        private void AddLabel(string text, int y) =>
            Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(18, y) });

        private TextBox Box(string text, int y)
        {
            // The box is shifted 4 pixels up to line up with its label's text.
            var t = new TextBox { Text = text, Location = new Point(230, y - 4), Size = new Size(300, 26) };
            Controls.Add(t); return t;
        }

        private void OnOk(object? sender, EventArgs e)
        {
            // Only an empty schedule name falls back to the default. An empty prefix or note name
            // stays empty, which means no prefix filter and no note column.
            Settings = new VedChertezhSettings
            {
                NumberPrefix = (_prefix.Text ?? "").Trim(),
                OnlyScheduled = _onlyScheduled.Checked,
                NoteParam = (_note.Text ?? "").Trim(),
                Title = (_title.Text ?? "").Trim(),
                ScheduleName = string.IsNullOrWhiteSpace(_name.Text)
                    ? "PelraRel_Ведомость рабочих чертежей" : _name.Text.Trim(),
                PlaceOn = _placeOn.SelectedItem as SheetInfo
            };
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
