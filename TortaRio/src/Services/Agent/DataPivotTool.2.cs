/*
 * Implements the data_pivot agent tool, which loads a CSV or JSON file into rows of
 * case-insensitive string dictionaries and reshapes them for output. ExecuteAsync runs a fixed
 * pipeline: load, an optional AND-joined filter, an optional group-by with aggregates, an optional
 * sort, an optional top-N cut, then rendering as a markdown table, CSV or JSON. Every stage takes
 * and returns a list of rows, and all cell values stay strings. Numbers are parsed only when
 * needed for filtering, aggregation and sorting.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 데이터 피벗/그룹핑/집계 도구 — CSV/JSON 데이터를 그룹별 집계.
/// 외부 의존성 없이 단순 그룹핑/필터링/정렬/카운트/합계/평균 지원.
/// </summary>
public class DataPivotTool : IAgentTool
{
    public string Name => "data_pivot";
    public string Description =>
        "Group, pivot, and aggregate CSV/JSON data without external dependencies. " +
        "Supports: group_by columns, aggregate functions (sum/avg/count/min/max), " +
        "filter conditions, sorting, and output as table/csv/json.";

    /// <summary>
    /// Only source_path is required; every other stage is skipped when its argument is absent or
    /// blank, and output defaults to a markdown table.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["source_path"] = new() { Type = "string", Description = "Path to CSV or JSON data file." },
            ["group_by"] = new()
            {
                Type = "array",
                Description = "Column names to group by.",
                Items = new() { Type = "string" }
            },
            ["aggregates"] = new()
            {
                Type = "array",
                Description = "Aggregation specs: [{\"column\": \"sales\", \"function\": \"sum\"}, ...]. " +
                              "Functions: sum, avg, count, min, max.",
                Items = new() { Type = "object" }
            },
            ["filter"] = new()
            {
                Type = "string",
                Description = "Optional filter expression: 'column == value' or 'column > 100'. " +
                              "Supports: ==, !=, >, <, >=, <=, contains. Multiple conditions: 'region == Seoul AND year >= 2025'."
            },
            ["sort_by"] = new()
            {
                Type = "string",
                Description = "Column name to sort results by. Prefix with '-' for descending."
            },
            ["top_n"] = new() { Type = "integer", Description = "Limit results to top N rows. Default: all rows." },
            ["output_format"] = new()
            {
                Type = "string",
                Description = "Output format: table (markdown), csv, json. Default: table",
                Enum = ["table", "csv", "json"]
            }
        },
        Required = ["source_path"]
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        // The path is resolved against the work folder and must pass the context's allow check and
        // exist before anything is read; these early failures return before the try block.
        var sourcePath = FileReadTool.ResolvePath(args.GetProperty("source_path").GetString() ?? "", context.WorkFolder);
        if (!context.IsPathAllowed(sourcePath)) return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {sourcePath}"));
        if (!File.Exists(sourcePath)) return Task.FromResult(ToolResult.Fail($"파일 없음: {sourcePath}"));

        // A file whose extension is not .json (compared case-insensitively) is parsed as CSV;
        // exceptions from loading or any later stage are turned into a Fail result by the catch
        // below.
        try
        {
            // 데이터 로드
            var data = Path.GetExtension(sourcePath).ToLowerInvariant() == ".json"
                ? LoadJson(sourcePath)
                : LoadCsv(sourcePath);

            // Only a file that loads no rows fails here; a filter that removes every row instead
            // reaches FormatOutput and prints its no-results text.
            if (data.Count == 0) return Task.FromResult(ToolResult.Fail("데이터가 비어있습니다."));

            // rowCount keeps the loaded size, while data is replaced by the filtered list, so the
            // summary can read, for example, 100 rows, then 40 after the filter, then 5 in the
            // result.
            var rowCount = data.Count;

            // 필터
            if (args.TryGetProperty("filter", out var filterEl))
            {
                var filter = filterEl.GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(filter))
                    data = ApplyFilter(data, filter);
            }

            // 그룹핑 + 집계
            List<Dictionary<string, string>> result;
            // Without a group_by array, the filtered rows pass through unchanged, so sorting and
            // top_n apply to the raw records.
            if (args.TryGetProperty("group_by", out var groupEl) && groupEl.ValueKind == JsonValueKind.Array)
            {
                var groupCols = new List<string>();
                foreach (var g in groupEl.EnumerateArray())
                    groupCols.Add(g.GetString() ?? "");

                var aggSpecs = new List<(string column, string func)>();
                if (args.TryGetProperty("aggregates", out var aggsEl) && aggsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var agg in aggsEl.EnumerateArray())
                    {
                        var col = agg.TryGetProperty("column", out var c) ? c.GetString() ?? "" : "";
                        // An aggregate spec without a function defaults to count, and specs with a
                        // missing or empty column are dropped.
                        var fn = agg.TryGetProperty("function", out var f) ? f.GetString() ?? "count" : "count";
                        if (!string.IsNullOrEmpty(col))
                            aggSpecs.Add((col, fn));
                    }
                }

                result = GroupAndAggregate(data, groupCols, aggSpecs);
            }
            else
            {
                result = data; // 그룹 없이 필터+정렬만
            }

            // 정렬
            if (args.TryGetProperty("sort_by", out var sortEl))
            {
                var sortBy = sortEl.GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(sortBy))
                    result = ApplySort(result, sortBy);
            }

            // Top N
            if (args.TryGetProperty("top_n", out var topEl) && topEl.TryGetInt32(out var topN) && topN > 0)
                result = result.Take(topN).ToList();

            // Format names other than json or csv, matched case-sensitively in FormatOutput, fall
            // back to table output.
            var format = args.TryGetProperty("output_format", out var fmtEl) ? fmtEl.GetString() ?? "table" : "table";
            var output = FormatOutput(result, format);

            return Task.FromResult(ToolResult.Ok(
                $"📊 데이터 피벗 완료: {rowCount}행 → 필터 후 {data.Count}행 → 결과 {result.Count}행\n\n{output}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"데이터 피벗 실패: {ex.Message}"));
        }
    }

    private static List<Dictionary<string, string>> LoadCsv(string path)
    {
        // A file with only a header line yields no rows. Fields map to headers by position up to
        // the shorter list, so a short line lacks the trailing keys and extra fields are dropped.
        // Blank lines are skipped, and a repeated header keeps the later field.
        var lines = File.ReadAllLines(path, Encoding.UTF8);
        if (lines.Length < 2) return [];

        var headers = ParseCsvLine(lines[0]);
        var data = new List<Dictionary<string, string>>();
        for (var i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var fields = ParseCsvLine(lines[i]);
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var j = 0; j < headers.Count && j < fields.Count; j++)
                row[headers[j]] = fields[j];
            data.Add(row);
        }
        return data;
    }

    /// <summary>
    /// Splits one line on commas outside double quotes. Quote characters toggle the quoted state
    /// and are not kept, a doubled quote inside quotes becomes one literal quote, and each field is
    /// trimmed. Example: a, "b,c" ,"""" gives a, then b,c, then a single quote character.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; continue; }
                inQuotes = !inQuotes; continue;
            }
            if (ch == ',' && !inQuotes) { fields.Add(current.ToString().Trim()); current.Clear(); continue; }
            current.Append(ch);
        }
        // The last field has no trailing comma, so it is added after the loop; an empty line still
        // yields one empty field.
        fields.Add(current.ToString().Trim());
        return fields;
    }

    private static List<Dictionary<string, string>> LoadJson(string path)
    {
        var json = File.ReadAllText(path, Encoding.UTF8);
        using var doc = JsonDocument.Parse(json);

        // 배열이면 직접 사용, 객체면 "data" 프로퍼티 찾기
        JsonElement arr;
        // Rows come from a root array, or from a root object's data property; a root that yields
        // no array gives no rows.
        if (doc.RootElement.ValueKind == JsonValueKind.Array)
            arr = doc.RootElement;
        else if (doc.RootElement.TryGetProperty("data", out var d)) arr = d;
        else arr = doc.RootElement;

        if (arr.ValueKind != JsonValueKind.Array) return [];

        var data = new List<Dictionary<string, string>>();
        foreach (var item in arr.EnumerateArray())
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each array item must be an object to enumerate. String values keep their text, while
            // numbers and nested objects or arrays keep their JSON text.
            foreach (var prop in item.EnumerateObject())
                row[prop.Name] = prop.Value.ToString();
            data.Add(row);
        }
        return data;
    }

    /// <summary>
    /// Conditions are split only on the exact separators " AND " and " and ". Each one narrows the
    /// previous result, so all conditions must hold. A condition that does not match the pattern is
    /// ignored rather than rejecting rows.
    /// </summary>
    private static List<Dictionary<string, string>> ApplyFilter(List<Dictionary<string, string>> data, string filter)
    {
        // 다중 조건 분리 (AND)
        var conditions = filter.Split(new[] { " AND ", " and " }, StringSplitOptions.TrimEntries);
        var result = data;

        foreach (var cond in conditions)
        {
            // The operator alternation lists >= and <= before > and <, so year >= 2025 parses as
            // >= with value 2025. The column must be word characters, so in unit price > 5 only
            // price is taken as the column.
            var match = System.Text.RegularExpressions.Regex.Match(
                cond, @"(\w+)\s*(==|!=|>=|<=|>|<|contains)\s*(.+)");
            if (!match.Success) continue;

            var col = match.Groups[1].Value;
            var op = match.Groups[2].Value;
            // Surrounding single or double quotes are stripped from the value, so region ==
            // 'Seoul' compares against Seoul.
            var val = match.Groups[3].Value.Trim().Trim('\'', '"');

            result = result.Where(row =>
            {
                // Rows lacking the column fail every condition. Ordering operators need both sides
                // to parse as doubles, so a non-numeric cell is excluded. Equality and contains
                // ignore case.
                if (!row.TryGetValue(col, out var cellVal)) return false;
                return op switch
                {
                    "==" => cellVal.Equals(val, StringComparison.OrdinalIgnoreCase),
                    "!=" => !cellVal.Equals(val, StringComparison.OrdinalIgnoreCase),
                    "contains" => cellVal.Contains(val, StringComparison.OrdinalIgnoreCase),
                    ">" => double.TryParse(cellVal, out var a) && double.TryParse(val, out var b) && a > b,
                    "<" => double.TryParse(cellVal, out var a2) && double.TryParse(val, out var b2) && a2 < b2,
                    ">=" => double.TryParse(cellVal, out var a3) && double.TryParse(val, out var b3) && a3 >= b3,
                    "<=" => double.TryParse(cellVal, out var a4) && double.TryParse(val, out var b4) && a4 <= b4,
                    _ => true,
                };
            }).ToList();
        }
        return result;
    }

    private static List<Dictionary<string, string>> GroupAndAggregate(
        List<Dictionary<string, string>> data, List<string> groupCols, List<(string column, string func)> aggregates)
    {
        // The group key joins each group column's value with a trailing '|', so region Seoul and
        // year 2025 give Seoul|2025|. A missing column and an empty value produce the same key.
        // GroupBy keeps groups in the order their first rows appear.
        var groups = data.GroupBy(row =>
        {
            var key = new StringBuilder();
            foreach (var col in groupCols)
            {
                row.TryGetValue(col, out var val);
                key.Append(val ?? "").Append('|');
            }
            return key.ToString();
        });

        var result = new List<Dictionary<string, string>>();
        foreach (var group in groups)
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Group column values are copied from the group's first row.
            var first = group.First();

            // 그룹 컬럼 값 포함
            foreach (var col in groupCols)
                row[col] = first.TryGetValue(col, out var val) ? val : "";

            // 집계 계산
            foreach (var (aggCol, aggFunc) in aggregates)
            {
                // Only cells that parse as doubles in the current culture feed sum, avg, min and
                // max, so blanks and text are skipped.
                var values = group
                    .Select(r => r.TryGetValue(aggCol, out var v) ? v : "")
                    .Where(v => double.TryParse(v, out _))
                    .Select(v => double.Parse(v))
                    .ToList();

                // An empty value list gives 0 for every numeric function. count, and any
                // unrecognized function name, return the number of rows in the group, including
                // rows without a numeric value. Example: sales cells 10, x and 5 give sum 15.00,
                // avg 7.50 and count 3.
                double aggResult = aggFunc.ToLowerInvariant() switch
                {
                    "sum" => values.Sum(),
                    "avg" or "average" => values.Count > 0 ? values.Average() : 0,
                    "min" => values.Count > 0 ? values.Min() : 0,
                    "max" => values.Count > 0 ? values.Max() : 0,
                    "count" => group.Count(),
                    _ => group.Count(),
                };

                // The result column is named from the column and the function as given, e.g.
                // sales_sum. Only the exact lowercase count prints as an integer; COUNT or an
                // unknown function prints with two decimals, like 3.00. A repeated spec overwrites
                // the same column.
                row[$"{aggCol}_{aggFunc}"] = aggFunc == "count"
                    ? ((int)aggResult).ToString()
                    : aggResult.ToString("F2");
            }

            // 집계 없으면 count 추가
            if (aggregates.Count == 0)
                row["count"] = group.Count().ToString();

            result.Add(row);
        }

        return result;
    }

    private static List<Dictionary<string, string>> ApplySort(List<Dictionary<string, string>> data, string sortBy)
    {
        // A leading '-' selects descending order, and TrimStart removes every leading '-' to get
        // the column name.
        var desc = sortBy.StartsWith('-');
        var col = sortBy.TrimStart('-');

        // OrderBy and OrderByDescending are stable, so rows with equal keys keep their earlier
        // order.
        return desc
            ? data.OrderByDescending(r => GetSortKey(r, col), Comparer<object>.Create(CompareSortKeys)).ToList()
            : data.OrderBy(r => GetSortKey(r, col), Comparer<object>.Create(CompareSortKeys)).ToList();
    }

    /// <summary>
    /// Numbers compare numerically and sort before any string. Strings, including the empty key of
    /// a missing cell, use culture-sensitive string.Compare. Descending order reverses this and
    /// puts strings first.
    /// </summary>
    private static int CompareSortKeys(object? a, object? b)
    {
        if (a is double x && b is double y) return x.CompareTo(y);
        if (a is double) return -1;
        if (b is double) return 1;
        return string.Compare(a as string, b as string);
    }

    private static object GetSortKey(Dictionary<string, string> row, string col)
    {
        // Parseable cells become doubles, so 9 sorts before 10 rather than after it as text would.
        if (!row.TryGetValue(col, out var val)) return "";
        if (double.TryParse(val, out var num)) return num;
        return val;
    }

    private static string FormatOutput(List<Dictionary<string, string>> data, string format)
    {
        if (data.Count == 0) return "(결과 없음)";

        // Columns are the union of all rows' keys in first-seen order, because rows may differ in
        // keys; table and CSV output render absent cells empty.
        var columns = data.SelectMany(r => r.Keys).Distinct().ToList();

        return format switch
        {
            "json" => JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
            "csv" => BuildCsvOutput(data, columns),
            _ => BuildTableOutput(data, columns),
        };
    }

    /// <summary>
    /// Writes a header row, then a --- separator per column, then one line per row in the given
    /// column order.
    /// </summary>
    private static string BuildTableOutput(List<Dictionary<string, string>> data, List<string> columns)
    {
        var sb = new StringBuilder();
        sb.AppendLine("| " + string.Join(" | ", columns) + " |");
        sb.AppendLine("| " + string.Join(" | ", columns.Select(_ => "---")) + " |");

        foreach (var row in data)
        {
            var cells = columns.Select(c => row.TryGetValue(c, out var v) ? v : "");
            sb.AppendLine("| " + string.Join(" | ", cells) + " |");
        }
        return sb.ToString();
    }

    private static string BuildCsvOutput(List<Dictionary<string, string>> data, List<string> columns)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", columns));
        foreach (var row in data)
        {
            // Header names are written unquoted, while every cell is wrapped in double quotes with
            // inner quotes doubled, so say "hi" becomes "say ""hi"""; a missing cell becomes an
            // empty quoted field.
            var cells = columns.Select(c => row.TryGetValue(c, out var v) ? $"\"{v.Replace("\"", "\"\"")}\"" : "\"\"");
            sb.AppendLine(string.Join(",", cells));
        }
        return sb.ToString();
    }
}
