/*
 * Runs a single shared Pomodoro countdown that alternates between focus and break modes. The state
 * is saved as JSON under the user's application data folder on every state change, and reloaded
 * when the instance is first created. A one-second timer decrements Remaining under a lock. A
 * generation counter makes callbacks from a replaced or stopped timer do nothing. StateChanged is
 * raised after each change outside the lock. When a countdown ends, a notification is shown
 * through NotificationCenterService.
 */
using System.IO;
using System.Text.Json;

namespace TortaRio.Services;

internal sealed class PomodoroService
{
    public static readonly PomodoroService Instance = new();

    private static readonly string StateFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "pomodoro.json");

    private System.Threading.Timer? _ticker;
    private readonly object _sync = new();
    /// <summary>
    /// Increases on each start and stop of the ticker. Each timer captures the value current at its
    /// creation and acts only while it still matches.
    /// </summary>
    private int _tickerGen;

    /// <summary>
    /// A countdown saved as running resumes only if time is left after the elapsed-time correction.
    /// Otherwise IsRunning is forced off.
    /// </summary>
    private PomodoroService()
    {
        LoadState();
        if (IsRunning && Remaining > TimeSpan.Zero)
            StartTicker();
        else
            IsRunning = false;
    }

    public PomodoroMode Mode { get; private set; }
    public bool IsRunning { get; private set; }
    public TimeSpan Remaining { get; private set; }
    /// <summary>
    /// Settable at any time, but a new length applies only when Remaining is next reset by Reset, a
    /// mode change, or starting with no time left.
    /// </summary>
    public int FocusMinutes { get; set; } = 25;
    public int BreakMinutes { get; set; } = 5;

    public event EventHandler? StateChanged;

    // ── public API ──────────────────────────────────────────────────────────

    public void StartFocus() => StartMode(PomodoroMode.Focus);
    public void StartBreak() => StartMode(PomodoroMode.Break);

    /// <summary>일시정지 (Remaining 유지, 재시작 시 계속)</summary>
    public void Stop()
    {
        lock (_sync)
        {
            StopTicker();
            IsRunning = false;
            SaveState();
        }
        // Raised after leaving the lock so handlers don't run while _sync is held.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>완전 초기화 — Mode=Idle, Remaining=FocusDuration, IsRunning=false</summary>
    public void Reset()
    {
        lock (_sync)
        {
            StopTicker();
            Mode = PomodoroMode.Idle;
            IsRunning = false;
            Remaining = TimeSpan.FromMinutes(FocusMinutes);
            SaveState();
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Toggle()
    {
        // A paused break resumes as a break. Idle or a paused focus starts focus.
        if (IsRunning)
            Stop();
        else if (Mode == PomodoroMode.Break)
            StartBreak();
        else
            StartFocus();
    }

    // ── private ─────────────────────────────────────────────────────────────

    private void StartMode(PomodoroMode mode)
    {
        lock (_sync)
        {
            StopTicker();
            var modeChanged = Mode != mode;
            Mode = mode;
            IsRunning = true;
            // Restarting the same mode resumes the paused time. Switching mode or having no time
            // left reloads the full length. For example, focus paused at 12:30 resumes at 12:30
            // with StartFocus, but StartBreak gives 5:00.
            if (Remaining <= TimeSpan.Zero || modeChanged)
                Remaining = TimeSpan.FromMinutes(mode == PomodoroMode.Focus ? FocusMinutes : BreakMinutes);
            StartTicker();
            SaveState();
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void StartTicker()
    {
        var gen = ++_tickerGen;
        // The first tick comes one second after start, then one every second.
        _ticker = new System.Threading.Timer(_ => Tick(gen), null, 1000, 1000);
    }

    private void StopTicker()
    {
        _tickerGen++;
        _ticker?.Dispose();
        _ticker = null;
    }

    private void Tick(int gen)
    {
        bool finished;
        PomodoroMode mode;
        lock (_sync)
        {
            // Ignores a callback from a timer that StopTicker has since replaced or stopped.
            if (gen != _tickerGen) return;
            mode = Mode;
            // Checked before decrementing. A tick moves 00:01 to 00:00, and only the following
            // tick ends the run, so completion comes one second after zero is shown.
            finished = Remaining <= TimeSpan.Zero;
            if (finished)
            {
                StopTicker();
                IsRunning = false;
                SaveState();
            }
            else
                Remaining -= TimeSpan.FromSeconds(1);
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
        if (finished)
        {
            var label = mode == PomodoroMode.Focus ? "집중" : "휴식";
            // Only the finishing tick reaches here, after the lock is released.
            NotificationCenterService.Show("뽀모도로 타이머", label + " 시간이 종료되었습니다.", NotificationType.Info);
        }
    }

    // ── persistence ─────────────────────────────────────────────────────────

    private class PomodoroStateDto
    {
        /// <summary>
        /// Mode is stored by enum name and read back with Enum.TryParse, so an unknown name loads
        /// as Idle.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("mode")]             public string Mode             { get; set; } = nameof(PomodoroMode.Idle);
        [System.Text.Json.Serialization.JsonPropertyName("isRunning")]        public bool   IsRunning        { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("remainingSeconds")] public int    RemainingSeconds { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("focusMinutes")]     public int    FocusMinutes     { get; set; } = 25;
        [System.Text.Json.Serialization.JsonPropertyName("breakMinutes")]     public int    BreakMinutes     { get; set; } = 5;
        /// <summary>
        /// Local save time that LoadState subtracts to work out how long the app was closed.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("savedAt")]          public DateTime SavedAt        { get; set; } = DateTime.Now;
    }

    private void SaveState()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
            var dto = new PomodoroStateDto
            {
                Mode             = Mode.ToString(),
                IsRunning        = IsRunning,
                RemainingSeconds = (int)Remaining.TotalSeconds,
                FocusMinutes     = FocusMinutes,
                BreakMinutes     = BreakMinutes,
                SavedAt          = DateTime.Now,
            };
            // Overwrites the whole file each time; any I/O or serialization error is silently
            // ignored.
            File.WriteAllText(StateFile, JsonSerializer.Serialize(dto));
        }
        catch { }
    }

    private void LoadState()
    {
        try
        {
            if (!File.Exists(StateFile))
            {
                FocusMinutes = 25;
                BreakMinutes = 5;
                Mode         = PomodoroMode.Idle;
                IsRunning    = false;
                Remaining    = TimeSpan.FromMinutes(FocusMinutes);
                return;
            }
            var json = File.ReadAllText(StateFile);
            var dto  = JsonSerializer.Deserialize<PomodoroStateDto>(json);
            if (dto == null)
            {
                FocusMinutes = 25;
                BreakMinutes = 5;
                Mode         = PomodoroMode.Idle;
                IsRunning    = false;
                Remaining    = TimeSpan.FromMinutes(FocusMinutes);
                return;
            }
            // Zero or negative stored lengths fall back to 25 and 5 minutes.
            FocusMinutes = dto.FocusMinutes > 0 ? dto.FocusMinutes : 25;
            BreakMinutes = dto.BreakMinutes > 0 ? dto.BreakMinutes : 5;
            Mode         = Enum.TryParse<PomodoroMode>(dto.Mode, out var m) ? m : PomodoroMode.Idle;
            IsRunning    = dto.IsRunning;

            // 앱 재시작 경과 시간 보정
            var elapsed  = DateTime.Now - dto.SavedAt;
            var stored   = TimeSpan.FromSeconds(dto.RemainingSeconds);
            // Only a running countdown is charged for time spent closed. For example, 600 s saved
            // as running and reopened 4 minutes later leaves 6 minutes. A paused countdown keeps
            // its stored value.
            Remaining    = dto.IsRunning ? stored - elapsed : stored;
            if (Remaining < TimeSpan.Zero)
            {
                // Time that ran out while closed ends stopped at zero, and no completion
                // notification is shown for it.
                Remaining = TimeSpan.Zero;
                IsRunning = false;
            }
        }
        catch
        {
            // Any read or parse failure gives the same defaults as a missing file.
            FocusMinutes = 25;
            BreakMinutes = 5;
            Mode         = PomodoroMode.Idle;
            IsRunning    = false;
            Remaining    = TimeSpan.FromMinutes(FocusMinutes);
        }
    }
}
