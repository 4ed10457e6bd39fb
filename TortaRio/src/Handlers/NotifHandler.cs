/*
 * Lists the notification history kept by NotificationCenterService for the "notif" prefix,
 * optionally filtered by a search word. Enter either copies an entry or clears the whole history.
 * GetItemsAsync and ExecuteAsync communicate through each item's Data: a NotificationEntry means
 * copy, and the "__CLEAR__" string built for the clear command means wipe the history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 알림 센터 핸들러. "notif" 프리픽스로 최근 알림 12건을 조회합니다.
///
/// 사용 예:
///   notif        — 최근 알림 전체
///   notif 오류   — 제목/내용에 '오류' 포함된 알림만
///   notif clear  — 알림 이력 전체 삭제
/// </summary>
public class NotifHandler : IActionHandler
{
    public string Prefix => "notif";

    public PluginMetadata Metadata => new(
        Id:          "NotifCenter",
        Name:        "NotifCenter",
        Description: "알림 센터 — notif · TortaRio 알림 이력을 조회합니다.",
        Version:     "1.0",
        Author:      "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // The query is not lowercased; the clear check and the filter below both compare
        // case-insensitively.
        var q = query.Trim();

        // notif clear — 이력 초기화 명령
        if (q.Equals("clear", StringComparison.OrdinalIgnoreCase))
        {
            // The count is read when the row is built, so it can differ from what ClearHistory
            // removes if notifications arrive before Enter.
            var count = NotificationCenterService.History.Count;
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    $"알림 이력 초기화 ({count}건)",
                    "Enter를 눌러 전체 삭제",
                    Symbol: "\uE74D",
                    Data: "__CLEAR__"),
            });
        }

        var history = NotificationCenterService.History;
        IEnumerable<NotificationEntry> entries = history;

        // A term matches when it appears in either the title or the message, so "notif 오류" keeps
        // entries mentioning 오류 in either field.
        if (!string.IsNullOrEmpty(q))
            entries = history.Where(e =>
                e.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                e.Message.Contains(q, StringComparison.OrdinalIgnoreCase));

        // At most 12 entries are shown, taken in the order History yields them.
        var filtered = entries.Take(12).ToList();

        if (filtered.Count == 0)
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    string.IsNullOrEmpty(q) ? "알림 이력이 없습니다" : $"'{q}'에 해당하는 알림 없음",
                    "TortaRio 동작 중 발생한 알림이 여기에 표시됩니다",
                    Symbol: "\uE946"),
            });

        return Task.FromResult<IEnumerable<LauncherItem>>(
            filtered.Select(e => new LauncherItem(
                Title:    e.Title,
                Subtitle: e.Message + "  ·  " + TimeAgo(e.Timestamp),
                Symbol:     GetSymbol(e),
                Data:     e)).ToList());
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // notif clear 명령
        if (item.Data is string s && s == "__CLEAR__")
        {
            NotificationCenterService.ClearHistory();
            NotificationService.LogOnly("TortaRio", "알림 이력이 초기화되었습니다.");
            return Task.CompletedTask;
        }

        if (item.Data is NotificationEntry entry)
        {
            try
            {
                // Application.Current?. skips the copy without error when there is no application.
                // Copy failures are logged as warnings rather than shown to the user.
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText($"[{entry.Title}] {entry.Message}"));
            }
            catch (Exception ex) { LogService.Warn("[NotifHandler] 클립보드 복사 실패: " + ex.Message); }
        }
        return Task.CompletedTask;
    }

    private static string TimeAgo(DateTime timestamp)
    {
        // Differences are truncated down: 45 s gives 방금 전, 90 minutes gives 1시간 전 and 50 hours
        // gives 2일 전. A future timestamp yields a negative difference and also reads 방금 전.
        var diff = DateTime.Now - timestamp;
        if (diff.TotalSeconds < 60) return "방금 전";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}분 전";
        if (diff.TotalHours   < 24) return $"{(int)diff.TotalHours}시간 전";
        return $"{(int)diff.TotalDays}일 전";
    }

    private static string GetSymbol(NotificationEntry entry)
    {
        // Error, warning and success types map straight to a glyph. For other types, title
        // keywords are checked in order, so a title containing both 태그 and 저장 gets the 태그 glyph.
        return entry.Type switch
        {
            NotificationType.Error   => "\uEA39",
            NotificationType.Warning => "\uE7BA",
            NotificationType.Success => "\uE728",
            _                        => entry.Title.Contains("태그")    ? "\uEAB4"
                                      : entry.Title.Contains("즐겨찾기") ? "\uE728"
                                      : entry.Title.Contains("저장") || entry.Title.Contains("내보내기")
                                                                          ? "\uE74E"
                                      : "\uEA8F",
        };
    }
}
