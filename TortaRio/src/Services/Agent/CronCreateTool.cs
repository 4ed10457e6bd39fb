/*
 * Agent tool that adds one job entry to the job list stored under the work folder. It reads and
 * trims three string arguments and checks that the work folder exists. It then loads the whole
 * list through CronStore, appends a new enabled job and writes the whole list back.
 */
using System.Text.Json;

namespace TortaRio.Services.Agent;

public sealed class CronCreateTool : IAgentTool
{
    public string Name => "cron_create";
    public string Description => "Create a local cron-like job descriptor.";
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["name"] = new() { Type = "string", Description = "Job name." },
            ["schedule"] = new() { Type = "string", Description = "Schedule expression (e.g. every 2h)." },
            ["command"] = new() { Type = "string", Description = "Command or task description." },
        },
        Required = ["name", "schedule", "command"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // A missing property and a non-string value both become an empty string, so the single
        // check below treats them the same way.
        var name = args.SafeTryGetProperty("name", out var n) ? (n.SafeGetString() ?? "").Trim() : "";
        var schedule = args.SafeTryGetProperty("schedule", out var s) ? (s.SafeGetString() ?? "").Trim() : "";
        var command = args.SafeTryGetProperty("command", out var c) ? (c.SafeGetString() ?? "").Trim() : "";
        // Validation runs before any file access, so bad input leaves the stored list untouched.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(schedule) || string.IsNullOrWhiteSpace(command))
            return Task.FromResult(ToolResult.Fail("name, schedule, command are required."));
        if (string.IsNullOrWhiteSpace(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("valid WorkFolder is required."));

        var jobs = CronStore.Load(context.WorkFolder);
        // Id and creation time come from CronJob's property defaults. A name already in the list
        // is accepted, so two jobs can share one name.
        var job = new CronStore.CronJob { Name = name, Schedule = schedule, Command = command, Enabled = true };
        jobs.Add(job);
        CronStore.Save(context.WorkFolder, jobs);
        return Task.FromResult(ToolResult.Ok($"Created cron job: {job.Name} ({job.Id})"));
    }
}
