/*
 * Hands a task to a named specialist sub-agent and returns its text answer. ExecuteAsync validates
 * the arguments and may create a git worktree through WorktreeManager. It then appends the agent
 * type's stored memory and any worktree's path to the caller's context and calls the runner
 * delegate installed by SetSubAgentRunner. That delegate must be set before any call, or every
 * request fails. Any worktree created is removed again with its changes discarded, on both the
 * success and the failure path.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TortaRio.Services.Agent;

/// <summary>
/// 서브에이전트 위임 도구 — 컨텍스트 격리된 에이전트를 생성하여 작업 위임.
/// 서브에이전트는 독립된 대화에서 실행되며, 토큰 사용량이 격리됨.
/// 실행은 외부에서 설정한 서브에이전트 실행 델리게이트로 수행.
/// worktree isolation 파라미터 추가 — 격리된 git worktree 생성 후 작업 종료 시 정리.
/// </summary>
public class DelegateAgentTool : IAgentTool, IConditionalTool
{
    private readonly BackgroundAgentService _bgService;
    private readonly IAgentMemoryRepository _memoryRepo;
    private readonly WorktreeManager? _worktreeManager;

    // 서브에이전트 실행 델리게이트 — SetSubAgentRunner로 설정
    private Func<string, string, string, CancellationToken, Task<string>>? _subAgentRunner;

    /// <summary>
    /// The tool is offered only when the environment reports AI as enabled.
    /// </summary>
    public bool IsEnabled(ToolEnvironmentContext env) => env.AiEnabled;

    public string Name => "delegate";
    public string Description =>
        "전문 에이전트에 작업을 위임합니다. researcher(조사/검색), " +
        "code-reviewer(코드리뷰), implementer(구현), security-auditor(보안감사), doc-writer(문서작성) 중 선택.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["agent_type"] = new()
            {
                Type = "string",
                Description = "위임할 에이전트 유형",
                Enum = new() { "researcher", "code-reviewer", "implementer", "security-auditor", "doc-writer" }
            },
            ["task"] = new()
            {
                Type = "string",
                Description = "에이전트에게 전달할 작업 설명"
            },
            ["context"] = new()
            {
                Type = "string",
                Description = "에이전트에게 전달할 추가 컨텍스트 (파일 내용, 배경 정보 등)"
            },
            ["isolation"] = new()
            {
                Type = "string",
                Description = "격리 수준: none(기본) | worktree(git worktree 격리)",
                Enum = new() { "none", "worktree" }
            },
        },
        Required = new() { "agent_type", "task" }
    };

    public DelegateAgentTool(BackgroundAgentService bgService, IAgentMemoryRepository memoryRepo,
        WorktreeManager? worktreeManager = null)
    {
        _bgService = bgService;
        _memoryRepo = memoryRepo;
        _worktreeManager = worktreeManager;
    }

    /// <summary>
    /// The runner receives the agent type, the task and the merged context in that order, plus the
    /// cancellation token. A later call replaces the earlier runner.
    /// </summary>
    public void SetSubAgentRunner(Func<string, string, string, CancellationToken, Task<string>> runner)
        => _subAgentRunner = runner;

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // A missing agent_type defaults to researcher. The value is not checked against the enum,
        // so any string is passed on to the memory lookup and the runner.
        var agentType = args.TryGetProperty("agent_type", out var t) ? t.GetString() ?? "researcher" : "researcher";
        var task = args.TryGetProperty("task", out var tk) ? tk.GetString() ?? "" : "";
        var ctx = args.TryGetProperty("context", out var c) ? c.GetString() ?? "" : "";
        var isolation = args.TryGetProperty("isolation", out var iso) ? iso.GetString() ?? "none" : "none";

        if (string.IsNullOrWhiteSpace(task))
            return ToolResult.Fail("작업 설명(task)이 필요합니다.");

        if (_subAgentRunner == null)
            return ToolResult.Fail("서브에이전트 실행기가 설정되지 않았습니다.");

        // worktree 격리 모드
        Worktree? worktree = null;
        // Worktree isolation needs all three: the worktree value, a manager given to the
        // constructor and a non-empty work folder. If any is missing, the agent runs without
        // isolation and no error is reported.
        if (isolation == "worktree" && _worktreeManager != null && !string.IsNullOrEmpty(context.WorkFolder))
        {
            // The branch name combines the agent type with a UTC minute stamp, e.g.
            // ax-implementer- followed by ten yyMMddHHmm digits.
            var branchName = $"ax-{agentType}-{DateTime.UtcNow:yyMMddHHmm}";
            worktree = await _worktreeManager.CreateAsync(context.WorkFolder, branchName, ct);
        }

        var workDir = worktree?.Path ?? context.WorkFolder;

        // 메모리 로드
        var memory = await _memoryRepo.LoadMemoryAsync(agentType);
        // Memory is appended under a heading after the caller's context, then the worktree path
        // when one was made. When neither is there, the context is passed unchanged.
        var fullContext = string.IsNullOrEmpty(memory) ? ctx : $"{ctx}\n\n## 이전 학습:\n{memory}";
        if (worktree != null) fullContext += $"\n\n## 작업 폴더:\n{workDir}";

        // Output longer than 100,000 characters is cut to its first 100,000 plus a notice before
        // it is returned to the caller.
        try
        {
            // 서브에이전트 실행
            var result = await _subAgentRunner(agentType, task, fullContext, ct);

            // 결과 오염 방지
            if (result.Length > 100_000)
                result = result[..100_000] + "\n\n[결과가 100,000자를 초과하여 잘림]";

            // worktree 정리
            if (worktree != null)
                await _worktreeManager!.DisposeWorktreeAsync(worktree, keepBranch: false, ct);

            return ToolResult.Ok($"[{agentType}] 완료:\n\n{result}");
        }
        catch (Exception ex)
        {
            // Cleanup here uses CancellationToken.None, so a cancelled request still removes the
            // worktree. A cleanup failure is swallowed so that the original error message is the
            // one returned.
            if (worktree != null)
            {
                try { await _worktreeManager!.DisposeWorktreeAsync(worktree, keepBranch: false, CancellationToken.None); }
                catch (Exception) { /* 정리 실패는 무시 */ }
            }
            return ToolResult.Fail($"[{agentType}] 실행 실패: {ex.Message}");
        }
    }
}
