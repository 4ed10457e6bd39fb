/*
 * Tracks today's active PC time as a confirmed total plus the running session since the last
 * unlock, and shows a quote popup on a repeating timer while reminders are enabled. Locking folds
 * the session into the total and stops the timer. Unlocking or logging on starts a new session,
 * shows a popup if the interval has passed and restarts the timer. Session events and timer ticks
 * can arrive on other threads, so shared state is changed under _lock and popups are built on the
 * dispatcher's thread.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;
using TortaRio.Services;

namespace TortaRio.Services;

/// <summary>
/// PC 사용 시간을 추적하고 설정 간격(분)마다 격려 문구 팝업을 소환하는 서비스.
/// SessionSwitchEvent (PC 잠금/잠금 해제)와 주기 타이머를 병행 사용합니다.
/// </summary>
public sealed class WorktimeReminderService : IDisposable
{
    private readonly SettingsService _settings;
    private readonly Dispatcher _dispatcher;

    private DateTime _sessionStart;   // 현재 세션 시작 (잠금 해제 시점)
    private TimeSpan _todayTotal;    // 오늘 이미 확정된 누적 시간 (PC 잠금 직전까지)
    private DateTime _lastDate;      // 날짜 변경 감지용
    /// <summary>
    /// Starts at DateTime.MinValue so that the first interval check after an unlock always counts
    /// as elapsed.
    /// </summary>
    private DateTime _lastShownAt;   // 마지막 팝업 표시 시각 (주기 타이머 기준)
    private System.Timers.Timer? _periodicTimer;   // 주기 알림 타이머 (WPF/WinForms Timer 충돌 방지: System.Timers.Timer 사용)
    private volatile bool _disposed;

    // SessionSwitch 콜백은 백그라운드 스레드에서 호출될 수 있으므로 lock 보호
    private readonly object _lock = new();

    // ── 생성자 ────────────────────────────────────────────────────────────────

    public WorktimeReminderService(SettingsService settings, Dispatcher dispatcher)
    {
        _settings = settings;
        _dispatcher = dispatcher;
        _sessionStart = DateTime.Now;
        _lastDate = DateTime.Today;
        _lastShownAt = DateTime.MinValue;

        // ── 오늘의 이전 세션 사용 시간 복원 ──────────────────────────────
        try
        {
            // Only a positive saved value is used; otherwise the total keeps its default of zero.
            var savedSeconds = UsageStatisticsService.GetTodayActiveSeconds();
            if (savedSeconds > 0)
            {
                _todayTotal = TimeSpan.FromSeconds(savedSeconds);
                LogService.Info($"이전 세션 누적 시간 복원: {_todayTotal}");
            }
        }
        catch (Exception ex)
        {
            LogService.Warn($"이전 세션 시간 복원 실패: {ex.Message}");
        }

        // SystemEvents is static, so this subscription keeps the instance reachable until Dispose
        // removes it.
        SystemEvents.SessionSwitch += OnSessionSwitch;
        LogService.Info("WorktimeReminderService 초기화 완료.");

        // 초기화 시 첫 팝업 표시 (Enabled=true일 때)
        // App 시작 스레드가 차단될 수 있으므로 DispatcherPriority.ApplicationIdle로 지연 실행
        if (_settings.Settings.Reminder.Enabled)
        {
            // Queued at ApplicationIdle, so the popup waits until the dispatcher has finished its
            // pending startup work.
            _dispatcher.BeginInvoke(() =>
            {
                if (!_disposed) ShowPopup();
            }, DispatcherPriority.ApplicationIdle);
            StartPeriodicTimer();
        }
    }

    // ── 이벤트 핸들러 ─────────────────────────────────────────────────────────

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        if (_disposed) return;
        LogService.Info($"SessionSwitch 이벤트: {e.Reason}");
        lock (_lock)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    // The session is folded in before the timer stops, so time spent locked is
                    // never counted; _sessionStart is set again on unlock.
                    AccumulateSession();
                    StopPeriodicTimer();
                    LogService.Info($"세션 잠금. 누적 시간: {_todayTotal}");
                    break;

                case SessionSwitchReason.SessionUnlock:
                case SessionSwitchReason.SessionLogon:
                    ResetForNewDayIfNeeded();
                    _sessionStart = DateTime.Now;

                    var s = _settings.Settings.Reminder;
                    if (!s.Enabled)
                    {
                        LogService.Info("알림 비활성화 상태. 팝업 생략.");
                        break;
                    }

                    // Intervals of zero or less become one minute. With 60 minutes and the last
                    // popup 45 minutes ago, no popup is shown, but the timer restarts, so the next
                    // one comes 60 minutes after the unlock.
                    var interval = Math.Max(1, s.IntervalMinutes);
                    var elapsed = (DateTime.Now - _lastShownAt).TotalMinutes;
                    LogService.Info($"알림 간격 확인: 경과={elapsed:F1}분, 설정={interval}분");

                    if (elapsed >= interval)
                        ShowPopup();
                    StartPeriodicTimer();
                    break;
            }
        }
    }

    /// <summary>현재 세션 활성 시간을 _todayTotal에 합산하고 세션 시작 시각을 갱신.</summary>
    private void AccumulateSession()
    {
        ResetForNewDayIfNeeded();
        _todayTotal += DateTime.Now - _sessionStart;
        _sessionStart = DateTime.Now;
    }

    /// <summary>날짜가 바뀌었으면 오늘 사용 시간을 초기화.</summary>
    private void ResetForNewDayIfNeeded()
    {
        if (DateTime.Today == _lastDate) return;
        var today = DateTime.Today;
        // Starting the session at midnight drops the part of a running session before midnight
        // from the new day's total.
        _sessionStart = today;
        _lastDate = DateTime.Today;
        _lastShownAt = DateTime.MinValue;
        try
        {
            // The new day's total is reloaded from the statistics service, or set to zero if
            // nothing is stored or the read throws.
            var saved = UsageStatisticsService.GetTodayActiveSeconds();
            _todayTotal = saved > 0 ? TimeSpan.FromSeconds(saved) : TimeSpan.Zero;
        }
        catch { _todayTotal = TimeSpan.Zero; }
    }

    // ── 공개 메서드 ───────────────────────────────────────────────────────────

    /// <summary>오늘 누적 PC 사용 시간 반환 (현재 세션 포함).</summary>
    public TimeSpan GetTodayUsage()
    {
        lock (_lock)
        {
            ResetForNewDayIfNeeded();
            return _todayTotal + (DateTime.Now - _sessionStart);
        }
    }

    // ── 내부 로직 ─────────────────────────────────────────────────────────────

    /// <summary>주기 타이머 시작. 기존 타이머가 있으면 중지 후 재시작.</summary>
    private void StartPeriodicTimer()
    {
        StopPeriodicTimer();
        var intervalMin = Math.Max(1, _settings.Settings.Reminder.IntervalMinutes);
        // Minutes become milliseconds, so 15 becomes 900000, and AutoReset makes the timer fire
        // repeatedly until it is stopped.
        _periodicTimer = new System.Timers.Timer(intervalMin * 60_000);
        _periodicTimer.Elapsed += OnPeriodicTimerElapsed;
        _periodicTimer.AutoReset = true;
        _periodicTimer.Start();
        LogService.Info($"격려 알림 주기 타이머 시작: {intervalMin}분 간격");
    }

    /// <summary>주기 타이머 중지 및 리소스 해제.</summary>
    private void StopPeriodicTimer()
    {
        if (_periodicTimer != null)
        {
            _periodicTimer.Elapsed -= OnPeriodicTimerElapsed;
            _periodicTimer.Stop();
            _periodicTimer.Dispose();
            _periodicTimer = null;
        }
    }

    /// <summary>주기 타이머 틱: 활성화 상태 확인 후 팝업 표시 (백그라운드 스레드에서 호출됨).</summary>
    private void OnPeriodicTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        if (_disposed) return;
        // WPF Dispatcher로 UI 스레드에서 실행
        lock (_lock)
        {
            // Disabling reminders in settings stops the timer at its next tick, unless RestartTimer is
            // called first.
            if (!_settings.Settings.Reminder.Enabled)
            {
                StopPeriodicTimer();
                return;
            }
            ResetForNewDayIfNeeded();
            // ShowPopup only records the time and queues work on the dispatcher, so this timer
            // thread never touches WPF objects.
            ShowPopup();
        }
    }

    /// <summary>
    /// 알림 설정 변경 후 호출합니다.
    /// 타이머를 새 간격으로 재시작하거나, 비활성화 시 중지합니다.
    /// </summary>
    public void RestartTimer()
    {
        lock (_lock)
        {
            if (_settings.Settings.Reminder.Enabled)
                StartPeriodicTimer();
            else
                StopPeriodicTimer();
        }
    }

    /// <summary>오늘 누적 PC 사용 시간을 확인하고 격려 팝업을 표시합니다.</summary>
    private void ShowPopup()
    {
        // Set before the popup is queued, so the next interval check measures from now even if
        // showing the popup fails.
        _lastShownAt = DateTime.Now;
        // GetTodayUsage takes _lock again, but Monitor locks are reentrant, so calling it while
        // the tick or session handler holds the lock does not deadlock.
        var usage = GetTodayUsage();
        var (text, author) = QuoteService.GetRandom(_settings?.Settings.Reminder.EnabledCategories);

        _dispatcher.BeginInvoke(() =>
        {
            if (_disposed) return;
            try
            {
                var s = _settings;
                if (s == null) return;
                var popup = new Views.ReminderPopupWindow(text, author!, usage, _settings);
                popup.Show();
            }
            catch (Exception ex)
            {
                LogService.Warn($"알림 팝업 표시 실패: {ex.Message}");
            }
        }, DispatcherPriority.Normal);
    }

    // ── Dispose ───────────────────────────────────────────────────────────────

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so any callback or queued popup that runs after this point returns early.
        _disposed = true;
        StopPeriodicTimer();
        SystemEvents.SessionSwitch -= OnSessionSwitch;
    }
}
