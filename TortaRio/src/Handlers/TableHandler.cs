/*
 * Reads the clipboard text on every query, parses it into a rectangular grid of string cells, and
 * renders that grid as Markdown, CSV or HTML, optionally transposed or sorted first. The first
 * word of the query selects the mode. An empty query shows usage rows, plus a ready Markdown
 * conversion when the clipboard parses. The first grid row is treated as the header: ToMarkdown
 * and ToHtml format it separately, and SortByColumn leaves it in place. Result rows carry a
 * ("copy", text) payload that ExecuteAsync writes back to the clipboard.
 */
using System.Text;
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 텍스트·CSV → 마크다운·HTML 표 변환 핸들러. prefix: "table"
///
/// 사용법:
///   table              → 클립보드 내용을 마크다운 표로 변환
///   table csv          → CSV로 변환
///   table html         → HTML 테이블로 변환
///   table flip         → 행·열 전치(transpose)
///   table sort 2       → 2열 기준 정렬
///
/// 지원 입력:
///   탭 구분 (Excel 복붙)
///   쉼표 구분 (CSV)
/// </summary>
public class TableHandler : IActionHandler
{
    public string Prefix => "table";
    public PluginMetadata Metadata => new("Table", "텍스트·CSV → 마크다운·HTML 표 변환 — 전치 · 정렬 · 추가", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q     = query.Trim();
        var items = new List<LauncherItem>();

        string? clipboard = null;
        // The clipboard is read through the UI dispatcher. A failure is swallowed and leaves
        // clipboard null, which the checks below report as an empty clipboard.
        try { System.Windows.Application.Current.Dispatcher.Invoke(() => { if (System.Windows.Clipboard.ContainsText()) clipboard = System.Windows.Clipboard.GetText(); }); } catch { }

        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem("텍스트 → 표 변환기", "클립보드 탭·CSV·공백 구분 텍스트를 표로 변환  ·  table csv / html / flip / sort N", null, null, Symbol: "\uE81E"));
            items.Add(new LauncherItem("table", "→ 마크다운 표", null, null, Symbol: "\uE81E"));
            items.Add(new LauncherItem("table csv", "→ CSV 변환", null, null, Symbol: "\uE81E"));
            items.Add(new LauncherItem("table html", "→ HTML 테이블", null, null, Symbol: "\uE81E"));
            items.Add(new LauncherItem("table flip", "행·열 전치 (transpose)", null, null, Symbol: "\uE81E"));
            items.Add(new LauncherItem("table sort 2", "2열 기준 정렬", null, null, Symbol: "\uE81E"));
            if (string.IsNullOrWhiteSpace(clipboard))
                items.Add(new LauncherItem("클립보드가 비어 있습니다", "탭·쉼표·공백 구분 표 데이터를 복사한 뒤 사용하세요", null, null, Symbol: "\uE946"));
            else
            {
                // The Markdown row is added only when parsing yields at least one row, so reading
                // parsed[0] is safe.
                var parsed = ParseTable(clipboard);
                if (parsed.Count > 0)
                {
                    var md = ToMarkdown(parsed);
                    items.Add(new LauncherItem($"마크다운 표 변환  ({parsed.Count}행 × {parsed[0].Count}열)", "Enter → 변환 결과 복사", null, ("copy", md), Symbol: "\uE81E"));
                }
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 클립보드 필요
        if (string.IsNullOrWhiteSpace(clipboard))
        {
            items.Add(new LauncherItem("클립보드가 비어 있습니다", "표 데이터를 복사한 뒤 사용하세요", null, null, Symbol: "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // q is non-empty at this point, so parts has at least one element. Words after the first
        // are ignored except for the number after sort.
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var mode  = parts[0].ToLowerInvariant();

        var rows = ParseTable(clipboard);
        if (rows.Count == 0)
        {
            items.Add(new LauncherItem("표로 변환할 수 없습니다", "탭·쉼표·공백 구분 데이터가 아닌 것 같습니다", null, null, Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        switch (mode)
        {
            case "csv":
            {
                var csv = ToCsv(rows);
                items.Add(new LauncherItem($"CSV 변환  ({rows.Count}행 × {rows[0].Count}열)", "Enter → CSV 복사", null, ("copy", csv), Symbol: "\uE81E"));
                AddPreview(items, csv);
                break;
            }
            case "html":
            {
                var html = ToHtml(rows);
                items.Add(new LauncherItem($"HTML 테이블  ({rows.Count}행 × {rows[0].Count}열)", "Enter → HTML 복사", null, ("copy", html), Symbol: "\uE81E"));
                AddPreview(items, html);
                break;
            }
            case "md" or "markdown":
            {
                var md = ToMarkdown(rows);
                items.Add(new LauncherItem($"마크다운 표  ({rows.Count}행 × {rows[0].Count}열)", "Enter → 복사", null, ("copy", md), Symbol: "\uE81E"));
                AddPreview(items, md);
                break;
            }
            case "flip" or "transpose":
            {
                var flipped = Transpose(rows);
                var md      = ToMarkdown(flipped);
                // Every parsed row has at least one cell, so the transposed grid has at least one
                // row and flipped[0] exists.
                items.Add(new LauncherItem($"전치됨  ({flipped.Count}행 × {flipped[0].Count}열)", "Enter → 마크다운 복사", null, ("copy", md), Symbol: "\uE81E"));
                var csvFlip = ToCsv(flipped);
                items.Add(new LauncherItem("CSV로 복사", $"{flipped.Count}행 × {flipped[0].Count}열", null, ("copy", csvFlip), Symbol: "\uE81E"));
                break;
            }
            case "sort":
            {
                // Column numbers are 1-based for the user, so "sort 2" gives index 1. A missing,
                // non-numeric or non-positive number falls back to the first column.
                var colIdx = parts.Length > 1 && int.TryParse(parts[1], out var n) && n > 0 ? n - 1 : 0;
                var sorted = SortByColumn(rows, colIdx);
                var md     = ToMarkdown(sorted);
                items.Add(new LauncherItem($"{colIdx + 1}열 기준 정렬", "Enter → 마크다운 복사", null, ("copy", md), Symbol: "\uE81E"));
                AddPreview(items, md);
                break;
            }
            // Any other first word, such as "table foo", lands here and offers Markdown, CSV and
            // HTML copies side by side.
            default:
            {
                // 기본: 마크다운
                var md = ToMarkdown(rows);
                items.Add(new LauncherItem($"마크다운 표  ({rows.Count}행 × {rows[0].Count}열)", "Enter → 복사", null, ("copy", md), Symbol: "\uE81E"));
                var csv = ToCsv(rows);
                items.Add(new LauncherItem("CSV로 복사", $"{rows.Count}행", null, ("copy", csv), Symbol: "\uE81E"));
                var html = ToHtml(rows);
                items.Add(new LauncherItem("HTML로 복사", "테이블 태그", null, ("copy", html), Symbol: "\uE81E"));
                break;
            }
        }
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only rows with a ("copy", string) payload act on Enter; usage, error and preview rows
        // carry null and are ignored.
        if (item.Data is ("copy", string text))
        {
            try { System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text)); NotificationService.Notify("Table", "클립보드에 복사했습니다."); }
            catch { NotificationService.Notify("Table", "클립보드 복사에 실패했습니다."); }
        }
        return Task.CompletedTask;
    }

    // ─── 파싱 ─────────────────────────────────────────────────────────────────

    private static List<List<string>> ParseTable(string text)
    {
        // Splitting on \n and stripping a trailing \r handles both LF and CRLF text. Blank lines
        // are dropped, so no empty rows reach the grid.
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        if (lines.Count == 0) return [];

        // 구분자 자동 감지: 탭 > 쉼표, 둘 다 없으면 탭
        char delim;
        var tabCount   = lines[0].Count(c => c == '\t');
        var commaCount = lines[0].Count(c => c == ',');
        // Only the first line decides the delimiter: any tab there wins, otherwise any comma. With
        // neither, the tab split leaves each line as a single cell.
        delim = tabCount > 0 ? '\t' : commaCount > 0 ? ',' : '\t';

        var result = new List<List<string>>();
        foreach (var line in lines)
        {
            // CSV는 쉼표 내 따옴표 처리
            List<string> cells;
            // Comma input goes through the quote-aware parser and keeps surrounding spaces, while
            // tab-split cells are trimmed.
            if (delim == ',')
                cells = ParseCsvLine(line);
            else
                cells = line.Split(delim, StringSplitOptions.None).Select(c => c.Trim()).ToList();

            result.Add(cells);
        }

        // 열 수 균일화
        var maxCols = result.Max(r => r.Count);
        // Pads short rows with empty cells so every row has maxCols entries, which ToMarkdown
        // relies on when reading rows[0][c] for every column. For example, "a,b" then "1,2,3"
        // becomes [a,b,""] and [1,2,3].
        foreach (var r in result) while (r.Count < maxCols) r.Add("");
        return result;
    }

    private static List<string> ParseCsvLine(string line)
    {
        var cells  = new List<string>();
        var cur    = new StringBuilder();
        bool inQ   = false;

        for (int i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                // Inside quotes, a doubled quote adds one literal quote and skips its partner. Any
                // other quote only toggles the quoted state and is not kept, so "x,""y""",z gives
                // the cells x,"y" and z.
                if (inQ && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else inQ = !inQ;
            }
            else if (ch == ',' && !inQ)
            {
                cells.Add(cur.ToString()); cur.Clear();
            }
            else cur.Append(ch);
        }
        // The last cell is added after the loop, so a trailing comma yields a final empty cell. An
        // unclosed quote keeps the rest of the line in one cell.
        cells.Add(cur.ToString());
        return cells;
    }

    // ─── 변환 ─────────────────────────────────────────────────────────────────

    private static string ToMarkdown(List<List<string>> rows)
    {
        if (rows.Count == 0) return "";
        // Pipes are escaped first so cell text cannot end a Markdown column, and the widths
        // computed below then include the added backslashes.
        rows = rows.Select(r => r.Select(c => c.Replace("|", "\\|")).ToList()).ToList();
        var sb        = new StringBuilder();
        var colCount  = rows.Max(r => r.Count);

        // 각 열의 최대 너비
        var widths = new int[colCount];
        // Each column is padded to its longest cell so the plain text lines up. The separator uses
        // at least three dashes even for narrower columns.
        for (int c = 0; c < colCount; c++)
            widths[c] = rows.Max(r => c < r.Count ? r[c].Length : 0);

        // 헤더
        sb.Append('|');
        for (int c = 0; c < colCount; c++) sb.Append($" {rows[0][c].PadRight(widths[c])} |");
        sb.AppendLine();

        // 구분선
        sb.Append('|');
        for (int c = 0; c < colCount; c++) sb.Append($" {new string('-', Math.Max(widths[c], 3))} |");
        sb.AppendLine();

        // 데이터
        for (int r = 1; r < rows.Count; r++)
        {
            sb.Append('|');
            for (int c = 0; c < colCount; c++)
            {
                // Rows shorter than colCount are printed with empty cells in the missing columns.
                var cell = c < rows[r].Count ? rows[r][c] : "";
                sb.Append($" {cell.PadRight(widths[c])} |");
            }
            sb.AppendLine();
        }

        // TrimEnd drops the line break after the last row.
        return sb.ToString().TrimEnd();
    }

    private static string ToCsv(List<List<string>> rows)
    {
        var sb = new StringBuilder();
        foreach (var row in rows)
        {
            // A cell is quoted when it holds a comma, quote or newline, with inner quotes doubled,
            // so a"b becomes "a""b".
            var cells = row.Select(c => c.Contains(',') || c.Contains('"') || c.Contains('\n') ? $"\"{c.Replace("\"", "\"\"")}\"" : c);
            sb.AppendLine(string.Join(",", cells));
        }
        return sb.ToString().TrimEnd();
    }

    private static string ToHtml(List<List<string>> rows)
    {
        if (rows.Count == 0) return "";
        var sb = new StringBuilder();
        sb.AppendLine("<table>");
        // 헤더
        sb.AppendLine("  <thead><tr>");
        // Row 0 becomes th cells in thead, and every later row becomes td cells in tbody.
        foreach (var c in rows[0]) sb.AppendLine($"    <th>{EscHtml(c)}</th>");
        sb.AppendLine("  </tr></thead>");
        // 데이터
        sb.AppendLine("  <tbody>");
        for (int r = 1; r < rows.Count; r++)
        {
            sb.AppendLine("  <tr>");
            foreach (var c in rows[r]) sb.AppendLine($"    <td>{EscHtml(c)}</td>");
            sb.AppendLine("  </tr>");
        }
        sb.AppendLine("  </tbody>");
        sb.Append("</table>");
        return sb.ToString();
    }

    private static List<List<string>> Transpose(List<List<string>> rows)
    {
        // The output has one row per input column and one column per input row, so a 2×3 grid
        // becomes 3×2. Cells missing from short rows become empty strings.
        if (rows.Count == 0) return rows;
        var maxCols   = rows.Max(r => r.Count);
        var result    = new List<List<string>>();
        for (int c = 0; c < maxCols; c++)
        {
            var newRow = new List<string>();
            for (int r = 0; r < rows.Count; r++)
                newRow.Add(c < rows[r].Count ? rows[r][c] : "");
            result.Add(newRow);
        }
        return result;
    }

    private static List<List<string>> SortByColumn(List<List<string>> rows, int colIdx)
    {
        // An empty or header-only grid is returned unchanged. Otherwise only the rows after the
        // header are sorted and then placed back under it.
        if (rows.Count <= 1) return rows;
        var header = rows[0];
        var body   = rows.Skip(1).ToList();
        body.Sort((a, b) =>
        {
            // A column index past a row's end reads as an empty string, which does not parse as a
            // number and so counts as text.
            var av = colIdx < a.Count ? a[colIdx] : "";
            var bv = colIdx < b.Count ? b[colIdx] : "";
            // 숫자 정렬 시도
            var aNum = double.TryParse(av, out var ad);
            var bNum = double.TryParse(bv, out var bd);
            // Numeric cells, parsed by double.TryParse with the current culture, compare by value
            // and sort before text. Text compares case-insensitively by ordinal, so 10, 9, abc,
            // Apple sorts as 9, 10, abc, Apple.
            if (aNum && bNum)
                return ad.CompareTo(bd);
            if (aNum != bNum)
                return aNum ? -1 : 1;
            return string.Compare(av, bv, StringComparison.OrdinalIgnoreCase);
        });
        var result = new List<List<string>> { header };
        result.AddRange(body);
        return result;
    }

    private static void AddPreview(List<LauncherItem> items, string text)
    {
        // Adds up to the first three lines of the converted text as display-only rows, each cut to
        // 60 characters plus an ellipsis; blank lines are skipped.
        var lines = text.Split('\n').Take(3);
        foreach (var l in lines)
        {
            var display = l.Length > 60 ? l[..60] + "…" : l;
            if (!string.IsNullOrWhiteSpace(display))
                items.Add(new LauncherItem(display, "", null, null, Symbol: "\uE81E"));
        }
    }

    /// <summary>
    /// &amp; is replaced first so the &amp; inside the entities added for &lt;, &gt; and the quote
    /// is not escaped a second time.
    /// </summary>
    private static string EscHtml(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
