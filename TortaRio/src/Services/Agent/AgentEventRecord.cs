using System.Text.Json;
using System.Text.Json.Serialization;

namespace TortaRio.Services.Agent;

/// <summary>단일 이벤트 기록 (영속화 단위)</summary>
public record AgentEventRecord
{
    /// <summary>파일 내 순서 번호 (1부터 시작, 재개 시 이어서 부여)</summary>
    [JsonPropertyName("seq")]
    public long SeqNo { get; init; }

    /// <summary>고유 이벤트 ID (짧은 GUID)</summary>
    [JsonPropertyName("id")]
    public string EventId { get; init; } = Guid.NewGuid().ToString("N")[..12];

    /// <summary>인과 관계 체인용 부모 이벤트 ID</summary>
    [JsonPropertyName("parent_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentEventId { get; init; }

    /// <summary>세션 ID</summary>
    [JsonPropertyName("session_id")]
    public string SessionId { get; init; } = "";

    /// <summary>이벤트 종류</summary>
    [JsonPropertyName("type")]
    public AgentEventLogType Type { get; init; }

    /// <summary>생성 시각 (UTC)</summary>
    [JsonPropertyName("ts")]
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// 문자열화된 페이로드 (타입별 최소 정보를 줄바꿈으로 구분).
    /// 재구성에 필요한 최소한의 데이터만 담습니다.
    /// </summary>
    [JsonPropertyName("payload")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Payload { get; init; }
}
