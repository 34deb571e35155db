/*
 * Tests of PluginBridgeClient against hand-written discovery records: a record of a process that
 * has ended, a live process with no pipe, and a test pipe server that reads one request line and
 * answers with a failure. That last case lets the test check the request's fields and the thrown
 * message. ArgsOf's encoding of JSON arguments is tested without any record.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol;
using PELRAREL.MCP.Server.Bridge;
using Xunit;

namespace PelraRel.MCP.Tests;

/// <summary>
/// PluginBridgeClient in this process. The discovery folder is the user's %AppData% (XDG_CONFIG_HOME
/// here), pointed at a fresh folder for each test; the tests of this class run one after another.
/// </summary>
public sealed class PluginBridgeClientTests : IDisposable
{
    /// <summary>
    /// Saved so that Dispose can restore the variable for code that runs after this class.
    /// </summary>
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _home = Directory.CreateTempSubdirectory("pelrarel-bridge-").FullName;

    public PluginBridgeClientTests()
    {
        // Set before BridgePaths.BridgeDirectory is read, so the directory resolves inside this
        // test's temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
        Directory.CreateDirectory(BridgePaths.BridgeDirectory);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        Directory.Delete(_home, true);
    }

    /// <summary>
    /// The record's fields are spliced in as raw JSON text, so pipe and token must contain no
    /// quotes or backslashes.
    /// </summary>
    private static void WriteRecord(int pid, string pipe, string token) =>
        File.WriteAllText(Path.Combine(BridgePaths.BridgeDirectory, $"bridge-{pid}.json"),
            $"{{\"pipeName\":\"{pipe}\",\"token\":\"{token}\",\"processId\":{pid},\"revitVersion\":\"2024\"," +
            $"\"pluginVersion\":\"1.0.0.0\",\"startedUtc\":\"{DateTime.UtcNow:o}\",\"lastActivatedUtc\":null}}");

    private static Task<string> Status() =>
        PluginBridgeClient.CallAsync(new PluginBridgeClient.Request { Tool = "status" });

    [Fact]
    public async Task StaleRecord_OfAnEndedRevit_IsNotUsed()
    {
        // A process that has already exited gives a process id that the client must treat as a
        // stale record.
        using var ended = Process.Start("true")!;
        ended.WaitForExit();
        WriteRecord(ended.Id, "pelrarel-stale", "t");

        var ex = await Assert.ThrowsAsync<McpException>(Status);
        Assert.Contains("ko'prigi topilmadi", ex.Message);
    }

    [Fact]
    public async Task LiveRecord_WithNoPipeListening_ReportsNoAnswer()
    {
        // This test's own process is alive, so the record is taken, but nothing listens on the
        // random pipe name.
        WriteRecord(Environment.ProcessId, "pelrarel-nobody-" + Guid.NewGuid().ToString("N"), "t");

        var ex = await Assert.ThrowsAsync<McpException>(Status);
        Assert.Contains("javob bermadi", ex.Message);
    }

    [Fact]
    public async Task FailedReply_BecomesMcpExceptionWithTheBridgeError()
    {
        string pipe = "pelrarel-test-" + Guid.NewGuid().ToString("N");
        WriteRecord(Environment.ProcessId, pipe, "secret");
        JsonNode? seen = null;

        // A single instance in byte mode: the client writes one JSON request ending in a newline
        // and reads one reply line.
        using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serve = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var reader = new StreamReader(server, new UTF8Encoding(false));
            seen = JsonNode.Parse((await reader.ReadLineAsync())!);
            // The reply repeats the request's id with success false, and the client must raise its
            // error text unchanged as McpException.
            var reply = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["id"] = (string?)seen!["id"], ["success"] = false, ["error"] = "NOT_EXECUTED: PelraRel лицензияси фаол эмас."
            }.ToJsonString() + "\n");
            await server.WriteAsync(reply);
            await server.FlushAsync();
        });

        var ex = await Assert.ThrowsAsync<McpException>(() => PluginBridgeClient.CallAsync(new PluginBridgeClient.Request
        {
            Tool = "run_actions",
            Actions = [new PluginBridgeClient.Action { Name = "create_grids", Args = [new PluginBridgeClient.Arg { Key = "number_axes_count", Value = "3" }] }],
            Document = "Project1"
        }));
        // Awaiting the server task makes sure seen is set before it is inspected.
        await serve;

        Assert.Equal("NOT_EXECUTED: PelraRel лицензияси фаол эмас.", ex.Message);
        Assert.Equal("secret", (string?)seen!["token"]);
        Assert.False(string.IsNullOrEmpty((string?)seen["id"]));
        Assert.Equal("run_actions", (string?)seen["tool"]);
        Assert.Equal("Project1", (string?)seen["document"]);
        Assert.Equal("number_axes_count", (string?)seen["actions"]![0]!["args"]![0]!["key"]);
        // Request.Name is not set, so the JSON sent has no name, or a null one.
        Assert.Null(seen["name"]);
    }

    [Fact]
    public void ArgsOf_EncodesJsonValuesTheWayAiActionsParsesThem()
    {
        var json = JsonDocument.Parse("""
            {"width_mm":400,"step_mm":1500.5,"points":[[0,0],[6000,0]],"grids":["А","Б"],
             "all_floors":true,"target":"created","levels":null}
            """).RootElement;

        // Numbers keep their written form; nested arrays join inner items with commas and outer
        // ones with semicolons, flat arrays use commas, true stays lower case and the null levels
        // is dropped.
        var args = PluginBridgeClient.ArgsOf(json).Select(a => a.Key + "=" + a.Value);

        Assert.Equal(new[]
        {
            "width_mm=400", "step_mm=1500.5", "points=0,0;6000,0", "grids=А,Б", "all_floors=true", "target=created"
        }, args);
    }
}
