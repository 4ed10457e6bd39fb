/*
 * Keeps one in-memory DailyUsageStats for the current day, loaded at first use and reloaded when the
 * date changes. Counters are bumped under a shared lock, and after each change a snapshot is written
 * to a per-date JSON file, one write at a time, without waiting
 * for the write to finish. Loading happens lazily in EnsureInitialized, which every public method
 * calls first, and that same pass deletes dated files older than the retention window. GetStats
 * merges the live record with the files on disk into a day-by-day list. Missing or unreadable days
 * become empty records, so the list always has one entry per requested day.
 */
using System.IO;
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// 앱 사용 통계 수집 서비스.
/// 런처 오픈 횟수, 명령어 사용 횟수, 챗 탭 카운트, 토큰 사용량을 수집합니다.
/// 저장 경로: %AppData%\TortaRio\stats\{yyyy-MM-dd}.json
/// </summary>
internal static class UsageStatisticsService
{
    /// <summary>
    /// Resolves under the current user's roaming application data folder; the directory itself is
    /// created only during initialization.
    /// </summary>
    private static readonly string _statsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "stats");

    /// <summary>
    /// The single live record; its fields are read and written only inside _lock, and saves and
    /// GetStats work on copies from CloneToday so serialization never sees a dictionary mid-update.
    /// </summary>
    private static DailyUsageStats _today = new();
    private static readonly object _lock = new();
    private static readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Set after the load attempt whether it succeeded or failed, so a failed read leaves the
    /// service running on an empty record instead of retrying on every call.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// The cutoff is today minus this many days and only files dated strictly before it are
    /// deleted, so with 30 the file from exactly 30 days ago is kept.
    /// </summary>
    private const int RetentionDays = 30;

    // ── 초기화 ───────────────────────────────────────────────────────────────

    private static void EnsureInitialized()
    {
        // Double-checked: the unlocked test skips locking once loaded, and the second test inside
        // the lock stops a thread that waited on the lock from loading a second time.
        if (_initialized && _today.Date == DateTime.Today.ToString("yyyy-MM-dd")) return;
        lock (_lock)
        {
            if (_initialized && _today.Date == DateTime.Today.ToString("yyyy-MM-dd")) return;
            try
            {
                Directory.CreateDirectory(_statsDir);
                var dateKey = DateTime.Today.ToString("yyyy-MM-dd");
                var filePath = GetFilePath(dateKey);
                if (File.Exists(filePath))
                {
                    var json = File.ReadAllText(filePath);
                    // A file holding JSON null yields a fresh record for today rather than leaving
                    // _today null.
                    _today = JsonSerializer.Deserialize<DailyUsageStats>(json) ?? new DailyUsageStats { Date = dateKey };
                }
                else
                {
                    _today = new DailyUsageStats { Date = dateKey };
                }
                // Runs only inside initialization, so old files are purged once per process and
                // again whenever the date rolls over.
                PurgeOldFiles();
            }
            catch (Exception ex)
            {
                LogService.Warn($"통계 서비스 초기화 실패: {ex.Message}");
                _today = new DailyUsageStats { Date = DateTime.Today.ToString("yyyy-MM-dd") };
            }
            _initialized = true;
        }
    }

    // ── Public API ───────────────────────────────────────────────────────────

    /// <summary>런처 창이 열렸을 때 호출합니다.</summary>
    public static void RecordLauncherOpen()
    {
        EnsureInitialized();
        lock (_lock) { _today.LauncherOpens++; }
        // The discard starts the save and returns at once; any save failure is logged inside
        // SaveTodayAsync, not raised here.
        _ = SaveTodayAsync();
    }

    /// <summary>명령어 실행 시 호출합니다.</summary>
    public static void RecordCommandUsage(string commandKey)
    {
        if (string.IsNullOrWhiteSpace(commandKey)) return;
        EnsureInitialized();
        lock (_lock)
        {
            // TryGetValue leaves cnt at 0 for a new key, so the first use of a command stores 1.
            _today.CommandUsage.TryGetValue(commandKey, out var cnt);
            _today.CommandUsage[commandKey] = cnt + 1;
        }
        _ = SaveTodayAsync();
    }

    /// <summary>앱이 실행 중인 동안 주기적으로 호출합니다 (1분 타이머).</summary>
    public static void AddActiveSeconds(int seconds)
    {
        if (seconds <= 0) return;
        EnsureInitialized();
        lock (_lock) { _today.ActiveSeconds += seconds; }
        _ = SaveTodayAsync();
    }

    /// <summary>오늘 현재까지 누적된 활성 시간(초)을 반환합니다. 앱 재시작 시 타이머 복원에 사용.</summary>
    public static int GetTodayActiveSeconds()
    {
        EnsureInitialized();
        lock (_lock) { return _today.ActiveSeconds; }
    }

    /// <summary>챗 메시지 전송 시 탭별 카운트를 기록합니다.</summary>
    public static void RecordChat(string tab)
    {
        // Blank or whitespace tab names are counted under "Chat".
        if (string.IsNullOrWhiteSpace(tab)) tab = "Chat";
        EnsureInitialized();
        lock (_lock)
        {
            _today.ChatCounts.TryGetValue(tab, out var cnt);
            _today.ChatCounts[tab] = cnt + 1;
        }
        _ = SaveTodayAsync();
    }

    /// <summary>토큰 사용량을 기록합니다.</summary>
    public static void RecordTokens(int promptTokens, int completionTokens)
    {
        // Skips only when both are non-positive; a call with (0, 50) still adds 50 completion
        // tokens and 50 to the total.
        if (promptTokens <= 0 && completionTokens <= 0) return;
        EnsureInitialized();
        lock (_lock)
        {
            _today.PromptTokens += promptTokens;
            _today.CompletionTokens += completionTokens;
            _today.TotalTokens += promptTokens + completionTokens;
        }
        _ = SaveTodayAsync();
    }

    /// <summary>최근 N일치 통계 목록을 반환합니다 (오름차순).</summary>
    public static List<DailyUsageStats> GetStats(int days = 30)
    {
        EnsureInitialized();
        var result = new List<DailyUsageStats>();
        var today = DateTime.Today;
        // Counts i down from days-1 to 0 so the list runs oldest to newest; days = 3 on the 10th
        // yields the 8th, 9th and 10th, and zero or negative days gives an empty list.
        for (int i = days - 1; i >= 0; i--)
        {
            var date = today.AddDays(-i);
            var dateKey = date.ToString("yyyy-MM-dd");
            // The live record is used instead of its file, because the file can lag behind
            // increments whose save has not completed.
            if (dateKey == _today.Date)
            {
                lock (_lock) { result.Add(CloneToday()); }
                continue;
            }
            var filePath = GetFilePath(dateKey);
            if (File.Exists(filePath))
            {
                try
                {
                    var json = File.ReadAllText(filePath);
                    var dto = JsonSerializer.Deserialize<DailyUsageStats>(json);
                    if (dto != null) result.Add(dto);
                    else result.Add(new DailyUsageStats { Date = dateKey });
                }
                catch (Exception)
                {
                    // A corrupt or unreadable file becomes an empty record for that date rather
                    // than failing the whole query.
                    result.Add(new DailyUsageStats { Date = dateKey });
                }
            }
            else
            {
                result.Add(new DailyUsageStats { Date = dateKey });
            }
        }
        return result;
    }

    // ── 내부 헬퍼 ────────────────────────────────────────────────────────────

    private static string GetFilePath(string dateStr) =>
        Path.Combine(_statsDir, $"{dateStr}.json");

    private static void PurgeOldFiles()
    {
        try
        {
            var cutoff = DateTime.Today.AddDays(-RetentionDays);
            // The pattern only narrows to date-shaped names; TryParse decides whether the name is
            // a real date, and names that fail to parse are left in place.
            foreach (var file in Directory.GetFiles(_statsDir, "????-??-??.json"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (DateTime.TryParse(name, out var fileDate) && fileDate < cutoff)
                    File.Delete(file);
            }
        }
        catch (Exception ex) { LogService.Warn($"통계 파일 정리 실패: {ex.Message}"); }
    }

    private static async Task SaveTodayAsync()
    {
        await _saveGate.WaitAsync();
        try
        {
            DailyUsageStats snapshot;
            // The copy is taken under the lock and serialized and written outside it, so disk time
            // never blocks the counters.
            lock (_lock) { snapshot = CloneToday(); }
            var path = GetFilePath(snapshot.Date);
            var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions
            {
                WriteIndented = false
            });
            await File.WriteAllTextAsync(path, json);
        }
        catch (Exception ex) { LogService.Warn($"통계 저장 실패: {ex.Message}"); }
        finally { _saveGate.Release(); }
    }

    /// <summary>
    /// The dictionaries are copied into new instances so the snapshot is not changed by later
    /// increments to the live maps.
    /// </summary>
    private static DailyUsageStats CloneToday() => new()
    {
        Date = _today.Date,
        LauncherOpens = _today.LauncherOpens,
        ActiveSeconds = _today.ActiveSeconds,
        CommandUsage = new Dictionary<string, int>(_today.CommandUsage),
        ChatCounts = new Dictionary<string, int>(_today.ChatCounts),
        TotalTokens = _today.TotalTokens,
        PromptTokens = _today.PromptTokens,
        CompletionTokens = _today.CompletionTokens,
    };
}
