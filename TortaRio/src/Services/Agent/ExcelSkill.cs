/*
 * Writes a single-sheet .xlsx workbook from JSON tool arguments and acts as the excel_create agent
 * tool. ExecuteAsync first resolves and vets the output path. It then builds the package in order:
 * a stylesheet from CreateStylesheet, per-column widths from CreateColumns, a header row, the data
 * rows, an optional row from AddSummaryRow, merge ranges and a frozen header pane. Cells refer to
 * the stylesheet only by StyleIndex, so the indices 1, 2 and 3 used in the rows must match the
 * order of CellFormats. GetColumnLetter and GetCellReference turn zero-based column and row
 * indices into A1-style references for every cell written.
 */
using System.IO;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace TortaRio.Services.Agent;

/// <summary>고급 Excel 파일을 생성하는 스킬 — 스타일, 서식, 수식, 셀 병합, 틀 고정 지원.</summary>
public class ExcelSkill : IAgentTool
{
    /// <summary>
    /// Name also identifies the tool when CheckWritePermissionAsync is asked for write access.
    /// </summary>
    public string Name => "excel_create";
    public string Description =>
        "Create a styled Excel (.xlsx) file. Supports: header styling (bold white text on blue background), " +
        "striped rows, column auto-width, formulas (=SUM, =AVERAGE, etc), cell merge, freeze panes (freeze header row), " +
        "and number formatting.";

    /// <summary>
    /// Only path, headers and rows are required, and ExecuteAsync reads every other property with
    /// TryGetProperty and a default.
    /// </summary>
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
            ["summary_row"] = new() { Type = "object", Description = "Auto-generate summary row. {\"label\": \"합계\", \"columns\": {\"B\": \"SUM\", \"C\": \"AVERAGE\"}}. Adds formulas at bottom." }
        },
        Required = ["path", "headers", "rows"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // These reads run before the try block, so a missing path throws out of ExecuteAsync
        // instead of becoming a Fail result. A non-boolean freeze_header returns Fail.
        var path = args.GetProperty("path").GetString() ?? "";
        var sheetName = args.TryGetProperty("sheet_name", out var sn) ? sn.GetString() ?? "Sheet1" : "Sheet1";
        var style = args.TryGetProperty("style", out var st) ? st.GetString() ?? "styled" : "styled";
        // The comparison is exact and case-sensitive, so "Plain" or any unknown word selects the
        // styled look.
        var isStyled = style != "plain";
        // When freeze_header is absent, freezing follows the style, so plain sheets are not frozen
        // by default.
        if (args.TryGetProperty("freeze_header", out var fhKind) && fhKind.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return ToolResult.Fail("Excel 생성 실패: freeze_header must be true or false");
        var freezeHeader = args.TryGetProperty("freeze_header", out var fh) ? fh.GetBoolean() : isStyled;

        path = FileReadTool.ResolvePath(path, context.WorkFolder);
        // 코워크 모드: 파일명에 타임스탬프 추가하여 매번 새 파일 생성
        if (context.ActiveTab == "Cowork") path = AgentContext.EnsureTimestampedPath(path);
        // The extension is appended before IsPathAllowed, so the check sees the exact name that
        // will be written, including any Cowork timestamp.
        if (!path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) path += ".xlsx";
        if (!context.IsPathAllowed(path)) return ToolResult.Fail($"경로 접근 차단: {path}");

        // Write permission is asked only for an allowed path, and either refusal returns Fail
        // before anything touches the disk.
        var allowed = await context.CheckWritePermissionAsync(Name, path);
        if (!allowed) return ToolResult.Fail($"쓰기 권한 거부: {path}");

        try
        {
            var headers = args.GetProperty("headers");
            var rows = args.GetProperty("rows");
            var dir = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so nothing is created for it.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);

            var wbPart = doc.AddWorkbookPart();
            wbPart.Workbook = new Workbook();

            // Create stylesheet
            var stylesPart = wbPart.AddNewPart<WorkbookStylesPart>();
            // Rows pick formats by position in this stylesheet: 0 default, 1 header, 2 stripe, 3
            // summary.
            stylesPart.Stylesheet = CreateStylesheet(isStyled);
            stylesPart.Stylesheet.Save();

            var wsPart = wbPart.AddNewPart<WorksheetPart>();
            wsPart.Worksheet = new Worksheet();

            // The header count alone sizes the Columns and the summary row. Data rows are neither
            // padded nor trimmed to it.
            var colCount = headers.GetArrayLength();

            // Column widths
            var cols = CreateColumns(args, colCount);
            // Columns goes into the worksheet before SheetData, matching the element order the
            // worksheet schema expects.
            if (cols != null) wsPart.Worksheet.Append(cols);

            var sheetData = new SheetData();
            wsPart.Worksheet.Append(sheetData);

            var sheets = wbPart.Workbook.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Sheets());
            // The sheet entry points to the worksheet part through its relationship id. SheetId 1
            // is enough because only one sheet is ever created.
            sheets.Append(new DocumentFormat.OpenXml.Spreadsheet.Sheet
            {
                Id = wbPart.GetIdOfPart(wsPart),
                SheetId = 1,
                Name = sheetName
            });

            // Header row (row 1)
            var headerRow = new Row { RowIndex = 1 };
            int colIdx = 0;
            foreach (var header in headers.EnumerateArray())
            {
                // Row index 0 maps to sheet row 1, so the first header lands in A1, the second in
                // B1, and so on.
                var cellRef = GetCellReference(colIdx, 0);
                var cell = new Cell
                {
                    CellReference = cellRef,
                    DataType = CellValues.String,
                    CellValue = new CellValue(header.GetString() ?? ""),
                    StyleIndex = (uint)(isStyled ? 1 : 0) // Style 1 = header
                };
                headerRow.Append(cell);
                colIdx++;
            }
            sheetData.Append(headerRow);

            // Data rows
            int dataRowCount = 0;
            // Data starts at row 2 below the header. After the loop this value is 2 plus the row
            // count, which is the next free row for the summary.
            uint dataRowNum = 2;
            foreach (var rowData in rows.EnumerateArray())
            {
                var row = new Row { RowIndex = dataRowNum };
                int cIdx = 0;
                foreach (var cellVal in rowData.EnumerateArray())
                {
                    var cellRef = GetCellReference(cIdx, (int)dataRowNum - 1);
                    // Striping uses the zero-based data row count, so sheet rows 2, 4, 6 get
                    // format 2 and rows 3, 5 keep the default format 0.
                    var cell = new Cell { CellReference = cellRef };

                    // Striped rows
                    if (isStyled && dataRowCount % 2 == 0)
                        cell.StyleIndex = 2; // Style 2 = stripe

                    // ToString gives the text of a JSON string and the raw text of other kinds, so
                    // only strings can start with '='. Booleans, nulls and nested arrays fall
                    // through to the string branch as text.
                    var cellStr = cellVal.ToString();
                    if (cellStr.StartsWith('='))
                    {
                        // Formula
                        cell.CellFormula = new CellFormula(cellStr.Substring(1));
                        cell.DataType = null; // Let Excel calculate
                    }
                    else if (cellVal.ValueKind == JsonValueKind.Number)
                    {
                        cell.DataType = CellValues.Number;
                        // The invariant culture keeps '.' as the decimal mark whatever the machine
                        // locale, so 1234.5 is written as "1234.5".
                        cell.CellValue = new CellValue(cellVal.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        cell.DataType = CellValues.String;
                        cell.CellValue = new CellValue(cellStr);
                    }

                    row.Append(cell);
                    cIdx++;
                }
                sheetData.Append(row);
                dataRowCount++;
                dataRowNum++;
            }

            // Summary row (optional)
            if (args.TryGetProperty("summary_row", out var summaryEl))
            {
                // rowNum is the row after the last data row, so with three data rows in rows 2 to
                // 4 the summary goes to row 5.
                AddSummaryRow(sheetData, summaryEl, dataRowNum, colCount, dataRowCount, isStyled);
            }

            // Merge cells
            if (args.TryGetProperty("merges", out var merges) && merges.ValueKind == JsonValueKind.Array)
            {
                // Ranges are passed through without validation, and empty strings are skipped.
                // MergeCells is added only if it has children, and it must follow SheetData in the
                // worksheet.
                var mergeCells = new MergeCells();
                foreach (var merge in merges.EnumerateArray())
                {
                    var mergeRef = merge.GetString();
                    if (!string.IsNullOrEmpty(mergeRef))
                        mergeCells.Append(new MergeCell { Reference = mergeRef });
                }
                if (mergeCells.HasChildren)
                    wsPart.Worksheet.InsertAfter(mergeCells, sheetData);
            }

            // Freeze pane
            if (freezeHeader)
            {
                // The pane splits off one row above, puts A2 at the top-left of the scrolling area
                // and marks the split frozen, so the header stays visible.
                var sheetViews = new SheetViews(
                    new SheetView(
                        new Pane { VerticalSplit = 1, TopLeftCell = "A2", ActivePane = PaneValues.BottomLeft, State = PaneStateValues.Frozen },
                        new Selection { Pane = PaneValues.BottomLeft, ActiveCell = "A2", SequenceOfReferences = new ListValue<StringValue> { InnerText = "A2" } })
                    {
                        TabSelected = true,
                        WorkbookViewId = 0
                    });
                // SheetViews must be inserted before SheetData
                var sheetData2 = wsPart.Worksheet.GetFirstChild<SheetData>();
                // Columns is always present here, so SheetViews lands before it. SheetData is the
                // fallback target, giving the order sheetViews, cols, sheetData.
                wsPart.Worksheet.InsertBefore(sheetViews, (DocumentFormat.OpenXml.OpenXmlElement?)wsPart.Worksheet.GetFirstChild<Columns>() ?? sheetData2);
            }

            // The remaining parts are written out when doc is disposed as the try block exits.
            wbPart.Workbook.Save();

            var details = new List<string>();
            if (isStyled) details.Add("스타일 적용");
            if (freezeHeader) details.Add("틀 고정");
            // The check looks only for the property, so an empty merges array is still reported as
            // merged.
            if (args.TryGetProperty("merges", out _)) details.Add("셀 병합");
            if (args.TryGetProperty("summary_row", out _)) details.Add("요약행");
            var detailsStr = details.Count > 0 ? $" [{string.Join(", ", details)}]" : "";

            // The row count excludes the header and the summary row.
            return ToolResult.Ok($"Excel 파일 생성 완료: {path}\n시트: {sheetName}, 열: {colCount}, 행: {dataRowCount}{detailsStr}", path);
        }
        catch (Exception ex)
        {
            // Build errors, such as a wrong JSON kind in headers, rows or col_widths, or an IO
            // failure, become a Fail result carrying the exception message.
            return ToolResult.Fail($"Excel 생성 실패: {ex.Message}");
        }
    }

    /// <summary>고급 스타일시트 생성 (폰트, 채우기, 테두리, 셀 서식)</summary>
    private static Stylesheet CreateStylesheet(bool isStyled)
    {
        // Fonts, fills, borders and cell formats are referenced by position, so inserting an entry
        // shifts every index after it.
        var stylesheet = new Stylesheet();

        // Fonts
        var fonts = new Fonts(
            new Font // 0: default
            {
                FontSize = new FontSize { Val = 11 },
                FontName = new FontName { Val = "맑은 고딕" }
            },
            new Font // 1: header (bold white)
            {
                Bold = new Bold(),
                FontSize = new FontSize { Val = 11 },
                Color = new Color { Rgb = "FFFFFFFF" },
                FontName = new FontName { Val = "맑은 고딕" }
            },
            new Font // 2: bold (for summary row)
            {
                Bold = new Bold(),
                FontSize = new FontSize { Val = 11 },
                FontName = new FontName { Val = "맑은 고딕" }
            }
        );

        // Fills
        var fills = new Fills(
            new Fill(new PatternFill { PatternType = PatternValues.None }), // 0: default
            new Fill(new PatternFill { PatternType = PatternValues.Gray125 }), // 1: required by Excel
            new Fill(new PatternFill { PatternType = PatternValues.Solid, ForegroundColor = new ForegroundColor { Rgb = "FF2E74B5" }, BackgroundColor = new BackgroundColor { Indexed = 64 } }), // 2: header blue
            new Fill(new PatternFill { PatternType = PatternValues.Solid, ForegroundColor = new ForegroundColor { Rgb = "FFF2F7FB" }, BackgroundColor = new BackgroundColor { Indexed = 64 } }), // 3: stripe
            new Fill(new PatternFill { PatternType = PatternValues.Solid, ForegroundColor = new ForegroundColor { Rgb = "FFE8E8E8" }, BackgroundColor = new BackgroundColor { Indexed = 64 } }) // 4: summary
        );

        // Borders
        var borders = new Borders(
            new Border // 0: none
            {
                LeftBorder = new LeftBorder(),
                RightBorder = new RightBorder(),
                TopBorder = new TopBorder(),
                BottomBorder = new BottomBorder(),
                DiagonalBorder = new DiagonalBorder()
            },
            new Border // 1: thin all
            {
                LeftBorder = new LeftBorder { Style = BorderStyleValues.Thin, Color = new Color { Rgb = "FFD9D9D9" } },
                RightBorder = new RightBorder { Style = BorderStyleValues.Thin, Color = new Color { Rgb = "FFD9D9D9" } },
                TopBorder = new TopBorder { Style = BorderStyleValues.Thin, Color = new Color { Rgb = "FFD9D9D9" } },
                BottomBorder = new BottomBorder { Style = BorderStyleValues.Thin, Color = new Color { Rgb = "FFD9D9D9" } },
                DiagonalBorder = new DiagonalBorder()
            }
        );

        // CellFormats
        var cellFormats = new CellFormats(
            new CellFormat // 0: default
            {
                FontId = 0, FillId = 0, BorderId = (uint)(isStyled ? 1 : 0),
                ApplyBorder = isStyled
            },
            new CellFormat // 1: header
            {
                FontId = 1, FillId = 2, BorderId = 1,
                ApplyFont = true, ApplyFill = true, ApplyBorder = true,
                Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Center }
            },
            new CellFormat // 2: stripe
            {
                FontId = 0, FillId = 3, BorderId = 1,
                ApplyFill = true, ApplyBorder = true
            },
            new CellFormat // 3: summary row
            {
                FontId = 2, FillId = 4, BorderId = 1,
                ApplyFont = true, ApplyFill = true, ApplyBorder = true
            }
        );

        // Children are appended in the order fonts, fills, borders, cellXfs, which is the sequence
        // the stylesheet schema requires.
        stylesheet.Append(fonts);
        stylesheet.Append(fills);
        stylesheet.Append(borders);
        stylesheet.Append(cellFormats);
        return stylesheet;
    }

    /// <summary>
    /// Every header column gets a one-column Column element with a custom width, so zero headers
    /// yields an empty Columns element.
    /// </summary>
    private static Columns? CreateColumns(JsonElement args, int colCount)
    {
        var hasWidths = args.TryGetProperty("col_widths", out var widths) && widths.ValueKind == JsonValueKind.Array;

        var cols = new Columns();
        for (int i = 0; i < colCount; i++)
        {
            double width = 15; // default
            // Widths past the header count are ignored and missing ones default to 15. A
            // non-numeric entry throws in GetDouble and ends in ExecuteAsync's catch.
            if (hasWidths && i < widths.GetArrayLength())
            {
                var w = widths[i];
                width = w.GetDouble();
            }

            // Min and Max are one-based and equal, so index 0 sets column A only.
            cols.Append(new Column
            {
                Min = (uint)(i + 1),
                Max = (uint)(i + 1),
                Width = width,
                CustomWidth = true
            });
        }
        return cols;
    }

    /// <summary>
    /// The label goes in column A and every later header column gets a cell with the summary style.
    /// Only columns named in "columns" get a formula.
    /// </summary>
    private static void AddSummaryRow(SheetData sheetData, JsonElement summary, uint rowNum, int colCount, int dataRowCount, bool isStyled)
    {
        var label = summary.TryGetProperty("label", out var l) ? l.GetString() ?? "합계" : "합계";
        // An absent "columns" leaves a default JsonElement whose ValueKind is Undefined, which the
        // Object check below rejects before TryGetProperty could throw.
        var formulas = summary.TryGetProperty("columns", out var f) ? f : default;

        var row = new Row { RowIndex = rowNum };

        // Label cell (column A)
        var labelCell = new Cell
        {
            CellReference = GetCellReference(0, (int)rowNum - 1),
            DataType = CellValues.String,
            CellValue = new CellValue(label),
            StyleIndex = (uint)(isStyled ? 3 : 0)
        };
        row.Append(labelCell);

        // Formula cells
        for (int c = 1; c < colCount; c++)
        {
            // Keys are matched against the generated uppercase letter with a case-sensitive
            // lookup, so "b" does not select column B.
            var colLetter = GetColumnLetter(c);
            var cell = new Cell
            {
                CellReference = GetCellReference(c, (int)rowNum - 1),
                StyleIndex = (uint)(isStyled ? 3 : 0)
            };

            if (formulas.ValueKind == JsonValueKind.Object && formulas.TryGetProperty(colLetter, out var formula))
            {
                // A JSON null falls back to SUM. For example, "average" on column C with three
                // data rows becomes AVERAGE(C2:C4). With zero data rows the range is C2:C1.
                var funcName = formula.GetString()?.ToUpper() ?? "SUM";
                var firstRow = 2;
                var lastRow = firstRow + dataRowCount - 1;
                cell.CellFormula = new CellFormula($"{funcName}({colLetter}{firstRow}:{colLetter}{lastRow})");
            }

            row.Append(cell);
        }

        sheetData.Append(row);
    }

    /// <summary>
    /// The loop converts to bijective base-26. Index 25 gives "Z" and then stops at -1; index 27
    /// gives 'B', then 27/26-1 = 0 gives 'A', so the result is "AB".
    /// </summary>
    private static string GetColumnLetter(int colIndex)
    {
        var result = "";
        while (colIndex >= 0)
        {
            result = (char)('A' + colIndex % 26) + result;
            colIndex = colIndex / 26 - 1;
        }
        return result;
    }

    private static string GetCellReference(int colIndex, int rowIndex)
    {
        // Both indices are zero-based, so (2, 1) becomes "C2".
        return $"{GetColumnLetter(colIndex)}{rowIndex + 1}";
    }
}
