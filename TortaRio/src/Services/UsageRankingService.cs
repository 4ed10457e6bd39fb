/*
 * Counts how often each launcher item is run and reorders lists so frequent items come first,
 * keeping the counts as JSON in the AppData folder. One static dictionary guarded by _lock is
 * filled from usage.json on first use. RecordExecution increments a count and starts a background
 * write of a snapshot, while GetScore and SortByUsage only read.
 */
using System.IO;
using System.Text.Json;

namespace TortaRio.Services;

/// <summary>
/// 런처 명령 사용 빈도 서비스 — 자주 쓴 항목을 리스트 상단에 표시.
/// 저장 경로: %APPDATA%\TortaRio\usage.json
/// </summary>
internal static class UsageRankingService
{
    private static readonly string _dataFile = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "usage.json");

    /// <summary>
    /// Keys compare case-insensitively, so "Notepad" and "notepad" share one count.
    /// </summary>
    private static Dictionary<string, int> _counts = new(StringComparer.OrdinalIgnoreCase);
    private static bool _loaded = false;
    private static readonly object _lock = new();
    private static readonly SemaphoreSlim _saveGate = new(1, 1);

    /// <summary>항목 실행 횟수 증가 후 저장</summary>
    public static void RecordExecution(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        EnsureLoaded();
        lock (_lock)
        {
            _counts.TryGetValue(key, out var v);
            _counts[key] = v + 1;
        }
        // The write is not awaited: the caller returns at once, and any failure is only logged
        // inside SaveAsync.
        _ = SaveAsync();
    }

    /// <summary>항목의 사용 횟수 반환 (없으면 0)</summary>
    public static int GetScore(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return 0;
        EnsureLoaded();
        lock (_lock)
            return _counts.TryGetValue(key, out var v) ? v : 0;
    }

    /// <summary>
    /// 사용 빈도 순으로 정렬된 리스트 반환 (동률 시 원본 순서 유지).
    /// </summary>
    public static IEnumerable<T> SortByUsage<T>(IEnumerable<T> items, Func<T, string> keySelector)
    {
        EnsureLoaded();
        // Scores are read only when the result is enumerated. The original index breaks ties, so
        // A, B, C with scores 0, 3, 3 come out B, C, A; a null key scores 0.
        return items
            .Select((item, idx) => (item, idx, score: GetScore(keySelector(item) ?? "")))
            .OrderByDescending(x => x.score)
            .ThenBy(x => x.idx)
            .Select(x => x.item);
    }

    private static void EnsureLoaded()
    {
        // The flag is checked again inside the lock so that two threads arriving together load the
        // file only once.
        if (_loaded) return;
        lock (_lock)
        {
            if (_loaded) return;
            try
            {
                if (File.Exists(_dataFile))
                {
                    var json = File.ReadAllText(_dataFile);
                    var data = JsonSerializer.Deserialize<Dictionary<string, int>>(json);
                    if (data != null)
                        _counts = new Dictionary<string, int>(data, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                LogService.Warn($"usage.json 로드 실패: {ex.Message}");
            }
            // Set even after a failed load, so a broken file is not read again and counting starts
            // from empty.
            _loaded = true;
        }
    }

    private static async Task SaveAsync()
    {
        await _saveGate.WaitAsync();
        try
        {
            Dictionary<string, int> snapshot;
            lock (_lock)
            {
                // Copying under the lock lets serialization and the file write run without holding
                // it, while RecordExecution keeps updating the live dictionary.
                snapshot = new Dictionary<string, int>(_counts);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_dataFile)!);
            var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = false });
            await File.WriteAllTextAsync(_dataFile, json);
        }
        catch (Exception ex)
        {
            LogService.Warn($"usage.json 저장 실패: {ex.Message}");
        }
        finally
        {
            _saveGate.Release();
        }
    }
}
