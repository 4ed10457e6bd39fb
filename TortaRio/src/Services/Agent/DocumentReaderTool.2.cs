/*
 * Extracts readable text from PDF, Word, Excel, BibTeX, RIS and plain-text files so an agent can
 * read them in chunks. ExecuteAsync reads and normalizes the JSON arguments, checks the resolved
 * path against the context, and picks a format-specific reader from the file extension. Each
 * reader builds the whole text itself, capped near a character budget, so a chunk is a slice of
 * that capped text. ExecuteAsync then cuts the text at offset and maxChars and adds a header that
 * gives the next offset to request. The readers are static and share no state; PDFs can also be
 * narrowed by page range, or to a references or abstract section.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;

namespace TortaRio.Services.Agent;

/// <summary>
/// 문서 읽기 도구 — PDF, DOCX, XLSX 및 텍스트 파일의 내용을 추출합니다.
/// 큰 문서는 offset 파라미터를 사용하여 청크 단위로 읽을 수 있습니다.
/// BibTeX/RIS 참고문헌 형식 지원, references 섹션 자동 추출.
/// </summary>
public class DocumentReaderTool : IAgentTool
{
    public string Name => "document_read";
    public string Description =>
        "Read a document file and extract its text content. " +
        "Supports: PDF (.pdf), Word (.docx), Excel (.xlsx), CSV (.csv), text (.txt/.log/.json/.xml/.md), " +
        "BibTeX (.bib), RIS (.ris). " +
        "For large files, use 'offset' to read from a specific character position (chunked reading). " +
        "For large PDFs, use 'pages' parameter to read specific page ranges (e.g., '1-5', '10-20'). " +
        "Use 'section' parameter with value 'references' to extract only the references/bibliography section from a PDF.";

    /// <summary>
    /// Expression-bodied, so each read builds a new schema object; only "path" is required, and
    /// every other argument falls back to a default inside ExecuteAsync.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "Document file path (absolute or relative to work folder)" },
            ["max_chars"] = new() { Type = "integer", Description = "Maximum characters to extract per chunk. Default: 8000. Use smaller values for summaries." },
            ["offset"] = new() { Type = "integer", Description = "Character offset to start reading from. Default: 0. Use this to read the next chunk of a large file (value from 'next_offset' in previous response)." },
            ["sheet"] = new() { Type = "string", Description = "For Excel files: sheet name or 1-based index. Default: first sheet." },
            ["pages"] = new() { Type = "string", Description = "For PDF files: page range to read (e.g., '1-5', '3', '10-20'). Default: all pages." },
            ["section"] = new() { Type = "string", Description = "Extract specific section. 'references' = extract references/bibliography from PDF. 'abstract' = extract abstract." },
        },
        Required = ["path"]
    };

    /// <summary>기본 최대 추출 길이 (문자).</summary>
    private const int DefaultMaxChars = 8000;

    /// <summary>
    /// The lookup ignores case, although ExecuteAsync already lowercases the extension. CSV and TSV
    /// files are returned as raw text and are not parsed into columns.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".json", ".xml", ".md", ".csv", ".tsv",
        ".yaml", ".yml", ".ini", ".cfg", ".conf", ".properties",
        ".html", ".htm", ".css", ".js", ".ts", ".py", ".cs", ".java", ".sql",
        ".sh", ".bat", ".ps1", ".r", ".m"
    };

    /// <summary>
    /// Missing path, a blocked path, a missing file and an unsupported extension each return a Fail
    /// result before any parsing starts. Any exception thrown while parsing is turned into a Fail
    /// with its message, including a cancellation.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        if (!args.TryGetProperty("path", out var pathEl))
            return ToolResult.Fail("path가 필요합니다.");

        var rawPath = pathEl.GetString() ?? "";
        // GetIntValue accepts a JSON number or a numeric string; anything else falls back to the
        // default.
        int maxChars = args.TryGetProperty("max_chars", out var mcEl) ? GetIntValue(mcEl, DefaultMaxChars) : DefaultMaxChars;
        int offset = args.TryGetProperty("offset", out var offEl) ? GetIntValue(offEl, 0) : 0;
        var sheetParam = args.TryGetProperty("sheet", out var shEl) ? shEl.GetString() ?? "" : "";
        var pagesParam = args.TryGetProperty("pages", out var pgEl) ? pgEl.GetString() ?? "" : "";
        var sectionParam = args.TryGetProperty("section", out var secEl) ? secEl.GetString() ?? "" : "";

        // A budget below 100 is replaced by the default rather than raised to 100, so 50 or -5
        // both become 8000.
        if (maxChars < 100) maxChars = DefaultMaxChars;
        if (offset < 0) offset = 0;

        // The resolved path must pass context.IsPathAllowed, or the call fails before the file is
        // touched.
        var fullPath = FileReadTool.ResolvePath(rawPath, context.WorkFolder);
        if (!context.IsPathAllowed(fullPath))
            return ToolResult.Fail($"경로 접근 차단: {fullPath}");

        if (!File.Exists(fullPath))
            return ToolResult.Fail($"파일이 존재하지 않습니다: {fullPath}");

        var ext = Path.GetExtension(fullPath).ToLowerInvariant();
        try
        {
            // 전체 추출 후 offset 기반 슬라이스 (문서 파서는 전체 읽기 필수)
            int extractMax = offset > 0 ? offset + maxChars + 100 : maxChars;

            // The readers get a budget that covers everything up to the end of the requested chunk
            // plus 100 spare characters. For example, offset 8000 with maxChars 8000 asks them for
            // 16100 characters. The synchronous parsers run on the thread pool, where the token
            // only stops a task that has not started yet. Text files are read asynchronously with
            // the token.
            var fullText = ext switch
            {
                ".pdf" => await Task.Run(() => ReadPdf(fullPath, extractMax, pagesParam, sectionParam), ct),
                ".docx" => await Task.Run(() => ReadDocx(fullPath, extractMax), ct),
                ".xlsx" => await Task.Run(() => ReadXlsx(fullPath, sheetParam, extractMax), ct),
                ".bib" => await Task.Run(() => ReadBibTeX(fullPath, extractMax), ct),
                ".ris" => await Task.Run(() => ReadRis(fullPath, extractMax), ct),
                _ when TextExtensions.Contains(ext) => await ReadTextFile(fullPath, extractMax, ct),
                _ => null,
            };

            // Only the fallback arm of the switch yields null, so null means the extension matched
            // no reader.
            if (fullText == null)
                return ToolResult.Fail($"지원하지 않는 파일 형식: {ext}");

            // The length is taken before slicing, so the exact-fit hint below refers to the text
            // the reader produced.
            int totalChars = fullText.Length;

            // offset 기반 슬라이스
            if (offset > 0)
            {
                // An offset at or beyond the end is still an Ok result, carrying only a notice, so
                // callers can tell the document is finished.
                if (offset >= fullText.Length)
                    return ToolResult.Ok($"[{Path.GetFileName(fullPath)}] offset {offset}은 문서 끝을 초과합니다 (전체 {fullText.Length}자).", fullPath);
                fullText = fullText[offset..];
            }

            // maxChars 기반 슬라이스
            bool truncated = fullText.Length > maxChars;
            // The readers' Truncate appends a notice when they hit the budget, which makes the
            // text longer than maxChars. Cutting here removes that notice and sets truncated, so
            // the continuation hint appears.
            if (truncated)
                fullText = fullText[..maxChars];

            // 결과 조합 + 다음 offset 안내
            var fileInfo = new FileInfo(fullPath);
            string header = $"[{Path.GetFileName(fullPath)}] ({ext.TrimStart('.')}, {FormatSize(fileInfo.Length)})";

            if (offset > 0)
                header += $" — offset {offset}부터 {maxChars}자 읽음";

            if (truncated)
            {
                // The next offset counts characters of the extracted text, not bytes of the file.
                // For example, offset 8000 plus maxChars 8000 gives 16000.
                int nextOffset = offset + maxChars;
                header += $"\n⚡ 추가 내용이 있습니다. 다음 청크를 읽으려면 offset={nextOffset}을 사용하세요.";
            }
            else if (offset > 0)
                header += " — 문서 끝까지 읽음 ✓";
            else if (totalChars >= maxChars)
                header += $" — 처음 {maxChars}자만 추출됨. 계속 읽으려면 offset={maxChars}을 사용하거나, pages 파라미터로 특정 페이지를 지정하세요.";

            // The header is separated from the body by a blank line; the resolved path is passed
            // along with the text.
            return ToolResult.Ok(header + "\n\n" + fullText, fullPath);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"문서 읽기 실패: {ex.Message}");
        }
    }

    // ─── PDF ──────────────────────────────────────────────────────────────

    private static string ReadPdf(string path, int maxChars, string pagesParam, string sectionParam)
    {
        var sb = new StringBuilder();
        // The document stays open for the whole method, including the section modes, which return
        // while it is still in scope.
        using var doc = PdfDocument.Open(path);

        int totalPages = doc.NumberOfPages;
        sb.AppendLine($"PDF: {totalPages}페이지");
        sb.AppendLine();

        // 페이지 범위 파싱
        var (startPage, endPage) = ParsePageRange(pagesParam, totalPages);

        // 특수 섹션 추출 모드
        if (string.Equals(sectionParam, "references", StringComparison.OrdinalIgnoreCase))
        {
            // Both section modes return their own text directly, so the page-count lines already
            // written to sb and the pages argument are discarded.
            return ExtractReferences(doc, totalPages, maxChars);
        }
        else if (string.Equals(sectionParam, "abstract", StringComparison.OrdinalIgnoreCase))
        {
            return ExtractAbstract(doc, totalPages, maxChars);
        }

        sb.AppendLine($"읽는 범위: {startPage}-{endPage} / {totalPages} 페이지");
        sb.AppendLine();

        // The loop stops once sb reaches the budget, so it can overshoot by up to one page;
        // Truncate then trims the result. Pages that contain only whitespace get no "--- Page ---"
        // marker. If start is greater than end, no page is read and only the header lines remain.
        for (int i = startPage; i <= endPage && sb.Length < maxChars; i++)
        {
            var page = doc.GetPage(i);
            var text = page.Text;
            if (!string.IsNullOrWhiteSpace(text))
            {
                sb.AppendLine($"--- Page {i} ---");
                sb.AppendLine(text.Trim());
                sb.AppendLine();
            }
        }

        return Truncate(sb.ToString(), maxChars);
    }

    /// <summary>페이지 범위 문자열 파싱 ("1-5", "3", "10-20").</summary>
    private static (int start, int end) ParsePageRange(string pagesParam, int totalPages)
    {
        // Empty input means all pages. A single number N gives (N, N), capped at the page count.
        // "10-20" on a 15-page file gives (10, 15).
        if (string.IsNullOrWhiteSpace(pagesParam))
            return (1, totalPages);

        // A number below 1 gives a start of 1 but leaves the end below 1, as in "0" → (1, 0),
        // which reads no pages.
        if (int.TryParse(pagesParam.Trim(), out int single))
            return (Math.Max(1, single), Math.Min(single, totalPages));

        // TrimEntries allows spaces around the dash. A negative number or three parts fails this
        // test and falls through to the full range.
        var parts = pagesParam.Split('-', StringSplitOptions.TrimEntries);
        if (parts.Length == 2 &&
            int.TryParse(parts[0], out int start) &&
            int.TryParse(parts[1], out int end))
        {
            return (Math.Max(1, start), Math.Min(end, totalPages));
        }

        return (1, totalPages);
    }

    /// <summary>PDF에서 References/Bibliography 섹션을 추출합니다.</summary>
    private static string ExtractReferences(PdfDocument doc, int totalPages, int maxChars)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== References / Bibliography ===");
        sb.AppendLine();

        // 뒤에서부터 references 섹션을 찾아서 끝까지 추출
        var refPatterns = new[]
        {
            @"(?i)^\s*(References|Bibliography|Works\s+Cited|Literature\s+Cited|참고\s*문헌|참조|인용\s*문헌)\s*$",
            @"(?i)^(References|Bibliography|참고문헌)\s*\n",
        };

        // The search starts at the last page and moves back over at most 11 pages, stopping at the
        // first page where a heading pattern matches. With Multiline, the first pattern needs the
        // heading alone on its own line.
        bool foundRef = false;
        for (int pageNum = totalPages; pageNum >= Math.Max(1, totalPages - 10) && !foundRef; pageNum--)
        {
            var page = doc.GetPage(pageNum);
            var text = page.Text;
            if (string.IsNullOrWhiteSpace(text)) continue;

            foreach (var pattern in refPatterns)
            {
                var match = Regex.Match(text, pattern, RegexOptions.Multiline);
                if (match.Success)
                {
                    // 이 페이지부터 끝까지 추출
                    int startIdx = match.Index;
                    sb.AppendLine($"(Page {pageNum}부터 시작)");
                    // The text before the heading on the matching page is dropped; every page
                    // after it is added in full until the budget is reached.
                    sb.AppendLine(text[startIdx..].Trim());

                    // 나머지 페이지도 추가
                    for (int p = pageNum + 1; p <= totalPages && sb.Length < maxChars; p++)
                    {
                        var nextPage = doc.GetPage(p);
                        var nextText = nextPage.Text;
                        if (!string.IsNullOrWhiteSpace(nextText))
                            sb.AppendLine(nextText.Trim());
                    }

                    foundRef = true;
                    break;
                }
            }
        }

        if (!foundRef)
        {
            sb.AppendLine("(References 섹션 헤더를 찾지 못했습니다. 마지막 3페이지를 반환합니다.)");
            sb.AppendLine();
            // If no heading is found, the last three pages are used, or fewer when the document is
            // shorter.
            for (int p = Math.Max(1, totalPages - 2); p <= totalPages && sb.Length < maxChars; p++)
            {
                var pg = doc.GetPage(p);
                var t = pg.Text;
                if (!string.IsNullOrWhiteSpace(t))
                {
                    sb.AppendLine($"--- Page {p} ---");
                    sb.AppendLine(t.Trim());
                    sb.AppendLine();
                }
            }
        }

        // Numbered references ([1], [2], 등) 정리
        var refText = sb.ToString();
        // The two header lines and the "(Page N…)" note come before the first numbered marker, so
        // the split places them in a part that is skipped.
        var refs = ParseReferenceEntries(refText);
        if (refs.Count > 0)
        {
            var formatted = new StringBuilder();
            formatted.AppendLine($"=== References ({refs.Count}개 항목) ===\n");
            for (int i = 0; i < refs.Count; i++)
            {
                formatted.AppendLine($"[{i + 1}] {refs[i]}");
            }
            // When the entries parse, the list is renumbered from 1 in order and replaces the raw
            // text. The original reference numbers are not kept.
            return Truncate(formatted.ToString(), maxChars);
        }

        return Truncate(refText, maxChars);
    }

    /// <summary>PDF에서 Abstract 섹션을 추출합니다.</summary>
    private static string ExtractAbstract(PdfDocument doc, int totalPages, int maxChars)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== Abstract ===");
        sb.AppendLine();

        // 첫 2~3 페이지에서 Abstract 탐색
        for (int pageNum = 1; pageNum <= Math.Min(3, totalPages); pageNum++)
        {
            var page = doc.GetPage(pageNum);
            var text = page.Text;
            if (string.IsNullOrWhiteSpace(text)) continue;

            // "Abstract" 뒤의 텍스트 추출
            var match = Regex.Match(text,
                @"(?i)(Abstract|초록|요약)\s*\n(.*?)(?=\n\s*(Keywords|Introduction|1\.|서론|키워드|핵심어)\s*[\n:])",
                RegexOptions.Singleline);
            // The heading must be followed by a newline, and the body is taken lazily up to the
            // first line that starts with Keywords, Introduction, "1." or a Korean equivalent,
            // followed by a newline or colon. Singleline lets the body run across lines, but only
            // within one page.
            if (match.Success)
            {
                sb.AppendLine(match.Groups[2].Value.Trim());
                return Truncate(sb.ToString(), maxChars);
            }
        }

        // 패턴 매칭 실패 시 첫 페이지 반환
        sb.AppendLine("(Abstract 섹션을 찾지 못했습니다. 첫 페이지를 반환합니다.)");
        // If none of the first three pages matches, the whole first page is returned after the
        // notice.
        var firstPage = doc.GetPage(1).Text;
        if (!string.IsNullOrWhiteSpace(firstPage))
            sb.AppendLine(firstPage.Trim());

        return Truncate(sb.ToString(), maxChars);
    }

    /// <summary>Reference 항목들을 개별 엔트리로 분리합니다.</summary>
    private static List<string> ParseReferenceEntries(string text)
    {
        var entries = new List<string>();

        // [1], [2], ... 또는 1., 2., ... 패턴 분리
        var numberedPattern = Regex.Split(text, @"\n\s*\[(\d+)\]\s*");
        // Because the pattern has a capture group, Split returns [preamble, "1", entry1, "2",
        // entry2, …]. More than 3 parts therefore needs at least two bracketed markers, each at
        // the start of a line.
        if (numberedPattern.Length > 3)
        {
            // Even indices from 2 hold the entry texts; odd indices hold the captured numbers,
            // which are thrown away.
            for (int i = 2; i < numberedPattern.Length; i += 2)
            {
                var entry = numberedPattern[i].Trim().Replace("\n", " ").Replace("  ", " ");
                // Line breaks become spaces, and double spaces are collapsed in a single pass.
                // Fragments of 10 characters or fewer are dropped as noise.
                if (entry.Length > 10) entries.Add(entry);
            }
            return entries;
        }

        // "1." 패턴
        var dotPattern = Regex.Split(text, @"\n\s*(\d+)\.\s+");
        // The "1." style needs more than 5 parts, so at least three markers. This stricter test
        // lowers the chance that ordinary numbered lines are taken for references.
        if (dotPattern.Length > 5)
        {
            for (int i = 2; i < dotPattern.Length; i += 2)
            {
                var entry = dotPattern[i].Trim().Replace("\n", " ").Replace("  ", " ");
                if (entry.Length > 10) entries.Add(entry);
            }
            return entries;
        }

        return entries;
    }

    // ─── BibTeX ──────────────────────────────────────────────────────────

    private static string ReadBibTeX(string path, int maxChars)
    {
        var text = File.ReadAllText(path, Encoding.UTF8);
        var sb = new StringBuilder();

        // BibTeX 엔트리 파싱
        var entryRegex = new Regex(@"@(\w+)\s*\{\s*([^,\s]+)\s*,\s*(.*?)\n\s*\}",
            RegexOptions.Singleline);
        // Braced values use .NET balancing groups: d is pushed on "{" and popped on "}", and the
        // (?(d)(?!)) test rejects a value whose braces do not balance. So title = {A {B} C} yields
        // "A {B} C". Quoted values stop at the next double quote.
        var fieldRegex = new Regex(@"(\w+)\s*=\s*(?:\{(?<v>(?>[^{}]+|\{(?<d>)|\}(?<-d>))*(?(d)(?!)))\}|""(?<v>[^""]*)"")",
            RegexOptions.Singleline);

        // An entry runs lazily from "@type{key," to the first "}" that begins a line (after any
        // whitespace). A closing brace at the end of a field line does not end the entry.
        var entries = entryRegex.Matches(text);
        sb.AppendLine($"BibTeX: {entries.Count}개 항목");
        sb.AppendLine();

        int index = 0;
        foreach (Match entry in entries)
        {
            // The budget is checked before each entry, so the last entry is written in full and
            // Truncate trims any overshoot.
            if (sb.Length >= maxChars) break;
            index++;

            var entryType = entry.Groups[1].Value;
            var key = entry.Groups[2].Value;
            var body = entry.Groups[3].Value;

            sb.AppendLine($"[{index}] @{entryType}{{{key}}}");

            // 주요 필드 추출
            foreach (Match field in fieldRegex.Matches(body))
            {
                var fieldName = field.Groups[1].Value.ToLower();
                var fieldValue = field.Groups["v"].Value.Trim();
                // Only these fields are printed, under lowercase names; all other fields are
                // parsed but skipped.
                if (fieldName is "author" or "volume" or "number" or "title"
                    or "pages" or "journal" or "booktitle" or "publisher"
                    or "year" or "doi" or "url")
                {
                    sb.AppendLine($"  {fieldName}: {fieldValue}");
                }
            }
            sb.AppendLine();
        }

        if (entries.Count == 0)
        {
            sb.AppendLine("(BibTeX 항목을 파싱하지 못했습니다. 원문을 반환합니다.)");
            // When nothing parses, the raw file is cut to whatever budget the header lines have
            // left.
            sb.AppendLine(Truncate(text, maxChars - sb.Length));
        }

        return Truncate(sb.ToString(), maxChars);
    }

    // ─── RIS ─────────────────────────────────────────────────────────────

    private static string ReadRis(string path, int maxChars)
    {
        var lines = File.ReadAllLines(path, Encoding.UTF8);
        var sb = new StringBuilder();
        var entries = new List<Dictionary<string, List<string>>>();
        Dictionary<string, List<string>>? current = null;

        foreach (var rawLine in lines)
        {
            // The TY line opens a new entry and then falls through, so it is also stored as the
            // entry's "TY" tag.
            if (rawLine.StartsWith("TY  -"))
            {
                current = new Dictionary<string, List<string>>();
                entries.Add(current);
            }
            else if (rawLine.StartsWith("ER  -"))
            {
                // The ER line closes the entry and is not stored; lines between ER and the next TY
                // are ignored because current is null.
                current = null;
                continue;
            }

            // Only lines in the "XX  - value" layout (two-character tag, two spaces, dash, space)
            // are stored. Continuation lines without a tag are not recorded.
            if (current != null && rawLine.Length >= 6 && rawLine[2] == ' ' && rawLine[3] == ' ' && rawLine[4] == '-' && rawLine[5] == ' ')
            {
                var tag = rawLine[..2].Trim();
                var value = rawLine[6..].Trim();
                // Repeated tags accumulate in order, so several AU lines become a list of authors.
                if (!current.ContainsKey(tag))
                    current[tag] = new List<string>();
                current[tag].Add(value);
            }
        }

        sb.AppendLine($"RIS: {entries.Count}개 항목");
        sb.AppendLine();

        // 주요 태그 매핑
        var tagNames = new Dictionary<string, string>
        {
            ["TY"] = "Type", ["AU"] = "Author", ["TI"] = "Title", ["T1"] = "Title",
            ["JO"] = "Journal", ["JF"] = "Journal", ["PY"] = "Year", ["Y1"] = "Year",
            ["VL"] = "Volume", ["IS"] = "Issue", ["SP"] = "Start Page", ["EP"] = "End Page",
            ["DO"] = "DOI", ["UR"] = "URL", ["PB"] = "Publisher",
            ["AB"] = "Abstract", ["KW"] = "Keyword", ["SN"] = "ISSN/ISBN",
        };

        for (int i = 0; i < entries.Count && sb.Length < maxChars; i++)
        {
            sb.AppendLine($"[{i + 1}]");
            foreach (var (tag, values) in entries[i])
            {
                var label = tagNames.GetValueOrDefault(tag, tag);
                // Authors and keywords are joined with "; " to keep the items apart; other
                // repeated tags are joined with a space.
                if (tag is "AU" or "KW")
                    sb.AppendLine($"  {label}: {string.Join("; ", values)}");
                else
                    sb.AppendLine($"  {label}: {string.Join(" ", values)}");
            }
            sb.AppendLine();
        }

        return Truncate(sb.ToString(), maxChars);
    }

    // ─── DOCX ─────────────────────────────────────────────────────────────

    private static string ReadDocx(string path, int maxChars)
    {
        var sb = new StringBuilder();
        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart?.Document.Body;
        if (body == null) return "(빈 문서)";

        // Elements gives only the direct children of the body, so paragraphs inside tables are not
        // visited. InnerText joins the paragraph's run text, and each non-blank paragraph becomes
        // one line.
        foreach (var para in body.Elements<Paragraph>())
        {
            var text = para.InnerText;
            if (!string.IsNullOrWhiteSpace(text))
            {
                sb.AppendLine(text);
                if (sb.Length >= maxChars) break;
            }
        }

        return Truncate(sb.ToString(), maxChars);
    }

    // ─── XLSX ─────────────────────────────────────────────────────────────

    private static string ReadXlsx(string path, string sheetParam, int maxChars)
    {
        var sb = new StringBuilder();
        using var doc = SpreadsheetDocument.Open(path, false);
        var workbookPart = doc.WorkbookPart;
        if (workbookPart == null) return "(빈 스프레드시트)";

        var sheets = workbookPart.Workbook.Sheets?.Elements<Sheet>().ToList() ?? new List<Sheet>();
        if (sheets.Count == 0) return "(시트 없음)";

        sb.AppendLine($"Excel: {sheets.Count}개 시트 ({string.Join(", ", sheets.Select(s => s.Name?.Value))})");
        sb.AppendLine();

        // 대상 시트 결정
        Sheet? targetSheet = null;
        // A number from 1 to the sheet count selects a sheet by position. Any other value is
        // matched against sheet names, ignoring case. If nothing matches, the first sheet is used,
        // so "2" in a one-sheet workbook is first looked up as a name.
        if (!string.IsNullOrEmpty(sheetParam))
        {
            if (int.TryParse(sheetParam, out int idx) && idx >= 1 && idx <= sheets.Count)
                targetSheet = sheets[idx - 1];
            else
                targetSheet = sheets.FirstOrDefault(s =>
                    string.Equals(s.Name?.Value, sheetParam, StringComparison.OrdinalIgnoreCase));
        }
        targetSheet ??= sheets[0];

        var relId = targetSheet.Id?.Value;
        if (relId == null) return "(시트 ID 없음)";

        // The sheet's relationship id locates its worksheet part; a part of another type makes the
        // cast throw, and ExecuteAsync turns that into a Fail.
        var worksheetPart = (WorksheetPart)workbookPart.GetPartById(relId);
        // Text cells usually hold only an index into this shared table, so it is loaded once and
        // passed to GetCellValue.
        var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable
            ?.Elements<SharedStringItem>().ToList() ?? new List<SharedStringItem>();

        // Only rows that exist in the XML are listed, so fully empty rows leave no blank line.
        var rows = worksheetPart.Worksheet.Descendants<Row>().ToList();
        sb.AppendLine($"[{targetSheet.Name?.Value}] ({rows.Count} rows)");

        foreach (var row in rows)
        {
            var cells = row.Elements<Cell>().ToList();
            var values = new List<string>();
            foreach (var cell in cells)
            {
                // Missing cells are padded with empty strings so values stay in their columns.
                // With cells A1 and C1, C gives col 2 while the list has one value, so "" is
                // inserted for B. A cell without a reference gets -1 and is simply appended.
                int col = GetColumnIndex(cell.CellReference?.Value);
                while (col > values.Count) values.Add("");
                values.Add(GetCellValue(cell, sharedStrings));
            }
            sb.AppendLine(string.Join("\t", values));
            if (sb.Length >= maxChars) break;
        }

        return Truncate(sb.ToString(), maxChars);
    }

    /// <summary>
    /// Converts the letters of a reference to a zero-based column as a base-26 number. For "AB12":
    /// A → 1, then 1×26 + 2 = 28, and the result is 27. It stops at the first non-letter.
    /// </summary>
    private static int GetColumnIndex(string? cellRef)
    {
        if (string.IsNullOrEmpty(cellRef)) return -1;
        int col = 0;
        foreach (var ch in cellRef)
        {
            if (!char.IsLetter(ch)) break;
            col = col * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        }
        return col - 1;
    }

    private static string GetCellValue(Cell cell, List<SharedStringItem> sharedStrings)
    {
        var value = cell.CellValue?.Text ?? "";
        // Only cells marked as shared strings are looked up, and an index out of range falls back
        // to the raw value. Numbers, dates and booleans are returned as their stored text, and a
        // cell without a CellValue gives "".
        if (cell.DataType?.Value == CellValues.SharedString &&
            int.TryParse(value, out int ssIdx) &&
            ssIdx >= 0 && ssIdx < sharedStrings.Count)
        {
            return sharedStrings[ssIdx].InnerText;
        }
        return value;
    }

    // ─── Text ─────────────────────────────────────────────────────────────

    private static async Task<string> ReadTextFile(string path, int maxChars, CancellationToken ct)
    {
        var text = await File.ReadAllTextAsync(path, Encoding.UTF8, ct);
        return Truncate(text, maxChars);
    }

    // ─── Utility ──────────────────────────────────────────────────────────

    private static string Truncate(string text, int maxChars)
    {
        // The notice is added only when the text is cut, so output can exceed maxChars by the
        // notice's length.
        if (text.Length <= maxChars) return text;
        return text[..maxChars] + "\n\n... (내용 잘림 — pages 또는 section 파라미터로 특정 부분을 읽을 수 있습니다)";
    }

    /// <summary>
    /// For example, 1536 bytes → "1.5 KB", and 1023 bytes → "1023 B".
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        _ => $"{bytes / (1024.0 * 1024):F1} MB",
    };

    private static int GetIntValue(JsonElement el, int defaultValue)
    {
        // A number that is not an integer, or falls outside the int range, fails TryGetInt32 and
        // gives the default, as in 8000.5 → default.
        if (el.ValueKind == JsonValueKind.Number) return el.TryGetInt32(out var n) ? n : defaultValue;
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out var v)) return v;
        return defaultValue;
    }
}
