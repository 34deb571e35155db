/*
 * Runs a suite of test scenarios from scenarios.json through the plugin bridge's dry_run and
 * checks each report against that scenario's "expect" block, returning a text summary.
 * pelrarel_test_scenarios loads the file and stops if a probe read finds grids. It then sends each
 * selected scenario's actions as one dry_run request; a rejected plan arrives as McpException and
 * is checked with threw set. Check compares success, required and forbidden substrings, and the
 * counts and rebar diameters that ParseStats reads from the report's last STATS line, using
 * Matches for count rules. Load searches the bridge knowledge directory before the Knowledge
 * folder beside the executable.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using PELRAREL.MCP.Server.Bridge;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace PELRAREL.MCP.Server.Tools;

/// <summary>
/// Agent sinov to'plami: dry_run orqali har reja sinov rejimida bajariladi,
/// tekshiriladi va bekor qilinadi. Loyiha O'ZGARMAYDI.
/// </summary>
[McpServerToolType]
public static class PelrarelScenarioTools
{
    [McpServerTool(ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("PelraRel agent sinov to'plami (scenarios.json): har bir rejani sinov " +
                 "rejimida bajaradi, tekshiradi va bekor qiladi — model O'ZGARMAYDI. " +
                 "Bo'sh loyihada (o'qlarsiz, shablondan yangi) ishga tushir. ids — " +
                 "vergul bilan (masalan \"s01,s04\"); bo'sh — hammasi. Natija: har " +
                 "sinov ✔/✖ va sababi, oxirida N/M o'tdi.")]
    public static async Task<string> pelrarel_test_scenarios(
        string? ids = null, CancellationToken ct = default)
    {
        // A missing or non-array "scenarios" node aborts the whole run before any bridge call is
        // made.
        var all = Load()["scenarios"] as JsonArray
            ?? throw new McpException("scenarios.json: \"scenarios\" topilmadi.");
        // Null or whitespace ids selects every scenario; otherwise entries are split on commas,
        // trimmed, empties dropped and matched case-insensitively, so " s01, S04 ,," selects s01
        // and s04.
        var only = string.IsNullOrWhiteSpace(ids) ? null
            : new HashSet<string>(ids.Split(',',
                  StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                  StringComparer.OrdinalIgnoreCase);

        // Asks for at most one grid, since the probe only needs to know whether any exist.
        var probe = await PluginBridgeClient.CallAsync(new PluginBridgeClient.Request
        {
            Tool  = "read",
            Name  = "get_elements",
            Args  = new List<PluginBridgeClient.Arg>
            {
                new PluginBridgeClient.Arg { Key = "category", Value = "grids" },
                new PluginBridgeClient.Arg { Key = "limit", Value = "1" },
            },
        }, ct);
        // The project counts as non-empty only when the reply lacks the "Жами: 0" text and also
        // contains "["; a reply with neither passes the probe.
        if (!probe.Contains("Жами: 0") && probe.Contains("["))
            throw new McpException("Loyihada o'qlar bor — sinovlarni bo'sh " +
                "loyihada (shablondan yangi, o'qlarsiz) ishga tushiring.");

        var sb     = new StringBuilder();
        int passed = 0;
        int total  = 0;
        var watch  = Stopwatch.StartNew();
        foreach (var node in all)
        {
            // Non-object entries are skipped before total is incremented, so they do not count
            // toward N/M.
            if (node is not JsonObject sc) continue;
            // A scenario without an id is reported as "?".
            string id    = (string?)sc["id"] ?? "?";
            if (only is not null && !only.Contains(id)) continue;
            string title = (string?)sc["title"] ?? "";
            // total counts only scenarios that pass the ids filter, so the final N/M covers just
            // the selected subset.
            total++;

            string report = "";
            List<string> problems;
            try
            {
                // Each action keeps its name (empty if missing), and its args are serialized to
                // JSON text and reparsed into a JsonElement for ArgsOf, or null when absent; a
                // scenario without an actions array sends an empty list.
                var actions = (sc["actions"] as JsonArray ?? new JsonArray())
                    .OfType<JsonObject>()
                    .Select(a => new PluginBridgeClient.Action
                    {
                        Name = (string?)a["name"] ?? "",
                        Args = PluginBridgeClient.ArgsOf(
                            a["args"]?.ToJsonString()
                                is { } js ? System.Text.Json.JsonDocument.Parse(js).RootElement
                                         : (System.Text.Json.JsonElement?)null),
                    }).ToList();
                // Only McpException is caught below; any other exception, including cancellation,
                // leaves the loop and ends the whole run.
                report = await PluginBridgeClient.CallAsync(new PluginBridgeClient.Request
                {
                    Tool = "dry_run",
                    Actions = actions,
                }, ct);
                problems = Check(sc["expect"] as JsonObject, report);
            }
            catch (McpException ex)      // reja rad etildi (masalan, tayanch yo'q)
            {
                // The rejection message is checked as the report, so contains and not_contains
                // rules can match the reason the plan was refused.
                report = ex.Message;
                problems = Check(sc["expect"] as JsonObject, report, threw: true);
            }

            if (problems.Count == 0)
            {
                passed++;
                sb.AppendLine($"✔ {id} — {title}");
            }
            else
            {
                sb.AppendLine($"✖ {id} — {title}");
                foreach (var p in problems) sb.AppendLine($"    · {p}");
                // Failure context is the first six non-blank, non-STATS report lines joined with "
                // | ", cut to 600 characters plus an ellipsis.
                var head = string.Join(" | ", report.Split('\n')
                    .Select(l => l.Trim())
                    .Where(l => l.Length > 0 && !l.StartsWith("STATS "))
                    .Take(6));
                if (head.Length > 0)
                    sb.AppendLine($"    ҳисобот: " + (head.Length > 600
                        ? head[..600] + "…" : head));
            }
        }
        sb.AppendLine();
        // The mark is ✔ only when every selected scenario passed, which includes 0/0 when the
        // filter matched nothing; elapsed seconds include the probe.
        sb.AppendLine($"{(passed == total ? "✔" : "✖")} {passed}/{total} ўтди " +
                      $"({watch.Elapsed.TotalSeconds:0} с). Модель ўзгармади — " +
                      "ҳар синов бекор қилинди.");
        return sb.ToString();
    }

    /// <summary>Bitta rejaning natijasini "expect" bilan solishtiradi.</summary>
    private static List<string> Check(JsonObject? expect, string report, bool threw = false)
    {
        var problems = new List<string>();
        // A missing expect block means: success expected and no other checks.
        expect ??= new JsonObject();

        // "ok" defaults to true when absent or not a boolean.
        bool wantOk = expect["ok"] is JsonValue okv && okv.TryGetValue<bool>(out var ov)
            ? ov : true;
        // Success means no exception was thrown and no report line starts with ✖ once leading
        // whitespace is removed.
        bool gotOk  = !threw &&
            !report.Split('\n').Any(l => l.TrimStart().StartsWith("✖"));
        if (wantOk && !gotOk) problems.Add("режа бажарилмади (✖), кутилган — муваффақият");
        if (!wantOk && gotOk) problems.Add("режа бажарилди, кутилган — хато ва бекор қилиш");

        // Substring checks ignore case; Strings drops null and empty entries, and a non-array
        // value adds no checks.
        foreach (var want in Strings(expect["contains"]))
            if (!report.Contains(want, StringComparison.OrdinalIgnoreCase))
                problems.Add($"ҳисоботда «{want}» йўқ");
        foreach (var bad in Strings(expect["not_contains"]))
            if (report.Contains(bad, StringComparison.OrdinalIgnoreCase))
                problems.Add($"ҳисоботда «{bad}» бор");

        var stats = ParseStats(report);
        var createdWant = expect["created"] as JsonObject;
        var diamWant = expect["rebar_diameters"] as JsonObject;
        if (createdWant is not null || diamWant is not null)
        {
            // With no STATS line, a successful run is flagged, and every created rule is tested
            // against 0 ("0" or "<=2" pass, ">=1" fails); the early return skips any
            // rebar_diameters problem.
            if (stats is null)
            {
                if (!threw && gotOk)
                    problems.Add("STATS қатори йўқ (плагин эски версия? dry_run керак)");
                // Statistika yo'q — hech narsa yaratilmagan deb hisoblanadi.
                if (createdWant is not null)
                    foreach (var kv in createdWant)
                        if (!Matches(0, (string?)kv.Value ?? ""))
                            problems.Add($"{kv.Key}: 0, кутилган {kv.Value}");
                return problems;
            }
        }
        if (createdWant is not null)
            foreach (var kv in createdWant)
            {
                // A category missing from stats.created, or a value that is not an int, counts as
                // 0.
                int got = stats?["created"]?[kv.Key] is JsonValue cv &&
                          cv.TryGetValue<int>(out var cn) ? cn : 0;
                if (!Matches(got, (string?)kv.Value ?? ""))
                    problems.Add($"{kv.Key}: {got}, кутилган {kv.Value}");
            }
        if (diamWant is not null)
            foreach (var kv in diamWant)
            {
                // Expected diameters are sorted and compared element by element with the sorted
                // keys of stats.rebar[key]; non-numeric keys become 0, and with neither side
                // present both lists are empty and match.
                var want = (kv.Value as JsonArray)?
                    .Select(x => (int)(x ?? 0)).OrderBy(x => x).ToList() ?? [];
                var got = (stats?["rebar"]?[kv.Key] as JsonObject)?
                    .Select(x => int.TryParse(x.Key, out var d) ? d : 0)
                    .OrderBy(x => x).ToList() ?? [];
                if (!want.SequenceEqual(got))
                    problems.Add($"{kv.Key} арматура диаметрлари: " +
                        (got.Count == 0 ? "йўқ" : "Ø" + string.Join(", Ø", got)) +
                        ", кутилган Ø" + string.Join(", Ø", want));
            }
        return problems;
    }

    private static bool Matches(int got, string rule)
    {
        // Rules are ">=N", "<=N" or an exact integer; e.g. got 3 with " >= 2 " trims to ">= 2",
        // and int.TryParse accepts " 2", so the result is true. Empty or unparsable rules return
        // false.
        rule = rule.Trim();
        if (rule.StartsWith(">=") && int.TryParse(rule[2..], out int lo)) return got >= lo;
        if (rule.StartsWith("<=") && int.TryParse(rule[2..], out int hi)) return got <= hi;
        return int.TryParse(rule, out int n) && got == n;
    }

    private static IEnumerable<string> Strings(JsonNode? n)
        => n is JsonArray a ? a.Select(x => (string?)x).Where(x => !string.IsNullOrEmpty(x))!
                            : Enumerable.Empty<string>();

    /// <summary>
    /// Ҳисоботдаги охирги STATS қаторидан машинавий суратни чиқаради
    /// (масалан: STATS {"created":{...},...}).
    /// </summary>
    private static JsonObject? ParseStats(string report)
    {
        // Takes the last STATS line, so a later snapshot overrides earlier ones; the six
        // characters of "STATS " are stripped before parsing.
        var line = report.Split('\n').Select(l => l.Trim())
            .LastOrDefault(l => l.StartsWith("STATS "));
        if (line is null) return null;
        // Malformed JSON or a non-object value yields null, which Check treats like a missing
        // STATS line.
        try { return JsonNode.Parse(line[6..]) as JsonObject; }
        catch { return null; }
    }

    private static JsonObject Load()
    {
        // The first directory holding scenarios.json wins; a file whose root is not a JSON object
        // throws rather than falling through to the next directory.
        foreach (var dir in new[] { BridgePaths.KnowledgeDirectory,
                 Path.Combine(AppContext.BaseDirectory, "Knowledge") })
        {
            var path = Path.Combine(dir, "scenarios.json");
            if (File.Exists(path))
                return JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                    ?? throw new McpException("scenarios.json o'qilmadi.");
        }
        throw new McpException("scenarios.json topilmadi (Knowledge papkasi).");
    }
}
