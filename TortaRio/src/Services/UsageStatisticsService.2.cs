/*
 * Keeps one DailyUsageStats for the current day in memory and writes it to a per-day JSON file
 * after every change, while GetStats builds a run of days from memory and those files. Every
 * public method first calls EnsureInitialized, which loads the day's file and deletes old files
 * once per day. All access to _today goes through _lock. Saves serialize a copy taken under
 * the lock, so the file write happens outside it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// 사용량 통계 서비스.
///
/// 저장 경로: %AppData%/TortaRio/stats/YYYY-MM-DD.json
/// 30일 초과 파일은 초기화 시 자동 삭제.
/// 모든 공개 메서드는 스레드 안전 (lock).
/// </summary>
internal static class UsageStatisticsService
{
    /// <summary>
    /// Each day is stored as yyyy-MM-dd.json directly in this folder, and both PurgeOldFiles and
    /// GetFilePath depend on that layout.
    /// </summary>
    private static readonly string _statsDir = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "TortaRio", "stats");

    private static DailyUsageStats _today = new();
    private static bool _initialized;
    private static readonly object _lock = new();
    private static readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// The comparison is strict, so a file dated exactly thirty days back is kept and one dated
    /// thirty-one days back is deleted.
    /// </summary>
    private const int RetentionDays = 30;

    // ═══════════════════════════════════════════════════════
    //  Public API — 기록 메서드
    // ═══════════════════════════════════════════════════════

    /// <summary>런처 열기 횟수 +1</summary>
    public static void RecordLauncherOpen()
    {
        EnsureInitialized();
        lock (_lock) { _today.LauncherOpens++; }
        // The save is not awaited, so the caller returns before the file is written, and a failed
        // write is only logged inside SaveTodayAsync.
        _ = SaveTodayAsync();
    }

    /// <summary>커맨드 실행 횟수 +1</summary>
    public static void RecordCommandUsage(string commandKey)
    {
        // Blank keys are ignored rather than counted, so no empty-named entry reaches the
        // dictionary.
        if (string.IsNullOrWhiteSpace(commandKey)) return;
        EnsureInitialized();
        lock (_lock)
        {
            // TryGetValue leaves count at 0 for a new key, so the first call stores 1 and a second
            // call stores 2.
            _today.CommandUsage.TryGetValue(commandKey, out var count);
            _today.CommandUsage[commandKey] = count + 1;
        }
        _ = SaveTodayAsync();
    }

    /// <summary>활성 사용 시간(초) 누적</summary>
    public static void AddActiveSeconds(int seconds)
    {
        if (seconds <= 0) return;
        EnsureInitialized();
        lock (_lock) { _today.ActiveSeconds += seconds; }
        _ = SaveTodayAsync();
    }

    /// <summary>오늘 누적 활성 사용 시간(초) 조회</summary>
    public static int GetTodayActiveSeconds()
    {
        EnsureInitialized();
        lock (_lock) { return _today.ActiveSeconds; }
    }

    /// <summary>대화 사용 기록 (Cowork/Code 구분)</summary>
    public static void RecordChat(string tab)
    {
        if (string.IsNullOrWhiteSpace(tab)) tab = "Chat";
        EnsureInitialized();
        lock (_lock)
        {
            _today.ChatCounts.TryGetValue(tab, out var c);
            _today.ChatCounts[tab] = c + 1;
        }
        _ = SaveTodayAsync();
    }

    /// <summary>토큰 사용량 기록 (프롬프트/응답)</summary>
    public static void RecordTokens(int promptTokens, int completionTokens)
    {
        // Skipped only when both counts are zero or less; otherwise both are added as given, so
        // (120, 80) adds 120, 80 and 200 to the three totals.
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

    // ═══════════════════════════════════════════════════════
    //  Public API — 조회 메서드
    // ═══════════════════════════════════════════════════════

    /// <summary>최근 N일치 통계 반환 (오늘 포함, 누락 날짜는 기본값으로 채움)</summary>
    public static List<DailyUsageStats> GetStats(int days = 30)
    {
        EnsureInitialized();

        var result = new List<DailyUsageStats>();
        var today = System.DateTime.Today;

        // Counting i down from days - 1 puts the oldest day first, so with days = 3 the list is
        // two days ago, yesterday, then today. Zero or negative days returns an empty list.
        for (int i = days - 1; i >= 0; i--)
        {
            var date = today.AddDays(-i);
            var dateStr = date.ToString("yyyy-MM-dd");

            // The day held in memory is served from _today, including changes whose save has not
            // finished, and the copy is made under the lock.
            if (dateStr == _today.Date)
            {
                // 오늘 데이터는 메모리에서 직접 반환
                DailyUsageStats todayCopy;
                lock (_lock)
                {
                    todayCopy = CloneToday();
                }
                result.Add(todayCopy);
            }
            else
            {
                // 과거 파일 읽기
                var filePath = GetFilePath(dateStr);
                if (File.Exists(filePath))
                {
                    // An unreadable or malformed file, or a null result, yields an empty entry for
                    // that date, so the list always has exactly one item per day.
                    try
                    {
                        var json = File.ReadAllText(filePath);
                        var loaded = JsonSerializer.Deserialize<DailyUsageStats>(json);
                        result.Add(loaded ?? new DailyUsageStats { Date = dateStr });
                    }
                    catch
                    {
                        result.Add(new DailyUsageStats { Date = dateStr });
                    }
                }
                else
                {
                    result.Add(new DailyUsageStats { Date = dateStr });
                }
            }
        }

        return result;
    }

    // ═══════════════════════════════════════════════════════
    //  Private — 초기화 및 파일 관리
    // ═══════════════════════════════════════════════════════

    /// <summary>최초 호출 및 날짜 변경 시 오늘 파일 로드 + 30일 초과 파일 삭제</summary>
    private static void EnsureInitialized()
    {
        // Double-checked: the outer test skips the lock on every call after setup, and the inner
        // one stops two first callers from both loading.
        if (_initialized && _today.Date == System.DateTime.Today.ToString("yyyy-MM-dd")) return;
        lock (_lock)
        {
            if (_initialized && _today.Date == System.DateTime.Today.ToString("yyyy-MM-dd")) return; // double-check
            try
            {
                Directory.CreateDirectory(_statsDir);

                var today = System.DateTime.Today.ToString("yyyy-MM-dd");
                var filePath = GetFilePath(today);

                if (File.Exists(filePath))
                {
                    var json = File.ReadAllText(filePath);
                    _today = JsonSerializer.Deserialize<DailyUsageStats>(json) ?? new DailyUsageStats { Date = today };
                }
                else
                {
                    _today = new DailyUsageStats { Date = today };
                }

                // 30일 초과 파일 삭제
                PurgeOldFiles();
            }
            catch (System.Exception ex)
            {
                LogService.Warn($"통계 서비스 초기화 실패: {ex.Message}");
                // Any load failure still leaves a usable empty record, and _initialized is set
                // below either way, so initialization is not retried that day.
                _today = new DailyUsageStats { Date = System.DateTime.Today.ToString("yyyy-MM-dd") };
            }
            _initialized = true;
        }
    }

    /// <summary>30일 초과된 날짜의 통계 파일 삭제</summary>
    private static void PurgeOldFiles()
    {
        try
        {
            var cutoff = System.DateTime.Today.AddDays(-RetentionDays);
            // The pattern limits deletion to date-shaped names, and names that do not parse as a
            // date are skipped.
            var files = Directory.GetFiles(_statsDir, "????-??-??.json");
            foreach (var file in files)
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (System.DateTime.TryParse(name, out var fileDate) && fileDate < cutoff)
                {
                    File.Delete(file);
                }
            }
        }
        catch (System.Exception ex)
        {
            LogService.Warn($"통계 파일 정리 실패: {ex.Message}");
        }
    }

    /// <summary>오늘 통계를 파일에 비동기 저장</summary>
    private static async Task SaveTodayAsync()
    {
        await _saveGate.WaitAsync();
        try
        {
            DailyUsageStats snapshot;
            // Only the copy is taken under the lock; serialization and the disk write run outside
            // it, so recording is not held up by file I/O.
            lock (_lock) { snapshot = CloneToday(); }

            var filePath = GetFilePath(snapshot.Date);
            var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = false });
            await File.WriteAllTextAsync(filePath, json);
        }
        catch (System.Exception ex)
        {
            LogService.Warn($"통계 저장 실패: {ex.Message}");
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>오늘 통계의 스냅샷(깊은 복사) 생성. lock 내에서 호출해야 함.</summary>
    private static DailyUsageStats CloneToday()
    {
        // The dictionaries are copied into new instances, because sharing them would let later
        // increments change a snapshot while it is being serialized.
        return new DailyUsageStats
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

    /// <summary>날짜 문자열로부터 파일 경로 생성</summary>
    private static string GetFilePath(string dateStr) => Path.Combine(_statsDir, $"{dateStr}.json");
}
