namespace TortaRio.Services.Agent;

/// <summary>
/// 서브에이전트 상태 변경 이벤트 인자.
/// </summary>
public class SubAgentStatusEvent
{
    /// <summary>서브에이전트 ID.</summary>
    public string Id { get; init; } = "";
    /// <summary>작업 설명.</summary>
    public string Task { get; init; } = "";
    /// <summary>현재 실행 상태.</summary>
    public SubAgentRunStatus Status { get; init; }
    /// <summary>완료 시 결과 요약.</summary>
    public string Summary { get; init; } = "";
    /// <summary>실패 시 오류 메시지.</summary>
    public string? Result { get; init; }
    /// <summary>이벤트 발생 시각.</summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;
}
