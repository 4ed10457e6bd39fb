/*
 * Reads the one text file named by the "path" argument, resolved against the work folder and
 * checked for access, then runs a fixed series of checks on its raw text. Each check appends
 * tagged lines to a shared issues list, and stats collects facts about the file. Suggestions are
 * then picked by searching the issue texts, so they depend on the exact wording of those messages.
 * FormatReport joins the three lists into the returned text, and all work runs synchronously
 * before being wrapped with Task.FromResult.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>
/// Agent 도구: 생성된 문서를 자동 검증.
/// 빈 섹션, 플레이스홀더 텍스트, 날짜 오류, 깨진 구조를 감지합니다.
/// </summary>
public class DocumentReviewTool : IAgentTool
{
    public string Name => "document_review";
    public string Description =>
        "Review a generated document for quality issues. Checks: empty sections, placeholder text, " +
        "date consistency, missing headings, broken HTML tags, content completeness. " +
        "Returns a structured review report with issues found and suggestions.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "Path to the document to review" },
            ["expected_sections"] = new() { Type = "array", Description = "Optional list of expected section titles to verify presence",
                Items = new ToolProperty { Type = "string" } },
        },
        Required = new() { "path" }
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        if (!args.TryGetProperty("path", out var pathProp))
            return Task.FromResult(ToolResult.Fail("path가 필요합니다."));

        var path = pathProp.GetString() ?? "";
        var resolved = FileReadTool.ResolvePath(path, context.WorkFolder);

        // The access check runs on the resolved path, so it must come after resolution and before
        // any file read.
        if (!context.IsPathAllowed(resolved))
            return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {resolved}"));

        if (!File.Exists(resolved))
            return Task.FromResult(ToolResult.Fail($"파일 없음: {resolved}"));

        var content = File.ReadAllText(resolved);
        var ext = Path.GetExtension(resolved).ToLowerInvariant();
        var issues = new List<string>();
        var stats = new List<string>();

        // ── 기본 통계 ──
        var lines = content.Split('\n').Length;
        var chars = content.Length;
        // Lines are counted as pieces split on '\n', so text ending in a newline counts one extra:
        // "a\nb\n" gives 3.
        stats.Add($"파일: {Path.GetFileName(resolved)} ({chars:N0}자, {lines}줄)");

        // Whitespace-only content returns early with the stats and one critical issue, and no
        // suggestions are added.
        if (string.IsNullOrWhiteSpace(content))
        {
            issues.Add("[CRITICAL] 파일 내용이 비어있습니다");
            return Task.FromResult(ToolResult.Ok(FormatReport(stats, issues, new List<string>()), resolved));
        }

        // ── 1. 플레이스홀더 감지 ──
        var placeholders = new[] { "TODO", "TBD", "FIXME", "Lorem ipsum", "[여기에", "[INSERT", "placeholder", "예시 텍스트" };
        foreach (var ph in placeholders)
        {
            // Each placeholder is reported at most once however often it occurs, and matching
            // ignores case, so "placeholder" also hits words such as "placeholders".
            if (content.Contains(ph, StringComparison.OrdinalIgnoreCase))
                issues.Add($"[WARNING] 플레이스홀더 텍스트 발견: \"{ph}\"");
        }

        // ── 2. 날짜 일관성 ──
        var datePattern = new Regex(@"\d{4}[-년.]\s*\d{1,2}[-월.]\s*\d{1,2}[일]?");
        var dateMatches = datePattern.Matches(content);
        foreach (Match dm in dateMatches)
        {
            // Each run of Korean date markers, spaces and dashes becomes one dash before the trailing
            // dash is trimmed: "2024년 3월 5일" becomes "2024-3-5". Values that TryParse rejects are
            // skipped without an issue.
            var dateStr = Regex.Replace(dm.Value, @"[-년월일\s]+", "-").TrimEnd('-');
            if (DateTime.TryParse(dateStr, out var dt))
            {
                // A date more than a year after the local current time is a warning, and one older
                // than fifty years is only informational.
                if (dt > DateTime.Now.AddDays(365))
                    issues.Add($"[WARNING] 미래 날짜 감지: {dm.Value}");
                else if (dt < DateTime.Now.AddYears(-50))
                    issues.Add($"[INFO] 매우 오래된 날짜: {dm.Value}");
            }
        }

        // ── 3. HTML 구조 검증 (HTML 파일만) ──
        if (ext is ".html" or ".htm")
        {
            // A section counts as empty when an h2 or h3 is followed, with only whitespace
            // between, by another h2 or h3. The '.' does not cross newlines, so a heading whose
            // text spans lines is not matched.
            var emptyHeadings = Regex.Matches(content, @"<h[23][^>]*>.*?</h[23]>\s*<h[23]");
            if (emptyHeadings.Count > 0)
                issues.Add($"[WARNING] 빈 섹션 {emptyHeadings.Count}개 감지 (헤딩 뒤 내용 없음)");

            // Open and close tags are compared only as totals across the four tag names, not per
            // name or by nesting.
            var openTags = Regex.Matches(content, @"<(table|div|section|article)\b[^/]*>").Count;
            var closeTags = Regex.Matches(content, @"</(table|div|section|article)>").Count;
            if (openTags != closeTags)
                issues.Add($"[WARNING] HTML 태그 불균형: 열림 {openTags}개, 닫힘 {closeTags}개");

            // The negative lookahead drops any img tag that has an alt attribute anywhere before
            // its closing '>'.
            var imgNoAlt = Regex.Matches(content, @"<img\b(?![^>]*\balt\s*=)[^>]*>");
            if (imgNoAlt.Count > 0)
                issues.Add($"[INFO] alt 속성 없는 이미지 {imgNoAlt.Count}개");

            var h1Count = Regex.Matches(content, @"<h1\b").Count;
            var h2Count = Regex.Matches(content, @"<h2\b").Count;
            stats.Add($"구조: h1={h1Count}, h2={h2Count}개 섹션");
        }

        // ── 4. 기대 섹션 확인 ──
        if (args.TryGetProperty("expected_sections", out var expectedProp) && expectedProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var exp in expectedProp.EnumerateArray())
            {
                var section = exp.GetString() ?? "";
                // Presence is a case-insensitive substring test anywhere in the text, not only in
                // headings. Null or empty entries are skipped.
                if (!string.IsNullOrEmpty(section) && !content.Contains(section, StringComparison.OrdinalIgnoreCase))
                    issues.Add($"[MISSING] 기대 섹션 누락: \"{section}\"");
            }
        }

        // ── 5. 중복 감지 ──
        var paragraphs = Regex.Split(content, @"[.!?。]\s+")
            .Where(s => s.Length > 20)
            .GroupBy(s => s.Trim())
            .Where(g => g.Count() >= 3);
        // Sentences split at . ! ? or 。 followed by whitespace. The over-20-characters filter is
        // applied before trimming, and a group needs three identical trimmed pieces. At most three
        // groups are reported, each previewed to 50 characters with "..." always appended.
        foreach (var dup in paragraphs.Take(3))
            issues.Add($"[WARNING] 반복 텍스트 ({dup.Count()}회): \"{dup.Key[..Math.Min(50, dup.Key.Length)]}...\"");

        // ── 보고서 생성 ──
        var suggestions = new List<string>();
        if (issues.Count == 0)
            suggestions.Add("문서 검증 통과 — 구조적 이슈가 발견되지 않았습니다.");
        else
        {
            suggestions.Add($"총 {issues.Count}개 이슈 발견. 수정 후 다시 검증하세요.");
            // These suggestions are found by searching the issue text, so rewording an issue
            // message breaks the match.
            if (issues.Any(i => i.Contains("플레이스홀더")))
                suggestions.Add("플레이스홀더를 실제 내용으로 교체하세요.");
            if (issues.Any(i => i.Contains("빈 섹션")))
                suggestions.Add("빈 섹션에 내용을 추가하거나 불필요한 헤딩을 제거하세요.");
        }

        return Task.FromResult(ToolResult.Ok(FormatReport(stats, issues, suggestions), resolved));
    }

    private static string FormatReport(List<string> stats, List<string> issues, List<string> suggestions)
    {
        var sb = new StringBuilder();
        // The embedded "\n" plus AppendLine leaves a blank line under the title.
        sb.AppendLine("=== 문서 검증 보고서 ===\n");

        foreach (var s in stats) sb.AppendLine($"📊 {s}");
        sb.AppendLine();

        // The all-clear line appears whenever no issues exist, including when the suggestions list
        // is empty.
        if (issues.Count == 0)
            sb.AppendLine("✅ 이슈 없음 — 문서가 정상입니다.");
        else
        {
            sb.AppendLine($"⚠ 발견된 이슈 ({issues.Count}건):");
            foreach (var i in issues) sb.AppendLine($"  {i}");
        }

        sb.AppendLine();
        foreach (var sg in suggestions) sb.AppendLine($"💡 {sg}");

        return sb.ToString();
    }
}
