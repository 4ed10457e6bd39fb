/*
 * Implements the csv_create tool: it resolves the requested path against the work folder, checks
 * path access and then write permission, and only then builds the whole CSV text in memory and
 * writes it in one call. Headers and each row are escaped field by field and joined with commas,
 * one line per record. Errors raised while building or writing are returned as a failed result
 * rather than thrown.
 */
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>CSV 파일을 생성하는 스킬.</summary>
public class CsvSkill : IAgentTool
{
    public string Name => "csv_create";
    public string Description => "Create a CSV (.csv) file with structured data. Provide headers and rows as JSON arrays.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "Output file path (.csv). Relative to work folder." },
            ["headers"] = new() { Type = "array", Description = "Column headers as JSON array of strings.", Items = new() { Type = "string" } },
            ["rows"] = new() { Type = "array", Description = "Data rows as JSON array of arrays.", Items = new() { Type = "array", Items = new() { Type = "string" } } },
            ["encoding"] = new() { Type = "string", Description = "File encoding: 'utf-8' (default) or 'euc-kr'." },
        },
        Required = ["path", "headers", "rows"]
    };

    public async Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        string path = args.GetProperty("path").GetString() ?? "";
        // The encoding argument is optional; when it is absent or JSON null, "utf-8" is used.
        string encodingName = args.TryGetProperty("encoding", out var enc) ? enc.GetString() ?? "utf-8" : "utf-8";

        string fullPath = FileReadTool.ResolvePath(path, context.WorkFolder);
        // The .csv extension is appended after any timestamping, so a path given without it still
        // ends in .csv.
        if (context.ActiveTab == "Cowork") fullPath = AgentContext.EnsureTimestampedPath(fullPath);
        if (!fullPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            fullPath += ".csv";

        if (!context.IsPathAllowed(fullPath))
            return ToolResult.Fail($"경로 접근 차단: {fullPath}");

        // CheckWritePermissionAsync is only reached for paths that already passed IsPathAllowed.
        if (!await context.CheckWritePermissionAsync(Name, fullPath))
            return ToolResult.Fail($"쓰기 권한 거부: {fullPath}");

        try
        {
            var headers = args.GetProperty("headers");
            var rows = args.GetProperty("rows");

            var dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            Encoding fileEncoding;
            try
            {
                // Code pages such as euc-kr need the code-pages provider. A name GetEncoding still
                // cannot resolve falls back to UTF-8 with a byte order mark, while the success
                // message still reports the requested name.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                fileEncoding = Encoding.GetEncoding(encodingName);
            }
            catch (Exception)
            {
                fileEncoding = new UTF8Encoding(true);
            }

            var sb = new StringBuilder();

            var headerValues = new List<string>();
            foreach (var h in headers.EnumerateArray())
                headerValues.Add(EscapeCsvField(h.GetString() ?? ""));
            // Headers are read with GetString, so a non-string header element throws and the catch
            // turns it into a failed result.
            sb.AppendLine(string.Join(",", headerValues));

            int rowCount = 0;
            foreach (var row in rows.EnumerateArray())
            {
                // Cells use ToString, so numbers and booleans are written as their raw JSON text,
                // and a row's length is not checked against the header count.
                var fields = new List<string>();
                foreach (var cell in row.EnumerateArray())
                    fields.Add(EscapeCsvField(cell.ToString()));
                sb.AppendLine(string.Join(",", fields));
                rowCount++;
            }

            // Any existing file at the path is overwritten.
            await File.WriteAllTextAsync(fullPath, sb.ToString(), fileEncoding, ct);
            return ToolResult.Ok(string.Concat("CSV 파일 생성 완료: ", fullPath, "\n열: ", $"{headerValues.Count}", ", 행: ", $"{rowCount}", ", 인코딩: ", encodingName), fullPath);
        }
        catch (Exception ex)
        {
            return ToolResult.Fail("CSV 생성 실패: " + ex.Message);
        }
    }

    private static string EscapeCsvField(string field)
    {
        // A field is quoted only when it contains a comma, quote or line break, with inner quotes
        // doubled; a"b,c becomes "a""b,c".
        if (field.Contains(',') || field.Contains('"') || field.Contains('\n') || field.Contains('\r'))
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        return field;
    }
}
