/*
 * Appends one JSON object per line to a per-day file under the AppData TortaRio audit folder, and
 * reads those files back. LogToolCall and LogFileAccess build an AuditEntry and pass it to Log,
 * which serializes it and appends it under a shared lock. LoadToday and LoadDate read one day's
 * file line by line. Every failure is swallowed, so logging never throws and reads return whatever
 * they could parse.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TortaRio.Services;

/// <summary>
/// 감사 로그 서비스 — 에이전트 툴 호출, 파일 접근 등을 JSON Lines 형식으로 기록.
/// 저장: %AppData%/TortaRio/audit/YYYY-MM-DD.json (날짜별)
/// </summary>
public static class AuditLogService
{
    private static readonly string AuditDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "audit");

    /// <summary>
    /// Serializes appends from threads in this process, so two entries never interleave within a
    /// line.
    /// </summary>
    private static readonly object _lock = new();

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    static AuditLogService()
    {
        try { Directory.CreateDirectory(AuditDir); } catch { }
    }

    /// <summary>감사 엔트리를 기록합니다.</summary>
    public static void Log(AuditEntry entry)
    {
        try
        {
            // The file name comes from the local date at write time, so entries written after
            // midnight go to the next day's file.
            var date = $"{DateTime.Now:yyyy-MM-dd}.json";
            var path = Path.Combine(AuditDir, date);
            var json = JsonSerializer.Serialize(entry, _jsonOpts);

            lock (_lock)
            {
                File.AppendAllText(path, json + "\n", Encoding.UTF8);
            }
        }
        catch { /* 감사 로그 실패가 앱에 영향을 줘선 안 됨 */ }
    }

    /// <summary>툴 호출을 감사 기록합니다.</summary>
    public static void LogToolCall(string conversationId, string tab, string toolName,
        string parameters, string result, string? filePath, bool success)
    {
        // Parameters and result are each capped at 500 characters; file-access entries carry
        // neither.
        Log(new AuditEntry
        {
            ConversationId = conversationId,
            Tab = tab,
            Action = "ToolCall",
            ToolName = toolName,
            Parameters = Truncate(parameters, 500),
            Result = Truncate(result, 500),
            FilePath = filePath,
            Success = success,
        });
    }

    /// <summary>파일 접근을 감사 기록합니다.</summary>
    public static void LogFileAccess(string conversationId, string tab,
        string action, string filePath, bool success)
    {
        Log(new AuditEntry
        {
            ConversationId = conversationId,
            Tab = tab,
            Action = action,
            FilePath = filePath,
            Success = success,
        });
    }

    /// <summary>오늘자 감사 로그를 읽습니다.</summary>
    public static List<AuditEntry> LoadToday()
    {
        var date = $"{DateTime.Now:yyyy-MM-dd}.json";
        var path = Path.Combine(AuditDir, date);
        return LoadFile(path);
    }

    /// <summary>특정 날짜의 감사 로그를 읽습니다.</summary>
    public static List<AuditEntry> LoadDate(DateTime date)
    {
        var fileName = $"{date:yyyy-MM-dd}.json";
        var path = Path.Combine(AuditDir, fileName);
        return LoadFile(path);
    }

    private static List<AuditEntry> LoadFile(string filePath)
    {
        var entries = new List<AuditEntry>();
        if (!File.Exists(filePath)) return entries;

        try
        {
            // A malformed line is skipped, so valid entries before and after it are still
            // returned.
            foreach (var line in File.ReadAllLines(filePath, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var entry = JsonSerializer.Deserialize<AuditEntry>(line, _jsonOpts);
                    if (entry != null) entries.Add(entry);
                }
                catch (JsonException) { }
            }
        }
        catch { }
        return entries;
    }

    /// <summary>오래된 감사 로그 정리 (보관일 초과분 삭제)</summary>
    public static void PurgeOldLogs(int retentionDays = 30)
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-retentionDays);
            var files = Directory.GetFiles(AuditDir, "*.json");
            foreach (var f in files)
            {
                // Age is judged by file creation time, not by the date in the file name. With the
                // default of 30, files created more than 30 days before now are deleted.
                if (File.GetCreationTime(f) < cutoff)
                    File.Delete(f);
            }
        }
        catch { }
    }

    /// <summary>감사 로그 폴더 경로.</summary>
    public static string GetAuditFolder() => AuditDir;

    /// <summary>
    /// Null or empty input gives an empty string. A 600-character input keeps its first 500
    /// characters plus an ellipsis, 501 in all.
    /// </summary>
    private static string Truncate(string s, int maxLen)
        => string.IsNullOrEmpty(s) ? "" : s.Length <= maxLen ? s : s[..maxLen] + "…";
}

/// <summary>감사 로그 엔트리.</summary>
public class AuditEntry
{
    /// <summary>
    /// Set when the entry object is built, so it records the time of the call rather than of the
    /// file write.
    /// </summary>
    public DateTime     Timestamp      { get; init; } = DateTime.Now;
    public string       ConversationId { get; init; } = "";
    public string       Tab            { get; init; } = "";
    public string       Action         { get; init; } = "";   // ToolCall, FileRead, FileWrite, FileDelete, ShellExec
    public string       ToolName       { get; init; } = "";
    public string       Parameters     { get; init; } = "";
    public string       Result         { get; init; } = "";
    public string?      FilePath       { get; init; }
    public bool         Success        { get; init; } = true;
}
