/*
 * Defines the protocol's wire shapes: request and message type enums, the request and response
 * envelopes, and the payload classes carried inside them. A request holds a type, an id and a raw
 * JSON payload that each handler deserializes into its own payload class. A reply or event holds a
 * type, an optional requestId and an untyped data object. JsonPropertyName attributes fix the
 * field names. With the server's options, enums travel as numbers, so member order is part of the
 * format.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TortaRio.Services.Agent.Sdk;

/// <summary>SDK↔Host 통신 메시지 타입.</summary>
public enum SdkControlRequestType
{
    /// <summary>세션 초기화 (호스트→서버). 첫 번째 메시지로 전송해야 합니다.</summary>
    Initialize,

    /// <summary>사용자 메시지 전송 (호스트→서버).</summary>
    UserMessage,

    /// <summary>모델 변경.</summary>
    SetModel,

    /// <summary>권한 모드 변경.</summary>
    SetPermissionMode,

    /// <summary>SDK 도구 사용 허가 요청 (can_use_tool 콜백).</summary>
    CanUseToolResponse,

    /// <summary>세션 종료 요청.</summary>
    Terminate,

    /// <summary>현재 진행 중인 에이전트 턴 중단.</summary>
    Interrupt,

    /// <summary>컨텍스트 윈도우 사용량 조회.</summary>
    GetContextUsage,
}

/// <summary>SDK 서버→호스트 메시지 타입.</summary>
public enum SdkMessageType
{
    /// <summary>세션 초기화 완료 응답.</summary>
    InitializeResult,

    /// <summary>AI 어시스턴트 텍스트 응답.</summary>
    AssistantMessage,

    /// <summary>SDK 도구 사용 허가 요청 (서버→호스트, can_use_tool).</summary>
    CanUseTool,

    /// <summary>도구 사용 시작 알림.</summary>
    ToolUseStart,

    /// <summary>도구 실행 결과.</summary>
    ToolResult,

    /// <summary>세션 턴 완료.</summary>
    SessionResult,

    /// <summary>오류 발생.</summary>
    Error,

    /// <summary>Hook 이벤트 콜백 요청 (서버→호스트).</summary>
    HookCallback,

    /// <summary>Hook 실행 결과.</summary>
    HookEvent,

    /// <summary>상태 알림 (진행 중 표시용).</summary>
    Notification,
}

/// <summary>SDK 요청 메시지 (호스트→서버).</summary>
public class SdkControlRequest
{
    /// <summary>요청 타입.</summary>
    [JsonPropertyName("type")]
    public SdkControlRequestType Type { get; set; }

    /// <summary>요청 ID (응답 매칭용).</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];

    /// <summary>요청 페이로드.</summary>
    [JsonPropertyName("payload")]
    public JsonElement? Payload { get; set; }
}

/// <summary>SDK 응답/이벤트 메시지 (서버→호스트).</summary>
public class SdkMessage
{
    /// <summary>메시지 타입.</summary>
    [JsonPropertyName("type")]
    public SdkMessageType Type { get; set; }

    /// <summary>대응하는 요청 ID (이벤트는 null).</summary>
    [JsonPropertyName("requestId")]
    public string? RequestId { get; set; }

    /// <summary>메시지 페이로드.</summary>
    [JsonPropertyName("data")]
    public object? Data { get; set; }
}

// ──────────────────────────────────────────────────────
//  SDK 요청 페이로드
// ──────────────────────────────────────────────────────

/// <summary>커스텀 에이전트(Subagent) 정의.
/// SDK에서 프로그래밍 방식으로 에이전트를 정의하여 Task 도구로 호출할 수 있습니다.</summary>
public class CustomAgentDefinition
{
    /// <summary>에이전트 이름 (예: "code-reviewer").</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>에이전트 설명 (Task 도구 프롬프트에 표시).</summary>
    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    /// <summary>에이전트의 시스템 프롬프트.</summary>
    [JsonPropertyName("systemPrompt")]
    public string SystemPrompt { get; set; } = "";

    /// <summary>에이전트에 허용된 도구 목록. null이면 전체 도구 사용.</summary>
    [JsonPropertyName("tools")]
    public List<string>? Tools { get; set; }

    /// <summary>에이전트에서 사용할 모델. null이면 호스트 설정 모델 사용.</summary>
    [JsonPropertyName("model")]
    public string? Model { get; set; }

    /// <summary>쓰기/편집/하네스 도구 차단 여부.</summary>
    [JsonPropertyName("readOnly")]
    public bool? ReadOnly { get; set; }

    /// <summary>최대 턴 수.</summary>
    [JsonPropertyName("maxTurns")]
    public int? MaxTurns { get; set; }

    /// <summary>호출 가능한 다른 에이전트 목록.</summary>
    [JsonPropertyName("allowedAgents")]
    public List<string>? AllowedAgents { get; set; }

    /// <summary>호출 금지된 에이전트 목록.</summary>
    [JsonPropertyName("disallowedAgents")]
    public List<string>? DisallowedAgents { get; set; }
}

/// <summary>세션 초기화 페이로드.</summary>
public class SdkInitializePayload
{
    /// <summary>작업 폴더 경로.</summary>
    [JsonPropertyName("workFolder")]
    public string? WorkFolder { get; set; }

    /// <summary>사용할 모델 ID.</summary>
    [JsonPropertyName("model")]
    public string? Model { get; set; }

    /// <summary>권한 모드 ("auto", "ask", "bypass").</summary>
    [JsonPropertyName("permissionMode")]
    public string? PermissionMode { get; set; }

    /// <summary>시스템 프롬프트 (OPTIONS.systemPrompt 동등).</summary>
    [JsonPropertyName("systemPrompt")]
    public string? SystemPrompt { get; set; }

    /// <summary>커스텀 에이전트 목록 (OPTIONS.agents 동등).</summary>
    [JsonPropertyName("customAgents")]
    public List<CustomAgentDefinition>? CustomAgents { get; set; }

    /// <summary>최대 에이전트 루프 턴 수.</summary>
    [JsonPropertyName("maxTurns")]
    public int? MaxTurns { get; set; }

    /// <summary>비활성화할 도구 목록.</summary>
    [JsonPropertyName("disabledTools")]
    public List<string>? DisabledTools { get; set; }

    /// <summary>Hook 콜백 ID 목록.</summary>
    [JsonPropertyName("hookCallbacks")]
    public List<string>? HookCallbacks { get; set; }
}

/// <summary>사용자 메시지 페이로드.</summary>
public class SdkUserMessagePayload
{
    /// <summary>사용자 입력 텍스트.</summary>
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    /// <summary>첨부 파일 경로 목록.</summary>
    [JsonPropertyName("attachments")]
    public List<string>? Attachments { get; set; }
}

// ──────────────────────────────────────────────────────
//  SDK 응답 페이로드
// ──────────────────────────────────────────────────────

public class SdkToolUseStartData
{
    /// <summary>
    /// Filled from the agent event's tool name; it may be null.
    /// </summary>
    [JsonPropertyName("toolName")]
    public string? ToolName { get; set; }

    /// <summary>
    /// Declared as object, so the serializer writes it using the runtime type of whatever the event
    /// supplied.
    /// </summary>
    [JsonPropertyName("input")]
    public object? Input { get; set; }
}

/// <summary>
/// Built for each ToolResult agent event; output is filled from the event's Summary, not from a
/// separate result field.
/// </summary>
public class SdkToolResultData
{
    [JsonPropertyName("toolName")]
    public string? ToolName { get; set; }

    /// <summary>
    /// Non-nullable, so it is always written, defaulting to false.
    /// </summary>
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("output")]
    public string? Output { get; set; }

    /// <summary>
    /// Written as null when the event has no path, since the server's options do not omit null
    /// values.
    /// </summary>
    [JsonPropertyName("filePath")]
    public string? FilePath { get; set; }

    /// <summary>
    /// Copied from the event's ElapsedMs; it defaults to 0 when the event does not set it.
    /// </summary>
    [JsonPropertyName("elapsedMs")]
    public long ElapsedMs { get; set; }
}

/// <summary>
/// Sent once per completed UserMessage turn, with the same requestId as that request.
/// </summary>
public class SdkSessionResultData
{
    /// <summary>
    /// Holds the string returned by the agent run for the turn.
    /// </summary>
    [JsonPropertyName("response")]
    public string Response { get; set; } = "";

    /// <summary>
    /// Wall-clock time from a stopwatch started just before the agent run and stopped when it
    /// returns.
    /// </summary>
    [JsonPropertyName("durationMs")]
    public long DurationMs { get; set; }

    [JsonPropertyName("toolCallCount")]
    public int ToolCallCount { get; set; }
}

/// <summary>can_use_tool 콜백 요청 (서버→호스트).</summary>
public class SdkCanUseToolData
{
    /// <summary>허가가 필요한 도구 이름.</summary>
    [JsonPropertyName("toolName")]
    public string ToolName { get; set; } = "";

    /// <summary>도구가 접근하려는 파일 경로.</summary>
    [JsonPropertyName("filePath")]
    public string? FilePath { get; set; }

    /// <summary>도구 입력 파라미터.</summary>
    [JsonPropertyName("input")]
    public object? Input { get; set; }
}

/// <summary>Hook 이벤트 콜백 요청 (서버→호스트).</summary>
public class SdkHookCallbackData
{
    /// <summary>Hook 이벤트 종류 (예: "PreToolUse", "PostToolUse").</summary>
    [JsonPropertyName("event")]
    public string Event { get; set; } = "";

    /// <summary>도구 이름.</summary>
    [JsonPropertyName("toolName")]
    public string? ToolName { get; set; }

    /// <summary>도구 입력 파라미터.</summary>
    [JsonPropertyName("input")]
    public object? Input { get; set; }
}

/// <summary>
/// Shared by server replies such as PARSE_ERROR, HANDLER_ERROR, UNKNOWN_REQUEST, NOT_INITIALIZED
/// and EMPTY_MESSAGE, and by agent Error events coded AGENT_ERROR.
/// </summary>
public class SdkErrorData
{
    /// <summary>
    /// One of the fixed uppercase tokens chosen by the server; the host can match on it without
    /// parsing the message.
    /// </summary>
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    /// <summary>
    /// Often an exception's own message text, or the agent event's summary.
    /// </summary>
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}
