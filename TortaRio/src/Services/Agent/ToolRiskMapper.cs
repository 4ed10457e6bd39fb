/*
 * Gives each tool name a risk level, then combines that level with the permission mode to decide
 * whether to ask the user before a run. GetRisk looks the name up in a fixed case-insensitive
 * table. It treats unlisted names that start with mcp__ as Medium and everything else as Low.
 * RequiresConfirmation builds on GetRisk, and GetRiskLabel gives the display text for a level.
 */
namespace TortaRio.Services.Agent;

/// <summary>
/// 도구별 위험도 레벨 매핑.
/// Coworker 권한 모드에서 도구 실행 전 사용자 확인 대상을 결정합니다.
/// </summary>
public static class ToolRiskMapper
{
    /// <summary>도구 이름 → 위험도 레벨 매핑.</summary>
    private static readonly Dictionary<string, ToolRiskLevel> _map = new(StringComparer.OrdinalIgnoreCase)
    {
        // ── 파일 쓰기/실행: 높음 ──
        ["file_write"] = ToolRiskLevel.High,
        ["file_edit"] = ToolRiskLevel.High,
        ["script_create"] = ToolRiskLevel.High,
        ["process_run"] = ToolRiskLevel.High,
        ["git"] = ToolRiskLevel.High,          // clean/stash/commit 등 쓰기 op — 에이전트는 읽기 서브커맨드로 제한 권장
        ["sql"] = ToolRiskLevel.High,
        ["zip"] = ToolRiskLevel.Medium,
        ["http"] = ToolRiskLevel.Medium,
        ["file_manage"] = ToolRiskLevel.High,  // 배치 작업: 파일 삭제/이동/이름변경
        ["build_run"] = ToolRiskLevel.High,
        ["test_loop"] = ToolRiskLevel.Medium,   // 빌드 + 테스트 (파일 쓰기 포함)
        ["lsp"] = ToolRiskLevel.Low,            // 읽기 전용: 정의/참조/타입 조회
        ["delegate"] = ToolRiskLevel.Medium,    // 자식 에이전트가 파일 쓰기를 수행할 수 있음
        ["format_convert"] = ToolRiskLevel.Medium,
        ["template_render"] = ToolRiskLevel.Medium,
        ["batch_run"] = ToolRiskLevel.High,
        ["html_create"] = ToolRiskLevel.Medium,
        ["excel_create"] = ToolRiskLevel.Medium,
        ["docx_create"] = ToolRiskLevel.Medium,
        ["pptx_create"] = ToolRiskLevel.Medium,
        ["csv_create"] = ToolRiskLevel.Medium,
        ["markdown_create"] = ToolRiskLevel.Medium,
        ["chart_create"] = ToolRiskLevel.Medium,
        ["document_assemble"] = ToolRiskLevel.Medium,

        // ── 읽기 전용: 낮음 ──
        ["file_read"] = ToolRiskLevel.Low,
        ["glob"] = ToolRiskLevel.Low,
        ["grep"] = ToolRiskLevel.Low,
        ["date_time"] = ToolRiskLevel.Low,
        ["math"] = ToolRiskLevel.Low,
        ["base64"] = ToolRiskLevel.Low,
        ["hash"] = ToolRiskLevel.Low,
        ["diff"] = ToolRiskLevel.Low,
        ["env_info"] = ToolRiskLevel.Low,
        ["file_info"] = ToolRiskLevel.Low,
        ["multi_read"] = ToolRiskLevel.Low,
        ["code_search"] = ToolRiskLevel.Low,
        ["folder_map"] = ToolRiskLevel.Low,
        ["document_reader"] = ToolRiskLevel.Low,
        ["document_plan"] = ToolRiskLevel.Low,
        ["document_review"] = ToolRiskLevel.Low,
        ["regex"] = ToolRiskLevel.Low,
        ["json"] = ToolRiskLevel.Low,
        ["xml"] = ToolRiskLevel.Low,
        ["encoding"] = ToolRiskLevel.Low,
        ["clipboard"] = ToolRiskLevel.Low,
        ["notify"] = ToolRiskLevel.Low,
        ["user_ask"] = ToolRiskLevel.Low,
        ["memory"] = ToolRiskLevel.Low,
        ["skill_manager"] = ToolRiskLevel.Low,
        ["image_analyze"] = ToolRiskLevel.Low,
        ["text_summarize"] = ToolRiskLevel.Low,
        ["data_pivot"] = ToolRiskLevel.Low,
        ["task_tracker"] = ToolRiskLevel.Low,
        ["suggest_actions"] = ToolRiskLevel.Low,
        ["diff_preview"] = ToolRiskLevel.Low,
        ["checkpoint"] = ToolRiskLevel.Low,
        ["playbook"] = ToolRiskLevel.Low,

        // ── 스니펫 실행: 중간 (OS에서 코드 실행) ──
        ["snippet_runner"] = ToolRiskLevel.Medium,

        // ── URL/앱 열기: 중간 (외부 프로세스 시작) ──
        ["open_external"] = ToolRiskLevel.Medium,
    };

    /// <summary>도구 이름으로 위험도 레벨을 조회합니다.</summary>
    public static ToolRiskLevel GetRisk(string toolName)
    {
        // MCP 도구는 중간 위험으로 처리 (외부 서버 연결)
        if (_map.TryGetValue(toolName, out var risk))
            return risk;
        // Only reached for names that are not in the table, so a listed name keeps its table level
        // even if it has this prefix.
        if (toolName.StartsWith("mcp__", StringComparison.OrdinalIgnoreCase))
            return ToolRiskLevel.Medium;
        // Unknown names default to Low, so a tool missing from the table is never confirmed in the
        // default or acceptEdits modes.
        return ToolRiskLevel.Low;
    }

    /// <summary>위험도 레벨의 표시 레이블.</summary>
    public static string GetRiskLabel(ToolRiskLevel risk) => risk switch
    {
        ToolRiskLevel.High => "⚠ 높음",
        ToolRiskLevel.Medium => "• 보통",
        _ => "· 낮음",
    };

    /// <summary>주어진 도구가 현재 권한 모드에서 확인이 필요한지 판단합니다.</summary>
    public static bool RequiresConfirmation(string toolName, string permissionMode)
    {
        // The level is computed once and then judged by mode. Mode strings must match exactly,
        // including case.
        var risk = GetRisk(toolName);
        // With bypassPermissions nothing prompts. file_write under acceptEdits is High but exempt,
        // so it doesn't prompt, while process_run under acceptEdits does. zip is Medium, so it
        // prompts in plan but not in the default mode, and any unrecognised mode string falls to
        // the default branch. The plan branch compares the enum's underlying values.
        return permissionMode switch
        {
            // 모두 허용: 확인 불필요
            "bypassPermissions" => false,
            // 편집 자동 승인: 파일 쓰기/편집을 제외한 높은 위험 도구만 확인
            "acceptEdits" => risk == ToolRiskLevel.High
                && toolName is not "file_write" and not "file_edit",
            // 계획만 세움: 중간 이상 위험 도구 확인
            "plan" => risk >= ToolRiskLevel.Medium,
            // 매번 확인: 높은 위험만
            _ => risk == ToolRiskLevel.High,
        };
    }
}
