/*
 * Runs the MCP and LSP clients against real servers from the registries, through the tools that
 * the agent calls: @modelcontextprotocol/server-filesystem over stdio (npm, on PATH as
 * mcp-server-filesystem) and clangd (Debian) for a small C file. .ci/run installs both.
 */
using System.Text.Json;
using FluentAssertions;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using Xunit;

namespace TortaRio.Tests.Services.Agent;

public sealed class McpLspClientTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tortario-mcp-lsp-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public async Task Registry_ConnectsMcpServer_ListsAndCallsItsTools()
    {
        var file = Path.Combine(_dir, "hello.txt");
        await File.WriteAllTextAsync(file, "hello from mcp");
        using var registry = ToolRegistry.CreateDefault();

        var connected = await registry.ConnectMcpServersAsync(
        [
            new McpServerEntry { Name = "fs", Command = "mcp-server-filesystem", Args = [_dir] },
            new McpServerEntry { Name = "off", Command = "mcp-server-filesystem", Args = [_dir], Enabled = false },
        ]);
        connected.Should().Be(1);
        registry.Get("mcp_off_read_text_file").Should().BeNull();
        var tool = registry.Get("mcp_fs_read_text_file");
        tool.Should().NotBeNull();
        tool!.Parameters.Required.Should().Contain("path");

        var ok = await tool.ExecuteAsync(Json($$"""{"path":{{JsonSerializer.Serialize(file)}}}"""), new AgentContext(), CancellationToken.None);
        ok.Success.Should().BeTrue();
        ok.Output.Should().Contain("hello from mcp");

        // A path outside the allowed folder comes back as a tool error (isError), not as text.
        var denied = await tool.ExecuteAsync(Json("""{"path":"/etc/hostname"}"""), new AgentContext(), CancellationToken.None);
        denied.Success.Should().BeFalse();

        // The server declares no resources capability: the list is empty instead of a protocol error.
        var list = await registry.Get("mcp_list_resources")!.ExecuteAsync(Json("{}"), new AgentContext(), CancellationToken.None);
        list.Output.Should().Contain("[fs] 0개 리소스");
    }

    [Fact]
    public async Task McpTool_ForwardsArrayParameterAsJsonArray()
    {
        var file = Path.Combine(_dir, "a.txt");
        await File.WriteAllTextAsync(file, "array item");
        using var registry = ToolRegistry.CreateDefault();
        (await registry.ConnectMcpServersAsync([new McpServerEntry { Name = "fs", Command = "mcp-server-filesystem", Args = [_dir] }]))
            .Should().Be(1);

        var result = await registry.Get("mcp_fs_read_multiple_files")!.ExecuteAsync(
            Json($$"""{"paths":[{{JsonSerializer.Serialize(file)}}]}"""), new AgentContext(), CancellationToken.None);
        result.Success.Should().BeTrue(result.Output);
        result.Output.Should().Contain("array item");
    }

    [Fact]
    public async Task McpClient_ConnectFailsForMissingCommand()
    {
        using var client = new McpClientService(new McpServerEntry { Name = "none", Command = "no-such-mcp-server-xyz" });
        (await client.ConnectAsync()).Should().BeFalse();
        var result = await new McpTool(client, new McpToolDefinition { ServerName = "none", Name = "x" })
            .ExecuteAsync(Json("{}"), new AgentContext());
        result.Success.Should().BeFalse();
    }

    [Fact]
    public async Task LspTool_FindsDefinitionReferencesAndSymbolsThroughClangd()
    {
        var file = Path.Combine(_dir, "m.c");
        await File.WriteAllTextAsync(file, "int add(int a, int b) { return a + b; }\nint main(void) { return add(1, 2); }\n");
        using var tool = new LspTool();
        var context = new AgentContext { WorkFolder = _dir };
        var path = JsonSerializer.Serialize(file);

        var def = await tool.ExecuteAsync(Json($$"""{"action":"goto_definition","file_path":{{path}},"line":1,"character":25}"""), context);
        def.Success.Should().BeTrue(def.Output);
        def.Output.Should().Contain("m.c:1:5").And.Contain(">>>    1: int add");

        var refs = await tool.ExecuteAsync(Json($$"""{"action":"find_references","file_path":{{path}},"line":0,"character":4}"""), context);
        refs.Output.Should().Contain("총 2개 참조").And.Contain("m.c:2:25");

        var symbols = await tool.ExecuteAsync(Json($$"""{"action":"symbols","file_path":{{path}}}"""), context);
        symbols.Output.Should().Contain("[Function] add").And.Contain("[Function] main");

        // An edit on disk after the file was opened reaches the server (didChange).
        await File.WriteAllTextAsync(file, "int sub(int a, int b) { return a - b; }\n");
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(5));
        var changed = await tool.ExecuteAsync(Json($$"""{"action":"symbols","file_path":{{path}}}"""), context);
        changed.Output.Should().Contain("[Function] sub").And.NotContain("[Function] add");
    }
}
