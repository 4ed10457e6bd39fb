using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TortaRio.Services;

/// <summary>
/// 에이전트 도구 실행 감사 로그 — 일별 JSON 파일로 기록.
/// 파일 위치: %AppData%\TortaRio\audit\yyyy-MM-dd.json
///
/// 기록 항목: 시각, 대화ID, 탭, 도구명, 파라미터 요약, 결과, 선택 파일 경로
/// </summary>
public static class AuditLogService
{
    private static readonly string AuditDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "audit");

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

    /// <summary>감사 로그 엔트리를 기록합니다 (스레드 안전).</summary>
    public static void Log(AuditEntry entry)
    {
        try
        {
            string fileName = $"{DateTime.Now:yyyy-MM-dd}.json";
            string filePath = Path.Combine(AuditDir, fileName);
            string line = JsonSerializer.Serialize(entry, _jsonOpts);

            lock (_lock)
            {
                File.AppendAllText(filePath, line + "\n", Encoding.UTF8);
            }
        }
        catch
        {
            // 감사 로그 실패가 메인 기능을 방해하지 않도록 무시
        }
    }

    /// <summary>도구 호출 감사 로그 빌더.</summary>
    public static void LogToolCall(string conversationId, string tab, string toolName,
        string parameters, string result, string? filePath, bool success)
    {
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

    /// <summary>파일 접근 감사 로그 빌더.</summary>
    public static void LogFileAccess(string conversationId, string tab, string action,
        string? filePath, bool success)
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

    /// <summary>오늘의 감사 로그를 로드합니다.</summary>
    public static List<AuditEntry> LoadToday()
    {
        string fileName = $"{DateTime.Now:yyyy-MM-dd}.json";
        return LoadFile(Path.Combine(AuditDir, fileName));
    }

    /// <summary>특정 날짜의 감사 로그를 로드합니다.</summary>
    public static List<AuditEntry> LoadDate(DateTime date)
    {
        string fileName = $"{date:yyyy-MM-dd}.json";
        return LoadFile(Path.Combine(AuditDir, fileName));
    }

    private static List<AuditEntry> LoadFile(string filePath)
    {
        var entries = new List<AuditEntry>();
        if (!File.Exists(filePath)) return entries;
        try
        {
            string[] lines = File.ReadAllLines(filePath, Encoding.UTF8);
            foreach (string line in lines)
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

    /// <summary>오래된 감사 로그를 정리합니다 (기본 30일).</summary>
    public static void PurgeOldLogs(int retentionDays = 30)
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-retentionDays);
            foreach (string file in Directory.GetFiles(AuditDir, "*.json"))
            {
                var info = File.GetCreationTime(file);
                if (info < cutoff)
                    File.Delete(file);
            }
        }
        catch { }
    }

    /// <summary>감사 로그 폴더 경로.</summary>
    public static string GetAuditFolder() => AuditDir;

    private static string Truncate(string s, int maxLen) =>
        string.IsNullOrEmpty(s) ? "" : s.Length > maxLen ? s[..maxLen] + "…" : s;
}

/// <summary>감사 로그 엔트리.</summary>
public class AuditEntry
{
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public string ConversationId { get; init; } = "";
    public string Tab { get; init; } = "";
    public string Action { get; init; } = "";
    /// <summary>도구명. 파일 접근 로그에서는 비어있음.</summary>
    public string ToolName { get; init; } = "";
    /// <summary>파라미터 요약. 500자 제한.</summary>
    public string Parameters { get; init; } = "";
    /// <summary>결과 요약. 500자 제한.</summary>
    public string Result { get; init; } = "";
    /// <summary>관련 파일 경로.</summary>
    public string? FilePath { get; init; }
    public bool Success { get; init; } = true;
}
