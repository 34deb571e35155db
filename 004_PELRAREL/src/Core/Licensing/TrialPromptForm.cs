/*
 * Modal licensing prompt offering three paths: start a 14-day trial by e-mail, open LicenseForm to
 * buy or enter a key, or send a support message. It closes with DialogResult.OK once a usable
 * license is in place. The constructor builds the controls, pre-fills the saved e-mail and picks
 * trial or buy layout from the cached status. When the form is first shown it asks the server to
 * recover a license for this machine, then fetches notices. Network calls run on background tasks,
 * and results are posted back to the UI thread with BeginInvoke.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel.Core.Licensing
{
    /// <summary>
    /// Ишга тушириш ойнаси: бепул 14 кун ёки обуна сотиб олиш.
    /// </summary>
    public sealed class TrialPromptForm : PelrarelForm
    {
        private readonly string _revitVersion;
        private readonly Label _title, _text;
        private readonly TextBox _email;
        private readonly Button _trial, _buy;
        private readonly Label _state;
        private readonly Label _notice;
        private readonly TextBox _reason;
        private readonly TextBox _contact;
        private readonly Button _send;
        private TableLayoutPanel _trialGroup;
        /// <summary>
        /// True while the trial group is hidden and the buy button is the accept button.
        /// </summary>
        private bool _buyMode;

        public TrialPromptForm(string revitVersion)
        {
            _title = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                MaximumSize = new Size(480, 0)
            };
            _text = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(480, 0),
                Margin = new Padding(3, 4, 3, 6)
            };
            _email = UiKit.Txt(string.Empty, 300);
            _trial = new Button
            {
                Text = "14 кунлик бепул синовни бошлаш",
                Height = 38,
                AutoSize = true,
                MinimumSize = new Size(300, 38),
                BackColor = Color.FromArgb(22, 128, 61),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold)
            };
            _buy = new Button
            {
                Text = "Обуна сотиб олиш / калит киритиш",
                Height = 38,
                AutoSize = true,
                MinimumSize = new Size(300, 38),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold)
            };
            _state = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(480, 0),
                ForeColor = Color.DimGray
            };
            _notice = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(470, 0),
                ForeColor = Color.FromArgb(150, 70, 0),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Margin = new Padding(3, 2, 3, 6),
                Visible = false
            };
            _reason = new TextBox { Multiline = true, Width = 470, Height = 60, ScrollBars = ScrollBars.Vertical };
            _contact = UiKit.Txt(string.Empty, 300);
            _send = new Button
            {
                Text = "Юбориш",
                Height = 28,
                AutoSize = true,
                MinimumSize = new Size(110, 28)
            };

            _revitVersion = revitVersion ?? string.Empty;

            var body = UiKit.SetupForm(this, "PelraRel — лицензия", 500);

            var hello = UiKit.Group(body, "PelraRel", 1, 490);
            hello.Controls.Add(_notice);
            hello.Controls.Add(_title);
            hello.Controls.Add(_text);
            hello.Controls.Add(_state);

            _trialGroup = UiKit.Group(body, "1-қадам: e-mail киритинг   2-қадам: тугмани босинг", 1, 490);
            _trialGroup.Controls.Add(UiKit.Lbl("E-mail (калит шу почтага ҳам юборилади):"));
            _trialGroup.Controls.Add(_email);
            _trialGroup.Controls.Add(_trial);
            _trialGroup.Controls.Add(UiKit.Hint(
                "Карта ёки тўлов талаб қилинмайди. 14 кун ўтгач плагин тўхтайди — давом эттириш учун обуна сотиб оласиз.", 470));

            _trial.FlatAppearance.BorderSize = 0;
            _trial.Click += OnTrial;
            // Enter in the e-mail box starts the trial directly; SuppressKeyPress keeps the key
            // from also reaching the text box.
            _email.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OnTrial(s, e); }
            };

            var buyGroup = UiKit.Group(body, "Обуна", 1, 490);
            buyGroup.Controls.Add(_buy);
            buyGroup.Controls.Add(UiKit.Hint(
                "Payme ёки Click орқали тўлов. Калитингиз бўлса — шу ерда киритасиз.", 470));
            _buy.Click += OnBuy;

            var supportGroup = UiKit.Group(body, "Ишга туширолмаяпсизми? Сабабини ёзинг — ёрдам берамиз", 1, 490);
            supportGroup.Controls.Add(_reason);
            supportGroup.Controls.Add(UiKit.Lbl("Телефон ёки Telegram (жавоб бериш учун, ихтиёрий):"));
            supportGroup.Controls.Add(_contact);
            supportGroup.Controls.Add(_send);
            _send.Click += OnSend;

            var bottom = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Width = 490,
                Margin = new Padding(0, 6, 0, 0)
            };
            var later = new Button
            {
                Text = "Кейинроқ",
                Height = 28,
                AutoSize = true,
                MinimumSize = new Size(100, 28),
                DialogResult = DialogResult.Cancel
            };
            bottom.Controls.Add(later);
            body.Controls.Add(bottom);
            // Esc clicks this button, whose Cancel result closes the modal form without a license.
            CancelButton = later;

            // Илгари киритилган почта (хоҳласа ўзгартиради)
            try
            {
                // Any exception, including one from a null current state, is swallowed and leaves
                // the e-mail field empty.
                var saved = LicenseManager.Current.Email;
                if (!string.IsNullOrWhiteSpace(saved)) _email.Text = saved;
            }
            catch
            {
            }

            // Шу компьютер учун калит бор-йўқлигини сервердан сўраймиз (фонда):
            // тайёр калит ёки хабар бўлса — дарҳол курсатамиз.
            var st = LicenseManager.Current;
            // Buy layout is chosen only when the cached status is Expired; a null state or any
            // other status shows the trial layout. The server check on Shown may still switch it.
            SetMode(st != null && st.Status == LicenseStatus.Expired, null);
            Shown += OnShownCheck;
        }

        /// <summary>
        /// Swaps the texts, hides or shows the trial group and points AcceptButton at the matching
        /// button, so Enter runs OnTrial or OnBuy. An empty server message hides the state label.
        /// </summary>
        private void SetMode(bool buyMode, string serverMessage)
        {
            _buyMode = buyMode;
            if (buyMode)
            {
                _title.Text = "Синов муддати тугаган — обуна сотиб олинг";
                _text.Text = "Бу компьютерда 14 кунлик синов аввал ишлатилган. "
                           + "PelraRel функциялари фақат фаол обуна билан ишлайди.\n"
                           + "Ойлик ёки йиллик обунани Payme / Click орқали бир неча дақиқада сотиб олишингиз мумкин.";
                _trialGroup.Visible = false;
                AcceptButton = _buy;
            }
            else
            {
                _title.Text = "PelraRel'ни 14 кун бепул ишлатинг";
                _text.Text = "Плагин тугмалари ҳозир ўчиқ, чунки бу компьютерда лицензия фаоллаштирилмаган.\n"
                           + "E-mail'ингизни киритиб, яшил тугмани босинг — барча функциялар дарҳол очилади.";
                _trialGroup.Visible = true;
                AcceptButton = _trial;
            }
            _state.Text = serverMessage ?? string.Empty;
            _state.Visible = !string.IsNullOrEmpty(_state.Text);
            Refit();
        }

        /// <summary>
        /// Ойна очилганда: бу компьютерга тайёр калит бор-йўқлигини сўраймиз.
        /// Топилса — тикланади ва ойна ёпилади (тугмалар дарров ишлайди).
        /// </summary>
        private void OnShownCheck(object sender, EventArgs e)
        {
            // Focuses the e-mail box only in trial layout, because in buy layout its group is
            // hidden.
            if (!_buyMode) _email.Focus();
            // Recover runs quietly in the background. A license counts as restored only if the
            // response is Ok, has a non-blank token and Apply reports it usable. Short-circuiting
            // keeps Apply from running otherwise.
            Run(delegate { return LicenseApiClient.Recover(); }, delegate(ApiResponse r)
            {
                if (r.Ok && !string.IsNullOrWhiteSpace(r.Token) && LicenseManager.Apply(r).IsUsable)
                {
                    Info("Бу компьютер учун лицензия топилди ва тикланди. PelraRel тугмалари ишлайди.");
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                // Expired or revoked errors and a trial_used status switch to buy layout and show
                // the server message. The message is dropped when the error is not_found, which
                // can only happen here together with trial_used; other failures keep the current
                // layout.
                if (r.Error == "expired" || r.Error == "revoked" || r.Status == "trial_used")
                    SetMode(true, r.Error == "not_found" ? null : r.Message);

                // Notices are requested only after the recovery result has been handled, so the
                // two requests run one after the other.
                Run(delegate { return LicenseApiClient.Notices(); }, delegate(ApiResponse n)
                {
                    if (!n.Ok || n.Notices == null || n.Notices.Count == 0) return;
                    var last = n.Notices[0];
                    // Only the first notice is shown. Its title is dropped when blank or equal to
                    // "PelraRel", otherwise it goes on its own line above the text.
                    _notice.Text = (string.IsNullOrWhiteSpace(last.Title) || last.Title == "PelraRel"
                        ? string.Empty : last.Title + "\n") + last.Text;
                    _notice.Visible = true;
                }, quiet: true);
            }, quiet: true);
        }

        private void OnTrial(object sender, EventArgs e)
        {
            string email = (_email.Text ?? string.Empty).Trim();
            // The trimmed address must pass LooksLikeEmail before any request is sent.
            if (!LooksLikeEmail(email))
            {
                Warn("E-mail манзилингизни тўғри киритинг (масалан: ism@gmail.com).");
                _email.Focus();
                return;
            }

            Run(delegate
            {
                return LicenseApiClient.StartTrial(email);
            }, delegate(ApiResponse r)
            {
                // Failures are sorted by error code. trial_used switches to buy layout, and
                // has_license warns and then opens the key dialog through OnBuy. Anything else
                // shows the server message or a fallback text.
                if (!r.Ok)
                {
                    if (r.Error == "trial_used")
                    {
                        SetMode(true, r.Message); // тўғридан-тўғри тўлов режимига ўтамиз
                        return;
                    }
                    if (r.Error == "has_license")
                    {
                        Warn(r.Message);
                        // Калит бор экан — калит киритиш ойнасини очамиз
                        OnBuy(sender, e);
                        return;
                    }
                    Warn(r.Message ?? "Синовни бошлаб бўлмади. Интернетни текширинг ёки пастдаги ойнага ёзинг.");
                    return;
                }
                // On success the response is applied to the license state before the key is shown
                // and the form closes with OK.
                LicenseManager.Apply(r);
                Info("Тайёр! 14 кунлик синов бошланди — PelraRel тугмалари ишлайди.\n\nЛицензия калитингиз: "
                     + r.LicenseKey + "\n(калит " + email + " почтасига ҳам юборилди)");
                DialogResult = DialogResult.OK;
                Close();
            });
        }

        /// <summary>
        /// Opens LicenseForm modally and swallows any exception from it, then re-evaluates the
        /// license state. Only a usable license closes this form with OK; otherwise the prompt
        /// stays open.
        /// </summary>
        private void OnBuy(object sender, EventArgs e)
        {
            try
            {
                using (var dlg = new LicenseForm())
                    dlg.ShowDialog(this);
            }
            catch
            {
            }
            // Лицензия фаоллашган бўлса — ойна ёпилади
            if (LicenseManager.Evaluate().IsUsable)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void OnSend(object sender, EventArgs e)
        {
            string msg = (_reason.Text ?? string.Empty).Trim();
            // A reason shorter than three characters after trimming is refused before anything is
            // sent.
            if (msg.Length < 3)
            {
                Warn("Нима муаммо бўлаётганини қисқача ёзинг.");
                _reason.Focus();
                return;
            }

            var lic = LicenseManager.Current;
            string email = (_email.Text ?? string.Empty).Trim();
            // A valid-looking e-mail is added to the contact so a reply can reach the user:
            // contact C and e-mail E give "C | E", and an empty contact becomes just E.
            string contact = (_contact.Text ?? string.Empty).Trim();
            // Почта майдони тўлдирилган бўлса — у ҳам алоқа маълумоти (жавоб бериш учун)
            if (LooksLikeEmail(email))
                contact = string.IsNullOrEmpty(contact) ? email : contact + " | " + email;

            // License key and status are null when there is no current license state.
            var ctx = new FeedbackContext
            {
                DeviceId = MachineId.Get(),
                DeviceName = MachineId.DeviceName,
                LicenseKey = lic != null ? lic.LicenseKey : null,
                Email = email,
                LicenseStatus = lic != null ? lic.Status.ToString() : null,
                PluginVersion = typeof(TrialPromptForm).Assembly.GetName().Version.ToString(),
                RevitVersion = _revitVersion,
                Os = Environment.OSVersion.VersionString,
                ServerUrl = LicenseConfig.ServerUrl
            };

            // The continuation runs on a thread-pool thread, so UI updates are posted back with
            // BeginInvoke.
            SetBusy(true);
            Task.Run(delegate
            {
                return FeedbackClient.Send(ctx, "question", "[Лицензиясиз] " + msg, contact,
                    "Лицензия / ишга тушириш", false, false);
            }).ContinueWith(delegate(Task<FeedbackResult> t)
            {
                if (IsDisposed) return;
                // t.Result is read only when the task did not fault; a fault becomes a failed
                // result carrying the innermost exception message.
                var res = t.Exception == null
                    ? t.Result
                    : new FeedbackResult { Ok = false, Message = t.Exception.GetBaseException().Message };
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        SetBusy(false);
                        if (res.Ok)
                        {
                            _reason.Text = string.Empty;
                            Info("Раҳмат! Хабарингиз етиб борди — тез орада жавоб берамиз.\n"
                                 + "Жавобни PelraRel панелидаги «Фикр билдириш» тугмаси орқали кўрасиз.");
                        }
                        else Warn(res.Message ?? "Юбориб бўлмади.");
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Ишни фонда бажаради (тармоқ козғолмасин), натижа UI потокида қайтади.
        /// quiet=true — фойдаланувчига сигнал берилмайди (ёнки шовқинсиз текширишлар учун).
        /// </summary>
        private void Run(Func<ApiResponse> work, Action<ApiResponse> done, bool quiet = false)
        {
            // Runs work on the thread pool and passes its response to done on the UI thread. Quiet
            // calls skip SetBusy on both ends, so background checks leave the buttons enabled.
            if (!quiet) SetBusy(true);
            Task.Run(work).ContinueWith(delegate(Task<ApiResponse> t)
            {
                // A null result and a faulted task both become a failed response with Error
                // "error", so done always receives a non-null response.
                var r = t.Exception == null
                    ? (t.Result ?? new ApiResponse { Ok = false, Error = "error" })
                    : new ApiResponse { Ok = false, Error = "error", Message = t.Exception.GetBaseException().Message };
                // Results arriving after disposal are dropped. The empty catch covers a handle
                // destroyed between this check and BeginInvoke.
                if (IsDisposed) return;
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        if (!quiet) SetBusy(false);
                        done(r);
                    });
                }
                catch { }
            });
        }

        private void SetBusy(bool busy)
        {
            // Only the three action buttons are disabled; the text boxes stay editable.
            _trial.Enabled = !busy;
            _buy.Enabled = !busy;
            _send.Enabled = !busy;
            UseWaitCursor = busy;
        }

        private void Warn(string text)
        {
            LMessageBox.Show(this, text, "PelraRel",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void Info(string text)
        {
            LMessageBox.Show(this, text, "PelraRel",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static bool LooksLikeEmail(string s)
        {
            s = (s ?? string.Empty).Trim();
            int at = s.IndexOf('@');
            return at > 0 && s.IndexOf('.', at) > at + 1 && !s.EndsWith(".") && s.IndexOf(' ') < 0;
        }
    }
}
