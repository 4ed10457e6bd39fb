/*
 * Holds custom sub-agent definitions keyed by name without regard to case, so "Reviewer" and
 * "reviewer" are the same entry. The SDK server fills it during Initialize and reports the stored
 * names back to the host.
 */
namespace TortaRio.Services.Agent.Sdk;

/// <summary>
/// 에이전트 타입 레지스트리. SDK 초기화 시 커스텀 에이전트를 등록합니다.
/// Claude Agent SDK의 OPTIONS.agents 패턴을 참조합니다.
/// </summary>
public class AgentTypeRegistry
{
    private readonly Dictionary<string, CustomAgentDefinition> _agents = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>에이전트를 등록합니다.</summary>
    public void Register(CustomAgentDefinition agent)
    {
        // Null, empty or whitespace names throw ArgumentException; when this happens during
        // Initialize, the whole request fails.
        if (string.IsNullOrWhiteSpace(agent.Name))
            throw new ArgumentException("에이전트 이름은 필수입니다.");
        // A later definition with the same name replaces the earlier one.
        _agents[agent.Name] = agent;
    }

    /// <summary>이름으로 에이전트를 검색합니다.</summary>
    public CustomAgentDefinition? Get(string name)
        => _agents.TryGetValue(name, out var a) ? a : null;

    /// <summary>에이전트 존재 여부.</summary>
    public bool Contains(string name) => _agents.ContainsKey(name);

    /// <summary>등록된 모든 에이전트.</summary>
    public IReadOnlyCollection<CustomAgentDefinition> ListAll() => _agents.Values;

    /// <summary>에이전트를 제거합니다.</summary>
    public bool Remove(string name) => _agents.Remove(name);

    /// <summary>등록된 에이전트 수.</summary>
    public int Count => _agents.Count;

    /// <summary>모든 에이전트를 초기화합니다.</summary>
    public void Clear() => _agents.Clear();
}
