/*
 * Builds a .docx file from a JSON argument object and reports what it produced. ExecuteAsync
 * resolves and checks the output path, creates the package, and optionally wires a header and
 * footer into the body's section properties. It then walks the "sections" array in order and hands
 * each block to a builder by its "type": page break, table, list, or a plain heading-plus-body
 * section. The builders are static and only append Open XML elements to the shared Body. Font
 * sizes are in half-points and spacing is in twentieths of a point, so "22" means 11pt.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace TortaRio.Services.Agent;

/// <summary>
/// docx_create — DOCX 문서 생성 스킬.
/// 제목, 섹션(소제목+본문), 머리글/바닥글 페이지 번호, 표(줄무늬·헤더), 페이지 나누기, 목록 지원.
/// </summary>
public class DocxSkill : IAgentTool
{
    public string Name => "docx_create";
    public string Description =>
        "Create a rich Word (.docx) document. Supports: sections with heading+body, " +
        "tables with optional header styling, text formatting (bold, italic, color, highlight, shading), " +
        "headers/footers with page numbers, page breaks between sections, and numbered/bulleted lists.";

    /// <summary>
    /// A new schema object is built on every read of this property. Only "path" and "sections" are
    /// required; the other keys fall back to the defaults described in their text.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "Output file path (.docx). Relative to work folder." },
            ["title"] = new() { Type = "string", Description = "Document title (optional)." },
            ["sections"] = new()
            {
                Type = "array",
                Description =
                    "Array of content blocks. Each block is one of:\n" +
                    "• Section: {\"heading\": \"...\", \"body\": \"...\", \"level\": 1|2}\n" +
                    "• Table: {\"type\": \"table\", \"headers\": [\"A\",\"B\"], \"rows\": [[\"1\",\"2\"]], \"style\": \"striped|plain\"}\n" +
                    "• PageBreak: {\"type\": \"pagebreak\"}\n" +
                    "• List: {\"type\": \"list\", \"style\": \"bullet|number\", \"items\": [\"item1\", \"item2\"]}\n" +
                    "Body text supports inline formatting: **bold**, *italic*, `code`.",
                Items = new() { Type = "object" },
            },
            ["header"] = new() { Type = "string", Description = "Header text shown at top of every page (optional)." },
            ["footer"] = new() { Type = "string", Description = "Footer text. Use {page} for page number. Default: 'TortaRio · {page}' if header is set." },
            ["page_numbers"] = new() { Type = "boolean", Description = "Show page numbers in footer. Default: true if header or footer is set." },
        },
        Required = ["path", "sections"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        var path = args.GetProperty("path").GetString() ?? "";
        var title = args.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
        var header = args.TryGetProperty("header", out var h) ? h.GetString() : null;
        var footer = args.TryGetProperty("footer", out var f) ? f.GetString() : null;
        // When "page_numbers" is absent, it turns on if either header or footer was given. For
        // example, a lone header "Q3" still gets a numbered footer.
        var pageNumbers = args.TryGetProperty("page_numbers", out var pn) ? pn.GetBoolean() : (header != null || footer != null);

        var fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);
        // The extension check runs after the Cowork rewrite, so the suffix is judged on the final
        // name. A name like "notes.txt" becomes "notes.txt.docx", not a replaced extension.
        if (context.ActiveTab == "Cowork") fullPath = AgentContext.EnsureTimestampedPath(fullPath);
        if (!fullPath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)) fullPath += ".docx";

        // Both checks run on the fully resolved path, so the path that was approved is exactly the
        // one written. Either refusal returns before any directory or file is touched.
        if (!context.IsPathAllowed(fullPath))
            return ToolResult.Fail($"경로 접근 차단: {fullPath}");
        if (!await context.CheckWritePermissionAsync(Name, fullPath))
            return ToolResult.Fail($"쓰기 권한 거부: {fullPath}");

        try
        {
            // A missing "sections" key throws here, inside the try block, so it comes back as a
            // Fail result rather than an exception.
            var sections = args.GetProperty("sections");
            var dir = Path.GetDirectoryName(fullPath);
            // WordprocessingDocument.Create needs the target folder to exist. A bare file name has
            // an empty directory part and skips this step.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // The using declaration disposes the package when the try block ends, which closes the
            // file. This happens on both the success path and the exception path.
            using var doc = WordprocessingDocument.Create(fullPath, WordprocessingDocumentType.Document);
            var mainPart = doc.AddMainDocumentPart();
            mainPart.Document = new Document();
            var body = mainPart.Document.AppendChild(new Body());

            // 머리글/바닥글 설정
            if (header != null || footer != null || pageNumbers)
                AddHeaderFooter(mainPart, body, header, footer, pageNumbers);

            // 제목
            if (!string.IsNullOrEmpty(title))
            {
                // The title is followed by an empty paragraph whose bottom border draws a rule
                // under it (size 6 = 0.75pt) with 300 twentieths of space after.
                body.Append(CreateTitleParagraph(title));
                // 구분선
                body.Append(new Paragraph(new ParagraphProperties(
                    new ParagraphBorders(new BottomBorder { Val = BorderValues.Single, Size = 6, Color = "4472C4", Space = 1 }),
                    new SpacingBetweenLines { After = "300" })));
            }

            // Only heading/body blocks and tables are counted for the summary. Lists and page
            // breaks add content but no count.
            int sectionCount = 0, tableCount = 0;
            foreach (var section in sections.EnumerateArray())
            {
                // The type is lowercased, so "Table" and "TABLE" both match. Any unknown or
                // missing type falls through to the heading/body handling below.
                var blockType = section.TryGetProperty("type", out var bt) ? bt.GetString()?.ToLower() : null;

                if (blockType == "pagebreak")
                {
                    body.Append(CreatePageBreak());
                    continue;
                }

                if (blockType == "table")
                {
                    body.Append(CreateTable(section));
                    tableCount++;
                    continue;
                }

                if (blockType == "list")
                {
                    AppendList(body, section);
                    continue;
                }

                // 일반 섹션 (heading + body)
                var heading = section.TryGetProperty("heading", out var hd) ? hd.GetString() ?? "" : "";
                var bodyText = section.TryGetProperty("body", out var bd) ? bd.GetString() ?? "" : "";
                // Level defaults to 1. Any value of 1 or less gets the large style and any value
                // of 2 or more gets the smaller style, so 0 and 5 are both accepted.
                var level = section.TryGetProperty("level", out var lv) ? lv.GetInt32() : 1;

                if (!string.IsNullOrEmpty(heading))
                    body.Append(CreateHeadingParagraph(heading, level));

                if (!string.IsNullOrEmpty(bodyText))
                {
                    // Each newline starts a separate paragraph. Blank lines still become empty
                    // paragraphs, so "a\n\nb" yields three paragraphs.
                    foreach (var line in bodyText.Split('\n'))
                        body.Append(CreateBodyParagraph(line));
                }

                // A block is counted even when it has neither heading nor body and added nothing.
                sectionCount++;
            }

            // Writes the main document part. The header and footer parts were already given their
            // content when they were created.
            var finalSectionProps = body.GetFirstChild<SectionProperties>();
            if (finalSectionProps != null)
            {
                finalSectionProps.Remove();
                body.Append(finalSectionProps);
            }
            mainPart.Document.Save();

            var summary = new List<string>();
            if (!string.IsNullOrEmpty(title)) summary.Add($"제목: {title}");
            if (sectionCount > 0) summary.Add($"섹션: {sectionCount}개");
            if (tableCount > 0) summary.Add($"테이블: {tableCount}개");
            if (header != null) summary.Add($"머리글");
            if (pageNumbers) summary.Add($"페이지번호");

            // An empty summary leaves only a trailing newline after the path. The path is also
            // passed as the result's second value.
            return ToolResult.Ok($"Word 문서 생성 완료: {fullPath}\n{string.Join(", ", summary)}", fullPath);
        }
        catch (Exception ex)
        {
            // Exceptions from malformed blocks are caught here, such as a non-string header cell
            // or a non-array row, as are I/O errors. They end the run with a Fail result.
            return ToolResult.Fail($"Word 문서 생성 실패: {ex.Message}");
        }
    }

    // ─── 단락 생성 ──────────────────────────────────────────────────────

    private static Paragraph CreateTitleParagraph(string text) => new(
        new ParagraphProperties(new Justification { Val = JustificationValues.Center }, new SpacingBetweenLines { After = "100" }),
        new Run(new Text(text)) { RunProperties = new RunProperties { FontSize = new FontSize { Val = "44" }, Bold = new Bold(), Color = new Color { Val = "1F3864" } } }
    );

    private static Paragraph CreateHeadingParagraph(string text, int level)
    {
        // Level 1 (or lower) gets 16pt blue text with 18pt space before. Every other level gets
        // 13pt dark grey text with 12pt before.
        var fontSize  = level <= 1 ? "32" : "26";
        var color     = level <= 1 ? "2E74B5" : "404040";
        var beforePt  = level <= 1 ? "360" : "240";

        var para = new Paragraph(
            new ParagraphProperties(new SpacingBetweenLines { Before = beforePt, After = "120" })
        );
        // Only top-level headings get a thin underline border (size 4 = 0.5pt).
        if (level <= 1)
            para.ParagraphProperties!.ParagraphBorders = new ParagraphBorders(
                new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "B4C6E7", Space = 1 });

        para.Append(new Run(new Text(text))
        {
            RunProperties = new RunProperties
            {
                FontSize = new FontSize { Val = fontSize },
                Bold     = new Bold(),
                Color    = new Color { Val = color },
            }
        });
        return para;
    }

    private static Paragraph CreateBodyParagraph(string text)
    {
        var para = new Paragraph(new ParagraphProperties(
            new SpacingBetweenLines { Line = "360" }));
        AppendFormattedRuns(para, text);
        return para;
    }

    /// <summary>본문 텍스트의 인라인 서식(**굵게**, *기울임*, `코드`) 처리.</summary>
    private static void AppendFormattedRuns(Paragraph para, string text)
    {
        // **bold**, *italic*, `code` 패턴 파싱
        var re = new System.Text.RegularExpressions.Regex(@"\*\*(.+?)\*\*|\*(.+?)\*|`(.+?)`");
        // Holds the index just past the previous match, so plain text between matches can be
        // emitted as an ordinary run.
        int last = 0;
        foreach (System.Text.RegularExpressions.Match m in re.Matches(text))
        {
            // Example: for "a **b** `c`", the loop emits "a " plain, "b" bold, " " plain, then "c"
            // in code style, leaving last at the end.
            if (m.Index > last)
                para.Append(CreateRun(text[last..m.Index]));

            if (m.Groups[1].Success)
            {
                var run = CreateRun(m.Groups[1].Value);
                // CreateRun always sets RunProperties, so this keeps its 11pt size and only adds
                // the bold flag. The italic and code branches below work the same way.
                run.RunProperties ??= new RunProperties();
                run.RunProperties.Bold = new Bold();
                para.Append(run);
            }
            else if (m.Groups[2].Success)
            {
                var run = CreateRun(m.Groups[2].Value);
                run.RunProperties ??= new RunProperties();
                run.RunProperties.Italic = new Italic();
                para.Append(run);
            }
            else if (m.Groups[3].Success)
            {
                var run = CreateRun(m.Groups[3].Value);
                run.RunProperties ??= new RunProperties();
                run.RunProperties.RunFonts = new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" };
                // Code spans override the default 11pt with 10pt Consolas on a light grey shaded
                // background.
                run.RunProperties.FontSize = new FontSize { Val = "20" };
                run.RunProperties.Shading = new Shading { Val = ShadingPatternValues.Clear, Fill = "F2F2F2", Color = "auto" };
                para.Append(run);
            }
            last = m.Index + m.Length;
        }
        if (last < text.Length)
            para.Append(CreateRun(text[last..]));
        // An empty line produces no match and no tail, so an empty run is added to keep the
        // paragraph from having no runs.
        if (last == 0 && text.Length == 0)
            para.Append(CreateRun(""));
    }

    private static Run CreateRun(string text) => new(
        new Text(text) { Space = SpaceProcessingModeValues.Preserve })
    {
        RunProperties = new RunProperties { FontSize = new FontSize { Val = "22" } }
    };

    // ─── 표 생성 ──────────────────────────────────────────────────────

    private static Table CreateTable(JsonElement section)
    {
        // A missing key leaves a default JsonElement whose ValueKind is Undefined, so the array
        // checks below skip that part. A table with neither key has only its properties.
        var headers = section.TryGetProperty("headers", out var h) ? h : default;
        var rows = section.TryGetProperty("rows", out var r) ? r : default;
        // Only the exact value "striped" shades rows. Any other style, including "plain", leaves
        // all data cells unshaded.
        var style = section.TryGetProperty("style", out var st) ? st.GetString() ?? "striped" : "striped";

        var table = new Table();
        table.AppendChild(new TableProperties(
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4, Color = "D9D9D9" },
                new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "D9D9D9" },
                new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "D9D9D9" },
                new RightBorder { Val = BorderValues.Single, Size = 4, Color = "D9D9D9" },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "D9D9D9" },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "D9D9D9" }),
            new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct }
        ));

        // 헤더 행 (진하게 + 색 배경)
        if (headers.ValueKind == JsonValueKind.Array)
        {
            var headerRow = new TableRow();
            foreach (var cell in headers.EnumerateArray())
            {
                var tc = new TableCell(
                    new TableCellProperties(
                        new Shading { Val = ShadingPatternValues.Clear, Fill = "2E74B5", Color = "auto" },
                        new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }),
                    new Paragraph(new ParagraphProperties(
                        new SpacingBetweenLines { Before = "40", After = "40" }),
                        new Run(new Text(cell.GetString() ?? "")) { RunProperties = new RunProperties { FontSize = new FontSize { Val = "20" }, Bold = new Bold(), Color = new Color { Val = "FFFFFF" } } })
                );
                headerRow.Append(tc);
            }
            table.Append(headerRow);
        }

        // 데이터 행
        if (rows.ValueKind == JsonValueKind.Array)
        {
            // Counts data rows only, so the header row does not shift the stripe pattern.
            int rowIdx = 0;
            foreach (var row in rows.EnumerateArray())
            {
                var tr = new TableRow();
                foreach (var cell in row.EnumerateArray())
                {
                    var tc = new TableCell();
                    // Rows with an even index are shaded: the 1st, 3rd and 5th data rows get the
                    // tint, and the 2nd and 4th do not.
                    if (style == "striped" && rowIdx % 2 == 0)
                        tc.TableCellProperties = new TableCellProperties(
                            new Shading { Val = ShadingPatternValues.Clear, Fill = "F2F7FB", Color = "auto" });

                    tc.Append(
                        new Paragraph(new ParagraphProperties(new SpacingBetweenLines { Before = "20", After = "20" }),
                            new Run(new Text(cell.ToString()) { Space = SpaceProcessingModeValues.Preserve })
                            { RunProperties = new RunProperties { FontSize = new FontSize { Val = "20" } } })
                    );
                    tr.Append(tc);
                }
                table.Append(tr);
                rowIdx++;
            }
        }

        return table;
    }

    // ─── 목록 ──────────────────────────────────────────────────────

    private static void AppendList(Body body, JsonElement section)
    {
        var items = section.TryGetProperty("items", out var it) ? it : default;
        var style = section.TryGetProperty("style", out var st) ? st.GetString() ?? "bullet" : "bullet";

        // Without an "items" array, nothing is appended, not even an empty paragraph.
        if (items.ValueKind != JsonValueKind.Array) return;

        // Numbering restarts at 1 for each list block. Items ["a","b"] in number style become "1.
        // a" and "2. b".
        int idx = 1;
        foreach (var item in items.EnumerateArray())
        {
            var text = item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : item.ToString();
            // Any style other than "number" falls back to a bullet.
            var prefix = style == "number" ? $"{idx}. " : "• ";
            var para = new Paragraph(new ParagraphProperties(
                new Indentation { Left = "720" },
                new SpacingBetweenLines { Line = "320" }));
            para.Append(new Run(new Text(prefix) { Space = SpaceProcessingModeValues.Preserve })
            {
                // Only number prefixes are bold. Bullets pass null, which leaves the Bold element
                // out.
                RunProperties = new RunProperties { FontSize = new FontSize { Val = "22" }, Bold = style == "number" ? new Bold() : null }
            });
            para.Append(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve })
            {
                RunProperties = new RunProperties { FontSize = new FontSize { Val = "22" } }
            });
            body.Append(para);
            idx++;
        }
    }

    // ─── 페이지 나누기 ──────────────────────────────────────────────

    private static Paragraph CreatePageBreak() => new(
        new Run(new Break { Type = BreakValues.Page }));

    // ─── 머리글/바닥글 ──────────────────────────────────────────────

    private static void AddHeaderFooter(
        MainDocumentPart mainPart, Body body, string? headerText, string? footerText, bool showPageNumbers)
    {
        // 머리글
        if (!string.IsNullOrEmpty(headerText))
        {
            // The new part gets a relationship id from the main part. The HeaderReference below
            // points at it by that id.
            var headerPart = mainPart.AddNewPart<HeaderPart>();
            var headerContent = new Header();
            var headerPara = new Paragraph(
                new Run(new Text(headerText)) { RunProperties = new RunProperties { FontSize = new FontSize { Val = "18" }, Color = new Color { Val = "808080" } } }
            );
            headerPara.ParagraphProperties = new ParagraphProperties(
                new Justification { Val = JustificationValues.Right });
            headerContent.Append(headerPara);
            headerPart.Header = headerContent;

            // The header and footer share a single SectionProperties element. Whichever branch
            // runs first creates it, and the second reuses it.
            var sectionProps = body.GetFirstChild<SectionProperties>() ?? body.AppendChild(new SectionProperties());
            sectionProps.Append(new HeaderReference { Type = HeaderFooterValues.Default, Id = mainPart.GetIdOfPart(headerPart) });
        }

        // 바닥글 + 페이지번호
        if (!string.IsNullOrEmpty(footerText) || showPageNumbers)
        {
            var footerPart = mainPart.AddNewPart<FooterPart>();
            var footerContent = new Footer();

            var footerPara = new Paragraph(
                new ParagraphProperties(new Justification { Val = JustificationValues.Center })
            );

            // Only a null footer gets the fixed default label. An empty string is kept, so "" with
            // page numbers yields " · " followed by the page field.
            var fText = footerText ?? "TortaRio";
            if (showPageNumbers)
            {
                // "텍스트 {페이지 번호}" 형식
                if (fText.Contains("{page}"))
                {
                    // Example: "Page {page} end" splits into "Page " and " end", with the page
                    // field placed between them. A leading "{page}" makes the first run empty.
                    var parts = fText.Split("{page}");
                    footerPara.Append(CreateFooterRun(parts[0]));
                    for (int i = 1; i < parts.Length; i++)
                    {
                        footerPara.Append(CreatePageNumberRun());
                        footerPara.Append(CreateFooterRun(parts[i]));
                    }
                }
                else
                {
                    // Without a placeholder, the page number is appended after a middle-dot
                    // separator, e.g. "Report · 3".
                    footerPara.Append(CreateFooterRun(fText + " · "));
                    footerPara.Append(CreatePageNumberRun());
                }
            }
            else
            {
                // With page numbers off, a literal "{page}" in the text is printed as is.
                footerPara.Append(CreateFooterRun(fText));
            }

            footerContent.Append(footerPara);
            footerPart.Footer = footerContent;

            var sectionProps = body.GetFirstChild<SectionProperties>() ?? body.AppendChild(new SectionProperties());
            sectionProps.Append(new FooterReference { Type = HeaderFooterValues.Default, Id = mainPart.GetIdOfPart(footerPart) });
        }
    }

    private static Run CreateFooterRun(string text) => new(
        new Text(text) { Space = SpaceProcessingModeValues.Preserve })
    {
        // Footer text is 8pt light grey, matching the page-number run so the whole line looks
        // uniform.
        RunProperties = new RunProperties { FontSize = new FontSize { Val = "16" }, Color = new Color { Val = "999999" } }
    };

    private static Run CreatePageNumberRun()
    {
        // Word 페이지 번호 필드: <w:fldChar> + <w:instrText> 방식
        var run = new Run();
        run.RunProperties = new RunProperties { FontSize = new FontSize { Val = "16" }, Color = new Color { Val = "999999" } };
        // The begin and end markers enclose the " PAGE " instruction. Word computes the number
        // itself when it lays out each page, so nothing is calculated here.
        run.Append(new FieldChar { FieldCharType = FieldCharValues.Begin });
        run.Append(new FieldCode(" PAGE ") { Space = SpaceProcessingModeValues.Preserve });
        run.Append(new FieldChar { FieldCharType = FieldCharValues.End });
        return run;
    }
}
