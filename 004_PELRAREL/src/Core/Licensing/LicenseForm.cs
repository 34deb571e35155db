/*
 * This form lets the user activate, inspect and buy a license, keeping local license state in
 * LicenseManager and doing all server work through LicenseApiClient. Every server call goes
 * through Run, which disables the registered action buttons, runs the request on a pool task and
 * hands the response back on the UI thread. Buying creates an order, stores its id in
 * LicenseManager.PendingOrderId, opens the payment link and starts a 5-second timer that polls the
 * order status for up to 30 minutes. When the order is paid, the returned key is activated through
 * the same path as a typed key. If activation fails on the device limit, the user frees a computer
 * and activation is retried.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel.Core.Licensing
{
    /// <summary>
    /// Лицензия ойнаси: калит билан фаоллаштириш, холат, бепул синов ва обуна.
    /// </summary>
    public sealed class LicenseForm : PelrarelForm
    {
        /// <summary>
        /// Shows StatusText from ShowState, in green when the license is usable and in red
        /// otherwise.
        /// </summary>
        readonly Label _status = new Label { AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
        readonly Label _details = new Label { AutoSize = true, MaximumSize = new Size(470, 0) };
        /// <summary>
        /// ShowState fills this from stored info only while it is empty, and a paid order
        /// overwrites it with the new key.
        /// </summary>
        readonly TextBox _key = UiKit.Txt(String.Empty, 300);
        readonly TextBox _loginEmail = UiKit.Txt(String.Empty, 300);
        readonly TextBox _loginPassword = UiKit.Txt(String.Empty, 300);
        readonly TextBox _code = UiKit.Txt(String.Empty, 140);
        readonly TextBox _newPassword = UiKit.Txt(String.Empty, 300);
        readonly TextBox _trialEmail = UiKit.Txt(String.Empty, 300);
        readonly TextBox _buyEmail = UiKit.Txt(String.Empty, 390);
        readonly TextBox _buyPhone = UiKit.Txt("+998", 390);
        /// <summary>
        /// Holds ApiPlan objects. SetDefaultPlans seeds two of them, OnLoadForm replaces them when
        /// the server returns at least one plan, and OnBuy reads SelectedItem back as an ApiPlan.
        /// </summary>
        readonly ComboBox _plan = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 390 };
        readonly Label _payState = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(470, 0),
            ForeColor = Color.DarkGreen
        };
        readonly Button _payme = new Button { Text = "Payme орқали тўлаш", Height = 30, AutoSize = true, MinimumSize = new Size(145, 30) };
        readonly Button _click = new Button { Text = "Click орқали тўлаш", Height = 30, AutoSize = true, MinimumSize = new Size(145, 30) };
        /// <summary>
        /// Uzum is not added to _busyControls, so SetBusy never changes it. Only OnLoadForm enables
        /// it.
        /// </summary>
        readonly Button _uzum = new Button { Text = "Uzum (тез орада)", Height = 30, AutoSize = true, MinimumSize = new Size(145, 30), Enabled = false };
        /// <summary>
        /// Ticks every 5 seconds while a payment is pending. It stops on paid, cancelled,
        /// not_found, the 30-minute limit, or form close.
        /// </summary>
        readonly Timer _poll = new Timer { Interval = 5000 };
        /// <summary>
        /// Holds every button made by Btn plus the Payme and Click buttons. SetBusy switches all of
        /// them together.
        /// </summary>
        readonly List<Control> _busyControls = new List<Control>();
        /// <summary>
        /// Provider buttons the server did not list. SetBusy keeps these disabled after a request
        /// ends, so a finished call cannot re-enable a provider that was turned off.
        /// </summary>
        readonly HashSet<Control> _unavailable = new HashSet<Control>();
        /// <summary>
        /// UTC time of the last StartPolling call. PollOrder measures the 30-minute limit from it.
        /// </summary>
        DateTime _pollStarted;
        /// <summary>
        /// Set while an OrderStatus request is in flight. PollOrder skips ticks while it is set, so
        /// slow replies do not stack up overlapping requests.
        /// </summary>
        bool _polling;

        /// <summary>
        /// Builds the status, key, login, trial and purchase groups top to bottom, then the footer,
        /// and wires the timer, load and close handlers.
        /// </summary>
        public LicenseForm()
        {
            var root = UiKit.SetupForm(this, "PelraRel — лицензия ва обуна", 500);

            // Холат
            var status = UiKit.Group(root, "Ҳолат", 1, 490);
            status.Controls.Add(_status);
            status.Controls.Add(_details);
            var actions = Row();
            var refreshBtn = Btn("Текшириш", 110, OnRefresh);
            var devicesBtn = Btn("Компьютерлар…", 120, OnDevices);
            var signoutBtn = Btn("Компьютерни бўшатиш", 150, OnSignOut);
            actions.Controls.AddRange(new Control[] { refreshBtn, devicesBtn, signoutBtn });
            status.Controls.Add(actions);

            // Калит
            var act = UiKit.Group(root, "Лицензия калити билан фаоллаштириш", 2, 490);
            act.Controls.Add(_key);
            act.Controls.Add(Btn("Фаоллаштириш", 130, OnActivate));
            act.Controls.Add(UiKit.Hint(
                "Калит тўловдан кейин e-mail'га юборилади. Битта калит " + 2 + " та компьютерда ишлайди.", 470));
            // The hint is the last control added, so Controls[Count - 1] picks it out to span both
            // columns.
            act.SetColumnSpan(act.Controls[act.Controls.Count - 1], 2);

            // E-mail + парол
            _loginPassword.UseSystemPasswordChar = true;
            _newPassword.UseSystemPasswordChar = true;
            var web = UiKit.Group(root, "E-mail ва парол билан кириш", 2, 490);
            web.Controls.Add(UiKit.Lbl("E-mail:"));
            web.Controls.Add(_loginEmail);
            web.Controls.Add(UiKit.Lbl("Парол:"));
            web.Controls.Add(_loginPassword);
            // This empty label takes up one cell, so the following button lands in the second
            // column under the field above it.
            web.Controls.Add(new Label { AutoSize = true });
            web.Controls.Add(Btn("Кириш", 110, OnLogin));
            web.Controls.Add(UiKit.Hint("Обуна қилинган e-mail ва паролингиз билан киринг. " +
                "Биринчи марта ёки паролни унутсангиз — пастдан код олиб, парол ўрнатинг.", 470));
            web.SetColumnSpan(web.Controls[web.Controls.Count - 1], 2);
            web.Controls.Add(UiKit.Lbl("Код:"));
            web.Controls.Add(_code);
            web.Controls.Add(new Label { AutoSize = true });
            web.Controls.Add(Btn("Код олиш", 110, OnRequestCode));
            web.Controls.Add(UiKit.Lbl("Янги парол:"));
            web.Controls.Add(_newPassword);
            web.Controls.Add(new Label { AutoSize = true });
            web.Controls.Add(Btn("Паролни ўрнатиш", 150, OnSetPassword));

            // Бепул синов
            var trial = UiKit.Group(root, "14 кунлик бепул синов", 2, 490);
            trial.Controls.Add(_trialEmail);
            trial.Controls.Add(Btn("Синовни бошлаш", 130, OnTrial));
            trial.Controls.Add(UiKit.Hint("E-mail манзилингизни киритинг. Синов ҳар бир e-mail ва компьютер учун бир марта берилади.", 470));
            trial.SetColumnSpan(trial.Controls[trial.Controls.Count - 1], 2);

            // Обуна сотиб олиш
            var buy = UiKit.Group(root, "Обуна сотиб олиш (барча модуллар)", 2, 490);
            buy.Controls.Add(UiKit.Lbl("E-mail:"));
            buy.Controls.Add(_buyEmail);
            buy.Controls.Add(UiKit.Lbl("Телефон:"));
            buy.Controls.Add(_buyPhone);
            buy.Controls.Add(UiKit.Lbl("Тариф:"));
            buy.Controls.Add(_plan);
            var pay = Row();
            pay.Controls.AddRange(new Control[] { _payme, _click, _uzum });
            buy.Controls.Add(pay);
            buy.SetColumnSpan(pay, 2);
            buy.Controls.Add(_payState);
            buy.SetColumnSpan(_payState, 2);
            _payme.Click += (s, e) => OnBuy("payme");
            _click.Click += (s, e) => OnBuy("click");
            _uzum.Click += (s, e) => OnBuy("uzum");
            // The provider buttons are created directly rather than through Btn, so they are
            // registered for busy handling here.
            _busyControls.AddRange(new Control[] { _payme, _click });

            var footer = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, MinimumSize = new Size(490, 0) };
            var close = new Button { Text = "Ёпиш", Width = 110, DialogResult = DialogResult.Cancel };
            footer.Controls.Add(close);
            // Shows the same machine id that OnSignOut sends when freeing this computer.
            var machine = UiKit.Hint("Компьютер ID: " + MachineId.Get(), 360);
            footer.Controls.Add(machine);
            root.Controls.Add(footer);
            // Lets Esc close the dialog with the Cancel result of the close button.
            CancelButton = close;

            // Seeds the plan list so a plan can be chosen even if the server plan request fails.
            SetDefaultPlans();
            _poll.Tick += (s, e) => PollOrder();
            Load += OnLoadForm;
            // Stopping the timer here keeps ticks from calling into a closed form.
            FormClosed += (s, e) => _poll.Stop();
        }

        static FlowLayoutPanel Row()
        {
            return new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
        }

        /// <summary>
        /// Every button made here joins _busyControls, so it is disabled while any request runs.
        /// </summary>
        Button Btn(string text, int width, EventHandler onClick)
        {
            var b = new Button { Text = text, Height = 28, AutoSize = true, MinimumSize = new Size(width, 28) };
            b.Click += onClick;
            _busyControls.Add(b);
            return b;
        }

        /// <summary>
        /// Records availability as well as setting Enabled, so a later SetBusy(false) keeps an
        /// unavailable provider disabled.
        /// </summary>
        void SetProviderAvailable(Control c, bool available)
        {
            if (available) _unavailable.Remove(c); else _unavailable.Add(c);
            c.Enabled = available;
        }

        /// <summary>
        /// When busy is true, every registered control is disabled. When it is false, each control
        /// is re-enabled unless it is listed in _unavailable.
        /// </summary>
        void SetBusy(bool busy)
        {
            foreach (var c in _busyControls)
                c.Enabled = !busy && !_unavailable.Contains(c);
            UseWaitCursor = busy;
        }

        /// <summary>Фонда ишлайди ва UI thread'да жавоб беради.</summary>
        void Run(Func<ApiResponse> work, Action<ApiResponse> done)
        {
            SetBusy(true);
            // Exceptions never reach done: a faulted task becomes an ApiResponse with Ok false,
            // Error "error" and the base exception's message. If the form has been disposed, done
            // is skipped.
            Task.Run(work).ContinueWith(t =>
            {
                // Result is read only on the success branch, because reading Result on a faulted
                // task would throw again.
                var r = t.Exception == null
                    ? t.Result
                    : new ApiResponse { Ok = false, Error = "error", Message = t.Exception.GetBaseException().Message };
                if (IsDisposed) return;
                // done runs after SetBusy(false), so a handler that starts another Run, such as
                // Activate's retry, marks the form busy again.
                BeginInvoke(new Action(() => { SetBusy(false); done(r); }));
            });
        }

        void Warn(string text)
        {
            LMessageBox.Show(this, text, "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void Info(string text)
        {
            LMessageBox.Show(this, text, "PelraRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        static bool LooksLikeEmail(string s)
        {
            s = (s ?? string.Empty).Trim();
            int at = s.IndexOf('@');
            return at > 0 && s.IndexOf('.', at) > at + 1 && !s.EndsWith(".") && s.IndexOf(' ') < 0;
        }

        /// <summary>Форма очилганда биринчи текширув + (агар тўлов кутилаётган бўлса) polling.</summary>
        void OnLoadForm(object sender, EventArgs e)
        {
            // Shows the locally evaluated state at once, before any server reply arrives.
            ShowState(LicenseManager.Evaluate());
            // If this request fails, the default plans stay in place and the provider buttons keep
            // their current state.
            Run(LicenseApiClient.Plans, r =>
            {
                if (r.Ok && r.Plans != null && r.Plans.Count > 0)
                {
                    _plan.Items.Clear();
                    foreach (var p in r.Plans) _plan.Items.Add(p);
                    _plan.SelectedIndex = 0;
                }
                if (r.Ok && r.Providers != null)
                {
                    // Payme and Click go through SetProviderAvailable so SetBusy respects them
                    // later. Uzum is set directly because busy handling never touches it.
                    SetProviderAvailable(_payme, r.Providers.Contains("payme"));
                    SetProviderAvailable(_click, r.Providers.Contains("click"));
                    _uzum.Enabled = r.Providers.Contains("uzum");
                    _uzum.Text = _uzum.Enabled ? "Uzum орқали тўлаш" : "Uzum (тез орада)";
                }
            });
            // If LicenseManager still holds a pending order id, polling resumes as soon as the
            // form opens.
            if (!string.IsNullOrEmpty(LicenseManager.PendingOrderId)) StartPolling();
        }

        void SetDefaultPlans()
        {
            _plan.Items.Clear();
            _plan.Items.Add(new ApiPlan { Code = "monthly", Name = "Ойлик", Months = 1 });
            _plan.Items.Add(new ApiPlan { Code = "yearly", Name = "Йиллик", Months = 12 });
            _plan.SelectedIndex = 0;
        }

        /// <summary>
        /// Adds a detail line only for each non-empty field, with the expiry shown in local time in
        /// a fixed format. If no field has a value, a single prompt line is shown instead.
        /// </summary>
        void ShowState(LicenseInfo info)
        {
            _status.Text = info.StatusText;
            _status.ForeColor = info.IsUsable ? Color.DarkGreen : Color.Firebrick;
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(info.Email)) lines.Add("E-mail: " + info.Email);
            if (!string.IsNullOrEmpty(info.LicenseKey)) lines.Add("Калит: " + info.LicenseKey);
            if (!string.IsNullOrEmpty(info.Plan)) lines.Add("Тариф: " + PlanName(info.Plan));
            if (info.PaidUntilUtc.HasValue)
                lines.Add("Амал қилади: " + info.PaidUntilUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + " гача");
            if (!string.IsNullOrEmpty(info.Message)) lines.Add(info.Message);
            if (lines.Count == 0) lines.Add("Лицензия калитини киритинг, синовни бошланг ёки обуна сотиб олинг.");
            _details.Text = string.Join(Environment.NewLine, lines.ToArray());

            // Copies stored values into the inputs only when they are empty, so text the user has
            // typed is not overwritten.
            if (string.IsNullOrEmpty(_key.Text) && !string.IsNullOrEmpty(info.LicenseKey)) _key.Text = info.LicenseKey;
            if (!string.IsNullOrEmpty(info.Email))
            {
                if (string.IsNullOrEmpty(_trialEmail.Text)) _trialEmail.Text = info.Email;
                if (string.IsNullOrEmpty(_buyEmail.Text)) _buyEmail.Text = info.Email;
            }
        }

        /// <summary>
        /// Matches codes case-insensitively, so "YEARLY" gets the yearly label. An unknown code is
        /// returned unchanged, and null stays null.
        /// </summary>
        static string PlanName(string code)
        {
            switch ((code ?? string.Empty).ToLowerInvariant())
            {
                case "trial": return "Синов";
                case "monthly": return "Ойлик";
                case "yearly": return "Йиллик";
                case "corporate": return "Корпоратив";
                default: return code;
            }
        }

        void OnRefresh(object sender, EventArgs e)
        {
            // Refresh uses the stored key, not the text in the key box.
            string key = LicenseManager.Current.LicenseKey;
            if (string.IsNullOrEmpty(key)) { Warn("Бу компьютерда лицензия калити йўқ."); return; }
            // State is re-read through Evaluate whether or not the refresh succeeded, and a
            // warning follows only on failure.
            Run(() => LicenseManager.RefreshNow(key), r => { ShowState(LicenseManager.Evaluate()); if (!r.Ok) Warn(r.Message); });
        }

        void OnActivate(object sender, EventArgs e)
        {
            // The key is trimmed and upper-cased. Anything shorter than 10 characters is rejected
            // before any request is sent.
            string key = (_key.Text ?? string.Empty).Trim().ToUpperInvariant();
            if (key.Length < 10) { Warn("Лицензия калитини тўлиқ киритинг."); return; }
            Activate(key);
        }

        void Activate(string key)
        {
            Run(() => LicenseApiClient.Activate(key), r =>
            {
                if (r.Ok)
                {
                    // Apply stores the server response and returns the resulting info, which is
                    // displayed at once.
                    ShowState(LicenseManager.Apply(r));
                    Info("Лицензия фаоллаштирилди. PelraRel тугмалари ишлашга тайёр.");
                    return;
                }
                // On device_limit with a device list, the user picks a computer to free. The count
                // shown falls back to 2 when MaxDevices is 0 or less. Closing the picker without a
                // choice ends the flow.
                if (r.Error == "device_limit" && r.Devices != null && r.Devices.Count > 0)
                {
                    var remove = DeviceListForm.Pick(this, r.Devices,
                        "Бу калит " + (r.MaxDevices > 0 ? r.MaxDevices : 2) + " та компьютерда фаол. Янги компьютерни улаш учун биттасини бўшатинг:");
                    if (remove != null)
                    {
                        Run(() => LicenseApiClient.Deactivate(key, remove.Id), d =>
                        {
                            // Activate calls itself here, so if the limit is still reached, the
                            // picker appears again.
                            if (d.Ok) Activate(key);            // слот бўшади — қайта уриниб кўра
                            else Warn(d.Message);
                        });
                    }
                    return;
                }
                // A null server message falls back to a generic failure text.
                Warn(r.Message ?? "Фаоллаштириб бўлмади.");
            });
        }

        void OnLogin(object sender, EventArgs e)
        {
            string email = (_loginEmail.Text ?? string.Empty).Trim();
            string pass = _loginPassword.Text ?? string.Empty;
            if (!LooksLikeEmail(email)) { Warn("Тўғри e-mail киритинг."); return; }
            // Any non-empty password is sent. Only the server judges whether it is correct.
            if (pass.Length < 1) { Warn("Паролни киритинг."); return; }
            Run(() => LicenseApiClient.Login(email, pass), r =>
            {
                if (r.Ok)
                {
                    ShowState(LicenseManager.Apply(r));
                    Info("Кирилди. PelraRel тугмалари ишлашга тайёр.");
                    return;
                }
                // no_password gets its own warning that points the user to the
                // code-and-new-password steps below.
                if (r.Error == "no_password")
                {
                    Warn("Бу e-mail учун парол ўрнатилмаган. Пастдан «Код олиш» орқали парол ўрнатинг.");
                    return;
                }
                Warn(r.Message ?? "Кириб бўлмади.");
            });
        }

        /// <summary>
        /// Sends the code to the address in the login e-mail field. OnSetPassword reads the same
        /// field, so both steps use one address.
        /// </summary>
        void OnRequestCode(object sender, EventArgs e)
        {
            string email = (_loginEmail.Text ?? string.Empty).Trim();
            if (!LooksLikeEmail(email)) { Warn("Аввал юқорида тўғри e-mail киритинг."); return; }
            Run(() => LicenseApiClient.RequestCode(email), r =>
            {
                if (r.Ok) Info("Тасдиқлаш коди " + email + " га юборилди. Почтани текширинг (спам папкасини ҳам).");
                else Warn(r.Message ?? "Код юбориб бўлмади.");
            });
        }

        void OnSetPassword(object sender, EventArgs e)
        {
            string email = (_loginEmail.Text ?? string.Empty).Trim();
            string code = (_code.Text ?? string.Empty).Trim();
            string pass = _newPassword.Text ?? string.Empty;
            if (!LooksLikeEmail(email)) { Warn("Тўғри e-mail киритинг."); return; }
            // These are client-side minimums only: a code of at least 4 characters and a password
            // of at least 6. The server still decides validity.
            if (code.Length < 4) { Warn("E-mail'га келган кодни киритинг."); return; }
            if (pass.Length < 6) { Warn("Янги парол камида 6 белгидан иборат бўлсин."); return; }
            Run(() => LicenseApiClient.SetPassword(email, code, pass), r =>
            {
                if (!r.Ok) { Warn(r.Message ?? "Паролни ўрнатиб бўлмади."); return; }
                // The new password is copied into the login field and the code fields are cleared,
                // so the user can press login straight away.
                _loginPassword.Text = pass;
                _code.Text = string.Empty;
                _newPassword.Text = string.Empty;
                Info("Парол ўрнатилди. Энди «Кириш» тугмасини босинг.");
            });
        }

        void OnTrial(object sender, EventArgs e)
        {
            string email = (_trialEmail.Text ?? string.Empty).Trim();
            if (!LooksLikeEmail(email)) { Warn("Тўғри e-mail киритинг."); return; }
            Run(() => LicenseApiClient.StartTrial(email), r =>
            {
                if (!r.Ok) { Warn(r.Message ?? "Синовни бошлаб бўлмади."); return; }
                // A trial response is applied like an activation, and its key is shown to the
                // user.
                var info = LicenseManager.Apply(r);
                ShowState(info);
                Info("14 кунлик синов бошланди. Калитингиз: " + r.LicenseKey + "\n" +
                     "Обуна сотиб олганда ҳам шу калит узайтирилади.");
            });
        }

        void OnSignOut(object sender, EventArgs e)
        {
            var info = LicenseManager.Current;
            // With no stored key, there is nothing to free, so the method returns without a
            // prompt.
            if (string.IsNullOrEmpty(info.LicenseKey)) return;
            if (LMessageBox.Show(this, "Лицензия бу компьютердан олиб ташланади ва бошқа компьютерда ишлатиш мумкин бўлади. Давом этасизми?",
                "PelraRel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            string key = info.LicenseKey;
            Run(() => LicenseApiClient.Deactivate(key, MachineId.Get()), r =>
            {
                // device_removed and not_found are treated as success because the server no longer
                // lists this computer, so the local token is still cleared.
                if (!r.Ok && r.Error != "device_removed" && r.Error != "not_found") { Warn(r.Message); return; }
                // The token is cleared before Evaluate, so the status shown reflects the removal.
                LicenseManager.ClearToken();
                ShowState(LicenseManager.Evaluate());
            });
        }

        void OnDevices(object sender, EventArgs e)
        {
            string key = LicenseManager.Current.LicenseKey;
            if (string.IsNullOrEmpty(key)) { Warn("Аввал лицензияни фаоллаштиринг."); return; }
            Run(() => LicenseApiClient.Devices(key), r =>
            {
                if (!r.Ok) { Warn(r.Message); return; }
                // A null device list becomes an empty one. With one device and MaxDevices 0, the
                // caption reads "(1 / 2)".
                var pick = DeviceListForm.Pick(this, r.Devices ?? new List<ApiDevice>(),
                    "Шу калитга уланган компьютерлар (" + (r.Devices == null ? 0 : r.Devices.Count) + " / " + (r.MaxDevices > 0 ? r.MaxDevices : 2) + "):");
                if (pick == null) return;
                Run(() => LicenseApiClient.Deactivate(key, pick.Id), d =>
                {
                    if (!d.Ok) { Warn(d.Message); return; }
                    // The local token is cleared only when the freed device is this computer.
                    // Freeing another computer leaves this license in place.
                    if (pick.Current) LicenseManager.ClearToken();
                    ShowState(LicenseManager.Evaluate());
                });
            });
        }

        void OnBuy(string provider)
        {
            string email = (_buyEmail.Text ?? string.Empty).Trim();
            if (!LooksLikeEmail(email)) { Warn("Тўғри e-mail киритинг — лицензия калити шу манзилга юборилади."); return; }
            // With no plan selected, the method returns silently. The phone number is sent as
            // typed, which is still "+998" if the user left it untouched.
            var plan = _plan.SelectedItem as ApiPlan;
            if (plan == null) return;
            string phone = (_buyPhone.Text ?? string.Empty).Trim();
            Run(() => LicenseApiClient.CreateOrder(email, phone, plan.Code, provider), r =>
            {
                // Both Ok and a payment URL are required. Without a URL there is nothing to open
                // or poll.
                if (!r.Ok || string.IsNullOrEmpty(r.PayUrl)) { Warn(r.Message ?? "Буюртма яратиб бўлмади."); return; }
                // The order id is stored before the browser opens, so polling, and a later
                // reopening of the form, can find the order.
                LicenseManager.PendingOrderId = r.OrderId;
                try
                {
                    // UseShellExecute hands the URL to the system's default handler. If that
                    // throws, the URL is copied to the clipboard and shown instead.
                    Process.Start(new ProcessStartInfo { FileName = r.PayUrl, UseShellExecute = true });
                }
                catch
                {
                    Clipboard.SetText(r.PayUrl);
                    Info("Браузер очилмади. Тўлов ҳаволаси буферга нусхаланди:\n" + r.PayUrl);
                }
                // Polling starts whether or not the browser opened.
                StartPolling();
            });
        }

        void StartPolling()
        {
            // Each call restarts the 30-minute window.
            _pollStarted = DateTime.UtcNow;
            _payState.ForeColor = Color.DarkGoldenrod;
            _payState.Text = "Тўлов кутилмоқда… Браузерда тўловни якунланг, бу ойна ўзи янгиланади.";
            _poll.Start();
        }

        void PollOrder()
        {
            string orderId = LicenseManager.PendingOrderId;
            if (string.IsNullOrEmpty(orderId) || _polling) return;
            // A tick 31 minutes after StartPolling gives 31 > 30, so the timer stops and the user
            // is told to enter the emailed key by hand.
            if ((DateTime.UtcNow - _pollStarted).TotalMinutes > 30)
            {
                _poll.Stop();
                _payState.Text = "Тўлов ҳали тасдиқланмади. Тўлаган бўлсангиз, калит e-mail'га келади — уни юқорида киритинг.";
                return;
            }
            _polling = true;
            // A failed status request is ignored, and the next tick tries again.
            Task.Run(() => LicenseApiClient.OrderStatus(orderId)).ContinueWith(t =>
            {
                _polling = false;
                if (IsDisposed || t.Exception != null) return;
                var r = t.Result;
                BeginInvoke(new Action(() => OnOrderStatus(r)));
            });
        }

        void OnOrderStatus(ApiResponse r)
        {
            if (!r.Ok)
            {
                // Заказ сервер томонда яроқсиз бўлса — тўхтат.
                if (r.Error == "not_found") { _poll.Stop(); LicenseManager.PendingOrderId = null; }
                return;
            }
            // Paid counts only when a key comes with it. A paid status without a key leaves
            // polling running.
            if (r.Status == "paid" && !string.IsNullOrEmpty(r.LicenseKey))
            {
                _poll.Stop();
                LicenseManager.PendingOrderId = null;
                _payState.ForeColor = Color.DarkGreen;
                _payState.Text = "Тўлов қабул қилинди! Калит: " + r.LicenseKey;
                _key.Text = r.LicenseKey;
                // The new key goes through Activate, including the device-limit flow, to bind it
                // to this computer.
                Activate(r.LicenseKey);
                return;
            }
            // Any status other than paid or cancelled leaves the timer running, so polling
            // continues.
            if (r.Status == "cancelled")
            {
                _poll.Stop();
                LicenseManager.PendingOrderId = null;
                _payState.ForeColor = Color.Firebrick;
                _payState.Text = "Тўлов бекор қилинди.";
            }
        }
    }
}
