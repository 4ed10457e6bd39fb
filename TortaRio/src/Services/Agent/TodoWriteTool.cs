/*
 * Keeps a Markdown checklist in the work folder (.ax/todo.md, "- [ ] text" / "- [x] text" lines):
 * add an item, list them with 0-based indexes, mark one done, or clear the list.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>할 일 체크리스트 도구 (.ax/todo.md).</summary>
public sealed class TodoWriteTool : IAgentTool
{
    public string Name => "todo_write";
    public string Description => "Track a to-do checklist for the current work (.ax/todo.md). Actions: add, list, done (0-based index), clear.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new() { Type = "string", Description = "add | list | done | clear", Enum = ["add", "list", "done", "clear"] },
            ["text"] = new() { Type = "string", Description = "Item text (add)" },
            ["index"] = new() { Type = "integer", Description = "0-based item index (done)" },
        },
        Required = ["action"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("WorkFolder가 필요합니다."));
        var action = args.SafeTryGetProperty("action", out var a) ? a.SafeGetString() ?? "" : "";
        var path = Path.Combine(context.WorkFolder, ".ax", "todo.md");
        var items = File.Exists(path)
            ? TextFileCodec.ReadAllText(path).Text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith("- [")).ToList()
            : new List<string>();

        switch (action)
        {
            case "add":
                var text = args.SafeTryGetProperty("text", out var t) ? (t.SafeGetString() ?? "").Trim() : "";
                if (text.Length == 0) return Task.FromResult(ToolResult.Fail("text가 필요합니다."));
                items.Add($"- [ ] {text}");
                break;
            case "done":
                var index = args.SafeTryGetProperty("index", out var i) ? i.SafeGetInt32(-1) : -1;
                if (index < 0 || index >= items.Count)
                    return Task.FromResult(ToolResult.Fail($"index 범위 밖: {index} (항목 {items.Count}개)"));
                items[index] = "- [x] " + items[index][6..];
                break;
            case "clear":
                items.Clear();
                break;
            case "list":
                break;
            default:
                return Task.FromResult(ToolResult.Fail($"알 수 없는 action: {action}"));
        }

        if (action != "list")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, string.Join("\n", items) + (items.Count > 0 ? "\n" : ""), TextFileCodec.Utf8NoBom);
        }
        var sb = new StringBuilder($"할 일 {items.Count(l => l.StartsWith("- [x]"))}/{items.Count} 완료\n");
        for (var n = 0; n < items.Count; n++) sb.AppendLine($"{n}. {items[n]}");
        return Task.FromResult(ToolResult.Ok(sb.ToString()));
    }
}
