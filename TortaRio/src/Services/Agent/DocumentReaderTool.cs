/*
 * Reads a document inside the agent's allowed folders and returns one chunk of its text, headed by
 * file name, type and size. ExecuteAsync validates the arguments and the path, picks a reader by
 * file extension and runs the synchronous readers on the thread pool. Each reader extracts at most
 * a character budget, then Truncate cuts it and appends a notice. ExecuteAsync then applies the
 * caller's offset and maxChars window and writes the next offset into the header, so a caller
 * pages through a large file by passing back next_offset. Every reader only opens files for
 * reading.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 문서 파일(PDF, DOCX, XLSX) 텍스트 추출 도구.
/// 읽기 전용 — 파일을 생성/수정하지 않습니다.
/// </summary>
public class DocumentReaderTool : IAgentTool
{
    public string Name => "document_read";
    /// <summary>
    /// This text is what the agent sees when it chooses arguments, so the parameter names it
    /// mentions must match the ones ExecuteAsync reads.
    /// </summary>
    public string Description =>
        "Read a document file and extract its text content. " +
        "Supports: PDF (.pdf), Word (.docx), Excel (.xlsx), CSV (.csv), text (.txt/.log/.json/.xml/.md), " +
        "BibTeX (.bib), RIS (.ris). " +
        "For large files, use 'offset' to read from a specific character position (chunked reading). " +
        "For large PDFs, use 'pages' parameter to read specific page ranges (e.g., '1-5', '10-20'). " +
        "Use 'section' parameter with value 'references' to extract only the references/bibliography section from a PDF.";

    /// <summary>
    /// A new schema object is built on every access; only path is required, and every other
    /// argument falls back to a default inside ExecuteAsync.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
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

    /// <summary>
    /// This is the chunk size used when max_chars is missing, not an integer, or below 100.
    /// </summary>
    private const int DefaultMaxChars = 8000; // 기본 한도 (청크 단위)

    /// <summary>
    /// Files with these extensions are read whole as UTF-8 text. The .csv entry routes CSV here
    /// too, since it has no dedicated reader.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".json", ".xml", ".md", ".csv", ".tsv", ".yaml", ".yml", ".ini", ".cfg", ".conf",
        ".properties", ".html", ".htm", ".css", ".js", ".ts", ".py", ".cs", ".java", ".sql", ".sh", ".bat",
        ".ps1", ".r", ".m"
    };

    /// <summary>
    /// Returns Fail for a missing path, a blocked or missing file, an unsupported extension or any
    /// exception while reading. An offset past the end is reported with Ok, not Fail.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        if (!args.TryGetProperty("path", out var pathEl))
            return ToolResult.Fail("path가 필요합니다.");

        var path = pathEl.GetString() ?? "";
        // max_chars and offset may arrive as JSON numbers or numeric strings; anything else falls
        // back to the default.
        var maxChars = args.TryGetProperty("max_chars", out var mc) ? GetIntValue(mc, DefaultMaxChars) : DefaultMaxChars;
        var offset = args.TryGetProperty("offset", out var off) ? GetIntValue(off, 0) : 0;
        var sheetParam = args.TryGetProperty("sheet", out var sh) ? sh.GetString() ?? "" : "";
        var pagesParam = args.TryGetProperty("pages", out var pg) ? pg.GetString() ?? "" : "";
        var sectionParam = args.TryGetProperty("section", out var sec) ? sec.GetString() ?? "" : "";

        // Values below 100 are treated as unusable and reset to 8000 rather than clamped, so
        // max_chars=50 yields 8000-character chunks.
        if (maxChars < 100) maxChars = DefaultMaxChars;
        if (offset < 0) offset = 0;

        // The allow check runs on the resolved path before the existence check, so a blocked path
        // is refused without revealing whether the file exists.
        var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);
        if (!context.IsPathAllowed(fullPath))
            return ToolResult.Fail($"경로 접근 차단: {fullPath}");
        if (!File.Exists(fullPath))
            return ToolResult.Fail($"파일이 존재하지 않습니다: {fullPath}");

        var ext = Path.GetExtension(fullPath).ToLowerInvariant();

        try
        {
            // 오프셋 지원: 추출은 오프셋+maxChars로 넉넉히 추출 후 잘라냄
            var extractMax = offset > 0 ? offset + maxChars + 100 : maxChars; // 청크 오류 방지 버퍼
            // The extract budget covers the skipped prefix plus one chunk plus 100 spare
            // characters. For offset 8000 and maxChars 8000, each reader is asked for 16100
            // characters. Cancellation passed to Task.Run only stops a reader that has not yet
            // started.
            var text = ext switch
            {
                ".pdf"  => await Task.Run(() => ReadPdf(fullPath, extractMax, pagesParam, sectionParam), ct),
                ".docx" => await Task.Run(() => ReadDocx(fullPath, extractMax), ct),
                ".xlsx" => await Task.Run(() => ReadXlsx(fullPath, sheetParam, extractMax), ct),
                ".bib"  => await Task.Run(() => ReadBibTeX(fullPath, extractMax), ct),
                ".ris"  => await Task.Run(() => ReadRis(fullPath, extractMax), ct),
                _ when TextExtensions.Contains(ext) => await ReadTextFile(fullPath, extractMax, ct),
                _ => null,
            };

            // A null result only comes from the fallback arm, meaning the extension matched no
            // reader.
            if (text == null)
                return ToolResult.Fail($"지원하지 않는 파일 형식: {ext}");

            // 오프셋 적용
            var totalExtracted = text.Length;
            // Offsets count characters of the extracted text, including reader headers such as the
            // PDF page count, not bytes of the file.
            if (offset > 0)
            {
                // The check runs on the possibly truncated extract, so the total reported here is
                // the extract length, not the full document length.
                if (offset >= text.Length)
                    return ToolResult.Ok($"[{Path.GetFileName(fullPath)}] offset {offset}은 문서 끝을 초과합니다 (전체 {text.Length}자).", fullPath);
                text = text.Substring(offset);
            }

            // A reader that hit its budget returns budget plus the truncation notice, which makes
            // the text longer than maxChars. For a 20000-character .txt with maxChars 8000, the
            // reader returns 8000 plus the notice, hasMore is true and next_offset becomes 8000.
            var hasMore = text.Length > maxChars;
            if (hasMore)
                text = text.Substring(0, maxChars);

            var fileInfo = new FileInfo(fullPath);
            var header = $"[{Path.GetFileName(fullPath)}] ({ext.TrimStart('.')}, {FormatSize(fileInfo.Length)})";
            if (offset > 0)
                header += $" — offset {offset}부터 {maxChars}자 읽음";

            if (hasMore)
            {
                // Chunks are contiguous: offset 8000 with maxChars 8000 leads to 16000 next.
                var nextOffset = offset + maxChars;
                header += $"\n⚡ 추가 내용이 있습니다. 다음 청크를 읽으려면 offset={nextOffset}을 사용하세요.";
            }
            else if (offset > 0)
            {
                header += " — 문서 끝까지 읽음 ✓";
            }
            else if (totalExtracted >= maxChars)
                header += $" — 처음 {maxChars}자만 추출됨. 계속 읽으려면 offset={maxChars}을 사용하거나, pages 파라미터로 특정 페이지를 지정하세요.";

            return ToolResult.Ok(header + "\n\n" + text, fullPath);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"문서 읽기 실패: {ex.Message}");
        }
    }

    // === PDF === (페이지 범위, References 추출 지원)
    private static string ReadPdf(string path, int maxChars, string pagesParam, string sectionParam)
    {
        // Section modes return before the page loop, so the page count and range header built here
        // are only used by normal reading.
        var doc = new System.Text.StringBuilder();
        using var document = UglyToad.PdfPig.PdfDocument.Open(path);
        var totalPages = document.NumberOfPages;
        doc.AppendLine($"PDF: {totalPages}페이지");
        doc.AppendLine();

        // The range is parsed even when a section mode will ignore it; section extraction always
        // scans the whole document.
        var (startPage, endPage) = ParsePageRange(pagesParam, totalPages);

        // Section extraction mode
        if (string.Equals(sectionParam, "references", StringComparison.OrdinalIgnoreCase))
            return ExtractReferences(document, totalPages, maxChars);
        if (string.Equals(sectionParam, "abstract", StringComparison.OrdinalIgnoreCase))
            return ExtractAbstract(document, totalPages, maxChars);

        // Normal page-by-page reading
        doc.AppendLine($"읽는 범위: {startPage}-{endPage} / {totalPages} 페이지");
        doc.AppendLine();

        // The budget is checked only between pages, so the last page may overshoot; Truncate trims
        // the overshoot. Pages whose text is blank get no marker at all.
        for (int i = startPage; i <= endPage && doc.Length < maxChars; i++)
        {
            var page = document.GetPage(i);
            var text = page.Text;
            if (!string.IsNullOrWhiteSpace(text))
            {
                doc.AppendLine($"--- Page {i} ---");
                doc.AppendLine(text.Trim());
                doc.AppendLine();
            }
        }

        return Truncate(doc.ToString(), maxChars);
    }

    /// <summary>페이지 범위 파싱: "1-5", "3", "10-20", "" → (start, end)</summary>
    private static (int start, int end) ParsePageRange(string? pagesParam, int totalPages)
    {
        // An empty range means every page. Values are only clamped, not reordered: with 10 pages,
        // "15" gives (15,10) and "5-2" gives (5,2), and both make the reading loop run zero times.
        if (string.IsNullOrWhiteSpace(pagesParam))
            return (1, totalPages);

        // Single page: "3"
        if (int.TryParse(pagesParam.Trim(), out var single))
            return (Math.Max(1, single), Math.Min(single, totalPages));

        // Range: "1-5"
        var parts = pagesParam.Split('-', StringSplitOptions.TrimEntries);
        // Exactly one dash is accepted. "3-" or "1-2-3" fall through to all pages, and "-3" was
        // already parsed as the single number -3, giving (1,-3) and no pages.
        if (parts.Length == 2 && int.TryParse(parts[0], out var s) && int.TryParse(parts[1], out var e))
            return (Math.Max(1, s), Math.Min(e, totalPages));

        return (1, totalPages); // fallback
    }

    /// <summary>References/Bibliography 섹션 추출</summary>
    private static string ExtractReferences(UglyToad.PdfPig.PdfDocument doc, int totalPages, int maxChars)
    {
        // Finds the reference section, falling back to the last three pages if no header is found.
        // It then tries to split the collected text into numbered entries and returns the numbered
        // list, or the raw text if no split works.
        var result = new System.Text.StringBuilder();
        result.AppendLine("=== References / Bibliography ===");
        result.AppendLine();

        // References 섹션 헤더 패턴
        var headerPatterns = new[]
        {
            @"(?i)^\s*(References|Bibliography|Works\s+Cited|Literature\s+Cited|참고\s*문헌|참조|인용\s*문헌)\s*$",
            @"(?i)^(References|Bibliography|참고문헌)\s*\n",
        };

        bool foundReferences = false;
        // The scan runs backwards from the last page over at most 11 pages, so the match found is
        // on the latest page that has a header. In a 30-page PDF, pages 30 down to 20 are checked.
        for (int i = totalPages; i >= Math.Max(1, totalPages - 10) && !foundReferences; i--)
        {
            var page = doc.GetPage(i);
            var text = page.Text;
            if (string.IsNullOrWhiteSpace(text)) continue;

            foreach (var pattern in headerPatterns)
            {
                // Multiline lets ^ and $ match at each line of the page text. The first pattern
                // needs the header word alone on its line; the second accepts it at a line start
                // followed by a newline.
                var match = System.Text.RegularExpressions.Regex.Match(text, pattern, System.Text.RegularExpressions.RegexOptions.Multiline);
                if (match.Success)
                {
                    // Text before the header on that page is dropped, and every following page up
                    // to the end is appended until the budget is reached.
                    var startIdx = match.Index;
                    result.AppendLine($"(Page {i}부터 시작)");
                    result.AppendLine(text[startIdx..].Trim());

                    // 남은 페이지도 추가
                    for (int j = i + 1; j <= totalPages && result.Length < maxChars; j++)
                    {
                        var remainText = doc.GetPage(j).Text;
                        if (!string.IsNullOrWhiteSpace(remainText))
                            result.AppendLine(remainText.Trim());
                    }

                    foundReferences = true;
                    break;
                }
            }
        }

        // The fallback covers pages totalPages-2 through totalPages; a 2-page PDF starts at page
        // 1.
        if (!foundReferences)
        {
            // References 헤더를 못 찾으면 마지막 3페이지를 반환
            result.AppendLine("(References 섹션 헤더를 찾지 못했습니다. 마지막 3페이지를 반환합니다.)");
            result.AppendLine();
            for (int i = Math.Max(1, totalPages - 2); i <= totalPages && result.Length < maxChars; i++)
            {
                var text = doc.GetPage(i).Text;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    result.AppendLine($"--- Page {i} ---");
                    result.AppendLine(text.Trim());
                    result.AppendLine();
                }
            }
        }

        // References 항목을 개별 파싱하여 구조화
        var rawText = result.ToString();
        // Parsing runs over the whole built text, headings included, so the heading line before
        // the first marker ends up in the discarded first split piece.
        var refs = ParseReferenceEntries(rawText);
        if (refs.Count > 0)
        {
            var structured = new System.Text.StringBuilder();
            structured.AppendLine($"=== References ({refs.Count}개 항목) ===\n");
            for (int i = 0; i < refs.Count; i++)
            {
                structured.AppendLine($"[{i + 1}] {refs[i]}");
            }
            return Truncate(structured.ToString(), maxChars);
        }

        return Truncate(rawText, maxChars);
    }

    /// <summary>Abstract 섹션 추출</summary>
    private static string ExtractAbstract(UglyToad.PdfPig.PdfDocument doc, int totalPages, int maxChars)
    {
        var result = new System.Text.StringBuilder();
        result.AppendLine("=== Abstract ===");
        result.AppendLine();

        // 첫 3페이지에서 Abstract 찾기
        for (int i = 1; i <= Math.Min(3, totalPages); i++)
        {
            var text = doc.GetPage(i).Text;
            if (string.IsNullOrWhiteSpace(text)) continue;

            var match = System.Text.RegularExpressions.Regex.Match(
                text,
                @"(?i)(Abstract|초록|요약)\s*\n(.*?)(?=\n\s*(Keywords|Introduction|1\.|서론|키워드|핵심어)\s*[\n:])",
                System.Text.RegularExpressions.RegexOptions.Singleline);

            if (match.Success)
            {
                result.AppendLine(match.Groups[2].Value.Trim());
                return Truncate(result.ToString(), maxChars);
            }
        }

        // Abstract 못 찾으면 첫 페이지 반환
        result.AppendLine("(Abstract 섹션을 찾지 못했습니다. 첫 페이지를 반환합니다.)");
        var firstPage = doc.GetPage(1).Text;
        if (!string.IsNullOrWhiteSpace(firstPage))
            result.AppendLine(firstPage.Trim());

        return Truncate(result.ToString(), maxChars);
    }

    /// <summary>References 텍스트를 개별 항목으로 파싱</summary>
    private static List<string> ParseReferenceEntries(string text)
    {
        // Regex.Split with a capturing group puts each captured number into the result array,
        // giving [before, "1", entry1, "2", entry2, ...]. Entries are therefore at even indices
        // starting from 2, and they are renumbered by position rather than by the captured number.
        var entries = new List<string>();
        // [1], [2], ... 또는 1., 2., ... 패턴
        var bracketPieces = System.Text.RegularExpressions.Regex.Split(text, @"\n\s*\[(\d+)\]\s*");
        // More than 3 pieces means at least two "[N]" markers; a single marker yields exactly 3
        // and moves on to the "N." form.
        if (bracketPieces.Length > 3)
        {
            // [N] 형식
            for (int i = 2; i < bracketPieces.Length; i += 2)
            {
                // Line breaks become spaces and one pass collapses double spaces. Pieces of 10
                // characters or fewer are dropped as noise.
                var entry = bracketPieces[i].Trim().Replace("\n", " ").Replace("  ", " ");
                if (entry.Length > 10) entries.Add(entry);
            }
            return entries;
        }

        // N. 형식
        var dotPieces = System.Text.RegularExpressions.Regex.Split(text, @"\n\s*(\d+)\.\s+");
        // The "N." form needs at least three markers (more than 5 pieces), because numbered lines
        // are more often ordinary text.
        if (dotPieces.Length > 5)
        {
            for (int i = 2; i < dotPieces.Length; i += 2)
            {
                var entry = dotPieces[i].Trim().Replace("\n", " ").Replace("  ", " ");
                if (entry.Length > 10) entries.Add(entry);
            }
            return entries;
        }

        return entries; // 파싱 실패 시 빈 리스트
    }

    // === BibTeX === (구조화된 파싱)
    private static string ReadBibTeX(string path, int maxChars)
    {
        // The whole file is read before parsing; the budget only limits the output, not the amount
        // read.
        var content = File.ReadAllText(path, System.Text.Encoding.UTF8);
        var result = new System.Text.StringBuilder();

        // @type{key, field = {value}, ...} 패턴 파싱
        // 엔트리 단위 분리: @로 시작하는 각 항목 찾기
        var entryPattern = new System.Text.RegularExpressions.Regex(
            @"@(\w+)\s*\{\s*([^,\s]+)\s*,\s*(.*?)\n\s*\}",
            System.Text.RegularExpressions.RegexOptions.Singleline);

        // A field value runs from an opening brace to its matching closing brace, or between
        // quotes. Field names are lowercased before filtering, so "Title" and "TITLE" both count
        // as title.
        var fieldPattern = new System.Text.RegularExpressions.Regex(
            @"(\w+)\s*=\s*(?:\{(?<v>(?>[^{}]+|\{(?<d>)|\}(?<-d>))*(?(d)(?!)))\}|""(?<v>[^""]*)"")",
            System.Text.RegularExpressions.RegexOptions.Singleline);

        // An entry body runs from "@type{key," to the first closing brace that begins a line,
        // possibly after indentation; Singleline lets the body span lines.
        var matches = entryPattern.Matches(content);
        result.AppendLine($"BibTeX: {matches.Count}개 항목");
        result.AppendLine();

        int idx = 0;
        foreach (System.Text.RegularExpressions.Match m in matches)
        {
            // The count in the header covers every parsed entry even when the budget stops listing
            // early.
            if (result.Length >= maxChars) break;
            idx++;
            var type = m.Groups[1].Value;
            var key = m.Groups[2].Value;
            var body = m.Groups[3].Value;

            result.AppendLine($"[{idx}] @{type}{{{key}}}");
            var fields = fieldPattern.Matches(body);
            foreach (System.Text.RegularExpressions.Match f in fields)
            {
                var fieldName = f.Groups[1].Value.ToLower();
                var fieldValue = f.Groups["v"].Value.Trim();
                // 핵심 필드만 출력
                if (fieldName is "author" or "title" or "journal" or "booktitle" or "year" 
                    or "volume" or "number" or "pages" or "doi" or "publisher" or "url")
                {
                    result.AppendLine($"  {fieldName}: {fieldValue}");
                }
            }
            result.AppendLine();
        }

        if (matches.Count == 0)
        {
            // 파싱 실패 시 원본 반환
            result.AppendLine("(BibTeX 항목을 파싱하지 못했습니다. 원문을 반환합니다.)");
            // The raw text is cut to the budget left after the notice, and the outer Truncate cuts
            // again, so the result stays bounded.
            result.AppendLine(Truncate(content, maxChars - result.Length));
        }

        return Truncate(result.ToString(), maxChars);
    }

    // === RIS === (구조화된 파싱)
    private static string ReadRis(string path, int maxChars)
    {
        // RIS lines look like "XX  - value": a two-character tag, two spaces, a dash and a space.
        // TY opens an entry, ER closes it, and lines outside an entry are ignored.
        var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
        var result = new System.Text.StringBuilder();
        var entries = new List<Dictionary<string, List<string>>>();
        Dictionary<string, List<string>>? current = null;

        foreach (var line in lines)
        {
            // The TY line is not skipped after opening an entry; it falls through and is stored as
            // the entry's first tag, "Type".
            if (line.StartsWith("TY  -"))
            {
                current = new Dictionary<string, List<string>>();
                entries.Add(current);
            }
            else if (line.StartsWith("ER  -"))
            {
                current = null;
                continue;
            }

            // The position checks enforce the exact "XX  - " layout. A bare "TY  -" line of length
            // 5 opens an entry but stores no Type.
            if (current != null && line.Length >= 6 && line[2] == ' ' && line[3] == ' ' && line[4] == '-' && line[5] == ' ')
            {
                var tag = line[..2].Trim();
                var value = line[6..].Trim();
                // Repeated tags accumulate in order, so several AU lines become one author list.
                if (!current.ContainsKey(tag)) current[tag] = [];
                current[tag].Add(value);
            }
        }

        result.AppendLine($"RIS: {entries.Count}개 항목");
        result.AppendLine();

        var labelMap = new Dictionary<string, string>
        {
            ["TY"] = "Type", ["AU"] = "Author", ["TI"] = "Title", ["T1"] = "Title",
            ["JO"] = "Journal", ["JF"] = "Journal", ["PY"] = "Year", ["Y1"] = "Year",
            ["VL"] = "Volume", ["IS"] = "Issue", ["SP"] = "Start Page", ["EP"] = "End Page",
            ["DO"] = "DOI", ["UR"] = "URL", ["PB"] = "Publisher", ["AB"] = "Abstract",
            ["KW"] = "Keyword", ["SN"] = "ISSN/ISBN"
        };

        // The budget is checked only between entries, so one long entry can overshoot before
        // Truncate trims it.
        for (int i = 0; i < entries.Count && result.Length < maxChars; i++)
        {
            result.AppendLine($"[{i + 1}]");
            foreach (var (tag, vals) in entries[i])
            {
                var label = labelMap.GetValueOrDefault(tag, tag);
                // Authors and keywords are joined with "; " to keep separate values apart; other
                // repeated tags, such as multi-line abstracts, are joined with a space.
                if (tag is "AU" or "KW")
                    result.AppendLine($"  {label}: {string.Join("; ", vals)}");
                else
                    result.AppendLine($"  {label}: {string.Join(" ", vals)}");
            }
            result.AppendLine();
        }

        return Truncate(result.ToString(), maxChars);
    }

    // === DOCX ===
    private static string ReadDocx(string path, int maxChars)
    {
        var doc = new System.Text.StringBuilder();
        // The document opens read-only, and an empty body returns a placeholder, which counts as
        // supported text.
        using var wordDoc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, false);
        var body = wordDoc.MainDocumentPart?.Document.Body;
        if (body == null) return "(빈 문서)";

        // Elements returns only the body's direct children, so paragraphs nested inside tables are
        // not read. InnerText joins a paragraph's runs without adding spaces.
        foreach (var paragraph in body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
        {
            var text = paragraph.InnerText;
            if (!string.IsNullOrWhiteSpace(text))
            {
                doc.AppendLine(text);
                if (doc.Length >= maxChars) break;
            }
        }

        return Truncate(doc.ToString(), maxChars);
    }

    // === XLSX ===
    private static string ReadXlsx(string path, string sheetParam, int maxChars)
    {
        var doc = new System.Text.StringBuilder();
        using var spreadsheet = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(path, false);
        var workbookPart = spreadsheet.WorkbookPart;
        if (workbookPart == null) return "(빈 스프레드시트)";

        // A workbook without a sheet list is treated like one with zero sheets.
        var sheets = workbookPart.Workbook.Sheets?.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().ToList() ?? [];
        if (sheets.Count == 0) return "(시트 없음)";

        doc.AppendLine($"Excel: {sheets.Count}개 시트 ({string.Join(", ", sheets.Select(s => s.Name?.Value))})");
        doc.AppendLine();

        // 시트 선택
        DocumentFormat.OpenXml.Spreadsheet.Sheet? targetSheet = null;
        if (!string.IsNullOrEmpty(sheetParam))
        {
            // A number in range selects by 1-based position. Anything else, including an
            // out-of-range number, is matched case-insensitively against sheet names, and no match
            // falls back to the first sheet.
            if (int.TryParse(sheetParam, out var idx) && idx >= 1 && idx <= sheets.Count)
                targetSheet = sheets[idx - 1];
            else
                targetSheet = sheets.FirstOrDefault(s => string.Equals(s.Name?.Value, sheetParam, StringComparison.OrdinalIgnoreCase));
        }
        targetSheet ??= sheets[0];

        var sheetId = targetSheet.Id?.Value;
        if (sheetId == null) return "(시트 ID 없음)";

        // The sheet's Id is a relationship id in the workbook part, which is how its worksheet
        // part is found.
        var worksheetPart = (DocumentFormat.OpenXml.Packaging.WorksheetPart)workbookPart.GetPartById(sheetId);
        var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable?.Elements<DocumentFormat.OpenXml.Spreadsheet.SharedStringItem>().ToList() ?? [];

        // Descendants collects every row in document order; the row count in the header counts all
        // rows even if the budget stops output early.
        var rows = worksheetPart.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>().ToList();
        doc.AppendLine($"[{targetSheet.Name?.Value}] ({rows.Count} rows)");

        foreach (var row in rows)
        {
            // Cells are joined by tabs; cells the XML leaves out before a stored one come out empty.
            var cells = row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>().ToList();
            var values = new List<string>();
            foreach (var cell in cells)
            {
                int col = GetColumnIndex(cell.CellReference?.Value);
                while (col > values.Count) values.Add("");
                values.Add(GetCellValue(cell, sharedStrings));
            }
            doc.AppendLine(string.Join("\t", values));
            if (doc.Length >= maxChars) break;
        }

        return Truncate(doc.ToString(), maxChars);
    }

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

    private static string GetCellValue(DocumentFormat.OpenXml.Spreadsheet.Cell cell, List<DocumentFormat.OpenXml.Spreadsheet.SharedStringItem> sharedStrings)
    {
        // Non-shared values come out as stored text, so numbers and dates appear as their raw
        // numeric strings. A cell without a CellValue yields an empty string.
        var val = cell.CellValue?.Text ?? "";
        if (cell.DataType?.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString)
        {
            // Shared-string cells hold an index into the workbook's string table; an index out of
            // range leaves the raw index text as the value.
            if (int.TryParse(val, out var idx) && idx >= 0 && idx < sharedStrings.Count)
                return sharedStrings[idx].InnerText;
        }
        return val;
    }

    // === 텍스트 파일 ===
    private static async Task<string> ReadTextFile(string path, int maxChars, CancellationToken ct)
    {
        // The whole file is read as UTF-8 before truncation, regardless of the budget.
        var text = await File.ReadAllTextAsync(path, System.Text.Encoding.UTF8, ct);
        return Truncate(text, maxChars);
    }

    private static string Truncate(string text, int maxChars)
    {
        // The result can exceed maxChars by the notice length; ExecuteAsync relies on that extra
        // length to detect that more text exists.
        if (text.Length <= maxChars) return text;
        return text[..maxChars] + "\n\n... (내용 잘림 — pages 또는 section 파라미터로 특정 부분을 읽을 수 있습니다)";
    }

    /// <summary>
    /// The units are binary: 1536 bytes shows as "1.5 KB" and 1048576 as "1.0 MB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1048576 => $"{bytes / 1024.0:F1} KB",
        _ => $"{bytes / 1048576.0:F1} MB"
    };

    private static int GetIntValue(JsonElement el, int defaultValue)
    {
        // Numbers that do not fit an Int32 and fractional numbers fail TryGetInt32 and get the
        // default, as do non-numeric strings.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n)) return n;
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out var v)) return v;
        return defaultValue;
    }
}
