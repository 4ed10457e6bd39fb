/*
 * Agent tool that turns plan mode on by writing a marker file into the work folder's .ax
 * directory, creating that directory first if it is missing.
 */
using System.Text.Json;

namespace TortaRio.Services.Agent;

public sealed class EnterPlanModeTool : IAgentTool
{
    public string Name => "enter_plan_mode";
    public string Description => "Enable plan mode marker for current workspace.";
    public ToolParameterSchema Parameters => new() { Properties = new(), Required = [] };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(context.WorkFolder) || !Directory.Exists(context.WorkFolder))
            return Task.FromResult(ToolResult.Fail("valid WorkFolder is required."));

        var p = System.IO.Path.Combine(context.WorkFolder, ".ax", "plan_mode.state");
        var dir = System.IO.Path.GetDirectoryName(p);
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        // ExitPlanModeTool deletes this same path. Calling the tool again simply overwrites the
        // file with the same content.
        File.WriteAllText(p, "on", TextFileCodec.Utf8NoBom);
        return Task.FromResult(ToolResult.Ok("Plan mode enabled."));
    }
}
