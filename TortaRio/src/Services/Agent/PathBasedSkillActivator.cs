/*
 * Picks the skills whose path patterns match a file and turns their system prompts into one text
 * block. GetActiveSkillsForFile filters with GlobMatcher, and BuildSkillContextInjection puts the
 * result under a heading with one subheading per skill label.
 */
using System.Text;

namespace TortaRio.Services.Agent;

/// <summary>
/// PathPatterns 기능으로 파일 경로에 따라 스킬 자동 활성화 판단.
/// </summary>
public class PathBasedSkillActivator
{
    /// <summary>
    /// 현재 파일 경로에 매칭되는 스킬 목록 반환.
    /// </summary>
    public IReadOnlyList<SkillDefinition> GetActiveSkillsForFile(
        IReadOnlyList<SkillDefinition> allSkills,
        string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return Array.Empty<SkillDefinition>();

        // A skill with no patterns is never selected here, unlike a rule without paths. One
        // matching pattern is enough.
        return allSkills.Where(s =>
            s.GetPathPatterns().Count > 0 &&
            s.GetPathPatterns().Any(p => GlobMatcher.IsMatch(filePath, p)))
            .ToList();
    }

    /// <summary>
    /// 매칭된 스킬의 systemPrompt를 시스템 프롬프트 상단에 주입할 텍스트 생성.
    /// </summary>
    public string BuildSkillContextInjection(IReadOnlyList<SkillDefinition> skills)
    {
        // With no skills there is no text at all, not even the heading.
        if (skills.Count == 0) return string.Empty;

        var sb = new StringBuilder();
        sb.AppendLine("## 현재 파일에 자동 적용된 스킬");
        foreach (var skill in skills)
        {
            sb.AppendLine($"### {skill.Label}");
            sb.AppendLine(skill.SystemPrompt);
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
