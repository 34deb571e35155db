using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelraRel._08_CDE.Models;
using PelraRel._08_CDE.Services;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._08_CDE.Forms
{
    /// <summary>СОДдан RVT очиш: лойиҳа → ҳужжат → версия; OK билан ёпилганда танлов Document/Version'да.</summary>
    public sealed class CdeOpenForm : PelrarelForm
    {
        private readonly ComboBox _project = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 480 };
        private readonly ComboBox _document = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 480 };
        private readonly ListBox _versions = new ListBox { Width = 480, Height = 140 };
        private readonly Button _open;

        public CdeApiClient Client { get; private set; }
        public CdeProjectDto Project => _project.SelectedItem as CdeProjectDto;
        public CdeDocumentDto Document => _document.SelectedItem as CdeDocumentDto;
        public CdeDocumentVersionDto Version => _versions.SelectedItem as CdeDocumentVersionDto;

        public CdeOpenForm()
        {
            Text = Lang.Pick("PelraRel CDE — СОДдан очиш", "PelraRel CDE — Открыть из СОД");
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);
            var root = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            root.Controls.Add(new Label { AutoSize = true, Text = Lang.Pick("Лойиҳа:", "Проект:") });
            root.Controls.Add(_project);
            root.Controls.Add(new Label { AutoSize = true, Text = Lang.Pick("Ҳужжат (RVT):", "Документ (RVT):") });
            root.Controls.Add(_document);
            root.Controls.Add(new Label { AutoSize = true, Text = Lang.Pick("Версия:", "Версия:") });
            root.Controls.Add(_versions);
            _open = StyleButton(new Button { Width = 140, Text = Lang.Pick("Очиш", "Открыть"), Enabled = false });
            _open.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            root.Controls.Add(_open);
            Controls.Add(root);

            _project.SelectedIndexChanged += async (s, e) => await Safe(LoadDocumentsAsync);
            _document.SelectedIndexChanged += async (s, e) => await Safe(LoadVersionsAsync);
            _versions.SelectedIndexChanged += (s, e) => _open.Enabled = Version != null;
            Shown += async (s, e) =>
            {
                Client = await CdeSession.EnsureAsync(this, false);
                if (Client == null) { Close(); return; }
                foreach (var p in CdeSession.Projects) _project.Items.Add(p);
                if (_project.Items.Count > 0) _project.SelectedIndex = 0;
            };
        }

        private async Task LoadDocumentsAsync()
        {
            _document.Items.Clear();
            _versions.Items.Clear();
            if (Project == null) return;
            foreach (var d in (await Client.GetDocumentsAsync(Project.id)).Where(x => CdeLinksForm.IsRvt(x.fileName)).OrderBy(x => x.fileName))
                _document.Items.Add(d);
            if (_document.Items.Count > 0) _document.SelectedIndex = 0;
        }

        private async Task LoadVersionsAsync()
        {
            _versions.Items.Clear();
            if (Document == null) return;
            foreach (var v in (await Client.GetVersionsAsync(Document.id)).OrderByDescending(x => x.versionNo)) _versions.Items.Add(v);
            if (_versions.Items.Count > 0) _versions.SelectedIndex = 0;
        }

        private async Task Safe(Func<Task> action)
        {
            try { await action(); }
            catch (Exception ex) { LMessageBox.Show(this, ex.Message, "PelraRel CDE", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
