/*
 * Builds a WPF chat panel that sends the user's question, optionally with model context, to
 * AiClient and shows replies as bubbles, notes, rating rows and runnable plans. Send records the
 * question in _history and calls AskModel. Its reply comes back on the dispatcher thread into
 * OnReply. A reply that asks for reads goes to HandleReads, which runs them through
 * AiPane.RunReads and passes the results to AiClient.Continue, whose reply again lands in OnReply.
 * A plan runs only when the user presses its run button, and its outcome is either sent back to
 * the model or retried a limited number of times after failure. The _busy flag blocks new sends
 * while a request, read or plan is in flight, and timers make sure every wait ends; a background
 * check also shows unseen team replies from the feedback inbox.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelraRel.Core.Localization;
namespace PelraRel.Core.Ai;
/// <summary>
/// Background tasks hand their results back through Dispatcher.BeginInvoke before any control is
/// touched, so controls and _history are changed from the dispatcher thread.
/// </summary>
internal sealed class AiPanel : UserControl
    {
        /// <summary>
        /// Every brush comes from Solid, which freezes it, so one static instance can be shared by
        /// all panels.
        /// </summary>
        private static readonly Brush Back = Solid(244, 246, 249);
        private static readonly Brush UserBubble = Solid(17, 114, 199);
        private static readonly Brush BotBubble = Brushes.White;
        private static readonly Brush ErrorBubble = Solid(253, 236, 234);
        private static readonly Brush PlanBubble = Solid(234, 243, 252);
        private static readonly Brush Outline = Solid(213, 219, 227);
        private static readonly Brush Muted = Solid(107, 117, 130);

        /// <summary>
        /// Conversation sent to the model, with roles "user" and "assistant"; AskModel sends at
        /// most the last 20 entries.
        /// </summary>
        private readonly List<AiMessage> _history = new();
        private readonly StackPanel _list;
        private readonly ScrollViewer _scroll;
        private readonly TextBox _input;
        private readonly Button _send;
        private readonly Button _clear;
        private readonly CheckBox _useModel;
        private readonly TextBlock _status;
        private readonly TextBlock _title;
        /// <summary>
        /// True while a question, a read round or a plan is in flight; Send, NewChat and the plan
        /// run button do nothing while it is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Retries after failed plans since the last Send; with MaxAutoFix 2, the first two
        /// failures trigger AskModel and the third stops.
        /// </summary>
        private int _autoFix;
        private const int MaxAutoFix = 2;      // Revit хатони қайтаришдаги максимал қайта тузатиш

        /// <summary>
        /// Reset by AskModel and raised by each HandleReads call, so rounds 1 to 6 read the model
        /// and round 7 gets "limit reached" results instead.
        /// </summary>
        private int _readRounds;               // модельни ўқиш қайтариқлари (MaxReadRounds дан ошмасин)
        private const int MaxReadRounds = 6;

        /// <summary>
        /// Question that AddRating attaches to a thumbs-up or thumbs-down for a plain answer.
        /// </summary>
        private string? _lastQuestion;
        /// <summary>
        /// Keeps a second inbox check from starting while one is still running in the background.
        /// </summary>
        private bool _teamChecking;

        /// <summary>
        /// Builds the layout: an auto-height header, a star-sized scrolling message list, and an
        /// auto-height input row with send, model-context checkbox and status line.
        /// </summary>
        public AiPanel()
        {
            _list = new StackPanel { Margin = new Thickness(8) };
            Background = Back;

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // сарлавҳа
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // ёзиш қатори

            // ── сарлавҳа ──
            var header = new DockPanel { Margin = new Thickness(10, 8, 10, 4), LastChildFill = true };
            _clear = new Button { Padding = new Thickness(8, 2, 8, 2), Cursor = Cursors.Hand };
            _clear.Click += (s, e) => NewChat();
            DockPanel.SetDock(_clear, Dock.Right);
            header.Children.Add(_clear);
            _title = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Text = "PelraRel AI" };
            header.Children.Add(_title);
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // ── хабарлар ──
            _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list };
            Grid.SetRow(_scroll, 1);
            root.Children.Add(_scroll);

            // ── ёзиш қатори ──
            var inputRow = new StackPanel { Margin = new Thickness(8, 4, 8, 8) };
            _input = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 54, MaxHeight = 160,
                                   VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(6), FontSize = 13, BorderBrush = Outline };
            // PreviewKeyDown runs before the TextBox handles the key, so a plain Enter can be
            // consumed before AcceptsReturn inserts a newline.
            _input.PreviewKeyDown += OnInputKey;
            inputRow.Children.Add(_input);

            var bottom = new DockPanel { Margin = new Thickness(0, 6, 0, 0), LastChildFill = true };
            _send = new Button { Padding = new Thickness(14, 3, 14, 3), FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand };
            _send.Click += (s, e) => Send();
            DockPanel.SetDock(_send, Dock.Right);
            bottom.Children.Add(_send);
            _useModel = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
            bottom.Children.Add(_useModel);
            inputRow.Children.Add(bottom);

            _status = new TextBlock { Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
            inputRow.Children.Add(_status);

            Grid.SetRow(inputRow, 2);
            root.Children.Add(inputRow);

            Content = root;
            // Must run after all controls exist, because it writes their Content and ToolTip.
            ApplyTexts();

            // Re-applies labels on every language change, marshalled to this panel's dispatcher.
            Lang.Changed += (s, e) => Dispatcher.BeginInvoke(new Action(ApplyTexts));

            AddBubble(Lang.T("Салом! Мен PelraRel AI ёрдамчисиман. PelraRel буйруқлари, Revit ва очиқ модел бўйича савол беринг. Масалан: «Колоннага муфтани қандай қўяман?» ёки «Танланган элементларни тушунтир»."), user: false);
            // Панель кўринганда жамоа жавобларини текширамиз. Фонда ишлайди.
            IsVisibleChanged += (s, e) => { if (IsVisible) CheckTeamNotes(); };
            // Checks once at construction; the handler above checks again each time the panel
            // becomes visible.
            CheckTeamNotes();
        }

        /// <summary>
        /// Holds the highest reply Seq already shown, as invariant-culture text.
        /// </summary>
        private static readonly string TeamSeenFile = System.IO.Path.Combine(Licensing.LicenseConfig.Folder, "ai_team_seen.txt");

        private void CheckTeamNotes()
        {
            if (_teamChecking) return;
            _teamChecking = true;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    long seen = 0;
                    // A missing or unreadable file leaves seen at 0, so every admin reply is
                    // treated as new.
                    try { if (System.IO.File.Exists(TeamSeenFile)) long.TryParse(System.IO.File.ReadAllText(TeamSeenFile).Trim(), out seen); } catch { }
                    var threads = Feedback.FeedbackClient.Inbox(Feedback.FeedbackInbox.ServerUrl,
                        Feedback.FeedbackInbox.DeviceId, out string? err);
                    // A failed inbox call yields null and ends the check silently.
                    if (threads == null) return;
                    // Keeps only admin replies in "ai" threads newer than seen; with seen 40 and
                    // replies 39, 41, 43, it shows 41 then 43 and stores 43.
                    var fresh = threads.Where(t => t.Kind == "ai" && t.Replies != null)
                        .SelectMany(t => t.Replies!.Where(m => m.FromAdmin && m.Seq > seen)
                            .Select(m => (t, m)))
                        .OrderBy(x => x.m.Seq).ToList();
                    if (fresh.Count == 0) return;
                    long newest = fresh.Max(x => x.m.Seq);
                    try
                    {
                        // The seen marker is written before the bubbles are queued, and a write
                        // failure is ignored, so those replies may show again next time.
                        System.IO.Directory.CreateDirectory(Licensing.LicenseConfig.Folder);
                        System.IO.File.WriteAllText(TeamSeenFile,
                            newest.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                    catch { }
                    // Bubbles are added on the UI thread, each prefixed with the thread text when
                    // there is one.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        foreach (var (t, m) in fresh)
                            AddBubble("📢 " + Lang.T("PelraRel жамоасидан") +
                                      (string.IsNullOrWhiteSpace(t.Text) ? "" : " (" + t.Text + ")") +
                                      ":\n" + m.Text, user: false);
                    }));
                }
                catch { }
                finally { _teamChecking = false; }
            });
        }

        private void ApplyTexts()
        {
            _clear.Content = Lang.T("Янги суҳбат");
            _send.Content = Lang.T("Юбориш");
            _useModel.Content = Lang.T("Модел маълумотини қўшиш");
            _useModel.ToolTip = Lang.T("Лойиҳа, актив вид, сатҳлар ва танланган элементлар ҳақида қисқа маълумот саволга қўшилади. Модел ўзгармайди.");
            _input.ToolTip = Lang.T("Enter — юбориш, Shift+Enter — янги қатор");
            // Shows the key hint only when idle and the status line is empty, so a quota or
            // progress message is not overwritten.
            if (!_busy && string.IsNullOrEmpty(_status.Text))
                _status.Text = Lang.T("Enter — юбориш, Shift+Enter — янги қатор");
        }

        private void OnInputKey(object sender, KeyEventArgs e)
        {
            // Shift+Enter falls through, and the TextBox inserts a newline because AcceptsReturn
            // is set.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                Send();
            }
        }

        private void NewChat()
        {
            // Clearing is refused while busy, so a pending reply cannot land in a freshly emptied
            // chat.
            if (_busy) return;
            _history.Clear();
            _list.Children.Clear();
            _status.Text = "";
            ApplyTexts();
            AddBubble(Lang.T("Янги суҳбат бошланди. Саволингизни ёзинг."), user: false);
        }

        private void Send()
        {
            var text = (_input.Text ?? "").Trim();
            if (_busy || text.Length == 0) return;
            // Questions are capped at 3000 characters; a longer one is cut and sent as its first
            // 3000.
            if (text.Length > 3000) text = text.Substring(0, 3000);

            _busy = true;
            _send.IsEnabled = false;
            _input.Text = "";
            AddBubble(text, user: true);
            _history.Add(new AiMessage { Role = "user", Text = text });
            // A new question starts with a fresh retry budget for failed plans.
            _autoFix = 0;
            _lastQuestion = text;
            AskModel();
        }

        private void AskModel()
        {
            _readRounds = 0;             // ҳар янги саволга нолдан — хато холда ҳам тиқилиб қолмайди
            _busy = true; _send.IsEnabled = false;
            _status.Text = Lang.T("PelraRel AI ўйламоқда…");

            // Sends a sliding window: with 25 entries Skip(5) keeps the last 20; with 8 entries
            // Max(0, -12) is 0 and all are kept.
            var messages = _history.Skip(Math.Max(0, _history.Count - 20)).ToList();
            var withModel = _useModel.IsChecked == true;
            // AskModel can be triggered both by the context callback and by the timeout; started
            // makes the first one win and the second return.
            bool started = false;
            System.Windows.Threading.DispatcherTimer? timer = null;

            Action<string?> ask = ctx =>
            {
                if (started) return;
                started = true;
                timer?.Stop();
                System.Threading.Tasks.Task.Run(() => AiClient.Ask(messages, ctx))
                    .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A faulted or cancelled task becomes null, which OnReply shows as an
                        // error.
                        var r = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null;
                        OnReply(r);
                    })));
            };

            if (withModel)
            {
                // If context does not arrive within 15 seconds, the question is sent without it so
                // the chat does not hang.
                timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
                timer.Tick += (s, e) => ask(null);
                timer.Start();
                // The context callback may come from another thread, so it is marshalled back
                // before ask runs.
                AiPane.RequestContext(ctx => Dispatcher.BeginInvoke(new Action(() => ask(ctx))));
            }
            else ask(null);
        }

        private void OnReply(AiChatResponse? r)
        {
            // 1) Ботга янги маълумот керак — Revit'да ҳақиқий ўқиб, қайта юбоp.
            if (r != null && r.Ok && r.Reads is { Count: > 0 } && !string.IsNullOrEmpty(r.State))
            {
                // HandleReads keeps _busy set, so the send button stays disabled across the read
                // loop.
                HandleReads(r);
                return;
            }

            // Any non-read reply ends the busy state, whether it succeeds or fails.
            _busy = false; _send.IsEnabled = true;
            bool hasActions = r != null && r.Ok && r.Actions is { Count: > 0 };
            if (r != null && r.Ok && (!string.IsNullOrWhiteSpace(r.Reply) || hasActions))
            {
                // When only actions arrive, a fixed "plan ready" text stands in for the empty
                // reply.
                var reply = string.IsNullOrWhiteSpace(r.Reply) ? Lang.T("Режа тайёр.") : r.Reply!;
                // Numbers actions from 1: two actions give "\n1. A\n2. B", which is appended to
                // the history entry after "\n[Режа]" and shown trimmed in the plan box.
                var plan = hasActions ? "\n" + string.Join("\n", r.Actions!.Select((a, i) => (i + 1) + ". " + AiActions.Describe(a))) : "";
                _history.Add(new AiMessage { Role = "assistant", Text = reply + (hasActions ? "\n[Режа]" + plan : "") });
                AddBubble(reply, user: false);
                // Replies with a plan get run and cancel buttons instead of a rating row.
                if (hasActions) AddPlan(r.Actions!, plan.Trim());
                else if (!string.IsNullOrEmpty(_lastQuestion)) AddRating(_lastQuestion!, reply);
                // Shows the daily remaining count only when the server sent one; otherwise it
                // clears the status.
                _status.Text = r.Remaining.HasValue ? Lang.T("Бугун қолган саволлар:") + " " + r.Remaining.Value : "";
            }
            else
            {
                // Drops the unanswered question from history so the failed turn is not resent with
                // the next one.
                if (_history.Count > 0 && _history[^1].Role == "user") _history.RemoveAt(_history.Count - 1);
                // The fallback text and server messages both go through Lang.T before display.
                var err = r != null && !string.IsNullOrWhiteSpace(r.Message) ? r.Message! : "Жавоб олинмади.";
                AddBubble(Lang.T(err), user: false, error: true);
                _status.Text = "";
            }
            _input.Focus();
        }


        // ── Модельни ўқиш цикли: бот «READ» деди → Revit'да ҳақиқий ўқиймиз →
        // натижани қайта юборамиз (бот шунга қараб режа ёки тушунтириш беради).
        private void HandleReads(AiChatResponse r)
        {
            _busy = true;
            _send.IsEnabled = false;
            // An interim message from the bot is shown as a grey note while the reads run.
            if (!string.IsNullOrWhiteSpace(r.Interim)) AddNote(r.Interim!);
            var state = r.State!;
            var reads = r.Reads!;

            _readRounds++;
            // Lists each distinct read kind once, using ReadTitle.
            _status.Text = Lang.T("Моделни ўқияпман:") + " " +
                string.Join(", ", reads.Select(x => ReadTitle(x.Name)).Distinct());

            // Ўқиш бажарилмаса ҳам натижа барибир юборилиши шарт: бўлмаса
            // чат кутиш ҳолатида қотиб қолади.
            bool sent = false;
            System.Windows.Threading.DispatcherTimer? timer = null;
            // The RunReads callback and the 30-second timer can both fire; sent lets only the
            // first call Continue.
            Action<List<AiToolResult>> next = results =>
            {
                if (sent) return;
                sent = true;
                timer?.Stop();
                System.Threading.Tasks.Task.Run(() => AiClient.Continue(state, results))
                    .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var resp = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null;
                        OnReply(resp);
                    })));
            };
            // Builds one result per requested read with the same Id and Name and the given reason
            // as content, so the bot gets an answer for every read.
            Func<string, List<AiToolResult>> unavailable = why =>
                reads.Select(x => new AiToolResult { Id = x.Id, Name = x.Name, Content = why }).ToList();

            // Past six rounds the reads are skipped and the bot is told to answer with what it
            // has.
            if (_readRounds > MaxReadRounds)
            {
                next(unavailable("Ўқиш чегарасига етилди — бор маълумот билан жавоб бер."));
                return;
            }

            // Revit банд бўлса 30 с дан кейин ўқиш бекор қилинади (холат қотиб қолмасин).
            Action? cancelJob = null;
            // After 30 seconds the job is cancelled through the handle RunReads returned, and
            // "unavailable" results are sent.
            timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            timer.Tick += (s, e) =>
            {
                cancelJob?.Invoke();
                next(unavailable("Revit банд (бошқа ойна очиқ) — моделни ўқиб бўлмади. Фойдаланувчига ойнани ёпиб қайта сўрашни айт."));
            };
            timer.Start();
            // A false return means the reads could not be started, so "unavailable" results are
            // sent at once.
            if (!AiPane.RunReads(reads, results => Dispatcher.BeginInvoke(new Action(() => next(results))), out cancelJob))
                next(unavailable("Revit банд — моделни ўқиб бўлмади."));
        }

        /// <summary>
        /// Maps known read names to localized labels for the status line; unknown names are shown
        /// as they are.
        /// </summary>
        private static string ReadTitle(string? name)
        {
            return name switch
            {
                "get_elements" => Lang.T("элементлар"),
                "get_element_info" => Lang.T("параметрлар"),
                "get_quantities" => Lang.T("ҳажмлар"),
                "get_rebar_summary" => Lang.T("арматура"),
                "get_warnings" => Lang.T("огоҳлантиришлар"),
                "get_views" => Lang.T("листлар ва видлар"),
                "get_types" => Lang.T("турлар"),
                _ => name!,
            };
        }

        /// <summary>Ботнинг оралиқ хабари ("Текшираман...") — чатда кичик кулранг
        /// курсив матн билан кўрсатилади.</summary>
        private void AddNote(string text)
        {
            // Strips bold markers and leading Markdown heading marks per line, for example "##
            // Check" becomes "Check"; a note that ends up empty is not shown.
            text = System.Text.RegularExpressions.Regex.Replace((text ?? "").Replace("**", ""), @"(?m)^#{1,6}\s*", "").Trim();
            if (text.Length == 0) return;
            _list.Children.Add(new TextBlock
            {
                Text = "🔎 " + text,
                Foreground = Muted,
                FontSize = 12,
                FontStyle = FontStyles.Italic,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 2, 40, 2)
            });
            _scroll.ScrollToEnd();
        }

        /// <summary>Ботнинг якуний (режасиз) жавоби остидаги 👍/👎 — баҳо
        /// AiClient.SendFeedback орқали юборилади.</summary>
        private void AddRating(string question, string answer)
        {
            // Adds thumbs-up and thumbs-down buttons under a plain answer; either one disables
            // both, so each answer is rated once.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 0, 6) };
            var up = new Button { Content = "👍", Padding = new Thickness(6, 0, 6, 0), Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderBrush = Outline, ToolTip = Lang.T("Фойдали жавоб") };
            var down = new Button { Content = "👎", Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(4, 0, 0, 0), Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderBrush = Outline, ToolTip = Lang.T("Нотўғри ёки фойдасиз жавоб") };
            var note = new TextBlock { Foreground = Muted, FontSize = 11, Margin = new Thickness(8, 2, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(up); row.Children.Add(down); row.Children.Add(note);
            Action<int> send = rating =>
            {
                up.IsEnabled = false; down.IsEnabled = false;
                note.Text = Lang.T("Раҳмат!");
                // Feedback is sent in the background, and its result is not awaited or shown.
                System.Threading.Tasks.Task.Run(() => AiClient.SendFeedback(rating, question, answer, null));
            };
            up.Click += (s, e) => send(1);
            // The thumbs-down text replaces the "thanks" text that send has just set.
            down.Click += (s, e) =>
            {
                send(-1);
                note.Text = Lang.T("Раҳмат! Жавоб ишлаб чиқувчига юборилди — агент шу асосда яхшиланади.");
            };
            _list.Children.Add(row);
            _scroll.ScrollToEnd();
        }

        /// <summary>
        /// User text is shown as typed; bot text loses bold and underline markers and heading
        /// marks. A read-only TextBox is used so long answers can be selected and copied.
        /// </summary>
        private void AddBubble(string text, bool user, bool error = false)
        {
            // Бот жавобидаги Markdown қолдиқларини (** / __ / ##) тозалаймиз.
            if (!user && text != null)
                text = System.Text.RegularExpressions.Regex.Replace(
                    text.Replace("**", "").Replace("__", ""), @"(?m)^#{1,6}\s*", "");
            // Узун жавоб тўлиқ ўқилади ва кўчирилади.
            var bubble = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = user ? Brushes.White : Brushes.Black,
                FontSize = 13,
                Padding = new Thickness(0),
                Cursor = Cursors.IBeam
            };
            UIElement content = bubble;
            // Бот жавобидаги ҳаволалар (lex.uz ва б.) — босиладиган тугма қилиб кўрсатамиз.
            var urls = (text != null && !user)
                ? System.Text.RegularExpressions.Regex.Matches(text, @"https?://[^\s<>«»""')\]]+")
                    .Cast<System.Text.RegularExpressions.Match>()
                    .Select(m => m.Value.TrimEnd('.', ',', ';', ':')).Distinct().Take(5).ToList()
                : new List<string>();
            if (urls.Count > 0)
            {
                var wrap = new StackPanel();
                wrap.Children.Add(bubble);
                var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                foreach (var u in urls)
                {
                    // Copies the loop value so each button's click handler opens its own link.
                    var link = u;
                    string label;
                    // Labels by ending (.pdf, .doc or .docx), then by host match, else "open" plus
                    // the host; if the Uri cannot be parsed, the full link is used as the host.
                    if (link.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) label = "📄 " + Lang.Pick("Норма (PDF)", "Норма (PDF)");
                    else if (link.EndsWith(".doc", StringComparison.OrdinalIgnoreCase) || link.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)) label = "📄 " + Lang.Pick("Норма (Word)", "Норма (Word)");
                    else if (link.IndexOf("lex.uz", StringComparison.OrdinalIgnoreCase) >= 0) label = "📄 " + Lang.Pick("Норма матни (lex.uz)", "Текст нормы (lex.uz)");
                    else { string host = link; try { host = new Uri(link).Host; } catch { } label = "🔗 " + Lang.Pick("Очиш: ", "Открыть: ") + host; }
                    var btn = new Button
                    {
                        Content = label,
                        ToolTip = link,
                        Padding = new Thickness(8, 2, 8, 2),
                        Margin = new Thickness(0, 0, 6, 4),
                        Cursor = Cursors.Hand
                    };
                    // Opens the link through the shell; launch errors are ignored.
                    btn.Click += (s, e) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true }); } catch { } };
                    row.Children.Add(btn);
                }
                wrap.Children.Add(row);
                content = wrap;
            }
            // User bubbles are blue and right-aligned; bot bubbles are left-aligned, and error
            // bubbles are tinted.
            var border = new Border
            {
                Child = content,
                Background = user ? UserBubble : (error ? ErrorBubble : BotBubble),
                BorderBrush = user ? UserBubble : Outline,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = user ? new Thickness(40, 4, 0, 4) : new Thickness(0, 4, 40, 4),
                HorizontalAlignment = user ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };
            _list.Children.Add(border);
            _scroll.ScrollToEnd();
        }

        /// <summary>
        /// Shows the plan text with run and cancel buttons; the model is changed only when the user
        /// presses run.
        /// </summary>
        private void AddPlan(List<AiAction> actions, string planText)
        {
            var col = new StackPanel();
            col.Children.Add(new TextBlock { Text = Lang.T("Режа (модел ҳали ўзгармади):"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            col.Children.Add(new TextBox { Text = planText, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = Brushes.Transparent, FontSize = 13 });

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var run = new Button { Content = Lang.T("Бажариш"), Padding = new Thickness(14, 3, 14, 3), FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand };
            var cancel = new Button { Content = Lang.T("Бекор қилиш"), Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0), Cursor = Cursors.Hand };
            row.Children.Add(run);
            row.Children.Add(cancel);
            col.Children.Add(row);

            var wrap = new Border
            {
                Child = col,
                Background = PlanBubble,
                BorderBrush = UserBubble,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 7, 10, 9),
                Margin = new Thickness(0, 2, 20, 6),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // Cancel records the refusal in history so the next question carries it, and it
            // ignores _busy.
            cancel.Click += (s, e) =>
            {
                run.IsEnabled = false;
                cancel.IsEnabled = false;
                _history.Add(new AiMessage { Role = "user", Text = "[Режа бекор қилинди]" });
                AddBubble(Lang.T("Бекор қилинди. Модел ўзгармади."), user: false);
            };
            run.Click += (s, e) =>
            {
                // Run is ignored while another request is active, so two plans or a plan and a
                // question never overlap.
                if (_busy) return;
                run.IsEnabled = false; cancel.IsEnabled = false;
                _busy = true; _send.IsEnabled = false;
                _status.Text = Lang.T("Бажарилмоқда…");
                // RunActions reports whether the job started; its result callback is marshalled
                // back to the UI thread.
                bool started = AiPane.RunActions(actions, result =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _busy = false; _send.IsEnabled = true;
                        _status.Text = "";
                        // A result containing "✖" counts as a failure and is shown as an error
                        // bubble.
                        bool failed = result.IndexOf("✖", StringComparison.Ordinal) >= 0;
                        AddBubble(result, user: false, error: failed);
                        // The result is stored as a user turn, so the next AskModel lets the model
                        // see what happened.
                        _history.Add(new AiMessage { Role = "user", Text = "[Режа бажарилди. Натижа]\n" + result });
                        if (!failed)
                        {
                            // Буйруқ ойнасини очувчи режа (run_command) бўлмаса, натижа ботга қайта юборилади.
                            bool learning = actions.Any(x => x.Name == "run_command");
                            if (!learning)
                            {
                                // A successful plan without run_command is sent back to the model
                                // at once for its follow-up.
                                AskModel();
                                return;
                            }
                        }
                        // Хатони автоматик қайта тузатиш MaxAutoFix марта билан чекланади.
                        if (!failed)
                        {
                            // A successful run_command plan ends the turn with a fixed assistant
                            // note.
                            _history.Add(new AiMessage { Role = "assistant", Text = "Буйруқ ойнаси очилди." });
                            return;
                        }
                        // After a failure the model is asked to correct itself up to MaxAutoFix
                        // times; after that an assistant note records the stop.
                        if (_autoFix < MaxAutoFix)
                        {
                            _autoFix++;
                            _status.Text = Lang.T("Хато тузатилмоқда…");
                            AskModel();
                        }
                        else
                            _history.Add(new AiMessage { Role = "assistant", Text = "Хато бўлди, тўхтатилди." });
                    }));
                });
                // When the job could not start, the busy state and both buttons are restored so
                // the user can press run again.
                if (!started)
                {
                    _busy = false; _send.IsEnabled = true;
                    run.IsEnabled = true; cancel.IsEnabled = true;
                    _status.Text = Lang.T("Revit банд — очиқ ойналарни ёпиб, қайта босинг.");
                }
            };

            _list.Children.Add(wrap);
            _scroll.ScrollToEnd();
        }

        /// <summary>
        /// Builds an opaque brush from RGB and freezes it, which makes it read-only and usable from
        /// any thread.
        /// </summary>
        private static Brush Solid(byte r, byte g, byte b)
        {
            var b2 = new SolidColorBrush(Color.FromRgb(r, g, b));
            b2.Freeze();
            return b2;
        }
    }
