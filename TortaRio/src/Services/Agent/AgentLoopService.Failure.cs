/*
 * How the loop answers a failed tool call. Each call gets a signature (tool name and compact input);
 * a failure moves the same-call repeat count and the consecutive-failure count, and a call that has
 * already failed MaxRetry times with the same input is not run again. A failure within the retry
 * budget gets a reflection prompt (build/test failures also a fallback sequence and, after a code
 * change, an investigation and next-tool priority); a failure past the budget, a repeated identical
 * failure, or one that retrying cannot mend (permission, schema, unknown tool) gets the
 * stop-retrying text. The retry budget moves with the task type and the recent retry quality of
 * AgentStatsService. It also holds the text checks of a final report (does it name a verification
 * tool, a diff, a file) and the structured report of a post-tool verification.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

public partial class AgentLoopService
{
    private const string BuildTestFallbackSequence = "file_read -> grep/glob -> git_tool(diff)";
    private const string FailureNextToolPriority = BuildTestFallbackSequence + " -> file_edit -> build_run/test_loop";

    /// <summary>Signature of the last failed call and how many times in a row that same call failed.</summary>
    private string? _lastFailedCallSignature;
    private int _failedCallRepeats;
    /// <summary>Successes right after a failure, and identical failed calls refused, in this run (AgentStatsService).</summary>
    private int _recoveredAfterFailureCount;
    private int _repeatedFailureBlockedCount;
    /// <summary>Failed calls per tool in this run, for the run's statistics line.</summary>
    private readonly Dictionary<string, int> _toolFailureCounts = new(StringComparer.OrdinalIgnoreCase);

    private void ResetFailureTracking()
    {
        _lastFailedCallSignature = null;
        _failedCallRepeats = 0;
        _recoveredAfterFailureCount = 0;
        _repeatedFailureBlockedCount = 0;
        _toolFailureCounts.Clear();
    }

    /// <summary>도구 이름과 입력(간결한 JSON)으로 만든 호출 서명. 같은 인자의 같은 호출은 같은 서명.</summary>
    private static string BuildToolCallSignature(LlmService.ContentBlock call)
    {
        var input = call.ToolInput is { } el && el.ValueKind != JsonValueKind.Undefined ? JsonSerializer.Serialize(el) : "{}";
        return $"{call.ToolName}|{input}";
    }

    /// <summary>같은 호출이 이미 threshold번 이상 연속 실패했으면 true.</summary>
    private static bool ShouldBlockRepeatedFailedCall(string signature, string? lastFailedSignature, int failedRepeats, int threshold)
        => string.Equals(signature, lastFailedSignature, StringComparison.Ordinal) && failedRepeats >= threshold;

    /// <summary>
    /// Counters after one more failure: the same-call repeat count grows on the same signature and
    /// restarts at 1 on another, the consecutive-failure count always grows, and the call is to be
    /// abandoned once the same call has failed <paramref name="repeatLimit"/> times.
    /// </summary>
    private static (string nextSignature, int repeatCount, int consecutiveFailCount, bool shouldAbort) ComputeFailureTransitionState(
        string signature, string? lastFailedSignature, int repeatCount, int consecutiveFailCount, int repeatLimit)
    {
        var repeats = string.Equals(signature, lastFailedSignature, StringComparison.Ordinal) ? repeatCount + 1 : 1;
        return (signature, repeats, consecutiveFailCount + 1,
            ShouldBlockRepeatedFailedCall(signature, lastFailedSignature, repeats, repeatLimit));
    }

    /// <summary>재시도로 고칠 수 없는 실패(권한·차단, 입력 스키마, 알 수 없는 도구)인지. 시간 초과 등은 재시도 대상.</summary>
    private static bool IsNonRetriableToolFailure(ToolResult result)
    {
        if (result.Success) return false;
        var text = $"{result.Error} {result.Output}";
        return new[] { "permission denied", "access denied", "not allowed", "권한 거부", "접근 차단", "차단된 명령", "허용되지 않",
                       "schema", "validation failed", "invalid argument", "missing required",
                       "unknown tool", "알 수 없는 도구" }
            .Any(k => text.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>작업 유형별 재시도 한도: bugfix는 한 번 더, refactor는 한 번 덜 (최소 1).</summary>
    private static int ComputeAdaptiveMaxRetry(int baseRetry, string taskType)
        => Math.Max(1, baseRetry + taskType switch { "bugfix" => 1, "refactor" => -1, _ => 0 });

    /// <summary>
    /// The task type's retry limit moved by the recent retry quality (recovered / (recovered +
    /// blocked)): low quality (below 0.5) gives one more reflection, high quality (0.8 and up) one
    /// less. At least 1.
    /// </summary>
    private static int ComputeQualityAwareMaxRetry(int baseRetry, double recentQuality, string taskType)
    {
        var retry = ComputeAdaptiveMaxRetry(baseRetry, taskType);
        if (recentQuality < 0.5) retry++;
        else if (recentQuality >= 0.8) retry--;
        return Math.Max(1, retry);
    }

    /// <summary>The run's retry limit from the MaxRetryOnError base, the task type and its retry quality of the last 7 days.</summary>
    private static int ResolveRunMaxRetry(int baseRetry, string taskType)
    {
        try
        {
            if (AgentStatsService.Aggregate(7).RetryQualityByTaskType.TryGetValue(taskType, out var quality))
                return ComputeQualityAwareMaxRetry(baseRetry, quality, taskType);
        }
        catch (Exception ex) { LogService.Warn($"[AgentLoop] 재시도 품질 조회 실패: {ex.Message}"); }
        return ComputeAdaptiveMaxRetry(baseRetry, taskType);
    }

    /// <summary>실패 횟수가 많은 도구 상위 3개: "file_edit(7), test_loop(7), build_run(4)". 같은 횟수는 이름순.</summary>
    private static string BuildTopFailureSummary(Dictionary<string, int> failuresByTool)
        => string.Join(", ", failuresByTool
            .Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .Select(kv => $"{kv.Key}({kv.Value})"));

    /// <summary>
    /// The reflection prompt of a failure within the retry budget. Build/test failures add the
    /// read-search-diff fallback sequence; a classified task adds its failure-pattern focus.
    /// </summary>
    private static string BuildFailureReflectionMessage(string toolName, ToolResult result, int retry, int maxRetry, string taskType)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"[Tool '{toolName}' failed: {TruncateOutput(result.Output ?? "", 500)}]");
        sb.Append("Analyze why this failed. Consider: wrong parameters, wrong file path, missing prerequisites. ")
          .Append($"Try a different approach. (Error {retry}/{maxRetry})");
        if (toolName is "build_run" or "test_loop")
            sb.AppendLine().Append($"Fallback sequence: {BuildTestFallbackSequence} to find the repro/root-cause, then file_edit -> build_run/test_loop again.");
        if (taskType is not ("general" or ""))
            sb.AppendLine().Append($"Focus: {TaskTypePolicy.FromTaskType(taskType).FailurePatternFocus}");
        return sb.ToString();
    }

    /// <summary>빌드/테스트 실패 뒤 원인 조사 지침: 최근 수정 파일, 재현 조건, 재검증, 고영향 변경의 추가 점검과 작업 유형별 점검.</summary>
    private static string BuildFailureInvestigationPrompt(string toolName, string? filePath, bool isHighImpact, string taskType)
    {
        var target = string.IsNullOrWhiteSpace(filePath) ? "최근 수정한 파일" : Path.GetFileName(filePath);
        var sb = new StringBuilder();
        sb.AppendLine($"[System:FailureInvestigation] '{toolName}' 실패의 원인을 조사한 뒤 수정하세요. 대상: {target}");
        sb.AppendLine("1. 실패 출력에서 오류 위치와 메시지, 재현 조건을 먼저 확인하세요.");
        sb.AppendLine($"2. {target}와 그 호출부를 file_read/grep으로 다시 읽고, 원인과 수정 내용을 연결하세요.");
        sb.AppendLine("3. 수정 후 build/test로 다시 검증하세요. 관련 테스트가 없으면 테스트 부재 사실을 보고에 명시하세요.");
        if (isHighImpact)
            sb.AppendLine("4. 고영향 변경입니다: grep/lsp로 참조와 호출자 영향 범위를 확인하고, 조사 범위가 넓으면 spawn_agent로 병렬 조사를 위임하세요.");
        sb.Append(TaskTypePolicy.FromTaskType(taskType).FailureInvestigationTaskLine);
        return sb.ToString().TrimEnd();
    }

    /// <summary>빌드/테스트 실패 뒤 다음 도구 순서. 고영향 변경이면 호출자 확인과 빌드·테스트 모두를 요구합니다.</summary>
    private static string BuildFailureNextToolPriorityPrompt(string toolName, string? filePath, bool isHighImpact, string taskType)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"[System:NextToolPriority] '{toolName}' 실패 후 도구 우선순위 (작업유형: {TaskTypePolicy.FromTaskType(taskType).TaskType}):");
        sb.AppendLine(FailureNextToolPriority);
        if (!string.IsNullOrWhiteSpace(filePath)) sb.AppendLine($"- 먼저 읽을 파일: {filePath}");
        if (isHighImpact) sb.AppendLine("- 고영향 변경: 수정 전에 호출자를 확인하고, 수정 후 build_run과 test_loop를 모두 실행하세요.");
        return sb.ToString().TrimEnd();
    }

    /// <summary>The tool-result text of a failed call: a reflection prompt within the budget, else the stop-retrying text.</summary>
    private string BuildToolFailureResponse(LlmService.ContentBlock call, ToolResult result, ToolExecutionState state, string activeTab, out bool stopRetrying)
    {
        _toolFailureCounts[call.ToolName] = _toolFailureCounts.GetValueOrDefault(call.ToolName) + 1;
        var (signature, repeats, consecutive, repeatedAbort) = ComputeFailureTransitionState(
            BuildToolCallSignature(call), _lastFailedCallSignature, _failedCallRepeats, state.ConsecutiveErrors, state.MaxRetry);
        _lastFailedCallSignature = signature;
        _failedCallRepeats = repeats;
        state.ConsecutiveErrors = consecutive;
        stopRetrying = consecutive > state.MaxRetry || repeatedAbort || IsNonRetriableToolFailure(result);
        if (stopRetrying)
        {
            var reason = consecutive > state.MaxRetry ? $"after {state.MaxRetry} retries"
                : repeatedAbort ? $"{repeats} times with the same input" : "and retrying cannot fix it";
            return $"[FAILED {reason}] {TruncateOutput(result.Output ?? "", 500)}\n" +
                   "Stop retrying this tool. Explain the error to the user and suggest alternative approaches.";
        }

        var reflection = BuildFailureReflectionMessage(call.ToolName, result, consecutive, state.MaxRetry, _taskType);
        // A build/test failure after a code change (the evidence gates' last change) in the Code tab
        // points the next steps at that change.
        if (activeTab == "Code" && call.ToolName is "build_run" or "test_loop" && _lastCodeModification is { } change
            && _llm.GetActiveExecutionPolicy().EnableCodeQualityGates)
        {
            var highImpact = IsHighImpactCodeModification(activeTab, change.Tool, change.Result);
            reflection += "\n\n" + BuildFailureInvestigationPrompt(call.ToolName, change.Result.FilePath, highImpact, _taskType)
                + "\n\n" + BuildFailureNextToolPriorityPrompt(call.ToolName, change.Result.FilePath, highImpact, _taskType);
        }
        return reflection;
    }

    /// <summary>A successful call ends the failure streak; it counts as a recovery when it follows a failure.</summary>
    private void NoteToolSuccess(ToolExecutionState state)
    {
        if (state.ConsecutiveErrors > 0) _recoveredAfterFailureCount++;
        state.ConsecutiveErrors = 0;
        _lastFailedCallSignature = null;
        _failedCallRepeats = 0;
    }

    /// <summary>
    /// Refuses a call whose identical input already failed MaxRetry times in a row: the text to send
    /// back instead of running it, or null when the call may run.
    /// </summary>
    private string? CheckRepeatedFailedCall(LlmService.ContentBlock call, int maxRetry)
    {
        if (!ShouldBlockRepeatedFailedCall(BuildToolCallSignature(call), _lastFailedCallSignature, _failedCallRepeats, maxRetry))
            return null;
        _repeatedFailureBlockedCount++;
        EmitEvent(AgentEventType.Thinking, call.ToolName, $"같은 호출 반복 실패 {_failedCallRepeats}회 — 실행을 막고 다른 방법을 요청합니다");
        return $"[System:RepeatedFailure] 이 호출({call.ToolName}, 같은 인자)은 이미 {_failedCallRepeats}회 연속 실패해 실행하지 않았습니다. " +
               "같은 호출을 반복하지 말고 인자나 접근 방법을 바꾸거나, 사용자에게 오류를 설명하세요.\n" +
               $"다음 도구 우선순위: {FailureNextToolPriority}";
    }

    /// <summary>출력이 보류되었거나 프롬프트·출력 토큰 한도에 걸렸다는 응답인지.</summary>
    private static bool IsLikelyWithheldOrOverflowResponse(string? text)
        => !string.IsNullOrWhiteSpace(text)
           && (IsContextOverflowError(text)
               || new[] { "withheld", "output truncated", "출력이 생략", "출력이 잘렸" }.Any(k => text.Contains(k, StringComparison.OrdinalIgnoreCase)));

    /// <summary>build_run, test_loop 또는 dotnet/npm/pytest 같은 빌드·테스트 실행을 이름으로 적었는지.</summary>
    private static bool HasExplicitVerificationToolMention(string? text)
        => Regex.IsMatch(text ?? "",
            @"build_run|test_loop|dotnet\s+(build|test)|npm\s+(run\s+)?(build|test)|pytest|cargo\s+(build|test)|go\s+test|gradle|mvn\s",
            RegexOptions.IgnoreCase);

    /// <summary>git_tool이나 diff(git diff, Changed files diff 등)를 적었는지.</summary>
    private static bool HasExplicitDiffToolMention(string? text)
        => Regex.IsMatch(text ?? "", @"(?<![A-Za-z])(git_tool|diff)(?![A-Za-z])", RegexOptions.IgnoreCase);

    /// <summary>문서를 만든 뒤 다시 읽어 확인했다고 적었는지 (file_read/document_read, 다시 확인, 재확인, 검증 …).</summary>
    private static bool HasExplicitDocumentVerificationToolMention(string? text)
        => new[] { "file_read", "document_read", "document_review", "다시 확인", "다시 읽", "재확인", "검증", "read back", "re-read", "verified" }
            .Any(k => (text ?? "").Contains(k, StringComparison.OrdinalIgnoreCase));

    /// <summary>경로 구분자가 있는 파일 경로나, 흔한 확장자를 가진 파일 이름을 적었는지.</summary>
    private static bool HasExplicitFileLikeMention(string? text)
        => Regex.IsMatch(text ?? "",
            @"(?:[\w.\-]+[/\\])+[\w.\-]*\w\.[A-Za-z]\w{0,7}(?![A-Za-z0-9])" +
            @"|\b[\w\-]+\.(?:cs|xaml|csproj|sln|json|xml|md|txt|ts|tsx|js|jsx|py|java|kt|go|rs|cpp|c|h|hpp|html|css|ya?ml|sql|ps1|sh)(?![A-Za-z0-9])");

    /// <summary>
    /// The structured result of a post-tool verification: status (FAIL when the verifier found
    /// issues), code or document, the target path (else the file name), the number of read tools the
    /// verifier ran and the first lines of its answer.
    /// </summary>
    private static string BuildVerificationReport(string fileName, string? filePath, bool isCode, string verifierText, bool hasIssues, int readToolCount)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[VerificationReport]");
        sb.AppendLine($"- Status: {(hasIssues ? "FAIL" : "PASS")}");
        sb.AppendLine($"- Type: {(isCode ? "code" : "document")}");
        sb.AppendLine($"- Target: {(string.IsNullOrWhiteSpace(filePath) ? fileName : filePath)}");
        sb.AppendLine($"- ReadTools: {readToolCount}");
        sb.AppendLine("- Highlights:");
        foreach (var line in (verifierText ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(3))
            sb.AppendLine($"  - {(line.Length > 160 ? line[..160] + "…" : line)}");
        return sb.ToString().TrimEnd();
    }
}
