/*
 * Integration tests that drive the MCP server's tools against a live add-in. BridgeFixture starts
 * the Revit host under Mono with a two-wall JSON model and waits for the add-in's discovery
 * record. It then starts the server with the same config folder so that the server finds the pipe.
 * Each test makes one or two tool calls and checks the error flag and the returned text; write
 * tools are expected to answer NOT_EXECUTED.
 */
using System.Diagnostics;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace PelraRel.MCP.Tests;

/// <summary>
/// The add-in started by the Revit stand-in host (RevitHost --serve, under Mono) on a small model, and the MCP
/// server reaching it through the discovery record and the named pipe. Both share one profile folder.
/// </summary>
public sealed class BridgeFixture : IAsyncLifetime
{
    /// <summary>
    /// Five levels up from bin/Debug/&lt;framework&gt; is the repository root, where the build
    /// outputs of the host and the add-in are found.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    private readonly string _home = Directory.CreateTempSubdirectory("pelrarel-bridge-").FullName;
    private Process _host = null!;
    public McpClient Client { get; private set; } = null!;

    /// <summary>
    /// Coordinates and elevations are in feet: level 312 at 9.84 ft is about 3 m, and wall 1001
    /// runs 20 ft, which ElementInfo checks as 6096 mm.
    /// </summary>
    private const string Model = """
        [ { "class": "Level", "id": 311, "name": "1-қават", "Elevation": 0.0 },
          { "class": "Level", "id": 312, "name": "2-қават", "Elevation": 9.84 },
          { "class": "WallType", "id": 400, "name": "Девор 250" },
          { "class": "ViewPlan", "id": 500, "name": "1-қават план", "level": 311, "Scale": 100 },
          { "class": "Wall", "id": 1001, "type": 400, "level": 311, "curve": [[0,0,0],[20,0,0]], "parameters": { "ALL_MODEL_MARK": "D1" } },
          { "class": "Wall", "id": 1002, "type": 400, "level": 311, "curve": [[20,0,0],[20,15,0]], "parameters": { "ALL_MODEL_MARK": "D2" } } ]
        """;

    public async Task InitializeAsync()
    {
        string config = Path.Combine(_home, "config");
        string model = Path.Combine(_home, "model.json");
        File.WriteAllText(model, Model);
        // Standard input is redirected so that DisposeAsync can close it before waiting for the
        // host to exit.
        var psi = new ProcessStartInfo("mono", new[]
        {
            Path.Combine(Root, "stubs/RevitHost/bin/Debug/net48/RevitHost.exe"), "--serve",
            "--addin", Path.Combine(Root, "004_PELRAREL/bin/Debug/net48/PelraRel.addin"), "--model", model
        })
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.Environment["XDG_CONFIG_HOME"] = config;
        // MONO_IOMAP=all lets Mono resolve paths whatever their letter case or separator style.
        psi.Environment["MONO_IOMAP"] = "all";
        _host = Process.Start(psi)!;
        // Both streams are read and thrown away so that a full pipe buffer never blocks the host.
        _host.OutputDataReceived += (_, _) => { };
        _host.ErrorDataReceived += (_, _) => { };
        _host.BeginOutputReadLine();
        _host.BeginErrorReadLine();
        string bridgeDir = Path.Combine(config, "PelraRel", "AiBridge");
        // Polls every 100 ms for up to 60 s for a bridge-*.json record. On timeout the loop simply
        // ends, and the tool calls fail instead of the fixture.
        for (int i = 0; i < 600 && !(Directory.Exists(bridgeDir) && Directory.GetFiles(bridgeDir, "bridge-*.json").Length > 0); i++)
            await Task.Delay(100);

        // Sharing XDG_CONFIG_HOME with the host is what lets the server read the add-in's
        // discovery record; the data folder belongs to this run alone.
        Client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Name = "pelrarel",
            Command = "dotnet",
            Arguments = [Path.Combine(AppContext.BaseDirectory, "PELRAREL.MCP.Server.dll")],
            EnvironmentVariables = new Dictionary<string, string?> { ["XDG_CONFIG_HOME"] = config, ["XDG_DATA_HOME"] = Path.Combine(_home, "data") }
        }));
    }

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        // The client is disposed first. The host then gets 10 s after stdin closes before it is
        // killed, and errors are swallowed so the folder is still deleted.
        try { _host.StandardInput.Close(); if (!_host.WaitForExit(10000)) _host.Kill(); } catch { }
        Directory.Delete(_home, true);
    }
}

public class BridgeTests : IClassFixture<BridgeFixture>
{
    private readonly McpClient _client;
    public BridgeTests(BridgeFixture f) => _client = f.Client;

    private async Task<(bool Error, string Text)> Call(string tool, Dictionary<string, object?>? args = null)
    {
        // IsError is nullable, so only an explicit true counts as an error; text blocks are joined
        // with newlines and other content is dropped.
        var r = await _client.CallToolAsync(tool, args ?? new Dictionary<string, object?>());
        return (r.IsError == true, string.Join("\n", r.Content.OfType<TextContentBlock>().Select(c => c.Text)));
    }

    [Fact]
    public async Task Status_ComesFromTheAddInThroughThePipe()
    {
        var (error, text) = await Call("pelrarel_status");
        Assert.False(error, text);
        // The status text must give the licence state and mention the model.
        Assert.Contains("Лицензия: фаол эмас", text);
        Assert.Contains("model", text);
    }

    [Fact]
    public async Task Context_DescribesTheOpenModel()
    {
        var (error, text) = await Call("pelrarel_model_context");
        Assert.False(error, text);
        Assert.Contains("1-қават", text);
    }

    /// <summary>
    /// Rows with an empty expected string check only that the tool succeeds, since every text
    /// contains the empty string.
    /// </summary>
    [Theory]
    [InlineData("pelrarel_get_elements", "category", "walls", "D2")]
    [InlineData("pelrarel_get_types", "category", "walls", "Девор 250")]
    [InlineData("pelrarel_get_views", "kind", "views", "1-қават план")]
    [InlineData("pelrarel_get_quantities", "category", "walls", "Девор 250")]
    [InlineData("pelrarel_get_warnings", "limit", 5, "")]
    [InlineData("pelrarel_get_rebar_summary", "group_by", "diameter", "")]
    [InlineData("pelrarel_check_annotations", "name", "1-қават план", "1-қават план")]
    public async Task ReadTools_AnswerFromTheModel(string tool, string key, object value, string expected)
    {
        var (error, text) = await Call(tool, new Dictionary<string, object?> { [key] = value });
        Assert.False(error, text);
        Assert.Contains(expected, text);
    }

    [Fact]
    public async Task ElementInfo_ReadsTheElementsParameters()
    {
        var (error, text) = await Call("pelrarel_get_element_info", new Dictionary<string, object?> { ["ids"] = new[] { 1001L } });
        Assert.False(error, text);
        Assert.Contains("D1", text);
        Assert.Contains("L=6096", text);   // the wall's curve is 20 ft long
    }

    [Fact]
    public async Task Preview_DescribesThePlanWithoutTouchingTheModel()
    {
        var (error, text) = await Call("pelrarel_preview_actions", new Dictionary<string, object?>
        {
            ["actions"] = new[] { new { name = "create_grids", args = new Dictionary<string, object> { ["number_axes_count"] = 3, ["letter_axes_count"] = 2 } } }
        });
        Assert.False(error, text);
        // The three number axes appear as 1…3 in the first item of the preview.
        Assert.StartsWith("1. Ўқлар: 1…3", text);
    }

    [Fact]
    public async Task RunActionsAndScenarios_WithoutALicence_AreNotExecuted()
    {
        var (error, text) = await Call("pelrarel_run_actions", new Dictionary<string, object?>
        {
            ["actions"] = new[] { new { name = "create_grids", args = new Dictionary<string, object> { ["number_axes_count"] = 3 } } }
        });
        Assert.True(error);
        Assert.Contains("NOT_EXECUTED", text);
        // For scenarios only the text is checked, not the error flag.
        var (_, scenarios) = await Call("pelrarel_test_scenarios");
        Assert.Contains("NOT_EXECUTED", scenarios);
    }

    [Fact]
    public async Task ViewImage_ReturnsThePictureTheAddInExported()
    {
        // Called directly because the image block is needed, not only the text.
        var r = await _client.CallToolAsync("pelrarel_view_image", new Dictionary<string, object?> { ["name"] = "1-қават план", ["pixels"] = 600 });
        Assert.True(r.IsError != true, string.Join("\n", r.Content.OfType<TextContentBlock>().Select(c => c.Text)));
        byte[] png = Assert.Single(r.Content.OfType<ImageContentBlock>()).DecodedData.ToArray();
        // a PNG file whose header gives the width asked for
        Assert.Equal("\u0089PNG\r\n\u001a\nIHDR", string.Concat(png.Take(8).Concat(png.Skip(12).Take(4)).Select(b => (char)b)));
        // Bytes 16 to 19 hold the width in the IHDR chunk as a big-endian integer, and it must
        // equal the 600 pixels requested.
        Assert.Equal(600, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
    }

    [Fact]
    public async Task TidyAnnotations_WithoutALicence_IsNotExecuted()
    {
        var (error, text) = await Call("pelrarel_tidy_annotations", new Dictionary<string, object?> { ["name"] = "1-қават план" });
        Assert.True(error);
        Assert.Contains("NOT_EXECUTED", text);
    }
}
