/*
 * Loads Markdown rule files from .ax/rules under a project root and picks the ones that apply to a
 * given file. LoadRulesAsync must be awaited first. It splits each *.md into an optional "---"
 * frontmatter block and a body, reads name and paths with a small line parser, and caches the
 * list. The query methods filter that cache with GlobMatcher and treat rules without paths as
 * global. BuildInjection renders the chosen rules as prompt text.
 */
using System.IO;

namespace TortaRio.Services.Agent;

/// <summary>
/// YAML frontmatter 메타데이터를 가진 규칙 파일 파싱 결과.
/// </summary>
public record RuleFrontmatter
{
    public string Name { get; init; } = "";
    public IReadOnlyList<string> Paths { get; init; } = [];
}

/// <summary>
/// 파싱된 규칙 파일.
/// </summary>
public record RuleFile
{
    public string FilePath { get; init; } = "";
    public RuleFrontmatter Frontmatter { get; init; } = new();
    public string Body { get; init; } = "";
}

/// <summary>
/// 경로 기반 조건부 규칙 주입 시스템.
/// .ax/rules/*.md 파일을 읽어 현재 편집 중인 파일에 매칭되는 규칙만 프롬프트에 주입합니다.
/// </summary>
public class PathScopedRuleInjector
{
    private readonly string _rulesDir;
    /// <summary>
    /// This is null until LoadRulesAsync completes, and every query treats null as an empty list.
    /// </summary>
    private List<RuleFile>? _cachedRules;

    public PathScopedRuleInjector(string projectRoot)
    {
        _rulesDir = Path.Combine(projectRoot, ".ax", "rules");
    }

    public async Task LoadRulesAsync()
    {
        if (!Directory.Exists(_rulesDir))
        {
            // A missing rules folder still counts as loaded, with an empty cache instead of null.
            _cachedRules = new List<RuleFile>();
            return;
        }

        var rules = new List<RuleFile>();
        // GetFiles searches only the top level, so rule files in subfolders are not read.
        foreach (var file in Directory.GetFiles(_rulesDir, "*.md"))
        {
            try
            {
                var rule = await ParseRuleFileAsync(file);
                if (rule != null) rules.Add(rule);
            }
            catch (Exception) { /* 개별 파일 파싱 실패 무시 */ }
        }
        // The whole list is replaced, so calling LoadRulesAsync again reloads every file from
        // disk.
        _cachedRules = rules;
    }

    /// <summary>
    /// 현재 편집 중인 파일 경로에 매칭되는 규칙만 필터링.
    /// paths가 비어있으면 → 모든 파일에 적용 (글로벌 규칙).
    /// </summary>
    public IReadOnlyList<RuleFile> GetActiveRulesForFile(string currentFilePath)
    {
        if (_cachedRules == null) return new List<RuleFile>();

        // 경로 정규화 (Unix 슬래시로 통일)
        var normalized = currentFilePath.Replace('\\', '/');

        return _cachedRules.Where(r =>
            r.Frontmatter.Paths.Count == 0 ||  // paths 없으면 모든 파일에 적용
            r.Frontmatter.Paths.Any(p => GlobMatcher.IsMatch(normalized, p)))
            .ToList();
    }

    /// <summary>
    /// paths 없는 글로벌 규칙만 반환 (항상 주입).
    /// </summary>
    public IReadOnlyList<RuleFile> GetGlobalRules()
    {
        return (_cachedRules ?? new List<RuleFile>())
            .Where(r => r.Frontmatter.Paths.Count == 0).ToList();
    }

    /// <summary>활성 규칙을 시스템 프롬프트용 텍스트로 변환.</summary>
    public string BuildInjection(IReadOnlyList<RuleFile> rules)
    {
        if (rules.Count == 0) return string.Empty;

        // The output opens with a heading and a blank line. A rule without a name contributes only
        // its body.
        var sb = new System.Text.StringBuilder("## 프로젝트 규칙\n\n");
        foreach (var rule in rules)
        {
            if (!string.IsNullOrEmpty(rule.Frontmatter.Name))
                sb.AppendLine($"### {rule.Frontmatter.Name}");
            sb.AppendLine(rule.Body);
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns file names, not full paths, of rules whose body is longer than 40000 characters.
    /// Frontmatter does not count toward that length.
    /// </summary>
    public IReadOnlyList<string> GetOversizedRuleFiles()
    {
        return (_cachedRules ?? new List<RuleFile>())
            .Where(r => r.Body.Length > 40000)
            .Select(r => Path.GetFileName(r.FilePath))
            .ToList();
    }

    /// <summary>
    /// 규칙 파일 파싱: YAML frontmatter + body 분리.
    ///
    /// 파일 형식:
    /// ---
    /// name: TypeScript Rules
    /// paths:
    ///   - "src/**/*.ts"
    ///   - "tests/**/*.ts"
    /// ---
    /// 규칙 본문 내용...
    /// </summary>
    private static async Task<RuleFile?> ParseRuleFileAsync(string filePath)
    {
        var content = await File.ReadAllTextAsync(filePath, System.Text.Encoding.UTF8);

        string frontmatterText = "";
        string body = content;

        // Frontmatter is recognised only when the content begins with "---", ignoring leading
        // whitespace. The text between that marker and the next "---" becomes the frontmatter and
        // everything after it the body, both trimmed. For example, "---\nname: A\n---\nBody" gives
        // "name: A" and "Body". Without a closing marker the whole file stays the body.
        if (content.TrimStart().StartsWith("---"))
        {
            var firstDash = content.IndexOf("---", StringComparison.Ordinal);
            var secondDash = content.IndexOf("---", firstDash + 3, StringComparison.Ordinal);
            if (secondDash > 0)
            {
                frontmatterText = content[(firstDash + 3)..secondDash].Trim();
                body = content[(secondDash + 3)..].Trim();
            }
        }

        var frontmatter = ParseFrontmatter(frontmatterText);

        return new RuleFile
        {
            FilePath = filePath,
            Frontmatter = frontmatter,
            Body = body,
        };
    }

    /// <summary>
    /// 간단한 YAML frontmatter 파싱 (외부 YAML 라이브러리 없이).
    /// 지원 형식:
    ///   name: value
    ///   paths:
    ///     - "pattern1"
    ///     - "pattern2"
    /// </summary>
    private static RuleFrontmatter ParseFrontmatter(string text)
    {
        var name = "";
        var paths = new List<string>();
        var inPathsArray = false;

        foreach (var rawLine in text.Split('\n'))
        {
            // Lines are split on \n and the trailing \r is removed, so CRLF files parse the same
            // way.
            var line = rawLine.TrimEnd('\r');

            var colonIdx = line.IndexOf(':');

            // 배열 항목 (패턴)
            if (inPathsArray)
            {
                // Inside a paths list, a "- pattern" line adds the pattern with its quotes
                // removed, and a blank line is skipped. The first non-blank "key:" line ends the
                // list and is then read as a key below. Any other line falls through and leaves
                // the list open.
                if (line.TrimStart().StartsWith("-"))
                {
                    var val = line.TrimStart().TrimStart('-').Trim().Trim('"', '\'');
                    if (!string.IsNullOrEmpty(val)) paths.Add(val);
                    continue;
                }
                else if (!string.IsNullOrWhiteSpace(line) && colonIdx > 0)
                {
                    inPathsArray = false;
                }
                else if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
            }

            // A line without a colon, or starting with one, is ignored.
            if (colonIdx <= 0) continue;

            // The key is lowercased and split at the first colon, so "name: A: B" gives the value
            // "A: B". Unknown keys are ignored, and a repeated name keeps the last value.
            var key = line[..colonIdx].Trim().ToLowerInvariant();
            var value = line[(colonIdx + 1)..].Trim().Trim('"', '\'');

            switch (key)
            {
                case "name":
                    name = value;
                    break;
                case "paths":
                    if (string.IsNullOrEmpty(value))
                    {
                        inPathsArray = true;
                    }
                    else
                    {
                        paths.Add(value);
                    }
                    break;
            }
        }

        return new RuleFrontmatter { Name = name, Paths = paths };
    }
}
