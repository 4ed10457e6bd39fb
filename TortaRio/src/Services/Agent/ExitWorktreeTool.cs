/*
 * Agent tool that returns the agent to the worktree root. It resolves the root from the current
 * folder, marks the root as the active folder in the stored state, and then points
 * context.WorkFolder back at it.
 */
using System.Text.Json;

namespace TortaRio.Services.Agent;

public sealed class ExitWorktreeTool : IAgentTool
{
    public string Name => "exit_worktree";
    public string Description => "Exit current worktree and return to root WorkFolder state.";
    public ToolParameterSchema Parameters => new() { Properties = new(), Required = [] };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("valid WorkFolder is required."));

        var root = WorktreeStateStore.ResolveRoot(context.WorkFolder);
        var state = WorktreeStateStore.Load(root);
        // Active is set to the root path rather than cleared, in the same full-path form that
        // EnterWorktreeTool stores.
        state.Active = root;
        WorktreeStateStore.Save(root, state);
        context.WorkFolder = root;
        return Task.FromResult(ToolResult.Ok("Exited worktree. Active root: " + root));
    }
}
