/*
 * spawn_agent starts a sub-agent on a task in the background and returns its id at once;
 * wait_agents waits for some or all of them and returns their results. The runs live in
 * SubAgentRuns, which both tools share. The sub-agent itself is run by the runner that the agent
 * loop hands in with SetSubAgentRunner (the same one the delegate tool gets).
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>실행 중이거나 끝난 서브에이전트 (id → 작업).</summary>
internal static class SubAgentRuns
{
    internal sealed record Run(string Id, string AgentType, string Task, Task<string> Result);

    internal static readonly ConcurrentDictionary<string, Run> All = new();
}

/// <summary>서브에이전트 생성 도구.</summary>
public class SubAgentTool : IAgentTool
{
    private Func<string, string, string, CancellationToken, Task<string>>? _runner;

    public string Name => "spawn_agent";
    public string Description =>
        "Start a sub-agent that works on a sub-task in parallel. Returns an agent id at once; collect the result with wait_agents.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["task"] = new() { Type = "string", Description = "What the sub-agent should do, with all context it needs" },
            ["agent_type"] = new() { Type = "string", Description = "Role of the sub-agent (e.g. researcher, coder, reviewer). Default: general" },
        },
        Required = ["task"],
    };

    /// <summary>에이전트 루프가 서브에이전트 실행 함수를 연결합니다 (agentType, task, workFolder, ct).</summary>
    public void SetSubAgentRunner(Func<string, string, string, CancellationToken, Task<string>> runner) => _runner = runner;

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var task = args.SafeTryGetProperty("task", out var t) ? (t.SafeGetString() ?? "").Trim() : "";
        var agentType = args.SafeTryGetProperty("agent_type", out var a) ? a.SafeGetString() ?? "" : "";
        if (task.Length == 0) return Task.FromResult(ToolResult.Fail("task가 필요합니다."));
        if (_runner == null) return Task.FromResult(ToolResult.Fail("서브에이전트 실행기가 연결되어 있지 않습니다."));
        if (string.IsNullOrWhiteSpace(agentType)) agentType = "general";

        var maxRunning = context.Llm?.MaxSubAgents is > 0 and var m ? m : 3;
        if (SubAgentRuns.All.Values.Count(r => !r.Result.IsCompleted) >= maxRunning)
            return Task.FromResult(ToolResult.Fail($"동시에 실행할 수 있는 서브에이전트는 {maxRunning}개입니다. wait_agents로 먼저 결과를 수집하세요."));

        var id = "agent-" + Guid.NewGuid().ToString("N")[..6];
        var runner = _runner;
        var workFolder = context.WorkFolder;
        SubAgentRuns.All[id] = new SubAgentRuns.Run(id, agentType, task, Task.Run(() => runner(agentType, task, workFolder, ct), ct));
        return Task.FromResult(ToolResult.Ok($"서브에이전트 시작: {id} ({agentType})"));
    }
}

/// <summary>서브에이전트 결과 수집 도구.</summary>
public class WaitAgentsTool : IAgentTool
{
    public string Name => "wait_agents";
    public string Description => "Wait for sub-agents started with spawn_agent and return their results. Collected agents are removed.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["ids"] = new() { Type = "array", Description = "Agent ids to wait for. Default: all", Items = new() { Type = "string" } },
            ["timeout"] = new() { Type = "integer", Description = "Seconds to wait. Default 300." },
        },
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var ids = args.SafeTryGetProperty("ids", out var i) && i.ValueKind == JsonValueKind.Array
            ? i.EnumerateArray().Select(e => e.SafeGetString() ?? "").ToHashSet()
            : null;
        var timeout = args.SafeTryGetProperty("timeout", out var t) ? Math.Clamp(t.SafeGetInt32(300), 1, 1800) : 300;
        var runs = SubAgentRuns.All.Values.Where(r => ids == null || ids.Contains(r.Id)).ToList();
        if (runs.Count == 0) return ToolResult.Fail("기다릴 서브에이전트가 없습니다.");

        try { await Task.WhenAll(runs.Select(r => r.Result)).WaitAsync(TimeSpan.FromSeconds(timeout), ct); }
        catch (TimeoutException) { }
        catch (Exception) when (!ct.IsCancellationRequested) { }

        var sb = new StringBuilder();
        foreach (var run in runs)
        {
            sb.AppendLine($"## {run.Id} ({run.AgentType}): {run.Task}");
            if (!run.Result.IsCompleted) { sb.AppendLine("(아직 실행 중)"); continue; }
            sb.AppendLine(run.Result.IsCompletedSuccessfully ? run.Result.Result : $"실패: {run.Result.Exception?.GetBaseException().Message ?? "취소됨"}");
            SubAgentRuns.All.TryRemove(run.Id, out _);
        }
        return ToolResult.Ok(sb.ToString());
    }
}
