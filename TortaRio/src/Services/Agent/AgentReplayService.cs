/*
 * Lists recorded agent sessions, each kept as a folder under the user's application data
 * directory, and replays or loads their events. GetSessions scans each folder for an events.jsonl
 * file. ReplayAsync and LoadAllEventsAsync first check that the same file exists, then pass the
 * session id to AgentEventLog to stream records. ReplayAsync paces the records to a callback, and
 * LoadAllEventsAsync collects them into a list. The sessions root is computed once in the
 * constructor and shared by every method, and cleanup is delegated entirely to AgentEventLog.
 */
using System.IO;

namespace TortaRio.Services.Agent;

/// <summary>
/// 에이전트 세션 리플레이 서비스. AgentEventLog에 기록된 이벤트를 시간 순서대로 재생합니다.
/// </summary>
public class AgentReplayService
{
    /// <summary>
    /// Root folder whose immediate subfolders are named by session id; it is fixed at construction,
    /// so all methods look under the same directory.
    /// </summary>
    private readonly string _sessionsDir;
    public AgentReplayService()
    {
        _sessionsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TortaRio", "sessions");
    }
    /// <summary>저장된 세션 목록을 반환합니다.</summary>
    public IReadOnlyList<ReplaySessionInfo> GetSessions()
    {
        // A missing root means nothing was recorded; returning an empty list avoids the exception
        // Directory.GetDirectories would throw.
        if (!Directory.Exists(_sessionsDir)) return new List<ReplaySessionInfo>();
        var sessions = new List<ReplaySessionInfo>();
        foreach (var dir in Directory.GetDirectories(_sessionsDir))
        {
            var eventsFile = Path.Combine(dir, "events.jsonl");
            // Subfolders without an events.jsonl file are not listed.
            if (!File.Exists(eventsFile)) continue;
            var sessionId = Path.GetFileName(dir);
            var fileInfo = new FileInfo(eventsFile);
            // CreatedAt comes from the log file's creation time, not the folder's, and it is the
            // sort key below.
            sessions.Add(new ReplaySessionInfo
            {
                SessionId = sessionId,
                LogFilePath = eventsFile,
                CreatedAt = fileInfo.CreationTime,
                FileSizeBytes = fileInfo.Length,
            });
        }
        // Newest first: a session whose log was created later appears earlier in the list.
        return sessions.OrderByDescending(s => s.CreatedAt).ToList();
    }


    /// <summary>저장된 세션의 이벤트를 시간 순으로 재생합니다.</summary>
    public async Task ReplayAsync(
        string sessionId,
        Func<AgentEventRecord, Task> onEvent,
        int delayMs = 300,
        CancellationToken ct = default)
    {
        var logFile = Path.Combine(_sessionsDir, sessionId, "events.jsonl");
        // An unknown session id returns quietly without invoking onEvent.
        if (!File.Exists(logFile)) return;

        // AgentEventLog.ReadAllAsync 로 파일을 읽고 시간 순으로 재생합니다.
        var log = new AgentEventLog(sessionId);
        await foreach (var record in log.ReadAllAsync(ct))
        {
            // Checked before each callback so cancellation stops between events; a cancellation
            // during the pause below instead surfaces as an exception from Task.Delay.
            if (ct.IsCancellationRequested) break;
            await onEvent(record);
            // A fixed pause, not the recorded gaps: at the default 300 ms, ten events add about
            // three seconds beyond callback time; 0 or a negative value disables pacing.
            if (delayMs > 0) await Task.Delay(delayMs, ct);
        }
    }

    /// <summary>세션의 모든 이벤트를 파일에서 읽어 메모리에 로드합니다.</summary>
    public async Task<IReadOnlyList<AgentEventRecord>> LoadAllEventsAsync(
        string sessionId,
        CancellationToken ct = default)
    {
        var logFile = Path.Combine(_sessionsDir, sessionId, "events.jsonl");
        if (!File.Exists(logFile)) return new List<AgentEventRecord>();

        var records = new List<AgentEventRecord>();
        var log = new AgentEventLog(sessionId);
        await foreach (var record in log.ReadAllAsync(ct))
        {
            // When cancelled, the loop breaks and the events gathered so far are returned.
            if (ct.IsCancellationRequested) break;
            records.Add(record);
        }
        return records;
    }

    /// <summary>오래된 세션 파일 정리 (retentionDays 이상 된 파일 삭제).</summary>
    public void CleanOldSessions(int retentionDays = 30) =>
        AgentEventLog.CleanOldSessions(retentionDays);
}
/// <summary>리플레이 가능한 세션 정보.</summary>
public record ReplaySessionInfo
{
    public string SessionId { get; init; } = "";
    public string LogFilePath { get; init; } = "";
    public DateTime CreatedAt { get; init; }
    public long FileSizeBytes { get; init; }

    /// <summary>
    /// Shows month-day and time only, so the year is not part of the label.
    /// </summary>
    public string DisplayName => $"세션 {SessionId} ({CreatedAt:MM-dd HH:mm})";
    /// <summary>
    /// Integer division truncates: 1023 bytes shows "1023B", while anything from 1024 to 2047 bytes
    /// shows "1KB".
    /// </summary>
    public string FileSizeLabel => FileSizeBytes < 1024 ? $"{FileSizeBytes}B" : $"{FileSizeBytes / 1024}KB";
}
