/*
 * Parses the JSON text from the agent's arguments and routes it to one of five actions: validate,
 * format, dot-path query, key listing, or CSV conversion. ExecuteAsync reads the action, fills in
 * defaults for the optional arguments, and turns any exception an action throws into a failed
 * result. Every action except validate parses the text itself. Long outputs are cut to a fixed
 * length and marked as truncated.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// JSON 데이터 처리 도구.
/// JSON 내용을 검증, 포맷, 구조 분석, 특정 경로 추출.
/// </summary>
public class JsonTool : IAgentTool
{
    public string Name => "json_tool";
    public string Description =>
        "JSON processing tool. Actions: 'validate' — check if text is valid JSON and report errors; " +
        "'format' — pretty-print or minify JSON; 'query' — extract value by dot-path (e.g. 'data.users[0].name'); " +
        "'keys' — list top-level keys; 'convert' — convert between JSON/CSV (flat arrays only).";

    /// <summary>
    /// A new schema object is built on every access. Only action and json are required, and minify
    /// is a string that counts only when it is exactly "true".
    /// </summary>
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
        Required = ["action", "json"]
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var action = args.GetProperty("action").GetString() ?? "";
        var jsonText = args.GetProperty("json").GetString() ?? "";

        try
        {
            // Missing optional arguments fall back to defaults: minify becomes false, path becomes
            // an empty string (which Query rejects), and target_format becomes "csv".
            return Task.FromResult(action switch
            {
                "validate" => Validate(jsonText),
                "format" => Format(jsonText, args.TryGetProperty("minify", out var m) && m.GetString() == "true"),
                "query" => Query(jsonText, args.TryGetProperty("path", out var p) ? p.GetString() ?? "" : ""),
                "keys" => Keys(jsonText),
                "convert" => Convert(jsonText, args.TryGetProperty("target_format", out var f) ? f.GetString() ?? "csv" : "csv"),
                _ => ToolResult.Fail($"Unknown action: {action}"),
            });
        }
        catch (Exception ex)
        {
            // JsonException from Format, Query, Keys or Convert is reported here with its message,
            // because those methods do not catch parse errors themselves.
            return Task.FromResult(ToolResult.Fail($"JSON 처리 오류: {ex.Message}"));
        }
    }

    private static ToolResult Validate(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Objects are described by key count and arrays by item count. Any other root, such as
            // a bare number, shows its JsonValueKind name.
            var rootType = doc.RootElement.ValueKind switch
            {
                JsonValueKind.Object => $"Object ({doc.RootElement.EnumerateObject().Count()} keys)",
                JsonValueKind.Array => $"Array ({doc.RootElement.GetArrayLength()} items)",
                _ => doc.RootElement.ValueKind.ToString()
            };
            return ToolResult.Ok($"✓ Valid JSON — {rootType}");
        }
        catch (JsonException ex)
        {
            // Invalid JSON still comes back as a successful result, with the parser's message
            // carried in the text.
            return ToolResult.Ok($"✗ Invalid JSON — {ex.Message}");
        }
    }

    private static ToolResult Format(string json, bool minify)
    {
        using var doc = JsonDocument.Parse(json);
        // WriteIndented false makes the serializer write compact output, so one serializer call
        // handles both pretty-printing and minifying.
        var opts = new JsonSerializerOptions { WriteIndented = !minify };
        var result = JsonSerializer.Serialize(doc.RootElement, opts);

        if (result.Length > 8000)
            result = result[..8000] + "\n... (truncated)";

        return ToolResult.Ok(result);
    }

    /// <summary>Dot-path로 JSON에서 값 추출. 예: "data.users[0].name"</summary>
    private static ToolResult Query(string json, string path)
    {
        if (string.IsNullOrEmpty(path))
            return ToolResult.Fail("path parameter is required for query action");

        using var doc = JsonDocument.Parse(json);
        var current = doc.RootElement;

        foreach (var segment in ParsePath(path))
        {
            if (segment.IsIndex)
            {
                // The walk stops at the first segment that does not match, naming that segment in
                // the failure.
                if (current.ValueKind != JsonValueKind.Array || segment.Index >= current.GetArrayLength())
                    return ToolResult.Fail($"Array index [{segment.Index}] out of range");
                current = current[segment.Index];
            }
            else
            {
                if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(segment.Key, out var next))
                    return ToolResult.Fail($"Key '{segment.Key}' not found");
                current = next;
            }
        }

        // Strings are returned without quotes, numbers as their original text, and objects and
        // arrays as indented JSON.
        var result = current.ValueKind switch
        {
            JsonValueKind.String => current.GetString() ?? "",
            JsonValueKind.Number => current.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => "null",
            _ => JsonSerializer.Serialize(current, new JsonSerializerOptions { WriteIndented = true }),
        };

        // Query uses a 5000-character limit, while Format and Convert use 8000.
        if (result.Length > 5000)
            result = result[..5000] + "\n... (truncated)";

        return ToolResult.Ok(result);
    }

    /// <summary>
    /// A segment is either a key (IsIndex false, Index unused) or an array index (IsIndex true, Key
    /// empty).
    /// </summary>
    private record PathSegment(string Key, int Index, bool IsIndex);

    /// <summary>
    /// Each dot-separated part may carry a key before a bracket. For example, "data.users[0].name"
    /// yields key data, key users, index 0, key name, and a part like "[2]" yields only index 2.
    /// </summary>
    private static List<PathSegment> ParsePath(string path)
    {
        var segments = new List<PathSegment>();
        var parts = path.Split('.');
        foreach (var part in parts)
        {
            var bracketIdx = part.IndexOf('[');
            if (bracketIdx >= 0)
            {
                var key = part[..bracketIdx];
                if (!string.IsNullOrEmpty(key))
                    segments.Add(new PathSegment(key, 0, false));

                // The text after '[' with trailing ']' removed must parse as an int. If it does
                // not, no index segment is added.
                if (int.TryParse(part[(bracketIdx + 1)..].TrimEnd(']'), out var idx))
                    segments.Add(new PathSegment("", idx, true));
            }
            else
            {
                segments.Add(new PathSegment(part, 0, false));
            }
        }
        return segments;
    }

    private static ToolResult Keys(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            return ToolResult.Fail("Root element is not an object");

        // Each line shows a key and its value type, such as "  items: array[3]". Any kind not
        // listed, including null, is labelled "null".
        var keys = doc.RootElement.EnumerateObject().Select(p =>
        {
            var type = p.Value.ValueKind switch
            {
                JsonValueKind.Object => "object",
                JsonValueKind.Array => $"array[{p.Value.GetArrayLength()}]",
                JsonValueKind.String => "string",
                JsonValueKind.Number => "number",
                JsonValueKind.True or JsonValueKind.False => "boolean",
                _ => "null",
            };
            return $"  {p.Name}: {type}";
        });

        // The header counts the object's properties by enumerating them again.
        return ToolResult.Ok($"Keys ({doc.RootElement.EnumerateObject().Count()}):\n{string.Join("\n", keys)}");
    }

    private static ToolResult Convert(string json, string targetFormat)
    {
        if (targetFormat != "csv")
            return ToolResult.Fail($"Unsupported target format: {targetFormat}");

        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return ToolResult.Fail("JSON must be an array for CSV conversion");

        var items = doc.RootElement;
        if (items.GetArrayLength() == 0)
            return ToolResult.Ok("(empty array)");

        // Collect all unique keys from first-level objects
        var allKeys = new List<string>();
        // The first pass rejects the whole array if any item is not an object. It also gathers
        // header keys in first-seen order, so later items can add columns. For example,
        // [{"a":1},{"b":"x"}] gives the header "a","b".
        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                return ToolResult.Fail("All array items must be objects for CSV conversion");
            foreach (var prop in item.EnumerateObject())
                if (!allKeys.Contains(prop.Name)) allKeys.Add(prop.Name);
        }

        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", allKeys.Select(k => $"\"{k}\"")));

        foreach (var item in items.EnumerateArray())
        {
            var values = allKeys.Select(k =>
            {
                // An item without a key gets an empty quoted cell. In the example above, the rows
                // become 1,"" and "","x".
                if (!item.TryGetProperty(k, out var v)) return "\"\"";
                // Strings are quoted, with inner quotes doubled. Numbers, booleans, null and
                // nested values are written as their raw JSON text.
                if (v.ValueKind == JsonValueKind.String) return $"\"{v.GetString()?.Replace("\"", "\"\"")}\"";
                return v.GetRawText();
            });
            sb.AppendLine(string.Join(",", values));
        }

        var result = sb.ToString();
        if (result.Length > 8000) result = result[..8000] + "\n... (truncated)";
        return ToolResult.Ok(result);
    }
}
