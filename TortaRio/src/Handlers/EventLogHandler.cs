/*
 * Lists recent Windows event log entries through System.Diagnostics.EventLog, reading each log
 * from its newest entry backwards until the entries are older than 24 hours. The query chooses the
 * logs and the filter: an empty query, "error" or "warn" checks both System and Application, "app"
 * or "sys" checks one log for errors, and any other text becomes a case-insensitive search over
 * source and message across all entry types. Matches from the logs are merged, sorted newest first
 * and capped. Each row carries a full text dump that ExecuteAsync copies to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>Windows 이벤트 로그 핸들러 — <c>evt</c></summary>
/// <remarks>
/// System/Application 로그의 최근 오류·경고 이벤트를 조회합니다.
/// </remarks>
public class EventLogHandler : IActionHandler
{
    /// <summary>
    /// Caps the merged, sorted result. A separate limit of 40 matches per log applies while
    /// scanning.
    /// </summary>
    private const int MaxItems = 20;
    private const int LookbackHours = 24;

    public string Prefix => "evt";
    public PluginMetadata Metadata => new("EventLog",
        "Windows 이벤트 로그 — 오류 · 경고 · 소스별 조회", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var sub = query.Trim().ToLowerInvariant();
        var items = new List<LauncherItem>();

        try
        {
            // 파싱: app · sys · error · warn(warning), 그 외 입력은 소스·메시지 검색어
            string logName = "System";
            // Errors are the default filter, so "app", "sys" and an empty query all show errors
            // only.
            EventLogEntryType? typeFilter = EventLogEntryType.Error;
            bool showAll = false;
            string sourceFilter = "";

            if (sub == "app") { logName = "Application"; showAll = false; }
            else if (sub == "sys") { logName = "System"; showAll = false; }
            else if (sub == "error") { showAll = false; typeFilter = EventLogEntryType.Error; }
            else if (sub == "warn" || sub == "warning") { showAll = false; typeFilter = EventLogEntryType.Warning; }
            else if (!string.IsNullOrEmpty(sub))
            {
                // With a search term logName stays "System", so free-text search scans only the
                // System log, but it includes every entry type.
                sourceFilter = sub;
                showAll = true;
            }

            // "app" gives Application, and "sys" or a search term gives System.
            var logs = string.IsNullOrEmpty(sub) || sub == "error" || sub == "warn" || sub == "warning"
                ? new[] { "System", "Application" }
                : logName == "Application" ? new[] { "Application" } : new[] { logName };

            var allEntries = new List<EventLogEntry>();
            var cutoff = DateTime.Now.AddHours(-LookbackHours);

            foreach (var log in logs)
            {
                // A log that cannot be opened or read is skipped, so the other log can still
                // contribute entries.
                try
                {
                    using var eventLog = new EventLog(log);
                    int startCount = allEntries.Count;
                    // The loop walks from the last index, which is the newest entry, and stops
                    // after 40 matches from this log. For example, if System yields 40 matches and
                    // Application 5, the merged list holds 45 entries.
                    for (int i = eventLog.Entries.Count - 1; i >= 0 && allEntries.Count - startCount < 40; i--)
                    {
                        var entry = eventLog.Entries[i];
                        // The loop stops at the first entry older than the cutoff, which relies on
                        // entries being stored in time order.
                        if (entry.TimeGenerated < cutoff) break;

                        if ((showAll || entry.EntryType == typeFilter) &&
                            (string.IsNullOrEmpty(sourceFilter) ||
                             (entry.Source?.Contains(sourceFilter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                             (entry.Message?.Contains(sourceFilter, StringComparison.OrdinalIgnoreCase) ?? false)))
                        {
                            allEntries.Add(entry);
                        }
                    }
                }
                catch { }
            }

            if (allEntries.Count == 0)
            {
                items.Add(new LauncherItem("이벤트 없음", $"최근 {LookbackHours}시간 내 해당 이벤트가 없습니다",
                    null, null, Symbol: "\uE73E"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // Entries from the two logs are interleaved here by time, and only the newest MaxItems
            // are kept.
            var recent = allEntries.OrderByDescending(e => e.TimeGenerated).Take(MaxItems).ToList();
            foreach (var entry in recent)
            {
                var symbol = entry.EntryType switch
                {
                    EventLogEntryType.Error => "\uE783",
                    EventLogEntryType.Warning => "\uE7BA",
                    _ => "\uE946",
                };

                var typeLabel = entry.EntryType switch
                {
                    EventLogEntryType.Error => "오류",
                    EventLogEntryType.Warning => "경고",
                    _ => "정보",
                };

                var msg = entry.Message ?? "";
                // Only messages longer than 80 characters are cut and have their line breaks
                // turned into spaces. Shorter messages keep any line breaks.
                if (msg.Length > 80) msg = msg[..80].Replace('\n', ' ').Replace('\r', ' ') + "…";

                items.Add(new LauncherItem(
                    $"[{typeLabel}] {entry.Source}",
                    $"{entry.TimeGenerated:MM-dd HH:mm}  ·  {msg}",
                    null, ("copy_event", FormatEvent(entry)), Symbol: symbol));
            }
        }
        catch (Exception ex)
        {
            // Any failure outside the per-log reads replaces the whole result with a single row
            // showing the exception message.
            items.Add(new LauncherItem("이벤트 로그 접근 실패", ex.Message, null, null, Symbol: "\uE783"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is ("copy_event", string eventText))
        {
            // The clipboard is set on the UI dispatcher. The notification is shown only if that
            // call does not throw, and failures are swallowed.
            try { Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(eventText)); NotificationService.Notify("EventLog", "이벤트 정보를 클립보드에 복사했습니다."); }
            catch { }
        }
        return Task.CompletedTask;
    }

    // ─── 도우미 ───────────────────────────────────────────────────────────────

    private static string FormatEvent(EventLogEntry e) =>
        $"[이벤트 ID] {e.InstanceId}\n" +
        $"[시각]      {e.TimeGenerated:yyyy-MM-dd HH:mm:ss}\n" +
        $"[유형]      {e.EntryType}\n" +
        $"[소스]      {e.Source}\n" +
        $"[메시지]\n{e.Message}";
}
