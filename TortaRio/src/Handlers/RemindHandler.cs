/*
 * Keeps an in-memory list of one-shot reminders, shared by all instances through static fields and
 * guarded by _lock. GetItemsAsync parses the query into preview items whose data is a two-string
 * tuple: "set" with an O-format time and message joined by '|', "del" with an id, or "clear".
 * ExecuteAsync acts on that tuple. "set" stores an entry, registers its CancellationTokenSource by
 * id and starts RunReminderAsync without awaiting it. That task waits until the time, marks the
 * entry Fired and shows the toast. "del" cancels the wait, and "clear" drops fired entries.
 */
using System.Runtime.CompilerServices;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 오늘 특정 시각의 알림 핸들러 — "remind HH:mm 메시지" / "remind del N" / "remind clear"
/// 설정된 시각이 되면 토스트 알림을 표시합니다.
/// </summary>
public class RemindHandler : IActionHandler
{
    /// <summary>
    /// Fired entries stay in this list until "clear" removes them, so lookups by id also find
    /// reminders that have already gone off.
    /// </summary>
    private static readonly List<RemindEntry> _reminders = new();
    /// <summary>
    /// Maps a reminder id to the source that cancels its pending wait. "del" removes the entry when
    /// it cancels, and RunReminderAsync removes it after firing.
    /// </summary>
    private static readonly Dictionary<int, CancellationTokenSource> _ctsDic = new();
    private static readonly object _lock = new();
    /// <summary>
    /// Only incremented under _lock, so ids are never reused while the process runs, even after
    /// deletes.
    /// </summary>
    private static int _nextId = 1;

    public string Prefix => "remind";
    public PluginMetadata Metadata => new(
        "알림",
        "오늘 특정 시각 알림 — 시간 설정 · 취소 · 목록",
        "1.0", "AX");

    /// <summary>오늘 설정된 활성 알림 목록 반환 — 외부에서 접근.</summary>
    internal static List<(DateTime Time, string Message)> GetTodayReminders()
    {
        // Only unfired entries whose date is today are returned, sorted by time, e.g. 09:00 and
        // 14:30 but not a reminder moved to tomorrow.
        var today = DateTime.Today;
        lock (_lock)
        {
            return _reminders
                .Where(r => !r.Fired && r.Time.Date == today)
                .Select(r => (r.Time, r.Message))
                .OrderBy(r => r.Time)
                .ToList();
        }
    }

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();

        // ── 알림 목록 ─────────────────────────────────────────────────
        if (string.IsNullOrWhiteSpace(q))
        {
            // An empty query lists all unfired reminders, including ones for tomorrow. The
            // snapshot is taken under the lock and formatted outside it.
            var items = new List<LauncherItem>();
            List<RemindEntry> entries;
            lock (_lock)
                entries = _reminders.Where(r => !r.Fired).OrderBy(r => r.Time).ToList();

            if (entries.Count == 0)
            {
                items.Add(new LauncherItem("등록된 알림 없음",
                    "remind HH:mm 메시지  또는  remind 오후3시 메시지", null, null, null, "\uE787"));
            }
            else
            {
                items.Add(new LauncherItem($"알림 {entries.Count}개",
                    "remind <시각> <메시지>  /  remind del <번호>", null, null, null, "\uE787"));
                foreach (var e in entries)
                {
                    // A past time can still appear here in the short window before
                    // RunReminderAsync marks the entry Fired.
                    string remaining = e.Time > DateTime.Now
                        ? FormatLeft(e.Time - DateTime.Now) : "시간 지남";
                    // The ("del", id) tuple is what ExecuteAsync matches on, so pressing Enter on
                    // a row cancels that reminder.
                    items.Add(new LauncherItem(
                        $"#{e.Id}  {e.Time:HH:mm}  —  {e.Message}",
                        $"남은 시간: {remaining}" +
                        "  ·  Enter로 취소",
                        null, ("del", e.Id.ToString()), null, "\uE787"));
                }
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // q is non-empty at this point, so parts[0] always exists. parts[1] keeps the rest of the
        // text, spaces included.
        var parts = q.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var cmd   = parts[0].ToLowerInvariant();

        // 취소: del / cancel / 취소
        if (cmd is "del" or "cancel" or "취소")
        {
            // "del" with no number parses the empty string, which fails and yields the hint item.
            if (!int.TryParse(parts.Length > 1 ? parts[1].Trim() : "", out int delId))
            {
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem("번호를 입력하세요",
                        "예: remind del 1", null, null, null, "\uE783")
                });
            }
            RemindEntry? entry;
            // The lookup has no Fired filter, so a reminder that already went off can still be
            // chosen for deletion.
            lock (_lock)
                entry = _reminders.FirstOrDefault(r => r.Id == delId);
            if (entry == null)
            {
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem($"#{delId} 알림을 찾을 수 없습니다",
                        "", null, null, null, "\uE783")
                });
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"#{delId} 알림 취소: {entry.Time:HH:mm}  {entry.Message}",
                    "Enter로 취소합니다", null, ("del", delId.ToString()), null, "\uE787")
            });
        }

        // 지난 알림 정리: clear
        if (cmd == "clear")
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("지난 알림 정리", "발화된 알림을 목록에서 제거합니다  ·  Enter 실행",
                    null, ("clear", ""), null, "\uE787")
            });
        }

        // 시각 + 메시지 파싱
        var (timeStr, message) = SplitTimeAndMessage(q);

        // The time must be the first space-free token. "15:00 보고서 제출" gives time "15:00" and
        // message "보고서 제출".
        if (!string.IsNullOrWhiteSpace(timeStr) && TryParseTime(timeStr, out var fireAt))
        {
            string msg  = string.IsNullOrWhiteSpace(message) ? "(메시지 없음)" : message;
            string left = fireAt > DateTime.Now
                ? FormatLeft(fireAt - DateTime.Now)
                : "이미 지난 시각 (내일로 설정됩니다)";

            // data 형식: ("set", "O포맷시각|메시지")
            string data = $"{fireAt:O}|{msg}";
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"알림 설정: {fireAt:HH:mm}  —  {msg}",
                    left + "  ·  Enter로 설정", null, ("set", data), null, "\uE787")
            });
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(new[]
        {
            new LauncherItem($"시각 파싱 실패: '{q}'",
                "예: remind 15:00 보고서 제출  /  remind 오후3시 팀장보고", null, null, null, "\uE783")
        });
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Value tuples implement ITuple, so ("del", "3") passes this check, while null or other
        // data is ignored.
        if (item.Data is not ITuple tuple || tuple.Length != 2) return Task.CompletedTask;

        switch (tuple[0] as string)
        {
            case "set":
                var payloadStr = tuple[1] as string;
                if (payloadStr == null) break;

                int sepIdx = payloadStr.IndexOf('|');
                if (sepIdx < 0) break;

                string timeISO = payloadStr[..sepIdx];
                string msg     = payloadStr[(sepIdx + 1)..];

                // RoundtripKind keeps the DateTimeKind written by the O format, so the parsed time
                // matches the previewed one.
                if (!DateTime.TryParse(timeISO, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var fireAt))
                    break;

                var cts = new CancellationTokenSource();
                int id;
                lock (_lock)
                {
                    id = _nextId++;
                    _reminders.Add(new RemindEntry { Id = id, Time = fireAt, Message = msg, Cts = cts });
                    _ctsDic[id] = cts;
                }
                NotificationService.Notify("알림", $"#{id} {fireAt:HH:mm}  {msg}  설정됨");
                // The task is deliberately not awaited: Enter returns at once while the wait runs
                // in the background.
                _ = RunReminderAsync(id, fireAt, msg, cts.Token);
                break;

            case "del":
                if (tuple[1] is not string idStr || !int.TryParse(idStr, out int cancelId)) break;
                RemindEntry? target;
                lock (_lock)
                {
                    target = _reminders.FirstOrDefault(r => r.Id == cancelId);
                    if (target != null)
                        _reminders.Remove(target);
                    // After a reminder fires its source is already gone from _ctsDic, so deleting
                    // a fired entry only removes it from the list.
                    if (_ctsDic.TryGetValue(cancelId, out var cancelCts))
                    {
                        cancelCts.Cancel();
                        _ctsDic.Remove(cancelId);
                    }
                }
                if (target != null)
                    NotificationService.Notify("알림", $"#{cancelId} 알림 취소됨");
                break;

            case "clear":
                int cleared;
                lock (_lock)
                    cleared = _reminders.RemoveAll(r => r.Fired);
                NotificationService.Notify("알림", $"지난 알림 {cleared}개 정리됨");
                break;
        }

        return Task.CompletedTask;
    }

    // ── 도우미 ────────────────────────────────────────────────────────────────

    private static async Task RunReminderAsync(int id, DateTime at, string message, CancellationToken token)
    {
        try
        {
            // If the time has already passed, the delay is skipped and the reminder fires at once.
            var delay = at - DateTime.Now;
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, token);

            lock (_lock)
            {
                var entry = _reminders.FirstOrDefault(r => r.Id == id);
                // The entry is flagged instead of removed so it stays visible until "clear". If it
                // was deleted meanwhile, only the dictionary cleanup happens.
                if (entry != null) entry.Fired = true;
                _ctsDic.Remove(id);
            }

            NotificationService.Notify("⏰ 알림", $"{at:HH:mm}  {message}");
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static (string time, string message) SplitTimeAndMessage(string q)
    {
        // Splits on the first space only, so the message keeps its inner spaces. An empty string
        // gives ("", "").
        var parts = q.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return ("", "");
        return (parts[0], parts.Length > 1 ? parts[1] : "");
    }

    private static bool TryParseTime(string s, out DateTime result)
    {
        result = DateTime.MinValue;
        s = s.Trim();

        // HH:mm
        if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^\d{1,2}:\d{2}$"))
        {
            var parts = s.Split(':');
            if (int.TryParse(parts[0], out int h) && int.TryParse(parts[1], out int min) &&
                h is >= 0 and <= 23 && min is >= 0 and <= 59)
            {
                result = DateTime.Today.AddHours(h).AddMinutes(min);
                // A time at or before now is moved to tomorrow. At 16:00, "15:00" becomes 15:00
                // the next day.
                if (result <= DateTime.Now) result = result.AddDays(1);
                return true;
            }
        }

        // 오전/오후 N시 M분
        var m = System.Text.RegularExpressions.Regex.Match(s, @"^(오전|오후)?(\d{1,2})시(?:(\d{1,2})분)?$");
        if (m.Success)
        {
            string period = m.Groups[1].Value;
            if (!int.TryParse(m.Groups[2].Value, out int h)) return false;

            string minStr = m.Groups[3].Value;
            // Group 3 is either empty or one to two digits, so the fallback to 0 only covers the
            // case with no minutes.
            int    min    = string.IsNullOrEmpty(minStr) ? 0 : (int.TryParse(minStr, out int mv) ? mv : 0);

            // "오후3시" becomes 15. "오후12시" stays 12. "오전12시" becomes 0 (midnight).
            if (period == "오후" && h < 12) h += 12;
            if (period == "오전" && h == 12) h = 0;
            // Rejects values such as "25시" or "3시75분", since the pattern alone allows any two
            // digits.
            if (h is < 0 or > 23 || min is < 0 or > 59) return false;

            result = DateTime.Today.AddHours(h).AddMinutes(min);
            if (result <= DateTime.Now) result = result.AddDays(1);
            return true;
        }

        return false;
    }

    private static string FormatLeft(TimeSpan ts)
    {
        // Truncates rather than rounds: 45.9 seconds gives "45초 후", and 59 minutes 59 seconds
        // gives "59분 후".
        if (ts.TotalSeconds < 60) return $"{(int)ts.TotalSeconds}초 후";
        if (ts.TotalMinutes < 60) return $"{(int)ts.TotalMinutes}분 후";
        int h = (int)ts.TotalHours;
        // 90 minutes gives h = 1 and m = 30, so "1시간 30분 후". Exactly 120 minutes gives "2시간 후".
        int m = (int)(ts.TotalMinutes - h * 60);
        return m > 0 ? $"{h}시간 {m}분 후" : $"{h}시간 후";
    }

    private sealed class RemindEntry
    {
        public int Id { get; set; }
        public DateTime Time { get; set; }
        public bool Fired { get; set; }
        public CancellationTokenSource? Cts { get; set; }
        public string Message { get; set; } = "";
    }
}
