/*
 * Reads up to ten files in one call and returns them as one text block. Each path is resolved
 * against the work folder and given a header with its file name and full path. It is then checked
 * for access and existence, and up to max_lines lines are appended with 1-based numbers. Per-file
 * problems are written under that file's header instead of failing the call, and the summary
 * counts only files whose lines were read.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>
/// 여러 파일 동시 읽기 도구 — 최대 10개 파일을 한 번에 읽어 토큰 효율성 향상.
/// 개별 file_read 호출 대신 배치로 처리하여 LLM 턴 수를 줄입니다.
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
            ["paths"] = new()
            {
                Type = "array",
                Description = "List of file paths to read (max 10)",
                Items = new() { Type = "string", Description = "File path" }
            },
            ["max_lines"] = new()
            {
                Type = "integer",
                Description = "Max lines per file (default 200)",
            },
        },
        Required = ["paths"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct = default)
    {
        // Zero or negative values fall back to 200. A non-numeric value throws before any file is
        // touched.
        var maxLines = args.TryGetProperty("max_lines", out var ml) ? ml.GetInt32() : 200;
        if (maxLines <= 0) maxLines = 200;

        if (!args.TryGetProperty("paths", out var pathsEl) || pathsEl.ValueKind != JsonValueKind.Array)
            return Task.FromResult(ToolResult.Fail("'paths'는 문자열 배열이어야 합니다."));

        var paths = new List<string>();
        foreach (var el in pathsEl.EnumerateArray())
        {
            // Empty strings and JSON nulls are skipped. GetString throws for non-string elements
            // such as numbers.
            var p = el.GetString();
            if (!string.IsNullOrEmpty(p)) paths.Add(p);
        }

        if (paths.Count == 0)
            return Task.FromResult(ToolResult.Fail("읽을 파일이 없습니다."));
        // The limit is checked after skipping empties, so 12 entries with 3 empty strings still
        // pass.
        if (paths.Count > 10)
            return Task.FromResult(ToolResult.Fail("최대 10개 파일만 지원합니다."));

        var sb = new StringBuilder();
        int readCount = 0;

        foreach (var path in paths)
        {
            // An empty work folder leaves a relative path unchanged, because Path.Combine ignores
            // an empty first part.
            var resolved = Path.IsPathRooted(path) ? path : Path.Combine(context.WorkFolder, path);
            sb.AppendLine($"═══ {Path.GetFileName(resolved)} ═══");
            sb.AppendLine($"Path: {resolved}");

            if (!context.IsPathAllowed(resolved))
            {
                sb.AppendLine("[접근 차단됨]");
                sb.AppendLine();
                continue;
            }

            if (!File.Exists(resolved))
            {
                sb.AppendLine("[파일 없음]");
                sb.AppendLine();
                continue;
            }

            try
            {
                // ReadLines is lazy and Take stops after maxLines, so only the needed lines of a
                // large file are read.
                var lines = File.ReadLines(resolved).Take(maxLines).ToList();
                for (int i = 0; i < lines.Count; i++)
                    sb.AppendLine($"{i + 1}\t{lines[i]}");
                // A file with exactly maxLines lines also gets this note, because the count cannot
                // tell it apart from a longer file.
                if (lines.Count >= maxLines)
                    sb.AppendLine($"... (이후 생략, max_lines={maxLines})");
                // Only files read without error are counted. Example: three paths with one missing
                // give "2/3".
                readCount++;
            }
            catch (Exception ex)
            {
                sb.AppendLine($"[읽기 오류: {ex.Message}]");
            }

            // A blank line separates each file's block. Blocked and missing paths add their own
            // blank line before skipping ahead.
            sb.AppendLine();
        }

        return Task.FromResult(ToolResult.Ok(
            $"{readCount}/{paths.Count}개 파일 읽기 완료.\n\n{sb}"));
    }
}
