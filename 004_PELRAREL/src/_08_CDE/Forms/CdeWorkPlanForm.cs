/*
 * Compares the Revit model's sheets with the work plan of a chosen project section on a CDE
 * server, matched by sheet number. The constructor collects the sheets once, builds the dialog,
 * and restores the saved binding for this model, or guesses the section from the model name. When
 * the form is shown it connects at once if a session already exists; otherwise the user presses
 * the connect button. Connecting fills the project list, and syncing saves the binding, sends the
 * collected sheets and logs the counts returned. Both actions go through Run, which locks the
 * buttons while a call is in flight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using PelraRel._08_CDE.Models;
using PelraRel._08_CDE.Services;
using PelraRel.Core.UI;
using PelraRel.Core.Localization;
using Color = System.Drawing.Color;

namespace PelraRel._08_CDE.Forms
{
    /// <summary>
    /// Моделдаги варақларни СОД'даги лойиҳанинг танланган бўлимининг «Иш режаси»
    /// билан варақ рақами бўйича солиштиради: режадаги варақ ҳолати (варақ яратилган /
    /// кўринишлар бор / моделда йўқ) ўзи янгиланади.
    /// </summary>
    public sealed class CdeWorkPlanForm : PelrarelForm
    {
        /// <summary>
        /// Section codes offered in the editable section box and searched for in the model name by
        /// GuessSection.
        /// </summary>
        private static readonly string[] Sections =
        {
            "АР", "КР", "КЖ", "КМ", "ОВ", "ВК", "ЭОМ", "СС", "ТХ", "ГП"
        };

        private readonly Document _doc;
        private readonly string _modelKey;
        /// <summary>
        /// Gathered once in the constructor. The same list feeds the sheet-count label and every
        /// sync, so sheets added while the dialog is open are not sent.
        /// </summary>
        private readonly List<CdeRevitSheetDto> _sheets;

        private readonly ComboBox _project;
        private readonly ComboBox _section;
        private readonly CheckBox _auto;
        private readonly Button _connect;
        private readonly Button _sync;
        private readonly TextBox _log;
        /// <summary>
        /// Stays null until a connection succeeds; SyncAsync and Run's button re-enable both test
        /// it.
        /// </summary>
        private CdeApiClient? _client;

        public CdeWorkPlanForm(Document doc)
        {
            _doc = doc;
            _modelKey = CdeRevitLinks.ModelKey(doc);
            _sheets = CdeWorkPlanSync.Collect(doc);

            _project = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
            // Left editable, unlike the project box, so a code outside Sections can be typed;
            // SyncAsync trims whatever text is there.
            _section = new ComboBox { Width = 120 };
            _auto = new CheckBox
            {
                AutoSize = true,
                Checked = true,
                Text = Lang.Pick("«СОДга юбориш» дан кейин ўзи синхронлансин",
                    "Синхронизировать автоматически после «Отправить в СОД»"),
            };
            _connect = new Button { Text = Lang.Pick("Уланиш", "Подключиться"), Width = 120, Height = 28 };
            // Starts disabled and is only re-enabled by Run once a client exists and projects are
            // loaded.
            _sync = new Button
            {
                Text = Lang.Pick("Синхронлаш", "Синхронизировать"),
                Width = 160,
                Height = 30,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Enabled = false,
            };
            _log = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Width = 560,
                Height = 170,
                BackColor = System.Drawing.SystemColors.Window,
            };

            Text = Lang.Pick("PelraRel CDE — Иш режаси", "PelraRel CDE — План работ");
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StartPosition = FormStartPosition.CenterScreen;
            Padding = new Padding(12);

            var root = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
            };

            root.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(560, 0),
                Text = Lang.Pick(
                    "Моделдаги варақлар CDE'даги «Иш режаси» билан варақ рақами бўйича солиштирилади: " +
                    "режадаги варақ ҳолати («варақ яратилган», «кўринишлар бор», «моделда йўқ») ўзи янгиланади.",
                    "Листы модели сопоставляются с «Планом работ» в CDE по номеру листа: " +
                    "состояние листа в плане («лист создан», «есть виды», «нет в модели») обновляется само."),
                ForeColor = Color.DimGray,
                Padding = new Padding(0, 0, 0, 8),
            });

            var pr = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            pr.Controls.Add(Lbl(Lang.Pick("Лойиҳа:", "Проект:")));
            pr.Controls.Add(_project);
            pr.Controls.Add(_connect);
            root.Controls.Add(pr);

            var sec = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            sec.Controls.Add(Lbl(Lang.Pick("Бўлим:", "Раздел:")));
            _section.Items.AddRange(Sections);
            sec.Controls.Add(_section);
            sec.Controls.Add(new Label
            {
                AutoSize = true,
                Text = Lang.Pick("Моделда варақлар: ", "Листов в модели: ") + _sheets.Count,
                ForeColor = Color.DimGray,
                Padding = new Padding(12, 6, 0, 0),
            });
            root.Controls.Add(sec);

            root.Controls.Add(_auto);
            root.Controls.Add(_log);

            var actions = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Width = 560,
            };
            var close = new Button
            {
                Text = Lang.Pick("Ёпиш", "Закрыть"),
                Width = 100,
                Height = 30,
                DialogResult = DialogResult.Cancel,
            };
            actions.Controls.Add(close);
            actions.Controls.Add(_sync);
            root.Controls.Add(actions);
            Controls.Add(root);
            CancelButton = close;

            var existing = CdeLinkStore.FindWorkPlan(_modelKey);
            // A saved section wins only when it is non-blank; otherwise the model name is searched
            // for a code.
            var guessed = existing is not null && !string.IsNullOrWhiteSpace(existing.Section)
                ? existing.Section
                : GuessSection();
            _section.Text = guessed;
            // The auto-sync box keeps its default of checked unless a saved binding exists.
            if (existing is not null)
                _auto.Checked = existing.AutoSync;

            _connect.Click += async (_, __) => await Run(() => ConnectAsync(force: true));
            _sync.Click += async (_, __) => await Run(SyncAsync);
            Shown += async (_, __) =>
            {
                // With no current session the user is asked to connect rather than being prompted
                // the moment the dialog opens.
                if (CdeSession.Current is not null)
                    await Run(() => ConnectAsync(force: false));
                else
                    Log(Lang.Pick("«Уланиш» тугмасини босинг.", "Нажмите «Подключиться»."));
            };
        }

        /// <summary>
        /// Returns the first code found after an underscore, hyphen or space in the upper-cased
        /// model name, or at its start. A null name becomes empty and yields "".
        /// </summary>
        private string GuessSection()
        {
            var model = (CdeWorkPlanSync.ModelName(_doc) ?? "").ToUpperInvariant();
            // Longer codes are tried first, so a three-letter code wins over a two-letter one that
            // would also match. For example, "Корпус_КЖ" becomes "КОРПУС_КЖ"; the codes before КЖ
            // find no match, then "_КЖ" matches and КЖ is returned.
            foreach (var s in Sections.OrderByDescending(x => x.Length))
            {
                if (model.Contains("_" + s) || model.Contains("-" + s) || model.Contains(" " + s)
                    || model.StartsWith(s))
                    return s;
            }
            return "";
        }

        private async Task ConnectAsync(bool force)
        {
            _client = await CdeSession.EnsureAsync(this, force);
            if (_client is null)
            {
                Log(Lang.Pick("Уланиш бекор қилинди.", "Подключение отменено."));
                return;
            }

            // Projects cached in the session are reused; the server is asked only when that list
            // is empty.
            var all = CdeSession.Projects;
            if (all.Count == 0)
                all = await _client.GetProjectsAsync();

            var existing = CdeLinkStore.FindWorkPlan(_modelKey);
            // Preselection prefers the project saved for this model, then the last project used in
            // the session, and falls back to the first item.
            var wanted = existing?.ProjectId ?? CdeSession.LastProjectId;
            _project.Items.Clear();
            // Sorted by code, or by name where the code is null.
            foreach (var p in all.OrderBy(x => x.code ?? x.name))
                _project.Items.Add(p);
            var match = all.FirstOrDefault(x => x.id == wanted);
            if (match != null)
                _project.SelectedItem = match;
            else if (_project.Items.Count > 0)
                _project.SelectedIndex = 0;
            Log(Lang.Pick("Уланди: ", "Подключено: ") + _client.Server);
        }

        private async Task SyncAsync()
        {
            // Both the connection and the project are checked before the section, so a missing
            // connection is reported first.
            var proj = _project.SelectedItem as CdeProjectDto;
            var section = (_section.Text ?? "").Trim();
            if (_client is null || proj is null)
            {
                Log(Lang.Pick("Аввал уланинг ва лойиҳани танланг.", "Сначала подключитесь и выберите проект."));
                return;
            }
            if (section.Length == 0)
            {
                Log(Lang.Pick("Бўлимни танланг (АР, КР, ОВ…).", "Выберите раздел (АР, КР, ОВ…)."));
                return;
            }
            // The binding and last project are stored before the server call, so they persist even
            // if the sync throws.
            CdeLinkStore.SaveWorkPlan(new CdeWorkPlanBinding
            {
                ModelKey = _modelKey,
                Server = _client.Server,
                ProjectId = proj.id,
                Section = section,
                AutoSync = _auto.Checked,
            });
            CdeSession.LastProjectId = proj.id;

            var r = await _client.SyncWorkPlanAsync(proj.id, section, CdeWorkPlanSync.ModelName(_doc), _sheets);
            // Logs the matched, started and missing counts that the server returned.
            Log(Lang.Pick("Режага мос келди: ", "Совпало с планом: ") + r.matched
                + Lang.Pick(" · ишга тушди: ", " · взято в работу: ") + r.started
                + Lang.Pick(" · режада бор, моделда йўқ: ", " · в плане есть, в модели нет: ") + r.missing);
            if (r.unplanned != null && r.unplanned.Count > 0)
            {
                // At most 40 unplanned sheet numbers are listed. With 55, the first 40 are shown
                // followed by " …".
                Log(Lang.Pick("Моделда бор, режада йўқ варақлар: ", "Листы в модели, которых нет в плане: ")
                    + string.Join(", ", r.unplanned.Take(40)) + (r.unplanned.Count > 40 ? " …" : ""));
            }
            // Zero matches usually means the numbering differs, so a hint is logged after the
            // counts.
            if (r.matched == 0)
            {
                Log(Lang.Pick(
                    "Бирорта варақ мос келмади: CDE'да шу бўлим режасидаги варақ рақамлари Revit'дагиси " +
                    "билан бир хил эканини текширинг.",
                    "Ни один лист не совпал: проверьте, что номера листов в плане этого раздела в CDE " +
                    "совпадают с Revit."));
            }
        }

        /// <summary>
        /// Wraps every connect and sync call. It catches any exception and logs its message instead
        /// of letting it leave the async event handler.
        /// </summary>
        private async Task Run(Func<Task> action)
        {
            // Both buttons are locked so a second click cannot start an overlapping call.
            _sync.Enabled = _connect.Enabled = false;
            UseWaitCursor = true;
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                Log(Lang.Pick("Хато: ", "Ошибка: ") + ex.Message);
            }
            finally
            {
                UseWaitCursor = false;
                _connect.Enabled = true;
                // Sync becomes available only after a successful connection that produced at least
                // one project.
                _sync.Enabled = _client is not null && _project.Items.Count > 0;
            }
        }

        private void Log(string text)
        {
            // A call can finish after the dialog is closed, and appending to a disposed text box
            // would throw.
            if (IsDisposed) return;
            _log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine);
        }

        /// <summary>
        /// Fixed-width caption so the project and section rows line up.
        /// </summary>
        private static Label Lbl(string t) => new Label
        {
            Text = t,
            TextAlign = ContentAlignment.MiddleLeft,
            Width = 70,
            Height = 26,
        };
    }
}
