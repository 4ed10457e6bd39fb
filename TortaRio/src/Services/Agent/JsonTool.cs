/*
 * Performs one JSON operation per call, selected by the action argument: validate, format, query
 * by dot-path, list top-level keys, or convert a flat array of objects to CSV. Each operation
 * parses the input on its own with JsonDocument and disposes it before returning. Only Validate
 * reports invalid JSON as a normal result; in the other operations a parse error escapes to
 * ExecuteAsync's catch and becomes a failed result. Outputs are capped in length, at 8,000
 * characters for format and CSV and 5,000 for query, so large inputs return a truncated tail
 * marker instead.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// JSON 처리 도구 — 검증, 포맷, JSONPath 쿼리, 구조 분석.
/// </summary>
public class JsonTool : IAgentTool
{
    public string Name => "json_tool";
    public string Description =>
        "JSON processing tool. Actions: " +
        "'validate' — check if text is valid JSON and report errors; " +
        "'format' — pretty-print or minify JSON; " +
        "'query' — extract value by dot-path (e.g. 'data.users[0].name'); " +
        "'keys' — list top-level keys; " +
        "'convert' — convert between JSON/CSV (flat arrays only).";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["action"] = new() { Type = "string", Description = "Action to perform", Enum = ["validate", "format", "query", "keys", "convert"] },
            ["json"] = new() { Type = "string", Description = "JSON text to process" },
            ["path"] = new() { Type = "string", Description = "Dot-path for query action (e.g. 'data.items[0].name')" },
            ["minify"] = new() { Type = "string", Description = "For format action: 'true' to minify, 'false' to pretty-print (default)" },
            ["target_format"] = new() { Type = "string", Description = "For convert action: target format", Enum = ["csv"] },
        },
        Required = ["action", "json"],
    };

    /// <summary>
    /// The work is synchronous; results are wrapped with Task.FromResult to satisfy the async tool
    /// interface.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var action = args.GetProperty("action").GetString() ?? "";
        var json = args.GetProperty("json").GetString() ?? "";

        try
        {
            return Task.FromResult(action switch
            {
                "validate" => Validate(json),
                "format" => Format(json, args.TryGetProperty("minify", out var m) && m.GetString() == "true"),
                "query" => Query(json, args.TryGetProperty("path", out var p) ? p.GetString() ?? "" : ""),
                "keys" => Keys(json),
                "convert" => Convert(json, args.TryGetProperty("target_format", out var tf) ? tf.GetString() ?? "csv" : "csv"),
                _ => ToolResult.Fail($"Unknown action: {action}"),
            });
        }
        catch (Exception ex)
        {
            // Catches parse and other errors from Format, Query, Keys and Convert, and reports
            // them as a failure with the exception message.
            return Task.FromResult(ToolResult.Fail($"JSON 처리 오류: {ex.Message}"));
        }
    }

    /// <summary>
    /// Invalid JSON still yields ToolResult.Ok, because reporting validity is the answer this
    /// action exists to give.
    /// </summary>
    private static ToolResult Validate(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // For example, "[1,2,3]" gives "Array (3 items)", "{"a":1}" gives "Object (1 keys)",
            // and "42" gives "Number".
            var type = root.ValueKind switch
            {
                JsonValueKind.Object => $"Object ({root.EnumerateObject().Count()} keys)",
                JsonValueKind.Array => $"Array ({root.GetArrayLength()} items)",
                _ => root.ValueKind.ToString(),
            };
            return ToolResult.Ok($"✓ Valid JSON — {type}");
        }
        catch (JsonException ex)
        {
            return ToolResult.Ok($"✗ Invalid JSON — {ex.Message}");
        }
    }

    private static ToolResult Format(string json, bool minify)
    {
        using var doc = JsonDocument.Parse(json);
        var opts = new JsonSerializerOptions { WriteIndented = !minify };
        var result = JsonSerializer.Serialize(doc.RootElement, opts);
        // Cut at 8,000 characters, which can end mid-token, so truncated output is no longer valid
        // JSON.
        if (result.Length > 8000)
            result = result[..8000] + "\n... (truncated)";
        return ToolResult.Ok(result);
    }

    private static ToolResult Query(string json, string path)
    {
        if (string.IsNullOrEmpty(path)) return ToolResult.Fail("path parameter is required for query action");

        using var doc = JsonDocument.Parse(json);
        var current = doc.RootElement;
        // "data.users[0].name" becomes the segments data, users, [0], name, which are walked from
        // the root one at a time.
        var segments = ParsePath(path);

        foreach (var seg in segments)
        {
            if (seg.IsIndex)
            {
                // An index step requires the current node to be an array and the index to be below
                // its length; otherwise the walk stops with a failure.
                if (current.ValueKind != JsonValueKind.Array || seg.Index >= current.GetArrayLength())
                    return ToolResult.Fail($"Array index [{seg.Index}] out of range");
                current = current[seg.Index];
            }
            else
            {
                if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(seg.Key, out var child))
                    return ToolResult.Fail($"Key '{seg.Key}' not found");
                current = child;
            }
        }

        // Strings come back unquoted, numbers as their raw source text, and objects and arrays
        // re-serialized with indentation.
        var value = current.ValueKind switch
        {
            JsonValueKind.String => current.GetString() ?? "",
            JsonValueKind.Number => current.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => "null",
            _ => JsonSerializer.Serialize(current, new JsonSerializerOptions { WriteIndented = true }),
        };

        if (value.Length > 5000) value = value[..5000] + "\n... (truncated)";
        return ToolResult.Ok(value);
    }

    private static ToolResult Keys(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            return ToolResult.Fail("Root element is not an object");

        // Each line shows the key and a type label; arrays include their length, e.g. "  tags:
        // array[3]", and both JSON booleans map to "boolean".
        var keys = doc.RootElement.EnumerateObject()
            .Select(p =>
            {
                var vt = p.Value.ValueKind switch
                {
                    JsonValueKind.Object => "object",
                    JsonValueKind.Array => $"array[{p.Value.GetArrayLength()}]",
                    JsonValueKind.String => "string",
                    JsonValueKind.Number => "number",
                    JsonValueKind.True or JsonValueKind.False => "boolean",
                    _ => "null",
                };
                return $"  {p.Name}: {vt}";
            });

        // The count is taken by enumerating again, so duplicate property names are counted and
        // listed once each.
        return ToolResult.Ok($"Keys ({doc.RootElement.EnumerateObject().Count()}):\n{string.Join("\n", keys)}");
    }

    private static ToolResult Convert(string json, string targetFormat)
    {
        if (targetFormat != "csv")
            return ToolResult.Fail($"Unsupported target format: {targetFormat}");

        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return ToolResult.Fail("JSON must be an array for CSV conversion");

        var arr = doc.RootElement;
        // An empty array is a success with a note, not an empty CSV.
        if (arr.GetArrayLength() == 0) return ToolResult.Ok("(empty array)");

        // 모든 key 수집
        var headers = new List<string>();
        // Headers are the union of all keys in first-seen order: [{"a":1},{"b":2,"a":3}] gives
        // a,b. Any non-object item aborts the whole conversion.
        foreach (var item in arr.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                return ToolResult.Fail("All array items must be objects for CSV conversion");
            foreach (var prop in item.EnumerateObject())
                if (!headers.Contains(prop.Name)) headers.Add(prop.Name);
        }

        var sb = new StringBuilder();
        // Every header name is wrapped in double quotes.
        sb.AppendLine(string.Join(",", headers.Select(h => $"\"{h}\"")));

        foreach (var item in arr.EnumerateArray())
        {
            var row = headers.Select(h =>
            {
                // For the example above, the rows are 1,"" and 3,2: a missing key gives an empty
                // quoted cell, strings are quoted with inner quotes doubled, and other values,
                // including nested objects, are written as raw JSON text.
                if (!item.TryGetProperty(h, out var val)) return "\"\"";
                return val.ValueKind == JsonValueKind.String ? $"\"{val.GetString()?.Replace("\"", "\"\"")}\"" : val.GetRawText();
            });
            sb.AppendLine(string.Join(",", row));
        }

        var csv = sb.ToString();
        if (csv.Length > 8000) csv = csv[..8000] + "\n... (truncated)";
        return ToolResult.Ok(csv);
    }

    /// <summary>
    /// IsIndex selects which field applies: Index for an array step, Key for a property step.
    /// </summary>
    private record PathSegment(string Key, int Index, bool IsIndex);

    /// <summary>
    /// Splits on '.' and recognizes at most one bracket per part. For "items[2]", the parser adds
    /// the key "items", then the index 2. Bracket text that does not parse as an integer adds no
    /// segment.
    /// </summary>
    private static List<PathSegment> ParsePath(string path)
    {
        var segments = new List<PathSegment>();
        foreach (var part in path.Split('.'))
        {
            var bracketIdx = part.IndexOf('[');
            if (bracketIdx >= 0)
            {
                var key = part[..bracketIdx];
                if (!string.IsNullOrEmpty(key))
                    segments.Add(new PathSegment(key, 0, false));
                var idxStr = part[(bracketIdx + 1)..].TrimEnd(']');
                if (int.TryParse(idxStr, out var idx))
                    segments.Add(new PathSegment("", idx, true));
            }
            else
            {
                // An empty part, as in "a..b", becomes a lookup of the empty property name.
                segments.Add(new PathSegment(part, 0, false));
            }
        }
        return segments;
    }
}
