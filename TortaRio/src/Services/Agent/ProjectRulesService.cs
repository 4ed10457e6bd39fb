using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>
/// 프로젝트별 규칙/지식 자동 로드 서비스.
///
/// <para>
/// 작업 폴더의 <c>.ax/rules/</c> 디렉토리에서 .md 규칙 파일을 로드하여
/// LLM 시스템 프롬프트에 자동 주입합니다.
/// </para>
///
/// <h3>규칙 파일 형식</h3>
/// <code>
/// ---
/// name: 코딩 컨벤션
/// description: C# 코딩 규칙
/// applies-to: "*.cs"
/// when: always  # always | coding | review | commit
/// ---
///
/// - 파일 인코딩은 UTF-8 (BOM 없음)
/// - 4-스페이스 인덴테이션
/// - nullable 참조 타입 활성화
/// </code>
///
/// <h3>폴더 구조</h3>
/// <code>
/// project-root/
///   .ax/
///     rules/
///       coding-conventions.md    # 코딩 규칙
///       build-rules.md           # 빌드/테스트 규칙
///       pr-template.md           # PR 작성 가이드
/// </code>
/// </summary>
public static class ProjectRulesService
{
    /// <summary>YAML 프론트매터 파싱 정규식.</summary>
    private static readonly Regex FrontMatterRegex = new(
        @"^---\s*\n(.*?)\n---\s*\n",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>YAML 키-값 정규식.</summary>
    private static readonly Regex YamlKeyValue = new(
        @"^\s*(\w[\w-]*)\s*:\s*(.+?)\s*$",
        RegexOptions.Compiled | RegexOptions.Multiline);

    /// <summary>
    /// 작업 폴더의 .ax/rules/ 디렉토리에서 규칙 파일을 로드합니다.
    /// </summary>
    /// <param name="workFolder">작업 폴더 경로.</param>
    /// <returns>로드된 규칙 목록.</returns>
    public static List<ProjectRule> LoadRules(string? workFolder)
    {
        var rules = new List<ProjectRule>();
        if (string.IsNullOrEmpty(workFolder)) return rules;

        var rulesDir = FindRulesDirectory(workFolder);
        if (rulesDir == null) return rules;

        try
        {
            foreach (var file in Directory.GetFiles(rulesDir, "*.md"))
            {
                var rule = ParseRuleFile(file);
                if (rule != null) rules.Add(rule);
            }
        }
        catch { }

        return rules;
    }

    /// <summary>
    /// 현재 에이전트 모드에 맞는 규칙만 필터링합니다.
    /// </summary>
    public static List<ProjectRule> FilterRules(List<ProjectRule> rules, string when = "always", IEnumerable<string>? filePaths = null)
    {
        var filtered = new List<ProjectRule>();
        foreach (var rule in rules)
        {
            var ruleWhen = rule.When.ToLowerInvariant().Trim();

            // when=always는 항상 포함
            if (ruleWhen != "always" && ruleWhen != when.ToLowerInvariant())
                continue;

            // applies-to 파일 패턴 매칭 (지정되어 있으면)
            if (!string.IsNullOrEmpty(rule.AppliesTo) && filePaths != null)
            {
                var pattern = rule.AppliesTo.Trim();
                if (!filePaths.Any(fp => MatchesGlob(fp, pattern)))
                    continue;
            }

            filtered.Add(rule);
        }
        return filtered;
    }

    /// <summary>
    /// 규칙 목록을 시스템 프롬프트용 텍스트로 포맷합니다.
    /// </summary>
    public static string FormatForSystemPrompt(List<ProjectRule> rules)
    {
        if (rules.Count == 0) return "";

        var sb = new StringBuilder();
        sb.AppendLine("\n## 프로젝트 규칙 (.ax/rules/)");
        sb.AppendLine("아래 규칙을 반드시 준수하세요:\n");

        foreach (var rule in rules)
        {
            if (!string.IsNullOrEmpty(rule.Name))
                sb.AppendLine($"### {rule.Name}");
            if (!string.IsNullOrEmpty(rule.Description))
                sb.AppendLine($"*{rule.Description}*\n");
            sb.AppendLine(rule.Body.Trim());
            sb.AppendLine();
        }

        return sb.ToString();
    }

    // ─── 내부 메서드 ──────────────────────────────────────────────────

    /// <summary>
    /// 작업 폴더에서 .ax/rules/ 디렉토리를 찾습니다. 작업 폴더부터 상위 2레벨까지 탐색.
    /// </summary>
    internal static string? FindRulesDirectory(string workFolder)
    {
        var dir = workFolder;
        for (int i = 0; i < 3; i++)
        {
            if (string.IsNullOrEmpty(dir)) break;
            var rulesDir = Path.Combine(dir, ".ax", "rules");
            if (Directory.Exists(rulesDir)) return rulesDir;
            dir = Directory.GetParent(dir)?.FullName;
        }
        return null;
    }

    /// <summary>
    /// 단일 규칙 파일을 파싱합니다 (YAML 프론트매터 + 마크다운 본문).
    /// </summary>
    internal static ProjectRule? ParseRuleFile(string filePath)
    {
        try
        {
            var content = File.ReadAllText(filePath, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(content)) return null;

            var rule = new ProjectRule { FilePath = filePath, Name = Path.GetFileNameWithoutExtension(filePath) };

            // YAML 프론트매터 파싱
            var match = FrontMatterRegex.Match(content);
            if (match.Success)
            {
                var yaml = match.Groups[1].Value;
                foreach (Match kv in YamlKeyValue.Matches(yaml))
                {
                    var key = kv.Groups[1].Value.ToLowerInvariant();
                    var val = kv.Groups[2].Value.Trim().Trim('"', '\'');
                    switch (key)
                    {
                        case "name": rule.Name = val; break;
                        case "description": rule.Description = val; break;
                        case "applies-to": case "appliesto": rule.AppliesTo = val; break;
                        case "when": rule.When = val.Split('#')[0].Trim().Trim('"', '\''); break; // 값 뒤 '# ...' 주석 제외
                    }
                }
                rule.Body = content[(match.Index + match.Length)..];
            }
            else
            {
                rule.Body = content;
            }

            return string.IsNullOrWhiteSpace(rule.Body) ? null : rule;
        }
        catch { return null; }
    }

    /// <summary>
    /// 간단한 glob 패턴 매칭 (*.cs, **/*.ts 등).
    /// </summary>
    private static bool MatchesGlob(string path, string pattern)
    {
        if (pattern.StartsWith("*."))
            return path.EndsWith(pattern[1..], StringComparison.OrdinalIgnoreCase);
        if (pattern.StartsWith("**/"))
        {
            var rest = pattern[3..];
            return MatchesGlob(Path.GetFileName(path), rest);
        }
        return Path.GetFileName(path).Equals(pattern, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>프로젝트 규칙 파일 1개.</summary>
    public class ProjectRule
    {
        /// <summary>파일 경로.</summary>
        public string FilePath { get; set; } = "";
        /// <summary>규칙 이름 (프론트매터 또는 파일명).</summary>
        public string Name { get; set; } = "";
        /// <summary>규칙 설명.</summary>
        public string Description { get; set; } = "";
        /// <summary>적용 대상 파일 패턴 (glob).</summary>
        public string AppliesTo { get; set; } = "";
        /// <summary>적용 시점: always, coding, review, commit.</summary>
        public string When { get; set; } = "always";
        /// <summary>규칙 본문 (마크다운).</summary>
        public string Body { get; set; } = "";
    }
}
