/*
 * Polls the saved schedule list on a thread-pool timer, runs an entry's action when its trigger
 * matches, and saves the LastRun and Enabled changes through SettingsService. Start, Stop and
 * Refresh share one lock around the single timer. Refresh turns the timer on or off depending on
 * whether any entry is enabled, so polling happens only while something can fire. On each tick,
 * ShouldFire checks the time window, the repeat guard, the day rule and an optional process
 * condition, and ExecuteAction then launches a program or shows a notification. ComputeNextRun,
 * NextOccurrence and the label helpers only serve display and never touch the timer.
 */
using System.Diagnostics;
using System.Linq;
using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// 실행 예약 스케줄러. 30초 간격으로 활성 스케줄 항목을 확인하고
/// 트리거 조건이 맞으면 지정된 동작을 실행합니다.
/// </summary>
public sealed class SchedulerService : IDisposable
{
    private readonly SettingsService _settings;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Guards creation and disposal of _timer; Monitor locks are re-entrant, so Refresh can call
    /// Start or Stop while already holding it.
    /// </summary>
    private readonly object _timerLock = new();
    /// <summary>
    /// Once set, Start and Refresh return immediately, so a disposed scheduler cannot be restarted.
    /// </summary>
    private bool _disposed;

    public SchedulerService(SettingsService settings)
    {
        _settings = settings;
    }

    // ─── Lifecycle ───────────────────────────────────────────────────────────

    public void Start()
    {
        lock (_timerLock)
        {
            if (_disposed) return;
            // A running timer is kept as it is, so repeated Start or Refresh calls do not reset
            // its schedule.
            if (_timer != null) return;
            // The first check runs 10 seconds after starting, then every 30 seconds.
            _timer = new System.Threading.Timer(OnTick, null,
                TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30));
            LogService.Info("SchedulerService 시작");
        }
    }

    public void Stop()
    {
        lock (_timerLock)
        {
            if (_timer == null) return;
            _timer.Dispose();
            _timer = null;
            LogService.Info("SchedulerService 중지");
        }
    }

    /// <summary>스케줄이 비활성화된 경우 타이머를 중지하여 불필요한 폴링을 방지.</summary>
    public void Refresh()
    {
        lock (_timerLock)
        {
            if (_disposed) return;
            if (HasEnabledSchedules())
                Start();
            else
                Stop();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }

    // ─── Core logic ──────────────────────────────────────────────────────────

    private void OnTick(object? _)
    {
        try
        {
            // If nothing is enabled, the timer stops itself and this tick ends without checking
            // entries.
            lock (_timerLock)
            {
                if (!HasEnabledSchedules())
                {
                    Stop();
                    return;
                }
            }

            var now = DateTime.Now;
            var entries = _settings.Settings.Schedules;
            bool needsSave = false;

            // Iterates over a copy, so changes to the settings list during the loop do not break
            // the enumeration.
            foreach (var entry in entries.ToList())
            {
                if (!ShouldFire(entry, now)) continue;

                LogService.Info($"스케줄 실행: '{entry.Name}' ({entry.TriggerType} {entry.TriggerTime})");
                ExecuteAction(entry);
                // LastRun is what blocks a second run on the same day, or any second run for
                // "once".
                entry.LastRun = now;
                needsSave = true;

                // 1회성은 비활성화
                if (entry.TriggerType == "once")
                    entry.Enabled = false;
            }

            if (needsSave)
            {
                _settings.Save();
                // Runs after saving, so a tick that just disabled the last one-time entry also
                // stops the timer.
                Refresh(); // 1회성 항목 실행 후 활성 스케줄이 없으면 타이머 중지
            }
        }
        catch (Exception ex) { LogService.Error("SchedulerService 오류: " + ex.Message); }
    }

    private bool HasEnabledSchedules()
    {
        return _settings.Settings.Schedules.Any(entry => entry.Enabled);
    }

    private static bool ShouldFire(ScheduleEntry entry, DateTime now)
    {
        if (!entry.Enabled) return false;

        // An unparsable TriggerTime never fires.
        if (!TimeSpan.TryParse(entry.TriggerTime, out var targetTime)) return false;

        // The target is always on today's date, so the window does not reach across midnight.
        var todayTarget = now.Date + targetTime;

        // 30초 틱 기준 허용 창: 목표 시각 ±1분
        var diff = now - todayTarget;
        // With 30-second ticks a target gets several ticks inside this window; e.g. target 08:30
        // and now 08:30:40 gives a diff of 0.67 minutes and fires, while at 08:31:10 the entry is
        // still inside but LastRun is today, so the next check rejects it.
        if (Math.Abs(diff.TotalMinutes) > 1) return false;

        // 이미 오늘 실행되었는지 확인
        if (entry.TriggerType != "once" && entry.LastRun.HasValue && entry.LastRun.Value.Date == now.Date)
            return false;

        var matches = entry.TriggerType switch
        {
            "daily"    => true,
            "weekdays" => now.DayOfWeek >= DayOfWeek.Monday && now.DayOfWeek <= DayOfWeek.Friday,
            "weekly"   => entry.WeekDays.Count > 0 && entry.WeekDays.Contains((int)now.DayOfWeek),
            "once"     => !entry.LastRun.HasValue && entry.TriggerDate != null
                          && DateTime.TryParse(entry.TriggerDate, out var d) && now.Date == d.Date,
            _          => false,
        };
        if (!matches) return false;

        // 프로세스 조건: 지정된 프로세스의 실행 여부 확인
        if (!string.IsNullOrWhiteSpace(entry.ConditionProcess))
        {
            // GetProcessesByName expects the name without its extension, so "notepad.exe" becomes
            // "notepad".
            var processName = entry.ConditionProcess.Trim().Replace(".exe", "", StringComparison.OrdinalIgnoreCase);
            bool isRunning = Process.GetProcessesByName(processName).Length != 0;
            // ConditionProcessMustRun true requires the process to be running; false requires it
            // to be absent.
            if (entry.ConditionProcessMustRun && !isRunning) return false;
            if (!entry.ConditionProcessMustRun && isRunning) return false;
        }

        return true;
    }

    private static void ExecuteAction(ScheduleEntry entry)
    {
        try
        {
            switch (entry.ActionType)
            {
                case "app":
                    if (!string.IsNullOrWhiteSpace(entry.ActionTarget))
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = entry.ActionTarget,
                            Arguments = entry.ActionArgs ?? "",
                            UseShellExecute = true,
                        });
                    break;
                case "notification":
                    var msg = string.IsNullOrWhiteSpace(entry.ActionTarget) ? entry.Name : entry.ActionTarget;
                    // The timer callback runs off the UI thread, so the notification is marshalled
                    // to the WPF dispatcher; without a current Application nothing is shown.
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                        NotificationService.Notify("[일정] " + entry.Name, msg));
                    break;
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, so OnTick still records LastRun and the entry does not
            // retry that day.
            LogService.Warn($"스케줄 액션 실행 실패 '{entry.Name}': {ex.Message}");
        }
    }

    // ─── 유틸 (UI 표시용) ────────────────────────────────────────────────────

    /// <summary>스케줄의 다음 실행 예정 시각을 계산합니다.</summary>
    public static DateTime? ComputeNextRun(ScheduleEntry entry)
    {
        if (!entry.Enabled) return null;
        if (!TimeSpan.TryParse(entry.TriggerTime, out var t)) return null;

        var now = DateTime.Now;

        // Returns null for unknown types, for weekly entries with no days, and for one-time
        // entries that already ran or whose date and time have passed.
        return entry.TriggerType switch
        {
            "once" => entry.LastRun.HasValue ? null
                : (entry.TriggerDate != null && DateTime.TryParse(entry.TriggerDate, out var d)
                    ? (d.Date + t >= now ? (DateTime?)(d.Date + t) : null)
                    : null),
            "daily"    => NextOccurrence(now, t, _ => true),
            "weekdays" => NextOccurrence(now, t, dt => dt.DayOfWeek >= DayOfWeek.Monday
                                                    && dt.DayOfWeek <= DayOfWeek.Friday),
            "weekly"   => entry.WeekDays.Count > 0
                ? NextOccurrence(now, t, dt => entry.WeekDays.Contains((int)dt.DayOfWeek))
                : null,
            _ => null,
        };
    }

    /// <summary>
    /// Checks today plus the next seven days, eight dates in all, so a weekly day equal to today
    /// whose time has passed is found a week later: on Monday at 10:00 with target 09:00 and
    /// WeekDays {1}, offset 0 is skipped as past and offset 7 returns next Monday 09:00.
    /// </summary>
    private static DateTime? NextOccurrence(DateTime now, TimeSpan t, Func<DateTime, bool> dayFilter)
    {
        // 오늘 ~ +7일 범위에서 첫 번째 유효 날짜 반환
        for (int offset = 0; offset <= 7; offset++)
        {
            var candidate = now.Date.AddDays(offset) + t;
            // A candidate equal to now counts as past, so a returned time is always strictly in
            // the future.
            if (candidate <= now) continue;
            if (dayFilter(candidate)) return candidate;
        }
        return null;
    }

    public static string TriggerLabel(ScheduleEntry e) => e.TriggerType switch
    {
        "daily"    => "매일",
        "weekdays" => "주중(월~금)",
        "weekly"   => WeekDayLabel(e.WeekDays),
        "once"     => "한번(" + e.TriggerDate + ")",
        _          => e.TriggerType,
    };

    /// <summary>
    /// Sorts the day numbers and maps them through DayShort, so {5, 1} shows Monday before Friday.
    /// </summary>
    private static string WeekDayLabel(List<int> days)
    {
        if (days.Count == 0) return "매주(요일 미지정)";
        var names = days
            .OrderBy(d => d)
            .Select(d => DayShort[d]);
        return "매주 " + string.Join(", ", names);
    }

    private static readonly string[] DayShort = { "일", "월", "화", "수", "목", "금", "토" };
}
