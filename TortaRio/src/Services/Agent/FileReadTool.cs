/*
 * Reads a text file as UTF-8 and returns a window of its lines, each prefixed by its 1-based
 * number. A header gives the full path, the total line count and the range shown. ResolvePath here
 * is also what the write and watch tools use to turn a user path into an absolute one.
 */
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 파일 읽기 도구 — 텍스트 파일 내용을 읽어 반환합니다.
/// </summary>
public class FileReadTool : IAgentTool
{
    public string Name => "file_read";
    public string Description => "Read the contents of a file. Returns the text content with line numbers.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new() { Type = "string", Description = "File path to read (absolute or relative to work folder)" },
            ["offset"] = new() { Type = "integer", Description = "Starting line number (1-based). Optional, default 1." },
            ["limit"] = new() { Type = "integer", Description = "Maximum number of lines to read. Optional, default 500." },
        },
        Required = ["path"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        if (!args.TryGetProperty("path", out var pathEl))
            return Task.FromResult(ToolResult.Fail("path가 필요합니다."));

        var path = pathEl.GetString() ?? "";
        var offset = 1;
        if (args.TryGetProperty("offset", out var o) && (o.ValueKind != JsonValueKind.Number || !o.TryGetInt32(out offset)))
            return Task.FromResult(ToolResult.Fail("offset은 정수여야 합니다."));
        var limit = 500;
        if (args.TryGetProperty("limit", out var l) && (l.ValueKind != JsonValueKind.Number || !l.TryGetInt32(out limit)))
            return Task.FromResult(ToolResult.Fail("limit은 정수여야 합니다."));

        var fullPath = ResolvePath(path, context.WorkFolder);

        if (!context.IsPathAllowed(fullPath))
            return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {fullPath}"));

        if (!File.Exists(fullPath))
            return Task.FromResult(ToolResult.Fail($"파일이 존재하지 않습니다: {fullPath}"));

        try
        {
            var allLines = File.ReadAllLines(fullPath, System.Text.Encoding.UTF8);
            var totalLines = allLines.Length;

            var startIdx = Math.Max(0, offset - 1);
            var endIdx = Math.Min(totalLines, startIdx + limit);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[{fullPath}] ({totalLines} lines, showing {startIdx + 1}-{endIdx})");

            for (var i = startIdx; i < endIdx; i++)
                sb.AppendLine($"{i + 1,5}\t{allLines[i]}");

            return Task.FromResult(ToolResult.Ok(sb.ToString(), fullPath));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"파일 읽기 실패: {ex.Message}"));
        }
    }

    /// <summary>
    /// Rooted paths are only normalized, and relative ones are joined to the work folder. With an
    /// empty work folder, GetFullPath resolves a relative path against the process's current
    /// directory.
    /// </summary>
    internal static string ResolvePath(string path, string workFolder)
    {
        if (Path.IsPathRooted(path))
            return Path.GetFullPath(path);
        if (!string.IsNullOrEmpty(workFolder))
            return Path.GetFullPath(Path.Combine(workFolder, path));
        return Path.GetFullPath(path);
    }
}
