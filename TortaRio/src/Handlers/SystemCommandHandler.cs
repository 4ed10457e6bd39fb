/*
 * Turns "/" queries into launcher items and runs the chosen one. GetItemsAsync sends the trimmed,
 * lowercased query down one of three paths: a timer, a clock-time alarm, or a filter over the
 * fixed command list. Each actionable item carries a Func<Task>, and ExecuteAsync runs it later.
 * Timers and alarms both end in StartTimerAsync, which waits and then raises a notification.
 * Restart, shutdown, log out and empty recycle bin ask through a Yes/No dialog before calling
 * Windows.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;
using TortaRio.Views;

namespace TortaRio.Handlers;

/// <summary>
/// 시스템 명령 핸들러. "/" 프리픽스로 활성화.
/// 예: /, /lock, /shutdown, /restart, /sleep, /recycle, /logout, /timer, /alarm
/// 위험한 명령(종료/재시작)은 실행 전 확인 메시지 표시.
/// </summary>
public class SystemCommandHandler : IActionHandler
{
    /// <summary>
    /// Queries reach this handler only after the "/" prefix, so GetItemsAsync sees "timer 5m"
    /// rather than "/timer 5m".
    /// </summary>
    public string Prefix => "/";

    public PluginMetadata Metadata => new(
        Id:          "SystemCommands",
        Name:        "SystemCommands",
        Description: "시스템 명령 — / 뒤에 명령 입력",
        Version:     "1.0",
        Author:      "AX");

    private readonly TortaRio.Services.SettingsService _settings;

    public SystemCommandHandler(TortaRio.Services.SettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Nothing runs here: every branch builds its list at once and returns a completed task, so the
    /// cancellation token is never checked.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var cfg = _settings.Settings.SystemCommands;
        var q   = query.Trim().ToLowerInvariant();

        // ── /timer [Xm/Xh/Xs] [레이블] — 다중 단위 지원 (예: 1h30m, 45m, 90s) ──
        if (q.StartsWith("timer"))
        {
            // Any query starting with "timer" lands here, including words that only begin with it;
            // for "timerx" the rest is "x", which fails to parse.
            var rest = query.Trim()["timer".Length..].Trim();

            var results = new List<LauncherItem>();
            if (string.IsNullOrEmpty(rest))
            {
                results.Add(new LauncherItem(
                    "타이머 — 시간을 입력하세요",
                    "예: /timer 5m · /timer 1h30m · /timer 30s 회의",
                    null, null, null, "\uE916"));
                return Task.FromResult<IEnumerable<LauncherItem>>(results);
            }

            // Only the first space separates the duration from the label, so "30s team meeting"
            // gives duration "30s" and label "team meeting".
            var parts = rest.Split(' ', 2);
            var durationStr = parts[0];
            var label       = parts.Length > 1 ? parts[1].Trim() : "";

            // The timer pattern also matches an empty string, which parses to 0 seconds; the
            // seconds > 0 check routes that case to the format error item.
            if (TryParseTimer(durationStr, out var seconds) && seconds > 0)
            {
                var display = FormatDuration(seconds);
                var title   = string.IsNullOrEmpty(label) ? $"타이머 {display}" : $"타이머 {display} — {label}";
                // If there is no label, the notification text is the formatted duration.
                results.Add(new LauncherItem(
                    title,
                    $"{display} 후 알림  ·  Enter로 시작",
                    null,
                    (Func<Task>)(() => StartTimerAsync(seconds, label.Length > 0 ? label : display)),
                    null,
                    "\uE916"));
            }
            else
            {
                results.Add(new LauncherItem(
                    "형식 오류",
                    "예: /timer 5m · /timer 1h30m · /timer 90s",
                    null, null, null, "\uEA39"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // ── /alarm HH:MM [레이블] ────────────────────────────────
        if (q.StartsWith("alarm"))
        {
            var rest = query.Trim()["alarm".Length..].Trim();
            var results = new List<LauncherItem>();

            if (string.IsNullOrEmpty(rest))
            {
                results.Add(new LauncherItem(
                    "알람 — 시각을 입력하세요",
                    "예: /alarm 14:30 · /alarm 9:00",
                    null, null, null, "\uE916"));
                return Task.FromResult<IEnumerable<LauncherItem>>(results);
            }

            // HH:MM 형식 파싱
            var m = _alarmRe.Match(rest.Split(' ')[0]);
            if (m.Success)
            {
                // The alarm pattern takes one or two hour digits and exactly two minute digits, so
                // "9:00" and "09:00" both match but "9:0" does not.
                var hh     = int.Parse(m.Groups[1].Value);
                var mm     = int.Parse(m.Groups[2].Value);
                // The label is everything after the first space in the trimmed rest.
                var label  = rest.Contains(' ') ? rest[(rest.IndexOf(' ') + 1)..] : "";

                // The pattern accepts values like 99:99, so this range check is what limits input
                // to real clock times.
                if (hh is >= 0 and <= 23 && mm is >= 0 and <= 59)
                {
                    var target = DateTime.Today.AddHours(hh).AddMinutes(mm);
                    // A time at or before now moves to the next day. At 15:00, "/alarm 14:30"
                    // targets tomorrow 14:30; diff is then 84600 seconds, shown as "23시간 30분".
                    if (target <= DateTime.Now) target = target.AddDays(1); // 내일
                    // The delay is fixed when the list is built, not when Enter is pressed, so a
                    // pause before starting makes the alarm fire that much later than the shown
                    // time.
                    var diff   = (int)(target - DateTime.Now).TotalSeconds;
                    var timeStr = target.ToString("HH:mm");

                    results.Add(new LauncherItem(
                        $"알람  {timeStr}  {(target.Date > DateTime.Today ? "(내일)" : "")}",
                        $"{FormatDuration(diff)} 후 알림  ·  Enter로 시작  {(label.Length > 0 ? $"— {label}" : "")}".Trim(),
                        null,
                        (Func<Task>)(() => StartTimerAsync(diff, label.Length > 0 ? label : $"{timeStr} 알람")),
                        null,
                        "\uE916"));
                }
                else
                {
                    results.Add(new LauncherItem("시각 범위 오류", "00:00 ~ 23:59 범위로 입력하세요", null, null, null, "\uEA39"));
                }
            }
            else
            {
                results.Add(new LauncherItem("형식 오류", "예: /alarm 14:30 · /alarm 09:00", null, null, null, "\uEA39"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // Tuple fields in order: key, title, subtitle, icon, visible flag from settings, action.
        // The dock entry is always visible.
        var all = new[]
        {
            ("lock",     "화면 잠금",      "현재 세션을 잠급니다",               "\uE72E", cfg.ShowLock,       (Func<Task>)LockAsync),
            ("sleep",    "절전 모드",       "시스템을 절전 상태로 전환합니다",    "\uEC46", cfg.ShowSleep,      (Func<Task>)SleepAsync),
            ("restart",  "재시작",          "컴퓨터를 재시작합니다",             "\uE777", cfg.ShowRestart,    (Func<Task>)RestartAsync),
            ("shutdown", "시스템 종료",     "컴퓨터를 종료합니다",              "\uE7E8", cfg.ShowShutdown,   (Func<Task>)ShutdownAsync),
            ("hibernate","최대 절전",       "최대 절전 모드로 전환합니다",       "\uEC46", cfg.ShowHibernate,  (Func<Task>)HibernateAsync),
            ("logout",   "로그아웃",        "현재 사용자 세션에서 로그아웃합니다","\uF3B1", cfg.ShowLogout,     (Func<Task>)LogoutAsync),
            ("recycle",  "휴지통 비우기",   "휴지통의 모든 파일을 영구 삭제합니다","\uE74D", cfg.ShowRecycleBin, (Func<Task>)EmptyRecycleBinAsync),
            ("dock",     "독 바 표시/숨기기","화면 하단 독 바를 표시하거나 숨깁니다","\uE8A0", true,             (Func<Task>)ToggleDockAsync),
        };

        IEnumerable<LauncherItem> matched = all
            .Where(c => c.Item5)  // 설정별 표시 여부
            .Where(c =>
            {
                // With an empty query every visible command is listed.
                if (string.IsNullOrEmpty(q)) return true;
                // A key must start with the query, but a title only has to contain it.
                if (c.Item1.StartsWith(q) || c.Item2.Contains(q)) return true;
                // 별칭 매칭 — settings에 등록된 별칭도 검색 대상
                return cfg.CommandAliases.TryGetValue(c.Item1, out var aliases)
                    && aliases.Any(a => a.StartsWith(q, StringComparison.OrdinalIgnoreCase));
            })
            .Select(c => new LauncherItem(c.Item2, c.Item3, null, c.Item6, null, c.Item4));

        // ToList evaluates the filter now, so later settings changes do not affect an already
        // returned list.
        return Task.FromResult(matched.ToList().AsEnumerable());
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // For timer and alarm items, awaiting the action means this call finishes only after the
        // whole delay and the notification.
        if (item.Data is Func<Task> action)
            await action();
    }

    // ── 타이머/알람 ──────────────────────────────────────────────

    static readonly Regex _timerRe = new(
        @"^(?:(?:(\d+)h)?(?:(\d+)m)?(?:(\d+)s)?)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    static readonly Regex _alarmRe = new(
        @"^(\d{1,2}):(\d{2})$",
        RegexOptions.Compiled);

    /// <summary>
    /// Task.Delay throws for negative seconds; both callers pass only values above zero.
    /// </summary>
    static async Task StartTimerAsync(int totalSeconds, string label)
    {
        await Task.Delay(TimeSpan.FromSeconds(totalSeconds));
        NotificationService.Notify("⏰ 타이머 완료", label);
    }

    static bool TryParseTimer(string s, out int totalSeconds)
    {
        totalSeconds = 0;
        var lower = s.ToLowerInvariant();
        var match = _timerRe.Match(lower);
        if (!match.Success) return false;
        // Groups that are absent count as zero, and h, m and s must appear in that order. "1h30m"
        // gives 3600 + 1800 = 5400 seconds, while "30m1h" does not match.
        if (!long.TryParse(match.Groups[1].Success ? match.Groups[1].Value : "0", out var h)) return false;
        if (!long.TryParse(match.Groups[2].Success ? match.Groups[2].Value : "0", out var m)) return false;
        if (!long.TryParse(match.Groups[3].Success ? match.Groups[3].Value : "0", out var sec)) return false;
        // Task.Delay accepts at most int.MaxValue milliseconds.
        double total = h * 3600.0 + m * 60.0 + sec;
        if (total > int.MaxValue / 1000) return false;
        totalSeconds = (int)total;
        return true;
    }

    static string FormatDuration(int totalSeconds)
    {
        // Once there are hours, seconds are dropped, and minutes too if they are zero. 5400 gives
        // "1시간 30분", 3605 gives "1시간" and 90 gives "1분 30초".
        int h  = totalSeconds / 3600;
        int m  = (totalSeconds % 3600) / 60;
        int s  = totalSeconds % 60;
        if (h > 0 && m > 0) return $"{h}시간 {m}분";
        if (h > 0)          return $"{h}시간";
        if (m > 0 && s > 0) return $"{m}분 {s}초";
        if (m > 0)          return $"{m}분";
        return $"{s}초";
    }

    // ── P/Invoke ─────────────────────────────────────────────────

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ExitWindowsEx(uint uFlags, uint dwReason);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);

    private static App? CurrentApp => System.Windows.Application.Current as App;

    // ── 명령 구현 ────────────────────────────────────────────────

    private static Task LockAsync()
    {
        // The return value of LockWorkStation is ignored, so a failure to lock gives no error.
        LockWorkStation();
        return Task.CompletedTask;
    }

    private static Task SleepAsync()
    {
        // The two false arguments ask Windows not to force the suspend and to keep wake events
        // enabled; the same holds for hibernate below.
        System.Windows.Forms.Application.SetSuspendState(
            System.Windows.Forms.PowerState.Suspend, false, false);
        return Task.CompletedTask;
    }

    private static Task HibernateAsync()
    {
        System.Windows.Forms.Application.SetSuspendState(
            System.Windows.Forms.PowerState.Hibernate, false, false);
        return Task.CompletedTask;
    }

    private static Task RestartAsync()
    {
        // The dialog is shown synchronously, so this call blocks until the user answers.
        var result = CustomMessageBox.Show(
            "컴퓨터를 재시작하시겠습니까?\n저장되지 않은 작업이 있으면 먼저 저장하세요.",
            "재시작 확인",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // "/t 5" gives a five-second grace period before the restart; "/c" sets the message
        // Windows shows meanwhile.
        if (result == MessageBoxResult.Yes)
            Process.Start(new ProcessStartInfo("shutdown", "/r /t 5 /c \"AX Copilot에 의해 재시작됩니다.\"")
            {
                UseShellExecute = true,
                CreateNoWindow  = true,
            });

        return Task.CompletedTask;
    }

    private static Task ShutdownAsync()
    {
        var result = CustomMessageBox.Show(
            "컴퓨터를 종료하시겠습니까?\n저장되지 않은 작업이 있으면 먼저 저장하세요.",
            "종료 확인",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Same as restart but with "/s", which powers the machine off.
        if (result == MessageBoxResult.Yes)
            Process.Start(new ProcessStartInfo("shutdown", "/s /t 5 /c \"AX Copilot에 의해 종료됩니다.\"")
            {
                UseShellExecute = true,
                CreateNoWindow  = true,
            });

        return Task.CompletedTask;
    }

    private static Task LogoutAsync()
    {
        var result = CustomMessageBox.Show(
            "로그아웃하시겠습니까?",
            "로그아웃 확인",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
            ExitWindowsEx(0, 0);    // EWX_LOGOFF = 0

        return Task.CompletedTask;
    }

    private static Task EmptyRecycleBinAsync()
    {
        var result = CustomMessageBox.Show(
            "휴지통을 비우시겠습니까?\n삭제된 파일은 복구할 수 없습니다.",
            "휴지통 비우기",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // A null root path empties the recycle bins on all drives.
        if (result == MessageBoxResult.Yes)
            // SHERB_NOCONFIRMATION(1) | SHERB_NOPROGRESSUI(2) | SHERB_NOSOUND(4)
            SHEmptyRecycleBin(IntPtr.Zero, null, 7);

        return Task.CompletedTask;
    }

    private static Task ToggleDockAsync()
    {
        // Invoke marshals to the WPF UI thread, because ExecuteAsync may be called from another
        // thread and the dock bar is a UI object. If the current application is not an App,
        // nothing happens.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            CurrentApp?.ToggleDockBar();
        });
        return Task.CompletedTask;
    }

}
