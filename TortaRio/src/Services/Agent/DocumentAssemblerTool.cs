/*
 * Joins section objects supplied as JSON into one HTML, DOCX or Markdown file and reports what it
 * wrote. ExecuteAsync reads the arguments and drops blank sections. It then settles the output
 * path and its extension, checks access and write permission, and hands the section list to one
 * assembler chosen by format. Each assembler writes the file itself and returns a one-line status,
 * which ExecuteAsync appends to a size and page summary. StripHtmlTags is shared by the DOCX and
 * Markdown bodies and the word count. Only the HTML route runs ValidateBasic on its output.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace TortaRio.Services.Agent;

/// <summary>
/// 여러 섹션을 하나의 완성된 문서로 조립하는 도구.
/// 섹션별로 먼저 document_plan으로 개요를 작성한 뒤,
/// 각 섹션 내용을 이 도구에 전달하여 최종 문서를 생성.
/// HTML, DOCX, Markdown 형식 지원.
/// </summary>
public class DocumentAssemblerTool : IAgentTool
{
    /// <summary>
    /// Besides naming the tool, this value is passed to CheckWritePermissionAsync as the tool
    /// identity.
    /// </summary>
    public string Name => "document_assemble";

    public string Description =>
        "Assemble multiple individually-written sections into a single complete document. " +
        "Use this after writing each section separately with document_plan. " +
        "Supports HTML, DOCX, and Markdown output. " +
        "Automatically adds table of contents, cover page, and section numbering for HTML. " +
        "After assembly, the document is auto-validated for quality issues.";

    /// <summary>
    /// The expression body builds a new schema object on every read; only path, title and sections
    /// are marked required.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "Output file path. Relative to work folder." },
            ["title"] = new() { Type = "string", Description = "Document title" },
            ["sections"] = new()
            {
                Type = "array",
                Description = "Array of section objects: [{\"heading\": \"1. 개요\", \"content\": \"HTML or markdown body...\", \"level\": 1}]. content should be the detailed text for each section.",
                Items = new() { Type = "object" }
            },
            ["format"] = new() { Type = "string", Description = "Output format: html, docx, markdown. Default: html", Enum = ["html", "docx", "markdown"] },
            ["mood"] = new() { Type = "string", Description = "Design theme for HTML output: modern, professional, creative, corporate, dashboard, etc. Default: professional" },
            ["toc"] = new() { Type = "boolean", Description = "Auto-generate table of contents. Default: true" },
            ["cover_subtitle"] = new() { Type = "string", Description = "Subtitle for cover page. If provided, a cover page is added." },
            ["header"] = new() { Type = "string", Description = "Header text for DOCX output." },
            ["footer"] = new() { Type = "string", Description = "Footer text for DOCX output. Use {page} for page number." },
        },
        Required = ["path", "title", "sections"]
    };

    /// <summary>
    /// The steps run in a fixed order: parse arguments, reject empty input, fix the path, check
    /// permissions, create the folder, then write. Nothing touches the disk until both permission
    /// checks pass.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        var path = args.GetProperty("path").GetString() ?? "";
        var title = args.GetProperty("title").GetString() ?? "Document";
        // Format is compared case-sensitively. Any value other than "docx" or "markdown",
        // including a missing one, produces HTML.
        var format = args.TryGetProperty("format", out var fmt) ? fmt.GetString() ?? "html" : "html";
        var mood = args.TryGetProperty("mood", out var m) ? m.GetString() ?? "professional" : "professional";
        // The table of contents is on unless "toc" is present. When it is present, GetBoolean
        // throws for anything but a JSON true or false.
        var useToc = !args.TryGetProperty("toc", out var tocVal) || tocVal.GetBoolean();
        var coverSubtitle = args.TryGetProperty("cover_subtitle", out var cs) ? cs.GetString() : null;
        var headerText = args.TryGetProperty("header", out var hdr) ? hdr.GetString() : null;
        var footerText = args.TryGetProperty("footer", out var ftr) ? ftr.GetString() : null;

        if (!args.TryGetProperty("sections", out var sectionsEl) || sectionsEl.ValueKind != JsonValueKind.Array)
            return ToolResult.Fail("sections 배열이 필요합니다.");

        // 섹션 파싱
        var sections = new List<(string heading, string content, int level)>();
        foreach (var sec in sectionsEl.EnumerateArray())
        {
            var heading = sec.TryGetProperty("heading", out var h) ? h.GetString() ?? "" : "";
            var content = sec.TryGetProperty("content", out var c) ? c.GetString() ?? "" : "";
            // Level defaults to 1; GetInt32 throws if the value is not a JSON number.
            var level = sec.TryGetProperty("level", out var lv) ? lv.GetInt32() : 1;
            // A section is kept when either heading or content has non-blank text. Because dropped
            // entries never enter the list, the HTML anchors section-1, section-2 and so on count
            // only kept sections.
            if (!string.IsNullOrWhiteSpace(heading) || !string.IsNullOrWhiteSpace(content))
                sections.Add((heading, content, level));
        }

        if (sections.Count == 0) return ToolResult.Fail("조립할 섹션이 없습니다.");

        var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);
        // Only for the "Cowork" tab is the path passed through EnsureTimestampedPath, and this
        // happens before the extension is checked.
        if (context.ActiveTab == "Cowork") fullPath = AgentContext.EnsureTimestampedPath(fullPath);

        // 확장자 보정
        var ext = format switch { "docx" => ".docx", "markdown" => ".md", _ => ".html" };
        // The extension is appended, not swapped. "report.txt" with format docx becomes
        // "report.txt.docx", while "Report.HTML" is kept as is because the comparison ignores
        // case.
        if (!fullPath.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) fullPath += ext;

        // Both checks see the final name including the appended extension, so they cover the file
        // actually written.
        if (!context.IsPathAllowed(fullPath)) return ToolResult.Fail($"경로 접근 차단: {fullPath}");
        if (!await context.CheckWritePermissionAsync(Name, fullPath)) return ToolResult.Fail($"쓰기 권한 거부: {fullPath}");

        var dir = System.IO.Path.GetDirectoryName(fullPath);
        // CreateDirectory also creates any missing parent folders and does nothing if the folder
        // exists.
        if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);

        // Any exception from writing or summarising ends here and is returned as a failure
        // carrying only its message.
        try
        {
            string resultMsg;
            switch (format)
            {
                case "docx":
                    resultMsg = AssembleDocx(fullPath, title, sections, headerText, footerText);
                    break;
                case "markdown":
                    resultMsg = AssembleMarkdown(fullPath, title, sections, useToc);
                    break;
                default:
                    resultMsg = AssembleHtml(fullPath, title, sections, mood, useToc, coverSubtitle);
                    break;
            }

            // 결과 요약
            var totalChars = sections.Sum(s => s.content.Length);
            var totalWords = sections.Sum(s => EstimateWordCount(s.content));
            // Pages assume 500 words each with integer division: 1,200 words gives 2, and anything
            // under 1,000 words, including 0, gives 1 through Math.Max.
            var pageEstimate = Math.Max(1, totalWords / 500);

            return ToolResult.Ok(
                $"✅ 문서 조립 완료: {System.IO.Path.GetFileName(fullPath)}\n" +
                $"  섹션: {sections.Count}개 | 글자: {totalChars:N0} | 단어: ~{totalWords:N0} | 예상 페이지: ~{pageEstimate}\n" +
                resultMsg,
                fullPath);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"문서 조립 실패: {ex.Message}");
        }
    }

    /// <summary>HTML 형식으로 조립. 테마 적용 + 목차 + 커버 페이지.</summary>
    private string AssembleHtml(string path, string title,
        List<(string heading, string content, int level)> sections,
        string mood, bool toc, string? coverSubtitle)
    {
        var sb = new StringBuilder();
        // The theme stylesheet comes first in the style block, so the assembler's own rules
        // written after it win over theme rules of equal specificity.
        var css = TemplateService.GetCss(mood);
        var tMood = TemplateService.GetMood(mood);

        // HTML 셸
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"ko\">");
        sb.AppendLine("<head>");
        sb.AppendLine($"<meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{Escape(title)}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(css);

        // 추가 문서 스타일
        sb.AppendLine("""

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

            """);
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");

        // 커버 페이지
        if (!string.IsNullOrWhiteSpace(coverSubtitle))
        {
            sb.AppendLine("<div class=\"cover-page\">");
            sb.AppendLine($"<h1>{Escape(title)}</h1>");
            sb.AppendLine($"<div class=\"subtitle\">{Escape(coverSubtitle)}</div>");
            sb.AppendLine($"<div class=\"date\">{DateTime.Now:yyyy년 MM월 dd일}</div>");
            sb.AppendLine("</div>");
        }

        sb.AppendLine("<div class=\"assembled-doc\">");

        // 제목 (커버 페이지 없을 때)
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
                // Any level above 1 is indented by 20px in the list, mirroring the h3 choice
                // below.
                var indent = sections[i].level > 1 ? " style=\"padding-left:20px\"" : "";
                sb.AppendLine($"<li{indent}><a href=\"#section-{i + 1}\">{Escape(sections[i].heading)}</a></li>");
            }
            sb.AppendLine("</ul>");
            sb.AppendLine("</div>");
        }

        // 섹션 본문
        for (int i = 0; i < sections.Count; i++)
        {
            var (heading, content, level) = sections[i];
            // Level 1 or lower, including 0 and negatives, becomes h2; every deeper level, 3 and
            // up included, becomes h3.
            var tag = level <= 1 ? "h2" : "h3";
            sb.AppendLine($"<{tag} id=\"section-{i + 1}\">{Escape(heading)}</{tag}>");
            // Content is inserted unescaped, so HTML in a section renders as markup. Markdown
            // syntax is not converted and shows as literal text.
            sb.AppendLine($"<div class=\"section-content\">{content}</div>");
        }

        sb.AppendLine("</div>"); // .assembled-doc
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        // The file is written before validation, so reported issues never stop or undo the write.
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);

        // 자동 검증
        var issues = ValidateBasic(sb.ToString());
        return issues.Count > 0
            ? $"  ⚠ 품질 검증 이슈 {issues.Count}건: {string.Join("; ", issues)}"
            : $"  ✓ 품질 검증 통과";
    }

    /// <summary>DOCX 형식으로 조립.</summary>
    private string AssembleDocx(string path, string title,
        List<(string heading, string content, int level)> sections,
        string? headerText, string? footerText)
    {
        // The using declaration disposes the document at method end, which saves and closes the
        // package; the file is complete only after that.
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new Document();
        var body = mainPart.Document.AppendChild(new Body());

        // 제목
        var titlePara = new Paragraph();
        var titleRun = new Run();
        // OpenXML font sizes are in half-points, so "48" is 24pt here, and the headings' "32" and
        // "28" are 16pt and 14pt.
        titleRun.AppendChild(new RunProperties(new Bold(), new FontSize { Val = "48" }));
        titleRun.AppendChild(new Text(title));
        titlePara.AppendChild(titleRun);
        body.AppendChild(titlePara);
        body.AppendChild(new Paragraph()); // 빈 줄

        // 섹션
        foreach (var (heading, content, level) in sections)
        {
            // 섹션 제목
            var headPara = new Paragraph();
            var headRun = new Run();
            headRun.AppendChild(new RunProperties(
                new Bold(),
                new FontSize { Val = level <= 1 ? "32" : "28" },
                new Color { Val = "2B579A" }
            ));
            headRun.AppendChild(new Text(heading));
            headPara.AppendChild(headRun);
            body.AppendChild(headPara);

            // 본문 (Markdown/HTML에서 일반 텍스트 추출)
            var lines = StripHtmlTags(content).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var para = new Paragraph();
                var run = new Run();
                // Preserve keeps inner runs of spaces that Word would otherwise collapse; the
                // single Replace pass in StripHtmlTags can leave some.
                run.AppendChild(new Text(line.Trim()) { Space = SpaceProcessingModeValues.Preserve });
                para.AppendChild(run);
                body.AppendChild(para);
            }

            body.AppendChild(new Paragraph()); // 섹션 간 빈 줄
        }

        // 머리글/바닥글
        if (!string.IsNullOrWhiteSpace(headerText) || !string.IsNullOrWhiteSpace(footerText))
        {
            var sectPr = new SectionProperties();
            if (!string.IsNullOrWhiteSpace(headerText))
            {
                var headerPart = mainPart.AddNewPart<HeaderPart>();
                headerPart.Header = new Header(new Paragraph(new Run(new Text(headerText))));
                sectPr.AppendChild(new HeaderReference { Type = HeaderFooterValues.Default, Id = mainPart.GetIdOfPart(headerPart) });
            }
            if (!string.IsNullOrWhiteSpace(footerText))
            {
                var footerPart = mainPart.AddNewPart<FooterPart>();
                var footerPara = new Paragraph();
                var footerPieces = footerText.Split("{page}");
                for (int i = 0; i < footerPieces.Length; i++)
                {
                    if (i > 0) footerPara.AppendChild(new SimpleField(new Run(new Text("1"))) { Instruction = " PAGE " });
                    if (footerPieces[i].Length > 0)
                        footerPara.AppendChild(new Run(new Text(footerPieces[i]) { Space = SpaceProcessingModeValues.Preserve }));
                }
                footerPart.Footer = new Footer(footerPara);
                sectPr.AppendChild(new FooterReference { Type = HeaderFooterValues.Default, Id = mainPart.GetIdOfPart(footerPart) });
            }
            body.AppendChild(sectPr);
        }

        return $"  ✓ DOCX 조립 완료";
    }

    /// <summary>Markdown 형식으로 조립.</summary>
    private string AssembleMarkdown(string path, string title,
        List<(string heading, string content, int level)> sections, bool toc)
    {
        var sb = new StringBuilder();
        // The title is written as given, so Markdown characters in it take effect.
        sb.AppendLine($"# {title}");
        sb.AppendLine();
        sb.AppendLine($"*작성일: {DateTime.Now:yyyy-MM-dd}*");
        sb.AppendLine();

        // 목차
        if (toc && sections.Count > 1)
        {
            sb.AppendLine("## 목차");
            sb.AppendLine();
            foreach (var (heading, _, _) in sections)
            {
                var anchor = Regex.Replace(heading.Trim().ToLowerInvariant(), @"[^\w\- ]", "").Replace(" ", "-");
                sb.AppendLine($"- [{heading}](#{anchor})");
            }
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine();
        }

        foreach (var (heading, content, level) in sections)
        {
            var prefix = level <= 1 ? "##" : "###";
            sb.AppendLine($"{prefix} {heading}");
            sb.AppendLine();
            // Markdown in content passes through unchanged, while HTML tags turn into spaces and
            // the four handled entities are decoded.
            sb.AppendLine(StripHtmlTags(content));
            sb.AppendLine();
        }

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return $"  ✓ Markdown 조립 완료";
    }

    /// <summary>
    /// Words are estimated as every space plus one, plus Hangul syllables divided by three. "안녕하세요
    /// 세계" has one space and seven syllables in U+AC00–U+D7A3, giving 1 + 1 + 7/3 = 4. Consecutive
    /// spaces each count.
    /// </summary>
    private static int EstimateWordCount(string text)
    {
        // 한국어: 공백 기준 + 한글 음절 수
        if (string.IsNullOrWhiteSpace(text)) return 0;
        var clean = StripHtmlTags(text);
        var spaceWords = clean.Count(c => c == ' ');
        var cjkChars = clean.Count(c => c >= '\uAC00' && c <= '\uD7A3');
        return spaceWords + 1 + cjkChars / 3; // 한글 3글자 ≈ 1단어
    }

    private static string StripHtmlTags(string html)
    {
        // Null or empty input yields an empty string, which lets callers skip their own null
        // checks.
        if (string.IsNullOrEmpty(html)) return "";
        // Any text between angle brackets counts as a tag. The double-space replacement is a
        // single pass, so three spaces shrink to two, not one.
        return System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", " ")
            .Replace("&nbsp;", " ").Replace("&amp;", "&").Replace("&lt;", "<").Replace("&gt;", ">")
            .Replace("  ", " ").Trim();
    }

    /// <summary>기본 품질 검증.</summary>
    private static List<string> ValidateBasic(string html)
    {
        var issues = new List<string>();
        // The 500-character threshold applies to the full string passed in.
        if (html.Length < 500) issues.Add("문서 내용이 매우 짧습니다 (500자 미만)");

        // 빈 섹션 검출
        var emptySections = System.Text.RegularExpressions.Regex.Matches(html,
            @"<h[23][^>]*>[^<]+</h[23]>\s*<div class=""section-content"">\s*</div>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (emptySections.Count > 0) issues.Add($"빈 섹션 {emptySections.Count}개 발견");

        // 플레이스홀더 텍스트 검출
        if (html.Contains("[TODO]", StringComparison.OrdinalIgnoreCase) ||
            html.Contains("[PLACEHOLDER]", StringComparison.OrdinalIgnoreCase) ||
            html.Contains("Lorem ipsum", StringComparison.OrdinalIgnoreCase))
            issues.Add("플레이스홀더 텍스트가 남아있습니다");

        return issues;
    }

    /// <summary>
    /// Ampersands are replaced first. Otherwise the "&amp;" in a freshly produced "&amp;lt;" would
    /// be escaped again into "&amp;amp;lt;".
    /// </summary>
    private static string Escape(string text) =>
        text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
