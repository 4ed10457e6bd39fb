/*
 * Turns a path, a header array and an array of row arrays from the tool arguments into a .csv file
 * under the work folder. ExecuteAsync first settles the final path: it adds a timestamp in the
 * Cowork tab and appends the extension. It then runs the path and write-permission checks. Only
 * after both pass does it build the whole text in memory and write it once.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// CSV 생성 도구. 헤더와 행 데이터로 .csv 파일을 생성합니다.
/// </summary>
public class CsvSkill : IAgentTool
{
    public string Name => "csv_create";
    public string Description => "Create a CSV (.csv) file with structured data. Provide headers and rows as JSON arrays.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "Output file path (.csv). Relative to work folder." },
            ["headers"] = new()
            {
                Type = "array",
                Description = "Column headers as JSON array of strings.",
                Items = new() { Type = "string" }
            },
            ["rows"] = new()
            {
                Type = "array",
                Description = "Data rows as JSON array of arrays.",
                Items = new()
                {
                    Type = "array",
                    Items = new() { Type = "string" }
                }
            },
            ["encoding"] = new() { Type = "string", Description = "File encoding: 'utf-8' (default) or 'euc-kr'." }
        },
        Required = ["path", "headers", "rows"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        var path = args.GetProperty("path").GetString() ?? "";
        // When the encoding argument is missing or null, "utf-8" is used.
        var encodingName = args.TryGetProperty("encoding", out var ep) ? ep.GetString() ?? "utf-8" : "utf-8";

        var resolved = FileReadTool.ResolvePath(path, context.WorkFolder);
        // Cowork 모드: 덮어쓰기 방지를 위해 타임스탬프 suffix 강제
        if (context.ActiveTab == "Cowork")
            resolved = AgentContext.EnsureTimestampedPath(resolved);
        // The extension is added after timestamping, and the check ignores case. So "report"
        // becomes "report.csv", while "DATA.CSV" is left as is.
        if (!resolved.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            resolved += ".csv";

        // A disallowed path fails here, before the write permission is ever requested.
        if (!context.IsPathAllowed(resolved))
            return ToolResult.Fail($"경로 접근 차단: {resolved}");
        if (!await context.CheckWritePermissionAsync(Name, resolved)) return ToolResult.Fail($"쓰기 권한 거부: {resolved}");

        try
        {
            var headersEl = args.GetProperty("headers");
            var rowsEl = args.GetProperty("rows");

            var dir = Path.GetDirectoryName(resolved);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // 인코딩 선택
            Encoding enc;
            try
            {
                // Registering the code-page provider lets names such as "euc-kr" resolve. Without
                // it, GetEncoding throws for them.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                enc = Encoding.GetEncoding(encodingName);
            }
            catch
            {
                // Any name GetEncoding rejects falls back to UTF-8 with a byte order mark (the
                // true argument). The original name is still the one reported in the result.
                enc = new UTF8Encoding(true);
            }

            var sb = new StringBuilder();

            // 헤더
            var headers = new List<string>();
            foreach (var h in headersEl.EnumerateArray())
                headers.Add(EscapeCsvField(h.GetString() ?? ""));
            sb.AppendLine(string.Join(",", headers));

            // 행 데이터
            var rowCount = 0;
            foreach (var row in rowsEl.EnumerateArray())
            {
                var fields = new List<string>();
                foreach (var field in row.EnumerateArray())
                    fields.Add(EscapeCsvField(field.ToString()));
                sb.AppendLine(string.Join(",", fields));
                rowCount++;
            }

            await File.WriteAllTextAsync(resolved, sb.ToString(), enc, ct);
            return ToolResult.Ok($"CSV 파일 생성 완료: {resolved}\n열: {headers.Count}, 행: {rowCount}, 인코딩: {encodingName}", resolved);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail($"CSV 생성 실패: {ex.Message}");
        }
    }

    private static string EscapeCsvField(string field)
    {
        // Quotes are doubled and the field is wrapped, so a"b,c becomes "a""b,c".
        if (field.Contains(',') || field.Contains('"') || field.Contains('\n') || field.Contains('\r'))
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        return field;
    }
}
