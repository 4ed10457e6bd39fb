/*
 * Keeps a list of named favorite paths in a JSON file under the user's application data folder and
 * serves it to the launcher. GetItemsAsync turns the query into result items, tagging each item's
 * Data as an add tuple, a delete tuple or a plain path. ExecuteAsync later reads that tag back to
 * add, delete or open. The list is loaded into a cache once per instance, and every add or delete
 * rewrites the whole file from that cache.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TortaRio.SDK;
using System.Windows;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 검색 런처 즐겨찾기 관리 플러그인.
/// LauncherItem으로 결과를 보여주고 Enter로 실행하는 방식.
///
/// 사용법:
///   fav              → 즐겨찾기 목록 표시
///   fav proj         → 이름/경로 필터
///   fav add 키 경로  → 즐겨찾기 추가
///   fav del 키      → 이름으로 찾은 항목 Enter → 삭제
/// </summary>
public class FavoriteHandler : IActionHandler
{
    public string Prefix => "fav";
    public PluginMetadata Metadata => new("Favorite", "즐겨찾기 관리 — fav", "1.0", "AX");

    /// <summary>
    /// One file shared by every instance; Save creates the folder if it is missing.
    /// </summary>
    private static readonly string FavFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "favorites.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true, PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Stored as a JSON array of objects with lowercase "name" and "path" keys.
    /// </summary>
    private class FavEntry
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";
    }

    /// <summary>
    /// 내부 캐시 — 첫 사용 시 파일에서 로드. add/del 시 즉시 갱신.
    /// </summary>
    private List<FavEntry> _cache = [];
    private bool _loaded;

    /// <summary>
    /// Runs once per instance because the flag is set before reading; a missing file or a failed
    /// parse leaves the cache as an empty list.
    /// </summary>
    private void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!File.Exists(FavFile)) return;
            _cache = JsonSerializer.Deserialize<List<FavEntry>>(
                File.ReadAllText(FavFile), JsonOpts) ?? [];
        }
        catch (Exception ex) { LogService.Warn($"즐겨찾기 로드 실패: {ex.Message}"); }
    }

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        EnsureLoaded();
        var q = query.Trim();

        // add 명령: fav add 키 경로
        if (q.StartsWith("add ", StringComparison.OrdinalIgnoreCase))
        {
            // The key ends at the first space, so the path may contain spaces: "add report C:\my
            // docs\a.xlsx" gives key "report" and path "C:\my docs\a.xlsx".
            var rest = q[4..].Trim();
            var spaceIdx = rest.IndexOf(' ');
            // When no space follows the key, the usage hint is shown instead. A bare "add" with no
            // trailing space never reaches this branch, because q is trimmed; it falls through to
            // the list filter.
            if (spaceIdx > 0)
            {
                var key  = rest[..spaceIdx].Trim();
                var path = rest[(spaceIdx + 1)..].Trim();
                // Nothing is saved yet; the tagged three-string tuple carries key and path until
                // ExecuteAsync runs.
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem(
                        $"즐겨찾기 추가: {key}",
                        $"경로: {path}  ·  Enter로 추가",
                        null, ("__ADD__", key, path), null, "\uE74E")
                });
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("사용법: fav add [이름] [경로]",
                    "예: fav add 보고서 C:\\work\\report.xlsx", null, null, null, "\uE946")
            });
        }

        // del 명령: fav del 키
        if (q.StartsWith("del ", StringComparison.OrdinalIgnoreCase))
        {
            var key   = q[4..].Trim();
            // Only the first entry whose name contains the key is offered, so "rep" can pick
            // "report" even if "repo" also exists.
            var match = _cache.FirstOrDefault(f => f.Name.Contains(key, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem($"즐겨찾기 삭제: {match.Name}",
                        $"경로: {match.Path}  ·  Enter로 삭제", null, ("__DEL__", match.Name), null, "\uE74D")
                });
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"'{key}'에 해당하는 즐겨찾기 없음",
                    "fav으로 전체 목록 확인", null, null, null, "\uE7BA")
            });
        }

        // 목록 필터
        var filtered = string.IsNullOrWhiteSpace(q)
            ? _cache
            : _cache.Where(b =>
                b.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                b.Path.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        // The two empty cases are told apart: no favorites at all, or none matching q.
        if (!filtered.Any())
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    _cache.Count == 0 ? "즐겨찾기가 없습니다" : $"'{q}'에 해당하는 즐겨찾기 없음",
                    "fav add [이름] [경로]로 추가하세요",
                    null, null, null, "\uE946")
            });

        // File and folder checks run on every query, so a deleted path is shown as not found
        // rather than hidden.
        var items = filtered.Select(b =>
        {
            var isDir  = Directory.Exists(b.Path);
            var isFile = File.Exists(b.Path);
            var icon   = isDir ? "\uE8B7" : isFile ? "\uE8A5" : "\uE7BA";
            var hint   = isDir ? "폴더 열기" : isFile ? "파일 열기" : "경로를 찾을 수 없음";
            return new LauncherItem(b.Name, $"{b.Path}  ·  {hint}", null, b.Path, null, icon);
        }).ToList();

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Data tuple arity decides the action: three strings for add, two for delete, a string for
        // opening; any other Data, including null, does nothing.
        if (item.Data is ValueTuple<string, string, string> addData && addData.Item1 == "__ADD__")
        {
            AddFav(addData.Item2, addData.Item3);
            NotificationService.Notify("TortaRio", $"즐겨찾기 추가: {addData.Item2}");
            return Task.CompletedTask;
        }
        if (item.Data is ValueTuple<string, string> delData && delData.Item1 == "__DEL__")
        {
            RemoveFav(delData.Item2);
            NotificationService.Notify("TortaRio", $"즐겨찾기 삭제: {delData.Item2}");
            return Task.CompletedTask;
        }
        if (item.Data is string path)
        {
            // UseShellExecute lets the shell open the folder or file with its associated program;
            // launch errors are only logged.
            if (Directory.Exists(path) || File.Exists(path))
            {
                try
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    LogService.Warn($"즐겨찾기 열기 실패: {ex.Message}");
                }
            }
            else
            {
                // 경로를 찾을 수 없으면 클립보드에 복사
                try { System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(path)); }
                catch { }
            }
        }
        return Task.CompletedTask;
    }

    // ─── 즐겨찾기 캐시 + 파일 단위 CRUD ───

    private void AddFav(string name, string path)
    {
        EnsureLoaded();
        // A name is unique without regard to case: adding "Report" replaces "report". The new
        // entry goes to the front, so the newest favorite lists first.
        _cache.RemoveAll(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        _cache.Insert(0, new FavEntry { Name = name, Path = path });
        Save();
    }

    private void RemoveFav(string name)
    {
        EnsureLoaded();
        // Removes every entry whose name equals the given one without regard to case, not a
        // partial match.
        _cache.RemoveAll(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        Save();
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(FavFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // A failed write is only logged, so the cache can differ from the file until the next
            // successful save.
            File.WriteAllText(FavFile, JsonSerializer.Serialize(_cache, JsonOpts));
        }
        catch (Exception ex) { LogService.Warn($"즐겨찾기 저장 실패: {ex.Message}"); }
    }
}
