/*
 * Turns clipboard text into launcher items for viewing and slicing comma- or tab-separated data.
 * GetItemsAsync reads the clipboard, checks that the first non-blank line contains a comma or tab,
 * and parses the text into rows of cells with ParseCsv. It then picks a builder from the first
 * query word: overview, one column, one row, per-column numeric stats, header list or TSV
 * conversion. Copyable items carry a ("copy", text) tuple as their data, which ExecuteAsync
 * matches to write that text back to the clipboard. The clipboard is read again on every query,
 * and row 0 is always treated as the header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// csv 프리픽스 핸들러 — 클립보드 CSV 뷰어·파서.
///
/// 사용법:
///   csv              → 클립보드 CSV 미리보기 (행×열 수, 헤더)
///   csv col 2        → 2번째 컬럼 추출
///   csv row 3        → 3번째 행 확인
///   csv stats        → 컬럼별 숫자 통계 (합계/평균/최소/최대)
///   csv header       → 헤더 목록
///   csv tsv          → TSV 변환
/// </summary>
public class CsvHandler : IActionHandler
{
    public string Prefix => "csv";

    public PluginMetadata Metadata => new(
        Id:          "CSV",
        Name:        "CSV",
        Description: "CSV 뷰어·파서 — 컬럼 추출 · 통계 · 형식 변환",
        Version:     "1.0",
        Author:      "Example Team");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q       = query.Trim();
        var results = new List<LauncherItem>();

        var clip    = GetClipboard();
        // Only the first non-blank line is checked, so text with a comma there counts as CSV even
        // if later lines do not.
        var hasCsv  = !string.IsNullOrWhiteSpace(clip) && LooksCsv(clip);

        // With an empty query, the handler shows the overview when CSV is present, or usage hints
        // otherwise.
        if (string.IsNullOrWhiteSpace(q))
        {
            if (hasCsv)
                results.AddRange(BuildOverviewItems(clip));
            else
            {
                results.Add(new LauncherItem("CSV 뷰어", "CSV를 클립보드에 복사 후 'csv' 입력", null, null, null, Symbol: "\uE8A5"));
                results.Add(new LauncherItem("csv col 2", "2번째 컬럼 추출", null, null, null, Symbol: "\uE8A5"));
                results.Add(new LauncherItem("csv stats", "숫자 컬럼 통계", null, null, null, Symbol: "\uE8A5"));
                results.Add(new LauncherItem("csv tsv", "CSV → TSV 변환", null, null, null, Symbol: "\uE8A5"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // Only the first word picks the command, and unknown words fall through to the overview in
        // the default branch.
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var cmd   = parts[0].ToLowerInvariant();

        if (!hasCsv)
        {
            results.Add(new LauncherItem("클립보드에 CSV 없음", "CSV 형식 데이터를 클립보드에 복사 후 시도하세요", null, null, null, Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        var rows = ParseCsv(clip);
        if (rows.Count == 0)
        {
            results.Add(new LauncherItem("파싱 실패", "유효한 CSV가 아닙니다", null, null, null, Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        switch (cmd)
        {
            case "col" or "column":
            {
                // Positions typed by the user are 1-based, so "col 2" becomes index 1. A missing
                // or non-numeric argument gives 0, and out-of-range values such as "col 0" (index
                // -1) are clamped later in ExtractColumn.
                var colIdx = parts.Length > 1 && int.TryParse(parts[1], out var ci) ? ci - 1 : 0;
                results.AddRange(ExtractColumn(rows, colIdx));
                break;
            }
            case "row":
            {
                // ExtractRow indexes all rows including the header, so "row 1" shows the header
                // and "row 2" the first data row.
                var rowIdx = parts.Length > 1 && int.TryParse(parts[1], out var ri) ? ri - 1 : 0;
                results.AddRange(ExtractRow(rows, rowIdx));
                break;
            }
            case "stats" or "stat":
                results.AddRange(BuildStatsItems(rows));
                break;
            case "header" or "head":
            {
                if (rows.Count > 0)
                {
                    var header = rows[0];
                    var text   = string.Join(", ", header);
                    results.Add(new LauncherItem(
                        $"헤더  {header.Count}개 컬럼",
                        text,
                        null,
                        new ValueTuple<string, string>("copy", text), null, Symbol: "\uE8A5"));
                    for (int i = 0; i < header.Count; i++)
                    {
                        results.Add(new LauncherItem(
                            $"[{i+1}] {header[i]}",
                            $"컬럼 {i+1}",
                            null,
                            new ValueTuple<string, string>("copy", header[i]), null, Symbol: "\uE8A5"));
                    }
                }
                break;
            }
            case "tsv":
            {
                var tsv = ConvertToTsv(rows);
                results.Add(new LauncherItem(
                    $"TSV 변환  {rows.Count}행",
                    $"탭 구분자  · Enter 복사",
                    null,
                    new ValueTuple<string, string>("copy", tsv), null, Symbol: "\uE8A5"));
                break;
            }
            default:
                results.AddRange(BuildOverviewItems(clip));
                break;
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(results);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Positional pattern on a two-string tuple whose first item is "copy". Items with null
        // data, such as hints and errors, do nothing when executed.
        if (item.Data is ("copy", string text))
        {
            try
            {
                // WPF clipboard calls must run on the UI thread, hence Dispatcher.Invoke. A
                // failure such as a locked clipboard is caught and reported as a notification.
                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
                NotificationService.Notify("CSV", "클립보드에 복사했습니다.");
            }
            catch { NotificationService.Notify("CSV", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }

    // ─── 출력 빌드 ────────────────────────────────────────────────────────────

    private static IEnumerable<LauncherItem> BuildOverviewItems(string csv)
    {
        var rows = ParseCsv(csv);
        if (rows.Count == 0)
        {
            yield return new LauncherItem("파싱 실패", "유효한 CSV 데이터가 아닙니다", null, null, null, Symbol: "\uE783");
            yield break;
        }

        var headerRow = rows[0];
        // The header is not counted, so a single-line clipboard reports 0 data rows.
        var dataRows  = rows.Count > 1 ? rows.Count - 1 : 0;
        var colCount  = headerRow.Count;

        // The subtitle lists at most five header names and adds an ellipsis beyond that. Copying
        // this item returns the original clipboard text unchanged.
        yield return new LauncherItem(
            $"CSV  {dataRows}행 × {colCount}열",
            $"헤더: {string.Join(", ", headerRow.Take(5))}{(colCount > 5 ? " …" : "")}",
            null,
            new ValueTuple<string, string>("copy", csv), null, Symbol: "\uE8A5");

        yield return new LauncherItem("컬럼 수", $"{colCount}개", null, null, null, Symbol: "\uE8A5");
        yield return new LauncherItem("데이터 행수", $"{dataRows}행", null, null, null, Symbol: "\uE8A5");
        // Only the first 8 names are displayed, but the copied text joins every header cell with
        // commas.
        yield return new LauncherItem("헤더", string.Join(" | ", headerRow.Take(8)), null,
            new ValueTuple<string, string>("copy", string.Join(",", headerRow)), null, Symbol: "\uE8A5");

        if (rows.Count > 1)
        {
            var first = rows[1];
            yield return new LauncherItem("첫 번째 행", string.Join(" | ", first.Take(6)), null,
                new ValueTuple<string, string>("copy", string.Join(",", first)), null, Symbol: "\uE8A5");
        }
    }

    private static IEnumerable<LauncherItem> ExtractColumn(List<List<string>> rows, int colIdx)
    {
        if (rows.Count == 0) { yield return new LauncherItem("데이터 없음", "", null, null, null, Symbol: "\uE783"); yield break; }
        // The widest row sets the upper bound. For example, if the widest row has 4 cells, maxCols
        // is 3, and "col 9" (index 8) is clamped to index 3, the fourth column.
        var maxCols = rows.Max(r => r.Count) - 1;
        colIdx = Math.Clamp(colIdx, 0, maxCols);

        // The header can be shorter than other rows, so a positional name is used when it has no
        // cell at this index.
        var header = rows[0].Count > colIdx ? rows[0][colIdx] : $"컬럼{colIdx+1}";
        // The header is skipped, and rows too short to reach the column are left out, so the value
        // count can be lower than the data row count.
        var values = rows.Skip(1).Where(r => r.Count > colIdx).Select(r => r[colIdx]).ToList();

        var colText = string.Join("\n", values);
        yield return new LauncherItem($"[{colIdx+1}] {header}  ({values.Count}개 값)", "전체 복사: Enter", null,
            new ValueTuple<string, string>("copy", colText), null, Symbol: "\uE8A5");

        // Only the first 15 values are listed individually, while the summary item above copies
        // all of them joined by newlines.
        foreach (var v in values.Take(15))
            yield return new LauncherItem(v, $"컬럼: {header}", null,
                new ValueTuple<string, string>("copy", v), null, Symbol: "\uE8A5");
    }

    private static IEnumerable<LauncherItem> ExtractRow(List<List<string>> rows, int rowIdx)
    {
        // Requires at least one row. With an empty list the clamp range would be 0 to -1, which
        // Math.Clamp rejects.
        rowIdx = Math.Clamp(rowIdx, 0, rows.Count - 1);
        var row    = rows[rowIdx];
        var header = rows[0];
        var rowText = string.Join(",", row);
        // The subtitle is cut to 80 characters, but the copy payload keeps the full comma-joined
        // row.
        yield return new LauncherItem($"행 {rowIdx+1}  ({row.Count}개 값)", rowText.Length > 80 ? rowText[..80] + "…" : rowText,
            null, new ValueTuple<string, string>("copy", rowText), null, Symbol: "\uE8A5");

        for (int i = 0; i < row.Count; i++)
        {
            var hdr = header.Count > i ? header[i] : $"컬럼{i+1}";
            yield return new LauncherItem($"[{hdr}]", row[i], null,
                new ValueTuple<string, string>("copy", row[i]), null, Symbol: "\uE8A5");
        }
    }

    private static IEnumerable<LauncherItem> BuildStatsItems(List<List<string>> rows)
    {
        // Statistics need the header plus at least one data row.
        if (rows.Count < 2)
        {
            yield return new LauncherItem("데이터 없음", "헤더 포함 2행 이상 필요", null, null, null, Symbol: "\uE783");
            yield break;
        }

        var header = rows[0];
        var data   = rows.Skip(1).ToList();

        // Columns are taken from the header width, so cells beyond the last header column are
        // never summarised.
        for (int col = 0; col < header.Count; col++)
        {
            var hdr   = header.Count > col ? header[col] : $"컬럼{col+1}";
            // Parsing uses the invariant culture with NumberStyles.Any, so "1,234.5" reads as
            // 1234.5. Non-numeric cells are dropped, not counted as zero.
            var nums  = data
                .Where(r => r.Count > col)
                .Select(r => r[col])
                .Where(v => double.TryParse(v, System.Globalization.NumberStyles.Any,
                             System.Globalization.CultureInfo.InvariantCulture, out _))
                .Select(v => double.Parse(v, System.Globalization.NumberStyles.Any,
                             System.Globalization.CultureInfo.InvariantCulture))
                .ToList();

            // Columns without a single numeric cell produce no item.
            if (nums.Count == 0) continue;

            var sum = nums.Sum();
            var avg = nums.Average();
            var min = nums.Min();
            var max = nums.Max();

            // N2 formats with two decimals and group separators, using the current culture.
            yield return new LauncherItem(
                $"[{hdr}]  합계: {sum:N2}",
                $"평균: {avg:N2}  최소: {min:N2}  최대: {max:N2}  ({nums.Count}개)",
                null,
                new ValueTuple<string, string>("copy", $"{hdr}: sum={sum:N2} avg={avg:N2} min={min:N2} max={max:N2}"), null, Symbol: "\uE8A5");
        }
    }

    private static string ConvertToTsv(List<List<string>> rows)
    {
        var sb = new StringBuilder();
        // Each row becomes one line. TrimEnd drops the newline left after the last AppendLine.
        foreach (var row in rows)
            sb.AppendLine(string.Join("\t", row.Select(EscapeTsv)));
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Tabs inside a cell become spaces so they cannot create extra columns in the TSV output.
    /// </summary>
    private static string EscapeTsv(string v) =>
        v.Replace("\t", " ").Replace("\r", "").Replace("\n", " ");

    // ─── CSV 파서 ────────────────────────────────────────────────────────────

    private static List<List<string>> ParseCsv(string text)
    {
        var rows = new List<List<string>>();
        // This split serves only delimiter detection. The rows themselves come from the
        // StringReader below.
        var lines = text.Split('\n');

        // 구분자 감지: TAB vs COMMA
        var firstLine = lines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? "";
        // Tab is chosen only when the first line has strictly more tabs than commas. "a,b\tc" has
        // one of each, so comma wins the tie.
        var delim     = firstLine.Count(c => c == '\t') > firstLine.Count(c => c == ',') ? '\t' : ',';

        using var reader = new System.IO.StringReader(text);
        string? line;
        // ReadLine splits on \r, \n or \r\n, and each non-blank physical line becomes one row, so
        // a quoted field cannot span lines.
        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            rows.Add(ParseCsvLine(line, delim));
        }

        return rows;
    }

    private static List<string> ParseCsvLine(string line, char delim)
    {
        var cols    = new List<string>();
        var current = new StringBuilder();
        bool inQuote = false;

        // Quotes toggle a quoted state instead of being kept. For example, ab"c,d"e yields the
        // single cell abc,de, because the comma falls inside the quotes.
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuote)
            {
                if (c == '"')
                {
                    // A doubled quote inside quotes is an escaped literal: "a""b" becomes a"b, and
                    // i++ skips the second quote.
                    if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                    else inQuote = false;
                }
                else current.Append(c);
            }
            else if (c == '"') { inQuote = true; }
            else if (c == delim) { cols.Add(current.ToString()); current.Clear(); }
            else current.Append(c);
        }
        // The final field is added after the loop, so "a,b," yields three cells with the last one
        // empty. An unclosed quote simply runs to the end of the line.
        cols.Add(current.ToString());
        return cols;
    }

    private static bool LooksCsv(string text)
    {
        var firstLine = text.Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? "";
        return firstLine.Contains(',') || firstLine.Contains('\t');
    }

    private static string GetClipboard()
    {
        try
        {
            // Dispatcher.Invoke returns the lambda's result. Non-text clipboard content and any
            // exception both yield an empty string, which GetItemsAsync treats as no CSV.
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
                System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : "");
        }
        catch { return ""; }
    }
}
