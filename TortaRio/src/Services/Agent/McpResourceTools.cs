/*
 * Two agent tools expose the resources of MCP servers to the agent: one lists resources, the other
 * reads a single resource by URI. Each tool stores a delegate and calls it on every execution, so
 * the set of clients reflects the moment of the call. Clients are filtered to connected ones,
 * optionally narrowed by a case-insensitive server name. Reading first lists each candidate
 * server's resources and only reads from a server that lists the requested URI.
 */
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

public class McpListResourcesTool : IAgentTool
{
    private readonly Func<IReadOnlyCollection<McpClientService>> _getClients;

    public string Name => "mcp_list_resources";
    public string Description => "연결된 MCP 서버들의 리소스 목록을 조회합니다. server_name을 지정하면 특정 서버만 조회합니다.";
    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["server_name"] = new() { Type = "string", Description = "조회할 MCP 서버 이름. 생략하면 모든 연결된 서버를 조회합니다." },
        }
    };

    public McpListResourcesTool(Func<IReadOnlyCollection<McpClientService>> getClients)
    {
        _getClients = getClients;
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // Arguments that are not an object, or a missing or null server_name, give "", which means
        // all servers. A non-string value such as 5 becomes its raw JSON text "5".
        var serverName = args.ValueKind == JsonValueKind.Object && args.SafeTryGetProperty("server_name", out var e) ? e.SafeGetString() ?? "" : "";
        // With server_name "Files", a client named "files" matches. A blank name keeps every
        // connected client.
        var clients = _getClients()
            .Where(c => c.IsConnected && (string.IsNullOrWhiteSpace(serverName)
                || string.Equals(c.ServerName, serverName, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (clients.Count == 0)
            return ToolResult.Fail(string.IsNullOrWhiteSpace(serverName)
                ? "연결된 MCP 서버가 없습니다."
                : $"MCP 서버 '{serverName}'를 찾지 못했습니다.");

        var lines = new List<string>();
        foreach (var client in clients)
        {
            var resources = await client.ListResourcesAsync(ct);
            lines.Add($"[{client.ServerName}] {resources.Count}개 리소스");
            // Only the first 20 entries per server are printed. The header above still reports the
            // full count, so a server with 35 resources shows "35개 리소스" followed by 20 lines.
            foreach (var r in resources.Take(20))
            {
                var desc = string.IsNullOrWhiteSpace(r.Description) ? "" : $" - {r.Description}";
                var mime = string.IsNullOrWhiteSpace(r.MimeType) ? "" : $" ({r.MimeType})";
                // Each line is "- name :: uri", followed by " (mime)" and " - description" only
                // when those are non-blank.
                lines.Add($"- {r.Name} :: {r.Uri}{mime}{desc}");
            }
        }
        return ToolResult.Ok(string.Join(Environment.NewLine, lines));
    }
}

public class McpReadResourceTool : IAgentTool
{
    private readonly Func<IReadOnlyCollection<McpClientService>> _getClients;

    public string Name => "mcp_read_resource";
    public string Description => "MCP 리소스 URI를 읽어 내용을 가져옵니다. server_name을 지정하면 해당 서버에서 우선 조회합니다.";
    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["uri"] = new() { Type = "string", Description = "읽을 MCP 리소스 URI" },
            ["server_name"] = new() { Type = "string", Description = "리소스가 있는 MCP 서버 이름. 생략하면 연결된 서버들에서 검색합니다." },
        },
        Required = ["uri"]
    };

    public McpReadResourceTool(Func<IReadOnlyCollection<McpClientService>> getClients)
    {
        _getClients = getClients;
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // Fails when the arguments are not an object, uri is absent, or uri reads as null or
        // whitespace. A numeric uri passes as its raw text.
        if (args.ValueKind != JsonValueKind.Object || !args.SafeTryGetProperty("uri", out var uriElement) || string.IsNullOrWhiteSpace(uriElement.SafeGetString()))
            return ToolResult.Fail("uri가 필요합니다.");

        // The null-forgiving operator matches the guard above, which already rejected a null
        // value.
        var uri = uriElement.SafeGetString()!;
        var serverName = args.SafeTryGetProperty("server_name", out var e) ? e.SafeGetString() ?? "" : "";
        var clients = _getClients()
            .Where(c => c.IsConnected && (string.IsNullOrWhiteSpace(serverName)
                || string.Equals(c.ServerName, serverName, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (clients.Count == 0)
            return ToolResult.Fail(string.IsNullOrWhiteSpace(serverName)
                ? "연결된 MCP 서버가 없습니다."
                : $"MCP 서버 '{serverName}'를 찾지 못했습니다.");

        // Servers are tried in list order, and the first one whose listing contains the URI wins.
        // Every server before it pays for a full ListResourcesAsync call.
        foreach (var client in clients)
        {
            var resources = await client.ListResourcesAsync(ct);
            if (resources.Any(r => string.Equals(r.Uri, uri, StringComparison.OrdinalIgnoreCase)))
            {
                // The URI comparison is case-insensitive, but the caller's uri string is passed as
                // given, not the casing stored in the listing.
                var content = await client.ReadResourceAsync(uri, ct);
                return ToolResult.Ok($"[{client.ServerName}] {uri}{Environment.NewLine}{content}");
            }
        }

        // Reached when no connected candidate lists the URI. A server that could read it without
        // listing it is never asked.
        return ToolResult.Fail($"리소스 '{uri}'를 찾지 못했습니다.");
    }
}
