/*
 * Stores a task board for each workspace as an indented JSON list under the work folder, and
 * provides agent tools to create a task and to read one by id. TaskBoardStore holds the file path,
 * whole-list load and save, id allocation and the allowed status and priority values.
 * TaskCreateTool reads the whole list, appends one item and writes the whole list back. It uses
 * its own loader so that a file that exists but cannot be parsed causes a failure instead of being
 * overwritten. TaskGetTool reads through TaskBoardStore.Load, which treats an unreadable file as
 * empty.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

internal static class TaskBoardStore
{
    /// <summary>
    /// Relative to the work folder; combined in GetStorePath.
    /// </summary>
    private const string StoreRelativePath = ".ax/taskboard.json";

    /// <summary>
    /// Attribute names fix the camelCase JSON keys, and the initializers supply values for keys
    /// missing from the file.
    /// </summary>
    internal sealed class TaskItem
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")] public int Id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("title")] public string Title { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("description")] public string Description { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("status")] public string Status { get; set; } = "open";
        [System.Text.Json.Serialization.JsonPropertyName("priority")] public string Priority { get; set; } = "medium";
        [System.Text.Json.Serialization.JsonPropertyName("output")] public string Output { get; set; } = "";
        /// <summary>
        /// Timestamps use local time.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; } = DateTime.Now;
        [System.Text.Json.Serialization.JsonPropertyName("updatedAt")] public DateTime UpdatedAt { get; set; } = DateTime.Now;
    }

    internal static string GetStorePath(string workFolder) => Path.Combine(workFolder, StoreRelativePath);

    internal static List<TaskItem> Load(string workFolder)
    {
        var path = GetStorePath(workFolder);
        // A missing file and an unreadable file both give an empty list, so callers cannot tell
        // them apart.
        if (!File.Exists(path)) return [];
        try
        {
            var loaded = TextFileCodec.ReadAllText(path);
            // A file containing JSON null also yields an empty list.
            return JsonSerializer.Deserialize<List<TaskItem>>(loaded.Text) ?? [];
        }
        catch
        {
            return [];
        }
    }

    internal static void Save(string workFolder, List<TaskItem> tasks)
    {
        var path = GetStorePath(workFolder);
        var dir = Path.GetDirectoryName(path);
        // Creates the folder on the first save.
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(tasks, new JsonSerializerOptions { WriteIndented = true });
        // The whole file is rewritten as UTF-8 without a BOM.
        File.WriteAllText(path, json, TextFileCodec.Utf8NoBom);
    }

    /// <summary>
    /// Uses the maximum id plus one rather than the count. Ids 1, 2 and 5 give 6, and an empty list
    /// gives 1.
    /// </summary>
    internal static int NextId(List<TaskItem> tasks) => tasks.Count == 0 ? 1 : tasks.Max(t => t.Id) + 1;

    /// <summary>
    /// Matching is exact and case-sensitive.
    /// </summary>
    internal static bool IsValidStatus(string value)
        => value is "open" or "in_progress" or "blocked" or "done" or "stopped";

    internal static bool IsValidPriority(string value)
        => value is "high" or "medium" or "low";
}

public sealed class TaskCreateTool : IAgentTool
{
    public string Name => "task_create";
    public string Description => "Create a tracked task in the workspace task board (.ax/taskboard.json).";
    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["title"] = new() { Type = "string", Description = "Task title" },
            ["description"] = new() { Type = "string", Description = "Task description (optional)" },
            ["priority"] = new() { Type = "string", Description = "high | medium | low", Enum = ["high", "medium", "low"] },
        },
        Required = ["title"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var title = args.SafeTryGetProperty("title", out var t) ? (t.SafeGetString() ?? "").Trim() : "";
        if (string.IsNullOrWhiteSpace(title))
            return Task.FromResult(ToolResult.Fail("title is required."));
        if (string.IsNullOrWhiteSpace(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("valid WorkFolder is required."));

        var description = args.SafeTryGetProperty("description", out var d) ? (d.SafeGetString() ?? "").Trim() : "";
        // Priority is trimmed and lowercased, and anything invalid falls back to medium. "HIGH "
        // becomes "high", while "urgent" becomes "medium".
        var priority = args.SafeTryGetProperty("priority", out var p) ? (p.SafeGetString() ?? "medium").Trim().ToLowerInvariant() : "medium";
        if (!TaskBoardStore.IsValidPriority(priority)) priority = "medium";

        var tasks = LoadExisting(context.WorkFolder);
        // A null result means the file exists but could not be read, so nothing is saved.
        if (tasks == null)
            return Task.FromResult(ToolResult.Fail("task board could not be read."));
        var id = TaskBoardStore.NextId(tasks);
        tasks.Add(new TaskBoardStore.TaskItem
        {
            Id = id,
            Title = title,
            Description = description,
            Priority = priority,
            Status = "open",
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now,
        });
        TaskBoardStore.Save(context.WorkFolder, tasks);
        return Task.FromResult(ToolResult.Ok($"Created task #{id}: {title} [{priority}]"));
    }

    private static List<TaskBoardStore.TaskItem>? LoadExisting(string workFolder)
    {
        var path = TaskBoardStore.GetStorePath(workFolder);
        // No file yet means an empty board, so the first task gets id 1.
        if (!File.Exists(path)) return [];
        try
        {
            var loaded = TextFileCodec.ReadAllText(path);
            return JsonSerializer.Deserialize<List<TaskBoardStore.TaskItem>>(loaded.Text) ?? [];
        }
        catch
        {
            // Returning null instead of an empty list keeps an unparseable board from being
            // replaced by a one-item list.
            return null;
        }
    }
}

public sealed class TaskGetTool : IAgentTool
{
    public string Name => "task_get";
    public string Description => "Get a task by id from the workspace task board.";
    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["id"] = new() { Type = "integer", Description = "Task id" },
        },
        Required = ["id"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        if (!args.SafeTryGetProperty("id", out var idEl))
            return Task.FromResult(ToolResult.Fail("id is required."));
        if (string.IsNullOrWhiteSpace(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("valid WorkFolder is required."));

        // The id must be a JSON number that fits in Int32, so "3" as a string and 3.5 are both
        // rejected.
        if (idEl.ValueKind != JsonValueKind.Number || !idEl.TryGetInt32(out var id))
            return Task.FromResult(ToolResult.Fail("id must be an integer."));
        // An unreadable board loads as empty here, so the lookup reports the task as not found.
        var task = TaskBoardStore.Load(context.WorkFolder).FirstOrDefault(t => t.Id == id);
        if (task == null)
            return Task.FromResult(ToolResult.Fail($"Task #{id} not found."));

        var sb = new StringBuilder();
        sb.AppendLine($"#{task.Id} {task.Title}");
        sb.AppendLine($"status: {task.Status}");
        sb.AppendLine($"priority: {task.Priority}");
        // Description and output lines are included only when they are non-blank.
        if (!string.IsNullOrWhiteSpace(task.Description))
            sb.AppendLine($"description: {task.Description}");
        if (!string.IsNullOrWhiteSpace(task.Output))
            sb.AppendLine($"output: {task.Output}");
        sb.AppendLine($"updatedAt: {task.UpdatedAt:yyyy-MM-dd HH:mm:ss}");
        return Task.FromResult(ToolResult.Ok(sb.ToString()));
    }
}
