/*
 * Lists files in a folder whose last write time or creation time is at or after a threshold, by
 * scanning the folder once per call and comparing timestamps rather than listening for events. The
 * threshold comes from ParseSince. Matching files are sorted newest write first, capped at top_n,
 * then grouped into newly created, modified and created-then-modified sections. A summary closes
 * the output with the total size from FormatSize and the ten most common extensions.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TortaRio.Services.Agent;

/// <summary>
/// 파일 변경 감지 도구 — 폴더를 감시하여 최근 변경된 파일 목록을 반환합니다.
/// 폴링 방식 (FileSystemWatcher 없이 LastWriteTime 비교).
/// </summary>
public class FileWatchTool : IAgentTool
{
    public string Name => "file_watch";
    public string Description =>
        "Detect recent file changes in a folder. " +
        "Returns a list of created, modified, and deleted files since a given time. " +
        "Useful for monitoring data folders, detecting log updates, or tracking file system changes.";

    public ToolParameterSchema Parameters => new()
    {
        Properties = new()
        {
            ["path"] = new()
            {
                Type = "string",
                Description = "Folder path to watch. Relative to work folder.",
            },
            ["pattern"] = new()
            {
                Type = "string",
                Description = "File pattern filter (e.g. '*.csv', '*.log', '*.xlsx'). Default: '*' (all files)",
            },
            ["since"] = new()
            {
                Type = "string",
                Description = "Time threshold: ISO 8601 datetime (e.g. '2026-03-30T09:00:00') or relative duration ('1h', '6h', '24h', '7d', '30d'). Default: '24h'",
            },
            ["recursive"] = new()
            {
                Type = "boolean",
                Description = "Search subdirectories recursively. Default: true",
            },
            ["include_size"] = new()
            {
                Type = "boolean",
                Description = "Include file sizes in output. Default: true",
            },
            ["top_n"] = new()
            {
                Type = "integer",
                Description = "Limit results to most recent N files. Default: 50",
            },
        },
        Required = ["path"],
    };

    public Task<ToolResult> ExecuteAsync(JsonElement args, AgentContext context, CancellationToken ct)
    {
        if (!args.TryGetProperty("path", out var pathEl))
            return Task.FromResult(ToolResult.Fail("필수 인자 누락: path"));
        var rawPath = pathEl.GetString() ?? "";
        var pattern = args.TryGetProperty("pattern", out var pe) ? pe.GetString() ?? "*" : "*";
        var sinceRaw = args.TryGetProperty("since", out var se) ? se.GetString() ?? "24h" : "24h";
        // A missing recursive or include_size argument means true.
        var recursive = !args.TryGetProperty("recursive", out var re) || re.GetBoolean();
        var includeSize = !args.TryGetProperty("include_size", out var ise) || ise.GetBoolean();
        // A top_n that is missing or isn't an Int32 falls back to 50.
        var topN = args.TryGetProperty("top_n", out var te) && te.TryGetInt32(out var tn) ? tn : 50;

        var fullPath = FileReadTool.ResolvePath(rawPath, context.WorkFolder);
        if (!context.IsPathAllowed(fullPath))
            return Task.FromResult(ToolResult.Fail($"경로 접근 차단: {fullPath}"));

        if (!Directory.Exists(fullPath))
            return Task.FromResult(ToolResult.Fail($"폴더 없음: {fullPath}"));

        try
        {
            // ParseSince runs inside the try, so an overflowing or out-of-range duration becomes a
            // failed result.
            var since = ParseSince(sinceRaw);
            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            var files = Directory.GetFiles(fullPath, pattern, searchOption)
                .Select(f => new FileInfo(f))
                .Where(fi => fi.LastWriteTime >= since || fi.CreationTime >= since)
                .OrderByDescending(fi => fi.LastWriteTime)
                .Take(topN)
                .ToList();

            if (files.Count == 0)
                return Task.FromResult(ToolResult.Ok(
                    $"📂 {sinceRaw} 이내 변경된 파일이 없습니다. (경로: {rawPath}, 패턴: {pattern})"));

            var sb = new StringBuilder();
            sb.AppendLine($"📂 파일 변경 감지: {files.Count}개 파일 ({sinceRaw} 이내)");
            sb.AppendLine($"   경로: {rawPath} | 패턴: {pattern}");
            sb.AppendLine();

            // 생성 / 수정 구분
            var created  = files.Where(f => f.CreationTime >= since && f.CreationTime == f.LastWriteTime).ToList();
            var modified = files.Where(f => f.LastWriteTime >= since && f.CreationTime < since).ToList();
            var createdAndMod = files.Where(f => f.CreationTime >= since && f.CreationTime != f.LastWriteTime).ToList();

            if (created.Count > 0)
            {
                sb.AppendLine($"🆕 신규 생성 ({created.Count}개):");
                foreach (var f in created)
                    AppendFileInfo(sb, f, fullPath, includeSize);
                sb.AppendLine();
            }

            if (modified.Count > 0)
            {
                sb.AppendLine($"✏️ 수정됨 ({modified.Count}개):");
                foreach (var f in modified)
                    AppendFileInfo(sb, f, fullPath, includeSize);
                sb.AppendLine();
            }

            if (createdAndMod.Count > 0)
            {
                sb.AppendLine($"📝 생성 후 수정됨 ({createdAndMod.Count}개):");
                foreach (var f in createdAndMod)
                    AppendFileInfo(sb, f, fullPath, includeSize);
                sb.AppendLine();
            }

            // 요약
            var totalSize = files.Sum(f => f.Length);
            sb.AppendLine($"── 요약: 총 {files.Count}개 파일, {FormatSize(totalSize)}");
            // Extensions are lowercased so ".CSV" and ".csv" count together. Files without an
            // extension group under an empty key, shown as "(n)".
            var extGroups = files.GroupBy(f => f.Extension.ToLowerInvariant())
                .OrderByDescending(g => g.Count())
                .Take(10);
            sb.Append("   유형: ");
            sb.AppendLine(string.Join(", ", extGroups.Select(g => $"{g.Key}({g.Count()})")));

            return Task.FromResult(ToolResult.Ok(sb.ToString()));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Fail($"파일 감시 실패: {ex.Message}"));
        }
    }

    /// <summary>
    /// An ISO or other culture-parsable date is used as given. Otherwise a number followed by h, d
    /// or m subtracts that many hours, days or minutes from local now, so "6h" at 15:00 gives
    /// 09:00. Any other text falls back to 24 hours ago.
    /// </summary>
    private static DateTime ParseSince(string since)
    {
        // ISO 8601 직접 파싱 시도
        if (DateTime.TryParse(since, out var dt))
            return dt;

        // "1h", "6h", "24h", "7d", "30d" 형식
        var match = Regex.Match(since, @"^(\d+)(h|d|m)$");
        if (match.Success)
        {
            // A digit run too large for int makes int.Parse throw, and the caller's catch turns
            // that into a failed result.
            var val = int.Parse(match.Groups[1].Value);
            var unit = match.Groups[2].Value;
            return unit switch
            {
                "h" => DateTime.Now.AddHours(-val),
                "d" => DateTime.Now.AddDays(-val),
                "m" => DateTime.Now.AddMinutes(-val),
                _ => DateTime.Now.AddHours(-24),
            };
        }

        return DateTime.Now.AddHours(-24); // 기본값: 24시간
    }

    private static void AppendFileInfo(StringBuilder sb, FileInfo f, string basePath, bool includeSize)
    {
        // Paths are shown relative to the watched folder, and the time is the local last-write
        // time as month-day hour:minute.
        var relPath = Path.GetRelativePath(basePath, f.FullName);
        var time    = f.LastWriteTime.ToString("MM-dd HH:mm");
        if (includeSize)
            sb.AppendLine($"  {relPath}  ({FormatSize(f.Length)}, {time})");
        else
            sb.AppendLine($"  {relPath}  ({time})");
    }

    /// <summary>
    /// Thresholds are powers of 1024, so 1536 bytes gives "1.5KB" and 5368709120 bytes gives
    /// "5.00GB". KB and MB keep one decimal place and GB keeps two.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024          => $"{bytes}B",
        < 1024 * 1024   => $"{bytes / 1024.0:F1}KB",
        < 1024L*1024*1024 => $"{bytes / (1024.0*1024):F1}MB",
        _               => $"{bytes / (1024.0*1024*1024):F2}GB",
    };
}
