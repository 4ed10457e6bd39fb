using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TortaRio.Services;

/// <summary>
/// 명령어/기능 <b>사용 빈도 기반 순위 부스트</b> 서비스.
///
/// 배경:
///   - "/에이닷" 과 "/에이전트" 같은 유사 키워드 사이에서 사용자가 평소 자주 쓰는 쪽이 상위에 오도록.
///   - 실행 횟수를 점수로 삼아 동점 시 선호도 판단.
///
/// 저장 위치: %APPDATA%/TortaRio/usage.json (JSON 딕셔너리 key→count)
/// 비동기 저장으로 UI 스레드 블로킹 최소화.
/// </summary>
internal static class UsageRankingService
{
    private static readonly string _dataFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "usage.json");

    private static Dictionary<string, int> _counts = new(StringComparer.OrdinalIgnoreCase);
    private static bool _loaded = false;
    private static readonly object _lock = new();
    private static readonly System.Threading.SemaphoreSlim _saveGate = new(1, 1);

    /// <summary>명령어 실행 기록. 키는 command keyword (예: "에이전트", "에이닷").</summary>
    public static void RecordExecution(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        EnsureLoaded();
        lock (_lock)
        {
            _counts.TryGetValue(key, out var c);
            _counts[key] = c + 1;
        }
        // 비동기 저장 — UI 블로킹 방지
        _ = SaveAsync();
    }

    /// <summary>해당 키의 누적 실행 수. 순위 계산에 사용.</summary>
    public static int GetScore(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return 0;
        EnsureLoaded();
        lock (_lock)
        {
            return _counts.TryGetValue(key, out var c) ? c : 0;
        }
    }

    /// <summary>
    /// 사용 빈도 가중 점수를 반환하는 list 정렬 보조.
    /// 원본 order 를 안정 정렬 유지하면서 count 높은 항목을 앞으로 끌어옴.
    /// </summary>
    public static IEnumerable<T> SortByUsage<T>(IEnumerable<T> items, Func<T, string> keySelector)
    {
        EnsureLoaded();
        return items
            .Select((item, idx) => new { item, idx, score = GetScore(keySelector(item) ?? "") })
            .OrderByDescending(x => x.score)   // 호출 빈도 높은 게 위로
            .ThenBy(x => x.idx)                // 동점 시 원본 순서 유지 (안정 정렬)
            .Select(x => x.item);
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        lock (_lock)
        {
            if (_loaded) return;
            try
            {
                if (File.Exists(_dataFile))
                {
                    var json = File.ReadAllText(_dataFile);
                    var loaded = JsonSerializer.Deserialize<Dictionary<string, int>>(json);
                    if (loaded != null)
                        _counts = new Dictionary<string, int>(loaded, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex) { LogService.Warn($"usage.json 로드 실패: {ex.Message}"); }
            _loaded = true;
        }
    }

    private static async System.Threading.Tasks.Task SaveAsync()
    {
        await _saveGate.WaitAsync();
        try
        {
            Dictionary<string, int> snapshot;
            lock (_lock) { snapshot = new Dictionary<string, int>(_counts); }
            Directory.CreateDirectory(Path.GetDirectoryName(_dataFile)!);
            var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = false });
            await File.WriteAllTextAsync(_dataFile, json);
        }
        catch (Exception ex) { LogService.Warn($"usage.json 저장 실패: {ex.Message}"); }
        finally { _saveGate.Release(); }
    }
}
