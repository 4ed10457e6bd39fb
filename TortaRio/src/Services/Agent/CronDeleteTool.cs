/*
 * Agent tool that removes stored jobs matching a given id or name. It loads the full list from
 * CronStore, drops every entry that matches, and saves the list back.
 */
using System.Text.Json;

namespace TortaRio.Services.Agent;

public sealed class CronDeleteTool : IAgentTool
{
    public string Name => "cron_delete";
    public string Description => "Delete a local cron-like job descriptor by id or name.";
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["id"] = new() { Type = "string", Description = "Job id." },
            ["name"] = new() { Type = "string", Description = "Job name (fallback)." },
        },
        Required = [],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("valid WorkFolder is required."));

        var id = args.SafeTryGetProperty("id", out var i) ? (i.SafeGetString() ?? "").Trim() : "";
        var name = args.SafeTryGetProperty("name", out var n) ? (n.SafeGetString() ?? "").Trim() : "";
        // Either argument alone is enough; both may be given together.
        if (string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(name))
            return Task.FromResult(ToolResult.Fail("id or name is required."));

        var jobs = CronStore.Load(context.WorkFolder);
        // The two tests are ORed and ignore case. With id "a1" and name "backup", the job with id
        // A1 and every job named Backup are all removed, so one call can delete several jobs.
        var removed = jobs.RemoveAll(j =>
            (!string.IsNullOrWhiteSpace(id) && string.Equals(j.Id, id, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(name) && string.Equals(j.Name, name, StringComparison.OrdinalIgnoreCase)));
        // The list is rewritten even when nothing matched, so a missing store file is created
        // holding an empty array.
        CronStore.Save(context.WorkFolder, jobs);
        return Task.FromResult(ToolResult.Ok(removed > 0 ? $"Deleted {removed} cron job(s)." : "No matching cron job found."));
    }
}
