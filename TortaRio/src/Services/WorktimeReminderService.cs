/*
 * Tracks today's unlocked time and shows an encouragement popup with a random quote at a
 * configured interval. The day's total starts from the active seconds saved by
 * UsageStatisticsService and grows by each unlocked span when the session locks. The reported
 * usage is that total plus the running span. Unlock or logon starts a new span and a repeating
 * timer, showing a popup at once if a full interval has passed since the last one, while lock
 * stops the timer. Timer ticks and session events share _lock, and popup windows are always
 * created on the dispatcher's thread.
 */
using System.Windows;
using Microsoft.Win32;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Views;

namespace TortaRio.Services;

/// <summary>
/// 근무 시간 알림 서비스.
/// 창을 숨겨도 트레이에서 계속 실행하며, 지정된 간격으로 격려 팝업을 표시합니다.
///
/// 동작 방식:
/// - Windows 세션 잠금/잠금해제(Win+L, 절전 복귀 등) 감지
/// - 잠금 해제 후 간격이 경과했으면 즉시 팝업 표시
/// - 이후 세션이 활성화된 동안 간격마다 주기적으로 팝업 재표시
/// </summary>
public sealed class WorktimeReminderService : IDisposable
{
    private readonly SettingsService _settings;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    /// <summary>
    /// Start of the current unlocked span; moved to now each time a span is added to _todayTotal,
    /// so no span is counted twice.
    /// </summary>
    private DateTime _sessionStart;
    private TimeSpan _todayTotal;
    private DateTime _lastDate;
    /// <summary>
    /// MinValue makes the first interval check after startup or a new day always pass.
    /// </summary>
    private DateTime _lastShownAt;

    private System.Timers.Timer? _periodicTimer;
    private volatile bool _disposed;
    private readonly object _lock = new();

    public WorktimeReminderService(SettingsService settings, System.Windows.Threading.Dispatcher dispatcher)
    {
        _settings = settings;
        _dispatcher = dispatcher;
        _sessionStart = DateTime.Now;
        _lastDate = DateTime.Today;
        _lastShownAt = DateTime.MinValue;

        // 이전 세션에서 저장된 오늘 누적 활성 시간 복원
        try
        {
            var savedSecs = UsageStatisticsService.GetTodayActiveSeconds();
            if (savedSecs > 0)
            {
                _todayTotal = TimeSpan.FromSeconds(savedSecs);
                LogService.Info($"이전 세션 누적 시간 복원: {_todayTotal}");
            }
        }
        catch (Exception ex) { LogService.Warn($"이전 세션 시간 복원 실패: {ex.Message}"); }

        // SystemEvents is static, so this handler stays attached until Dispose removes it.
        SystemEvents.SessionSwitch += OnSessionSwitch;
        LogService.Info("WorktimeReminderService 초기화 완료.");

        var s = _settings.Settings.Reminder;
        if (s.Enabled)
        {
            // The startup popup is queued at ApplicationIdle so pending UI work runs first; the
            // lambda rechecks _disposed because Dispose may run before it fires.
            _dispatcher.BeginInvoke(
                new Action(() => { if (!_disposed) ShowPopup(); }),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            StartPeriodicTimer();
        }
    }

    // ── 세션 전환 처리 ───────────────────────────────────────────────────────

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        if (_disposed) return;
        LogService.Info($"SessionSwitch 이벤트: {e.Reason}");

        lock (_lock)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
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
                    }
                    else
                    {
                        // 마지막으로 팝업을 표시한 시각부터 간격 경과 여부를 확인.
                        // 타이머 Elapsed 콜백이 다른 스레드에서 실행 중이더라도 lock으로 race condition 방지.
                        var intervalSec = Math.Max(1, s.IntervalMinutes);
                        // With IntervalMinutes = 30 and the last popup at 9:00, an unlock at 9:20
                        // shows nothing and an unlock at 9:40 shows one at once; either way the
                        // timer restarts and next fires 30 minutes after the unlock.
                        var elapsedSinceLast = (DateTime.Now - _lastShownAt).TotalMinutes;
                        LogService.Info($"알림 간격 확인: 경과={elapsedSinceLast:F1}분, 설정={intervalSec}분");

                        if (elapsedSinceLast >= intervalSec)
                            ShowPopup();

                        StartPeriodicTimer();
                    }
                    break;
            }
        }
    }

    private void AccumulateSession()
    {
        ResetForNewDayIfNeeded();
        _todayTotal += DateTime.Now - _sessionStart;
        _sessionStart = DateTime.Now;
    }

    private void ResetForNewDayIfNeeded()
    {
        if (DateTime.Today == _lastDate) return;
        var today = DateTime.Today;
        // Midnight becomes the span start, so a span running across midnight counts only its
        // after-midnight part toward the new day.
        _sessionStart = today;
        _lastDate = DateTime.Today;
        _lastShownAt = DateTime.MinValue;
        // 새 날짜의 오늘 누적값을 통계에서 복원 (자정 넘기는 경계 케이스)
        try
        {
            var savedSecs = UsageStatisticsService.GetTodayActiveSeconds();
            _todayTotal = savedSecs > 0 ? TimeSpan.FromSeconds(savedSecs) : TimeSpan.Zero;
        }
        catch (Exception) { _todayTotal = TimeSpan.Zero; }
    }

    public TimeSpan GetTodayUsage()
    {
        lock (_lock)
        {
            ResetForNewDayIfNeeded();
            // Leaves _todayTotal unchanged; the running span is added only to the returned value.
            return _todayTotal + (DateTime.Now - _sessionStart);
        }
    }

    // ── 주기적 팝업 타이머 ───────────────────────────────────────────────────

    private void StartPeriodicTimer()
    {
        StopPeriodicTimer();
        var intervalMinutes = Math.Max(1, _settings.Settings.Reminder.IntervalMinutes);
        // Minutes are converted to milliseconds, and Math.Max keeps a zero or negative setting at
        // one minute (60000 ms).
        _periodicTimer = new System.Timers.Timer(intervalMinutes * 60 * 1000);
        _periodicTimer.Elapsed += OnPeriodicTimerElapsed;
        _periodicTimer.AutoReset = true;
        _periodicTimer.Start();
        LogService.Info($"격려 알림 주기 타이머 시작: {intervalMinutes}분 간격");
    }

    private void StopPeriodicTimer()
    {
        if (_periodicTimer != null)
        {
            // Unhooking before disposing means a replaced timer no longer routes new Elapsed
            // events into this object.
            _periodicTimer.Elapsed -= OnPeriodicTimerElapsed;
            _periodicTimer.Stop();
            _periodicTimer.Dispose();
            _periodicTimer = null;
        }
    }

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why ShowPopup hands
    /// window creation to the dispatcher.
    /// </summary>
    private void OnPeriodicTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        if (_disposed) return;
        var s = _settings.Settings.Reminder;
        // lock으로 _lastShownAt 읽기/쓰기 보호 — SessionSwitch 핸들러와의 race condition 방지
        lock (_lock)
        {
            // Turning reminders off in settings lets the next tick stop the timer itself.
            if (!s.Enabled) { StopPeriodicTimer(); return; }
            ResetForNewDayIfNeeded();
            ShowPopup();
        }
    }

    // ── 공개 API ─────────────────────────────────────────────────────────────

    public void RestartTimer()
    {
        // Call after reminder settings change; a new interval takes effect only through a newly
        // created timer.
        var s = _settings.Settings.Reminder;
        lock (_lock)
        {
            if (s.Enabled) StartPeriodicTimer();
            else           StopPeriodicTimer();
        }
    }

    // ── 팝업 표시 ────────────────────────────────────────────────────────────

    private void ShowPopup()
    {
        // Stamped before the popup is queued, so the next interval check counts from this moment.
        _lastShownAt = DateTime.Now;
        // Monitor locks are re-entrant, so this takes _lock again without deadlock when ShowPopup
        // runs inside the session or timer handlers.
        var usage = GetTodayUsage();
        // QuoteService를 UI 스레드 외부에서 호출해도 안전하도록 로컬 복사
        var (text, author) = QuoteService.GetRandom(_settings?.Settings.Reminder.EnabledCategories);
        // Usage and quote are computed on the calling thread and captured by the lambda, so the UI
        // thread only builds and shows the window.
        _dispatcher.BeginInvoke(new Action(() =>
        {
            if (_disposed) return;
            try
            {
                if (_settings == null) return;
                var popup = new ReminderPopupWindow(text, author, usage, _settings);
                popup.Show();
            }
            catch (Exception ex) { LogService.Warn($"알림 팝업 표시 실패: {ex.Message}"); }
        }), System.Windows.Threading.DispatcherPriority.Normal);
    }

    public void Dispose()
    {
        // A second call does nothing, so the timer and event handler are released only once.
        if (_disposed) return;
        _disposed = true;
        StopPeriodicTimer();
        SystemEvents.SessionSwitch -= OnSessionSwitch;
    }
}
