/*
 * Reads a CSV or JSON file into a list of rows, each row a case-insensitive map from column name
 * to string value, and then passes it through a fixed pipeline: filter, optional
 * group-and-aggregate, sort, top-N cut and formatting. Every stage takes and returns the same
 * row-list shape. Any stage can be skipped by leaving out its argument, and the next stage works
 * on whatever the previous one produced. Values stay as strings throughout and are parsed with
 * double.TryParse only where a comparison, aggregate or sort needs a number. Exceptions raised
 * while loading or processing become a failed result instead of propagating.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>
/// 데이터 피벗 도구 — CSV/JSON 파일의 그룹핑, 집계, 피벗 연산.
/// 외부 의존성 없이 C#으로 구현.
/// </summary>
public class DataPivotTool : IAgentTool
{
    public string Name => "data_pivot";
    public string Description =>
        "Group, pivot, and aggregate CSV/JSON data without external dependencies. " +
        "Supports: group_by columns, aggregate functions (sum/avg/count/min/max), filter conditions, sorting, and output as table/csv/json.";

    /// <summary>
    /// Only source_path is required; each other property switches on one pipeline stage in
    /// ExecuteAsync and is ignored when absent.
    /// </summary>
    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["source_path"] = new() { Type = "string", Description = "Path to CSV or JSON data file." },
            ["group_by"] = new() { Type = "array", Description = "Column names to group by.", Items = new() { Type = "string" } },
            ["aggregates"] = new()
            {
                Type = "array",
                Description = "Aggregation specs: [{\"column\": \"sales\", \"function\": \"sum\"}, ...]. Functions: sum, avg, count, min, max.",
                Items = new() { Type = "object" }
            },
            ["filter"] = new()
            {
                Type = "string",
                Description = "Optional filter expression: 'column == value' or 'column > 100'. Supports: ==, !=, >, <, >=, <=, contains. Multiple conditions: 'region == Seoul AND year >= 2025'."
            },
            ["sort_by"] = new() { Type = "string", Description = "Column name to sort results by. Prefix with '-' for descending." },
            ["top_n"] = new() { Type = "integer", Description = "Limit results to top N rows. Default: all rows." },
            ["output_format"] = new()
            {
                Type = "string",
                Description = "Output format: table (markdown), csv, json. Default: table",
                Enum = new() { "table", "csv", "json" }
            }
        },
        Required = new() { "source_path" }
    };

    /// <summary>
    /// Runs synchronously and returns already-completed tasks; the cancellation token is not
    /// consulted.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        var sourcePath = args.GetProperty("source_path").GetString() ?? "";
        // The path is resolved against the work folder before the access check, so the check
        // applies to the final path that will be opened.
        var path = FileReadTool.ResolvePath(sourcePath, context.WorkFolder);

        if (!context.IsPathAllowed(path))
            return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {path}"));
        if (!File.Exists(path))
            return Task.FromResult(ToolResult.Fail($"파일 없음: {path}"));

        try
        {
            // Only a .json extension selects the JSON loader; every other extension, including
            // none, is read as CSV.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            List<Dictionary<string, string>> data;

            if (ext == ".json")
                data = LoadJson(path);
            else
                data = LoadCsv(path);

            // An empty load, such as a CSV with only a header line or JSON without an array, fails
            // here before any stage runs.
            if (data.Count == 0) return Task.FromResult(ToolResult.Fail("데이터가 비어있습니다."));

            // Captured before filtering because data is reassigned by the filter and feeds the
            // summary's second count.
            var totalRows = data.Count;

            // 필터링
            if (args.TryGetProperty("filter", out var filterEl))
            {
                var filter = filterEl.GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(filter))
                    data = ApplyFilter(data, filter);
            }

            // result starts as the filtered rows so that sorting and top_n still apply when no
            // grouping is requested.
            var result = data;

            // 그룹핑 + 집계
            if (args.TryGetProperty("group_by", out var groupEl) && groupEl.ValueKind == JsonValueKind.Array)
            {
                // With an empty group_by array every row gets the same key, so the whole filtered
                // set collapses into a single aggregate row.
                var groupCols = new List<string>();
                foreach (var g in groupEl.EnumerateArray())
                    groupCols.Add(g.GetString() ?? "");

                var aggregates = new List<(string Column, string Func)>();
                if (args.TryGetProperty("aggregates", out var aggEl) && aggEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var agg in aggEl.EnumerateArray())
                    {
                        // Specs without a column name are dropped; a missing function defaults to
                        // count.
                        var col = agg.TryGetProperty("column", out var c) ? c.GetString() ?? "" : "";
                        var func = agg.TryGetProperty("function", out var f) ? f.GetString() ?? "count" : "count";
                        if (!string.IsNullOrEmpty(col))
                            aggregates.Add((col, func));
                    }
                }

                result = GroupAndAggregate(data, groupCols, aggregates);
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

            // 출력 포맷
            var format = args.TryGetProperty("output_format", out var fmtEl) ? fmtEl.GetString() ?? "table" : "table";
            // Any format other than json or csv, including an unknown name, falls back to the
            // markdown table.
            var output = FormatOutput(result, format);

            // Reports rows loaded, rows after filtering and rows returned. For example, 500
            // loaded, 120 kept by the filter, grouped into 8 and cut to 5 by top_n reads 500행 → 필터
            // 후 120행 → 결과 5행.
            return Task.FromResult(ToolResult.Ok($"📊 데이터 피벗 완료: {totalRows}행 → 필터 후 {data.Count}행 → 결과 {result.Count}행\n\n{output}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"데이터 피벗 실패: {ex.Message}"));
        }
    }

    /// <summary>
    /// The first line supplies the headers, and each later non-blank line becomes a row keyed by
    /// header position. A line with fewer fields than headers lacks the trailing columns. Fields
    /// past the last header are dropped.
    /// </summary>
    private static List<Dictionary<string, string>> LoadCsv(string path)
    {
        var lines = File.ReadAllLines(path, Encoding.UTF8);
        if (lines.Length < 2) return new();

        var headers = ParseCsvLine(lines[0]);
        var result = new List<Dictionary<string, string>>();

        for (int i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var values = ParseCsvLine(lines[i]);
            // Case-insensitive keys let filter, group_by and sort_by names match columns
            // regardless of letter case.
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int j = 0; j < headers.Count && j < values.Count; j++)
                row[headers[j]] = values[j];
            result.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Splits on commas that fall outside double quotes, so "a,b" stays one field. A quote
    /// character toggles the quoted state, a doubled quote inside quotes gives one quote, and every
    /// field is trimmed of surrounding whitespace.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; continue; }
                inQuotes = !inQuotes;
                continue;
            }
            if (c == ',' && !inQuotes)
            {
                fields.Add(current.ToString().Trim());
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        // The last field has no trailing comma, so it is added after the loop; this also means an
        // empty line yields one empty field.
        fields.Add(current.ToString().Trim());
        return fields;
    }

    /// <summary>
    /// Accepts either a top-level array or an object whose data property holds the array. Each
    /// element's properties become cells through JsonElement.ToString, so strings give their value,
    /// numbers keep their JSON text, and nested objects or arrays become raw JSON.
    /// </summary>
    private static List<Dictionary<string, string>> LoadJson(string path)
    {
        var json = File.ReadAllText(path, Encoding.UTF8);
        using var doc = JsonDocument.Parse(json);
        var result = new List<Dictionary<string, string>>();

        var root = doc.RootElement;
        JsonElement arr;
        if (root.ValueKind == JsonValueKind.Array)
            arr = root;
        else if (root.TryGetProperty("data", out arr))
        { }
        else
            arr = root;

        // Reached with a non-array when the root is a scalar, or an object lacking an array-valued
        // data property; both yield no rows.
        if (arr.ValueKind != JsonValueKind.Array) return result;

        foreach (var item in arr.EnumerateArray())
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in item.EnumerateObject())
                row[prop.Name] = prop.Value.ToString();
            result.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Conditions are combined with AND only: each one narrows the list left by the previous one.
    /// Equality and contains compare text case-insensitively. The four ordering operators keep a
    /// row only when both the cell and the value parse as numbers. A row without the named column
    /// never passes, and a condition that does not match the pattern is skipped.
    /// </summary>
    private static List<Dictionary<string, string>> ApplyFilter(List<Dictionary<string, string>> data, string filter)
    {
        // " AND " 구분자로 복수 조건 분리
        var conditions = filter.Split(new[] { " AND ", " and " }, StringSplitOptions.TrimEntries);
        var result = data;

        foreach (var cond in conditions)
        {
            // The alternation tries >= and <= before > and <, so year >= 2025 reads as operator >=
            // with value 2025 rather than operator > with value = 2025.
            var match = Regex.Match(cond, @"(\w+)\s*(==|!=|>=|<=|>|<|contains)\s*(.+)");
            if (!match.Success) continue;

            var col = match.Groups[1].Value;
            var op = match.Groups[2].Value;
            // Surrounding quotes are removed, so region == 'Seoul' and region == Seoul filter the
            // same way.
            var val = match.Groups[3].Value.Trim().Trim('\'', '"');

            result = result.Where(row =>
            {
                if (!row.TryGetValue(col, out var cellVal)) return false;

                return op switch
                {
                    "==" => cellVal.Equals(val, StringComparison.OrdinalIgnoreCase),
                    "!=" => !cellVal.Equals(val, StringComparison.OrdinalIgnoreCase),
                    "contains" => cellVal.Contains(val, StringComparison.OrdinalIgnoreCase),
                    ">" => double.TryParse(cellVal, out var dv) && double.TryParse(val, out var dt) && dv > dt,
                    "<" => double.TryParse(cellVal, out var dv2) && double.TryParse(val, out var dt2) && dv2 < dt2,
                    ">=" => double.TryParse(cellVal, out var dv3) && double.TryParse(val, out var dt3) && dv3 >= dt3,
                    "<=" => double.TryParse(cellVal, out var dv4) && double.TryParse(val, out var dt4) && dv4 <= dt4,
                    _ => true
                };
            }).ToList();
        }

        return result;
    }

    /// <summary>
    /// Rows are grouped by a key that joins their group column values, each followed by '|', with a
    /// missing column counted as empty; for example, region Seoul and year 2025 give Seoul|2025|.
    /// Each output row holds the group columns plus one column per aggregate, named
    /// column_function, or a single count column when no aggregates are given.
    /// </summary>
    private static List<Dictionary<string, string>> GroupAndAggregate(
        List<Dictionary<string, string>> data,
        List<string> groupCols,
        List<(string Column, string Func)> aggregates)
    {
        // 그룹 키 생성
        var groups = data.GroupBy(row =>
        {
            var key = new StringBuilder();
            foreach (var gc in groupCols)
            {
                row.TryGetValue(gc, out var v);
                key.Append(v ?? "").Append('|');
            }
            return key.ToString();
        });

        var result = new List<Dictionary<string, string>>();

        foreach (var grp in groups)
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // 그룹 키 복사
            foreach (var gc in groupCols)
                row[gc] = grp.First().TryGetValue(gc, out var v) ? v : "";

            // 집계 수행
            foreach (var (aggCol, aggFunc) in aggregates)
            {
                // Only cells that parse as numbers feed sum, avg, min and max, and an empty list
                // gives 0. count ignores this list and counts every row in the group. For example,
                // cells 10, x and 30 give sum 40.00 and avg 20.00 but count 3.
                var values = grp.Select(r => r.TryGetValue(aggCol, out var v) ? v : "")
                                .Where(v => double.TryParse(v, out _))
                                .Select(v => double.Parse(v))
                                .ToList();

                // Function names match case-insensitively, average is accepted as avg, and an
                // unrecognized name is treated as count.
                double aggResult = aggFunc.ToLowerInvariant() switch
                {
                    "sum" => values.Sum(),
                    "avg" or "average" => values.Count > 0 ? values.Average() : 0,
                    "min" => values.Count > 0 ? values.Min() : 0,
                    "max" => values.Count > 0 ? values.Max() : 0,
                    "count" => grp.Count(),
                    _ => grp.Count()
                };

                // The column name keeps the function text exactly as given, so Sum produces
                // sales_Sum.
                var resultKey = $"{aggCol}_{aggFunc}";
                // Only the exact lowercase count prints as an integer; every other result is
                // formatted with two decimals, so Count gives 3.00.
                row[resultKey] = aggFunc == "count" ? ((int)aggResult).ToString() : aggResult.ToString("F2");
            }

            // 집계 없으면 그룹 행수
            if (aggregates.Count == 0)
                row["count"] = grp.Count().ToString();

            result.Add(row);
        }

        return result;
    }

    /// <summary>
    /// A leading '-' selects descending order and is stripped from the column name. Any result
    /// column can be used, including generated names such as sales_sum.
    /// </summary>
    private static List<Dictionary<string, string>> ApplySort(List<Dictionary<string, string>> data, string sortBy)
    {
        bool descending = sortBy.StartsWith('-');
        var col = sortBy.TrimStart('-');

        return descending
            ? data.OrderByDescending(r => GetSortKey(r, col), SortKeyComparer).ToList()
            : data.OrderBy(r => GetSortKey(r, col), SortKeyComparer).ToList();
    }

    // Numbers order before text; numbers compare as doubles and text compares as strings.
    private static readonly IComparer<object> SortKeyComparer = Comparer<object>.Create((a, b) =>
    {
        if (a is double da && b is double db) return da.CompareTo(db);
        if (a is double) return -1;
        if (b is double) return 1;
        return string.Compare((string)a, (string)b);
    });

    /// <summary>
    /// Numeric cells sort as doubles, so 9 comes before 10. Other cells sort as their text, and a
    /// missing column sorts as the empty string.
    /// </summary>
    private static object GetSortKey(Dictionary<string, string> row, string col)
    {
        if (!row.TryGetValue(col, out var val)) return "";
        if (double.TryParse(val, out var num)) return num;
        return val;
    }

    /// <summary>
    /// Headers are the union of keys across all rows in first-seen order, so a row lacking a column
    /// gets an empty cell in the csv and table outputs.
    /// </summary>
    private static string FormatOutput(List<Dictionary<string, string>> data, string format)
    {
        if (data.Count == 0) return "(결과 없음)";

        var headers = data.SelectMany(r => r.Keys).Distinct().ToList();

        switch (format)
        {
            case "json":
                return JsonSerializer.Serialize(data, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });

            case "csv":
                var csv = new StringBuilder();
                csv.AppendLine(string.Join(",", headers));
                foreach (var row in data)
                    csv.AppendLine(string.Join(",", headers.Select(h => row.TryGetValue(h, out var v) ? $"\"{v.Replace("\"", "\"\"")}\"" : "\"\"")));
                return csv.ToString();

            default: // table
                var table = new StringBuilder();
                table.AppendLine("| " + string.Join(" | ", headers) + " |");
                // The dashed row is what makes markdown render the first line as the table header.
                table.AppendLine("| " + string.Join(" | ", headers.Select(_ => "---")) + " |");
                foreach (var row in data)
                    table.AppendLine("| " + string.Join(" | ", headers.Select(h => row.TryGetValue(h, out var v) ? v : "")) + " |");
                return table.ToString();
        }
    }
}
