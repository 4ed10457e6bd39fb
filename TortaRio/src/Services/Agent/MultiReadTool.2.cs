using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 여러 파일을 단일 호출로 읽기. 최대 10개.
/// 파일명 + 줄번호를 머리에 붙여 구분.
/// </summary>
public class MultiReadTool : IAgentTool
{
    public string Name => "multi_read";
    public string Description =>
        "Read multiple files in a single call (max 10). " +
        "Returns concatenated contents with file headers. " +
        "More efficient than calling file_read multiple times.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["paths"] = new() { Type = "array", Description = "List of file paths to read (max 10)", Items = new() { Type = "string", Description = "File path" } },
            ["max_lines"] = new() { Type = "integer", Description = "Max lines per file (default 200)" },
        },
        Required = ["paths"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        var maxLines = args.TryGetProperty("max_lines", out var mP) ? mP.GetInt32() : 200;
        if (maxLines <= 0) maxLines = 200;

        if (!args.TryGetProperty("paths", out var pathsEl) || pathsEl.ValueKind != JsonValueKind.Array)
            return Task.FromResult(ToolResult.Fail("'paths'는 문자열 배열이어야 합니다."));

        var paths = new List<string>();
        foreach (var item in pathsEl.EnumerateArray())
        {
            var p = item.GetString();
            if (!string.IsNullOrEmpty(p)) paths.Add(p);
        }

        if (paths.Count == 0) return Task.FromResult(ToolResult.Fail("읽을 파일이 없습니다."));
        if (paths.Count > 10) return Task.FromResult(ToolResult.Fail("최대 10개 파일만 지원합니다."));

        var sb = new StringBuilder();
        var okCount = 0;

        foreach (var rawPath in paths)
        {
            var fullPath = Path.IsPathRooted(rawPath)
                ? rawPath
                : Path.Combine(context.WorkFolder, rawPath);

            sb.AppendLine($"═══ {Path.GetFileName(fullPath)} ═══");
            sb.AppendLine($"Path: {fullPath}");

            if (!context.IsPathAllowed(fullPath))
            {
                sb.AppendLine("[접근 차단됨]");
                sb.AppendLine();
                continue;
            }

            if (!File.Exists(fullPath))
            {
                sb.AppendLine("[파일 없음]");
                sb.AppendLine();
                continue;
            }

            try
            {
                var lines = File.ReadLines(fullPath).Take(maxLines).ToList();
                for (int i = 0; i < lines.Count; i++)
                    sb.AppendLine($"{i + 1}\t{lines[i]}");
                if (lines.Count >= maxLines)
                    sb.AppendLine($"... (이후 생략, max_lines={maxLines})");
                okCount++;
            }
            catch (Exception ex)
            {
                sb.AppendLine($"[읽기 오류: {ex.Message}]");
            }
            sb.AppendLine();
        }

        return Task.FromResult(ToolResult.Ok($"{okCount}/{paths.Count}개 파일 읽기 완료.\n\n{sb}"));
    }
}
