using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>
/// Tracks TODO comments and task status across coding sessions.
/// Stores tasks in .ax/tasks.json in the working folder.
/// </summary>
public class TaskTrackerTool : IAgentTool
{
    public string Name => "task_tracker";
    public string Description =>
        "Track tasks/TODOs in the working folder. Actions: " +
        "'scan' — scan source files for TODO/FIXME/HACK/BUG comments; " +
        "'add' — add a task to .ax/tasks.json; " +
        "'list' — list tasks from .ax/tasks.json; " +
        "'done' — mark a task as completed.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new() { Type = "string", Description = "Action: scan, add, list, done", Enum = new() { "scan", "add", "list", "done" } },
            ["title"] = new() { Type = "string", Description = "Task title (for 'add')" },
            ["priority"] = new() { Type = "string", Description = "Priority: high, medium, low (for 'add', default: medium)" },
            ["id"] = new() { Type = "integer", Description = "Task ID (for 'done')" },
            ["extensions"] = new() { Type = "string", Description = "File extensions to scan, comma-separated (default: .cs,.py,.js,.ts,.java,.cpp,.c)" },
        },
        Required = new() { "action" }
    };

    private const string TaskFileName = ".ax/tasks.json";

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var action = args.GetProperty("action").GetString() ?? "";

        try
        {
            return Task.FromResult(action switch
            {
                "scan" => ScanTodos(args, context),
                "add" => AddTask(args, context),
                "list" => ListTasks(context),
                "done" => MarkDone(args, context),
                _ => ToolResult.Fail($"Unknown action: {action}")
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"태스크 추적 오류: {ex.Message}"));
        }
    }

    private static ToolResult ScanTodos(JsonElement args, AgentContext context)
    {
        var extsStr = args.TryGetProperty("extensions", out var e) ? e.GetString() ?? ".cs,.py,.js,.ts,.java,.cpp,.c" : ".cs,.py,.js,.ts,.java,.cpp,.c";
        var exts = new HashSet<string>(extsStr.Split(',').Select(s => s.Trim().StartsWith('.') ? s.Trim() : "." + s.Trim()),
            StringComparer.OrdinalIgnoreCase);

        var markers = new[] { "TODO", "FIXME", "HACK", "BUG", "XXX" };
        var found = new List<(string file, int line, string marker, string text)>();

        var workDir = context.WorkFolder;
        if (!Directory.Exists(workDir)) return ToolResult.Fail("작업 폴더 없음: " + workDir);

        foreach (var file in Directory.EnumerateFiles(workDir, "*", SearchOption.AllDirectories))
        {
            if (!exts.Contains(Path.GetExtension(file))) continue;
            var relPath = Path.GetRelativePath(workDir, file);
            // Skip bin/obj/node_modules
            if (relPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(s => s is "bin" or "obj" or "node_modules")) continue;

            var lineNum = 0;
            foreach (var line in File.ReadLines(file))
            {
                lineNum++;
                foreach (var marker in markers)
                {
                    var idx = Regex.Match(line, $@"\b{marker}\b", RegexOptions.IgnoreCase) is { Success: true } m ? m.Index : -1;
                    if (idx >= 0)
                    {
                        var text = line[(idx + marker.Length)..].TrimStart(':', ' ');
                        if (text.Length > 100) text = text[..100] + "...";
                        found.Add((relPath, lineNum, marker, text));
                        break; // one marker per line
                    }
                }
                if (found.Count >= 200) break; // safety
            }
            if (found.Count >= 200) break;
        }

        if (found.Count == 0) return ToolResult.Ok("");

        var sb = new StringBuilder();
        sb.AppendLine($"발견된 TODO 코멘트: {found.Count}개");
        foreach (var (file, line, marker, text) in found)
            sb.AppendLine($"  [{marker}] {file}:{line} — {text}");

        return ToolResult.Ok(sb.ToString());
    }

    private static ToolResult AddTask(JsonElement args, AgentContext context)
    {
        var title = args.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
        if (string.IsNullOrEmpty(title)) return ToolResult.Fail("'title'이 필요합니다.");
        var priority = args.TryGetProperty("priority", out var p) ? p.GetString() ?? "medium" : "medium";

        var tasks = LoadTasks(context);
        var id = tasks.Count > 0 ? tasks.Max(t2 => t2.Id) + 1 : 1;
        tasks.Add(new TaskItem
        {
            Id = id,
            Title = title,
            Priority = priority,
            Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            Done = false
        });
        SaveTasks(context, tasks);

        return ToolResult.Ok($"태스크 추가: #{id} — {title} (우선순위: {priority})");
    }

    private static ToolResult ListTasks(AgentContext context)
    {
        var tasks = LoadTasks(context);
        if (tasks.Count == 0) return ToolResult.Ok("");

        var sb = new StringBuilder();
        sb.AppendLine($"태스크 목록 ({tasks.Count}개):");
        foreach (var task in tasks.OrderBy(t => t.Done).ThenBy(t => t.Priority == "high" ? 0 : t.Priority == "medium" ? 1 : 2))
        {
            var status = task.Done ? "✓" : "○";
            sb.AppendLine($"  {status} #{task.Id} [{task.Priority}] {task.Title} ({task.Created})");
        }

        return ToolResult.Ok(sb.ToString());
    }

    private static ToolResult MarkDone(JsonElement args, AgentContext context)
    {
        if (!args.TryGetProperty("id", out var idProp)) return ToolResult.Fail("'id'가 필요합니다.");
        var id = idProp.GetInt32();

        var tasks = LoadTasks(context);
        var task = tasks.FirstOrDefault(t => t.Id == id);
        if (task == null) return ToolResult.Fail($"태스크 #{id}를 찾을 수 없습니다.");

        task.Done = true;
        SaveTasks(context, tasks);
        return ToolResult.Ok($"태스크 #{id} 완료: {task.Title}");
    }

    private static List<TaskItem> LoadTasks(AgentContext context)
    {
        var path = Path.Combine(context.WorkFolder, TaskFileName);
        if (!File.Exists(path)) return new List<TaskItem>();
        var json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<List<TaskItem>>(json) ?? new List<TaskItem>();
    }

    private static void SaveTasks(AgentContext context, List<TaskItem> tasks)
    {
        var path = Path.Combine(context.WorkFolder, TaskFileName);
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(tasks, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }

    private class TaskItem
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("done")] public bool Done { get; set; }
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("priority")] public string Priority { get; set; } = "medium";
        [JsonPropertyName("created")] public string Created { get; set; } = "";
    }
}
