/*
 * Loads enabled trigger rules from triggers.json in the AppData TortaRio folder and turns them
 * into automatic chat prompts. Start reads the rules, then watches the configured work folder for
 * file_change rules and starts a one-minute dispatcher timer for schedule rules. Both paths end by
 * calling OnTriggerFired with the rule name and prompt. Reload stops both and rebuilds everything
 * from the file, and a null handler makes every firing a no-op.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Threading;

namespace TortaRio.Services;

/// <summary>
/// 에이전트 트리거 서비스 — 파일 변화 / 스케줄 기반 자동 채팅 실행.
/// %AppData%/TortaRio/triggers.json에서 트리거 규칙 로드.
/// </summary>
public class AgentTriggerService : IDisposable
{
    private readonly SettingsService _settings;
    private FileSystemWatcher? _fileWatcher;
    private DispatcherTimer? _scheduleTimer;
    private readonly List<TriggerRule> _rules = [];
    private bool _disposed;

    /// <summary>
    /// File-change firings are posted to the application dispatcher; schedule firings run on the
    /// dispatcher that owns the timer.
    /// </summary>
    public Action<string, string>? OnTriggerFired { get; set; } // (trigger name, prompt)

    public AgentTriggerService(SettingsService settings)
    {
        _settings = settings;
    }

    public void Start()
    {
        LoadRules();
        StartFileWatcher();
        StartScheduleTimer();
        LogService.Info($"에이전트 트리거 서비스 시작: {_rules.Count}개 규칙");
    }

    public void Reload()
    {
        // LoadRules creates fresh rule objects, so LastRun values held in memory are lost and
        // schedule rules may fire on the next tick.
        Stop();
        Start();
    }

    public void Stop()
    {
        _fileWatcher?.Dispose();
        _fileWatcher = null;
        _scheduleTimer?.Stop();
    }

    // ── 규칙 로드 ──

    private void LoadRules()
    {
        _rules.Clear();
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "TortaRio", "triggers.json");
        if (!File.Exists(path)) return;

        try
        {
            var json = File.ReadAllText(path);
            var rules = JsonSerializer.Deserialize<List<TriggerRule>>(json);
            if (rules != null) _rules.AddRange(rules.Where(r => r.Enabled));
        }
        catch (Exception ex)
        {
            LogService.Warn("트리거 규칙 로드 실패: " + ex.Message);
        }
    }

    // ── 파일 감시 ──

    private void StartFileWatcher()
    {
        var fileRules = _rules.Where(r => r.Type == "file_change").ToList();
        if (fileRules.Count == 0) return;

        var workFolder = _settings.Settings.Llm.WorkFolder;
        // File rules need an existing work folder from settings; without one no watcher is created
        // and those rules never fire.
        if (string.IsNullOrEmpty(workFolder) || !Directory.Exists(workFolder)) return;

        _fileWatcher = new FileSystemWatcher(workFolder)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName,
            EnableRaisingEvents = true
        };

        // 디바운스: 5초 내 중복 트리거 방지
        var lastTrigger = DateTime.MinValue;
        // lastTrigger is captured once and shared by every file rule, so one firing silences all
        // of them for 5 seconds. Only Changed is handled, so a create or rename alone fires
        // nothing.
        _fileWatcher.Changed += (_, e) =>
        {
            if ((DateTime.Now - lastTrigger).TotalSeconds < 5) return;

            foreach (var rule in fileRules)
            {
                // The first matching rule in file order wins because of the break, so each event
                // fires at most one prompt.
                if (MatchesPattern(e.FullPath, rule.Pattern))
                {
                    lastTrigger = DateTime.Now;
                    // {file} 플레이스홀더를 실제 변경된 파일 경로로 치환
                    var resolvedPrompt = rule.Prompt
                        .Replace("{file}", e.FullPath)
                        .Replace("{name}", e.Name ?? "");
                    // FileSystemWatcher raises events on a worker thread, so the call is posted to
                    // the WPF dispatcher; with no current Application the firing is dropped.
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                    {
                        OnTriggerFired?.Invoke(rule.Name, resolvedPrompt);
                    });
                    break;
                }
            }
        };
    }

    // ── 스케줄 타이머 ──

    private void StartScheduleTimer()
    {
        var scheduleRules = _rules.Where(r => r.Type == "schedule").ToList();
        if (scheduleRules.Count == 0) return;

        _scheduleTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _scheduleTimer.Tick += (_, _) =>
        {
            var now = DateTime.Now;
            foreach (var rule in scheduleRules)
            {
                if (ShouldRunSchedule(rule, now))
                {
                    rule.LastRun = now;
                    OnTriggerFired?.Invoke(rule.Name, rule.Prompt);
                }
            }
        };
        _scheduleTimer.Start();
    }

    // ── 패턴 매칭 ──

    private static bool MatchesPattern(string filePath, string? pattern)
    {
        // A null or empty pattern matches every file. For example, "*.csv" becomes ".csv" and
        // matches "D:\data\Report.CSV". Any other pattern, such as "report", matches when it
        // appears anywhere in the path, ignoring case.
        if (string.IsNullOrEmpty(pattern)) return true;
        // 간단한 확장자 매칭: "*.csv"
        if (pattern.StartsWith("*."))
        {
            var ext = pattern[1..];
            return filePath.EndsWith(ext, StringComparison.OrdinalIgnoreCase);
        }
        return filePath.Contains(pattern, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: with IntervalMinutes null (so 60) and LastRun 09:00, a check at 09:59 sees 59
    /// minutes and waits, while 10:00 may run. With hours 9 and 18 the window is 09:00–17:59, since
    /// the end hour is exclusive.
    /// </summary>
    private static bool ShouldRunSchedule(TriggerRule rule, DateTime now)
    {
        // 마지막 실행 이후 충분한 시간이 경과했는지
        if (rule.LastRun is { } last && (now - last).TotalMinutes < (rule.IntervalMinutes ?? 60))
            return false;

        // 시간대 제한 (예: 09:00~18:00)
        if (rule.ActiveHourStart is { } startHour && rule.ActiveHourEnd is { } endHour && endHour < startHour)
            return now.Hour >= startHour || now.Hour < endHour;
        if (rule.ActiveHourStart is { } start && now.Hour < start) return false;
        if (rule.ActiveHourEnd is { } end && now.Hour >= end) return false;

        return true;
    }

    // ── 수동 트리거 ──

    public void FireManual(string ruleName)
    {
        // Searches only the enabled rules loaded by the last Start, of any type. An unknown name
        // does nothing, and LastRun is not updated.
        var rule = _rules.FirstOrDefault(r => r.Name == ruleName);
        if (rule != null)
            OnTriggerFired?.Invoke(rule.Name, rule.Prompt);
    }

    public IReadOnlyList<TriggerRule> Rules => _rules;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}

/// <summary>트리거 규칙 모델.</summary>
public class TriggerRule
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "file_change"; // file_change | schedule
    public string Prompt { get; set; } = "";
    public string? Pattern { get; set; }               // 파일 패턴 (file_change용)
    public int? IntervalMinutes { get; set; }          // 반복 간격 (schedule용)
    public int? ActiveHourStart { get; set; }          // 시작 시간 (0~23)
    public int? ActiveHourEnd { get; set; }            // 종료 시간 (0~23)
    public bool Enabled { get; set; } = true;
    public DateTime? LastRun { get; set; }
}
