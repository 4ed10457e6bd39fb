namespace TortaRio.Services.Agent;

/// <summary>
/// 에이전트 루프 이벤트 — UI에서 실시간 관찰할 수 있는 단계별 이벤트.
/// </summary>
public class AgentEvent
{
    public AgentEventType Type { get; init; }
    public string ToolName { get; init; } = "";
    public string Summary { get; init; } = "";
    public bool Success { get; init; } = true;
    public string? FilePath { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.Now;

    // ── StepCompleted 전용 필드 ──
    /// <summary>완료된 스텝 번호 (1-based).</summary>
    public int StepCurrent { get; init; }
    /// <summary>전체 스텝 수.</summary>
    public int StepTotal { get; init; }
    /// <summary>전체 스텝 목록 (AI가 전달한 steps 배열).</summary>
    public List<string>? Steps { get; init; }
    /// <summary>Task 시작 이후 경과 시간 (ms).</summary>
    public long ElapsedMs { get; init; }
    /// <summary>누적 입력 토큰 수.</summary>
    public int InputTokens { get; init; }
    /// <summary>누적 출력 토큰 수.</summary>
    public int OutputTokens { get; init; }

    /// <summary>도구 호출 입력 JSON — thinking 카드 표시용.</summary>
    public string? ToolInput { get; init; }
    /// <summary>현재 루프 반복 번호 (1-based) — Thinking 이벤트에서 사용.</summary>
    public int Iteration { get; init; }
    /// <summary>이벤트가 속한 실행(run)의 ID.</summary>
    public string RunId { get; init; } = "";
}

public enum AgentEventType
{
    /// <summary>LLM 호출 시작.</summary>
    Thinking,
    /// <summary>도구 실행 시작.</summary>
    ToolCall,
    /// <summary>도구 실행 완료.</summary>
    ToolResult,
    /// <summary>파일 생성됨 — ClawWork식 실시간 파일 카드 표시용.</summary>
    FileCreated,
    /// <summary>LLM 텍스트 응답.</summary>
    TextResponse,
    /// <summary>Task 완료.</summary>
    Completed,
    /// <summary>에러 발생.</summary>
    Error,
    /// <summary>Dev 모드 — 각 단계 완료 후 사용자 결정 요청.</summary>
    AwaitingDecision,
    /// <summary>Cowork/Code 스텝 자동 전환 — STEP CurrentStep/TotalSteps.</summary>
    StepCompleted,
    /// <summary>사용자 응답 대기 — 은은한 배경 애니메이션 활성화.</summary>
    WaitingForUser,
    Planning,
    StepStart,
    StepDone,
    SkillCall,
    Decision,
    PermissionRequest,
    PermissionGranted,
    PermissionDenied,
    HookResult,
    Paused,
    Resumed,
    StopRequested,
    Running,
    /// <summary>루프 종료 (Completed와 같은 값).</summary>
    Complete = Completed,
}
