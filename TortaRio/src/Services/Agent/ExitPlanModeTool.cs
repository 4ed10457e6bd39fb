/*
 * Agent tool that turns plan mode off by deleting the marker file that EnterPlanModeTool writes
 * under the work folder's .ax directory.
 */
using System.Text.Json;

namespace TortaRio.Services.Agent;

public sealed class ExitPlanModeTool : IAgentTool
{
    public string Name => "exit_plan_mode";
    public string Description => "Disable plan mode marker for current workspace.";
    public ToolParameterSchema Parameters => new() { Properties = new(), Required = [] };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("valid WorkFolder is required."));

        var p = System.IO.Path.Combine(context.WorkFolder, ".ax", "plan_mode.state");
        // A missing marker is not an error, so disabling twice reports success both times.
        if (File.Exists(p)) File.Delete(p);
        return Task.FromResult(ToolResult.Ok("Plan mode disabled."));
    }
}
