/*
 * Builds a single-sheet .xlsx workbook with the OpenXML SDK from JSON tool arguments: a header
 * row, data rows, an optional summary row, merges and a frozen header pane. ExecuteAsync validates
 * the arguments, resolves and permission-checks the output path, then assembles the workbook parts
 * in schema order and saves. Cells point at formats by index (1 header, 2 striped, 3 summary), so
 * those numbers must stay in step with the order of CellFormats built in CreateStylesheet. Cell
 * addresses come from zero-based column and row indexes turned into letters plus a one-based row
 * number.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace TortaRio.Services.Agent;

/// <summary>
/// Excel 문서 생성 도구 (.xlsx).
/// OpenXML SDK를 사용하여 스타일 적용, 헤더 포맷 등 Copilot 수준의 Excel 문서를 생성합니다.
/// </summary>
public class ExcelSkill : IAgentTool
{
    public string Name => "excel_create";
    public string Description =>
        "Create a styled Excel (.xlsx) file. Supports: header styling (bold white text on blue background), striped rows, column auto-width, formulas (=SUM, =AVERAGE, etc), cell merge, freeze panes (freeze header row), and number formatting.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new Dictionary<string, ToolProperty>
        {
            ["path"] = new() { Type = "string", Description = "Output file path (.xlsx). Relative to work folder." },
            ["sheet_name"] = new() { Type = "string", Description = "Sheet name. Default: 'Sheet1'." },
            ["headers"] = new() { Type = "array", Description = "Column headers as JSON array of strings.", Items = new() { Type = "string" } },
            ["rows"] = new() { Type = "array", Description = "Data rows as JSON array of arrays. Use string starting with '=' for formulas (e.g. '=SUM(A2:A10)').", Items = new() { Type = "array", Items = new() { Type = "string" } } },
            ["style"] = new() { Type = "string", Description = "Table style: 'styled' (blue header, striped rows, borders) or 'plain'. Default: 'styled'" },
            ["col_widths"] = new() { Type = "array", Description = "Column widths as JSON array of numbers (in characters). e.g. [15, 10, 20]. Auto-fit if omitted.", Items = new() { Type = "number" } },
            ["freeze_header"] = new() { Type = "boolean", Description = "Freeze the header row. Default: true for styled." },
            ["merges"] = new() { Type = "array", Description = "Cell merge ranges. e.g. [\"A1:C1\", \"D5:D8\"]", Items = new() { Type = "string" } },
            ["summary_row"] = new() { Type = "object", Description = "Auto-generate summary row. {\"label\": \"합계\", \"columns\": {\"B\": \"SUM\", \"C\": \"AVERAGE\"}}. Adds formulas at bottom." },
        },
        Required = ["path", "headers", "rows"],
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        var path = args.GetProperty("path").GetString() ?? "";
        var sheetName = args.TryGetProperty("sheet_name", out var snEl) ? snEl.GetString() ?? "Sheet1" : "Sheet1";
        var style = args.TryGetProperty("style", out var stEl) ? stEl.GetString() ?? "styled" : "styled";
        // Any style value other than exactly "plain" counts as styled, so an unknown value such as
        // "fancy" still gets the blue header and striping.
        var isStyled = style != "plain";
        // A freeze_header that is present but not a JSON boolean is rejected up front, which lets
        // the next line call GetBoolean without it throwing; when absent, freezing follows
        // isStyled.
        if (args.TryGetProperty("freeze_header", out var fhKind) && fhKind.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return ToolResult.Fail("Excel 생성 실패: freeze_header must be true or false");
        var freezeHeader = args.TryGetProperty("freeze_header", out var fhEl) ? fhEl.GetBoolean() : isStyled;

        var resolved = FileReadTool.ResolvePath(path, context.WorkFolder);
        // In the Cowork tab the path passes through EnsureTimestampedPath before the extension
        // check, so any suffix it adds comes before ".xlsx".
        if (context.ActiveTab == "Cowork") resolved = AgentContext.EnsureTimestampedPath(resolved);
        // A missing extension is appended, e.g. "report" becomes "report.xlsx", while "a.XLSX" is
        // kept as is because the comparison ignores case.
        if (!resolved.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) resolved += ".xlsx";

        // Both checks run on the final path, after timestamping and the extension, so the path
        // that is checked is the one that gets written.
        if (!context.IsPathAllowed(resolved))
            return ToolResult.Fail($"경로 접근 차단: {resolved}");
        if (!await context.CheckWritePermissionAsync(Name, resolved))
            return ToolResult.Fail($"쓰기 권한 거부: {resolved}");

        try
        {
            var headers = args.GetProperty("headers");
            var rows = args.GetProperty("rows");

            var dir = Path.GetDirectoryName(resolved);
            // Parent folders are created first; a bare file name yields an empty directory, which
            // is skipped.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // The document is disposed when the try block ends, including on exceptions, which
            // flushes and closes the package.
            using var doc = SpreadsheetDocument.Create(resolved, SpreadsheetDocumentType.Workbook);
            var workbookPart = doc.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();

            // Stylesheet
            var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
            // The stylesheet exists before any cell refers to a StyleIndex; index 0 is the format
            // every cell without a StyleIndex uses.
            stylesPart.Stylesheet = CreateStylesheet(isStyled);
            stylesPart.Stylesheet.Save();

            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = new Worksheet();

            // Header count fixes the defined columns and the summary row width; data rows are not
            // cut to it, so a longer row yields cells beyond the last header.
            var colCount = headers.GetArrayLength();

            // Column widths
            var cols = CreateColumns(args, colCount);
            // Columns must precede SheetData in the worksheet, so this append happens before
            // SheetData is added.
            if (cols != null) worksheetPart.Worksheet.Append(cols);

            var sheetData = new SheetData();
            worksheetPart.Worksheet.Append(sheetData);

            // Sheet
            var sheets = workbookPart.Workbook.AppendChild(new Sheets());
            // The sheet is tied to its worksheet part through the relationship id; SheetId 1 suits
            // a workbook with this one sheet.
            sheets.Append(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1,
                Name = sheetName,
            });

            // Header row
            var headerRow = new Row { RowIndex = 1 };
            int hIdx = 0;
            foreach (var h in headers.EnumerateArray())
            {
                // Row index 0 maps to row 1, so headers fill A1, B1, C1 and so on.
                var cellRef = GetCellReference(hIdx, 0);
                // Header text is stored as an inline String value, with format 1 when styled and
                // the default format 0 otherwise.
                var cell = new Cell
                {
                    CellReference = cellRef,
                    DataType = CellValues.String,
                    CellValue = new CellValue(h.GetString() ?? ""),
                    StyleIndex = isStyled ? (uint)1 : 0, // header style
                };
                headerRow.Append(cell);
                hIdx++;
            }
            sheetData.Append(headerRow);

            // Data rows
            int rowCount = 0;
            // Data starts at row 2 under the header; rowCount is kept apart to drive striping, the
            // summary range and the reported row count.
            uint rowNum = 2;
            foreach (var row in rows.EnumerateArray())
            {
                var dataRow = new Row { RowIndex = rowNum };
                int colIdx = 0;
                foreach (var val in row.EnumerateArray())
                {
                    // rowNum is one-based, so one is subtracted to match the zero-based index that
                    // GetCellReference adds back.
                    var cellRef = GetCellReference(colIdx, (int)rowNum - 1);
                    // Striping uses the data-row counter, so the 1st, 3rd, 5th data rows (sheet
                    // rows 2, 4, 6) get format 2; the others fall back to format 0, which still
                    // has thin borders when styled.
                    var cell = new Cell { CellReference = cellRef };

                    // Striped row style
                    if (isStyled && rowCount % 2 == 0)
                        cell.StyleIndex = 2; // striped style

                    // Formula detection works on the text form of any value, so "=SUM(A2:A10)"
                    // becomes the formula SUM(A2:A10): the stored formula omits the leading '=',
                    // and with no DataType or cached value Excel computes it on open.
                    var valStr = val.ToString();
                    if (valStr.StartsWith('='))
                    {
                        // Formula
                        cell.CellFormula = new CellFormula(valStr.Substring(1));
                        cell.DataType = null;
                    }
                    else if (val.ValueKind == JsonValueKind.Number)
                    {
                        cell.DataType = CellValues.Number;
                        // Invariant culture keeps '.' as the decimal separator whatever the
                        // machine locale, e.g. 1234.5 is written as "1234.5".
                        cell.CellValue = new CellValue(val.GetDouble().ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        // Everything else, including booleans, nulls and nested arrays, is written
                        // as its text form.
                        cell.DataType = CellValues.String;
                        cell.CellValue = new CellValue(valStr);
                    }

                    dataRow.Append(cell);
                    colIdx++;
                }
                sheetData.Append(dataRow);
                rowCount++;
                // After the loop rowNum is one past the last data row, where the summary row goes;
                // e.g. three data rows fill rows 2 to 4 and the summary lands on row 5.
                rowNum++;
            }

            // Summary row
            if (args.TryGetProperty("summary_row", out var summaryEl))
                AddSummaryRow(sheetData, summaryEl, rowNum, colCount, rowCount, isStyled);

            // Merge cells
            if (args.TryGetProperty("merges", out var mergesEl) && mergesEl.ValueKind == JsonValueKind.Array)
            {
                // Empty or null entries are skipped, and other ranges are passed through
                // unchecked; the element is added only when it has children, and it goes right
                // after SheetData as the schema order needs.
                var mergeCells = new MergeCells();
                foreach (var merge in mergesEl.EnumerateArray())
                {
                    var range = merge.GetString();
                    if (!string.IsNullOrEmpty(range))
                        mergeCells.Append(new MergeCell { Reference = range });
                }
                if (mergeCells.HasChildren)
                    worksheetPart.Worksheet.InsertAfter(mergeCells, sheetData);
            }

            // Freeze panes
            if (freezeHeader)
            {
                // VerticalSplit = 1 freezes one row at the top; TopLeftCell and the selection at
                // A2 make the first data cell the start of the scrollable pane.
                var sheetViews = new SheetViews(new SheetView(
                    new Pane
                    {
                        VerticalSplit = 1,
                        TopLeftCell = "A2",
                        ActivePane = PaneValues.BottomLeft,
                        State = PaneStateValues.Frozen,
                    },
                    new Selection { Pane = PaneValues.BottomLeft, ActiveCell = "A2", SequenceOfReferences = new ListValue<StringValue> { InnerText = "A2" } }
                )
                { TabSelected = true, WorkbookViewId = 0 });

                // SheetViews must go before SheetData in worksheet
                var firstChild = worksheetPart.Worksheet.GetFirstChild<Columns>() ?? worksheetPart.Worksheet.GetFirstChild<SheetData>();
                // SheetViews must also precede Columns, so it is inserted before Columns when
                // present, otherwise before SheetData.
                if (firstChild != null)
                    worksheetPart.Worksheet.InsertBefore(sheetViews, firstChild);
            }

            workbookPart.Workbook.Save();

            var features = new List<string>();
            if (isStyled) features.Add("스타일 적용");
            if (freezeHeader) features.Add("틀 고정");
            // These notes reflect only whether the keys were given, so an empty merges array is
            // still reported as a merge.
            if (args.TryGetProperty("merges", out _)) features.Add("셀 병합");
            if (args.TryGetProperty("summary_row", out _)) features.Add("요약행");
            var featureNote = features.Count > 0 ? $" [{string.Join(", ", features)}]" : "";

            // The reported row count covers data rows only, excluding the header and summary rows.
            return ToolResult.Ok($"Excel 파일 생성 완료: {resolved}\n시트: {sheetName}, 열: {colCount}, 행: {rowCount}{featureNote}", resolved);
        }
        catch (Exception ex)
        {
            // Any exception while building, such as a non-array headers or a non-numeric width, is
            // returned as a failure message rather than thrown.
            return ToolResult.Fail($"Excel 생성 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// The order of entries in each collection is significant, because fonts, fills, borders and
    /// cell formats are referenced by their position.
    /// </summary>
    private static Stylesheet CreateStylesheet(bool isStyled)
    {
        var stylesheet = new Stylesheet();

        // Fonts
        var fonts = new Fonts(
            new Font( // 0: default
                new FontSize { Val = 11 },
                new FontName { Val = "맑은 고딕" }
            ),
            new Font( // 1: header (bold white)
                new Bold(),
                new FontSize { Val = 11 },
                new Color { Rgb = "FFFFFFFF" },
                new FontName { Val = "맑은 고딕" }
            ),
            new Font( // 2: bold data
                new Bold(),
                new FontSize { Val = 11 },
                new FontName { Val = "맑은 고딕" }
            )
        );
        stylesheet.Append(fonts);

        // Fills
        var fills = new Fills(
            new Fill(new PatternFill { PatternType = PatternValues.None }), // 0: none
            new Fill(new PatternFill { PatternType = PatternValues.Gray125 }), // 1: gray125
            new Fill(new PatternFill(new ForegroundColor { Rgb = "FF2E74B5" }) { PatternType = PatternValues.Solid, BackgroundColor = new BackgroundColor { Indexed = 64 } }), // 2: header blue
            new Fill(new PatternFill(new ForegroundColor { Rgb = "FFF2F7FB" }) { PatternType = PatternValues.Solid, BackgroundColor = new BackgroundColor { Indexed = 64 } }), // 3: striped light blue
            new Fill(new PatternFill(new ForegroundColor { Rgb = "FFE8E8E8" }) { PatternType = PatternValues.Solid, BackgroundColor = new BackgroundColor { Indexed = 64 } }) // 4: summary gray
        );
        // Fills 0 and 1 sit in the reserved None and Gray125 positions that Excel expects, so the
        // custom colours start at index 2.
        stylesheet.Append(fills);

        // Borders
        var borders = new Borders(
            new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder()), // 0
            new Border( // 1: thin border
                new LeftBorder(new Color { Rgb = "FFD9D9D9" }) { Style = BorderStyleValues.Thin },
                new RightBorder(new Color { Rgb = "FFD9D9D9" }) { Style = BorderStyleValues.Thin },
                new TopBorder(new Color { Rgb = "FFD9D9D9" }) { Style = BorderStyleValues.Thin },
                new BottomBorder(new Color { Rgb = "FFD9D9D9" }) { Style = BorderStyleValues.Thin },
                new DiagonalBorder()
            )
        );
        // Border 1 is a thin light-grey box on all four sides; border 0 has none.
        stylesheet.Append(borders);

        // CellFormats
        var cellFormats = new CellFormats(
            new CellFormat { FontId = 0, FillId = 0, BorderId = isStyled ? 1u : 0u, ApplyBorder = isStyled }, // 0: default
            new CellFormat // 1: header
            {
                FontId = 1,
                FillId = 2,
                BorderId = 1,
                ApplyFont = true,
                ApplyFill = true,
                ApplyBorder = true,
                Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Center }
            },
            new CellFormat { FontId = 0, FillId = 3, BorderId = 1, ApplyFill = true, ApplyBorder = true }, // 2: striped
            new CellFormat { FontId = 2, FillId = 4, BorderId = 1, ApplyFont = true, ApplyFill = true, ApplyBorder = true } // 3: summary
        );
        // Fonts, fills, borders and cellFormats are appended in the order the stylesheet schema
        // requires.
        stylesheet.Append(cellFormats);

        return stylesheet;
    }

    /// <summary>
    /// One Column entry is made per header, each with a fixed custom width: an entry from
    /// col_widths when there is one at that position, otherwise 15; e.g. [20] with three headers
    /// gives 20, 15, 15.
    /// </summary>
    private static Columns? CreateColumns(JsonElement args, int colCount)
    {
        var hasWidths = args.TryGetProperty("col_widths", out var widths) && widths.ValueKind == JsonValueKind.Array;

        var cols = new Columns();
        for (int i = 0; i < colCount; i++)
        {
            double w = 15; // default width
            if (hasWidths && i < widths.GetArrayLength())
            {
                var wVal = widths[i];
                // GetDouble throws on non-numeric entries, and ExecuteAsync's catch turns that
                // into a failure.
                w = wVal.GetDouble();
            }
            cols.Append(new Column
            {
                Min = (uint)(i + 1),
                Max = (uint)(i + 1),
                Width = w,
                CustomWidth = true,
            });
        }
        return cols;
    }

    /// <summary>
    /// Writes one row at rowNum with the label in column A and a cell in each further header
    /// column, all in format 3 when styled.
    /// </summary>
    private static void AddSummaryRow(SheetData sheetData, JsonElement summary, uint rowNum, int colCount, int dataRowCount, bool isStyled)
    {
        var label = summary.TryGetProperty("label", out var lbl) ? lbl.GetString() ?? "합계" : "합계";
        // When "columns" is absent this is a default JsonElement of kind Undefined, so the Object
        // check below adds no formulas.
        var columns = summary.TryGetProperty("columns", out var sCols) ? sCols : default;

        var row = new Row { RowIndex = rowNum };

        // Label cell
        var labelCell = new Cell
        {
            CellReference = GetCellReference(0, (int)rowNum - 1),
            DataType = CellValues.String,
            CellValue = new CellValue(label),
            StyleIndex = isStyled ? (uint)3 : 0,
        };
        row.Append(labelCell);

        // Fill remaining columns
        for (int c = 1; c < colCount; c++)
        {
            var colLetter = GetColumnLetter(c);
            var cell = new Cell
            {
                CellReference = GetCellReference(c, (int)rowNum - 1),
                StyleIndex = isStyled ? (uint)3 : 0,
            };

            if (columns.ValueKind == JsonValueKind.Object && columns.TryGetProperty(colLetter, out var func))
            {
                // The function name is upper-cased and wraps the full data range; e.g. {"B":"sum"}
                // with three data rows gives SUM(B2:B4), and with zero data rows the range becomes
                // B2:B1.
                var funcName = func.GetString()?.ToUpper() ?? "SUM";
                var dataStart = 2; // first data row
                var dataEnd = dataStart + dataRowCount - 1;
                cell.CellFormula = new CellFormula($"{funcName}({colLetter}{dataStart}:{colLetter}{dataEnd})");
            }

            row.Append(cell);
        }

        sheetData.Append(row);
    }

    /// <summary>
    /// Converts a zero-based index to bijective base-26 letters: 0 gives "A" and 25 gives "Z"; 26
    /// gives "A" then 26/26-1 = 0 adds another "A" for "AA", and 27 gives "AB".
    /// </summary>
    private static string GetColumnLetter(int colIndex)
    {
        string result = "";
        while (colIndex >= 0)
        {
            result = (char)('A' + colIndex % 26) + result;
            colIndex = colIndex / 26 - 1;
        }
        return result;
    }

    /// <summary>
    /// Both indexes are zero-based, so (2, 4) gives "C5".
    /// </summary>
    private static string GetCellReference(int colIndex, int rowIndex)
        => $"{GetColumnLetter(colIndex)}{rowIndex + 1}";
}
