/*
 * Tests of the MCP server on its own. The fixture starts it over stdio with empty profile folders.
 * The tests check the exact tool list, the status error when no bridge record exists, the action
 * list and schema read from shipped data, the refusal of an unknown action, and the product list.
 */
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace PelraRel.MCP.Tests;

/// <summary>
/// Starts the real server program (PELRAREL.MCP.Server.dll beside the tests) over stdio with empty
/// profile folders: no Revit bridge is running and no user Knowledge folder exists, so the data
/// files shipped beside the executable are the ones read.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public McpClient Client { get; private set; } = null!;
    private readonly string _home = Directory.CreateTempSubdirectory("pelrarel-mcp-").FullName;

    public async Task InitializeAsync()
    {
        // Fresh config and data folders under one temp directory hold no bridge record and no user
        // files; DisposeAsync deletes them after the client stops.
        var transport = new StdioClientTransport(new StdioClientTransportOptions
        {
            Name = "pelrarel",
            Command = "dotnet",
            Arguments = [Path.Combine(AppContext.BaseDirectory, "PELRAREL.MCP.Server.dll")],
            EnvironmentVariables = new Dictionary<string, string?>
            {
                ["XDG_CONFIG_HOME"] = Path.Combine(_home, "config"),
                ["XDG_DATA_HOME"] = Path.Combine(_home, "data")
            }
        });
        Client = await McpClient.CreateAsync(transport);
    }

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        Directory.Delete(_home, true);
    }
}

public class McpServerTests : IClassFixture<ServerFixture>
{
    private readonly McpClient _client;

    public McpServerTests(ServerFixture f) => _client = f.Client;

    /// <summary>
    /// An explicit IsError true marks failure, and the text blocks are joined with newlines into
    /// one string.
    /// </summary>
    private async Task<(bool error, string text)> Call(string tool, Dictionary<string, object?>? args = null)
    {
        var r = await _client.CallToolAsync(tool, args ?? new Dictionary<string, object?>());
        return (r.IsError == true, string.Join("\n", r.Content.OfType<TextContentBlock>().Select(c => c.Text)));
    }

    [Fact]
    public async Task ToolsList_ServesThePluginScenarioAndProductTools()
    {
        // Sorted ordinally so the comparison does not depend on the server's order; adding or
        // removing any of the 18 tools fails the test.
        var names = (await _client.ListToolsAsync()).Select(t => t.Name).OrderBy(n => n, StringComparer.Ordinal);

        Assert.Equal(new[]
        {
            "get_pelrarel_products", "pelrarel_action_schema", "pelrarel_check_annotations", "pelrarel_get_element_info",
            "pelrarel_get_elements", "pelrarel_get_quantities", "pelrarel_get_rebar_summary", "pelrarel_get_types",
            "pelrarel_get_views", "pelrarel_get_warnings", "pelrarel_list_actions", "pelrarel_model_context",
            "pelrarel_preview_actions", "pelrarel_run_actions", "pelrarel_status", "pelrarel_test_scenarios",
            "pelrarel_tidy_annotations", "pelrarel_view_image"
        }, names);
    }

    [Fact]
    public async Task Status_WithNoBridgeRunning_ReportsThatTheBridgeIsNotFound()
    {
        var (error, text) = await Call("pelrarel_status");

        // With no discovery record the status tool answers with an error result, not an exception.
        Assert.True(error);
        Assert.Contains("PelraRel ko'prigi topilmadi", text);
    }

    [Fact]
    public async Task ActionTools_ReadTheShippedActionList()
    {
        var (listError, list) = await Call("pelrarel_list_actions");
        Assert.False(listError);
        Assert.Contains("- create_grids: ", list);
        Assert.Contains("- reinforce_columns: ", list);
        // run_command is not among the shipped actions, which the refusal below depends on.
        Assert.DoesNotContain("run_command", list);

        var (schemaError, schema) = await Call("pelrarel_action_schema", new() { ["name"] = "place_columns" });
        Assert.False(schemaError);
        Assert.Contains("\"width_mm\"", schema);

        // With the schema loaded an unknown action is refused here, before any bridge call.
        var (runError, run) = await Call("pelrarel_run_actions", new()
        {
            ["actions"] = JsonSerializer.SerializeToElement(new[] { new { name = "run_command" } })
        });
        Assert.True(runError);
        Assert.Contains("Noma'lum amal «run_command»", run);
    }

    [Fact]
    public async Task Products_ReturnsTheShippedProductList()
    {
        var (error, text) = await Call("get_pelrarel_products");

        Assert.False(error);
        // The products tool returns JSON text that includes the 004_PELRAREL id.
        Assert.Contains("\"products\"", text);
        Assert.Contains("004_PELRAREL", text);
    }
}
