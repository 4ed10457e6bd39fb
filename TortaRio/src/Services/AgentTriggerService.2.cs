/*
 * Turns enabled rules read from triggers.json in the roaming app-data folder into calls of
 * OnTriggerFired with a rule name and a prompt. Start loads the rules, then creates a file watcher
 * over the configured work folder for file_change rules and a one-minute dispatcher timer for
 * schedule rules, each only when at least one rule of that type exists. Reload runs Stop then
 * Start, so an edited rule file or a new work folder takes effect only then. FireManual looks a
 * rule up by name in the same loaded list.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Threading;

namespace TortaRio.Services;

/// <summary>
/// 에이전트 자동 트리거 서비스 — 파일 변경, 시간 기반 등 이벤트 발생 시 에이전트 자동 실행.
///
/// 트리거 유형:
///   - file_change: 작업 폴더의 파일 변경 감지 (FileSystemWatcher)
///   - schedule: 정기 실행 (DispatcherTimer)
///   - manual: 수동 실행 (호출 서비스 전용)
/// </summary>
public class AgentTriggerService : IDisposable
{
    private readonly SettingsService _settings;
    private FileSystemWatcher? _fileWatcher;
    private DispatcherTimer? _scheduleTimer;
    private bool _disposed;
    /// <summary>
    /// Holds only the rules whose Enabled was true at load; Rules exposes this same list, which
    /// LoadRules clears and refills on every Start.
    /// </summary>
    private readonly List<TriggerRule> _rules = new();

    /// <summary>
    /// File and schedule triggers reach receivers on the UI dispatcher, while FireManual invokes it
    /// on whatever thread calls it.
    /// </summary>
    public Action<string, string>? OnTriggerFired { get; set; } // (ruleName, prompt)

    public AgentTriggerService(SettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>서비스 시작 — 규칙 로드 및 감시 시작.</summary>
    public void Start()
    {
        LoadRules();
        StartFileWatcher();
        StartScheduleTimer();
        LogService.Info($"에이전트 트리거 서비스 시작: {_rules.Count}개 규칙");
    }

    /// <summary>서비스 재시작 — 규칙 변경 시 호출.</summary>
    public void Reload()
    {
        Stop();
        Start();
    }

    /// <summary>서비스 정지.</summary>
    public void Stop()
    {
        // Disposing the watcher ends file events; the timer is only stopped, and Start assigns a
        // new one when schedule rules exist.
        _fileWatcher?.Dispose();
        _fileWatcher = null;
        _scheduleTimer?.Stop();
    }

    private void LoadRules()
    {
        // Clearing first means a missing or unreadable file leaves no rules rather than the
        // previous set.
        _rules.Clear();
        // triggers.json에서 규칙 로드
        string triggerPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TortaRio", "triggers.json");

        if (File.Exists(triggerPath))
        {
            try
            {
                string json = File.ReadAllText(triggerPath);
                // System.Text.Json matches property names case-sensitively by default, so keys
                // must be written as Name, Type, Prompt and so on; a rule without Enabled keeps
                // its default of true.
                var rules = JsonSerializer.Deserialize<List<TriggerRule>>(json);
                if (rules != null)
                    _rules.AddRange(rules.Where(r => r.Enabled));
            }
            catch (Exception ex) { LogService.Warn($"트리거 규칙 로드 실패: {ex.Message}"); }
        }
    }

    private void StartFileWatcher()
    {
        var fileRules = _rules.Where(r => r.Type == "file_change").ToList();
        if (fileRules.Count == 0) return;

        string watchFolder = _settings.Settings.Llm.WorkFolder;
        if (string.IsNullOrEmpty(watchFolder) || !Directory.Exists(watchFolder)) return;

        _fileWatcher = new FileSystemWatcher(watchFolder)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName,
            EnableRaisingEvents = true
        };

        // One timestamp shared by all file rules and set only on a match: a match at 10:00:00
        // suppresses every change event until 10:00:05, while non-matching events never extend the
        // window.
        DateTime lastTrigger = DateTime.MinValue;
        // Only Changed is subscribed, so creating or renaming a file triggers nothing by itself.
        _fileWatcher.Changed += (_, e) =>
        {
            if ((DateTime.Now - lastTrigger).TotalSeconds < 5) return; // 디바운스 5초
            // Rules are tried in file order and the first match wins; later rules are not fired
            // for the same event.
            foreach (var rule in fileRules)
            {
                if (MatchesPattern(e.FullPath, rule.Pattern))
                {
                    lastTrigger = DateTime.Now;
                    string prompt = rule.Prompt
                        .Replace("{file}", e.FullPath)
                        .Replace("{name}", e.Name ?? "");
                    // Watcher callbacks arrive on a background thread, so the call is queued to
                    // the UI dispatcher; with no Application nothing fires, although lastTrigger
                    // is already set.
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                        OnTriggerFired?.Invoke(rule.Name, prompt));
                    break;
                }
            }
        };
    }

    private void StartScheduleTimer()
    {
        var scheduleRules = _rules.Where(r => r.Type == "schedule").ToList();
        if (scheduleRules.Count == 0) return;

        // One-minute ticks bound the precision: a 60-minute rule last run at 09:00:30 fires on the
        // first tick at or after 10:00:30.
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

    private static bool MatchesPattern(string filePath, string? pattern)
    {
        // An empty pattern matches every path; "*.cs" becomes ".cs" and is compared
        // case-insensitively against the path end, and anything else is a case-insensitive
        // substring test, so "bin" matches "C:\work\bin\a.dll".
        if (string.IsNullOrEmpty(pattern)) return true;
        // 간단한 글로브 패턴 (*.cs, *.json 등)
        if (pattern.StartsWith("*."))
        {
            string ext = pattern[1..]; // ".cs"
            return filePath.EndsWith(ext, StringComparison.OrdinalIgnoreCase);
        }
        return filePath.Contains(pattern, StringComparison.OrdinalIgnoreCase);
    }

    private static bool ShouldRunSchedule(TriggerRule rule, DateTime now)
    {
        // A rule that has never run skips the interval gate and fires on the first tick inside its
        // hours.
        if (rule.LastRun.HasValue)
        {
            int intervalMinutes = rule.IntervalMinutes ?? 60;
            if ((now - rule.LastRun.Value).TotalMinutes < intervalMinutes) return false;
        }
        // An end below the start means an overnight window: with 22 and 6 the rule is active from
        // 22:00 through 05:59.
        if (rule.ActiveHourStart.HasValue && rule.ActiveHourEnd.HasValue && rule.ActiveHourEnd.Value < rule.ActiveHourStart.Value)
            return now.Hour >= rule.ActiveHourStart.Value || now.Hour < rule.ActiveHourEnd.Value;
        // Otherwise the start is inclusive and the end exclusive, each optional: 9 and 18 allow
        // 09:00 to 17:59.
        if (rule.ActiveHourStart.HasValue && now.Hour < rule.ActiveHourStart.Value) return false;
        if (rule.ActiveHourEnd.HasValue && now.Hour >= rule.ActiveHourEnd.Value) return false;
        return true;
    }

    /// <summary>수동 트리거 실행.</summary>
    public void FireManual(string ruleName)
    {
        // Type is not checked, so any enabled rule can be fired by name, and its prompt is passed
        // without {file} or {name} substitution.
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

/// <summary>에이전트 자동 트리거 규칙.</summary>
public class TriggerRule
{
    public string Name { get; set; } = "";
    /// <summary>트리거 유형: file_change | schedule | manual</summary>
    public string Type { get; set; } = "file_change";
    /// <summary>실행할 프롬프트 템플릿. {file}, {name} 변수 치환.</summary>
    public string Prompt { get; set; } = "";
    /// <summary>파일 감시 패턴 (예: "*.cs", "*.json")</summary>
    public string? Pattern { get; set; }
    /// <summary>스케줄 간격 (분, schedule 타입)</summary>
    public int? IntervalMinutes { get; set; }
    /// <summary>활성 시작 시각 (0-23)</summary>
    public int? ActiveHourStart { get; set; }
    /// <summary>활성 종료 시각 (0-23)</summary>
    public int? ActiveHourEnd { get; set; }
    public bool Enabled { get; set; } = true;
    public DateTime? LastRun { get; set; }
}
