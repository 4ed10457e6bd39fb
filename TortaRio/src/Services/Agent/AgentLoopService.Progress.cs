/*
 * Whether the loop still makes progress, and its limits. A successful file change, document or
 * build/test run is progress; a run of other successful calls is not. The same read-only call
 * (same input) that keeps succeeding is refused after ReadOnlySignatureLoopThreshold times; a
 * non-progress streak of NoProgressRecoveryThreshold calls gets a recovery prompt (at most
 * NoProgressRecoveryMaxRetries), and once those are spent a streak of NoProgressAbortThreshold ends
 * the run with a summary. Read-only tools run within ToolExecutionTimeoutMs, and only the leading
 * run of read-only calls of a reply goes into the parallel batch. Each limit is the setting when
 * it is set (not 0), else a TORTARIO_* environment variable, else its default. It also writes the
 * answer of a run that reaches the iteration cap.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

public partial class AgentLoopService
{
    private const int DefaultReadOnlySignatureLoopThreshold = 4;
    private const int DefaultNoProgressRecoveryThreshold = 8;
    private const int DefaultNoProgressAbortThreshold = 12;
    private const int DefaultNoProgressRecoveryMaxRetries = 2;
    private const int DefaultToolExecutionTimeoutMs = 90_000;

    /// <summary>The run's resolved limits (settings, else environment, else defaults).</summary>
    private sealed record ProgressLimits(int ReadOnlySignatureLoop, int NoProgressRecovery, int NoProgressAbort,
        int NoProgressRecoveryMaxRetries, int ToolTimeoutMs, int PlanExecutionRetryMax);

    private ProgressLimits _progressLimits = new(DefaultReadOnlySignatureLoopThreshold, DefaultNoProgressRecoveryThreshold,
        DefaultNoProgressAbortThreshold, DefaultNoProgressRecoveryMaxRetries, DefaultToolExecutionTimeoutMs, 2);
    /// <summary>Successful calls since the last progress, and recovery prompts sent for the streak.</summary>
    private int _consecutiveNonMutatingSuccessTools;
    private int _noProgressRecoveryRetries;
    /// <summary>The streak length at which the last recovery prompt went out.</summary>
    private int _noProgressPromptedCount;
    /// <summary>Signature of the last call and how many times in a row that read-only call succeeded.</summary>
    private string? _lastReadOnlySignature;
    private int _consecutiveReadOnlySuccessTools;
    /// <summary>The file the last successful call named, for the no-progress summary.</summary>
    private string? _lastProgressFilePath;
    /// <summary>Tool calls per tool in this run, for the iteration-limit summary.</summary>
    private readonly Dictionary<string, int> _toolCallCounts = new(StringComparer.OrdinalIgnoreCase);

    private static string? Env(string name) => Environment.GetEnvironmentVariable(name);

    /// <summary>The text as an integer clamped to min..max, or the default when it is no integer.</summary>
    private static int ResolveThresholdValue(string? raw, int defaultValue, int min, int max)
        => int.TryParse(raw?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? Math.Clamp(value, min, max) : defaultValue;

    /// <summary>A configured value above 0 (SettingsService already keeps it in range), else the environment text, else the default.</summary>
    private static int ResolveConfiguredOrEnvThresholdValue(int? configured, string? envText, int defaultValue, int min, int max)
        => configured is > 0 ? configured.Value : ResolveThresholdValue(envText, defaultValue, min, max);

    private static int GetReadOnlySignatureLoopThreshold()
        => ResolveThresholdValue(Env("TORTARIO_READONLY_SIGNATURE_LOOP_THRESHOLD"), DefaultReadOnlySignatureLoopThreshold, 2, 12);

    private static int GetNoProgressRecoveryMaxRetries()
        => ResolveThresholdValue(Env("TORTARIO_NOPROGRESS_RECOVERY_MAX_RETRIES"), DefaultNoProgressRecoveryMaxRetries, 1, 5);

    private static int GetToolExecutionTimeoutMs()
        => ResolveThresholdValue(Env("TORTARIO_TOOL_TIMEOUT_MS"), DefaultToolExecutionTimeoutMs, 5000, 600_000);

    private static int ResolveToolExecutionTimeoutMs(int configuredMs, string? envText)
        => ResolveConfiguredOrEnvThresholdValue(configuredMs, envText, DefaultToolExecutionTimeoutMs, 5000, 600_000);

    /// <summary>Text-only replies in a row before the model is asked to call a tool.</summary>
    private static int ResolveNoToolCallResponseThreshold(string? raw) => ResolveThresholdValue(raw, 2, 1, 6);

    private static int ResolveNoToolCallRecoveryMaxRetries(string? raw) => ResolveThresholdValue(raw, 2, 0, 6);

    /// <summary>Re-prompts when a plan exists but the model answers without tools.</summary>
    private static int ResolvePlanExecutionRetryMax(string? raw) => ResolveThresholdValue(raw, 2, 0, 6);

    private static int ResolveTerminalEvidenceGateMaxRetries(string? raw) => ResolveThresholdValue(raw, 1, 0, 3);

    /// <summary>Resets the run's progress counters and resolves its limits.</summary>
    private void ResetProgressTracking(LlmSettings llm)
    {
        var policy = _llm.GetActiveExecutionPolicy();
        _progressLimits = new ProgressLimits(
            ResolveConfiguredOrEnvThresholdValue(llm.ReadOnlySignatureLoopThreshold, null, GetReadOnlySignatureLoopThreshold(), 2, 12),
            ResolveConfiguredOrEnvThresholdValue(llm.NoProgressRecoveryThreshold, Env("TORTARIO_NOPROGRESS_RECOVERY_THRESHOLD"), DefaultNoProgressRecoveryThreshold, 4, 50),
            ResolveConfiguredOrEnvThresholdValue(llm.NoProgressAbortThreshold, Env("TORTARIO_NOPROGRESS_ABORT_THRESHOLD"), DefaultNoProgressAbortThreshold, 4, 50),
            ResolveConfiguredOrEnvThresholdValue(llm.NoProgressRecoveryMaxRetries, null, GetNoProgressRecoveryMaxRetries(), 1, 5),
            ResolveToolExecutionTimeoutMs(llm.ToolExecutionTimeoutMs, Env("TORTARIO_TOOL_TIMEOUT_MS")),
            ResolvePlanExecutionRetryMax(Env("TORTARIO_PLAN_EXECUTION_RETRY_MAX") ?? policy.PlanExecutionRetryMax.ToString(CultureInfo.InvariantCulture)));
        _consecutiveNonMutatingSuccessTools = 0;
        _noProgressRecoveryRetries = 0;
        _noProgressPromptedCount = 0;
        _lastReadOnlySignature = null;
        _consecutiveReadOnlySuccessTools = 0;
        _lastProgressFilePath = null;
        _toolCallCounts.Clear();
    }

    /// <summary>
    /// A read-only tool under its registry name, an alias of one (Read → file_read) or the current
    /// name an older one stands for (grep_tool → grep).
    /// </summary>
    private static bool IsReadOnlyToolName(string? toolName)
    {
        var name = (toolName ?? "").Trim();
        if (name.Length == 0) return false;
        if (ReadOnlyTools.Contains(name)) return true;
        if (ToolNameAliases.TryGetValue(name, out var targets) && targets.Any(ReadOnlyTools.Contains)) return true;
        return ToolNameAliases.Any(a => ReadOnlyTools.Contains(a.Key) && a.Value.Contains(name, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>A tool whose success is progress: a file change, a document, or a build/test run.</summary>
    private static bool IsProgressTool(string toolName)
        => IsEvidenceCodeModificationTool(toolName) || toolName == "file_manage"
           || IsDocumentCreationTool(toolName) || IsTerminalDocumentTool(toolName) || BuildOrTestTools.Contains(toolName);

    /// <summary>A successful read-only call adds one; any other call, or a failure, restarts the count.</summary>
    private static int UpdateConsecutiveReadOnlySuccessTools(int previous, string toolName, bool success)
        => success && IsReadOnlyToolName(toolName) ? previous + 1 : 0;

    /// <summary>A successful progress call restarts the count, another success adds one, a failure leaves it.</summary>
    private static int UpdateConsecutiveNonMutatingSuccessTools(int previous, string toolName, bool success)
        => !success ? previous : IsProgressTool(toolName) ? 0 : previous + 1;

    private static bool ShouldBlockNoProgressReadOnlyLoop(string toolName, int consecutiveReadOnlyCount)
        => ShouldBlockNoProgressReadOnlyLoop(toolName, consecutiveReadOnlyCount, GetReadOnlySignatureLoopThreshold());

    /// <summary>A read-only call that already succeeded threshold times in a row is not run again.</summary>
    private static bool ShouldBlockNoProgressReadOnlyLoop(string toolName, int consecutiveReadOnlyCount, int threshold)
        => IsReadOnlyToolName(toolName) && consecutiveReadOnlyCount >= threshold;

    private static bool ShouldTriggerNoProgressExecutionRecovery(int nonProgressCount, int recoveryRetries)
        => ShouldTriggerNoProgressExecutionRecovery(nonProgressCount, recoveryRetries,
            DefaultNoProgressRecoveryThreshold, GetNoProgressRecoveryMaxRetries());

    private static bool ShouldTriggerNoProgressExecutionRecovery(int nonProgressCount, int recoveryRetries, int threshold, int maxRetries)
        => nonProgressCount >= threshold && recoveryRetries < maxRetries;

    private static bool ShouldAbortNoProgressExecution(int nonProgressCount, int recoveryRetries)
        => ShouldAbortNoProgressExecution(nonProgressCount, recoveryRetries,
            DefaultNoProgressAbortThreshold, GetNoProgressRecoveryMaxRetries());

    /// <summary>Abort only after every recovery prompt was spent and the streak reached the abort threshold.</summary>
    private static bool ShouldAbortNoProgressExecution(int nonProgressCount, int recoveryRetries, int abortThreshold, int maxRetries)
        => nonProgressCount >= abortThreshold && recoveryRetries >= maxRetries;

    /// <summary>Whether the tool results hold a successful file change, document, or build/test run.</summary>
    private static bool HasAnySuccessfulProgressToolResult(IReadOnlyList<ChatMessage> messages)
        => ReadEvidenceToolResults(messages).Any(r => IsProgressTool(r.Tool) && !IsEvidenceFailureContent(r.Content)
            && (!BuildOrTestTools.Contains(r.Tool) || IsSuccessfulBuildOrTestResult(r.Content)));

    private static (bool useParallel, List<LlmService.ContentBlock> parallel, List<LlmService.ContentBlock> sequential)
        CreateParallelExecutionPlan(bool parallelEnabled, List<LlmService.ContentBlock> toolUses)
        => CreateParallelExecutionPlan(parallelEnabled, toolUses, int.MaxValue);

    /// <summary>
    /// The leading read-only calls (at most maxBatch) run together; every call after the first other
    /// call keeps its place in the sequential list, so a read after an edit sees the edit. A lone
    /// read gains nothing from running in parallel and stays sequential.
    /// </summary>
    private static (bool useParallel, List<LlmService.ContentBlock> parallel, List<LlmService.ContentBlock> sequential)
        CreateParallelExecutionPlan(bool parallelEnabled, List<LlmService.ContentBlock> toolUses, int maxBatch)
    {
        var prefix = parallelEnabled
            ? toolUses.TakeWhile(c => IsReadOnlyToolName(c.ToolName)).Take(Math.Max(0, maxBatch)).Count() : 0;
        if (prefix < 2) return (false, new(), toolUses.ToList());
        return (true, toolUses.Take(prefix).ToList(), toolUses.Skip(prefix).ToList());
    }

    /// <summary>Runs a tool; a read-only one gets at most the run's tool timeout, the others keep their own limits.</summary>
    private async Task<ToolResult> ExecuteToolWithTimeoutAsync(IAgentTool tool, JsonElement input, AgentContext context, CancellationToken ct)
    {
        if (!IsReadOnlyToolName(tool.Name)) return await tool.ExecuteAsync(input, context, ct);
        var timeoutMs = _progressLimits.ToolTimeoutMs;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        try { return await tool.ExecuteAsync(input, context, cts.Token).WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), ct); }
        catch (Exception ex) when ((ex is TimeoutException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            return ToolResult.Fail($"도구 실행 시간 초과 ({timeoutMs}ms): {tool.Name}");
        }
    }

    /// <summary>The notice sent instead of running a read-only call that keeps repeating, or null when it may run.</summary>
    private string? CheckReadOnlySignatureLoop(LlmService.ContentBlock call)
    {
        var count = BuildToolCallSignature(call) == _lastReadOnlySignature ? _consecutiveReadOnlySuccessTools : 0;
        if (!ShouldBlockNoProgressReadOnlyLoop(call.ToolName, count, _progressLimits.ReadOnlySignatureLoop)) return null;
        EmitEvent(AgentEventType.Thinking, call.ToolName, $"같은 조회 {count}회 반복 — 실행을 막고 다음 단계를 요청합니다");
        return $"[System:ReadOnlyLoop] 이 조회({call.ToolName}, 같은 인자)는 이미 {count}회 연속 성공했고 결과는 위에 있습니다. " +
               "다시 호출하지 말고, 그 결과로 다음 단계(수정, 실행 또는 보고)를 진행하세요.";
    }

    /// <summary>Counts one finished call into the run's progress counters.</summary>
    private void NoteProgressToolResult(LlmService.ContentBlock call, ToolResult result)
    {
        var signature = BuildToolCallSignature(call);
        _consecutiveReadOnlySuccessTools = UpdateConsecutiveReadOnlySuccessTools(
            signature == _lastReadOnlySignature ? _consecutiveReadOnlySuccessTools : 0, call.ToolName, result.Success);
        _lastReadOnlySignature = signature;
        _consecutiveNonMutatingSuccessTools = UpdateConsecutiveNonMutatingSuccessTools(_consecutiveNonMutatingSuccessTools, call.ToolName, result.Success);
        // Progress opens a fresh recovery budget for a later streak.
        if (result.Success && _consecutiveNonMutatingSuccessTools == 0) _noProgressRecoveryRetries = 0;
        if (result.Success && !string.IsNullOrWhiteSpace(result.FilePath)) _lastProgressFilePath = result.FilePath;
        _toolCallCounts[call.ToolName] = _toolCallCounts.GetValueOrDefault(call.ToolName) + 1;
    }

    /// <summary>
    /// Before each model request: the abort answer when the non-progress streak outlived its
    /// recovery prompts, else null (a recovery prompt is added when the streak reached its threshold).
    /// </summary>
    private string? CheckNoProgress(List<ChatMessage> messages)
    {
        var limits = _progressLimits;
        var count = _consecutiveNonMutatingSuccessTools;
        // No call since the last recovery prompt (a gate or plan re-prompt came between): the prompt stands.
        if (_noProgressRecoveryRetries > 0 && count == _noProgressPromptedCount) return null;
        if (ShouldAbortNoProgressExecution(count, _noProgressRecoveryRetries, limits.NoProgressAbort, limits.NoProgressRecoveryMaxRetries))
        {
            var response = BuildNoProgressAbortResponse(TaskTypePolicy.FromTaskType(_taskType), count, _noProgressRecoveryRetries,
                _lastProgressFilePath, ReadEvidenceToolResults(messages).TakeLast(5).Select(r => r.Tool).ToList());
            EmitEvent(AgentEventType.Error, "", $"비진행 상태로 작업 중단 (연속 {count}회)");
            messages.Add(new ChatMessage { Role = "assistant", Content = response });
            return response;
        }
        if (!ShouldTriggerNoProgressExecutionRecovery(count, _noProgressRecoveryRetries, limits.NoProgressRecovery, limits.NoProgressRecoveryMaxRetries))
            return null;
        _noProgressRecoveryRetries++;
        _noProgressPromptedCount = count;
        EmitEvent(AgentEventType.Thinking, "", $"비진행 감지 — 복구 요청 ({_noProgressRecoveryRetries}/{limits.NoProgressRecoveryMaxRetries})");
        messages.Add(new ChatMessage
        {
            Role = "user",
            Content = $"[System:NoProgressRecovery] 최근 {count}회의 도구 호출이 파일 변경이나 빌드/테스트 실행 없이 끝났습니다. " +
                      "같은 조회를 반복하지 말고, 지금까지 확인한 내용으로 다음 단계(수정 또는 실행)를 바로 도구로 진행하세요. " +
                      "더 할 일이 없으면 결과를 보고하세요.\n" + TaskTypePolicy.FromTaskType(_taskType).FollowUpTaskLine
        });
        return null;
    }

    /// <summary>The answer of a run stopped for making no progress: the streak, the recovery prompts spent, the file and the recent tools.</summary>
    private static string BuildNoProgressAbortResponse(TaskTypePolicy taskPolicy, int nonProgressCount, int recoveryRetries,
        string? filePath, IReadOnlyList<string> recentTools)
    {
        var sb = new StringBuilder();
        sb.AppendLine("⚠ 비진행 상태가 이어져 작업을 중단했습니다. 파일 변경이나 빌드/테스트 실행 없이 도구 호출만 반복되었습니다.");
        sb.AppendLine($"- 작업 유형: {taskPolicy.TaskType}");
        sb.AppendLine($"- 연속 비진행 호출: {nonProgressCount}");
        sb.AppendLine($"- 복구 시도 횟수: {recoveryRetries}");
        if (!string.IsNullOrWhiteSpace(filePath)) sb.AppendLine($"- 마지막 대상 파일: {filePath}");
        if (recentTools.Count > 0) sb.AppendLine($"- 최근 도구: {string.Join(", ", recentTools)}");
        sb.Append("다음 행동: 수정할 파일과 기대 결과를 구체적으로 알려 주거나 작업을 작게 나눠 다시 요청하세요.");
        if (!string.IsNullOrWhiteSpace(filePath)) sb.Append($" '{Path.GetFileName(filePath)}'부터 이어서 수정·검증할 수 있습니다.");
        return sb.ToString();
    }

    /// <summary>
    /// The answer of a run that reached its iteration cap: the tool calls, the tools used with their
    /// counts, the generated file, whether anything changed or ran, and the model's last text.
    /// </summary>
    private static string BuildIterationLimitFallbackResponse(int iterationLimit, TaskTypePolicy taskPolicy, int totalToolCalls,
        int successCount, int failCount, string? artifactPath, IReadOnlyList<string> usedTools,
        IReadOnlyDictionary<string, int> toolCounts, IReadOnlyList<ChatMessage> messages)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"⚠ 에이전트가 최대 반복 횟수에 도달했습니다. ({iterationLimit}회)");
        sb.AppendLine($"- 작업 유형: {taskPolicy.TaskType}");
        sb.AppendLine($"- 도구 호출: 총 {totalToolCalls}회 (성공 {successCount}, 실패 {failCount})");
        if (usedTools.Count > 0)
            sb.AppendLine("- 사용 도구: " + string.Join(", ", usedTools.Select(t => toolCounts.TryGetValue(t, out var n) ? $"{t}({n})" : t)));
        if (!string.IsNullOrWhiteSpace(artifactPath)) sb.AppendLine($"- 생성 파일: {artifactPath}");
        sb.AppendLine(HasAnySuccessfulProgressToolResult(messages)
            ? "- 진행: 파일 변경 또는 빌드/테스트 실행 결과가 있습니다."
            : "- 진행: 아직 파일 변경이나 빌드/테스트 실행 결과가 없습니다.");
        var lastText = messages.LastOrDefault(m => m.Role == "assistant" && !string.IsNullOrWhiteSpace(m.Content)
            && !m.Content.StartsWith("{\"_tool_use_blocks\"", StringComparison.Ordinal))?.Content.Trim();
        if (lastText != null)
            sb.AppendLine($"- 마지막 응답: {(lastText.Length > 300 ? lastText[..300] + "…" : lastText)}");
        sb.Append("다음 행동: 이어서 진행하려면 \"계속\"이라고 요청하거나, 작업을 작게 나눠 다시 요청하세요.");
        return sb.ToString();
    }
}
