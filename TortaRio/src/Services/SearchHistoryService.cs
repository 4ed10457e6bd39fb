/*
 * Keeps an in-memory list of recent launcher queries, newest first. The list is loaded lazily from
 * a JSON file in the user's AppData folder on first use and rewritten after each change. Add and
 * Clear change the list under SyncLock, then start a background save that copies the list and
 * writes it under a one-at-a-time gate.
 */
using System.IO;
using System.Text.Json;

namespace TortaRio.Services;

/// <summary>
/// 런처 검색창 히스토리 서비스.
/// %AppData%\TortaRio\search_history.json 에 최근 검색어를 저장합니다.
/// 중복 제거, 최대 50개 유지(FIFO).
/// </summary>
internal static class SearchHistoryService
{
    private static readonly string HistoryFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "search_history.json");

    private const int MaxItems = 50;
    private static readonly object SyncLock = new();
    private static readonly SemaphoreSlim SaveGate = new(1, 1);
    private static List<string> _history = new();
    private static bool _loaded;

    // ─── 공개 API ──────────────────────────────────────────────────────────

    /// <summary>검색어를 히스토리에 추가합니다. 빈 문자열이나 2자 미만은 무시.</summary>
    public static void Add(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return;
        var q = query.Trim();
        // Queries are trimmed first, so "  ab " is stored as "ab" and a single character is
        // dropped.
        if (q.Length < 2) return;

        EnsureLoaded();
        lock (SyncLock)
        {
            // 이미 맨 앞에 있으면 변경 없음
            if (_history.Count > 0 && string.Equals(_history[0], q, StringComparison.Ordinal))
                return;
            // Removing before inserting moves an earlier occurrence to the front instead of
            // duplicating it; only one item is added, so dropping the last one keeps the count at
            // MaxItems.
            _history.Remove(q);   // 중복 제거
            _history.Insert(0, q); // 최근 항목을 맨 앞에
            if (_history.Count > MaxItems)
                _history.RemoveAt(_history.Count - 1);
        }
        // Not awaited; save errors are logged inside SaveAsync.
        SaveAsync();
    }

    /// <summary>저장된 히스토리를 반환합니다 (최근순).</summary>
    public static IReadOnlyList<string> GetAll()
    {
        EnsureLoaded();
        lock (SyncLock) { return new List<string>(_history).AsReadOnly(); }
    }

    /// <summary>히스토리를 전체 삭제합니다.</summary>
    public static void Clear()
    {
        lock (SyncLock) { _history.Clear(); }
        SaveAsync();
    }

    // ─── 내부 I/O ──────────────────────────────────────────────────────────

    private static void EnsureLoaded()
    {
        // The unlocked read skips the lock once loaded, and the second check inside the lock keeps
        // two threads from both reading the file.
        if (_loaded) return;
        lock (SyncLock)
        {
            if (_loaded) return;
            try
            {
                if (File.Exists(HistoryFile))
                {
                    var json = File.ReadAllText(HistoryFile);
                    _history = JsonSerializer.Deserialize<List<string>>(json) ?? new();
                }
            }
            catch (Exception ex)
            {
                LogService.Warn("search_history.json 로드 실패: " + ex.Message);
                // A missing or unreadable file leaves an empty history, and _loaded is still set,
                // so loading is not retried.
                _history = new();
            }
            _loaded = true;
        }
    }

    private static async Task SaveAsync()
    {
        // The gate makes overlapping saves write one after another; each takes its snapshot only
        // after entering, so the last write reflects the latest list.
        await SaveGate.WaitAsync();
        try
        {
            List<string> snapshot;
            lock (SyncLock) { snapshot = new List<string>(_history); }

            Directory.CreateDirectory(Path.GetDirectoryName(HistoryFile)!);
            var json = JsonSerializer.Serialize(snapshot); // 인덴트 불필요
            await File.WriteAllTextAsync(HistoryFile, json);
        }
        catch (Exception ex)
        {
            LogService.Warn("search_history.json 저장 실패: " + ex.Message);
        }
        finally
        {
            SaveGate.Release();
        }
    }
}
