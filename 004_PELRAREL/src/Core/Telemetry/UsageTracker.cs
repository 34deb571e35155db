/*
 * Counts executions of this plugin's ribbon commands and periodically posts the totals to the
 * server's usage endpoint. OnItemExecuted adds to a shared dictionary of counters under the Sync
 * lock. A timer started by Register calls Flush every 10 minutes; Flush swaps that dictionary out,
 * builds a JSON body and sends it on a background thread. When the post fails, the batch is merged
 * back into the live counters, and the _sending flag keeps at most one send in flight. Shutdown
 * stops the timer, unsubscribes and makes a final flush that waits up to 3 seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using Autodesk.Internal.Windows;  // RibbonItemExecutedEventArgs — PresentationFramework эмас, AdWindows ичида
using Autodesk.Revit.UI;
using Autodesk.Windows;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel.Core.Updates;

namespace PelraRel.Core.Telemetry
{
    /// <summary>
    /// Фойдаланиш статистикаси. Лента тугмалари босилганда фақат <b>команда идентификатори
    /// бўйича ҳисоб</b> (n) юритилади; тўпланган ҳисоб ҳар 10 дақиқада
    /// <c>POST /api/usage</c>'га юборилади. Сервер қабул қилмаса ёки уланиш бўлмаса,
    /// ҳисоб қайтарилади ва кейинги юборишда қўшилади.
    /// </summary>
    public static class UsageTracker
    {
        private sealed class Counter
        {
            /// <summary>
            /// Number of executions since the last successful send; it is added back into the live
            /// counter when a send fails.
            /// </summary>
            public int N;
            public string Text;        // экранда кўринадиган номнинг заҳирали нусхаси (биринчиси)
        }

        private static readonly object Sync = new object();
        /// <summary>
        /// Keyed by command segment with ordinal comparison. Flush replaces the whole instance, so
        /// it is only read or written under Sync.
        /// </summary>
        private static Dictionary<string, Counter> _counts =
            new Dictionary<string, Counter>(StringComparer.Ordinal);
        private static Timer _timer;
        /// <summary>
        /// Changed with Interlocked.Exchange; it is 1 from the start of Flush until its send thread
        /// ends.
        /// </summary>
        private static int _sending;   // юборилмоқда — 0/1

        /// <summary>Лента тугмаларини кузатишни ва 10 дақиқалик юбориш таймерини ишга туширади.</summary>
        public static void Register(UIControlledApplication app)
        {
            try
            {
                ComponentManager.ItemExecuted += OnItemExecuted;
                // The first callback fires 10 minutes after registration. Callbacks run on
                // thread-pool threads, which is why the counters are guarded by Sync.
                _timer = new Timer(_ => Flush(false),
                                   null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));
            }
            catch (Exception ex) { CrashReporter.Report("UsageTracker.Register", ex, "startup", false); }
        }

        /// <summary>Таймерни тўхтатади ва қолган ҳисобни юборади (3 с гача кутади).</summary>
        public static void Shutdown()
        {
            try
            {
                _timer?.Dispose();
                ComponentManager.ItemExecuted -= OnItemExecuted;
            }
            catch { }
            // Runs even if unsubscribing failed, so counts gathered so far still get one send
            // attempt.
            Flush(wait: true);
        }

        private static void OnItemExecuted(object sender, RibbonItemExecutedEventArgs e)
        {
            try
            {
                var item = e?.Item;
                // Аввал Id олинади; унда '%' бўлмаса — Cookie. Фақат "%PelraRel%" бор
                // идентификаторлар ҳисобланади, команда — охирги '%' дан кейинги сегмент.
                string id = item?.Id;
                if (string.IsNullOrEmpty(id) || id.IndexOf('%') < 0) id = item?.Cookie;
                if (string.IsNullOrEmpty(id) || id.IndexOf("%PelraRel%", StringComparison.Ordinal) < 0)
                    return;                                   // айнан PelraRel бўғими эмас
                // Example: "a%PelraRel%Col" gives "Col".
                string cmd = id.Substring(id.LastIndexOf('%') + 1);
                if (cmd.Length == 0 || cmd.Length > 80)        // бўш ёки ҳаддан узун идентификатор
                    return;
                // Display text is only a label for the report: line breaks become spaces, it is
                // cut to 80 characters, and the first non-empty value seen for a command is kept.
                string text = Convert.ToString(item.Text);
                if (string.IsNullOrEmpty(text))
                    text = item.AutomationName ?? "";
                text = text.Replace("\r", " ").Replace("\n", " ").Trim();

                lock (Sync)
                {
                    if (!_counts.TryGetValue(cmd, out var c))
                        _counts[cmd] = c = new Counter();
                    c.N++;
                    if (c.Text == null && text.Length > 0)
                        c.Text = text.Length > 80 ? text.Substring(0, 80) : text;
                }
            }
            catch { }
        }

        private static void Flush(bool wait)
        {
            // When a send is already running, this call leaves the counts in place for the next
            // flush instead of starting a second request.
            if (Interlocked.Exchange(ref _sending, 1) == 1)
                return;                                       // аввалги юбориш ҳали тугамаган
            Dictionary<string, Counter> batch;
            lock (Sync)
            {
                // The flag is reset here because no thread is started that would reset it.
                if (_counts.Count == 0) { _sending = 0; return; }
                batch = _counts;
                // Swapping in a new dictionary lets clicks during the send be counted without
                // waiting for the network.
                _counts = new Dictionary<string, Counter>(StringComparer.Ordinal);
            }
            string json = BuildJson(batch);
            var th = new Thread(() =>
                               {
                                   bool ok = false;
                                   try
                                   {
                                       string server = "https://license.example";
                                       // Falls back to the built-in address when the configured
                                       // URL is null or reading it throws; a trailing '/' is
                                       // trimmed before "/api/usage" is appended.
                                       try { server = LicenseConfig.ServerUrl ?? server; } catch { }
                                       using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                                       using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                                       using (var resp = http.PostAsync(server.TrimEnd('/') + "/api/usage", content).GetAwaiter().GetResult())
                                           ok = resp.IsSuccessStatusCode;
                                   }
                                   catch { }
                                   // Example: a batch with Col n=3 fails while Col was clicked
                                   // twice more, so the live counter becomes n=5; an existing
                                   // counter keeps its own Text.
                                   if (!ok)   // юборилмади — ҳисобни қайтарамиз
                                   {
                                       lock (Sync)
                                           foreach (var kv in batch)
                                           {
                                               if (!_counts.TryGetValue(kv.Key, out var c))
                                                   _counts[kv.Key] = c = new Counter { Text = kv.Value.Text };
                                               c.N += kv.Value.N;
                                           }
                                   }
                                   // Reset only after the merge, so the next Flush sees the
                                   // restored counts.
                                   Interlocked.Exchange(ref _sending, 0);
                               });
            th.IsBackground = true;
            th.Start();
            // Join gives up after 3 seconds. The background thread does not keep the process
            // alive, so a slower send may not finish at shutdown.
            if (wait) th.Join(TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// Produces
        /// {"deviceId":…,"status":…,"pluginVersion":…,"revitVersion":…,"lang":…,"items":[{"cmd":"Col","text":…,"n":3}]};
        /// every header value is a string, and n is the only number.
        /// </summary>
        private static string BuildJson(Dictionary<string, Counter> batch)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            Prop(sb, "deviceId", Safe(() => MachineId.Get()));
            sb.Append(',');
            Prop(sb, "status", Safe(() => LicenseManager.Current?.StatusText));
            sb.Append(',');
            Prop(sb, "pluginVersion", Safe(() => UpdateManager.CurrentVersion.ToString()));
            sb.Append(',');
            Prop(sb, "revitVersion", Safe(() => UpdateManager.RevitYear));
            sb.Append(',');
            Prop(sb, "lang", Safe(() => Lang.Code));
            sb.Append(',');
            sb.Append("\"items\":[");
            bool first = true;
            foreach (var kv in batch)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('{');
                Prop(sb, "cmd", kv.Key);
                sb.Append(',');
                Prop(sb, "text", kv.Value.Text ?? "");
                sb.Append(',');
                sb.Append("\"n\":").Append(kv.Value.N.ToString(CultureInfo.InvariantCulture));
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // JSON хоссасини қўлда экранлаб ёзади.
        private static void Prop(StringBuilder sb, string name, string value)
        {
            sb.Append('"').Append(name).Append("\":\"");
            string s = value ?? "";
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>Истисно ёки null бўлса бўш қатор қайтаради.</summary>
        private static string Safe(Func<string> f)
        {
            // A source that throws or returns null gives an empty string, so one failing value
            // does not stop the report.
            try { return f() ?? ""; } catch { return ""; }
        }
    }
}
