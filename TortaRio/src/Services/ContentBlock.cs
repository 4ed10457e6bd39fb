using System.Text.Json;
using TortaRio.Services.Agent;

namespace TortaRio.Services;

/// <summary>Claude API 응답의 콘텐츠 블록 (text 또는 tool_use).</summary>
public class ContentBlock
{
    // 기본 필드
    public string Type { get; init; } = "text";
    public string Text { get; init; } = "";
    public string ToolName { get; init; } = "";
    public string ToolId { get; init; } = "";

    /// <summary>네이티브 Claude tool_use 입력 파라미터 (type=tool_use일 때 존재).</summary>
    public JsonElement? ToolInput { get; init; }

    /// <summary>
    /// 네이티브 tool_use → 내부 툴 이름 변환 결과. AgentLoop에서 실행 시 설정.
    /// </summary>
    public string? ResolvedToolName { get; set; }

    /// <summary>
    /// 다음 턴의 도구 실행을 현재 턴에서 선행 시작한 작업.
    /// 동일 라운드의 read-only 도구를 조기에 시작하고, 다음 턴에서 결과를 재사용합니다.
    /// </summary>
    public Task<ToolPrefetchResult>? PrefetchedExecutionTask { get; set; }
}

public sealed record ToolPrefetchResult(
    ToolResult Result,
    long ElapsedMilliseconds,
    string? ResolvedToolName = null);
