/*
 * Shows the configured MCP servers or switches their enabled flag in the shared settings. With no
 * arguments it lists each server's name, state and launch command. With enable or disable it
 * updates the matching entries through ToggleServers, saves the settings and confirms.
 */
using TortaRio.Models;

namespace TortaRio.Services.Agent.SlashCommands;

/// <summary>
/// /mcp — MCP 서버 상태 조회/토글.
/// </summary>
public class McpSlashCommand : ISlashCommand
{
    public string Name => "mcp";
    public string[] Aliases => System.Array.Empty<string>();
    public string Description => "MCP 서버 상태를 확인합니다";
    public string? ArgumentHint => "[enable|disable <서버명>]";
    public bool RequiresActiveSession => false;

    public async Task ExecuteAsync(string arguments, IAgentChatContext ctx, CancellationToken ct)
    {
        var mcpServers = ctx.Settings.Settings.Llm.McpServers;

        if (string.IsNullOrWhiteSpace(arguments))
        {
            // Status view
            if (mcpServers == null || mcpServers.Count == 0)
            {
                await ctx.SendSystemMessageAsync("등록된 MCP 서버가 없습니다.");
                return;
            }

            var sb = new System.Text.StringBuilder("## MCP 서버 목록\n");
            foreach (var server in mcpServers)
            {
                var enabled = server.Enabled ? "활성" : "비활성";
                sb.AppendLine($"- **{server.Name}** [{enabled}] — `{server.Command}` {string.Join(" ", server.Args)}");
            }
            await ctx.SendSystemMessageAsync(sb.ToString());
            return;
        }

        // Toggle: /mcp enable {name} or /mcp disable {name}
        var parts = arguments.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var action = parts[0].ToLowerInvariant();
        var serverName = parts.Length > 1 ? parts[1] : null;
        if (mcpServers == null)
        {
            await ctx.SendSystemMessageAsync("등록된 MCP 서버가 없습니다.");
            return;
        }

        if (serverName != null && (action == "enable" || action == "disable")
            && !mcpServers.Exists(s => s.Name.Equals(serverName, StringComparison.OrdinalIgnoreCase)))
        {
            await ctx.SendSystemMessageAsync($"MCP 서버를 찾을 수 없습니다: {serverName}");
            return;
        }

        switch (action)
        {
            case "enable":
                // Without a server name every server is changed and the message says all. A name
                // that matches no server is reported above and nothing is saved.
                ToggleServers(mcpServers, serverName, true);
                ctx.Settings.Save();
                await ctx.SendSystemMessageAsync($"MCP 서버 활성화: {serverName ?? "전체"}");
                break;
            case "disable":
                ToggleServers(mcpServers, serverName, false);
                ctx.Settings.Save();
                await ctx.SendSystemMessageAsync($"MCP 서버 비활성화: {serverName ?? "전체"}");
                break;
            default:
                await ctx.SendSystemMessageAsync("사용법: `/mcp [enable|disable] [서버명]`");
                break;
        }
    }

    /// <summary>
    /// Names are compared case-insensitively and a null name matches every entry. Entries are
    /// changed in place inside the settings list.
    /// </summary>
    private static void ToggleServers(System.Collections.Generic.List<McpServerEntry> servers, string? name, bool enabled)
    {
        foreach (var s in servers)
        {
            if (name == null || s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                s.Enabled = enabled;
        }
    }
}
