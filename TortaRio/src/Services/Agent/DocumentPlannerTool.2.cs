/*
 * Turns a document request into a section plan and returns it to the agent as instruction text;
 * the ExecuteAsync path never writes a file itself. ExecuteAsync reads and clamps the arguments
 * and raises the page count when multi-pass is on in settings. It builds sections from the
 * caller's hint or a per-type template, then spreads the word budget across them. When folder-data
 * usage is "passive" or "active", the result is a JSON brief telling the model to read data and
 * save in one call. Otherwise it is a format-specific scaffold (HTML body, document_assemble JSON
 * or Markdown text) for the model to fill in. GenerateHtml, GenerateDocx and GenerateMarkdown
 * write skeleton files straight to disk from the same SectionPlan list.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 문서 계획 도구 — 문서 작성 전 체계적 구조 설계.
///
/// 기능:
/// 1. 문서 유형별 섹션 구조 자동 생성
/// 2. 각 섹션별 목표 단어 수/핵심 포인트 계획
/// 3. 계획서 출력 후 document_assemble로 실행하도록 안내
/// </summary>
public class DocumentPlannerTool : IAgentTool
{
    /// <summary>
    /// Reads the live settings on every call. If Application.Current is not the app's App type, or
    /// SettingsService is null, multi-pass counts as off.
    /// </summary>
    private static bool IsMultiPassEnabled()
        => (System.Windows.Application.Current is App app) && (app.SettingsService?.Settings.Llm.EnableMultiPassDocument ?? false);

    /// <summary>
    /// Uses the same lookup as IsMultiPassEnabled. Any missing link yields "none", which sends
    /// ExecuteAsync down the scaffold path rather than the folder-data path.
    /// </summary>
    private static string GetFolderDataUsage()
        => (System.Windows.Application.Current is App app) ? (app.SettingsService?.Settings.Llm.FolderDataUsage ?? "none") : "none";
    public string Name => "document_plan";
    public string Description =>
        "Create a structured document outline/plan and optionally generate the document file immediately. " +
        "Use this BEFORE generating long documents (3+ pages). " +
        "When multi-pass mode is OFF, this tool directly creates and saves a document file with section headings and key points. " +
        "When multi-pass mode is ON, returns a plan for section-by-section writing via document_assemble.";

    // 정적 JsonSerializerOptions - 매 호출마다 재생성 방지
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// The schema is rebuilt on each access. Only topic is required, and the enum lists are not
    /// checked in ExecuteAsync: unknown types fall through to the report template, and unknown
    /// formats fall through to HTML output.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["topic"] = new() { Type = "string", Description = "Document topic or full user request describing what the document should cover." },
            ["document_type"] = new() { Type = "string", Description = "Type of document: report, proposal, analysis, manual, minutes, presentation, guide. Default: report", Enum = ["report", "proposal", "analysis", "manual", "minutes", "presentation", "guide"] },
            ["target_pages"] = new() { Type = "integer", Description = "Target number of pages (1 page ≈ 500 words). Default: 5" },
            ["format"] = new() { Type = "string", Description = "Output document format: html, docx, markdown. Default: html", Enum = ["html", "docx", "markdown"] },
            ["sections_hint"] = new() { Type = "string", Description = "Optional hint for desired sections/structure (e.g. '서론, 현황분석, 문제점, 개선방안, 결론')" },
            ["reference_summary"] = new() { Type = "string", Description = "Optional summary of reference data already read via file_read (to incorporate into plan)" },
        },
        Required = ["topic"]
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // A missing optional argument and a JSON null both fall back to the same defaults: report,
        // 5 pages, html, and an empty hint and summary.
        var topic = args.GetProperty("topic").GetString() ?? "";
        var docType = args.TryGetProperty("document_type", out var dt)
            ? dt.GetString() ?? "report" : "report";
        var targetPages = args.TryGetProperty("target_pages", out var tp)
            ? tp.GetInt32() : 5;
        var format = args.TryGetProperty("format", out var fmt)
            ? fmt.GetString() ?? "html" : "html";
        var sectionsHint = args.TryGetProperty("sections_hint", out var sh)
            ? sh.GetString() ?? "" : "";
        var refSummary = args.TryGetProperty("reference_summary", out var rs)
            ? rs.GetString() ?? "" : "";

        // A blank topic fails before any planning, because it feeds both the title and the file
        // name.
        if (string.IsNullOrWhiteSpace(topic))
            return Task.FromResult(ToolResult.Fail("topic이 비어있습니다."));

        // Clamps the request to 1..50 pages, so 0 becomes 1 and 80 becomes 50. In standard mode
        // that keeps totalWords between 500 and 25000.
        if (targetPages < 1) targetPages = 1;
        if (targetPages > 50) targetPages = 50;

        // 고품질 모드 확인: 페이지 수(및 단어 수) 50% 증가
        var highQuality = IsMultiPassEnabled();
        var folderDataUsage = GetFolderDataUsage(); // "none" | "passive" | "active"
        // Multi-pass raises the pages by half, rounding up. For example, 5 pages becomes ceil(7.5)
        // = 8 pages and 4000 words, 1 page becomes 2, and the 50-page cap becomes 75 pages and
        // 37500 words.
        var effectivePages = highQuality ? (int)Math.Ceiling(targetPages * 1.5) : targetPages;
        var totalWords = effectivePages * 500;
        // Sections are sized only after effectivePages is known, since DistributeWordCount splits
        // the boosted totalWords, not the requested page count.
        var sections = BuildSections(docType, effectivePages, sectionsHint, refSummary);
        DistributeWordCount(sections, totalWords);

        // 폴더 데이터를 활용해야 하는 경우 (passive/active): 폴더 읽기 안내 포함
        var readFolderFirst = folderDataUsage == "active" || folderDataUsage == "passive";
        // Folder-data mode takes priority over the format scaffolds. Any other folderDataUsage
        // value, including unexpected strings, goes to the scaffold path.
        if (readFolderFirst)
            return ExecuteSinglePassWithData(topic, docType, format, effectivePages, totalWords, sections, folderDataUsage, refSummary);

        // 계획만 출력하고 문서 작성은 별도로 진행 (증분 작성 전략)
        return ExecuteWithAssembleInstructions(topic, docType, format, effectivePages, totalWords, sections, highQuality);
    }

    // ══ 즉시 scaffold 방식 — LLM이 파라미터를 채우기만 하면 됩니다 ══

    /// <summary>
    /// 형식별로 이미 채워진 scaffold를 반환합니다.
    /// LLM은 플레이스홀더 텍스트만 실제 내용으로 교체하면 됩니다.
    /// 파라미터 구조를 LLM이 설계할 필요 없이 복사해서 즉시 사용 가능합니다.
    /// </summary>
    private Task<ToolResult> ExecuteWithAssembleInstructions(
        string topic, string docType, string format,
        int targetPages, int totalWords, List<SectionPlan> sections, bool highQuality)
    {
        var safeTitle = SanitizeFileName(topic);
        // The extension follows the same fallback as the dispatch below: anything other than
        // "docx" or "markdown" gets .html.
        var fileName = safeTitle + (format == "docx" ? ".docx" : format == "markdown" ? ".md" : ".html");
        // The label only tags the summary line; the page and word numbers already include the
        // multi-pass boost.
        var qualityLabel = highQuality ? "[고품질]" : "[표준]";

        if (format == "markdown")
            return ExecuteWithMarkdownScaffold(topic, fileName, sections, targetPages, totalWords, qualityLabel);

        if (format == "docx")
            return ExecuteWithDocxScaffold(topic, fileName, sections, targetPages, totalWords, qualityLabel);

        // HTML is the fallback scaffold for every format not matched above.
        return ExecuteWithHtmlScaffold(topic, fileName, sections, targetPages, totalWords, qualityLabel);
    }

    // ── HTML scaffold: 구조 주석 + body HTML 템플릿 ──

    private Task<ToolResult> ExecuteWithHtmlScaffold(
        string topic, string fileName,
        List<SectionPlan> sections, int targetPages, int totalWords,
        string label)
    {
        // Each section becomes an h2 followed by an HTML comment carrying its word target, key
        // points and suggested elements. This lets the model see the plan inside the very body it
        // is asked to write.
        var sectionHtml = new StringBuilder();
        foreach (var sec in sections)
        {
            var hints = SuggestHtmlElements(sec.KeyPoints);
            sectionHtml.AppendLine($"<h2>{Escape(sec.Heading)}</h2>");
            // The HTML comment opened here is closed only at the end of the next line. The two
            // lines must stay paired, or the comment would swallow the following heading.
            sectionHtml.AppendLine($"<!-- 목표 {sec.TargetWords}단어 | 핵심: {string.Join(", ", sec.KeyPoints)}");
            sectionHtml.AppendLine($"     활용 가능 요소(내용에 맞게 자유 선택): {hints} -->");
            sectionHtml.AppendLine();
        }

        var scaffold = new StringBuilder();
        scaffold.AppendLine($"📋 문서 개요 생성 완료 {label} ({sections.Count}개 섹션, {targetPages}페이지/{totalWords}단어)");
        scaffold.AppendLine();
        scaffold.AppendLine("## 즉시 실행: html_create 호출");
        scaffold.AppendLine($"path: \"{fileName}\"");
        scaffold.AppendLine($"title: \"{topic}\"");
        // html_create options are fixed here and do not depend on docType.
        scaffold.AppendLine("toc: true, numbered: true, mood: \"professional\"");
        scaffold.AppendLine($"cover: {{\"title\": \"{topic}\", \"author\": \"TortaRio Agent\"}}");
        scaffold.AppendLine();
        scaffold.AppendLine("body에 아래 섹션 구조를 기반으로 각 섹션의 내용과 시각화를 자유롭게 작성하세요:");
        scaffold.AppendLine("(주석의 '활용 가능 요소'는 참고용이며, 내용에 맞게 다른 요소를 써도 됩니다)");
        scaffold.AppendLine();
        scaffold.AppendLine("--- body 시작 ---");
        scaffold.Append(sectionHtml);
        scaffold.AppendLine("--- body 끝 ---");
        scaffold.AppendLine();
        scaffold.AppendLine("⚠ html_create를 지금 즉시 호출하세요. 모든 섹션에 충분한 실제 내용을 작성하세요.");

        // Nothing is written to disk; the whole scaffold is returned as a successful text result
        // in an already completed Task.
        return Task.FromResult(ToolResult.Ok(scaffold.ToString()));
    }

    /// <summary>키워드 기반으로 적합한 HTML 시각화 요소를 자동 추천 (최대 4개).</summary>
    private static string SuggestHtmlElements(List<string> keyPoints)
    {
        // Key points are joined and lowercased once, so each group test is a plain substring
        // check. Lowercasing only matters for Latin keywords such as "swot". Substring matching
        // also means "목표 대비" triggers the strategy group through "목표".
        var joined = string.Join(" ", keyPoints).ToLowerInvariant();
        var suggestions = new List<string>();

        // 비교 데이터 → table, bar chart
        if (ContainsAny(joined, "매출", "실적", "통계", "수치", "비교", "현황", "지표", "점유율", "비율", "순위", "성과"))
        {
            suggestions.Add("table(데이터 정리)");
            suggestions.Add("div.chart-bar(수치 시각화)");
        }
        // 장단점, 강점/약점
        if (ContainsAny(joined, "강점", "약점", "기회", "위협", "swot", "리스크", "문제점", "장점", "단점"))
        {
            suggestions.Add("div.grid-2(항목 대비)");
            suggestions.Add("callout-warning/callout-tip");
        }
        // 전략, 계획
        if (ContainsAny(joined, "전략", "제안", "방안", "계획", "방향", "로드맵", "목표"))
        {
            suggestions.Add("callout-info(핵심 전략)");
            suggestions.Add("span.badge-blue/green(구분 배지)");
        }
        // 프로세스, 단계
        if (ContainsAny(joined, "일정", "단계", "절차", "프로세스", "과정", "순서", "연혁", "역사"))
        {
            suggestions.Add("div.timeline(단계/일정)");
        }
        // 달성률
        if (ContainsAny(joined, "달성", "진행", "완료", "목표 대비", "진척"))
        {
            suggestions.Add("div.progress(달성률)");
        }
        // 분류, 구성
        if (ContainsAny(joined, "종류", "유형", "분류", "구성", "항목", "요소", "구분"))
        {
            suggestions.Add("div.grid-3.card(항목 카드)");
        }
        // 결론
        if (ContainsAny(joined, "핵심", "요약", "결론", "시사점", "포인트"))
        {
            suggestions.Add("blockquote(핵심 메시지)");
        }

        // 기본 추천 (항상 포함)
        suggestions.Add("p/ul/ol(일반 서술)");

        // The default entry is appended last, so Take(4) drops it once four earlier suggestions
        // exist. For example, "핵심 인사이트 문제점 기회" hits the risk group and the conclusion group,
        // giving grid-2, callout-warning/tip, blockquote and p/ul/ol. "데이터 분석 비교 추세" hits only the
        // data group, giving table, chart-bar and p/ul/ol.
        return string.Join(" | ", suggestions.Distinct().Take(4));
    }

    /// <summary>
    /// Uses an ordinal, case-sensitive Contains and stops at the first hit, which is why the caller
    /// lowercases the text first.
    /// </summary>
    private static bool ContainsAny(string text, params string[] keywords)
        => keywords.Any(k => text.Contains(k));

    // ── DOCX scaffold: JSON sections 배열 형태 템플릿 ──

    private Task<ToolResult> ExecuteWithDocxScaffold(
        string topic, string fileName,
        List<SectionPlan> sections, int targetPages, int totalWords,
        string label)
    {
        // Select is lazy, so these anonymous objects are created when Serialize enumerates them.
        // Each content value is a bracketed instruction that the model replaces with real text.
        var sectionsJson = sections.Select(s =>
            new
            {
                heading = s.Heading,
                content = $"[{s.Heading} 내용을 {s.TargetWords}단어 이상으로 작성. 핵심 항목: {string.Join(", ", s.KeyPoints)}]",
                level = s.Level
            });

        var paramJson = JsonSerializer.Serialize(new
        {
            path = fileName,
            title = topic,
            outputFormat = "docx",
            author = "TortaRio Agent",
            sections = sectionsJson
        }, _jsonOptions);

        var scaffold = new StringBuilder();
        scaffold.AppendLine($"📋 문서 개요 생성 완료 {label} ({sections.Count}개 섹션, {targetPages}페이지/{totalWords}단어)");
        // Only the bracketed content strings are meant to change; path, title, heading and level
        // are already final.
        scaffold.AppendLine("아래 document_assemble 파라미터에서 각 sections[].content의 [내용...] 부분을 실제 내용으로 채워서 즉시 호출하세요.");
        scaffold.AppendLine();
        scaffold.AppendLine("## 즉시 실행: document_assemble 호출 파라미터");
        scaffold.AppendLine(paramJson);
        scaffold.AppendLine("⚠ 주의: 설명하지 말고 document_assemble 도구를 지금 즉시 호출하세요.");

        return Task.FromResult(ToolResult.Ok(scaffold.ToString()));
    }

    // ── Markdown scaffold: 완성 가능한 마크다운 템플릿 ──

    private Task<ToolResult> ExecuteWithMarkdownScaffold(
        string topic, string fileName,
        List<SectionPlan> sections, int targetPages, int totalWords,
        string label)
    {
        var mdContent = new StringBuilder();
        mdContent.AppendLine($"# {topic}");
        mdContent.AppendLine();
        // The date comes from the local clock at planning time, not at the time the file is saved.
        mdContent.AppendLine($"*작성일: {DateTime.Now:yyyy-MM-dd}*");
        mdContent.AppendLine();
        foreach (var sec in sections)
        {
            mdContent.AppendLine($"## {sec.Heading}");
            mdContent.AppendLine();
            // The HTML comment stays inside the Markdown as a hidden note of the word target and
            // key points.
            mdContent.AppendLine($"<!-- 목표 {sec.TargetWords}단어 | 핵심: {string.Join(" / ", sec.KeyPoints)} -->");
            mdContent.AppendLine($"[{sec.Heading} 내용을 {sec.TargetWords}단어 이상으로 상세히 작성하세요]");
            mdContent.AppendLine();
        }

        var scaffold = new StringBuilder();
        scaffold.AppendLine($"📋 문서 개요 생성 완료 {label} ({sections.Count}개 섹션, {targetPages}페이지/{totalWords}단어)");
        scaffold.AppendLine("아래 file_write 파라미터에서 각 섹션의 [내용...] 부분을 실제 내용으로 채워서 즉시 호출하세요.");
        scaffold.AppendLine();
        scaffold.AppendLine("## 즉시 실행: file_write 호출");
        scaffold.AppendLine($"- path: \"{fileName}\"");
        scaffold.AppendLine("- content (각 [내용...] 부분을 실제 내용으로 교체):");
        // The Markdown body is pasted whole as the file_write content, with its placeholders still
        // in place.
        scaffold.AppendLine(mdContent.ToString());
        scaffold.AppendLine("⚠ 주의: 설명하지 말고 file_write 도구를 지금 즉시 호출하세요. 모든 섹션에 실제 내용을 작성하세요.");

        return Task.FromResult(ToolResult.Ok(scaffold.ToString()));
    }

    // ══ 단일 패스+폴더 데이터 실행 ══

    /// <summary>
    /// 데이터 기반 단일 패스: 폴더 데이터를 읽고 하나의 완전한 문서를 작성·저장하도록 안내합니다.
    /// 에이전트 루프의 LLM이 직접 문서를 생성하고 지정된 도구로 한 번에 저장합니다.
    /// </summary>
    private Task<ToolResult> ExecuteSinglePassWithData(
        string topic, string docType, string format, int targetPages, int totalWords,
        List<SectionPlan> sections, string folderDataUsage, string refSummary)
    {
        // The extension and save tool are chosen together: docx uses docx_create, markdown uses
        // file_write, and anything else uses html_create with .html. The docx scaffold path
        // instead points at document_assemble.
        var ext = format == "docx" ? ".docx" : format == "markdown" ? ".md" : ".html";
        var toolName = format == "docx" ? "docx_create" : format == "markdown" ? "file_write" : "html_create";
        var fileName = SanitizeFileName(topic) + ext;
        // A non-blank summary means the brief tells the model to skip the folder reading and
        // analysis phases.
        var hasRefData = !string.IsNullOrWhiteSpace(refSummary);

        // With the camelCase policy, SectionPlan serializes as id, heading, level, targetWords and
        // keyPoints. When there is no summary, referenceData is written as JSON null, because the
        // default options keep null properties.
        var paramJson = JsonSerializer.Serialize(new
        {
            topic,
            documentType = docType,
            outputFormat = format,
            targetPages,
            totalWords,
            outputFile = fileName,
            plannedSections = sections,
            referenceData = hasRefData ? refSummary : null,
            instructions = new
            {
                action = "single-pass-with-data",
                folderDataUsage,
                phase1_read = hasRefData
                    ? "Reference data is already provided above. Skip to step 3."
                    : "Use folder_map to scan the work folder, then use document_read to read RELEVANT files only.",
                phase2_analyze = hasRefData ? "(skipped)" : "Summarize the key findings from the folder documents relevant to the topic.",
                phase3_write = $"Write the COMPLETE document content covering ALL sections above, incorporating folder data.",
                phase4_save = $"Save the document using {toolName} with the path '{fileName}'. " +
                              $"Write ALL sections in a SINGLE tool call. Do NOT split into multiple calls.",
                budget = $"Minimize LLM calls. Read data → write complete document → save. Maximum 3 iterations."
            }
        }, _jsonOptions);

        var note = hasRefData
            ? "참조 데이터가 이미 제공되었습니다. 바로 문서를 작성하세요."
            : $"폴더 데이터 활용 모드({folderDataUsage})가 활성화되어 있습니다. 먼저 관련 데이터를 읽은 후 문서를 작성하세요.";

        // Short plain-text instructions come first and the indented JSON brief follows after a
        // blank line.
        return Task.FromResult(ToolResult.Ok(
            $"📋 문서 개요가 생성되었습니다 [싱글패스+데이터활용] ({sections.Count}개 섹션, 목표 {targetPages}페이지/{totalWords}단어).\n" +
            $"{note}\n" +
            $"작성 완료 후 {toolName}로 '{fileName}' 파일에 저장하세요.\n\n" +
            paramJson));
    }

    // ══ HTML 생성 (순수 문서 전용 — 계획서 텍스트 없이 HTML만 저장) ══

    private static void GenerateHtml(string path, string title, string docType, List<SectionPlan> sections)
    {
        // The theme CSS from TemplateService is emitted first, so the local .doc rules below can
        // build on it.
        var css = TemplateService.GetCss("professional");
        var sb = new StringBuilder();

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"ko\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{Escape(title)}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(css);
        // The rules use var(--accent, #4B5EFC), so the theme's accent color applies when it is
        // defined and the literal color is used otherwise.
        sb.AppendLine(@"
.doc { max-width: 900px; margin: 0 auto; padding: 40px 30px 60px; }
.doc h1 { font-size: 28px; margin-bottom: 8px; border-bottom: 3px solid var(--accent, #4B5EFC); padding-bottom: 10px; }
.doc h2 { font-size: 22px; margin-top: 36px; margin-bottom: 12px; border-bottom: 2px solid var(--accent, #4B5EFC); padding-bottom: 6px; }
.doc .meta { color: #888; font-size: 13px; margin-bottom: 24px; }
.doc .section { line-height: 1.8; margin-bottom: 20px; }
.doc .toc { background: #f8f9fa; border-radius: 12px; padding: 20px 28px; margin: 24px 0 32px; }
.doc .toc h3 { margin-top: 0; }
.doc .toc a { color: inherit; text-decoration: none; }
.doc .toc a:hover { text-decoration: underline; }
.doc .toc ul { list-style: none; padding-left: 0; }
.doc .toc li { padding: 4px 0; }
.doc .key-point { background: #f0f4ff; border-left: 4px solid var(--accent, #4B5EFC); padding: 12px 16px; margin: 12px 0; border-radius: 0 8px 8px 0; }
@media print { .doc h2 { page-break-before: auto; } }
");
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("<div class=\"doc\">");
        sb.AppendLine($"<h1>{Escape(title)}</h1>");
        // The docType label comes from GetDocTypeLabel, so "manual" and "guide" show the same
        // label.
        sb.AppendLine($"<div class=\"meta\">문서 유형: {Escape(GetDocTypeLabel(docType))} | 작성일: {DateTime.Now:yyyy-MM-dd} | 섹션: {sections.Count}개</div>");

        // 목차
        if (sections.Count > 1)
        {
            // The table of contents is emitted only for two or more sections. Its anchors sec-1,
            // sec-2 and so on come from the loop index and match the h2 ids below, not
            // SectionPlan.Id.
            sb.AppendLine("<div class=\"toc\">");
            sb.AppendLine("<h3>📋 목차</h3>");
            sb.AppendLine("<ul>");
            for (int i = 0; i < sections.Count; i++)
            {
                sb.AppendLine($"<li><a href=\"#sec-{i + 1}\">{Escape(sections[i].Heading)}</a></li>");
            }
            sb.AppendLine("</ul>");
            sb.AppendLine("</div>");
        }

        // 섹션 본문
        for (int i = 0; i < sections.Count; i++)
        {
            var sec = sections[i];
            sb.AppendLine($"<h2 id=\"sec-{i + 1}\">{Escape(sec.Heading)}</h2>");
            sb.AppendLine("<div class=\"section\">");
            foreach (var kp in sec.KeyPoints)
            {
                sb.AppendLine($"<div class=\"key-point\">");
                sb.AppendLine($"<strong>▸ {Escape(kp)}</strong>");
                // The section target is split evenly over its key points, so 483 words over 3
                // points shows about 161. Math.Max prevents a zero divisor.
                sb.AppendLine($"<p>{Escape(kp)}에 대한 상세 내용을 여기에 작성합니다. (목표: 약 {sec.TargetWords / Math.Max(1, sec.KeyPoints.Count)}단어)</p>");
                sb.AppendLine($"</div>");
            }
            sb.AppendLine("</div>");
        }

        sb.AppendLine("</div>"); // .doc
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        // Encoding.UTF8 makes File.WriteAllText emit a byte-order mark before the text.
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    // ══ DOCX 생성 ══

    private static void GenerateDocx(string path, string title, List<SectionPlan> sections)
    {
        // The using declaration disposes the package when the method returns, and disposal is what
        // saves the document parts to path.
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(
            path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
        // All paragraphs are appended to this one body in order; no section or style parts are
        // created.
        var body = mainPart.Document.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Body());

        // 제목
        AddDocxParagraph(body, title, bold: true, fontSize: "48");
        // Font sizes are OOXML half-points: 48 gives a 24pt title, 32 gives 16pt headings and 20
        // or 22 give 10–11pt text. Empty paragraphs serve as vertical spacing.
        AddDocxParagraph(body, $"작성일: {DateTime.Now:yyyy-MM-dd}", fontSize: "20", color: "888888");
        AddDocxParagraph(body, "", fontSize: "22");

        foreach (var sec in sections)
        {
            // The color is a hex RGB value without a leading #, as OOXML expects.
            AddDocxParagraph(body, sec.Heading, bold: true, fontSize: "32", color: "2B579A");
            foreach (var kp in sec.KeyPoints)
            {
                AddDocxParagraph(body, $"▸ {kp}", bold: true, fontSize: "22");
                AddDocxParagraph(body, $"{kp}에 대한 상세 내용을 여기에 작성합니다.", fontSize: "22");
            }
            AddDocxParagraph(body, "", fontSize: "22");
        }
    }

    private static void AddDocxParagraph(DocumentFormat.OpenXml.Wordprocessing.Body body, string text,
        bool bold = false, string fontSize = "22", string? color = null)
    {
        var para = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
        var run = new DocumentFormat.OpenXml.Wordprocessing.Run();
        var rp = new DocumentFormat.OpenXml.Wordprocessing.RunProperties();
        // Each paragraph holds exactly one run. The run properties are appended before the text,
        // because the schema requires them first in a run.
        rp.FontSize = new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = fontSize };
        if (bold) rp.Bold = new DocumentFormat.OpenXml.Wordprocessing.Bold();
        if (color != null) rp.Color = new DocumentFormat.OpenXml.Wordprocessing.Color { Val = color };
        run.AppendChild(rp);
        var t = new DocumentFormat.OpenXml.Wordprocessing.Text(text);
        // Preserve keeps leading and trailing spaces that Word would otherwise strip from the
        // text.
        t.Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve;
        run.AppendChild(t);
        para.AppendChild(run);
        body.AppendChild(para);
    }

    // ══ Markdown 생성 ══

    private static void GenerateMarkdown(string path, string title, List<SectionPlan> sections)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# {title}");
        sb.AppendLine();
        sb.AppendLine($"*작성일: {DateTime.Now:yyyy-MM-dd}*");
        sb.AppendLine();

        if (sections.Count > 1)
        {
            sb.AppendLine("## 목차");
            sb.AppendLine();
            foreach (var sec in sections)
            {
                // The anchor is built by replacing spaces with hyphens and lowercasing, so "1. 개요"
                // links to "#1.-개요".
                sb.AppendLine($"- [{sec.Heading}](#{sec.Heading.Replace(" ", "-").ToLowerInvariant()})");
            }
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine();
        }

        foreach (var sec in sections)
        {
            sb.AppendLine($"## {sec.Heading}");
            sb.AppendLine();
            foreach (var kp in sec.KeyPoints)
            {
                // Each key point becomes an h3 with one placeholder paragraph; no word targets
                // appear in this output.
                sb.AppendLine($"### ▸ {kp}");
                sb.AppendLine();
                sb.AppendLine($"{kp}에 대한 상세 내용을 여기에 작성합니다.");
                sb.AppendLine();
            }
        }

        // The whole file content is replaced in one write, with a UTF-8 byte-order mark.
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    // ══ 섹션 구조 생성 ══

    private static List<SectionPlan> BuildSections(string docType, int pages, string hint, string refSummary)
    {
        // 사용자 지정 섹션으로 대체
        if (!string.IsNullOrWhiteSpace(hint))
        {
            // The hint is split on comma, slash, arrow and newline, with empty pieces dropped and
            // the rest trimmed. For example, "서론, 현황분석 → 결론" yields three sections. When a hint is
            // given, it replaces the docType template entirely.
            var custom = hint.Split(new[] { ',', '/', '→', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var result = new List<SectionPlan>();
            for (int i = 0; i < custom.Length; i++)
            {
                // The regex strips the caller's own leading numbering before renumbering, so "2)
                // 현황" as the first piece becomes "1. 현황". The (?!\d) lookahead keeps text such as
                // "1.5배 성장" intact. The key point still uses the unstripped piece.
                result.Add(new SectionPlan
                {
                    Id = $"sec-{i + 1}",
                    Heading = $"{i + 1}. {System.Text.RegularExpressions.Regex.Replace(custom[i], @"^\d+(?:\.\d+)*[.)](?!\d)\s*", "")}",
                    Level = 1,
                    KeyPoints = [custom[i] + " 관련 핵심 내용을 상세히 작성"]
                });
            }
            // Only without a hint does docType pick a fixed template. "presentation", "report" and
            // unknown types all get the six-section report layout.
            return result;
        }

        // docType별 기본 섹션 구조
        return docType switch
        {
            "proposal" => new List<SectionPlan>
            {
                new() { Id = "sec-1", Heading = "1. 개요", Level = 1, KeyPoints = ["배경", "목적", "범위"] },
                new() { Id = "sec-2", Heading = "2. 현황 분석", Level = 1, KeyPoints = ["현재 상황", "문제점 식별"] },
                new() { Id = "sec-3", Heading = "3. 제안 내용", Level = 1, KeyPoints = ["핵심 제안", "기대 효과", "실행 방안"] },
                new() { Id = "sec-4", Heading = "4. 추진 일정", Level = 1, KeyPoints = ["단계별 일정", "마일스톤"] },
                new() { Id = "sec-5", Heading = "5. 소요 자원", Level = 1, KeyPoints = ["인력", "예산", "장비"] },
                new() { Id = "sec-6", Heading = "6. 기대 효과 및 결론", Level = 1, KeyPoints = ["정량적 효과", "정성적 효과", "결론"] },
            },
            "analysis" => new List<SectionPlan>
            {
                new() { Id = "sec-1", Heading = "1. 분석 개요", Level = 1, KeyPoints = ["분석 목적", "분석 범위", "방법론"] },
                new() { Id = "sec-2", Heading = "2. 데이터 현황", Level = 1, KeyPoints = ["데이터 출처", "기본 통계", "데이터 품질"] },
                new() { Id = "sec-3", Heading = "3. 정량 분석", Level = 1, KeyPoints = ["수치 분석", "추세", "비교"] },
                new() { Id = "sec-4", Heading = "4. 정성 분석", Level = 1, KeyPoints = ["패턴", "인사이트", "이상치"] },
                new() { Id = "sec-5", Heading = "5. 종합 해석", Level = 1, KeyPoints = ["핵심 발견", "시사점"] },
                new() { Id = "sec-6", Heading = "6. 결론 및 권장사항", Level = 1, KeyPoints = ["결론", "조치 방안", "추가 분석 필요 항목"] },
            },
            "manual" or "guide" => new List<SectionPlan>
            {
                new() { Id = "sec-1", Heading = "1. 소개", Level = 1, KeyPoints = ["목적", "대상 독자", "사전 요구사항"] },
                new() { Id = "sec-2", Heading = "2. 시작하기", Level = 1, KeyPoints = ["설치", "초기 설정", "기본 사용법"] },
                new() { Id = "sec-3", Heading = "3. 주요 기능", Level = 1, KeyPoints = ["기능별 상세 설명", "사용 예시"] },
                new() { Id = "sec-4", Heading = "4. 고급 기능", Level = 1, KeyPoints = ["고급 설정", "커스터마이징", "자동화"] },
                new() { Id = "sec-5", Heading = "5. 문제 해결", Level = 1, KeyPoints = ["자주 묻는 질문", "에러 대응", "지원 정보"] },
            },
            "minutes" => new List<SectionPlan>
            {
                new() { Id = "sec-1", Heading = "1. 회의 정보", Level = 1, KeyPoints = ["일시", "참석자", "장소"] },
                new() { Id = "sec-2", Heading = "2. 안건 및 논의", Level = 1, KeyPoints = ["안건별 논의 내용", "주요 의견"] },
                new() { Id = "sec-3", Heading = "3. 결정 사항", Level = 1, KeyPoints = ["합의 내용", "변경 사항"] },
                new() { Id = "sec-4", Heading = "4. 액션 아이템", Level = 1, KeyPoints = ["담당자", "기한", "세부 내용"] },
                new() { Id = "sec-5", Heading = "5. 다음 회의", Level = 1, KeyPoints = ["예정일", "주요 안건"] },
            },
            _ => new List<SectionPlan> // "report" default
            {
                new() { Id = "sec-1", Heading = "1. 개요", Level = 1, KeyPoints = ["배경", "목적", "범위"] },
                new() { Id = "sec-2", Heading = "2. 현황", Level = 1, KeyPoints = ["현재 상태", "주요 지표"] },
                new() { Id = "sec-3", Heading = "3. 분석", Level = 1, KeyPoints = ["데이터 분석", "비교", "추세"] },
                new() { Id = "sec-4", Heading = "4. 주요 발견", Level = 1, KeyPoints = ["핵심 인사이트", "문제점", "기회"] },
                new() { Id = "sec-5", Heading = "5. 제안", Level = 1, KeyPoints = ["개선 방안", "실행 계획"] },
                new() { Id = "sec-6", Heading = "6. 결론", Level = 1, KeyPoints = ["요약", "기대 효과", "향후 과제"] },
            },
        };
    }

    private static void DistributeWordCount(List<SectionPlan> sections, int totalWords)
    {
        // A hint made only of separators, such as ",/", produces no sections, and this guard
        // covers that case.
        if (sections.Count == 0) return;

        // 첫 번째(개요)와 마지막(결론) 섹션은 가중치를 적게
        var weights = new double[sections.Count];
        for (int i = 0; i < sections.Count; i++)
        {
            // End sections weigh 0.7 and inner ones 1.2. With a single section, that one weight is
            // also the total, so it receives the whole budget.
            weights[i] = (i == 0 || i == sections.Count - 1) ? 0.7 : 1.2;
        }

        var totalWeight = weights.Sum();
        for (int i = 0; i < sections.Count; i++)
        {
            // With 6 sections and 2500 words, the weight total is 6.2: the ends get (int)282.3 =
            // 282 and the inner sections get (int)483.9 = 483, for a sum of 2496 after truncation.
            // The 100-word floor can push the sum past the budget: 10 sections on 500 words
            // compute 31 and 54, and all become 100.
            sections[i].TargetWords = Math.Max(100, (int)(totalWords * weights[i] / totalWeight));
        }
    }

    // ══ 유틸 ══

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // The name is cut to 60 characters before replacement. Replacing keeps the length, and
        // trimming then removes surrounding spaces and trailing dots, so "A/B 분석." becomes "A_B
        // 분석".
        var safe = name.Length > 60 ? name.Substring(0, 60) : name;
        foreach (var c in invalid) safe = safe.Replace(c, '_');
        return safe.Trim().TrimEnd('.');
    }

    /// <summary>
    /// Only the HTML meta line uses this label. "presentation" has its own label here, even though
    /// its sections come from the report template.
    /// </summary>
    private static string GetDocTypeLabel(string docType) => docType switch
    {
        "proposal" => "제안서",
        "analysis" => "분석 보고서",
        "manual" or "guide" => "매뉴얼/가이드",
        "minutes" => "회의록",
        "presentation" => "프레젠테이션",
        _ => "보고서",
    };

    /// <summary>
    /// Only &amp;, &lt; and &gt; are escaped, which is enough for element text. &amp; is replaced
    /// first so that the entities added afterwards are not escaped again.
    /// </summary>
    private static string Escape(string text)
        => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>섹션 계획 — 문서의 구조를 설계하는 데이터 클래스.</summary>
    private class SectionPlan
    {
        /// <summary>
        /// Id and Heading use the "sec-n" and "n. " numbering set by BuildSections.
        /// </summary>
        public string Id { set; get; } = "";
        public string Heading { set; get; } = "";
        public int Level { set; get; } = 1;
        /// <summary>
        /// The default of 300 is replaced by DistributeWordCount before any output is built in
        /// ExecuteAsync.
        /// </summary>
        public int TargetWords { set; get; } = 300;
        public List<string> KeyPoints { set; get; } = [];
    }
}
