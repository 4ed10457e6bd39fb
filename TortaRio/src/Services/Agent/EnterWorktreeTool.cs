/*
 * Agent tool that moves the agent's working folder to a folder under the worktree root, creating
 * it unless told not to. It resolves the root through WorktreeStateStore and rejects paths that
 * leave that root. It then records the target as the active folder in the stored state and
 * rewrites context.WorkFolder, so later tools work inside it.
 */
using System.Text.Json;

namespace TortaRio.Services.Agent;

public sealed class EnterWorktreeTool : IAgentTool
{
    public string Name => "enter_worktree";
    public string Description => "Enter or create a nested worktree path inside current WorkFolder.";
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "Relative worktree path." },
            ["create"] = new() { Type = "boolean", Description = "Create directory if missing (default true)." },
        },
        Required = ["path"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var path = args.SafeTryGetProperty("path", out var p) ? (p.SafeGetString() ?? "").Trim() : "";
        if (string.IsNullOrWhiteSpace(path)) return Task.FromResult(ToolResult.Fail("path is required."));
        if (string.IsNullOrWhiteSpace(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("valid WorkFolder is required."));

        // Creation defaults to true; only a JSON false turns it off, so the string "false" still
        // creates the folder.
        var create = !args.SafeTryGetProperty("create", out var c) || c.ValueKind != JsonValueKind.False;
        var root = WorktreeStateStore.ResolveRoot(context.WorkFolder);
        // GetFullPath collapses ".." segments, so "../x" resolves outside the root and fails the
        // check below. An absolute path argument replaces the root entirely in Path.Combine and is
        // caught the same way.
        var target = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, path));
        var trimmedRoot = root.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        // The trailing separator stops a sibling such as C:\work2 from passing as inside C:\work;
        // the root itself is allowed by the equality test.
        var rootPrefix = trimmedRoot + System.IO.Path.DirectorySeparatorChar;
        if (!target.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(target, trimmedRoot, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(ToolResult.Fail("worktree path must stay inside WorkFolder."));

        if (!Directory.Exists(target))
        {
            if (!create) return Task.FromResult(ToolResult.Fail("worktree path does not exist."));
            Directory.CreateDirectory(target);
        }

        var state = WorktreeStateStore.Load(root);
        state.Active = target;
        WorktreeStateStore.Save(root, state);
        // The state is saved before the context changes, so if the save throws, WorkFolder keeps
        // its old value.
        context.WorkFolder = target;
        return Task.FromResult(ToolResult.Ok("Entered worktree: " + target));
    }
}
