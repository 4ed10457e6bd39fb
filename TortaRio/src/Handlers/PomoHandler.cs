/*
 * Turns the text after the pomo prefix into launcher entries for the shared timer, then runs the
 * entry the user picks. GetItemsAsync reads PomodoroService.Instance for durations and status, and
 * tags each actionable entry with a string token. ExecuteAsync later matches that token and calls
 * the matching service method, so all timer state stays in the service.
 */
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// pomo 핸들러 — 뽀모도로 타이머 제어.
///
/// 사용법:
///   pomo            — 현재 상태 표시 + 빠른 실행 옵션
///   pomo start      — 집중 타이머 즉시 시작
///   pomo break      — 휴식 타이머 즉시 시작
///   pomo stop       — 타이머 중지
///   pomo reset      — 타이머 초기화
/// </summary>
public class PomoHandler : IActionHandler
{
    public string Prefix => "pomo";

    public PluginMetadata Metadata => new(
        Id:   "Pomodoro",
        Name: "Pomodoro",
        Version: "1.0",
        Author: "Example Dev",
        "뽀모도로 타이머 — pomo · 집중/휴식 타이머를 관리합니다.");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Trimming and lower-casing first lets input like "  Start " hit the exact-match branches
        // below. Anything unrecognized, including an empty query, falls through to the status
        // view.
        var sub   = query.Trim().ToLowerInvariant();
        var svc   = PomodoroService.Instance;
        var items = new List<LauncherItem>();

        // Each subcommand branch returns a single entry, so Enter performs it right away. The
        // aliases focus, rest and pause map to the same tokens as start, break and stop.
        if (sub is "start" or "focus")
        {
            items.Add(new LauncherItem(
                "집중 타이머 시작",
                $"{svc.FocusMinutes}분 집중 모드 시작  ·  Enter로 실행",
                null, "__START__", null, "\uE916"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        if (sub is "break" or "rest")
        {
            items.Add(new LauncherItem(
                "휴식 타이머 시작",
                $"{svc.BreakMinutes}분 휴식 모드 시작  ·  Enter로 실행",
                null, "__BREAK__", null, "\uE916"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        if (sub is "stop" or "pause")
        {
            items.Add(new LauncherItem(
                "타이머 중지",
                "현재 타이머를 중지합니다  ·  Enter로 실행",
                null, "__STOP__", null, "\uE768"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        if (sub == "reset")
        {
            items.Add(new LauncherItem(
                "타이머 초기화",
                "타이머를 처음 상태로 초기화합니다  ·  Enter로 실행",
                null, "__RESET__", null, "\uE777"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 기본: 상태 표시 + 빠른 실행 옵션
        var remaining    = svc.Remaining;
        // TotalMinutes is truncated instead of using Minutes, so times over an hour don't wrap:
        // 1h05m30s left prints as 65:30, and 24m05s prints as 24:05.
        var remainingStr = $"{(int)remaining.TotalMinutes:D2}:{remaining.Seconds:D2}";

        // Any mode other than Focus or Break shows the idle label, whether or not IsRunning is
        // set.
        var statusLabel = svc.Mode switch
        {
            PomodoroMode.Focus => svc.IsRunning
                ? $"집중 중  {remainingStr} 남음"
                : $"집중 일시정지  {remainingStr} 남음",
            PomodoroMode.Break => svc.IsRunning
                ? $"휴식 중  {remainingStr} 남음"
                : $"휴식 일시정지  {remainingStr} 남음",
            _ => "대기 중",
        };

        // The status header carries no token, so selecting it makes ExecuteAsync return without
        // acting.
        items.Add(new LauncherItem("🍅 뽀모도로 타이머", statusLabel, null, null, null, "\uE916"));

        // Start and stop depend on IsRunning, so the list shows one or the other, never both.
        if (!svc.IsRunning)
        {
            items.Add(new LauncherItem(
                "집중 시작",
                $"{svc.FocusMinutes}분 집중 모드 시작  ·  Enter로 실행",
                null, "__START__", null, "\uE916"));
        }
        else
        {
            items.Add(new LauncherItem(
                "타이머 중지",
                "현재 타이머를 중지합니다  ·  Enter로 실행",
                null, "__STOP__", null, "\uE768"));
        }

        // Switching to a break is offered only during a running focus session, not while paused or
        // already on break.
        if (svc.Mode == PomodoroMode.Focus && svc.IsRunning)
        {
            items.Add(new LauncherItem(
                "휴식 시작",
                $"{svc.BreakMinutes}분 휴식 모드로 전환  ·  Enter로 실행",
                null, "__BREAK__", null, "\uE916"));
        }

        items.Add(new LauncherItem(
            "타이머 초기화",
            "타이머를 처음 상태로 초기화합니다  ·  Enter로 실행",
            null, "__RESET__", null, "\uE777"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Items without a string token are ignored, and a token that matches no case falls through
        // the switch with no effect.
        if (item.Data is not string action) return Task.CompletedTask;

        var svc = PomodoroService.Instance;
        switch (action)
        {
            case "__START__":
                svc.StartFocus();
                break;
            case "__BREAK__":
                svc.StartBreak();
                break;
            case "__STOP__":
                svc.Stop();
                break;
            case "__RESET__":
                svc.Reset();
                break;
        }

        return Task.CompletedTask;
    }
}
