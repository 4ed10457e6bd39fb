using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 작업 완료 후 후속 조치 버튼을 제안하는 도구.
/// AI가 직접 호출하며, 반환된 JSON은 UI에서 버튼으로 렌더링됩니다.
/// </summary>
public class SuggestActionsTool : IAgentTool
{
    public string Name => "suggest_actions";
    public string Description =>
        "Suggest 2-5 follow-up actions after completing a task. Returns structured JSON that the UI renders as clickable action chips. " +
        "Each action has a label (display text), command (slash command or natural language prompt), " +
        "optional icon (Segoe MDL2 Assets code), and priority (high/medium/low).";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["actions"] = new ToolProperty
            {
                Type = "array",
                Description = "List of action objects. Each object: {\"label\": \"표시 텍스트\", \"command\": \"/slash 또는 자연어\", \"icon\": \"\\uE8A5\" (optional), \"priority\": \"high|medium|low\"}",
                Items = new ToolProperty { Type = "object", Description = "Action object with label, command, icon, priority" }
            },
            ["context"] = new ToolProperty { Type = "string", Description = "Current task context summary (optional)" }
        },
        Required = new List<string> { "actions" }
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        try
        {
            // actions 배열 파싱
            if (!args.TryGetProperty("actions", out var actionsElement) || actionsElement.ValueKind != JsonValueKind.Array)
                return Task.FromResult(ToolResult.Fail("actions 배열이 필요합니다."));

            var validActions = new List<Dictionary<string, string>>();

            foreach (var item in actionsElement.EnumerateArray())
            {
                var label = item.TryGetProperty("label", out var l) ? l.GetString() ?? "" : "";
                var command = item.TryGetProperty("command", out var c) ? c.GetString() ?? "" : "";
                var icon = item.TryGetProperty("icon", out var i) ? i.GetString() ?? "" : "";
                var priority = item.TryGetProperty("priority", out var p) ? p.GetString() ?? "medium" : "medium";

                if (string.IsNullOrWhiteSpace(label))
                    return Task.FromResult(ToolResult.Fail("각 action에는 label이 필요합니다."));
                if (string.IsNullOrWhiteSpace(command))
                    return Task.FromResult(ToolResult.Fail("각 action에는 command가 필요합니다."));

                // priority 검증
                if (priority != "high" && priority != "medium" && priority != "low")
                    priority = "medium";

                var action = new Dictionary<string, string>
                {
                    ["label"] = label,
                    ["command"] = command,
                    ["priority"] = priority
                };
                if (!string.IsNullOrEmpty(icon))
                    action["icon"] = icon;

                validActions.Add(action);
            }

            if (validActions.Count is < 1 or > 5)
                return Task.FromResult(ToolResult.Fail("actions는 1~5개 사이여야 합니다."));

            var ctx = args.TryGetProperty("context", out var ctxEl) ? ctxEl.GetString() ?? "" : "";

            // 결과 JSON 생성
            var result = new Dictionary<string, object>
            {
                ["type"] = "suggest_actions",
                ["actions"] = validActions
            };
            if (!string.IsNullOrEmpty(ctx))
                result["context"] = ctx;

            return Task.FromResult(ToolResult.Ok(
                JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"액션 제안 오류: {ex.Message}"));
        }
    }
}
