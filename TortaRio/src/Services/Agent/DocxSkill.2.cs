/*
 * Turns a JSON tool call into a Word file. ExecuteAsync reads the arguments, resolves and checks
 * the output path, then builds the package and saves it. Header and footer parts are added first,
 * which creates a SectionProperties element at the start of the body; once all blocks are
 * appended, that element is moved back to the end, where the format requires it. Each entry of
 * "sections" goes by its "type" to the page-break, table or list builder, and anything else is a
 * heading plus body text whose lines pass through a small inline-markup parser. Sizes use OpenXML
 * units: font sizes in half-points, spacing and indents in twentieths of a point.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace TortaRio.Services.Agent;

/// <summary>
/// docx_create — Enhanced Word (.docx) document generation using DocumentFormat.OpenXml.
///
/// Features:
///   - Title/heading/body with rich formatting
///   - Tables with header styling and alternating colors
///   - Headers and footers with page number support
///   - Bold, italic, color text formatting
///   - Numbered/bulleted lists (indentation-based)
///   - Page breaks between sections
///
/// Sections can be text (heading+body) or tables (type=table).
/// </summary>
public class DocxSkill : IAgentTool
{
    /// <summary>
    /// The same value is passed as the tool name to CheckWritePermissionAsync in ExecuteAsync.
    /// </summary>
    public string Name => "docx_create";
    public string Description =>
        "Create a rich Word (.docx) document. Supports: sections with heading+body, tables with optional header styling, " +
        "text formatting (bold, italic, color, highlight, shading), headers/footers with page numbers, page breaks between sections, " +
        "and numbered/bulleted lists.";

    /// <summary>
    /// Expression-bodied, so each read builds a fresh schema object. Only "path" and "sections" are
    /// required; the block shapes described for sections are the ones the type dispatch in
    /// ExecuteAsync recognizes.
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
        Required = new() { "path", "sections" },
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        var path = args.GetProperty("path").GetString() ?? "";
        // A missing or JSON-null title becomes an empty string, which skips both the title
        // paragraph and its underline spacer.
        var title = args.TryGetProperty("title", out var tEl) ? tEl.GetString() ?? "" : "";
        var header = args.TryGetProperty("header", out var hEl) ? hEl.GetString() : null;
        var footer = args.TryGetProperty("footer", out var fEl) ? fEl.GetString() : null;
        // When "page_numbers" is absent, page numbers default on whenever a header or footer
        // string was given. An explicit value overrides that, so page_numbers=true alone still
        // yields a footer reading "TortaRio · " followed by the page number.
        var showPageNumbers = args.TryGetProperty("page_numbers", out var pnEl) ? pnEl.GetBoolean() : (header != null || footer != null);

        var resolved = FileReadTool.ResolvePath(path, context.WorkFolder);
        // Only for the "Cowork" tab is the path passed through AgentContext.EnsureTimestampedPath.
        // The suffix check comes afterwards and ignores case, so "Report.DOCX" is kept as is while
        // "report" becomes "report.docx".
        if (context.ActiveTab == "Cowork")
            resolved = AgentContext.EnsureTimestampedPath(resolved);
        if (!resolved.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            resolved += ".docx";

        // Both checks run on the final path, including any appended extension, so the approved
        // path is the one actually written.
        if (!context.IsPathAllowed(resolved))
            return ToolResult.Fail($"경로 접근 차단: {resolved}");
        if (!await context.CheckWritePermissionAsync(Name, resolved))
            return ToolResult.Fail($"쓰기 권한 거부: {resolved}");

        try
        {
            // Read inside the try, so a missing or non-array "sections" value throws into the
            // catch and becomes a failed result.
            var sections = args.GetProperty("sections");
            var dir = Path.GetDirectoryName(resolved);
            // GetDirectoryName gives an empty or null result for a bare file name, and then no
            // directory is created.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // The using declaration disposes the package, closing the file, when the method
            // returns; the explicit Save below writes the document part before that happens.
            using var doc = WordprocessingDocument.Create(resolved, WordprocessingDocumentType.Document);
            var mainPart = doc.AddMainDocumentPart();
            mainPart.Document = new Document();
            var body = mainPart.Document.AppendChild(new Body());

            // ── Header / Footer with page numbers ──
            if (header != null || footer != null || showPageNumbers)
            {
                // Called before any content is appended, so the SectionProperties it creates lands
                // first in the body and has to be moved at the end.
                AddHeaderFooter(mainPart, body, header, footer, showPageNumbers);
            }

            // ── Title ──
            if (!string.IsNullOrEmpty(title))
            {
                body.Append(CreateTitleParagraph(title));
                // An empty paragraph that exists only for its bottom border: a 0.75 pt rule (Size
                // 6, in eighths of a point) in blue under the title, followed by 15 pt (300
                // twentieths) of space.
                body.Append(new Paragraph(
                    new ParagraphProperties(
                        new ParagraphBorders(
                            new BottomBorder { Val = BorderValues.Single, Size = 6, Color = "4472C4", Space = 1 }),
                        new SpacingBetweenLines { After = "300" })));
            }

            // sectionCount counts heading/body entries, including ones whose heading and body are
            // both empty, and tableCount counts tables. Page breaks and lists are not counted, so
            // they never appear in the summary.
            int sectionCount = 0;
            int tableCount = 0;

            // The type is lower-cased, so "Table" also matches. A missing or null type falls
            // through to the heading/body case.
            foreach (var section in sections.EnumerateArray())
            {
                // Check type first
                var type = section.TryGetProperty("type", out var typeEl) ? typeEl.GetString()?.ToLower() : null;

                // Page break
                if (type == "pagebreak")
                {
                    body.Append(CreatePageBreak());
                    continue;
                }

                // Table
                if (type == "table")
                {
                    body.Append(CreateTable(section));
                    tableCount++;
                    continue;
                }

                // List
                if (type == "list")
                {
                    AppendList(body, section);
                    continue;
                }

                // Default: heading + body section
                var heading = section.TryGetProperty("heading", out var hdEl) ? hdEl.GetString() ?? "" : "";
                var content = section.TryGetProperty("body", out var bdEl) ? bdEl.GetString() ?? "" : "";
                // A level of 1 or lower gets the first-level style, and any other value gets the
                // second-level style. A non-numeric level throws and ends in the catch.
                var level = section.TryGetProperty("level", out var lvEl) ? lvEl.GetInt32() : 1;

                if (!string.IsNullOrEmpty(heading))
                    body.Append(CreateHeadingParagraph(heading, level));

                if (!string.IsNullOrEmpty(content))
                {
                    // Each newline-separated line becomes its own paragraph. Blank lines turn into
                    // empty paragraphs, which keeps the vertical gaps the caller wrote.
                    foreach (var line in content.Split('\n'))
                        body.Append(CreateBodyParagraph(line));
                }

                sectionCount++;
            }

            // Section properties must be the last child of the body
            var sectionProps = body.GetFirstChild<SectionProperties>();
            // AddHeaderFooter put the SectionProperties before all content. Removing and
            // re-appending it moves it after every block, which is the position the header and
            // footer references must occupy.
            if (sectionProps != null)
            {
                sectionProps.Remove();
                body.Append(sectionProps);
            }

            mainPart.Document.Save();

            // Build summary
            var parts = new List<string>();
            // Labels appear in the order title, sections, tables, header, page numbers. The header
            // label appears whenever a header was supplied, even an empty one.
            if (!string.IsNullOrEmpty(title)) parts.Add($"제목: {title}");
            if (sectionCount > 0) parts.Add($"섹션: {sectionCount}개");
            if (tableCount > 0) parts.Add($"테이블: {tableCount}개");
            if (header != null) parts.Add("머리글");
            if (showPageNumbers) parts.Add("페이지번호");

            return ToolResult.Ok(
                $"Word 문서 생성 완료: {resolved}\n{string.Join(", ", parts)}",
                resolved);
        }
        catch (Exception ex)
        {
            // Any exception from parsing blocks or writing the package is reported by its message
            // only, and the failed result carries no path.
            return ToolResult.Fail($"Word 문서 생성 실패: {ex.Message}");
        }
    }

    // ─── Paragraph builders ──────────────────────────────────────────────

    private static Paragraph CreateTitleParagraph(string text)
    {
        var para = new Paragraph();
        // Centered bold 22 pt text (44 half-points) with 5 pt after it; ExecuteAsync places the
        // bordered spacer paragraph right below.
        para.ParagraphProperties = new ParagraphProperties
        {
            Justification = new Justification { Val = JustificationValues.Center },
            SpacingBetweenLines = new SpacingBetweenLines { After = "100" }
        };

        var run = new Run(new Text(text));
        run.RunProperties = new RunProperties
        {
            Bold = new Bold(),
            FontSize = new FontSize { Val = "44" },
            Color = new Color { Val = "1F3864" }
        };

        para.Append(run);
        return para;
    }

    private static Paragraph CreateHeadingParagraph(string text, int level)
    {
        var para = new Paragraph();
        // Level 1 or lower gives 16 pt blue with 18 pt space before. Any higher level gives 13 pt
        // grey with 12 pt before. Both get 6 pt after.
        var fontSize = level <= 1 ? "32" : "26";
        var color = level <= 1 ? "2E74B5" : "404040";

        para.ParagraphProperties = new ParagraphProperties(
            new SpacingBetweenLines { Before = level <= 1 ? "360" : "240", After = "120" });

        // Underline for H1
        if (level <= 1)
        {
            // Only first-level headings get this half-point light blue rule beneath them.
            para.ParagraphProperties.ParagraphBorders = new ParagraphBorders(
                new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "B4C6E7", Space = 1 });
        }

        var run = new Run(new Text(text));
        run.RunProperties = new RunProperties
        {
            Bold = new Bold(),
            FontSize = new FontSize { Val = fontSize },
            Color = new Color { Val = color }
        };

        para.Append(run);
        return para;
    }

    private static Paragraph CreateBodyParagraph(string text)
    {
        var para = new Paragraph
        {
            ParagraphProperties = new ParagraphProperties(
                new SpacingBetweenLines { Line = "360" }) // 1.5 line spacing
        };

        // Parse inline formatting: **bold**, *italic*, `code`
        AppendFormattedRuns(para, text);
        return para;
    }

    /// <summary>
    /// Parses inline markdown-style formatting and creates appropriate runs.
    /// </summary>
    private static void AppendFormattedRuns(Paragraph para, string text)
    {
        // Simple regex-based parser for **bold**, *italic*, `code`
        var pattern = new System.Text.RegularExpressions.Regex(@"\*\*(.+?)\*\*|\*(.+?)\*|`(.+?)`");
        // At each position the alternatives are tried left to right, so "**" is taken as bold
        // before the single-star italic can claim it, and the lazy .+? stops at the first closing
        // marker. For example, "a **b** and `c`" gives the runs "a ", bold "b", " and ", and code
        // "c".
        int lastEnd = 0;

        foreach (System.Text.RegularExpressions.Match m in pattern.Matches(text))
        {
            // Text before match
            if (m.Index > lastEnd)
                para.Append(CreateRun(text[lastEnd..m.Index]));

            if (m.Groups[1].Success) // **bold**
            {
                var run = CreateRun(m.Groups[1].Value);
                // CreateRun already sets RunProperties with the 11 pt size, so ??= keeps that
                // object and bold is added to it.
                run.RunProperties ??= new RunProperties();
                run.RunProperties.Bold = new Bold();
                para.Append(run);
            }
            else if (m.Groups[2].Success) // *italic*
            {
                var run = CreateRun(m.Groups[2].Value);
                run.RunProperties ??= new RunProperties();
                run.RunProperties.Italic = new Italic();
                para.Append(run);
            }
            else if (m.Groups[3].Success) // `code`
            {
                var run = CreateRun(m.Groups[3].Value);
                run.RunProperties ??= new RunProperties();
                // Consolas goes only into the Ascii and HighAnsi slots, so characters drawn from
                // other font slots, such as East Asian text, keep the default font. The size drops
                // to 10 pt on a light grey fill.
                run.RunProperties.RunFonts = new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" };
                run.RunProperties.FontSize = new FontSize { Val = "20" };
                run.RunProperties.Shading = new Shading { Val = ShadingPatternValues.Clear, Fill = "F2F2F2", Color = "auto" };
                para.Append(run);
            }

            // lastEnd marks the first character not yet emitted, so the plain text between and
            // after matches is written exactly once.
            lastEnd = m.Index + m.Length;
        }

        // Remaining text
        if (lastEnd < text.Length)
            para.Append(CreateRun(text[lastEnd..]));

        // Empty line: create an empty run
        if (lastEnd == 0 && text.Length == 0)
            para.Append(CreateRun(""));
    }

    /// <summary>
    /// Preserve keeps leading and trailing spaces that XML would otherwise drop. This matters
    /// because the parser cuts text at markers and leaves pieces such as "a " that end in a space.
    /// </summary>
    private static Run CreateRun(string text)
    {
        return new Run(
            new Text(text) { Space = SpaceProcessingModeValues.Preserve })
        {
            RunProperties = new RunProperties { FontSize = new FontSize { Val = "22" } }
        };
    }

    // ─── Table ───────────────────────────────────────────────────────────

    private static Table CreateTable(JsonElement section)
    {
        // Missing headers or rows leave a default JsonElement with ValueKind Undefined, so the
        // array checks below skip that part. A table with neither is still returned, holding only
        // its properties.
        var headers = section.TryGetProperty("headers", out var hEl) ? hEl : default;
        var rows = section.TryGetProperty("rows", out var rEl) ? rEl : default;
        // Any style other than "striped", including "plain", turns off row shading. A null style
        // falls back to striped.
        var style = section.TryGetProperty("style", out var sEl) ? sEl.GetString() ?? "striped" : "striped";

        var table = new Table();
        // A width of 5000 in Pct units is fiftieths of a percent, which means full text width. All
        // six borders are 0.5 pt light grey.
        table.AppendChild(new TableProperties(
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4, Color = "D9D9D9" },
                new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "D9D9D9" },
                new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "D9D9D9" },
                new RightBorder { Val = BorderValues.Single, Size = 4, Color = "D9D9D9" },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "D9D9D9" },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "D9D9D9" }),
            new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct }));

        // Header row
        if (headers.ValueKind == JsonValueKind.Array)
        {
            var headerRow = new TableRow();
            foreach (var h in headers.EnumerateArray())
            {
                var cell = new TableCell();
                cell.TableCellProperties = new TableCellProperties(
                    new Shading { Val = ShadingPatternValues.Clear, Fill = "2E74B5", Color = "auto" },
                    new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center });

                // Header entries must be JSON strings, because GetString throws on numbers and the
                // exception ends in the catch of ExecuteAsync. The text is white bold 10 pt on the
                // blue fill.
                cell.Append(new Paragraph(
                    new ParagraphProperties(new SpacingBetweenLines { Before = "40", After = "40" }),
                    new Run(new Text(h.GetString() ?? ""))
                    {
                        RunProperties = new RunProperties
                        {
                            Bold = new Bold(),
                            FontSize = new FontSize { Val = "20" },
                            Color = new Color { Val = "FFFFFF" }
                        }
                    }));

                headerRow.Append(cell);
            }
            table.Append(headerRow);
        }

        // Data rows
        if (rows.ValueKind == JsonValueKind.Array)
        {
            int rowIdx = 0;
            foreach (var row in rows.EnumerateArray())
            {
                var tableRow = new TableRow();
                // Each row must itself be an array or EnumerateArray throws. Rows may differ in
                // cell count, and nothing pads them to the header width.
                foreach (var cell in row.EnumerateArray())
                {
                    var tableCell = new TableCell();

                    // rowIdx counts data rows from 0, so the first, third and fifth rows are
                    // shaded. With three rows, indices 0 and 2 get the fill and index 1 stays
                    // white.
                    if (style == "striped" && rowIdx % 2 == 0)
                    {
                        tableCell.TableCellProperties = new TableCellProperties(
                            new Shading { Val = ShadingPatternValues.Clear, Fill = "F2F7FB", Color = "auto" });
                    }

                    // cell.ToString() gives the plain value for strings and the raw JSON text for
                    // numbers, booleans or nested values, so data cells accept non-string values
                    // even though headers do not.
                    tableCell.Append(new Paragraph(
                        new ParagraphProperties(new SpacingBetweenLines { Before = "20", After = "20" }),
                        new Run(new Text(cell.ToString()) { Space = SpaceProcessingModeValues.Preserve })
                        {
                            RunProperties = new RunProperties { FontSize = new FontSize { Val = "20" } }
                        }));

                    tableRow.Append(tableCell);
                }
                table.Append(tableRow);
                rowIdx++;
            }
        }

        return table;
    }

    // ─── List ────────────────────────────────────────────────────────────

    private static void AppendList(Body body, JsonElement section)
    {
        var items = section.TryGetProperty("items", out var iEl) ? iEl : default;
        var style = section.TryGetProperty("style", out var sEl) ? sEl.GetString() ?? "bullet" : "bullet";

        // Without an items array, no paragraphs are written at all.
        if (items.ValueKind != JsonValueKind.Array) return;

        // Markers are plain text, not Word numbering. Style "number" writes "1. ", "2. " and so
        // on, and any other style writes a bullet character.
        int num = 1;
        foreach (var item in items.EnumerateArray())
        {
            var prefix = style == "number" ? $"{num}. " : "• ";
            // Non-string items are written as their raw JSON text, for example 42 stays 42.
            var text = item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : item.ToString();

            // A half-inch left indent (720 twentieths) and 16 pt line spacing. The marker and the
            // item are separate runs so that only the number marker is bold.
            var para = new Paragraph(
                new ParagraphProperties
                {
                    Indentation = new Indentation { Left = "720" },
                    SpacingBetweenLines = new SpacingBetweenLines { Line = "320" }
                },
                new Run(new Text(prefix) { Space = SpaceProcessingModeValues.Preserve })
                {
                    RunProperties = new RunProperties
                    {
                        FontSize = new FontSize { Val = "22" },
                        Bold = style == "number" ? new Bold() : null
                    }
                },
                new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve })
                {
                    RunProperties = new RunProperties { FontSize = new FontSize { Val = "22" } }
                });

            body.Append(para);
            num++;
        }
    }

    // ─── Page break ──────────────────────────────────────────────────────

    private static Paragraph CreatePageBreak()
    {
        // A hard page break inside its own paragraph, so the following block starts on a new page.
        return new Paragraph(
            new Run(new Break { Type = BreakValues.Page }));
    }

    // ─── Header / Footer with page numbers ────────────────────────────

    private static void AddHeaderFooter(MainDocumentPart mainPart, Body body,
        string? headerText, string? footerText, bool showPageNumbers)
    {
        // Header
        if (!string.IsNullOrEmpty(headerText))
        {
            // A header part is built only for non-empty text. It is right-aligned, 9 pt grey.
            var headerPart = mainPart.AddNewPart<HeaderPart>();
            var header = new Header();
            header.Append(new Paragraph(
                new ParagraphProperties(new Justification { Val = JustificationValues.Right }),
                new Run(new Text(headerText))
                {
                    RunProperties = new RunProperties
                    {
                        FontSize = new FontSize { Val = "18" },
                        Color = new Color { Val = "808080" }
                    }
                }));
            headerPart.Header = header;

            // Add header reference to section properties
            var sectPr = body.GetFirstChild<SectionProperties>();
            // Both branches look up the same SectionProperties, so when a header and a footer are
            // both present, the footer reference joins the element the header branch created. The
            // Default type applies the part to every page of the section.
            if (sectPr == null)
                sectPr = body.AppendChild(new SectionProperties());
            sectPr.Append(new HeaderReference
            {
                Type = HeaderFooterValues.Default,
                Id = mainPart.GetIdOfPart(headerPart)
            });
        }

        // Footer with page number
        if (!string.IsNullOrEmpty(footerText) || showPageNumbers)
        {
            var footerPart = mainPart.AddNewPart<FooterPart>();
            var footer = new Footer();
            var paragraph = new Paragraph(
                new ParagraphProperties(new Justification { Val = JustificationValues.Center }));

            // A null footer falls back to "TortaRio". An empty string is kept, so with page
            // numbers on, the footer shows " · " followed by the number.
            var text = footerText ?? "TortaRio";
            if (showPageNumbers)
            {
                // Split text at {page} for page number insertion
                if (text.Contains("{page}"))
                {
                    // For example, "Page {page} of doc" splits into "Page " and " of doc", giving
                    // text, a PAGE field, then text. Each further {page} adds another field.
                    var parts = text.Split("{page}");
                    paragraph.Append(CreateFooterRun(parts[0]));
                    for (int i = 1; i < parts.Length; i++)
                    {
                        paragraph.Append(CreatePageNumberRun());
                        paragraph.Append(CreateFooterRun(parts[i]));
                    }
                }
                else
                {
                    // Without a placeholder, the number follows a middle dot, giving "Report · 3"
                    // on page three.
                    paragraph.Append(CreateFooterRun(text + " · "));
                    paragraph.Append(CreatePageNumberRun());
                }
            }
            else
            {
                // With page numbers off, any {page} stays in the footer as literal text.
                paragraph.Append(CreateFooterRun(text));
            }

            footer.Append(paragraph);
            footerPart.Footer = footer;

            var sectPr = body.GetFirstChild<SectionProperties>();
            if (sectPr == null)
                sectPr = body.AppendChild(new SectionProperties());
            sectPr.Append(new FooterReference
            {
                Type = HeaderFooterValues.Default,
                Id = mainPart.GetIdOfPart(footerPart)
            });
        }
    }

    /// <summary>
    /// 8 pt light grey, the same as the page number run, so the footer reads as one line. Preserve
    /// keeps the spaces around the split points.
    /// </summary>
    private static Run CreateFooterRun(string text)
    {
        return new Run(
            new Text(text) { Space = SpaceProcessingModeValues.Preserve })
        {
            RunProperties = new RunProperties
            {
                FontSize = new FontSize { Val = "16" },
                Color = new Color { Val = "999999" }
            }
        };
    }

    private static Run CreatePageNumberRun()
    {
        // OpenXML PAGE field for automatic page numbering
        var run = new Run();
        run.RunProperties = new RunProperties
        {
            FontSize = new FontSize { Val = "16" },
            Color = new Color { Val = "999999" }
        };

        // Field characters for PAGE field
        run.Append(new FieldChar { FieldCharType = FieldCharValues.Begin });
        // Word evaluates the PAGE field code when it lays out each page, so each footer shows that
        // page's own number rather than a fixed value.
        run.Append(new FieldCode(" PAGE ") { Space = SpaceProcessingModeValues.Preserve });
        run.Append(new FieldChar { FieldCharType = FieldCharValues.End });

        return run;
    }
}
