namespace TortaRio.Services.Agent;

/// <summary>
/// 훅 실행 시 전달되는 런타임 컨텍스트.
/// </summary>
public class HookContext
{
    /// <summary>훅이 발동된 원인 이벤트.</summary>
    public HookEventKind Event { get; init; }

    /// <summary>도구 이름 (OnToolCall/PreToolUse/PostToolUse 이벤트).</summary>
    public string? ToolName { get; init; }

    /// <summary>도구 입력 (JSON 문자열).</summary>
    public string? ToolInput { get; init; }

    /// <summary>도구 실행 결과 (PostToolUse/PostToolUseFailure 이벤트).</summary>
    public string? ToolOutput { get; init; }

    /// <summary>도구 실행 성공 여부 (PostToolUse 이벤트).</summary>
    public bool ToolSuccess { get; init; }

    /// <summary>현재 세션 ID.</summary>
    public string SessionId { get; init; } = "";

    /// <summary>현재 작업 폴더.</summary>
    public string WorkFolder { get; init; } = "";

    /// <summary>사용자 메시지 (UserPromptSubmit 이벤트에서 사용).</summary>
    public string? UserMessage { get; init; }

    /// <summary>변경된 파일 경로 (FileChanged 이벤트에서 사용).</summary>
    public string? ChangedFilePath { get; init; }
}
