/*
 * Gives the agent four tools over the workspace task board: listing, changing fields, logging
 * output and stopping. Every tool first requires context.WorkFolder to name an existing directory.
 * Each then loads the full task list with TaskBoardStore.Load, finds one task by Id and changes it
 * in memory, and writes the whole list back with TaskBoardStore.Save. A validation failure returns
 * ToolResult.Fail before Save, so nothing is stored on that path. All work runs synchronously
 * inside Task.FromResult, and the cancellation token is never read.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>task_list</summary>
public sealed class TaskListTool : IAgentTool
{
    public string Name => "task_list";
    public string Description => "List tasks from the workspace task board.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["status"] = new() { Type = "string", Description = "Filter by status (optional)." },
        },
        Required = []
    };

    /// <summary>
    /// Builds a text listing in three steps: an optional status filter, then a sort, then one line
    /// per task under a count line.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("valid WorkFolder is required."));

        // A missing status argument leaves the filter empty, which means no filtering. A supplied
        // value is trimmed and lowercased, then compared case-insensitively.
        var statusFilter = args.SafeTryGetProperty("status", out var sEl)
            ? (sEl.SafeGetString() ?? "").Trim().ToLowerInvariant()
            : "";

        var tasks = TaskBoardStore.Load(context.WorkFolder);
        if (!string.IsNullOrWhiteSpace(statusFilter))
            tasks = tasks.Where(t => string.Equals(t.Status, statusFilter, StringComparison.OrdinalIgnoreCase)).ToList();

        // An empty board and a filter that matches nothing both give the same "No tasks." reply.
        if (tasks.Count == 0)
            return Task.FromResult(ToolResult.Ok("No tasks."));

        // The sort keys apply in order. Tasks that are not done or stopped come first. Priority
        // comes next, descending: high ranks 3, medium 2, anything else 1. Most recently updated
        // comes last. Example: a done high task sorts after an open low task, because the status
        // key is compared first.
        var ordered = tasks
            .OrderBy(t => t.Status is "done" or "stopped" ? 1 : 0)
            .ThenByDescending(t => t.Priority is "high" ? 3 : t.Priority is "medium" ? 2 : 1)
            .ThenByDescending(t => t.UpdatedAt)
            .ToList();

        var sb = new StringBuilder();
        // Output looks like "tasks: 2" followed by lines such as "#4 [open] [high] Fix login".
        sb.AppendLine($"tasks: {ordered.Count}");
        foreach (var item in ordered)
            sb.AppendLine($"#{item.Id} [{item.Status}] [{item.Priority}] {item.Title}");

        return Task.FromResult(ToolResult.Ok(sb.ToString()));
    }
}

/// <summary>task_update</summary>
public sealed class TaskUpdateTool : IAgentTool
{
    public string Name => "task_update";
    public string Description => "Update task fields (status/title/description/priority) in the workspace task board.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["id"] = new() { Type = "integer", Description = "Task id" },
            ["status"] = new() { Type = "string", Description = "open | in_progress | blocked | done | stopped" },
            ["title"] = new() { Type = "string", Description = "New title (optional)" },
            ["description"] = new() { Type = "string", Description = "New description (optional)" },
            ["priority"] = new() { Type = "string", Description = "high | medium | low" },
        },
        Required = ["id"]
    };

    /// <summary>
    /// Changes only the fields present in args on one task. It checks id, status and priority, then
    /// stamps UpdatedAt and saves the whole board.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        if (!args.SafeTryGetProperty("id", out var idEl))
            return Task.FromResult(ToolResult.Fail("id is required."));
        if (string.IsNullOrWhiteSpace(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("valid WorkFolder is required."));

        // Only a JSON number that fits in Int32 is accepted, so a quoted "5" or a value of 5.5 is
        // rejected.
        if (idEl.ValueKind != JsonValueKind.Number || !idEl.TryGetInt32(out var id))
            return Task.FromResult(ToolResult.Fail("id must be an integer."));
        var tasks = TaskBoardStore.Load(context.WorkFolder);
        var task = tasks.FirstOrDefault(t => t.Id == id);
        if (task == null)
            return Task.FromResult(ToolResult.Fail($"Task #{id} not found."));

        // Fields are applied in the order status, title, description, priority. If priority then
        // fails its check, the method returns before Save, so a status change made earlier in the
        // same call is lost along with the rest of the in-memory list.
        if (args.SafeTryGetProperty("status", out var statusEl))
        {
            var status = (statusEl.SafeGetString() ?? "").Trim().ToLowerInvariant();
            if (!TaskBoardStore.IsValidStatus(status))
                return Task.FromResult(ToolResult.Fail("Invalid status."));
            task.Status = status;
        }
        if (args.SafeTryGetProperty("title", out var titleEl))
        {
            var title = (titleEl.SafeGetString() ?? "").Trim();
            // A blank title is ignored and the task keeps its old title. A description is
            // different: an empty string clears it.
            if (!string.IsNullOrWhiteSpace(title))
                task.Title = title;
        }
        if (args.SafeTryGetProperty("description", out var descEl))
            task.Description = (descEl.SafeGetString() ?? "").Trim();
        if (args.SafeTryGetProperty("priority", out var prioEl))
        {
            var prio = (prioEl.SafeGetString() ?? "").Trim().ToLowerInvariant();
            if (!TaskBoardStore.IsValidPriority(prio))
                return Task.FromResult(ToolResult.Fail("Invalid priority."));
            task.Priority = prio;
        }
        // UpdatedAt is set even when args held only id. Such a call still rewrites the board and
        // moves the task up among tasks of equal priority in task_list.
        task.UpdatedAt = DateTime.Now;

        TaskBoardStore.Save(context.WorkFolder, tasks);
        return Task.FromResult(ToolResult.Ok($"Updated task #{task.Id}: [{task.Status}] {task.Title}"));
    }
}

/// <summary>task_output</summary>
public sealed class TaskOutputTool : IAgentTool
{
    public string Name => "task_output";
    public string Description => "Write task progress/output text. Useful for long-running or delegated task traces.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["id"] = new() { Type = "integer", Description = "Task id" },
            ["output"] = new() { Type = "string", Description = "Output text" },
            ["append"] = new() { Type = "boolean", Description = "Append output instead of replace (default: true)" },
        },
        Required = ["id", "output"]
    };

    /// <summary>
    /// Sets or extends a task's Output text, then stamps UpdatedAt and saves.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        if (!args.SafeTryGetProperty("id", out var idEl))
            return Task.FromResult(ToolResult.Fail("id is required."));
        if (!args.SafeTryGetProperty("output", out var outEl))
            return Task.FromResult(ToolResult.Fail("output is required."));
        if (string.IsNullOrWhiteSpace(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("valid WorkFolder is required."));

        if (idEl.ValueKind != JsonValueKind.Number || !idEl.TryGetInt32(out var id))
            return Task.FromResult(ToolResult.Fail("id must be an integer."));
        // Output is trimmed, and text that is only whitespace is rejected before the board is
        // loaded.
        var output = (outEl.SafeGetString() ?? "").Trim();
        if (string.IsNullOrWhiteSpace(output))
            return Task.FromResult(ToolResult.Fail("output is empty."));

        // Append defaults to true. Only a literal JSON false switches to replace, so a string
        // "false" or a number still appends.
        var append = !(args.SafeTryGetProperty("append", out var appendEl) && appendEl.ValueKind == JsonValueKind.False);
        var tasks = TaskBoardStore.Load(context.WorkFolder);
        var task = tasks.FirstOrDefault(t => t.Id == id);
        if (task == null)
            return Task.FromResult(ToolResult.Fail($"Task #{id} not found."));

        // Example: existing "step 1" plus "step 2" with append gives "step 1\nstep 2". When the
        // existing output is blank, or append is false, the new text replaces it.
        task.Output = append && !string.IsNullOrWhiteSpace(task.Output) ? task.Output + "\n" + output : output;
        task.UpdatedAt = DateTime.Now;
        TaskBoardStore.Save(context.WorkFolder, tasks);
        return Task.FromResult(ToolResult.Ok($"Updated output for task #{task.Id}."));
    }
}

/// <summary>task_stop</summary>
public sealed class TaskStopTool : IAgentTool
{
    public string Name => "task_stop";
    public string Description => "Stop a task (marks status=stopped) on the workspace task board.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["id"] = new() { Type = "integer", Description = "Task id" },
            ["reason"] = new() { Type = "string", Description = "Stop reason (optional)." },
        },
        Required = ["id"]
    };

    /// <summary>
    /// Marks a task stopped whatever its current status, optionally records the reason in Output,
    /// then saves.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        if (!args.SafeTryGetProperty("id", out var idEl))
            return Task.FromResult(ToolResult.Fail("id is required."));
        if (string.IsNullOrWhiteSpace(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("valid WorkFolder is required."));

        if (idEl.ValueKind != JsonValueKind.Number || !idEl.TryGetInt32(out var id))
            return Task.FromResult(ToolResult.Fail("id must be an integer."));
        var reason = args.SafeTryGetProperty("reason", out var reasonEl)
            ? (reasonEl.SafeGetString() ?? "").Trim()
            : "";

        var tasks = TaskBoardStore.Load(context.WorkFolder);
        var task = tasks.FirstOrDefault(t => t.Id == id);
        if (task == null)
            return Task.FromResult(ToolResult.Fail($"Task #{id} not found."));

        task.Status = "stopped";
        if (!string.IsNullOrWhiteSpace(reason))
            task.Output = string.IsNullOrWhiteSpace(task.Output) ? "stop reason: " + reason : task.Output + "\nstop reason: " + reason;
        task.UpdatedAt = DateTime.Now;
        TaskBoardStore.Save(context.WorkFolder, tasks);
        return Task.FromResult(ToolResult.Ok($"Stopped task #{task.Id}: {task.Title}"));
    }
}
