/*
 * The extended skill frontmatter fields (context, model, user-invocable, paths) that
 * SkillServiceExtensions parses, and the store it keeps them in, keyed by skill id.
 */
using System.Collections.Concurrent;

namespace TortaRio.Services.Agent;

/// <summary>스킬 실행 컨텍스트: 현재 대화 안(Inline) 또는 분리된 서브 에이전트(Fork).</summary>
public enum SkillContextMode
{
    Inline,
    Fork,
}

/// <summary>SkillDefinition에 없는 확장 frontmatter 값.</summary>
public class SkillExtData
{
    public SkillContextMode ContextMode { get; set; } = SkillContextMode.Inline;
    public string? ModelOverride { get; set; }
    public bool UserInvocable { get; set; } = true;
    public List<string> PathPatterns { get; set; } = new();
}

/// <summary>스킬 id별 확장 데이터 저장소.</summary>
public static class SkillExtensionStore
{
    private static readonly ConcurrentDictionary<string, SkillExtData> _data = new(StringComparer.OrdinalIgnoreCase);

    public static void Clear() => _data.Clear();
    public static void Set(string skillId, SkillExtData data) => _data[skillId] = data;
    public static SkillExtData? Get(string skillId) => _data.TryGetValue(skillId, out var d) ? d : null;
}
