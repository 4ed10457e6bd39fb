/*
 * The loop's task-type and failure-pattern guidance: the user query is classified into a task type
 * (bugfix, feature, refactor, review, docs or general) whose TaskTypePolicy text goes into a
 * Code or Cowork conversation once, repeated tool failures are stored in agent memory as one-line
 * "code-failure | task:… | tool:… | retry:n/m | error:…" patterns, and the patterns that fit the
 * current task come back as a guidance block at the start of the next run. It also reads a plan
 * decision that carries edited steps after the approved-plan marker.
 */
using System.Text.RegularExpressions;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

public partial class AgentLoopService
{
    /// <summary>Starts a plan decision whose following numbered lines are the approved, possibly edited, steps.</summary>
    internal const string ApprovedPlanStepsMarker = "[PLAN_APPROVED_STEPS]";

    private const string TaskTypeGuidancePrefix = "[System:TaskType]";
    private const string FailurePatternPrefix = "code-failure";
    private const string FailurePatternGuidancePrefix = "[System:FailurePatterns]";

    private static readonly (string type, string[] keywords)[] TaskTypeKeywords =
    {
        ("review", new[] { "review", "리뷰", "검토", "code review" }),
        ("refactor", new[] { "refactor", "리팩", "restructure", "clean up", "정리해" }),
        ("bugfix", new[] { "fix", "bug", "error", "exception", "crash", "fail", "버그", "오류", "에러", "예외", "고쳐", "안 됨", "안됨" }),
        ("feature", new[] { "feature", "add ", "implement", "new ", "기능", "추가", "구현", "만들어" }),
    };

    /// <summary>
    /// 사용자 요청을 작업 유형(bugfix/feature/refactor/review/docs/general)으로 분류합니다.
    /// Code keywords decide first; otherwise a document request, or any request in the Cowork tab,
    /// is a docs task.
    /// </summary>
    public static string ClassifyTaskType(string? query, string? activeTab)
    {
        var q = (query ?? "").ToLowerInvariant();
        var isCowork = string.Equals(activeTab, "Cowork", StringComparison.OrdinalIgnoreCase);
        if (!isCowork)
        {
            foreach (var (type, keywords) in TaskTypeKeywords)
                if (keywords.Any(k => q.Contains(k, StringComparison.OrdinalIgnoreCase)))
                    return type;
        }
        if (isCowork || IsDocumentCreationRequest(q)) return "docs";
        return "general";
    }

    /// <summary>작업 유형별 지침 메시지 (도구 순서 힌트 포함).</summary>
    public static string BuildTaskTypeGuidanceMessage(string taskType)
        => TaskTypePolicy.FromTaskType(taskType).GuidanceMessage;

    /// <summary>Puts the task-type guidance before the latest user message, once per conversation.</summary>
    private static void InjectTaskTypeGuidance(List<ChatMessage> messages, string taskType)
    {
        if (messages.Any(m => m.Role == "user" && (m.Content ?? "").StartsWith(TaskTypeGuidancePrefix, StringComparison.Ordinal)))
            return;
        var lastUser = messages.FindLastIndex(m => m.Role == "user");
        messages.Insert(lastUser < 0 ? messages.Count : lastUser,
            new ChatMessage { Role = "user", Content = BuildTaskTypeGuidanceMessage(taskType) });
    }

    /// <summary>Failure-pattern guidance from agent memory for the task type; empty when there is no memory or no pattern.</summary>
    private static string LoadFailurePatternGuidance(string taskType)
    {
        try
        {
            var memory = CurrentMemoryService();
            if (memory == null) return "";
            var patterns = SelectTopFailurePatterns(memory.All.Where(e => e.Type == "correction"), taskType, 3);
            return BuildFailurePatternGuidance(patterns, taskType);
        }
        catch (Exception ex)
        {
            LogService.Warn($"[AgentLoop] 실패 패턴 로드 실패: {ex.Message}");
            return "";
        }
    }

    /// <summary>저장된 실패 패턴을 작업 유형별 주의점과 함께 안내 블록으로 만듭니다. 패턴이 없으면 빈 문자열.</summary>
    public static string BuildFailurePatternGuidance(IEnumerable<string> patterns, string taskType)
    {
        var list = patterns.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (list.Count == 0) return "";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{FailurePatternGuidancePrefix} Recent failure patterns of this kind of task. Avoid repeating them.");
        sb.AppendLine(TaskTypePolicy.FromTaskType(taskType).FailurePatternFocus);
        foreach (var p in list) sb.Append("- ").AppendLine(p);
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Picks up to <paramref name="maxCount"/> failure patterns for the task type: an exact task
    /// match first, then the general task, each ranked by recency, then relevance, use count and
    /// retry depth. Patterns with the same task, tool and error count once, the deepest retry kept.
    /// </summary>
    public static List<string> SelectTopFailurePatterns(IEnumerable<MemoryEntry> entries, string taskType, int maxCount)
    {
        var now = DateTime.Now;
        var ranked = entries
            .Where(e => (e.Content ?? "").TrimStart().StartsWith(FailurePatternPrefix, StringComparison.OrdinalIgnoreCase))
            .Select(e =>
            {
                var task = GetPatternToken(e.Content, "task");
                var taskScore = string.Equals(task, taskType, StringComparison.OrdinalIgnoreCase) ? 2
                    : string.Equals(task, "general", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                var ageDays = Math.Max(0, (now - e.LastUsedAt).TotalDays);
                var score = taskScore * 10
                    + 3 * Math.Exp(-ageDays / 7)
                    + e.Relevance
                    + 0.2 * Math.Log(1 + Math.Max(0, e.UseCount))
                    + 0.1 * ExtractRetryCurrent(e.Content);
                return (entry: e, score);
            })
            .OrderByDescending(x => x.score);

        var byRetry = ranked
            .GroupBy(x => $"{GetPatternToken(x.entry.Content, "task")}|{GetPatternToken(x.entry.Content, "tool")}|{GetPatternToken(x.entry.Content, "error")}",
                StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => ExtractRetryCurrent(x.entry.Content)).ThenByDescending(x => x.score).First())
            .OrderByDescending(x => x.score);
        return byRetry.Take(Math.Max(0, maxCount)).Select(x => x.entry.Content).ToList();
    }

    /// <summary>실패 패턴의 task 토큰이 작업 유형과 같은지 (대소문자·공백 무시).</summary>
    private static bool IsFailurePatternForTaskType(string pattern, string taskType)
        => string.Equals(GetPatternToken(pattern, "task"), taskType?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>retry:n/m 토큰의 n. 없거나 숫자가 아니면 0.</summary>
    private static int ExtractRetryCurrent(string pattern)
    {
        var retry = GetPatternToken(pattern, "retry");
        var current = retry.Split('/')[0].Trim();
        return int.TryParse(current, out var n) ? n : 0;
    }

    /// <summary>Value of a "key:value" token of a pipe-separated pattern, trimmed; empty when absent.</summary>
    private static string GetPatternToken(string? pattern, string key)
    {
        foreach (var part in (pattern ?? "").Split('|'))
        {
            var idx = part.IndexOf(':');
            if (idx <= 0) continue;
            if (string.Equals(part[..idx].Trim(), key, StringComparison.OrdinalIgnoreCase))
                return part[(idx + 1)..].Trim();
        }
        return "";
    }

    /// <summary>반복 실패를 메모리에 남길 한 줄 패턴. 구분자(|)와 줄바꿈은 값 안에서 '/'와 공백으로 바뀝니다.</summary>
    private static string BuildFailureMemoryContent(string toolName, ToolResult result, string taskType,
        string? filePath, int retryCurrent, int retryMax)
    {
        static string Clean(string? s) => (s ?? "").Replace('|', '/').Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
        var error = Clean(TruncateOutput(result.Output ?? "", 200));
        var content = $"{FailurePatternPrefix} | task:{Clean(taskType)} | tool:{Clean(toolName)} | retry:{retryCurrent}/{retryMax}";
        if (!string.IsNullOrWhiteSpace(filePath)) content += $" | file:{Clean(filePath)}";
        return content + $" | error:{error}";
    }

    /// <summary>
    /// A decision that starts with the approved-plan marker carries the approved steps, one numbered
    /// line each. Returns the steps without numbering and the plan re-numbered from 1.
    /// </summary>
    public static bool TryParseApprovedPlanDecision(string? decision, out string normalizedPlan, out List<string> steps)
    {
        normalizedPlan = "";
        steps = new List<string>();
        var text = decision?.Trim() ?? "";
        if (!text.StartsWith(ApprovedPlanStepsMarker, StringComparison.Ordinal)) return false;

        foreach (var line in text[ApprovedPlanStepsMarker.Length..].Split('\n'))
        {
            var step = Regex.Replace(line.Trim(), @"^(\d+[.)]|[-*•])\s*", "").Trim();
            if (step.Length > 0) steps.Add(step);
        }
        if (steps.Count == 0) return false;
        normalizedPlan = string.Join("\n", steps.Select((s, i) => $"{i + 1}. {s}"));
        return true;
    }

    /// <summary>An approved-plan decision with steps becomes a plain approval of that plan and those steps.</summary>
    private static void ApplyApprovedPlanDecision(ref string decision, ref string planText, ref List<string> planSteps)
    {
        if (!TryParseApprovedPlanDecision(decision, out var approvedPlan, out var approvedSteps)) return;
        planText = approvedPlan;
        planSteps = approvedSteps;
        decision = "승인";
    }
}
