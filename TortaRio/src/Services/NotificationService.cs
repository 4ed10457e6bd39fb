/*
 * Shows short notifications through the tray balloon that App hands in with Initialize, and
 * records each one in NotificationCenterService's history. Before Initialize, or when the balloon
 * fails, the history entry is still kept.
 */
namespace TortaRio.Services;

public static class NotificationService
{
    private static Action<string, string>? _show;

    /// <summary>OS 알림 표시 방법을 등록합니다 (App 시작 시 트레이 풍선 도움말).</summary>
    public static void Initialize(Action<string, string> show) => _show = show;

    /// <summary>OS 알림 표시 + 히스토리 기록.</summary>
    public static void Notify(string title, string message)
    {
        NotificationCenterService.Record(title, message, NotificationType.Info);
        NotifyBalloonOnly(title, message);
    }

    /// <summary>히스토리 기록 없이 OS 알림만 표시.</summary>
    public static void NotifyBalloonOnly(string title, string message)
    {
        try { _show?.Invoke(title, message); }
        catch (Exception ex) { LogService.Warn($"알림 표시 실패: {ex.Message}"); }
    }

    /// <summary>OS 알림 없이 히스토리에만 기록.</summary>
    public static void LogOnly(string title, string message)
        => NotificationCenterService.Record(title, message, NotificationType.Info);
}
