/*
 * Holds a plan of subtasks read from JSON: each subtask names an agent type, a description and the
 * Ids of tasks it waits for. When the JSON omits an id, the first six hex characters of a new GUID
 * are used, and Dependencies entries must match those Ids.
 */
using System.Text.Json.Serialization;

namespace TortaRio.Services.Agent;

/// <summary>
/// Cowork/Code 코디네이터 모드의 작업 계획.
/// LLM이 사용자 요청을 분석하여 DAG(의존성 그래프) 형태로 서브태스크를 정의합니다.
/// </summary>
public class CoordinatorPlan
{
    /// <summary>원본 사용자 요청.</summary>
    [JsonPropertyName("original_request")]
    public string OriginalRequest { get; init; } = "";

    /// <summary>서브태스크 목록.</summary>
    [JsonPropertyName("tasks")]
    public List<CoordinatorSubTask> Tasks { get; init; } = new();
}

/// <summary>
/// 코디네이터 계획의 개별 서브태스크.
/// 의존성이 같은 태스크들은 병렬 실행됩니다.
/// </summary>
public class CoordinatorSubTask
{
    /// <summary>고유 ID (LLM이 의존성 참조 시 사용).</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..6];

    /// <summary>에이전트 유형 (agent_type 프리셋 이름).</summary>
    [JsonPropertyName("agent_type")]
    public string AgentType { get; set; } = "implementer";

    /// <summary>이 서브태스크에서 수행할 작업 설명.</summary>
    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    /// <summary>이 태스크가 의존하는 선행 태스크 ID 목록. 비어있으면 즉시 실행 가능.</summary>
    [JsonPropertyName("dependencies")]
    public List<string> Dependencies { get; set; } = new();

    // ── 런타임 상태 (직렬화 제외) ──
    [JsonIgnore] public SubTaskStatus Status { get; set; } = SubTaskStatus.Pending;
    /// <summary>
    /// Result and Error are filled while running and, like Status, are skipped by the JSON
    /// serializer, so a plan parsed from JSON always starts with them null and Status Pending.
    /// </summary>
    [JsonIgnore] public string? Result { get; set; }
    [JsonIgnore] public string? Error { get; set; }
}
