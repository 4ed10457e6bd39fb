namespace TortaRio.Services.Agent;

/// <summary>
/// 도구 결과 카드의 표시 정보 (ToolResultPresentationCatalog가 채움).
/// StatusKind는 상태 태그, NeedsAttention이면 기본으로 펼쳐 보입니다.
/// </summary>
internal sealed record ToolResultPresentation(
    string Kind,
    string Icon,
    string Label,
    string Description,
    string ActionHint,
    string BackgroundHex,
    string ForegroundHex,
    string StatusKind,
    bool NeedsAttention);

/// <summary>CoordinatorPlan 하위 작업의 진행 상태.</summary>
public enum SubTaskStatus
{
    Pending,
    Running,
    Completed,
    Failed,
}

/// <summary>에이전트 타입별 학습 메모리 저장소 계약 (AgentTypeMemoryRepository).</summary>
public interface IAgentMemoryRepository
{
    Task<string?> LoadMemoryAsync(string agentType);
    Task SaveMemoryAsync(string agentType, string content);
    Task AppendLearnAsync(string agentType, string learning);
    IReadOnlyList<string> GetAgentTypes();
    void DeleteMemory(string agentType);
}

/// <summary>문서 디자인 무드 (TemplateService.AvailableMoods, 커스텀 무드).</summary>
public record TemplateMood(string Key, string Label, string Icon, string Description);

/// <summary>도구가 이 호출에서 function calling을 받아들이지 않음 (400 응답). 호출부는 일반 응답으로 폴백합니다.</summary>
public class ToolCallNotSupportedException : Exception
{
    public ToolCallNotSupportedException(string message) : base(message) { }
}
