/*
 * Appends one agent run's events as JSON lines to %APPDATA%\TortaRio\sessions\{sessionId}\events.jsonl
 * and reads them back in order for AgentReplayService.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace TortaRio.Services.Agent;

/// <summary>AgentEventRecord의 종류.</summary>
public enum AgentEventLogType
{
    SessionStart,
    SessionEnd,
    ToolRequest,
    ToolResult,
}

/// <summary>세션별 이벤트 로그 (events.jsonl).</summary>
public class AgentEventLog
{
    internal static string SessionsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "sessions");

    private readonly string _sessionId;
    private readonly string _filePath;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private long _seq;

    public AgentEventLog(string sessionId)
    {
        _sessionId = sessionId;
        _filePath = Path.Combine(SessionsDir, sessionId, "events.jsonl");
    }

    /// <summary>이벤트 한 줄을 덧붙입니다. 실패는 삼킵니다 (로그는 실행을 막지 않음).</summary>
    public async Task AppendAsync(AgentEventLogType type, string? payload = null)
    {
        await _lock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var record = new AgentEventRecord
            {
                SeqNo = ++_seq,
                SessionId = _sessionId,
                Type = type,
                Payload = payload,
            };
            await File.AppendAllTextAsync(_filePath, JsonSerializer.Serialize(record) + "\n");
        }
        catch (Exception ex)
        {
            LogService.Warn($"[AgentEventLog] 기록 실패: {ex.Message}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>기록된 이벤트를 파일 순서대로 읽습니다. 깨진 줄은 건너뜁니다.</summary>
    public async IAsyncEnumerable<AgentEventRecord> ReadAllAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        if (!File.Exists(_filePath)) yield break;
        foreach (var line in await File.ReadAllLinesAsync(_filePath, ct))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            AgentEventRecord? record = null;
            try { record = JsonSerializer.Deserialize<AgentEventRecord>(line); }
            catch (JsonException) { }
            if (record != null) yield return record;
        }
    }

    /// <summary>retentionDays보다 오래 수정되지 않은 세션 폴더를 지웁니다.</summary>
    public static void CleanOldSessions(int retentionDays)
    {
        if (!Directory.Exists(SessionsDir)) return;
        var cutoff = DateTime.Now.AddDays(-retentionDays);
        foreach (var dir in Directory.GetDirectories(SessionsDir))
        {
            try
            {
                if (Directory.GetLastWriteTime(dir) < cutoff)
                    Directory.Delete(dir, true);
            }
            catch (Exception ex)
            {
                LogService.Warn($"[AgentEventLog] 세션 정리 실패: {ex.Message}");
            }
        }
    }
}
