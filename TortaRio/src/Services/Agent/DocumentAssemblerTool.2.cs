/*
 * Builds one HTML, DOCX or Markdown file from a list of separately written sections and reports
 * size estimates back to the agent. ExecuteAsync reads the JSON arguments and drops blank
 * sections. It then resolves and checks the output path and hands the section list to one of three
 * assemblers, each of which writes the file itself. Stripping tags, estimating words and escaping
 * text are shared helpers. Only the HTML path runs ValidateBasic on the finished markup; the
 * others return a fixed status line. That line is appended to the summary message.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 개별 작성된 섹션들을 하나의 문서로 조립하는 도구.
/// </summary>
public class DocumentAssemblerTool : IAgentTool
{
    /// <summary>
    /// Tool identifier the agent calls; it is also passed to CheckWritePermissionAsync, so
    /// permission rules are keyed on this string.
    /// </summary>
    public string Name => "document_assemble";
    public string Description =>
        "Assemble multiple individually-written sections into a single complete document. " +
        "Use this after writing each section separately with document_plan. " +
        "Supports HTML, DOCX, and Markdown output. " +
        "Automatically adds table of contents, cover page, and section numbering for HTML. " +
        "After assembly, the document is auto-validated for quality issues.";

    /// <summary>
    /// A new schema object is built on every read; only path, title and sections are required, and
    /// every other property falls back to a default inside ExecuteAsync.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new ToolProperty { Type = "string", Description = "Output file path. Relative to work folder." },
            ["title"] = new ToolProperty { Type = "string", Description = "Document title" },
            ["sections"] = new ToolProperty
            {
                Type = "array",
                Description = "Array of section objects: [{\"heading\": \"1. 개요\", \"content\": \"HTML or markdown body...\", \"level\": 1}]. " +
                              "content should be the detailed text for each section.",
                Items = new ToolProperty { Type = "object" }
            },
            ["format"] = new ToolProperty
            {
                Type = "string",
                Description = "Output format: html, docx, markdown. Default: html",
                Enum = ["html", "docx", "markdown"]
            },
            ["mood"] = new ToolProperty { Type = "string", Description = "Design theme for HTML output: modern, professional, creative, corporate, dashboard, etc. Default: professional" },
            ["toc"] = new ToolProperty { Type = "boolean", Description = "Auto-generate table of contents. Default: true" },
            ["cover_subtitle"] = new ToolProperty { Type = "string", Description = "Subtitle for cover page. If provided, a cover page is added." },
            ["header"] = new ToolProperty { Type = "string", Description = "Header text for DOCX output." },
            ["footer"] = new ToolProperty { Type = "string", Description = "Footer text for DOCX output. Use {page} for page number." },
        },
        Required = ["path", "title", "sections"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // Path and title are read with GetProperty rather than TryGetProperty, since the schema
        // marks them required.
        var rawPath = args.GetProperty("path").GetString() ?? "";
        var title = args.GetProperty("title").GetString() ?? "Document";
        var format = args.TryGetProperty("format", out var fmtEl) ? fmtEl.GetString() ?? "html" : "html";
        var mood = args.TryGetProperty("mood", out var moodEl) ? moodEl.GetString() ?? "professional" : "professional";
        // toc is true when the key is absent, and otherwise takes the boolean value given.
        var toc = !args.TryGetProperty("toc", out var tocEl) || tocEl.GetBoolean();
        var coverSubtitle = args.TryGetProperty("cover_subtitle", out var csEl) ? csEl.GetString() : null;
        var headerText = args.TryGetProperty("header", out var hEl) ? hEl.GetString() : null;
        var footerText = args.TryGetProperty("footer", out var fEl) ? fEl.GetString() : null;

        // The array check runs before any file work, so a non-array sections value fails without
        // touching the disk.
        if (!args.TryGetProperty("sections", out var sectionsEl) || sectionsEl.ValueKind != JsonValueKind.Array)
            return ToolResult.Fail("sections 배열이 필요합니다.");

        // 섹션 데이터 파싱
        var sections = new List<(string Heading, string Content, int Level)>();
        foreach (var s in sectionsEl.EnumerateArray())
        {
            var heading = s.TryGetProperty("heading", out var hdEl) ? hdEl.GetString() ?? "" : "";
            var content = s.TryGetProperty("content", out var cEl) ? cEl.GetString() ?? "" : "";
            // A missing level counts as 1; any value of 1 or less renders as a top-level heading
            // in every format.
            var level = s.TryGetProperty("level", out var lvEl) ? lvEl.GetInt32() : 1;
            // A section is kept if either heading or content has text, so a heading-only section
            // survives with an empty body.
            if (!string.IsNullOrWhiteSpace(heading) || !string.IsNullOrWhiteSpace(content))
                sections.Add((heading, content, level));
        }

        // Also reached when every supplied section was blank and filtered out above.
        if (sections.Count == 0)
            return ToolResult.Fail("조립할 섹션이 없습니다.");

        // The Cowork tab gets a timestamped variant of the resolved path before the extension is
        // fixed.
        var path = FileReadTool.ResolvePath(rawPath, context.WorkFolder);
        if (context.ActiveTab == "Cowork") path = AgentContext.EnsureTimestampedPath(path);

        // 확장자 보정
        var ext = format switch { "docx" => ".docx", "markdown" => ".md", _ => ".html" };
        // The extension is appended rather than replaced: "report.txt" with format html becomes
        // "report.txt.html".
        if (!path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) path += ext;

        // Both checks run after the extension is fixed, so the path that is approved is the exact
        // path that gets written.
        if (!context.IsPathAllowed(path)) return ToolResult.Fail($"경로 접근 차단: {path}");
        if (!await context.CheckWritePermissionAsync(Name, path))
            return ToolResult.Fail($"쓰기 권한 거부: {path}");

        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so creation is skipped in that case.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        try
        {
            // Each assembler writes the file and returns a one-line status that is embedded in the
            // result message.
            string assembled = format switch
            {
                "docx" => AssembleDocx(path, title, sections, headerText, footerText),
                "markdown" => AssembleMarkdown(path, title, sections, toc),
                _ => AssembleHtml(path, title, sections, mood, toc, coverSubtitle),
            };

            // Character count uses the raw content, tags included, while the word estimate strips
            // tags first.
            var totalChars = sections.Sum(s => s.Content.Length);
            var totalWords = sections.Sum(s => EstimateWordCount(s.Content));
            // Integer division at 500 words per page with a floor of one: 1,200 words gives 2, and
            // 300 gives 1.
            var estPages = Math.Max(1, totalWords / 500);

            return ToolResult.Ok(
                $"✅ 문서 조립 완료: {Path.GetFileName(path)}\n" +
                $"  섹션: {sections.Count}개 | 글자: {totalChars:N0} | 단어: ~{totalWords:N0} | 예상 페이지: ~{estPages}\n" +
                $"{assembled}", path);
        }
        catch (Exception ex)
        {
            // Failures while assembling or writing become a failed result carrying the exception
            // message instead of propagating.
            return ToolResult.Fail($"문서 조립 실패: {ex.Message}");
        }
    }

    // ─── HTML 조립 ───

    private string AssembleHtml(string path, string title,
        List<(string Heading, string Content, int Level)> sections,
        string mood, bool toc, string? coverSubtitle)
    {
        var sb = new StringBuilder();
        // The theme stylesheet comes first; the fixed rules appended after it style the assembled
        // layout, cover and TOC.
        var css = TemplateService.GetCss(mood);
        var m = TemplateService.GetMood(mood);

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"ko\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{Escape(title)}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(css);
        sb.AppendLine(@"
.assembled-doc { max-width: 900px; margin: 0 auto; padding: 40px 30px 60px; }
.assembled-doc h1 { font-size: 28px; margin-bottom: 8px; }
.assembled-doc h2 { font-size: 22px; margin-top: 36px; margin-bottom: 12px; border-bottom: 2px solid var(--accent, #4B5EFC); padding-bottom: 6px; }
.assembled-doc h3 { font-size: 18px; margin-top: 24px; margin-bottom: 8px; }
.assembled-doc .section-content { line-height: 1.8; margin-bottom: 20px; }
.assembled-doc .toc { background: #f8f9fa; border-radius: 12px; padding: 20px 28px; margin: 24px 0 32px; }
.assembled-doc .toc h3 { margin-top: 0; }
.assembled-doc .toc a { color: inherit; text-decoration: none; }
.assembled-doc .toc a:hover { text-decoration: underline; }
.assembled-doc .toc ul { list-style: none; padding-left: 0; }
.assembled-doc .toc li { padding: 4px 0; }
.cover-page { text-align: center; padding: 120px 40px 80px; page-break-after: always; }
.cover-page h1 { font-size: 36px; margin-bottom: 16px; }
.cover-page .subtitle { font-size: 18px; color: #666; margin-bottom: 40px; }
.cover-page .date { font-size: 14px; color: #999; }
@media print { .cover-page { page-break-after: always; } .assembled-doc h2 { page-break-before: auto; } }
");
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");

        // 표지
        if (!string.IsNullOrWhiteSpace(coverSubtitle))
        {
            sb.AppendLine("<div class=\"cover-page\">");
            sb.AppendLine($"<h1>{Escape(title)}</h1>");
            sb.AppendLine($"<div class=\"subtitle\">{Escape(coverSubtitle)}</div>");
            sb.AppendLine($"<div class=\"date\">{DateTime.Now:yyyy년 MM월 dd일}</div>");
            sb.AppendLine("</div>");
        }

        sb.AppendLine("<div class=\"assembled-doc\">");

        // 제목 (표지 없을 때만)
        if (string.IsNullOrWhiteSpace(coverSubtitle))
            sb.AppendLine($"<h1>{Escape(title)}</h1>");

        // 목차
        if (toc && sections.Count > 1)
        {
            sb.AppendLine("<div class=\"toc\">");
            sb.AppendLine("<h3>📋 목차</h3>");
            sb.AppendLine("<ul>");
            for (int i = 0; i < sections.Count; i++)
            {
                // Sections deeper than level 1 are indented in the TOC; the body uses h3 for them.
                var indent = sections[i].Level > 1 ? " style=\"padding-left:20px\"" : "";
                // Anchors are section-1, section-2 and so on by list position, matching the ids
                // the body loop below assigns in the same order.
                sb.AppendLine($"<li{indent}><a href=\"#section-{i + 1}\">{Escape(sections[i].Heading)}</a></li>");
            }
            sb.AppendLine("</ul>");
            sb.AppendLine("</div>");
        }

        // 섹션 본문
        for (int i = 0; i < sections.Count; i++)
        {
            var (heading, content, level) = sections[i];
            var tag = level <= 1 ? "h2" : "h3";
            sb.AppendLine($"<{tag} id=\"section-{i + 1}\">{Escape(heading)}</{tag}>");
            // Headings are escaped but content is inserted as is, so section bodies can carry
            // their own HTML markup.
            sb.AppendLine($"<div class=\"section-content\">{content}</div>");
        }

        sb.AppendLine("</div>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);

        // 품질 검증
        var issues = ValidateBasic(sb.ToString());
        return issues.Count > 0
            ? $"  ⚠ 품질 검증 이슈 {issues.Count}건: {string.Join("; ", issues)}"
            : "  ✓ 품질 검증 통과";
    }

    // ─── DOCX 조립 ───

    private string AssembleDocx(string path, string title,
        List<(string Heading, string Content, int Level)> sections,
        string? headerText, string? footerText)
    {
        // The using declaration disposes the package when the method returns, which is when the
        // parts are saved to path.
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(path,
            DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
        var body = mainPart.Document.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Body());

        // 제목
        var titlePara = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
        var titleRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
        // FontSize is in half-points, so 48 is 24pt; section headings below use 32 (16pt) or 28
        // (14pt).
        titleRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties
        {
            Bold = new DocumentFormat.OpenXml.Wordprocessing.Bold(),
            FontSize = new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "48" }
        });
        titleRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(title));
        titlePara.AppendChild(titleRun);
        body.AppendChild(titlePara);

        // An empty paragraph serves as a spacer after the title; another follows each section.
        body.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph());

        foreach (var (heading, content, level) in sections)
        {
            // 섹션 제목
            var hPara = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            var hRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
            hRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties
            {
                Bold = new DocumentFormat.OpenXml.Wordprocessing.Bold(),
                FontSize = new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = level <= 1 ? "32" : "28" },
                Color = new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "2B579A" }
            });
            hRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(heading));
            hPara.AppendChild(hRun);
            body.AppendChild(hPara);

            // 본문 — HTML 태그 제거하고 줄바꿈 기준 단락 생성
            var plainText = StripHtmlTags(content);
            // Empty pieces are dropped, but a whitespace-only line still produces an empty
            // paragraph after trimming.
            foreach (var line in plainText.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var p = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                var r = new DocumentFormat.OpenXml.Wordprocessing.Run();
                r.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(line.Trim())
                {
                    Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve
                });
                p.AppendChild(r);
                body.AppendChild(p);
            }

            body.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph());
        }

        // 머리글/바닥글
        if (!string.IsNullOrWhiteSpace(headerText) || !string.IsNullOrWhiteSpace(footerText))
        {
            var sectPr = new DocumentFormat.OpenXml.Wordprocessing.SectionProperties();
            if (!string.IsNullOrWhiteSpace(headerText))
            {
                var headerPart = mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.HeaderPart>();
                headerPart.Header = new DocumentFormat.OpenXml.Wordprocessing.Header(
                    new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                        new DocumentFormat.OpenXml.Wordprocessing.Run(
                            new DocumentFormat.OpenXml.Wordprocessing.Text(headerText))));
                // The reference links the section to the header part by its relationship id in the
                // main part.
                sectPr.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.HeaderReference
                {
                    Type = DocumentFormat.OpenXml.Wordprocessing.HeaderFooterValues.Default,
                    Id = mainPart.GetIdOfPart(headerPart)
                });
            }
            if (!string.IsNullOrWhiteSpace(footerText))
            {
                var footerPart = mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.FooterPart>();
                var footerPara = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                // "Page {page} of 9" splits into "Page " and " of 9"; a PAGE field is placed
                // between consecutive pieces.
                var footerPieces = footerText.Split("{page}");
                for (int i = 0; i < footerPieces.Length; i++)
                {
                    // The field goes before every piece after the first, so each {page} becomes
                    // one field and empty pieces add nothing else.
                    if (i > 0)
                        footerPara.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.SimpleField(
                            new DocumentFormat.OpenXml.Wordprocessing.Run(
                                new DocumentFormat.OpenXml.Wordprocessing.Text("1"))) { Instruction = " PAGE " });
                    if (footerPieces[i].Length > 0)
                        footerPara.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(
                            new DocumentFormat.OpenXml.Wordprocessing.Text(footerPieces[i])
                            {
                                Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve
                            }));
                }
                footerPart.Footer = new DocumentFormat.OpenXml.Wordprocessing.Footer(footerPara);
                sectPr.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.FooterReference
                {
                    Type = DocumentFormat.OpenXml.Wordprocessing.HeaderFooterValues.Default,
                    Id = mainPart.GetIdOfPart(footerPart)
                });
            }
            body.AppendChild(sectPr);
        }

        // DOCX output is not passed through ValidateBasic, so this status is fixed.
        return "  ✓ DOCX 조립 완료";
    }

    // ─── Markdown 조립 ───

    private string AssembleMarkdown(string path, string title,
        List<(string Heading, string Content, int Level)> sections, bool toc)
    {
        var sb = new StringBuilder();
        // The title and headings are written verbatim here; only the section bodies are
        // tag-stripped below.
        sb.AppendLine($"# {title}");
        sb.AppendLine();
        // The date line uses the local clock in year-month-day form.
        sb.AppendLine($"*작성일: {DateTime.Now:yyyy-MM-dd}*");
        sb.AppendLine();

        if (toc && sections.Count > 1)
        {
            sb.AppendLine("## 목차");
            sb.AppendLine();
            foreach (var (heading, _, _) in sections)
            {
                // Anchor: lowercase, drop characters other than word characters, hyphens and
                // spaces, then turn spaces into hyphens, so "1. 개요" becomes "1-개요". Hangul counts
                // as a word character and is kept.
                var anchor = System.Text.RegularExpressions.Regex.Replace(heading.Trim().ToLowerInvariant(), @"[^\w\- ]", "").Replace(" ", "-");
                sb.AppendLine($"- [{heading}](#{anchor})");
            }
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine();
        }

        foreach (var (heading, content, level) in sections)
        {
            // Level 1 or lower maps to ##, anything deeper to ###, mirroring the h2/h3 split in
            // HTML.
            var prefix = level <= 1 ? "##" : "###";
            sb.AppendLine($"{prefix} {heading}");
            sb.AppendLine();
            sb.AppendLine(StripHtmlTags(content));
            sb.AppendLine();
        }

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return "  ✓ Markdown 조립 완료";
    }

    // ─── 유틸리티 ───

    private static int EstimateWordCount(string text)
    {
        // Blank text counts as zero words; any other text counts at least one, from the +1 below.
        if (string.IsNullOrWhiteSpace(text)) return 0;
        var clean = StripHtmlTags(text);
        var spaceCount = clean.Count(c => c == ' ');
        // Counts characters in the Hangul syllable block 0xAC00–0xD7A3.
        var koreanCount = clean.Count(c => c >= 0xAC00 && c <= 0xD7A3);
        // Spaces plus one, plus a third of the Hangul syllables: "안녕 하세요" has 1 space and 5
        // syllables, giving 1 + 1 + 5/3 = 3.
        return spaceCount + 1 + koreanCount / 3;
    }

    private static string StripHtmlTags(string html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        // Each tag becomes a space rather than nothing, so adjacent words split by tags stay
        // separated.
        var text = System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", " ");
        // Only these four entities are decoded; any other entity is left as written.
        text = text.Replace("&nbsp;", " ").Replace("&amp;", "&").Replace("&lt;", "<").Replace("&gt;", ">");
        // This is a single pass that halves runs of spaces without collapsing them: four spaces
        // become two.
        text = text.Replace("  ", " ");
        return text.Trim();
    }

    /// <summary>
    /// Returns readable issue strings, and an empty list means the check passed.
    /// </summary>
    private static List<string> ValidateBasic(string html)
    {
        var issues = new List<string>();
        if (html.Length < 500) issues.Add("문서 내용이 매우 짧습니다 (500자 미만)");
        var emptySectionPattern = new System.Text.RegularExpressions.Regex(
            @"<h[23][^>]*>[^<]+</h[23]>\s*<div class=""section-content"">\s*</div>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var matches = emptySectionPattern.Matches(html);
        if (matches.Count > 0) issues.Add($"빈 섹션 {matches.Count}개 발견");
        if (html.Contains("[TODO]", StringComparison.OrdinalIgnoreCase) ||
            html.Contains("[PLACEHOLDER]", StringComparison.OrdinalIgnoreCase) ||
            html.Contains("Lorem ipsum", StringComparison.OrdinalIgnoreCase))
            issues.Add("플레이스홀더 텍스트가 남아있습니다");
        return issues;
    }

    /// <summary>
    /// Escapes only &amp;, &lt; and &gt;, which is enough for the element text it is used in;
    /// quotes are left untouched.
    /// </summary>
    private static string Escape(string text) => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
