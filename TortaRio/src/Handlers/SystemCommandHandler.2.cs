/*
 * Turns launcher queries after the "/" prefix into actionable items: a countdown timer, a
 * clock-time alarm, or one of the fixed system commands filtered by settings and aliases.
 * GetItemsAsync builds each item with a Func<Task> that runs the command. ExecuteAsync later
 * invokes that delegate. Timers and alarms both end in StartTimerAsync, which waits and then
 * raises a notification. The power and session actions call Win32 functions or the shutdown tool,
 * and the destructive ones first ask for confirmation through a modal dialog.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using Application = System.Windows.Application;
using TortaRio.Services;
using TortaRio.SDK;
using CustomMessageBox = TortaRio.Views.CustomMessageBox;

namespace TortaRio.Handlers;

public class SystemCommandHandler : IActionHandler
{
    private readonly SettingsService _settings;

    /// <summary>
    /// Only the service is kept, and Settings is read again on every query, so visibility flags and
    /// aliases edited later take effect on the next keystroke.
    /// </summary>
    public SystemCommandHandler(SettingsService settings) => _settings = settings;

    public string Prefix => "/";

    /// <summary>
    /// A fresh metadata record is built on every read.
    /// </summary>
    public PluginMetadata Metadata => new(
        "SystemCommands",
        "시스템 명령 — / 뒤에 명령 입력",
        "1.0",
        "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var cfg   = _settings.Settings.SystemCommands;
        // The lowercased copy is used only for matching; argument text such as labels is sliced
        // from the original query so its case is preserved.
        var q     = query.Trim().ToLowerInvariant();

        // 타이머 명령: /timer 5m, /timer 30s, /timer 1h30m
        if (q.StartsWith("timer"))
        {
            // Any query starting with "timer" lands here, so "timer5m" also yields the argument
            // "5m".
            var rest = query.Trim()["timer".Length..].Trim();
            var tItems = new List<LauncherItem>();
            if (string.IsNullOrEmpty(rest))
            {
                tItems.Add(new LauncherItem("타이머 — 시간을 입력하세요",
                    "예: /timer 5m · /timer 1h30m · /timer 30s 회의",
                    null, null, Symbol: "\uE916"));
                return Task.FromResult<IEnumerable<LauncherItem>>(tItems);
            }
            // Only the first space separates the duration from the label, so "30s team meeting"
            // gives duration "30s" and label "team meeting".
            var tParts = rest.Split(' ', 2);
            var timeStr = tParts[0];
            var label   = tParts.Length > 1 ? tParts[1].Trim() : "";

            // The pattern makes every unit optional, so an empty token still matches and parses to
            // zero; the totalSeconds > 0 check turns that into the format-error item.
            if (TryParseTimer(timeStr, out int totalSeconds) && totalSeconds > 0)
            {
                var display = FormatDuration(totalSeconds);
                var name    = string.IsNullOrEmpty(label) ? $"타이머 {display}" : $"타이머 {display} — {label}";
                tItems.Add(new LauncherItem(name,
                    $"{display} 후 알림  ·  Enter로 시작",
                    null, new Func<Task>(() => StartTimerAsync(totalSeconds, label.Length > 0 ? label : display)),
                    Symbol: "\uE916"));
            }
            else
            {
                tItems.Add(new LauncherItem("형식 오류",
                    "예: /timer 5m · /timer 1h30m · /timer 90s",
                    null, null, Symbol: "\uEA39"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(tItems);
        }

        // 알람 명령: /alarm 14:30, /alarm 9:00
        if (q.StartsWith("alarm"))
        {
            var rest = query.Trim()["alarm".Length..].Trim();
            var aItems = new List<LauncherItem>();
            if (string.IsNullOrEmpty(rest))
            {
                aItems.Add(new LauncherItem("알람 — 시각을 입력하세요",
                    "예: /alarm 14:30 · /alarm 9:00",
                    null, null, Symbol: "\uE916"));
                return Task.FromResult<IEnumerable<LauncherItem>>(aItems);
            }

            // Only the first token must be H:MM or HH:MM, so "9:00" matches but "9:5" fails with a
            // format error.
            var m = _alarmRe.Match(rest.Split(' ')[0]);
            if (m.Success)
            {
                int hh = int.Parse(m.Groups[1].Value);
                int mm = int.Parse(m.Groups[2].Value);
                // Everything after the first space becomes the label.
                var label = rest.Contains(' ') ? rest[(rest.IndexOf(' ') + 1)..] : "";

                // The regex accepts values such as 24:00 or 9:75, so the range is checked here
                // instead.
                if (hh is >= 0 and <= 23 && mm is >= 0 and <= 59)
                {
                    var now   = DateTime.Now;
                    var alarm = DateTime.Today.AddHours(hh).AddMinutes(mm);
                    // For example, at 15:00 a request for 14:30 becomes 14:30 tomorrow, 84600
                    // seconds away.
                    if (alarm <= now) alarm = alarm.AddDays(1);  // 이미 지난 시각 → 내일
                    // The cast truncates fractional seconds.
                    int secondsUntil = (int)(alarm - now).TotalSeconds;
                    var timeStr = alarm.ToString("HH:mm");
                    aItems.Add(new LauncherItem($"알람  {timeStr}  {(alarm.Date > DateTime.Today ? "(내일)" : "")}",
                        $"{FormatDuration(secondsUntil)} 후 알림  ·  Enter로 시작  {(label.Length > 0 ? $"— {label}" : "")}".Trim(),
                        null, new Func<Task>(() => StartTimerAsync(secondsUntil, label.Length > 0 ? label : $"{timeStr} 알람")),
                        Symbol: "\uE916"));
                }
                else
                {
                    aItems.Add(new LauncherItem("시각 범위 오류",
                        "00:00 ~ 23:59 범위로 입력하세요",
                        null, null, Symbol: "\uEA39"));
                }
            }
            else
            {
                aItems.Add(new LauncherItem("형식 오류",
                    "예: /alarm 14:30 · /alarm 09:00",
                    null, null, Symbol: "\uEA39"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(aItems);
        }

        // 기본 시스템 명령
        var all = new List<(string Key, string Name, string Sub, string Icon, bool Visible, Func<Task> Action)>
        {
            ("lock",      "화면 잠금",   "현재 세션을 잠급니다",              "\uE72E", cfg.ShowLock,       LockAsync),
            ("sleep",     "절전 모드",   "시스템을 절전 상태로 전환합니다",     "\uEC46", cfg.ShowSleep,      SleepAsync),
            ("restart",   "재시작",      "컴퓨터를 재시작합니다",              "\uE777", cfg.ShowRestart,    RestartAsync),
            ("shutdown",  "시스템 종료", "컴퓨터를 종료합니다",                "\uE7E8", cfg.ShowShutdown,   ShutdownAsync),
            ("hibernate", "최대 절전",   "최대 절전 모드로 전환합니다",         "\uEC46", cfg.ShowHibernate,  HibernateAsync),
            ("logout",    "로그아웃",    "현재 사용자 세션에서 로그아웃합니다",   "\uF3B1", cfg.ShowLogout,     LogoutAsync),
            ("recycle",   "휴지통 비우기","휴지통의 모든 파일을 영구 삭제합니다", "\uE74D", cfg.ShowRecycleBin, EmptyRecycleBinAsync),
            ("dock",      "독 바 표시/숨기기", "화면 하단 독 바를 표시하거나 숨깁니다", "\uE8A0", true, ToggleDockAsync),
        };

        // Hidden commands are dropped first. An empty query lists every visible one. Otherwise a
        // command matches on a key prefix, a substring of its display name, or a case-insensitive
        // prefix of any configured alias.
        var items = all
            .Where(c => c.Visible)
            .Where(c => string.IsNullOrEmpty(q)
                        || c.Key.StartsWith(q)
                        || c.Name.Contains(q)
                        || (cfg.CommandAliases.TryGetValue(c.Key, out var aliases) && aliases.Any(a => a.StartsWith(q, StringComparison.OrdinalIgnoreCase))))
            .Select(c => new LauncherItem(c.Name, c.Sub, null, c.Action, Symbol: c.Icon))
            .ToList();

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Items whose Data is not a Func<Task>, such as the hint and error entries, do nothing.
        if (item.Data is Func<Task> action)
            await action();
    }

    // ─── 타이머 정규식 & 파서 ────────────────────────────────────────────

    private static readonly Regex _timerRe = new(
        @"^(?:(?:(\d+)h)?(?:(\d+)m)?(?:(\d+)s)?)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Minutes must be exactly two digits; the hour may have one or two.
    /// </summary>
    private static readonly Regex _alarmRe = new(
        @"^(\d{1,2}):(\d{2})$",
        RegexOptions.Compiled);

    private static bool TryParseTimer(string s, out int totalSeconds)
    {
        totalSeconds = 0;
        // The input is lowercased before matching.
        var m = _timerRe.Match(s.ToLowerInvariant());
        if (!m.Success) return false;
        // Unmatched groups count as zero. A digit run too long for a long makes TryParse fail, so
        // the whole parse is rejected instead of overflowing.
        if (!long.TryParse(m.Groups[1].Success ? m.Groups[1].Value : "0", out var h)) return false;
        if (!long.TryParse(m.Groups[2].Success ? m.Groups[2].Value : "0", out var mi)) return false;
        if (!long.TryParse(m.Groups[3].Success ? m.Groups[3].Value : "0", out var se)) return false;
        // Task.Delay accepts at most int.MaxValue milliseconds.
        double total = h * 3600.0 + mi * 60.0 + se;
        // int.MaxValue / 1000 is 2147483 seconds, roughly 24.8 days. "1h30m" gives 3600 + 1800 =
        // 5400 and passes.
        if (total > int.MaxValue / 1000) return false;
        totalSeconds = (int)total;
        return true;
    }

    /// <summary>
    /// Shows at most two units and drops the smallest when hours are present. 5400 gives "1시간 30분",
    /// 3661 gives "1시간 1분", 90 gives "1분 30초", and 0 gives "0초".
    /// </summary>
    private static string FormatDuration(int totalSeconds)
    {
        int h  = totalSeconds / 3600;
        int mi = totalSeconds % 3600 / 60;
        int se = totalSeconds % 60;
        if (h > 0 && mi > 0) return $"{h}시간 {mi}분";
        if (h > 0)           return $"{h}시간";
        if (mi > 0 && se > 0) return $"{mi}분 {se}초";
        if (mi > 0)          return $"{mi}분";
        return $"{se}초";
    }

    private static async Task StartTimerAsync(int totalSeconds, string label)
    {
        // No cancellation token is passed, so a started timer runs until it fires.
        await Task.Delay(TimeSpan.FromSeconds(totalSeconds));
        NotificationService.Notify("⏰ 타이머 완료", label);
    }

    // ─── P/Invoke ────────────────────────────────────────────────────────

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ExitWindowsEx(uint uFlags, uint dwReason);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);

    // ─── 액션 구현 ────────────────────────────────────────────────────────

    private static Task LockAsync()
    {
        // The Boolean result is ignored.
        LockWorkStation();
        return Task.CompletedTask;
    }

    /// <summary>절전 모드 전환.</summary>
    private static Task SleepAsync()
    {
        // Both later flags are false, so the suspend is not forced and wake events stay enabled.
        System.Windows.Forms.Application.SetSuspendState(
            System.Windows.Forms.PowerState.Suspend, false, false);
        return Task.CompletedTask;
    }

    /// <summary>최대 절전 모드 전환.</summary>
    private static Task HibernateAsync()
    {
        System.Windows.Forms.Application.SetSuspendState(
            System.Windows.Forms.PowerState.Hibernate, false, false);
        return Task.CompletedTask;
    }

    private static Task RestartAsync()
    {
        var confirm = CustomMessageBox.Show(
            "컴퓨터를 재시작하시겠습니까?\n저장되지 않은 작업이 있으면 먼저 저장하세요.",
            "재시작 확인",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm == MessageBoxResult.Yes)
        {
            // /t 5 delays the restart by five seconds, and /c shows the quoted message to the
            // user.
            Process.Start(new ProcessStartInfo("shutdown", "/r /t 5 /c \"AX Copilot에 의해 재시작됩니다.\"")
            {
                UseShellExecute = true,
                CreateNoWindow  = true
            });
        }
        return Task.CompletedTask;
    }

    private static Task ShutdownAsync()
    {
        var confirm = CustomMessageBox.Show(
            "컴퓨터를 종료하시겠습니까?\n저장되지 않은 작업이 있으면 먼저 저장하세요.",
            "종료 확인",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm == MessageBoxResult.Yes)
        {
            // Same as restart but with /s, which shuts the machine down after the same five-second
            // delay.
            Process.Start(new ProcessStartInfo("shutdown", "/s /t 5 /c \"AX Copilot에 의해 종료됩니다.\"")
            {
                UseShellExecute = true,
                CreateNoWindow  = true
            });
        }
        return Task.CompletedTask;
    }

    private static Task LogoutAsync()
    {
        var confirm = CustomMessageBox.Show(
            "로그아웃하시겠습니까?",
            "로그아웃 확인",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm == MessageBoxResult.Yes)
            ExitWindowsEx(0, 0); // EWX_LOGOFF = 0

        return Task.CompletedTask;
    }

    private static Task EmptyRecycleBinAsync()
    {
        var confirm = CustomMessageBox.Show(
            "휴지통을 비우시겠습니까?\n삭제된 파일은 복구할 수 없습니다.",
            "휴지통 비우기",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm == MessageBoxResult.Yes)
            SHEmptyRecycleBin(IntPtr.Zero, null,
                0x00000001 | 0x00000002 | 0x00000004); // NOCONFIRMATION | NOPROGRESSUI | NOSOUND

        return Task.CompletedTask;
    }

    private static Task ToggleDockAsync()
    {
        // Invoke marshals the toggle onto the UI thread and blocks until it finishes. If the
        // current application is not App, nothing happens.
        Application.Current.Dispatcher.Invoke(() =>
            (Application.Current as App)?.ToggleDockBar());
        return Task.CompletedTask;
    }
}
