/*
 * Appends one JSON line per timing measurement to a file per day under the user's application-data
 * folder, so each day's metrics form a newline-delimited log. The static constructor fixes the
 * folder once. LogMetric builds an entry, serializes it, and appends it under a shared lock.
 * LogExplorationBreadth is a fixed-label shortcut onto LogMetric. Every exception is swallowed, so
 * a logging failure never reaches the caller.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TortaRio.Services;

/// <summary>
/// 검증을 위한 NDJSON 성능 로그를 로컬에 기록합니다.
///
/// 로그는 네트워크로 전송하지 않습니다. 실패 경로는 사용자 대화를 절대 막지 않습니다.
/// </summary>
public static class AgentPerformanceLogService
{
    private static readonly string PerfDir;
    private static readonly object _lock = new();
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    static AgentPerformanceLogService()
    {
        PerfDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TortaRio", "perf");
        // If creating the folder fails, the error is ignored here, and the append errors that
        // follow are absorbed by LogMetric's own catch.
        try { Directory.CreateDirectory(PerfDir); } catch { }
    }

    public static void LogMetric(
        string area,
        string name,
        string? conversationId,
        string? tab,
        long durationMs,
        object? detail = null)
    {
        try
        {
            // The date comes from local time, so an entry at 23:59 and one at 00:01 land in two
            // different files.
            var fileName = $"performance-{DateTime.Now:yyyy-MM-dd}.json";
            var filePath = Path.Combine(PerfDir, fileName);
            // Detail is serialized to a JSON string of its own, so it is stored as a string field
            // inside the line.
            var entry = new AgentPerformanceEntry
            {
                Timestamp = DateTime.Now,
                Area = area,
                Name = name,
                ConversationId = conversationId ?? "",
                Tab = tab ?? "",
                DurationMs = durationMs,
                Detail = detail is null ? "" : JsonSerializer.Serialize(detail, _jsonOptions)
            };
            var line = JsonSerializer.Serialize(entry, _jsonOptions);
            // The lock keeps concurrent callers in this process from interleaving partial lines in
            // the same file.
            lock (_lock)
                File.AppendAllText(filePath, line + Environment.NewLine, Encoding.UTF8);
        }
        catch { }
    }

    public static void LogExplorationBreadth(string? conversationId, string? tab, object detail)
        => LogMetric("agent_loop", "exploration_breadth", conversationId, tab, 0, detail);

    public static string GetPerformanceFolder() => PerfDir;
}
