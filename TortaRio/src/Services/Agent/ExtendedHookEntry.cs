using System.Text.Json.Serialization;

namespace TortaRio.Services.Agent;

/// <summary>
/// 확장 훅 항목. 기존 HookEntry를 확장하여
/// HTTP/Prompt/Agent 모드와 고급 설정을 지원합니다.
/// </summary>
public class ExtendedHookEntry
{
    /// <summary>훅 이름 (로깅/디버깅 식별자).</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>발동 이벤트 종류.</summary>
    [JsonPropertyName("event")]
    public HookEventKind Event { get; set; } = HookEventKind.PostToolUse;

    /// <summary>매칭 패턴 (도구명 정규식). null이면 모든 도구에 매칭.</summary>
    [JsonPropertyName("matcher")]
    public string? Matcher { get; set; }

    /// <summary>실행 모드.</summary>
    [JsonPropertyName("mode")]
    public HookExecutionMode Mode { get; set; } = HookExecutionMode.Command;

    // ─── Command 모드 ────────────────────────────────────────────────────

    /// <summary>실행할 스크립트 경로.</summary>
    [JsonPropertyName("script_path")]
    public string? ScriptPath { get; set; }

    /// <summary>스크립트 인수 템플릿.</summary>
    [JsonPropertyName("arguments")]
    public string? Arguments { get; set; }

    // ─── HTTP 모드 ──────────────────────────────────────────────────────

    /// <summary>HTTP 요청을 보낼 URL.</summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    /// <summary>HTTP 요청 추가 헤더.</summary>
    [JsonPropertyName("headers")]
    public Dictionary<string, string> Headers { get; set; } = new();

    // ─── Prompt 모드 ────────────────────────────────────────────────────

    /// <summary>AI에 보낼 검증 요청 프롬프트.</summary>
    [JsonPropertyName("prompt")]
    public string? Prompt { get; set; }

    /// <summary>Prompt 모드에서 사용할 AI 모델.</summary>
    [JsonPropertyName("model")]
    public string? Model { get; set; }

    // ─── 공통 설정 ──────────────────────────────────────────────────────

    /// <summary>활성화 여부.</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 1회 실행 모드. true이면 첫 실행 후 자동으로 비활성화됩니다.
    /// </summary>
    [JsonPropertyName("once")]
    public bool Once { get; set; } = false;

    /// <summary>
    /// 비동기 실행. true이면 백그라운드에서 실행하고 결과를 기다리지 않습니다.
    /// PostToolUse에서 AI 응답 지연 없이 실행할 때 사용합니다.
    /// </summary>
    [JsonPropertyName("async")]
    public bool IsAsync { get; set; } = false;

    /// <summary>
    /// 비동기 재실행. true이면 종료 코드 2를 반환할 때 AI를 재깨움합니다.
    /// (Claude Code asyncRewake 호환)
    /// </summary>
    [JsonPropertyName("async_rewake")]
    public bool AsyncRewake { get; set; } = false;

    /// <summary>타임아웃 (초). 기본 30초.</summary>
    [JsonPropertyName("timeout_seconds")]
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// 조건부 활성화 표현식.
    /// 런타임 컨텍스트에서 평가됩니다.
    /// 예: "tool_name == 'file_write' and file_extension == '.cs'"
    /// </summary>
    [JsonPropertyName("condition")]
    public string? Condition { get; set; }

    /// <summary>
    /// 상태 표시줄 메시지.
    /// 훅 실행 중 UI에 표시됩니다.
    /// 예: "Validating file write..."
    /// </summary>
    [JsonPropertyName("status_message")]
    public string? StatusMessage { get; set; }

    /// <summary>
    /// 파일 변경 감시 경로 (FileChanged 이벤트 전용).
    /// 지정된 파일 또는 디렉토리의 변경 시 훅 실행.
    /// 예: ["src/config.json", "src/.env"]
    /// </summary>
    [JsonPropertyName("watch_paths")]
    public List<string> WatchPaths { get; set; } = new();
}
