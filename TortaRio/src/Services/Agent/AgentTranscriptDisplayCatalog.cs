/*
 * Maps raw agent tool names and agent events to the short Korean labels, titles and descriptions
 * that a transcript view shows. GetDisplayName, GetEventBadgeLabel and GetTaskCategoryLabel turn a
 * name or kind into a single label. ResolveRowPresentation picks a row kind, badge, title,
 * description, key string and collapse flags for one event by checking a fixed order of special
 * tool names and event types. It relies on the private helpers for titles, activity groups and
 * descriptions. Summaries from events are trimmed, and BuildEventSummary also filters them through
 * StripNonBmpCharacters.
 */
using System;
using System.Text;

namespace TortaRio.Services.Agent;

internal static class AgentTranscriptDisplayCatalog
{
    /// <summary>
    /// Returns a readable name for a raw tool name, or a slash-command style name when slashPrefix
    /// is true. Lookup is case-insensitive because matching uses the trimmed, lower-cased name,
    /// while an unknown name keeps its original case with underscores turned into spaces, so
    /// "Deploy_App" gives "Deploy App". With slashPrefix the looked-up display text is ignored: a
    /// name already starting with '/' is returned trimmed, otherwise the lower-cased name is turned
    /// into a slug, so "Deploy_App" and "file_read" give "/deploy-app" and "/file-read".
    /// </summary>
    public static string GetDisplayName(string? rawName, bool slashPrefix = false)
    {
        if (string.IsNullOrWhiteSpace(rawName))
            return slashPrefix ? "/skill" : "도구";

        var trimmed = rawName.Trim();
        var lower = trimmed.ToLowerInvariant();
        var display = lower switch
        {
            "file_read" => "파일 읽기",
            "file_write" => "파일 쓰기",
            "file_edit" => "파일 수정",
            "file_watch" => "파일 감시",
            "file_info" => "파일 정보",
            "file_manage" => "파일 관리",
            "glob" => "파일 찾기",
            "grep" => "내용 검색",
            "folder_map" => "폴더 구조",
            "multi_read" => "다중 파일 읽기",
            "document_read" or "document_reader" => "문서 읽기",
            "document_plan" or "document_planner" => "문서 계획",
            "document_assemble" or "document_assembler" => "문서 조합",
            "document_review" => "문서 검토",
            "format_convert" => "형식 변환",
            "template_render" => "템플릿 렌더",
            "html_create" => "HTML 생성",
            "docx_create" => "Word 생성",
            "md_create" or "markdown_create" => "Markdown 생성",
            "xlsx_create" or "excel_create" => "Excel 생성",
            "csv_create" => "CSV 생성",
            "pptx_create" => "PowerPoint 생성",
            "build_run" => "빌드/실행",
            "test_loop" => "테스트 루프",
            "dev_env_detect" => "개발 환경 감지",
            "git_tool" => "Git",
            "diff_tool" => "Diff",
            "diff_preview" => "Diff 미리보기",
            "process" => "명령 실행",
            "bash" => "Bash",
            "powershell" => "PowerShell",
            "web_fetch" => "웹 요청",
            "http" => "HTTP 요청",
            "user_ask" => "질문 요청",
            "suggest_actions" => "다음 작업 제안",
            "task_create" => "작업 생성",
            "task_update" => "작업 갱신",
            "task_list" => "작업 목록",
            "task_get" => "작업 조회",
            "task_stop" => "작업 중지",
            "task_output" => "작업 출력",
            "spawn_agent" => "서브에이전트",
            "wait_agents" => "에이전트 대기",
            _ => trimmed.Replace('_', ' ').Trim()
        };

        if (!slashPrefix)
            return display;

        // Checked on the trimmed, original-case name, so an existing command such as "/Review" is
        // returned unchanged and not lower-cased.
        if (trimmed.StartsWith('/'))
            return trimmed;

        return "/" + lower.Replace('_', '-').Replace(' ', '-');
    }

    /// <summary>
    /// SkillCall is checked before the switch so a skill event gets the skill badge whatever its
    /// ToolName is. Permission events share one badge, and every other type is labelled by the
    /// category of its tool.
    /// </summary>
    public static string GetEventBadgeLabel(AgentEvent evt)
    {
        if (evt.Type == AgentEventType.SkillCall)
            return "스킬";

        return evt.Type switch
        {
            AgentEventType.PermissionRequest or AgentEventType.PermissionGranted or AgentEventType.PermissionDenied => "권한",
            _ => GetToolCategoryLabel(evt.ToolName)
        };
    }

    /// <summary>
    /// The kind is compared case-insensitively, and only the "tool" kind looks at title, which is
    /// treated as a raw tool name. Any unmatched kind, including an empty one, gets the generic
    /// task label.
    /// </summary>
    public static string GetTaskCategoryLabel(string kind, string title)
    {
        if (string.Equals(kind, "permission", StringComparison.OrdinalIgnoreCase))
            return "권한";
        if (string.Equals(kind, "queue", StringComparison.OrdinalIgnoreCase))
            return "대기열";
        if (string.Equals(kind, "hook", StringComparison.OrdinalIgnoreCase))
            return "훅";
        if (string.Equals(kind, "subagent", StringComparison.OrdinalIgnoreCase))
            return "에이전트";
        if (string.Equals(kind, "tool", StringComparison.OrdinalIgnoreCase))
            return GetToolCategoryLabel(title);

        return "작업";
    }

    /// <summary>
    /// A non-blank summary wins and is returned after emoji and symbol filtering. If the summary
    /// held only such characters, the result can be empty and is still returned. Without a summary,
    /// a fixed sentence is built from displayName and the event type, and a ToolResult uses Success
    /// to choose between the completed and failed wording. Types outside the switch return the
    /// summary, which is empty at that point.
    /// </summary>
    public static string BuildEventSummary(AgentEvent evt, string displayName)
    {
        var summary = (evt.Summary ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(summary))
            return StripNonBmpCharacters(summary);

        return evt.Type switch
        {
            AgentEventType.ToolCall => $"{displayName} 실행 준비",
            AgentEventType.ToolResult => evt.Success ? $"{displayName} 실행 완료" : $"{displayName} 실행 실패",
            AgentEventType.SkillCall => $"{displayName} 실행",
            AgentEventType.PermissionRequest => $"{displayName} 실행 전에 권한 확인이 필요합니다.",
            AgentEventType.PermissionGranted => $"{displayName} 실행 권한을 확인했습니다.",
            AgentEventType.PermissionDenied => $"{displayName} 실행 권한이 거부되었습니다.",
            AgentEventType.Complete => "에이전트 작업이 완료되었습니다.",
            AgentEventType.Error => "에이전트 실행 중 오류가 발생했습니다.",
            _ => summary
        };
    }

    /// <summary>
    /// Builds the presentation for one transcript row. The checks run in a fixed order and the
    /// first match returns, so reordering them changes which row kind an event gets. Every branch
    /// reuses the trimmed summary as the description when it is not blank and otherwise falls back
    /// to a fixed sentence. The fifth argument is a key string such as "activity:read" or
    /// "status:error" that is built from the matched case.
    /// </summary>
    public static AgentTranscriptRowPresentation ResolveRowPresentation(
        AgentEvent evt,
        string itemDisplayName,
        string transcriptBadgeLabel)
    {
        var summary = (evt.Summary ?? string.Empty).Trim();
        // Lower-cased once here so every exact comparison and Contains check in the helpers below
        // can be case-sensitive.
        var toolName = (evt.ToolName ?? string.Empty).Trim().ToLowerInvariant();
        // Both catalogs are consulted before any branch is chosen, so they run even for events
        // that an earlier branch returns for. Only PermissionRequest and PermissionGranted get a
        // permission presentation. A PermissionDenied event matches none of the specific branches
        // and ends in the final status row with the key "status:PermissionDenied".
        var resultPresentation = evt.Type == AgentEventType.ToolResult
            ? ToolResultPresentationCatalog.Resolve(evt, transcriptBadgeLabel)
            : null;
        var permissionPresentation = evt.Type switch
        {
            AgentEventType.PermissionRequest => PermissionRequestPresentationCatalog.Resolve(evt.ToolName, pending: true),
            AgentEventType.PermissionGranted => PermissionRequestPresentationCatalog.Resolve(evt.ToolName, pending: false),
            _ => null
        };

        // These two tool-name checks come before every event-type check, so an event of any type
        // whose tool is "agent_wait" or "context_compaction" becomes a waiting or compaction row.
        if (string.Equals(toolName, "agent_wait", StringComparison.OrdinalIgnoreCase))
        {
            return new AgentTranscriptRowPresentation(
                TranscriptRowKind.Waiting,
                "대기",
                "처리 중...",
                string.IsNullOrWhiteSpace(summary) ? "작업을 계속 진행하기 위한 응답을 기다리는 중입니다." : summary,
                "waiting:agent",
                IsCollapsible: true,
                IsExpandedByDefault: true);
        }

        if (string.Equals(toolName, "context_compaction", StringComparison.OrdinalIgnoreCase))
        {
            return new AgentTranscriptRowPresentation(
                TranscriptRowKind.CompactBoundary,
                "압축",
                "컨텍스트 압축 중...",
                string.IsNullOrWhiteSpace(summary) ? "긴 대화를 계속 진행하기 위해 컨텍스트를 정리하고 있습니다." : summary,
                "compact:context",
                IsCollapsible: true,
                IsExpandedByDefault: true);
        }

        if (evt.Type == AgentEventType.Planning)
        {
            // A null or empty Steps list counts as zero steps, which selects the title without a
            // count. Three steps give a title with the number 3 in it.
            var stepCount = evt.Steps is { Count: > 0 } ? evt.Steps.Count : 0;
            var title = stepCount > 0 ? $"계획 {stepCount}단계 정리" : "작업 계획 정리 중";
            return new AgentTranscriptRowPresentation(
                TranscriptRowKind.Thinking,
                "계획",
                title,
                string.IsNullOrWhiteSpace(summary) ? "실행 순서와 필요한 도구를 정리하고 있습니다." : summary,
                "planning",
                IsCollapsible: true,
                IsExpandedByDefault: false);
        }

        if (evt.Type == AgentEventType.Decision)
        {
            return new AgentTranscriptRowPresentation(
                TranscriptRowKind.PlanApproval,
                "확인",
                "계획 확인 필요",
                string.IsNullOrWhiteSpace(summary) ? "사용자 확인이 필요한 계획 단계입니다." : summary,
                "plan:approval",
                IsCollapsible: false,
                IsExpandedByDefault: true);
        }

        if (evt.Type is AgentEventType.StepStart or AgentEventType.StepDone)
        {
            // Uses the "current/total" form only when StepTotal is positive. For example,
            // StepCurrent 2, StepTotal 5 and StepStart give "2/5 단계 진행" and the key
            // "step:2:5:StepStart". Because the key includes the type, the start and done rows of
            // the same step get different keys.
            var stepTitle = evt.StepTotal > 0
                ? evt.Type == AgentEventType.StepStart
                    ? $"{evt.StepCurrent}/{evt.StepTotal} 단계 진행"
                    : $"{evt.StepCurrent}/{evt.StepTotal} 단계 완료"
                : evt.Type == AgentEventType.StepStart ? "단계 진행" : "단계 완료";
            return new AgentTranscriptRowPresentation(
                TranscriptRowKind.ToolActivity,
                "단계",
                stepTitle,
                string.IsNullOrWhiteSpace(summary) ? stepTitle : summary,
                $"step:{evt.StepCurrent}:{evt.StepTotal}:{evt.Type}",
                IsCollapsible: false,
                IsExpandedByDefault: false);
        }

        if (evt.Type == AgentEventType.Thinking)
        {
            var thinkingTitle = ResolveThinkingTitle(summary, toolName);
            return new AgentTranscriptRowPresentation(
                TranscriptRowKind.Thinking,
                "생각",
                thinkingTitle,
                string.IsNullOrWhiteSpace(summary) ? thinkingTitle : summary,
                "thinking:" + ResolveActivityGroup(toolName, summary),
                IsCollapsible: true,
                IsExpandedByDefault: false);
        }

        // Tool and skill calls share one layout and differ only in the badge. The group chosen
        // here also sets the default description and the key suffix.
        if (evt.Type is AgentEventType.ToolCall or AgentEventType.SkillCall)
        {
            var activityGroup = ResolveActivityGroup(toolName, summary);
            var title = BuildActivityTitle(toolName, itemDisplayName, summary);
            var desc = BuildActivityDescription(activityGroup, summary);
            return new AgentTranscriptRowPresentation(
                TranscriptRowKind.ToolActivity,
                evt.Type == AgentEventType.SkillCall ? "스킬" : "도구",
                title,
                desc,
                "activity:" + activityGroup,
                IsCollapsible: true,
                IsExpandedByDefault: false);
        }

        if (permissionPresentation != null)
        {
            return new AgentTranscriptRowPresentation(
                TranscriptRowKind.Permission,
                "권한",
                permissionPresentation.Label,
                permissionPresentation.Description,
                "permission:" + permissionPresentation.Kind,
                IsCollapsible: false,
                IsExpandedByDefault: true);
        }

        // A ToolResult reaches this branch only when ToolResultPresentationCatalog.Resolve
        // returned a value. The row starts expanded only when that presentation reports
        // NeedsAttention.
        if (resultPresentation != null)
        {
            var resultGroup = ResolveActivityGroup(toolName, summary);
            return new AgentTranscriptRowPresentation(
                TranscriptRowKind.ToolResult,
                "결과",
                resultPresentation.Label,
                resultPresentation.Description,
                "activity:" + resultGroup,
                IsCollapsible: true,
                IsExpandedByDefault: resultPresentation.NeedsAttention);
        }

        if (evt.Type == AgentEventType.Error)
        {
            return new AgentTranscriptRowPresentation(
                TranscriptRowKind.Status,
                "오류",
                "실행 중 오류 발생",
                string.IsNullOrWhiteSpace(summary) ? "에이전트 실행 중 오류가 발생했습니다." : summary,
                "status:error",
                IsCollapsible: false,
                IsExpandedByDefault: true);
        }

        if (evt.Type == AgentEventType.Complete)
        {
            return new AgentTranscriptRowPresentation(
                TranscriptRowKind.Status,
                "완료",
                "작업 완료",
                string.IsNullOrWhiteSpace(summary) ? "에이전트 작업이 완료되었습니다." : summary,
                "status:complete",
                IsCollapsible: false,
                IsExpandedByDefault: false);
        }

        // Any event that matches nothing above becomes a status row badged with
        // transcriptBadgeLabel. The summary, or that label when the summary is blank, fills both
        // title and description.
        return new AgentTranscriptRowPresentation(
            TranscriptRowKind.Status,
            transcriptBadgeLabel,
            string.IsNullOrWhiteSpace(summary) ? transcriptBadgeLabel : summary,
            string.IsNullOrWhiteSpace(summary) ? transcriptBadgeLabel : summary,
            $"status:{evt.Type}",
            IsCollapsible: false,
            IsExpandedByDefault: false);
    }

    /// <summary>
    /// Summary keywords are checked in this order, so a summary mentioning both "diff" and "retry"
    /// gets the diff title. The document check uses the tool name and applies only when no keyword
    /// matched. The last fallback returns the summary itself as the title.
    /// </summary>
    private static string ResolveThinkingTitle(string summary, string toolName)
    {
        if (summary.Contains("검증", StringComparison.OrdinalIgnoreCase)) return "결과 검증 중...";
        if (summary.Contains("diff", StringComparison.OrdinalIgnoreCase)) return "변경 내용 확인 중...";
        if (summary.Contains("retry", StringComparison.OrdinalIgnoreCase) || summary.Contains("재시도", StringComparison.OrdinalIgnoreCase)) return "재시도 준비 중...";
        if (summary.Contains("fallback", StringComparison.OrdinalIgnoreCase) || summary.Contains("자동 생성", StringComparison.OrdinalIgnoreCase)) return "대체 경로 준비 중...";
        if (toolName.Contains("document")) return "문서 흐름 정리 중...";
        return string.IsNullOrWhiteSpace(summary) ? "분석 중..." : summary;
    }

    /// <summary>
    /// Expects a lower-cased tool name. The exact-match read list is checked first, so
    /// "document_read" lands in "read" and not "document". Later checks use Contains, so
    /// "test_loop" and "build_run" are "execute" and "diff_preview" is "git". The summary is only
    /// checked for the permission keyword after every tool-name test has failed. Names such as
    /// "bash", "powershell" and "md_create" match nothing and end in "general".
    /// </summary>
    private static string ResolveActivityGroup(string toolName, string summary)
    {
        if (toolName is "file_read" or "document_read" or "glob" or "grep" or "folder_map" or "multi_read") return "read";
        if (toolName is "file_edit" or "file_write") return "edit";
        if (toolName.Contains("build") || toolName.Contains("test") || toolName == "process") return "execute";
        if (toolName.Contains("git") || toolName.Contains("diff")) return "git";
        if (toolName.Contains("document") || toolName.Contains("html_create") || toolName.Contains("docx_create") || toolName.Contains("markdown_create")) return "document";
        if (toolName.Contains("web") || toolName.Contains("http")) return "web";
        if (summary.Contains("권한", StringComparison.OrdinalIgnoreCase)) return "permission";
        return "general";
    }

    /// <summary>
    /// Exact names are checked before the substring families, and itemDisplayName is used only when
    /// no family matched. "bash" and "powershell" get the command title here while
    /// ResolveActivityGroup puts them in "general", so their default description is the general
    /// sentence.
    /// </summary>
    private static string BuildActivityTitle(string toolName, string itemDisplayName, string summary)
    {
        if (toolName == "multi_read") return "여러 파일 읽는 중";
        if (toolName is "file_read" or "document_read") return "파일 읽는 중";
        if (toolName == "glob") return "관련 파일 찾는 중";
        if (toolName == "grep") return "코드 검색 중";
        if (toolName == "folder_map") return "구조 확인 중";
        if (toolName == "file_edit") return "파일 수정 중";
        if (toolName == "file_write") return "파일 작성 중";
        if (toolName.Contains("build") || toolName.Contains("test")) return "빌드/테스트 실행 중";
        if (toolName == "process" || toolName == "bash" || toolName == "powershell") return "명령 실행 중";
        if (toolName.Contains("git") || toolName.Contains("diff")) return "Git 작업 중";
        if (toolName.Contains("document") || toolName.Contains("html_create") || toolName.Contains("docx_create")) return "문서 결과 만드는 중";
        if (toolName.Contains("web") || toolName.Contains("http")) return "웹 정보 확인 중";
        if (!string.IsNullOrWhiteSpace(itemDisplayName)) return itemDisplayName + " 실행 중";
        return string.IsNullOrWhiteSpace(summary) ? "도구 실행 중" : summary;
    }

    /// <summary>
    /// A non-blank summary always replaces the group sentence. The group only matters for events
    /// that have no summary.
    /// </summary>
    private static string BuildActivityDescription(string group, string summary)
    {
        if (!string.IsNullOrWhiteSpace(summary)) return summary;
        return group switch
        {
            "read" => "질문과 관련된 파일과 내용만 추려서 확인하고 있습니다.",
            "edit" => "필요한 변경만 적용하고 결과를 다시 확인하고 있습니다.",
            "execute" => "실행 결과와 로그를 확인해 다음 단계를 판단하고 있습니다.",
            "git" => "변경 범위와 저장소 상태를 확인하고 있습니다.",
            "document" => "문서 산출물을 준비하고 있습니다.",
            "web" => "필요한 외부 정보를 확인하고 있습니다.",
            _ => "다음 단계를 진행하기 위한 작업을 실행하고 있습니다."
        };
    }

    /// <summary>
    /// Matches the trimmed, lower-cased name against fixed sets and returns a broader label than
    /// GetDisplayName. Names not listed, such as "md_create", "xlsx_create", "pptx_create" or
    /// "task_create", fall back to the generic tool label.
    /// </summary>
    private static string GetToolCategoryLabel(string? rawName)
    {
        if (string.IsNullOrWhiteSpace(rawName))
            return "도구";

        return rawName.Trim().ToLowerInvariant() switch
        {
            "file_read" or "file_edit" or "file_info" or "file_write" or "folder_map" or "file_watch" or "multi_read" or "glob" or "grep" or "file_manage"
                => "파일",
            "build_run" or "test_loop" or "dev_env_detect"
                => "빌드",
            "diff_tool" or "git_tool" or "diff_preview"
                => "Git",
            "html_create" or "docx_create" or "format_convert" or "document_read" or "document_plan" or "document_reader" or "document_review" or "template_render" or "document_planner" or "document_assemble" or "document_assembler"
                => "문서",
            "user_ask"
                => "질문",
            "suggest_actions"
                => "제안",
            "powershell" or "bash" or "process"
                => "명령",
            "spawn_agent" or "wait_agents"
                => "에이전트",
            "web_fetch" or "http"
                => "웹",
            _ => "도구"
        };
    }

    /// <summary>
    /// Removes characters that often show as emoji. Surrogate pairs, meaning every character above
    /// U+FFFF, are removed, and so are lone surrogates. BMP symbols in U+2600–U+27BF and
    /// U+2B50–U+2B55, and the variation selectors U+FE00–U+FE0F, are removed too. For example,
    /// "Done ✅" loses U+2705 and, after the final Trim, becomes "Done".
    /// </summary>
    public static string StripNonBmpCharacters(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsHighSurrogate(c))
            {
                // Skips the low half along with the high half so the pair is removed as one
                // character. A high surrogate with no low surrogate after it is still dropped.
                if (i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    i++;
                continue;
            }
            if (char.IsLowSurrogate(c)) continue;
            if (c >= '\u2600' && c <= '\u27BF') continue;
            if (c >= '\u2B50' && c <= '\u2B55') continue;
            if (c is >= '\uFE00' and <= '\uFE0F') continue;
            sb.Append(c);
        }

        // Trimmed again because removing a leading or trailing symbol can leave a space at the
        // edge.
        return sb.ToString().Trim();
    }
}
