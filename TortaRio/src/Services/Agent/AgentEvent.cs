/*
 * Carries one progress report from the agent loop to the interface. Only the fields relevant to
 * its Type are filled: step fields for task breakdowns, timing and token counts for tool runs, and
 * FilePath for writes. All fields are init-only, so an event is fixed once created.
 */
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>Agent 실행 과정에서 UI에 보고할 이벤트.</summary>
public class AgentEvent
{
    public AgentEventType Type { get; init; }
    public string ToolName { get; init; } = "";
    public string Summary { get; init; } = "";
    public bool Success { get; init; } = true;
    /// <summary>
    /// Local wall-clock time, captured when the object is created rather than when the event
    /// happened.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;

    /// <summary>파일 쓰기 이벤트 시 생성/수정된 파일 경로.</summary>
    public string? FilePath { get; init; }

    /// <summary>TaskBreakdown 시 Step 현재 인덱스 (1-based).</summary>
    public int StepCurrent { get; init; }

    /// <summary>TaskBreakdown 시 전체 Step 수.</summary>
    public int StepTotal { get; init; }

    /// <summary>TaskBreakdown 시 Step 제목 목록.</summary>
    public List<string>? Steps { get; init; }

    /// <summary>ToolStarted/ToolCompleted: 도구 실행 소요 시간 (밀리초).</summary>
    public long ElapsedMs { get; init; }

    /// <summary>ToolCompleted: 토큰 사용량 (누적).</summary>
    public int InputTokens { get; init; }
    /// <summary>
    /// Like InputTokens, this is a running total, not a per-call count.
    /// </summary>
    public int OutputTokens { get; init; }

    /// <summary>ToolStarted: 도구 입력 인수 요약.</summary>
    public string? ToolInput { get; init; }
    /// <summary>에이전트 루프 iteration 번호.</summary>
    public int Iteration { get; init; }
}
