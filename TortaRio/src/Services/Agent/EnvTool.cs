/*
 * Reads and sets environment variables of this process (never the user's or the machine's):
 * get one, list those whose names contain a filter, or set one for the tools that run after.
 */
using System.Collections;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>환경변수 도구 — 읽기/설정 (프로세스 범위).</summary>
public class EnvTool : IAgentTool
{
    public string Name => "env_tool";
    public string Description => "Get, list or set environment variables (process scope only).";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new() { Type = "string", Description = "get | list | set", Enum = ["get", "list", "set"] },
            ["name"] = new() { Type = "string", Description = "Variable name (get/set) or name filter (list)" },
            ["value"] = new() { Type = "string", Description = "Value to set (set)" },
        },
        Required = ["action"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var action = args.SafeTryGetProperty("action", out var a) ? a.SafeGetString() ?? "" : "";
        var name = args.SafeTryGetProperty("name", out var n) ? n.SafeGetString() ?? "" : "";
        switch (action)
        {
            case "get":
                if (string.IsNullOrEmpty(name)) return ToolResult.Fail("name이 필요합니다.");
                var v = Environment.GetEnvironmentVariable(name);
                return v == null ? ToolResult.Fail($"환경변수가 없습니다: {name}") : ToolResult.Ok($"{name}={v}");
            case "list":
                var sb = new StringBuilder();
                foreach (var entry in Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
                             .Where(e => e.Key.ToString()!.Contains(name, StringComparison.OrdinalIgnoreCase))
                             .OrderBy(e => e.Key.ToString(), StringComparer.OrdinalIgnoreCase))
                    sb.AppendLine($"{entry.Key}={entry.Value}");
                return ToolResult.Ok(sb.Length == 0 ? "일치하는 환경변수가 없습니다." : sb.ToString());
            case "set":
                if (string.IsNullOrEmpty(name)) return ToolResult.Fail("name이 필요합니다.");
                if (!await context.CheckWritePermissionAsync(Name, name)) return ToolResult.Fail("환경변수 설정 권한 거부");
                var value = args.SafeTryGetProperty("value", out var val) ? val.SafeGetString() : null;
                Environment.SetEnvironmentVariable(name, value);
                return ToolResult.Ok($"{name}={value} (프로세스 범위)");
            default:
                return ToolResult.Fail($"알 수 없는 action: {action} (get | list | set)");
        }
    }
}
