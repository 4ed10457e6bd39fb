/*
 * Reads a file the agent names, resolving it against the work folder and checking the context's
 * path permission first, then runs text checks on it and returns a readable report. ExecuteAsync
 * fills two lists, stats and issues, and tags each issue with a severity prefix in brackets.
 * HTML-only checks run only when the extension is .html or .htm. Suggestions are then picked by
 * searching the issue texts for Korean keywords, and FormatReport joins the three lists into the
 * result. All work is synchronous, and each result is wrapped with Task.FromResult.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>
/// 문서 품질 검토 도구 — 생성된 문서를 검증합니다.
/// 빈 섹션, 플레이스홀더 텍스트, 날짜 오류, HTML 태그 불균형 등을 감지합니다.
/// </summary>
public class DocumentReviewTool : IAgentTool
{
    public string Name => "document_review";
    public string Description =>
        "Review a generated document for quality issues. " +
        "Checks: empty sections, placeholder text, date consistency, missing headings, broken HTML tags, content completeness. " +
        "Returns a structured review report with issues found and suggestions.";

    /// <summary>
    /// A new schema is built on each access. Only path is required; expected_sections is an array
    /// of strings.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new()
            {
                Type = "string",
                Description = "Path to the document to review"
            },
            ["expected_sections"] = new()
            {
                Type = "array",
                Description = "Optional list of expected section titles to verify presence",
                Items = new ToolProperty { Type = "string" }
            }
        },
        Required = ["path"]
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        if (!args.TryGetProperty("path", out var pathEl))
            return Task.FromResult(ToolResult.Fail("path가 필요합니다."));

        // A null path string becomes empty before resolving. Resolution and the permission check
        // both happen before any file access.
        var fp = FileReadTool.ResolvePath(pathEl.GetString() ?? "", context.WorkFolder);
        if (!context.IsPathAllowed(fp))
            return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {fp}"));

        if (!File.Exists(fp))
            return Task.FromResult(ToolResult.Fail($"파일 없음: {fp}"));

        var content = File.ReadAllText(fp);
        var ext = Path.GetExtension(fp).ToLowerInvariant();

        var issues = new List<string>();
        var stats = new List<string>();

        // ─── 기본 통계 ──────────────────────────────────────────────────────────
        var lineCount = content.Split('\n').Length;
        var charCount = content.Length;
        // The line count is the number of '\n'-separated pieces, so "a\nb\n" reports 3 lines. N0
        // adds thousands separators to the character count.
        stats.Add($"파일: {Path.GetFileName(fp)} ({charCount:N0}자, {lineCount}줄)");

        // ─── 빈 문서 체크 ────────────────────────────────────────────────────────
        if (string.IsNullOrWhiteSpace(content))
        {
            // Whitespace-only content stops here with only this issue and no suggestions, so the
            // later checks never run.
            issues.Add("[CRITICAL] 파일 내용이 비어있습니다");
            return Task.FromResult(ToolResult.Ok(FormatReport(stats, issues, []), fp));
        }

        // ─── 플레이스홀더 감지 ──────────────────────────────────────────────────
        var placeholders = new[] { "TODO", "TBD", "FIXME", "Lorem ipsum", "[여기에", "[INSERT", "placeholder", "예시 텍스트" };
        // Each placeholder is reported at most once, however often it occurs. It is a
        // case-insensitive substring match, so it also fires inside longer text such as an HTML
        // placeholder attribute.
        foreach (var ph in placeholders)
        {
            if (content.Contains(ph, StringComparison.OrdinalIgnoreCase))
                issues.Add($"[WARNING] 플레이스홀더 텍스트 발견: \"{ph}\"");
        }

        // ─── 날짜 일관성 체크 ────────────────────────────────────────────────────
        var dateRegex = new Regex(@"\d{4}[-년.]\s*\d{1,2}[-월.]\s*\d{1,2}[일]?");
        var dates = dateRegex.Matches(content);
        foreach (Match m in dates)
        {
            // Runs of 년, 월, 일, dots and whitespace become one hyphen and a trailing hyphen is
            // trimmed, so "2024년 3월 5일" becomes "2024-3-5". Matches that fail to parse are skipped
            // without an issue.
            if (DateTime.TryParse(Regex.Replace(m.Value, @"[년월일.\s]+", "-").TrimEnd('-'), out var dt))
            {
                // 미래 날짜 경고 (현재로부터 1년 이상)
                if (dt > DateTime.Now.AddDays(365))
                    issues.Add($"[WARNING] 미래 날짜 감지: {m.Value}");
                // 너무 오래된 날짜 경고
                else if (dt < DateTime.Now.AddYears(-50))
                    issues.Add($"[INFO] 매우 오래된 날짜: {m.Value}");
            }
        }

        // ─── HTML 전용 검증 ──────────────────────────────────────────────────────
        if (ext is ".html" or ".htm")
        {
            // 빈 섹션 감지 (헤딩 바로 뒤에 다음 헤딩)
            var emptySection = Regex.Matches(content, @"<h[23][^>]*>.*?</h[23]>\s*<h[23]");
            // This counts h2 or h3 headings followed only by whitespace before the next h2 or h3
            // opens. Without Singleline, '.' does not cross newlines inside the heading text.
            if (emptySection.Count > 0)
                issues.Add($"[WARNING] 빈 섹션 {emptySection.Count}개 감지 (헤딩 뒤 내용 없음)");

            // 닫히지 않은 태그 감지
            var openTags = Regex.Matches(content, @"<(table|div|section|article)\b[^/]*>");
            // An opening tag counts only when no '/' appears before its '>'. The counts are
            // compared as totals over all four tag names, not per name.
            var closeTags = Regex.Matches(content, @"</(table|div|section|article)>");
            if (openTags.Count != closeTags.Count)
                issues.Add($"[WARNING] HTML 태그 불균형: 열림 {openTags.Count}개, 닫힘 {closeTags.Count}개");

            // 이미지 alt 속성 체크
            var imgNoAlt = Regex.Matches(content, @"<img\b(?![^>]*\balt\s*=)[^>]*>");
            // The negative lookahead matches img tags with no alt attribute anywhere inside the
            // tag.
            if (imgNoAlt.Count > 0)
                issues.Add($"[INFO] alt 속성 없는 이미지 {imgNoAlt.Count}개");

            // 헤딩 구조 통계
            var h1Count = Regex.Matches(content, @"<h1\b").Count;
            var h2Count = Regex.Matches(content, @"<h2\b").Count;
            // h3 headings are not included in this structure line.
            stats.Add($"구조: h1={h1Count}, h2={h2Count}개 섹션");
        }

        // ─── 기대 섹션 검증 ──────────────────────────────────────────────────────
        if (args.TryGetProperty("expected_sections", out var sectionsEl) &&
            sectionsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var sEl in sectionsEl.EnumerateArray())
            {
                // Null elements and empty titles are skipped. A title counts as present if it
                // appears anywhere in the raw content, including markup.
                var section = sEl.GetString() ?? "";
                if (!string.IsNullOrEmpty(section) &&
                    !content.Contains(section, StringComparison.OrdinalIgnoreCase))
                {
                    issues.Add($"[MISSING] 기대 섹션 누락: \"{section}\"");
                }
            }
        }

        // ─── 반복 텍스트 감지 ────────────────────────────────────────────────────
        var sentences = Regex.Split(content, @"[.!?。]\s+")
            .Where(s => s.Length > 20)
            .Select(s => s.Trim())
            .GroupBy(s => s)
            .Where(g => g.Count() >= 3);

        // Content is split at . ! ? or 。 followed by whitespace. Pieces longer than 20 characters
        // are trimmed and grouped by exact text, and groups with three or more copies count. Only
        // the first three groups are reported, cut to 50 characters with "..." always added.
        foreach (var dup in sentences.Take(3))
            issues.Add($"[WARNING] 반복 텍스트 ({dup.Count()}회): \"{dup.Key[..Math.Min(50, dup.Key.Length)]}...\"");

        // ─── 개선 제안 ────────────────────────────────────────────────────────────
        var suggestions = new List<string>();
        if (issues.Count == 0)
            suggestions.Add("문서 검증 통과 — 구조적 이슈가 발견되지 않았습니다.");
        else
        {
            suggestions.Add($"총 {issues.Count}개 이슈 발견. 수정 후 다시 검증하세요.");
            // These checks look for words in the issue messages above, so changing that wording
            // stops the matching suggestion.
            if (issues.Any(i => i.Contains("플레이스홀더")))
                suggestions.Add("플레이스홀더를 실제 내용으로 교체하세요.");
            if (issues.Any(i => i.Contains("빈 섹션")))
                suggestions.Add("빈 섹션에 내용을 추가하거나 불필요한 헤딩을 제거하세요.");
        }

        return Task.FromResult(ToolResult.Ok(FormatReport(stats, issues, suggestions), fp));
    }

    /// <summary>
    /// The report has the stats, a blank line, then the issues or a pass line, another blank line,
    /// and the suggestions. The "\n" in the title plus AppendLine leaves one blank line under it.
    /// </summary>
    private static string FormatReport(List<string> stats, List<string> issues, List<string> suggestions)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== 문서 검증 보고서 ===\n");

        foreach (var s in stats)
            sb.AppendLine($"📊 {s}");
        sb.AppendLine();

        if (issues.Count == 0)
        {
            sb.AppendLine("✅ 이슈 없음 — 문서가 정상입니다.");
        }
        else
        {
            sb.AppendLine($"⚠ 발견된 이슈 ({issues.Count}건):");
            foreach (var i in issues)
                sb.AppendLine($"  {i}");
        }

        sb.AppendLine();
        foreach (var s in suggestions)
            sb.AppendLine($"💡 {s}");

        return sb.ToString();
    }
}
