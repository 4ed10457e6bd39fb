/*
 * Turns a document request into a writing plan and sends back instructions as text. It never
 * writes the document itself on this path. ExecuteAsync reads and clamps the arguments and works
 * out a word budget. It builds a section list from a hint or from the document type, then mutates
 * that list in place to give each section a target word count. If the folder-data setting is
 * "active" or "passive", the caller gets a JSON plan with numbered data-reading steps. Otherwise
 * the format picks a scaffold that tells the caller to run html_create, document_assemble or
 * file_write. The Generate* helpers are separate: they write a placeholder HTML, DOCX or Markdown
 * file straight to disk from the same section list.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace TortaRio.Services.Agent;

/// <summary>
/// 긴 문서 생성 전에 섹션 구조(개요)를 먼저 빌드하는 계획 도구.
/// LLM이 개요를 만든 후 document_assemble로 섹션별 작성하는 2-pass 워크플로의
/// 첫 단계. 문서 유형별 기본 섹션 구조를 제공하고, 사용자가 문서 작성을
/// 요청했을 때 즉시 실행 가능한 JSON 계획을 반환합니다.
/// </summary>
public class DocumentPlannerTool : IAgentTool
{
    /// <summary>
    /// The result texts below name other tools by string (html_create, document_assemble,
    /// file_write, docx_create, folder_map, document_read), so renaming any of them means editing
    /// those literals too.
    /// </summary>
    public string Name => "document_plan";
    public string Description =>
        "Create a structured document outline/plan and optionally generate the document file immediately. " +
        "Use this BEFORE generating long documents (3+ pages). " +
        "When multi-pass mode is OFF, this tool directly creates and saves a document file with section headings and key points. " +
        "When multi-pass mode is ON, returns a plan for section-by-section writing via document_assemble.";

    /// <summary>
    /// Only topic is required. The enums limit what the schema advertises, but ExecuteAsync does
    /// not reject other values: an unknown format falls through to HTML, and an unknown
    /// document_type gets the default report sections.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["topic"] = new() { Type = "string", Description = "Document topic or full user request describing what the document should cover." },
            ["document_type"] = new() { Type = "string", Description = "Type of document: report, proposal, analysis, manual, minutes, presentation, guide. Default: report",
                Enum = ["report", "proposal", "analysis", "manual", "minutes", "presentation", "guide"] },
            ["target_pages"] = new() { Type = "integer", Description = "Target number of pages (1 page ≈ 500 words). Default: 5" },
            ["format"] = new() { Type = "string", Description = "Output document format: html, docx, markdown. Default: html",
                Enum = ["html", "docx", "markdown"] },
            ["sections_hint"] = new() { Type = "string", Description = "Optional hint for desired sections/structure (e.g. '서론, 현황분석, 문제점, 개선방안, 결론')" },
            ["reference_summary"] = new() { Type = "string", Description = "Optional summary of reference data already read via file_read (to incorporate into plan)" },
        },
        Required = ["topic"]
    };

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>설정에서 멀티패스 문서 활성화 여부를 읽습니다.</summary>
    private static bool IsMultiPassEnabled(AgentContext context)
        => context.Llm?.EnableMultiPassDocument ?? false;

    /// <summary>설정에서 폴더 데이터 활용 모드를 읽습니다.</summary>
    private static string GetFolderDataUsage(AgentContext context)
        => context.Llm?.FolderDataUsage ?? "none";

    /// <summary>
    /// Runs synchronously and returns a completed task. The section list is built and its word
    /// counts are filled in before the branch, so both output paths see the same budget.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // GetProperty throws when "topic" is absent and GetString throws when it is not a string,
        // so the schema's Required entry is relied on here. A JSON null becomes an empty string
        // and is rejected just below.
        var topic = args.GetProperty("topic").GetString() ?? "";
        var docType = args.TryGetProperty("document_type", out var dt) ? dt.GetString() ?? "report" : "report";

        // GetInt32 throws when target_pages is not an integer that fits in an int, for example a
        // string "5" or 5.5. Only a missing property falls back to 5.
        var targetPages = args.TryGetProperty("target_pages", out var p) ? p.GetInt32() : 5;
        var format = args.TryGetProperty("format", out var f) ? f.GetString() ?? "html" : "html";
        var hint = args.TryGetProperty("sections_hint", out var h) ? h.GetString() ?? "" : "";
        var refSummary = args.TryGetProperty("reference_summary", out var r) ? r.GetString() ?? "" : "";

        // A topic that is empty or only whitespace fails here, before any planning or file-name
        // work happens.
        if (string.IsNullOrWhiteSpace(topic))
            return Task.FromResult(ToolResult.Fail("topic이 비어있습니다."));

        // 분량 범위 제한
        if (targetPages < 1) targetPages = 1;
        // Clamps the page count to the range 1..50, so 0 becomes 1 and 80 becomes 50. The clamp
        // runs before the quality multiplier is applied.
        if (targetPages > 50) targetPages = 50;

        // 높은 품질 모드: 설정에서 멀티패스 문서 활성 상태면 고품질 사용
        var highQuality = IsMultiPassEnabled(context);

        // 폴더 데이터 활용 모드
        var folderDataUsage = GetFolderDataUsage(context);

        // 고품질 모드면 분량 보정계수 적용
        var multiplier = highQuality ? 1.5 : 1.0;
        // Worked example: 5 pages with multi-pass on gives Ceiling(7.5) = 8 pages and 4000 words;
        // with it off, 5 pages and 2500 words. The largest possible budget is Ceiling(75) = 75
        // pages, or 37500 words.
        var effectiveTargetPages = (int)Math.Ceiling(targetPages * multiplier);
        var totalWords = effectiveTargetPages * 500;

        // 섹션 후보 추출
        var sections = BuildSections(docType, effectiveTargetPages, hint, refSummary);

        // 섹션별 타겟 단어 수 배분
        DistributeWordCount(sections, totalWords);

        // 폴더 데이터 활용 시 — 데이터 읽기 후 완성 문서 작성 유도
        if (folderDataUsage is "active" or "passive")
        {
            // Folder-data mode takes precedence over the format scaffolds whatever the quality
            // setting is. Any other setting value, including the "none" default, goes on to the
            // scaffold path.
            return ExecuteSinglePassWithData(topic, docType, format,
                effectiveTargetPages, totalWords, sections, folderDataUsage, refSummary);
        }

        // 형식별 scaffold와 도구 호출 지시 반환
        return ExecuteWithAssembleInstructions(topic, docType, format,
            effectiveTargetPages, totalWords, sections, highQuality);
    }

    /// <summary>
    /// 문서 생성 모드 — 형식에 따라 scaffold 생성 후 도구 호출 유도.
    /// </summary>
    private Task<ToolResult> ExecuteWithAssembleInstructions(
        string topic, string docType, string format,
        int targetPages, int totalWords, List<SectionPlan> sections,
        bool highQuality)
    {
        // The file name comes only from the topic, so two requests with the same topic produce the
        // same path.
        var safeFileName = SanitizeFileName(topic);
        // Any format other than "docx" or "markdown" gets the .html extension, matching the
        // fallback in the switch below.
        var ext = format switch { "docx" => ".docx", "markdown" => ".md", _ => ".html" };
        var fileName = safeFileName + ext;
        // The label only marks the header line; the quality setting has already changed the budget
        // through the multiplier.
        var label = highQuality ? "[고품질]" : "[표준]";

        return format switch
        {
            "markdown" => ExecuteWithMarkdownScaffold(topic, fileName, sections, targetPages, totalWords, label),
            "docx" => ExecuteWithDocxScaffold(topic, fileName, sections, targetPages, totalWords, label),
            _ => ExecuteWithHtmlScaffold(topic, fileName, sections, targetPages, totalWords, label),
        };
    }

    /// <summary>
    /// HTML 형식 — html_create 호출 지시 + body scaffold.
    /// LLM이 데이터 차트/테이블/카드 등을 동적으로 구성할 수 있도록 가이드만 제공.
    /// </summary>
    private Task<ToolResult> ExecuteWithHtmlScaffold(
        string topic, string fileName,
        List<SectionPlan> sections, int targetPages, int totalWords, string label)
    {
        // 섹션 구조 part (콘텐츠는 LLM이 채움)
        var sb = new StringBuilder();
        // Each section becomes an h2 followed by one HTML comment that carries its word target,
        // key points and suggested elements. The heading is the only visible content, which leaves
        // the body text to the caller.
        foreach (var sec in sections)
        {
            var suggest = SuggestHtmlElements(sec.KeyPoints);
            sb.AppendLine($"<h2>{Escape(sec.Heading)}</h2>");
            // The comment opened on this line is closed at the end of the next AppendLine, so
            // these two lines have to stay together.
            sb.AppendLine($"<!-- 목표 {sec.TargetWords}단어 | 핵심: {string.Join(", ", sec.KeyPoints)}");
            sb.AppendLine($"     활용 가능 요소(내용에 맞게 자유 선택): {suggest} -->");
            sb.AppendLine();
        }

        // 완성된 html_create 호출 서술
        var result = new StringBuilder();
        // The header repeats the effective page count and word total, which already include any
        // multiplier, rather than the requested page count.
        result.AppendLine($"📋 문서 개요 생성 완료 {label} ({sections.Count}개 섹션, {targetPages}페이지/{totalWords}단어)");
        result.AppendLine();
        result.AppendLine("## 즉시 실행: html_create 호출");
        // These lines lay out html_create arguments as plain text for the caller to copy. The body
        // scaffold sits between the start and end markers below.
        result.AppendLine($"path: \"{fileName}\"");
        result.AppendLine($"title: \"{topic}\"");
        result.AppendLine($"toc: true, numbered: true, mood: \"professional\"");
        result.AppendLine($"cover: {{\"title\": \"{topic}\", \"author\": \"TortaRio Agent\"}}");
        result.AppendLine();
        result.AppendLine("body에 아래 섹션 구조를 기반으로 각 섹션의 내용과 시각화를 자유롭게 작성하세요:");
        result.AppendLine("(주석의 '활용 가능 요소'는 참고용이며, 내용에 맞게 다른 요소를 써도 됩니다)");
        result.AppendLine();
        result.AppendLine("--- body 시작 ---");
        result.Append(sb);
        result.AppendLine("--- body 끝 ---");
        result.AppendLine();
        result.AppendLine("⚠ html_create를 지금 즉시 호출하세요. 모든 섹션에 충분한 실제 내용을 작성하세요.");

        return Task.FromResult(ToolResult.Ok(result.ToString()));
    }

    /// <summary>
    /// 섹션의 키포인트에서 키워드를 분석해 HTML 요소 추천.
    /// LLM은 콘텐츠에 맞게 자유선택 가능하며, scaffold 주석으로 제안만 제공.
    /// </summary>
    private static string SuggestHtmlElements(List<string> keyPoints)
    {
        // Lower-casing lets the "swot" keyword match "SWOT"; Korean text is unaffected. Matching
        // is done against all key points joined with spaces.
        var combined = string.Join(" ", keyPoints).ToLowerInvariant();
        var suggestions = new List<string>();

        // 수치/통계/비교 키워드 → 차트 + 테이블
        if (ContainsAny(combined, "매출", "실적", "통계", "수치", "비교", "현황", "지표", "점유율", "비율", "순위", "성과"))
        {
            suggestions.Add("table(데이터 정리)");
            suggestions.Add("div.chart-bar(수치 시각화)");
        }

        // 분석/평가 키워드 → 카드 그리드
        if (ContainsAny(combined, "강점", "약점", "기회", "위협", "swot", "리스크", "문제점", "장점", "단점"))
        {
            suggestions.Add("div.grid-2(항목 대비)");
            suggestions.Add("callout-warning/callout-tip");
        }

        // 제안/전략 키워드 → 콜아웃 + 배지
        if (ContainsAny(combined, "전략", "제안", "방안", "계획", "방향", "로드맵", "목표"))
        {
            suggestions.Add("callout-info(핵심 전략)");
            suggestions.Add("span.badge-blue/green(구분 배지)");
        }

        // 일정/절차 키워드 → 타임라인
        if (ContainsAny(combined, "일정", "단계", "절차", "프로세스", "과정", "순서", "연혁", "역사"))
        {
            suggestions.Add("div.timeline(단계/일정)");
        }

        // 결과/진척도 키워드 → 프로그레스
        if (ContainsAny(combined, "달성", "진행", "완료", "목표 대비", "진척"))
        {
            suggestions.Add("div.progress(달성률)");
        }

        // 목록/항목 키워드 → 카드 그리드
        if (ContainsAny(combined, "종류", "유형", "분류", "구성", "항목", "요소", "구분"))
        {
            suggestions.Add("div.grid-3.card(항목 카드)");
        }

        // 핵심/요약 키워드 → 인용 블록
        if (ContainsAny(combined, "핵심", "요약", "결론", "시사점", "포인트"))
        {
            suggestions.Add("blockquote(핵심 메시지)");
        }

        // 기본값: 단락 + 리스트
        suggestions.Add("p/ul/ol(일반 서술)");

        // Groups are checked in a fixed order and the default is always appended last, so Take(4)
        // drops it once the matches already fill four slots. Example: "현재 상황 문제점 식별" matches only
        // the 문제점 group and returns grid-2 | callout-warning/callout-tip | p/ul/ol.
        return string.Join(" | ", suggestions.Distinct().Take(4));
    }

    /// <summary>
    /// A plain substring test, so "목표 대비" also satisfies the "목표" keyword in the strategy group.
    /// Both groups can fire for the same text.
    /// </summary>
    private static bool ContainsAny(string text, params string[] keywords)
        => keywords.Any(k => text.Contains(k));

    /// <summary>
    /// DOCX 형식 — 완성된 document_assemble 파라미터 JSON 생성.
    /// </summary>
    private Task<ToolResult> ExecuteWithDocxScaffold(
        string topic, string fileName,
        List<SectionPlan> sections, int targetPages, int totalWords, string label)
    {
        // Select is lazy and runs during Serialize below. Each content field is a bracketed
        // placeholder that tells the caller to replace it with real text of at least TargetWords
        // words.
        var sectionsJson = sections.Select(s => new
        {
            heading = s.Heading,
            content = $"[{s.Heading} 내용을 {s.TargetWords}단어 이상으로 작성. 핵심 항목: {string.Join(", ", s.KeyPoints)}]",
            level = s.Level
        });

        // The serialized object has the parameter shape written out for document_assemble:
        // filename, title, format, author and a sections array of heading, content and level.
        var completeCmd = JsonSerializer.Serialize(new
        {
            filename = fileName,
            title = topic,
            format = "docx",
            author = "TortaRio Agent",
            sections = sectionsJson
        }, _jsonOptions);

        var result = new StringBuilder();
        result.AppendLine($"📋 문서 개요 생성 완료 {label} ({sections.Count}개 섹션, {targetPages}페이지/{totalWords}단어)");
        result.AppendLine("아래 document_assemble 파라미터에서 각 sections[].content의 [내용...] 부분을 실제 내용으로 채워서 즉시 호출하세요.");
        result.AppendLine();
        result.AppendLine("## 즉시 실행: document_assemble 호출 파라미터");
        result.AppendLine(completeCmd);
        result.AppendLine("⚠ 주의: 설명하지 말고 document_assemble 도구를 지금 즉시 호출하세요.");

        return Task.FromResult(ToolResult.Ok(result.ToString()));
    }

    /// <summary>
    /// Markdown 형식 — file_write 호출 지시.
    /// </summary>
    private Task<ToolResult> ExecuteWithMarkdownScaffold(
        string topic, string fileName,
        List<SectionPlan> sections, int targetPages, int totalWords, string label)
    {
        // The Markdown here is the full file content, with bracketed placeholders for the caller
        // to replace before passing it to file_write.
        var sb = new StringBuilder();
        sb.AppendLine($"# {topic}");
        sb.AppendLine();
        // Uses the machine's local current date at planning time.
        sb.AppendLine($"*작성일: {DateTime.Now:yyyy-MM-dd}*");
        sb.AppendLine();

        foreach (var sec in sections)
        {
            sb.AppendLine($"## {sec.Heading}");
            sb.AppendLine();
            sb.AppendLine($"<!-- 목표 {sec.TargetWords}단어 | 핵심: {string.Join(" / ", sec.KeyPoints)} -->");
            sb.AppendLine($"[{sec.Heading} 내용을 {sec.TargetWords}단어 이상으로 상세히 작성하세요]");
            sb.AppendLine();
        }

        var result = new StringBuilder();
        result.AppendLine($"📋 문서 개요 생성 완료 {label} ({sections.Count}개 섹션, {targetPages}페이지/{totalWords}단어)");
        result.AppendLine("아래 file_write 파라미터에서 각 섹션의 [내용...] 부분을 실제 내용으로 채워서 즉시 호출하세요.");
        result.AppendLine();
        result.AppendLine("## 즉시 실행: file_write 호출");
        result.AppendLine($"- path: \"{fileName}\"");
        result.AppendLine($"- content (각 [내용...] 부분을 실제 내용으로 교체):");
        result.AppendLine(sb.ToString());
        result.AppendLine("⚠ 주의: 설명하지 말고 file_write 도구를 지금 즉시 호출하세요. 모든 섹션에 실제 내용을 작성하세요.");

        return Task.FromResult(ToolResult.Ok(result.ToString()));
    }

    /// <summary>
    /// 싱글패스(+데이터 활용) 모드 — 개요 생성 후 폴더 데이터 읽기 → 완성 문서 작성을 유도.
    /// </summary>
    private Task<ToolResult> ExecuteSinglePassWithData(
        string topic, string docType, string format,
        int targetPages, int totalWords, List<SectionPlan> sections,
        string folderDataUsage, string refSummary)
    {
        // Picks the tool that will save the file. On this path DOCX maps to docx_create, while the
        // scaffold path sends DOCX to document_assemble instead.
        var ext = format switch { "docx" => ".docx", "markdown" => ".md", _ => ".html" };
        var writeToolName = format switch { "docx" => "docx_create", "markdown" => "file_write", _ => "html_create" };
        var safeFileName = SanitizeFileName(topic);
        var fileName = safeFileName + ext;

        // A non-blank reference summary marks steps 1 and 2 as skipped and is embedded in the
        // plan. Otherwise the steps tell the caller to scan and read the folder first.
        var hasExistingData = !string.IsNullOrWhiteSpace(refSummary);

        // The sections are serialized with all SectionPlan properties, including targetWords from
        // DistributeWordCount. referenceData is written as JSON null when there is no summary,
        // because the options keep null values.
        var plan = new
        {
            topic,
            documentType = docType,
            format,
            targetPages,
            targetWords = totalWords,
            fileName,
            sections,
            referenceData = hasExistingData ? refSummary : null,
            instructions = new
            {
                phase = "single-pass-with-data",
                folderDataUsage,
                step1 = hasExistingData
                    ? "Reference data is already provided above. Skip to step 3."
                    : "Use folder_map to scan the work folder, then use document_read to read RELEVANT files only.",
                step2 = hasExistingData
                    ? "(skipped)"
                    : "Summarize the key findings from the folder documents relevant to the topic.",
                step3 = "Write the COMPLETE document content covering ALL sections above, incorporating folder data.",
                step4 = $"Save the document using {writeToolName} with the path '{fileName}'. " +
                        "Write ALL sections in a SINGLE tool call. Do NOT split into multiple calls.",
                note = "Minimize LLM calls. Read data → write complete document → save. Maximum 3 iterations."
            }
        };

        var planJson = JsonSerializer.Serialize(plan, _jsonOptions);
        var dataNote = hasExistingData
            ? "참조 데이터가 이미 제공되었습니다. 바로 문서를 작성하세요."
            : $"폴더 데이터 활용 모드({folderDataUsage})가 활성화되어 있습니다. 먼저 관련 데이터를 읽은 후 문서를 작성하세요.";

        return Task.FromResult(ToolResult.Ok(
            $"📋 문서 개요가 생성되었습니다 [싱글패스+데이터활용] ({sections.Count}개 섹션, 목표 {targetPages}페이지/{totalWords}단어).\n" +
            $"{dataNote}\n" +
            $"작성 완료 후 {writeToolName}로 '{fileName}' 파일에 저장하세요.\n\n" +
            $"{planJson}"));
    }

    /// <summary>HTML 형식 문서 직접 생성.</summary>
    private static void GenerateHtml(string path, string title, string docType, List<SectionPlan> sections)
    {
        // The theme CSS for "professional" comes first in the style block, and the .doc rules
        // below are appended after it.
        var css = TemplateService.GetCss("professional");

        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"ko\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{Escape(title)}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(css);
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

        // 제목
        sb.AppendLine($"<h1>{Escape(title)}</h1>");
        // The date is the machine's local current date. The type label comes from GetDocTypeLabel,
        // so "presentation" still gets its own label here.
        sb.AppendLine($"<div class=\"meta\">문서 유형: {Escape(GetDocTypeLabel(docType))} | 작성일: {DateTime.Now:yyyy-MM-dd} | 섹션: {sections.Count}개</div>");

        // 목차
        if (sections.Count > 1)
        {
            // A table of contents is only emitted when there is more than one section. Its links
            // point to sec-1, sec-2 and so on, matching the h2 ids written below.
            sb.AppendLine("<div class=\"toc\">");
            sb.AppendLine("<h3>📋 목차</h3>");
            sb.AppendLine("<ul>");
            for (int i = 0; i < sections.Count; i++)
                sb.AppendLine($"<li><a href=\"#sec-{i + 1}\">{Escape(sections[i].Heading)}</a></li>");
            sb.AppendLine("</ul>");
            sb.AppendLine("</div>");
        }

        // 섹션
        for (int i = 0; i < sections.Count; i++)
        {
            var sec = sections[i];
            // The id comes from the loop index, not from SectionPlan.Id, so the TOC links and the
            // headings stay in step even for sections built from a hint.
            sb.AppendLine($"<h2 id=\"sec-{i + 1}\">{Escape(sec.Heading)}</h2>");
            sb.AppendLine($"<div class=\"section\">");

            // 핵심 포인트를 placeholder로 삽입
            foreach (var point in sec.KeyPoints)
            {
                sb.AppendLine($"<div class=\"key-point\">");
                sb.AppendLine($"<strong>▸ {Escape(point)}</strong>");
                // The section budget is split evenly across its key points, for example 483 words
                // over 3 points gives about 161 each. Math.Max guards the division even though
                // this loop runs only when there are points.
                sb.AppendLine($"<p>{Escape(point)}에 대한 상세 내용을 여기에 작성합니다. (목표: 약 {sec.TargetWords / Math.Max(1, sec.KeyPoints.Count)}단어)</p>");
                sb.AppendLine("</div>");
            }

            sb.AppendLine("</div>");
        }

        sb.AppendLine("</div>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        // Replaces any existing file at the path with UTF-8 text.
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>DOCX 형식 문서 직접 생성 (OpenXML SDK 사용).</summary>
    private static void GenerateDocx(string path, string title, List<SectionPlan> sections)
    {
        // The using declaration disposes the package when the method ends, and that is when the
        // document gets saved to the path.
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        mainPart.Document = new Document();
        var body = mainPart.Document.AppendChild(new Body());

        // 제목
        AddDocxParagraph(body, title, bold: true, fontSize: "48");
        // OOXML font sizes are in half-points, so "48" is 24 pt for the title and "20" is 10 pt
        // for the date line.
        AddDocxParagraph(body, $"작성일: {DateTime.Now:yyyy-MM-dd}", bold: false, fontSize: "20", color: "888888");
        // An empty paragraph is used only as vertical spacing after the title block.
        AddDocxParagraph(body, "", bold: false, fontSize: "22");

        // 섹션
        foreach (var sec in sections)
        {
            // Headings are bold, colored direct-format runs rather than Word heading styles.
            AddDocxParagraph(body, sec.Heading, bold: true, fontSize: "32", color: "2B579A");
            foreach (var point in sec.KeyPoints)
            {
                AddDocxParagraph(body, $"▸ {point}", bold: true, fontSize: "22");
                AddDocxParagraph(body, $"{point}에 대한 상세 내용을 여기에 작성합니다.", bold: false, fontSize: "22");
            }
            AddDocxParagraph(body, "", bold: false, fontSize: "22");
        }
    }

    private static void AddDocxParagraph(Body body, string text,
        bool bold = false, string fontSize = "22", string? color = null)
    {
        var para = new Paragraph();
        var run = new Run();
        var runProps = new RunProperties();
        // FontSize.Val is a string in half-points, which is why callers pass values such as "22"
        // (11 pt).
        runProps.FontSize = new FontSize() { Val = fontSize };
        if (bold) runProps.Bold = new Bold();
        // The color is a hex RGB value without a leading '#', as in "888888". Null leaves the
        // default color.
        if (color != null) runProps.Color = new Color() { Val = color };
        run.AppendChild(runProps);
        // Preserve keeps leading and trailing spaces in the text instead of letting Word collapse
        // them.
        run.AppendChild(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        para.AppendChild(run);
        body.AppendChild(para);
    }

    /// <summary>Markdown 형식 문서 직접 생성.</summary>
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
                sb.AppendLine($"- [{sec.Heading}](#{sec.Heading.Replace(" ", "-").ToLowerInvariant()})");
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine();
        }

        foreach (var sec in sections)
        {
            sb.AppendLine($"## {sec.Heading}");
            sb.AppendLine();
            foreach (var point in sec.KeyPoints)
            {
                sb.AppendLine($"### ▸ {point}");
                sb.AppendLine();
                sb.AppendLine($"{point}에 대한 상세 내용을 여기에 작성합니다.");
                sb.AppendLine();
            }
        }

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    // ── 섹션 생성 ──────────────────────────────────────

    /// <summary>문서 유형에 따른 기본 섹션 구조 생성.</summary>
    private static List<SectionPlan> BuildSections(string docType, int pages, string hint, string refSummary)
    {
        // 힌트에서 섹션 이름 추출
        if (!string.IsNullOrWhiteSpace(hint))
        {
            // The hint is split on commas, slashes, arrows and newlines, with blanks dropped and
            // entries trimmed. For example "서론, 현황분석 → 결론" gives three sections, and when a hint
            // is given it replaces the document-type structure.
            var userSections = hint.Split([',', '/', '→', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var result = new List<SectionPlan>();
            for (int i = 0; i < userSections.Length; i++)
            {
                // A leading number followed by a dot is stripped before renumbering, so an entry "2.
                // 현황" becomes "2. 현황" rather than "2. 2. 현황". The key point still quotes the entry
                // as written.
                result.Add(new SectionPlan
                {
                    Id = $"sec-{i + 1}",
                    Heading = $"{i + 1}. {Regex.Replace(userSections[i], @"^\d+\.(?!\d)\s*", "")}",
                    Level = 1,
                    KeyPoints = [$"{userSections[i]} 관련 핵심 내용을 상세히 작성"],
                });
            }
            // A hint that contains only separators gives an empty list; DistributeWordCount then
            // returns early and every output has zero sections.
            return result;
        }

        // 문서 유형별 기본 구조
        return docType switch
        {
            "proposal" => [
                new SectionPlan { Id = "sec-1", Heading = "1. 개요", Level = 1, KeyPoints = ["배경", "목적", "범위"] },
                new SectionPlan { Id = "sec-2", Heading = "2. 현황 분석", Level = 1, KeyPoints = ["현재 상황", "문제점 식별"] },
                new SectionPlan { Id = "sec-3", Heading = "3. 제안 내용", Level = 1, KeyPoints = ["핵심 제안", "기대 효과", "실행 방안"] },
                new SectionPlan { Id = "sec-4", Heading = "4. 추진 일정", Level = 1, KeyPoints = ["단계별 일정", "마일스톤"] },
                new SectionPlan { Id = "sec-5", Heading = "5. 소요 자원", Level = 1, KeyPoints = ["인력", "예산", "장비"] },
                new SectionPlan { Id = "sec-6", Heading = "6. 기대 효과 및 결론", Level = 1, KeyPoints = ["정량적 효과", "정성적 효과", "결론"] },
            ],
            "analysis" => [
                new SectionPlan { Id = "sec-1", Heading = "1. 분석 개요", Level = 1, KeyPoints = ["분석 목적", "분석 범위", "방법론"] },
                new SectionPlan { Id = "sec-2", Heading = "2. 데이터 현황", Level = 1, KeyPoints = ["데이터 출처", "기본 통계", "데이터 품질"] },
                new SectionPlan { Id = "sec-3", Heading = "3. 정량 분석", Level = 1, KeyPoints = ["수치 분석", "추세", "비교"] },
                new SectionPlan { Id = "sec-4", Heading = "4. 정성 분석", Level = 1, KeyPoints = ["패턴", "인사이트", "이상치"] },
                new SectionPlan { Id = "sec-5", Heading = "5. 종합 해석", Level = 1, KeyPoints = ["핵심 발견", "시사점"] },
                new SectionPlan { Id = "sec-6", Heading = "6. 결론 및 권장사항", Level = 1, KeyPoints = ["결론", "조치 방안", "추가 분석 필요 항목"] },
            ],
            "manual" or "guide" => [
                new SectionPlan { Id = "sec-1", Heading = "1. 소개", Level = 1, KeyPoints = ["목적", "대상 독자", "사전 요구사항"] },
                new SectionPlan { Id = "sec-2", Heading = "2. 시작하기", Level = 1, KeyPoints = ["설치", "초기 설정", "기본 사용법"] },
                new SectionPlan { Id = "sec-3", Heading = "3. 주요 기능", Level = 1, KeyPoints = ["기능별 상세 설명", "사용 예시"] },
                new SectionPlan { Id = "sec-4", Heading = "4. 고급 기능", Level = 1, KeyPoints = ["고급 설정", "커스터마이징", "자동화"] },
                new SectionPlan { Id = "sec-5", Heading = "5. 문제 해결", Level = 1, KeyPoints = ["자주 묻는 질문", "에러 대응", "지원 정보"] },
            ],
            "minutes" => [
                new SectionPlan { Id = "sec-1", Heading = "1. 회의 정보", Level = 1, KeyPoints = ["일시", "참석자", "장소"] },
                new SectionPlan { Id = "sec-2", Heading = "2. 안건 및 논의", Level = 1, KeyPoints = ["안건별 논의 내용", "주요 의견"] },
                new SectionPlan { Id = "sec-3", Heading = "3. 결정 사항", Level = 1, KeyPoints = ["합의 내용", "변경 사항"] },
                new SectionPlan { Id = "sec-4", Heading = "4. 액션 아이템", Level = 1, KeyPoints = ["담당자", "기한", "세부 내용"] },
                new SectionPlan { Id = "sec-5", Heading = "5. 다음 회의", Level = 1, KeyPoints = ["예정일", "주요 안건"] },
            ],
            _ => [
                new SectionPlan { Id = "sec-1", Heading = "1. 개요", Level = 1, KeyPoints = ["배경", "목적", "범위"] },
                new SectionPlan { Id = "sec-2", Heading = "2. 현황", Level = 1, KeyPoints = ["현재 상태", "주요 지표"] },
                new SectionPlan { Id = "sec-3", Heading = "3. 분석", Level = 1, KeyPoints = ["데이터 분석", "비교", "추세"] },
                new SectionPlan { Id = "sec-4", Heading = "4. 주요 발견", Level = 1, KeyPoints = ["핵심 인사이트", "문제점", "기회"] },
                new SectionPlan { Id = "sec-5", Heading = "5. 제안", Level = 1, KeyPoints = ["개선 방안", "실행 계획"] },
                new SectionPlan { Id = "sec-6", Heading = "6. 결론", Level = 1, KeyPoints = ["요약", "기대 효과", "향후 과제"] },
            ],
        };
    }

    /// <summary>섹션 위치에 따라 단어 수를 가중 배분.</summary>
    private static void DistributeWordCount(List<SectionPlan> sections, int totalWords)
    {
        // Weights are relative, so the budget is shared out in proportion, not added per section.
        if (sections.Count == 0) return;

        // 첫/마지막 섹션은 낮은 가중치, 본문은 높은 가중치
        var weights = new double[sections.Count];
        for (int i = 0; i < sections.Count; i++)
        {
            // Worked example: 6 sections give weights 0.7, 1.2, 1.2, 1.2, 1.2, 0.7 for a total of
            // 6.2. With 2500 words the ends get 282 each and the middle sections 483 each.
            // Truncation makes the sum 2496, and a single section gets the whole budget.
            weights[i] = (i == 0 || i == sections.Count - 1) ? 0.7 : 1.2;
        }
        var totalWeight = weights.Sum();

        for (int i = 0; i < sections.Count; i++)
        {
            // The 100-word floor can push the sum above the budget: 500 words over 6 sections
            // computes 56 and 96, which both become 100, for 600 in all.
            sections[i].TargetWords = Math.Max(100, (int)(totalWords * weights[i] / totalWeight));
        }
    }

    private static string SanitizeFileName(string name)
    {
        // Truncating to 60 UTF-16 characters comes first, so the replacement and trimming only see
        // that prefix. Trailing spaces and dots are then removed.
        var safe = name.Length > 60 ? name[..60] : name;
        foreach (var c in Path.GetInvalidFileNameChars())
            safe = safe.Replace(c, '_');
        return safe.Trim().TrimEnd('.');
    }

    /// <summary>
    /// Maps the document type to a Korean label for the HTML meta line, and anything unrecognized
    /// is labeled as a report.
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
    /// The ampersand is replaced first so the entities created by the next two replacements are not
    /// escaped again. Quotes are left as they are.
    /// </summary>
    private static string Escape(string text) =>
        text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>개별 섹션 계획.</summary>
    private class SectionPlan
    {
        /// <summary>
        /// Set to "sec-n" by BuildSections and carried into the serialized plan as id.
        /// </summary>
        public string Id { get; set; } = "";
        public string Heading { get; set; } = "";
        public int Level { get; set; } = 1;
        /// <summary>
        /// The default of 300 is always overwritten by DistributeWordCount before any output is
        /// built.
        /// </summary>
        public int TargetWords { get; set; } = 300;
        /// <summary>
        /// Supplies the scaffold comments, the element suggestions and the per-point placeholders.
        /// The Generate* helpers emit one block per entry.
        /// </summary>
        public List<string> KeyPoints { get; set; } = [];
    }
}
