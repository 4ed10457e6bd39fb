/*
 * The loop's evidence gates. When the model gives its final answer after it changed code (Code tab)
 * or made a document (docs task), the tool results in the conversation are read back as
 * evidence: an inspection or reference search after the last change, a build/test run that
 * succeeded, a diff, a read of the generated document, and a final report that names the change,
 * its verification and the task type's signals. A gate of the active ExecutionPolicy that finds its
 * evidence missing and has retries left sends its follow-up prompt and the loop runs again.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

public partial class AgentLoopService
{
    private static readonly string[] ReferenceSearchTools = { "grep", "grep_tool", "glob", "search_codebase", "code_search", "lsp_code_intel" };
    private static readonly string[] DelegatedInvestigationTools = { "wait_agents", "delegate" };
    private static readonly string[] BuildOrTestTools = { "build_run", "test_loop" };
    private static readonly string[] InspectionTools = { "file_read", "multi_read", "git_tool", "diff_tool", "diff_preview", "code_review" };
    private static readonly string[] DocumentReadTools = { "file_read", "document_read", "document_review", "multi_read" };
    private static readonly string[] BuildFailureSignals = { "fail", "error", "exception", "실패", "오류", "에러" };
    private static readonly string[] HighImpactFolders = { "services", "service", "core", "infrastructure", "data", "domain", "repositories", "controllers", "api", "middleware", "security", "auth", "shared", "common" };
    private static readonly string[] AnalysisKeywords = { "분석", "설명", "요약", "검토", "리뷰", "조사", "파악", "analy", "explain", "summar", "review", "investigat", "why ", "how does" };
    private static readonly string[] ModificationKeywords = { "수정", "고쳐", "변경", "추가", "구현", "만들", "작성", "생성", "삭제", "리팩", "fix", "change", "modify", "add ", "implement", "create", "write", "refactor", "delete" };
    private static readonly Regex ExitCodePattern = new(@"exit(?: code)?\s*[:=]?\s*(-?\d+)", RegexOptions.IgnoreCase);
    private static readonly Regex ZeroFailureCountPattern = new(@"\b0\s+(?:error|warning|fail)\w*(?:\(s\))?|(?:error|warning|fail)\w*(?:\(s\))?\s*[:=]\s*0\b", RegexOptions.IgnoreCase);

    /// <summary>The last successful code change of the run (tool and result); the code gates run only after one.</summary>
    private (string Tool, ToolResult Result)? _lastCodeModification;
    /// <summary>The file of the last successful document tool of the run.</summary>
    private string? _lastArtifactPath;
    /// <summary>Follow-up prompts each gate has sent in this run.</summary>
    private readonly Dictionary<string, int> _gateRetries = new();

    private static bool IsEvidenceCodeModificationTool(string toolName) => toolName is "file_edit" or "file_write" or "script_create";

    /// <summary>The loop stores a failed call as a reflection or stop text, a refused one as a system or skip notice.</summary>
    private static bool IsEvidenceFailureContent(string content)
        => (content.StartsWith("[Tool '", StringComparison.Ordinal) && content.Contains("' failed:"))
           || content.StartsWith("[FAILED ", StringComparison.Ordinal)
           || content.StartsWith("[SKIPPED", StringComparison.Ordinal)
           || content.StartsWith("[System:", StringComparison.Ordinal);

    /// <summary>Tool name and content of every tool-result message (LlmService.CreateToolResultMessage's JSON), in order.</summary>
    private static List<(string Tool, string Content)> ReadEvidenceToolResults(IEnumerable<ChatMessage> messages)
    {
        var results = new List<(string Tool, string Content)>();
        foreach (var m in messages)
        {
            var c = m.Content ?? "";
            if (m.Role != "user" || !c.StartsWith("{\"type\":\"tool_result\"", StringComparison.Ordinal)) continue;
            try
            {
                using var doc = JsonDocument.Parse(c);
                var root = doc.RootElement;
                results.Add((root.TryGetProperty("tool_name", out var n) ? n.GetString() ?? "" : "",
                    root.TryGetProperty("content", out var t) ? t.GetString() ?? "" : ""));
            }
            catch (JsonException) { }
        }
        return results;
    }

    /// <summary>Successful tool results after the last successful result of a tool that <paramref name="isMarker"/> picks (all when none).</summary>
    private static List<(string Tool, string Content)> SuccessfulResultsAfterLast(IEnumerable<ChatMessage> messages, Func<string, bool> isMarker)
    {
        var results = ReadEvidenceToolResults(messages).Where(r => !IsEvidenceFailureContent(r.Content)).ToList();
        var last = results.FindLastIndex(r => isMarker(r.Tool));
        return results.Skip(last + 1).ToList();
    }

    private static List<(string Tool, string Content)> ResultsAfterLastModification(IEnumerable<ChatMessage> messages)
        => SuccessfulResultsAfterLast(messages, IsEvidenceCodeModificationTool);

    /// <summary>Build/test output reads as a success: a zero exit code, or no failure wording besides zero counts.</summary>
    private static bool IsSuccessfulBuildOrTestResult(string output)
    {
        if (string.IsNullOrWhiteSpace(output) || IsEvidenceFailureContent(output)) return false;
        var exit = ExitCodePattern.Match(output);
        if (exit.Success) return exit.Groups[1].Value == "0";
        var text = ZeroFailureCountPattern.Replace(output, "");
        return !BuildFailureSignals.Any(s => text.Contains(s, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A build or test run succeeded after the last code change.</summary>
    private static bool HasBuildOrTestEvidenceAfterLastModification(IReadOnlyList<ChatMessage> messages)
        => ResultsAfterLastModification(messages).Any(r => BuildOrTestTools.Contains(r.Tool) && IsSuccessfulBuildOrTestResult(r.Content));

    /// <summary>Both a successful build_run and a passing test_loop follow the last code change.</summary>
    private static bool HasSuccessfulBuildAndTestAfterLastModification(IReadOnlyList<ChatMessage> messages)
    {
        var after = ResultsAfterLastModification(messages);
        return after.Any(r => r.Tool == "build_run" && IsSuccessfulBuildOrTestResult(r.Content))
            && after.Any(r => r.Tool == "test_loop" && IsSuccessfulBuildOrTestResult(r.Content));
    }

    /// <summary>Any build or test was run in the conversation, whatever its outcome.</summary>
    private static bool HasAnyBuildOrTestAttempt(IReadOnlyList<ChatMessage> messages)
        => ReadEvidenceToolResults(messages).Any(r => BuildOrTestTools.Contains(r.Tool));

    /// <summary>
    /// A normal change needs one inspection after it (read, search, diff or build/test); a
    /// high-impact one needs a reference search (or delegated investigation) and a build/test run.
    /// </summary>
    private static bool HasCodeVerificationEvidenceAfterLastModification(IReadOnlyList<ChatMessage> messages, bool highImpact)
    {
        var after = ResultsAfterLastModification(messages);
        var searched = after.Any(r => ReferenceSearchTools.Contains(r.Tool) || DelegatedInvestigationTools.Contains(r.Tool));
        var executed = after.Any(r => BuildOrTestTools.Contains(r.Tool));
        if (highImpact) return searched && executed;
        return searched || executed || after.Any(r => InspectionTools.Contains(r.Tool));
    }

    /// <summary>A diff (diff --git header, hunk marker or ---/+++ pair) was shown after the last code change.</summary>
    private static bool HasDiffEvidenceAfterLastModification(IReadOnlyList<ChatMessage> messages)
        => ResultsAfterLastModification(messages).Any(r => r.Tool is "git_tool" or "diff_tool" or "diff_preview"
            && (r.Content.Contains("diff --git") || r.Content.Contains("@@ ")
                || (r.Content.Contains("--- ") && r.Content.Contains("+++ "))));

    /// <summary>The last generated document was read back afterwards; false when none was generated.</summary>
    private static bool HasDocumentVerificationEvidenceAfterLastArtifact(IReadOnlyList<ChatMessage> messages)
    {
        static bool IsArtifact(string tool) => IsDocumentCreationTool(tool) || IsTerminalDocumentTool(tool);
        return ReadEvidenceToolResults(messages).Any(r => IsArtifact(r.Tool) && !IsEvidenceFailureContent(r.Content))
            && SuccessfulResultsAfterLast(messages, IsArtifact).Any(r => DocumentReadTools.Contains(r.Tool));
    }

    private static bool HasMaterializedArtifact(string? path) => !string.IsNullOrWhiteSpace(path) && File.Exists(path);

    /// <summary>A code change in the Code tab to a file of a shared layer (Services, Core, Data …) or a project/build file.</summary>
    private static bool IsHighImpactCodeModification(string activeTab, string toolName, ToolResult result)
    {
        if (activeTab != "Code" || !IsEvidenceCodeModificationTool(toolName) || !result.Success || string.IsNullOrWhiteSpace(result.FilePath))
            return false;
        var parts = result.FilePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        var file = parts[^1].ToLowerInvariant();
        return parts[..^1].Any(p => HighImpactFolders.Contains(p.ToLowerInvariant()))
            || file is "program.cs" or "startup.cs" or "directory.build.props" or "package.json"
            || file.EndsWith(".csproj") || file.EndsWith(".sln") || file.StartsWith("appsettings");
    }

    private static bool ReportMentions(string report, params string[] signals)
        => signals.Any(s => report.Contains(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The report names what changed and how it was verified, the task type's own signals (bugfix:
    /// cause, fix and repro; feature: behavior flow and caller impact; refactor: preserved behavior
    /// and impact; review: findings and their status; docs: the output and its check) and, for a
    /// high-impact change, both build and test and the remaining risk.
    /// </summary>
    private static bool HasSufficientFinalReportEvidence(string report, string taskType, bool highImpact)
    {
        report ??= "";
        if (!ReportMentions(report, "change", "modif", "updat", "fix", "creat", "added", "file", "변경", "수정", "추가", "생성", "작성", "파일"))
            return false;
        if (!ReportMentions(report, "build", "test", "verif", "check", "file_read", "빌드", "테스트", "검증", "확인"))
            return false;
        var taskSignals = taskType switch
        {
            "bugfix" => ReportMentions(report, "cause", "원인") && ReportMentions(report, "fix", "수정")
                && ReportMentions(report, "repro", "regression", "재현", "회귀"),
            "feature" => ReportMentions(report, "flow", "behavior", "behaviour", "input/output", "동작", "흐름", "입력", "출력")
                && ReportMentions(report, "caller", "impact", "reference", "호출", "영향", "참조"),
            "refactor" => ReportMentions(report, "behavior", "behaviour", "preserv", "동작", "유지", "호환")
                && ReportMentions(report, "impact", "scope", "reference", "영향", "범위", "참조"),
            "review" => ReportMentions(report, "P0", "P1", "P2", "P3", "finding", "발견")
                && ReportMentions(report, "fixed", "unfixed", "수정됨", "미수정", "해결"),
            "docs" => ReportMentions(report, "path", "file", "경로", "파일", ".html", ".docx", ".xlsx", ".pptx", ".md")
                && ReportMentions(report, "verif", "check", "review", "file_read", "document_read", "검증", "확인"),
            _ => true,
        };
        if (!taskSignals) return false;
        return !highImpact
            || (ReportMentions(report, "build", "빌드") && ReportMentions(report, "test", "테스트")
                && ReportMentions(report, "risk", "리스크", "위험"));
    }

    /// <summary>
    /// The report check plus the history: a docs report needs the generated document read back, a
    /// high-impact change a successful build and test after it.
    /// </summary>
    private static bool HasSufficientFinalReportEvidence(string report, string taskType, bool highImpact, IReadOnlyList<ChatMessage> messages)
        => HasSufficientFinalReportEvidence(report, taskType, highImpact)
           && (taskType != "docs" || HasDocumentVerificationEvidenceAfterLastArtifact(messages))
           && (!highImpact || HasSuccessfulBuildAndTestAfterLastModification(messages));

    /// <summary>A docs task that ended with no document on disk and no tool call yet.</summary>
    private static bool ShouldRequestDocumentArtifact(string taskType, string? artifactPath, int toolProgressCount)
        => taskType == "docs" && !HasMaterializedArtifact(artifactPath) && toolProgressCount <= 0;

    /// <summary>The request asks to analyze or explain (or is a review) and asks for no change.</summary>
    private static bool ShouldSkipTerminalEvidenceGateForAnalysisQuery(string query, TaskTypePolicy taskPolicy)
    {
        var q = (query ?? "").ToLowerInvariant();
        return (taskPolicy.IsReviewTask || AnalysisKeywords.Any(k => q.Contains(k))) && !ModificationKeywords.Any(k => q.Contains(k));
    }

    /// <summary>Follow-up after a code change: inspection, reference search, baseline and current build/test, test coverage.</summary>
    private static string BuildCodeQualityFollowUpPrompt(string toolName, ToolResult result, bool highImpact, bool canDelegate, string taskType)
    {
        var path = result.FilePath ?? "";
        var target = string.IsNullOrEmpty(path) ? "방금 변경한 코드" : $"'{path}'";
        var isTestFile = Regex.IsMatch(path, @"(^|[\\/._-])(tests?|specs?)([\\/._-]|$)", RegexOptions.IgnoreCase);
        var sb = new System.Text.StringBuilder();
        sb.Append($"[System:CodeQualityGate] {toolName}(으)로 {target}을(를) 변경했습니다. 완료를 보고하기 전에 검증하세요.\n");
        sb.Append("1. 변경한 파일을 file_read로 다시 읽어 의도한 수정인지 확인하세요.\n");
        sb.Append("2. grep/glob(또는 lsp_code_intel)으로 변경한 심볼의 참조와 호출부를 찾아 영향을 확인하세요.\n");
        sb.Append("3. build_run과 test_loop로 빌드/테스트를 실행하고, 변경 전 baseline build/test 결과와 비교하세요.\n");
        if (!isTestFile)
            sb.Append("4. 이 코드를 다루는 테스트가 있는지 확인하고, 없으면 테스트 부재 사실을 보고에 밝히세요.\n");
        if (highImpact)
            sb.Append("⚠ 공용 계층의 변경이라 영향 범위가 넓을 가능성이 있습니다. 모든 호출부를 grep 또는 glob으로 확인하고 build_run과 test_loop를 모두 통과시키세요.\n");
        if (canDelegate)
            sb.Append("참조 조사가 넓으면 spawn_agent로 서브 에이전트에 위임하고 wait_agents로 결과를 모으세요.\n");
        sb.Append(TaskTypePolicy.FromTaskType(taskType).FollowUpTaskLine);
        return sb.ToString();
    }

    /// <summary>Follow-up when builds/tests were run but none succeeded after the last change.</summary>
    private static string BuildExecutionSuccessGatePrompt(TaskTypePolicy taskPolicy)
        => "[System:ExecutionSuccessGate] 마지막 변경 이후 성공한 build/test가 없습니다. 실패 원인을 고친 뒤 build_run과 test_loop를 다시 실행해 성공을 확인하세요. " +
           "성공시킬 수 없으면 실패 내용과 원인을 그대로 보고하세요.\n" + taskPolicy.FollowUpTaskLine;

    /// <summary>Follow-up when no build/test evidence follows the last change.</summary>
    private static string BuildRecentExecutionEvidencePrompt(TaskTypePolicy taskPolicy)
        => "[System:RecentExecutionGate] 마지막 코드 변경 이후 실행한 빌드/테스트 근거가 없습니다. build_run으로 빌드하고 test_loop로 테스트를 실행한 뒤, 그 결과를 근거로 보고하세요.\n" +
           taskPolicy.FollowUpTaskLine;

    /// <summary>Follow-up when the final report lacks the change, its verification, the task type's points or the risk.</summary>
    private static string BuildFinalReportQualityPrompt(string taskType, bool highImpact)
        => "[System:FinalReportGate] 최종 보고에 근거가 부족합니다. 다음을 포함해 다시 보고하세요.\n" +
           "- 무엇을 변경했는지 (파일과 변경 내용)\n" +
           "- build/test/검증 근거 (실행한 도구와 결과)\n" +
           TaskTypePolicy.FromTaskType(taskType).FinalReportTaskLine +
           (highImpact ? "- 영향 범위와 남은 리스크\n" : "");

    private void ResetEvidenceGates()
    {
        _lastCodeModification = null;
        _lastArtifactPath = null;
        _gateRetries.Clear();
    }

    /// <summary>Notes the run's last code change and last document, which the final-answer gates examine.</summary>
    private void RecordEvidenceToolResult(string toolName, ToolResult result)
    {
        if (!result.Success) return;
        if (IsEvidenceCodeModificationTool(toolName)) _lastCodeModification = (toolName, result);
        if ((IsDocumentCreationTool(toolName) || IsTerminalDocumentTool(toolName)) && !string.IsNullOrEmpty(result.FilePath))
            _lastArtifactPath = result.FilePath;
    }

    /// <summary>
    /// At the model's final answer in the Code or Cowork tab: the follow-up prompt of the first gate
    /// that the active policy enables, that finds its evidence missing and that has retries left
    /// (the retry is counted), or null to let the answer stand.
    /// </summary>
    private string? EvaluateFinalAnswerGates(List<ChatMessage> messages, string answer, string activeTab, string userQuery, int toolProgressCount)
    {
        if (activeTab is not ("Code" or "Cowork")) return null;
        var policy = _llm.GetActiveExecutionPolicy();
        var taskPolicy = TaskTypePolicy.FromTaskType(_taskType);
        string? Gate(string name, int maxRetries, bool missing, Func<string> prompt)
        {
            if (!missing || _gateRetries.GetValueOrDefault(name) >= maxRetries) return null;
            _gateRetries[name] = _gateRetries.GetValueOrDefault(name) + 1;
            EmitEvent(AgentEventType.Thinking, "", $"{name}: 근거 부족 — 후속 검증 요청 ({_gateRetries[name]}/{maxRetries})");
            return prompt();
        }

        // The run ends with no work done: a requested document that was never made (no tool call at
        // all), or a code task in the Code tab with no successful change or build/test. An
        // analysis-only request is exempt.
        var asksForWork = !ShouldSkipTerminalEvidenceGateForAnalysisQuery(userQuery, taskPolicy);
        var missingDocument = asksForWork && IsDocumentCreationRequest(userQuery)
            && ShouldRequestDocumentArtifact(_taskType, _lastArtifactPath, toolProgressCount);
        var missingCodeWork = asksForWork && activeTab == "Code" && _taskType is ("bugfix" or "feature" or "refactor")
            && !HasAnySuccessfulProgressToolResult(messages);
        var terminalPrompt = Gate("TerminalEvidenceGate",
            ResolveTerminalEvidenceGateMaxRetries(policy.TerminalEvidenceGateMaxRetries.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            missingDocument || missingCodeWork,
            () => missingDocument
                ? "[System:TerminalEvidenceGate] 요청한 결과물은 문서 파일입니다. 텍스트로만 답하지 말고 html_create, docx_create 같은 생성 도구로 실제 파일을 만드세요."
                : "[System:TerminalEvidenceGate] 파일 변경이나 build/test 실행 같은 작업 근거 없이 완료를 보고했습니다. 요청한 작업을 도구(file_edit, build_run 등)로 실행하거나, 실행할 수 없다면 그 이유를 밝히세요.\n"
                  + taskPolicy.FollowUpTaskLine);
        if (terminalPrompt != null) return terminalPrompt;

        if (policy.EnableDocumentVerificationGate && _taskType == "docs")
        {
            var docPrompt = Gate("DocumentVerificationGate", policy.DocumentVerificationGateMaxRetries,
                    HasMaterializedArtifact(_lastArtifactPath) && !HasDocumentVerificationEvidenceAfterLastArtifact(messages),
                    () => $"[System:DocumentVerificationGate] 생성한 문서 '{_lastArtifactPath}'를 file_read 또는 document_read로 읽어 구조와 내용을 확인한 뒤 보고하세요.")
                ?? Gate("FinalReportGate", policy.FinalReportGateMaxRetries,
                    _lastArtifactPath != null && !HasSufficientFinalReportEvidence(answer, _taskType, false, messages),
                    () => BuildFinalReportQualityPrompt(_taskType, false));
            if (docPrompt != null) return docPrompt;
        }

        if (activeTab != "Code" || !policy.EnableCodeQualityGates || _lastCodeModification is not { } change) return null;
        var highImpact = IsHighImpactCodeModification(activeTab, change.Tool, change.Result);
        var executed = HasBuildOrTestEvidenceAfterLastModification(messages);
        var attempted = HasAnyBuildOrTestAttempt(messages);
        return Gate("CodeVerificationGate", policy.CodeVerificationGateMaxRetries,
                   !HasCodeVerificationEvidenceAfterLastModification(messages, highImpact),
                   () => BuildCodeQualityFollowUpPrompt(change.Tool, change.Result, highImpact, _activeToolNames.Contains("spawn_agent"), _taskType))
            ?? Gate("HighImpactBuildTestGate", policy.HighImpactBuildTestGateMaxRetries,
                   highImpact && !HasSuccessfulBuildAndTestAfterLastModification(messages),
                   () => attempted ? BuildExecutionSuccessGatePrompt(taskPolicy) : BuildRecentExecutionEvidencePrompt(taskPolicy))
            ?? Gate("ExecutionSuccessGate", policy.ExecutionSuccessGateMaxRetries, attempted && !executed,
                   () => BuildExecutionSuccessGatePrompt(taskPolicy))
            ?? Gate("RecentExecutionGate", policy.RecentExecutionGateMaxRetries, !attempted,
                   () => BuildRecentExecutionEvidencePrompt(taskPolicy))
            ?? Gate("CodeDiffGate", policy.CodeDiffGateMaxRetries, !HasDiffEvidenceAfterLastModification(messages),
                   () => "[System:CodeDiffGate] 최종 보고 전에 git_tool(diff)로 변경 내용을 확인하고, 의도하지 않은 변경이 없는지 보고하세요.\n" + taskPolicy.FollowUpTaskLine)
            ?? Gate("FinalReportGate", policy.FinalReportGateMaxRetries,
                   !HasSufficientFinalReportEvidence(answer, _taskType, highImpact, messages),
                   () => BuildFinalReportQualityPrompt(_taskType, highImpact));
    }
}
