using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using PelraRel._08_CDE.Models;
using PelraRel._08_CDE.Services;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._08_CDE.Forms
{
    /// <summary>
    /// Иш бўлаклари: танланган элементларни ҳажмлари билан СОДдаги иш бўлагига юбориш ёки
    /// иш бўлаги элементларини моделда танлаш (ElementsToSelect, OK билан ёпилади).
    /// </summary>
    public sealed class CdeZonesForm : PelrarelForm
    {
        private readonly Document _doc;
        private readonly ICollection<ElementId> _selection;
        private readonly ComboBox _project = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
        private readonly ComboBox _zone = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
        private readonly Button _send, _select;
        private readonly TextBox _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 520, Height = 140 };
        private CdeApiClient _client;

        public List<ElementId> ElementsToSelect { get; private set; }

        public CdeZonesForm(Document doc, ICollection<ElementId> selection)
        {
            _doc = doc;
            _selection = selection;
            Text = Lang.Pick("PelraRel CDE — Иш бўлаклари", "PelraRel CDE — Захватки");
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);
            var root = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            root.Controls.Add(new Label { AutoSize = true, Text = Lang.Pick("Лойиҳа:", "Проект:") });
            root.Controls.Add(_project);
            root.Controls.Add(new Label { AutoSize = true, Text = Lang.Pick("Иш бўлаги:", "Захватка:") });
            root.Controls.Add(_zone);
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            _send = StyleButton(new Button { Width = 250, Text = Lang.Pick("Танланганларни юбориш (", "Отправить выбранные (") + selection.Count + ")", Enabled = false });
            _select = StyleButton(new Button { Width = 200, Text = Lang.Pick("Моделда танлаш", "Выбрать в модели"), Enabled = false });
            buttons.Controls.Add(_send);
            buttons.Controls.Add(_select);
            root.Controls.Add(buttons);
            root.Controls.Add(_log);
            Controls.Add(root);

            _project.SelectedIndexChanged += async (s, e) => await Run(LoadZonesAsync);
            _send.Click += async (s, e) => await Run(SendAsync);
            _select.Click += (s, e) => SelectZone();
            Shown += async (s, e) => await Run(ConnectAsync);
        }

        /// <summary>Иш бўлагига юбориладиган маълумот: элементлар UniqueId'лари, категориялар бўйича ҳажмлар, асосий қават.</summary>
        public static CdeJson Payload(ZoneQuantities q, string model) =>
            new CdeJson().Str("model", model).StrArray("uniqueIds", q.UniqueIds)
                .Num("volumeM3", q.VolumeM3).Num("areaM2", q.AreaM2).Num("lengthM", q.LengthM).Str("mainLevel", q.MainLevel)
                .ObjArray("rows", q.Rows.Select(r => new CdeJson().Str("category", r.Category).Int("count", r.Count)
                    .Num("volumeM3", r.VolumeM3).Num("areaM2", r.AreaM2).Num("lengthM", r.LengthM)));

        /// <summary>Иш бўлагининг моделда бор элементлари.</summary>
        public static List<ElementId> ElementsOf(Document doc, CdeZoneDto zone) =>
            (zone?.uniqueIds ?? new List<string>()).Select(doc.GetElement).Where(e => e != null).Select(e => e.Id).ToList();

        private async Task ConnectAsync()
        {
            _client = await CdeSession.EnsureAsync(this, false);
            if (_client == null) { Close(); return; }
            foreach (var p in CdeSession.Projects) _project.Items.Add(p);
            var last = CdeSession.Projects.FirstOrDefault(p => p.id == CdeSession.LastProjectId);
            if (last != null) _project.SelectedItem = last;
            else if (_project.Items.Count > 0) _project.SelectedIndex = 0;
        }

        private async Task LoadZonesAsync()
        {
            _zone.Items.Clear();
            if (!(_project.SelectedItem is CdeProjectDto project) || _client == null) return;
            CdeSession.LastProjectId = project.id;
            foreach (var z in await _client.GetZonesAsync(project.id)) _zone.Items.Add(z);
            if (_zone.Items.Count > 0) _zone.SelectedIndex = 0;
            else Log(Lang.Pick("Лойиҳада иш бўлаклари йўқ.", "В проекте нет захваток."));
        }

        private async Task SendAsync()
        {
            if (!(_zone.SelectedItem is CdeZoneDto zone) || _client == null) return;
            var q = ZoneQuantities.From(_doc, _selection);
            var z = await _client.SendZoneElementsAsync(zone.id, Payload(q, CdeWorkPlanSync.ModelName(_doc)).ToString());
            Log(z.name + ": " + q.Count + Lang.Pick(" элемент, ", " элем., ") + q.VolumeM3.ToString("0.##") + " м³, " + q.AreaM2.ToString("0.##") + " м²");
        }

        private void SelectZone()
        {
            if (!(_zone.SelectedItem is CdeZoneDto zone)) return;
            ElementsToSelect = ElementsOf(_doc, zone);
            if (ElementsToSelect.Count == 0) { Log(Lang.Pick("Моделда бу иш бўлаги элементлари йўқ.", "В модели нет элементов этой захватки.")); return; }
            DialogResult = DialogResult.OK;
            Close();
        }

        private async Task Run(Func<Task> action)
        {
            _send.Enabled = _select.Enabled = false;
            try { await action(); }
            catch (Exception ex) { Log(Lang.Pick("Хато: ", "Ошибка: ") + ex.Message); }
            finally
            {
                bool ready = _client != null && _zone.SelectedItem != null;
                _send.Enabled = ready && _selection.Count > 0;
                _select.Enabled = ready;
            }
        }

        private void Log(string text)
        {
            if (!IsDisposed) _log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine);
        }
    }
}
