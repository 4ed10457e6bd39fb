/*
 * Runs background countdown timers from launcher queries and lists or cancels the ones still
 * running. GetItemsAsync turns the query into suggestion items whose Data tuple, ("start",
 * seconds), ("stop", id) or ("stop_all", ""), tells ExecuteAsync what to do when the item is
 * chosen. A start adds an entry to a static list shared by every handler instance, then leaves a
 * fire-and-forget RunTimerAsync task to remove the entry and notify when time is up. Stop removes
 * the entry and cancels its token. The list and the id counter are touched only under _lock.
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
/// 타이머 핸들러 — 초/분/시간 단위 타이머 설정.
///
/// 사용법: timer <시간|명령어>
///   timer 30        — 30초 타이머
///   timer 5m        — 5분 타이머
///   timer 1h30m     — 1시간 30분 타이머
///   timer stop      — 모든 타이머 취소
///   timer stop 3    — 3번 타이머 취소
///
/// Enter → 타이머 시작 (완료 시 알림 표시), stop → 취소
/// </summary>
public class TimerHandler : IActionHandler
{
    /// <summary>
    /// Static, so every TimerHandler instance sees and cancels the same timers; each access takes
    /// _lock because timer tasks remove entries from other threads.
    /// </summary>
    private static readonly List<TimerEntry> _timers = new();
    private static readonly object _lock = new();
    /// <summary>
    /// Incremented only inside _lock, so ids are unique and rise in start order; they are not
    /// reused after a timer ends.
    /// </summary>
    private static int _nextId = 1;

    public string Prefix => "timer";
    public PluginMetadata Metadata => new(
        "Timer",
        "타이머·알람 — 초/분/시간 단위 백그라운드 타이머",
        "1.0",
        "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var input = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(input))
        {
            items.Add(new LauncherItem("타이머·알람", "timer 30  /  timer 5m  /  timer 1h30m  /  timer stop", null, null, null, "\uE916"));
            items.Add(new LauncherItem("사용법", "timer <시간>  · 예: 30(초) / 5m / 1h30m / 2h", null, null, null, "\uE916"));
            AddRunningTimers(items);
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Only the first word is read as the command or duration, so in "1h 30m" the "30m" is
        // ignored.
        var parts = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var cmd = parts[0].ToLowerInvariant();

        if (cmd is "stop" or "cancel" or "취소")
        {
            lock (_lock)
            {
                if (_timers.Count == 0)
                {
                    items.Add(new LauncherItem("실행 중인 타이머 없음", "취소할 타이머가 없습니다", null, null, null, "\uE916"));
                    return Task.FromResult<IEnumerable<LauncherItem>>(items);
                }

                // A numeric second word selects one timer; without it, or if it is not a number,
                // the code falls through to the cancel-all listing.
                if (parts.Length >= 2 && int.TryParse(parts[1], out var stopId))
                {
                    var t = _timers.FirstOrDefault(x => x.Id == stopId);
                    if (t != null)
                        items.Add(new LauncherItem($"타이머 #{t.Id} '{t.Label}' 취소", "Enter로 취소합니다", null, ("stop", stopId.ToString()), null, "\uE916"));
                    else
                        items.Add(new LauncherItem($"타이머 #{stopId}를 찾을 수 없습니다", "timer 명령으로 목록을 확인하세요", null, null, null, "\uE783"));
                    return Task.FromResult<IEnumerable<LauncherItem>>(items);
                }

                // timer stop — 모두 취소
                items.Add(new LauncherItem($"모든 타이머 취소 ({_timers.Count}개)", "Enter로 모두 취소합니다", null, ("stop_all", ""), null, "\uE916"));
                foreach (var t in _timers)
                    items.Add(new LauncherItem($"  #{t.Id} {t.Label}", $"시작: {t.StartAt:HH:mm:ss}  남은: {Remaining(t)}", null, ("stop", t.Id.ToString()), null, "\uE916"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // timer <time>
        if (TryParseTime(cmd, out var duration) && duration > TimeSpan.Zero)
        {
            var label = FormatDuration(duration);
            var endTime = DateTime.Now.Add(duration);
            // The seconds are carried as text in Data and parsed back in ExecuteAsync; nothing
            // starts until that item is executed.
            items.Add(new LauncherItem($"⏱ {label} 타이머 시작", $"완료: {endTime:HH:mm:ss}  · Enter로 시작", null, ("start", DurationToSeconds(duration).ToString()), null, "\uE916"));
            items.Add(new LauncherItem("완료 예정", $"{endTime:HH:mm:ss}", null, null, null, "\uE916"));
            items.Add(new LauncherItem("경과 시간", label, null, null, null, "\uE916"));
            AddRunningTimers(items);
        }
        else
        {
            items.Add(new LauncherItem($"형식 오류: '{input}'", "예: timer 30  /  timer 5m  /  timer 1h30m  /  timer stop", null, null, null, "\uE783"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // The start time and duration are recorded here, not at preview time, so the finish time
        // shown in the list can be slightly earlier than the real one.
        if (item.Data is ("start", string secStr) && long.TryParse(secStr, out var seconds))
        {
            var duration = TimeSpan.FromSeconds(seconds);
            var label = FormatDuration(duration);
            var cts = new CancellationTokenSource();

            int id;
            lock (_lock)
            {
                id = _nextId++;
                _timers.Add(new TimerEntry(id, label, duration, DateTime.Now, cts));
            }

            NotificationService.Notify("Timer", $"⏱ #{id} {label} 타이머 시작됩니다.");
            // The task is not awaited, so ExecuteAsync returns at once while the countdown
            // continues in the background.
            _ = RunTimerAsync(id, label, duration, cts.Token);
        }
        else if (item.Data is ("stop", string idStr))
        {
            if (!int.TryParse(idStr, out var stopId)) return Task.CompletedTask;
            TimerEntry? removed = null;
            // The entry is taken off the list under the lock, but Cancel and the notification run
            // after the lock is released.
            lock (_lock)
            {
                removed = _timers.FirstOrDefault(t => t.Id == stopId);
                if (removed != null)
                    _timers.Remove(removed);
            }
            if (removed != null)
            {
                removed.Cts.Cancel();
                NotificationService.Notify("Timer", $"⏹ #{removed.Id} '{removed.Label}' 타이머가 취소되었습니다.");
            }
        }
        else if (item.Data is ("stop_all", _))
        {
            List<TimerEntry> all;
            lock (_lock)
            {
                // Copying before clearing lets the tokens be cancelled outside the lock.
                all = _timers.ToList();
                _timers.Clear();
            }
            foreach (var t in all)
                t.Cts.Cancel();
            NotificationService.Notify("Timer", $"⏹ 타이머 {all.Count}개 모두 취소됐습니다.");
        }

        return Task.CompletedTask;
    }

    private static async Task RunTimerAsync(int id, string label, TimeSpan duration, CancellationToken token)
    {
        try
        {
            // Task.Delay accepts at most int.MaxValue milliseconds (about 24.8 days), so longer
            // durations are waited out in chunks of that size.
            var maxChunk = TimeSpan.FromMilliseconds(int.MaxValue);
            var remaining = duration;
            while (remaining > TimeSpan.Zero)
            {
                var chunk = remaining > maxChunk ? maxChunk : remaining;
                await Task.Delay(chunk, token);
                remaining -= chunk;
            }
            lock (_lock)
            {
                // Matching by id makes this a no-op if a stop command already removed the entry.
                _timers.RemoveAll(t => t.Id == id);
            }
            NotificationService.Notify("⏰ 타이머 완료", $"#{id} {label} 타이머가 종료되었습니다!");
        }
        catch (OperationCanceledException)
        {
            // 취소됨 — 별도 알림 없음 (stop 처리에서 알림)
        }
    }

    /// <summary>
    /// A bare integer is seconds; otherwise h, m and s parts must appear in that order with nothing
    /// left over. Example: "1h30m" gives hours 1, then rem "30m" gives mins 30, leaving rem empty,
    /// so the result is 5400 s. With "30m1h", the text before 'h' is "30m", which fails to parse;
    /// 'm' then takes 30 and leaves "1h", so it returns false.
    /// </summary>
    private static bool TryParseTime(string s, out TimeSpan ts)
    {
        ts = TimeSpan.Zero;
        s = s.ToLowerInvariant().Trim();

        // 숫자만 → 초
        if (long.TryParse(s, out var plain))
        {
            ts = TimeSpan.FromSeconds(plain);
            return true;
        }

        // 파싱: Xh Xm Xs 형식
        bool anyParsed = false;
        long hours = 0, mins = 0, secs = 0;

        var rem = s;
        if (TryExtractUnit(ref rem, 'h', out var h)) { hours = h; anyParsed = true; }
        if (TryExtractUnit(ref rem, 'm', out var m)) { mins = m; anyParsed = true; }
        if (TryExtractUnit(ref rem, 's', out var sec)) { secs = sec; anyParsed = true; }

        if (anyParsed && rem.Length == 0)
        {
            ts = TimeSpan.FromSeconds(hours * 3600 + mins * 60 + secs);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The value is taken from the text before the first occurrence of the unit, and the rest after
    /// the unit is written back into s. When idx is 0 or less, the unit is missing or has no digits
    /// before it, and s is left unchanged.
    /// </summary>
    private static bool TryExtractUnit(ref string s, char unit, out long value)
    {
        value = 0;
        var idx = s.IndexOf(unit);
        if (idx <= 0) return false;
        if (!long.TryParse(s[..idx], out value)) return false;
        s = s[(idx + 1)..];
        return true;
    }

    /// <summary>
    /// The label is split into hours, minutes and seconds, and zero parts are dropped after the
    /// first unit. For example, 75 s gives "1분 15초" and 5400 s gives TotalMinutes 90, so h is 1, m
    /// is 30 and s is 0, giving "1시간 30분".
    /// </summary>
    private static string FormatDuration(TimeSpan ts)
    {
        if (ts.TotalSeconds < 60)
            return $"{(long)ts.TotalSeconds}초";
        if (ts.TotalMinutes < 60)
        {
            var m = (long)ts.TotalMinutes;
            var s = (long)(ts.TotalSeconds - m * 60);
            return s > 0 ? $"{m}분 {s}초" : $"{m}분";
        }
        {
            var h = (long)ts.TotalHours;
            var m = (long)(ts.TotalMinutes - h * 60);
            var s = (long)(ts.TotalSeconds - h * 3600 - m * 60);
            var result = $"{h}시간";
            if (m > 0) result += $" {m}분";
            if (s > 0) result += $" {s}초";
            return result;
        }
    }

    private static long DurationToSeconds(TimeSpan ts) => (long)ts.TotalSeconds;

    /// <summary>
    /// The remaining time is worked out from the wall clock and the stored start time, not from the
    /// running task. A timer whose delay has run out but that is still listed shows "완료".
    /// </summary>
    private static string Remaining(TimerEntry t)
    {
        var elapsed = DateTime.Now - t.StartAt;
        var left = t.Duration - elapsed;
        return left <= TimeSpan.Zero ? "완료" : FormatDuration(left);
    }

    private static void AddRunningTimers(List<LauncherItem> items)
    {
        List<TimerEntry> snapshot;
        // The snapshot is taken under the lock so that the formatting below does not hold it.
        lock (_lock) { snapshot = _timers.ToList(); }
        if (snapshot.Count == 0) return;
        items.Add(new LauncherItem($"── 실행 중인 타이머 {snapshot.Count}개 ──", "", null, null, null, "\uE916"));
        foreach (var t in snapshot)
        {
            var remaining = Remaining(t);
            items.Add(new LauncherItem($"#{t.Id}  {t.Label}", $"남은 시간: {remaining}  · 시작: {t.StartAt:HH:mm:ss}",
                null, ("stop", t.Id.ToString()), null, "\uE916"));
        }
    }

    private record TimerEntry(int Id, string Label, TimeSpan Duration, DateTime StartAt, CancellationTokenSource Cts);
}
