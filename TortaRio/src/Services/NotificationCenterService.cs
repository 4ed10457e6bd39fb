using System.Collections.Concurrent;
using TortaRio.Models;

namespace TortaRio.Services;

public record NotificationEntry(
    string Title,
    string Message,
    NotificationType Type,
    DateTime Timestamp);

public static class NotificationCenterService
{
    private const int MaxHistory = 50;
    private static readonly ConcurrentQueue<NotificationEntry> _history = new();

    /// <summary>알림 기록 시 발행.</summary>
    public static event EventHandler<NotificationEntry>? NotificationRaised;

    // ─── 공개 발행 API ───

    /// <summary>OS 알림 표시 + 히스토리 기록을 한 번에 처리.</summary>
    public static void Show(string title, string message, NotificationType type = NotificationType.Info)
    {
        var entry = Record(title, message, type);
        NotificationService.NotifyBalloonOnly(title, message);
    }

    public static void ShowSuccess(string title, string message) => Show(title, message, NotificationType.Success);
    public static void ShowWarning(string title, string message) => Show(title, message, NotificationType.Warning);
    public static void ShowError(string title, string message)   => Show(title, message, NotificationType.Error);

    /// <summary>
    /// 에이전트 완료 알림 — OS 알림을 표시하고 히스토리에 기록.
    /// </summary>
    public static void NotifyAgentCompleted(string agentType, string result)
    {
        // 80자를 넘으면 앞부분 77자만 메시지 본문으로 사용
        var summary = result?.Length > 80 ? result[..77] + "…" : result ?? "완료";
        Show($"{agentType} 에이전트 완료", summary, NotificationType.Success);
    }

    /// <summary>알림 히스토리 초기화.</summary>
    public static void ClearHistory()
    {
        while (_history.TryDequeue(out _)) { /* drain */ }
    }

    /// <summary>현재 히스토리 스냅샷(최신 → 오래된 순).</summary>
    public static IReadOnlyList<NotificationEntry> History
    {
        get
        {
            var arr = _history.ToArray();
            Array.Reverse(arr);
            return arr;
        }
    }

    // ─── 내부 기록 / 디스패치 ───

    /// <summary>OS 표시 없이 히스토리 기록 + 이벤트 발행.</summary>
    internal static NotificationEntry Record(string title, string message, NotificationType type)
    {
        var entry = new NotificationEntry(title, message, type, DateTime.Now);
        _history.Enqueue(entry);
        while (_history.Count > MaxHistory && _history.TryDequeue(out _)) { /* trim */ }
        TryRaise(entry);
        return entry;
    }

    private static void TryRaise(NotificationEntry entry)
    {
        try { NotificationRaised?.Invoke(null, entry); }
        catch (Exception) { }
    }
}
