/*
 * Modal WinForms dialog for picking one existing Revit schedule from a drop-down. The constructor
 * filters and sorts the schedules, fills the combo box with wrapper items, preselects one, and
 * wires OK to copy the chosen Id into SelectedScheduleId. On Cancel, or with nothing selected, the
 * result stays InvalidElementId.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using PelraRel.Core.UI;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    /// <summary>
    /// Тайёр Revit спецификация (ведомость) жадвалларини рўйхатдан танлатади.
    /// Натижа: <see cref="SelectedScheduleId"/> = танланган жадвал ID'си ёки InvalidElementId.
    /// </summary>
    public class ColumnScheduleSelectionForm : PelrarelForm
    {
        public ElementId SelectedScheduleId { get; private set; } = ElementId.InvalidElementId;

        public ColumnScheduleSelectionForm(string title, string message, IEnumerable<ViewSchedule> schedules) : this(title, message, schedules, ElementId.InvalidElementId) { }
        public ColumnScheduleSelectionForm(string title, string message,
            IEnumerable<ViewSchedule> schedules, ElementId preselectId)
        {
            // A null input becomes an empty list, and null entries and view templates are dropped.
            // Sorting by name keeps the combo box order identical to this list, which FindIndex
            // relies on.
            _schedules = (schedules ?? Enumerable.Empty<ViewSchedule>())
                .Where(x => x != null && !x.IsTemplate)
                .OrderBy(x => x.Name).ToList();

            Text = title ?? "PelraRel";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 145);

            var lbl = new Label { Left = 12, Top = 12, Width = 530, Height = 38, Text = message ?? "Тайёр Revit жадвалини танланг." };
            _combo = new ComboBox { Left = 12, Top = 55, Width = 530, DropDownStyle = ComboBoxStyle.DropDownList, DropDownHeight = 400 };
            foreach (var s in _schedules) _combo.Items.Add(new ScheduleItem(s));
            if (_combo.Items.Count > 0)
            {
                // A null or unmatched preselectId falls back to the first schedule. With no
                // schedules nothing is selected, and OK leaves the result invalid.
                int pre = preselectId == null ? -1
                    : _schedules.FindIndex(x => x.Id == preselectId);
                _combo.SelectedIndex = pre >= 0 ? pre : 0;
            }

            var ok = new Button { Text = "Танлаш", Left = 365, Top = 100, Width = 85, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Бекор қилиш", Left = 457, Top = 100, Width = 85, DialogResult = DialogResult.Cancel };
            AcceptButton = ok; CancelButton = cancel;

            Controls.Add(lbl); Controls.Add(_combo); Controls.Add(ok); Controls.Add(cancel);
            // The button's DialogResult closes the dialog, but this Click handler runs first.
            // SelectedScheduleId is therefore set before ShowDialog returns.
            ok.Click += (s, e) =>
            {
                var sel = _combo.SelectedItem as ScheduleItem;
                if (sel != null)
                    SelectedScheduleId = sel.Schedule.Id;
            };
        }

        private sealed class ScheduleItem
        {
            public ViewSchedule Schedule { get; }
            public ScheduleItem(ViewSchedule schedule) { Schedule = schedule; }
            /// <summary>
            /// The combo box displays each item through ToString, so the list shows schedule names.
            /// </summary>
            public override string ToString() => Schedule?.Name ?? string.Empty;
        }

        private readonly ComboBox _combo;
        private readonly List<ViewSchedule> _schedules;
    }
}
