/*
 * Reads extra YAML frontmatter fields from each skill's file and keeps them in SkillExtensionStore
 * under the skill's Id, without changing SkillDefinition. LoadExtendedFrontmatter must run before
 * GetPathScoped and GetUserInvocable, which only read the store. A file yields data only when it
 * starts with a "---"-delimited block that holds a recognized key.
 */
using System.IO;

namespace TortaRio.Services.Agent;

/// <summary>
/// Claude Code 동등 확장 — 확장 YAML 파서 + 추가 API.
/// 기존 SkillService 프로퍼티에 없는 필드를 별도로 파싱하여 보완합니다.
/// </summary>
public static class SkillServiceExtensions
{
    /// <summary>
    /// 스킬 로드 후 호출 — 확장 YAML 필드를 별도 저장소에 주입합니다.
    /// 기존 SkillDefinition 모델을 변경하지 않고 SkillExtensionStore에 추가 데이터를 보관합니다.
    /// </summary>
    public static void LoadExtendedFrontmatter(IReadOnlyList<SkillDefinition> skills)
    {
        // Clearing first means a reload drops entries for skills that were removed or no longer
        // have extended fields.
        SkillExtensionStore.Clear();
        foreach (var skill in skills)
        {
            // Skills with no file path or a missing file get no store entry, so the two filters
            // treat them as having no extended data.
            if (string.IsNullOrEmpty(skill.FilePath) || !File.Exists(skill.FilePath))
                continue;
            try
            {
                var ext = ParseExtendedFrontmatter(skill.FilePath);
                if (ext != null)
                    SkillExtensionStore.Set(skill.Id, ext);
            }
            catch (Exception)
            {
                // 파싱 실패는 graceful skip
            }
        }
    }

    /// <summary>YAML frontmatter에서 확장 필드를 파싱합니다.</summary>
    private static SkillExtData? ParseExtendedFrontmatter(string filePath)
    {
        var content = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
        if (!content.TrimStart().StartsWith("---"))
            return null;

        var first = content.IndexOf("---", StringComparison.Ordinal);
        // The search starts after the opening marker, so "---\nmodel: x\n---\nbody" gives the
        // frontmatter "model: x".
        var second = content.IndexOf("---", first + 3, StringComparison.Ordinal);
        if (second < 0)
            return null;

        var frontmatter = content[(first + 3)..second].Trim();
        var ext = new SkillExtData();
        bool hasData = false;

        foreach (var line in frontmatter.Split('\n'))
        {
            var colon = line.IndexOf(':');
            // This skips lines with no colon and lines that start with one, such as "- item" list
            // entries, which the second pass handles.
            if (colon <= 0) continue;

            var key = line[..colon].Trim().ToLowerInvariant();
            // The value loses surrounding whitespace and any outer single or double quotes.
            var value = line[(colon + 1)..].Trim().Trim('"', '\'');

            switch (key)
            {
                case "context":
                    if (value.Equals("fork", StringComparison.OrdinalIgnoreCase))
                    {
                        ext.ContextMode = SkillContextMode.Fork;
                        hasData = true;
                    }
                    break;

                case "model":
                    if (!string.IsNullOrEmpty(value))
                    {
                        ext.ModelOverride = value;
                        hasData = true;
                    }
                    break;

                case "user-invocable":
                case "user_invocable":
                    // Any value except "false" (in any case) counts as true. The key counts as
                    // data even when true.
                    ext.UserInvocable = !value.Equals("false", StringComparison.OrdinalIgnoreCase);
                    hasData = true;
                    break;

                case "paths":
                    // 단일 문자열: paths: "src/**/*.ts, docs/**/*.md"
                    if (!string.IsNullOrEmpty(value))
                    {
                        // A single-line value is stored as one pattern and is not split on commas.
                        ext.PathPatterns.Add(value);
                        hasData = true;
                    }
                    break;
            }
        }

        // 다중 줄 paths 목록 파싱 (배열 형식)
        // paths:
        //   - "src/**/*.ts"
        //   - "docs/**/*.md"
        bool inPaths = false;
        foreach (var line in frontmatter.Split('\n'))
        {
            var trimmed = line.Trim();
            // This second pass gathers "- item" lines that follow a "paths:" line and skips
            // patterns already added in the first pass.
            if (trimmed.StartsWith("paths:"))
            {
                inPaths = true;
                continue;
            }
            if (inPaths)
            {
                if (trimmed.StartsWith("-"))
                {
                    var pattern = trimmed.TrimStart('-').Trim().Trim('"', '\'');
                    if (!string.IsNullOrEmpty(pattern) && !ext.PathPatterns.Contains(pattern))
                    {
                        ext.PathPatterns.Add(pattern);
                        hasData = true;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(trimmed) && trimmed.Contains(':'))
                {
                    inPaths = false; // 다음 YAML 키 시작
                }
            }
        }

        // Returning null leaves no store entry when no recognized field was found.
        return hasData ? ext : null;
    }

    /// <summary>경로 조건부 스킬 목록 반환 (paths 패턴이 있는 스킬).</summary>
    public static IReadOnlyList<SkillDefinition> GetPathScoped(
        IReadOnlyList<SkillDefinition> skills)
    {
        return skills.Where(s =>
        {
            var ext = SkillExtensionStore.Get(s.Id);
            return ext != null && ext.PathPatterns.Count > 0;
        }).ToList();
    }

    /// <summary>user-invocable=false 스킬 제외 목록 반환.</summary>
    public static IReadOnlyList<SkillDefinition> GetUserInvocable(
        IReadOnlyList<SkillDefinition> skills)
    {
        return skills.Where(s =>
        {
            var ext = SkillExtensionStore.Get(s.Id);
            // With no store entry, a skill counts as user-invocable, which matches the default.
            return ext == null || ext.UserInvocable;
        }).ToList();
    }
}
