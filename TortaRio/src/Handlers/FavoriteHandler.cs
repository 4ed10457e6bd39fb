/*
 * Handles the "fav" prefix by turning the trimmed query into one of three modes: an add preview, a
 * delete preview, or a filtered list of saved entries. Each launcher item carries its intent in
 * Data as a tagged tuple or a plain path string, and ExecuteAsync picks the action from that
 * shape. Entries live in _cache, which is read once from the JSON file on first use and rewritten
 * in full after every add or delete.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// fav 액션 핸들러 — 즐겨찾는 파일·폴더를 저장하고 빠르게 접근합니다.
/// </summary>
public class FavoriteHandler : IActionHandler
{
    public string Prefix => "fav";
    public PluginMetadata Metadata => new("Favorite", "즐겨찾기 관리 — fav", "1.0", "AX", null);

    /// <summary>
    /// Per-user store, for example under %APPDATA%\TortaRio\favorites.json on Windows.
    /// </summary>
    private static readonly string FavFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "favorites.json");
    /// <summary>
    /// Writes indented JSON and matches property names regardless of case when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Newest entries first, because AddFav inserts at index 0.
    /// </summary>
    private List<FavEntry> _cache = new();
    private bool _loaded;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        EnsureLoaded();
        var q = query.Trim();

        if (q.StartsWith("add ", StringComparison.OrdinalIgnoreCase))
        {
            // Only the first space separates the name from the path, so the path may contain
            // spaces but the name cannot. For example, "add 보고서 C:\My Docs\a.xlsx" gives the name
            // "보고서" and the path "C:\My Docs\a.xlsx".
            var parts = q[4..].Trim().Split(' ', 2);
            if (parts.Length >= 2)
            {
                var name = parts[0].Trim();
                var path = parts[1].Trim();
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem($"즐겨찾기 추가: {name}", $"경로: {path}  ·  Enter로 추가",
                        null, ("__ADD__", name, path), null, "\uE74E")
                });
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("사용법: fav add [이름] [경로]", "예: fav add 보고서 C:\\work\\report.xlsx",
                    null, null, null, "\uE946")
            });
        }

        if (q.StartsWith("del ", StringComparison.OrdinalIgnoreCase))
        {
            var name = q[4..].Trim();
            // Deletion uses a substring match and takes the first hit, which is the newest
            // matching entry. The tuple carries the full stored name, so RemoveFav then deletes by
            // exact name, ignoring case.
            var entry = _cache.FirstOrDefault(b => b.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
            if (entry != null)
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem($"즐겨찾기 삭제: {entry.Name}", $"경로: {entry.Path}  ·  Enter로 삭제",
                        null, ("__DEL__", entry.Name), null, "\uE74D")
                });
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"'{name}'에 해당하는 즐겨찾기 없음", "fav으로 전체 목록 확인", null, null, null, "\uE7BA")
            });
        }

        // An empty query returns the whole cache. Any other query keeps entries whose name or path
        // contains it.
        var results = string.IsNullOrWhiteSpace(q)
            ? _cache
            : _cache.Where(b => b.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                             || b.Path.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        if (!results.Any())
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(_cache.Count == 0 ? "즐겨찾기가 없습니다" : $"'{q}'에 해당하는 즐겨찾기 없음",
                    "fav add [이름] [경로]로 추가하세요", null, null, null, "\uE946")
            });
        }

        var items = results.Select(b =>
        {
            // Existence is checked again on every query, so the icon and subtitle follow the
            // disk's current state. A folder takes precedence over a file, and a file over a
            // missing path.
            var isDir = Directory.Exists(b.Path);
            var isFile = File.Exists(b.Path);
            var icon  = isDir ? "\uE8B7" : isFile ? "\uE8A5" : "\uE7BA";
            var subtitle = isDir ? $"{b.Path}  ·  폴더 열기" :
                           isFile ? $"{b.Path}  ·  파일 열기" : $"{b.Path}  ·  경로를 찾을 수 없음";
            // Data is the bare path string, which the last branch of ExecuteAsync matches.
            return new LauncherItem(b.Name, subtitle, null, b.Path, null, icon);
        }).ToList();

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is ("__ADD__", string name, string path))
        {
            AddFav(name, path);
            NotificationService.Notify("TortaRio", $"즐겨찾기 추가: {name}");
            return Task.CompletedTask;
        }

        if (item.Data is ("__DEL__", string delName))
        {
            RemoveFav(delName);
            NotificationService.Notify("TortaRio", $"즐겨찾기 삭제: {delName}");
            return Task.CompletedTask;
        }

        // Reached for entry items only. Usage and "not found" items have null Data and do nothing.
        if (item.Data is string entryPath)
        {
            if (Directory.Exists(entryPath) || File.Exists(entryPath))
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(entryPath) { UseShellExecute = true }); }
                catch (Exception ex) { LogService.Warn($"즐겨찾기 열기 실패: {ex.Message}"); }
            }
            else
            {
                // Clipboard access is run through the application dispatcher. It is skipped when
                // there is no current Application, and any failure is swallowed.
                try { Application.Current?.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(entryPath)); }
                catch { }
            }
        }

        return Task.CompletedTask;
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // Set only once the file is read or known to be missing, so an unreadable file is
        // retried on next use.
        try
        {
            if (!File.Exists(FavFile)) { _loaded = true; return; }
            var json = File.ReadAllText(FavFile);
            // A JSON literal null deserializes to an empty list.
            _cache = JsonSerializer.Deserialize<List<FavEntry>>(json, JsonOpts) ?? new();
            _loaded = true;
        }
        catch (Exception ex) { LogService.Warn($"즐겨찾기 로드 실패: {ex.Message}"); }
    }

    private void AddFav(string name, string path)
    {
        EnsureLoaded();
        // Removing same-named entries first keeps names unique, so re-adding a name replaces its
        // path and moves it to the top.
        _cache.RemoveAll(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        _cache.Insert(0, new FavEntry { Name = name, Path = path });
        Save();
    }

    private void RemoveFav(string name)
    {
        EnsureLoaded();
        _cache.RemoveAll(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        Save();
    }

    private void Save()
    {
        if (!_loaded) return;
        try
        {
            // Creates the TortaRio folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FavFile)!);
            File.WriteAllText(FavFile, JsonSerializer.Serialize(_cache, JsonOpts));
        }
        catch (Exception ex) { LogService.Warn($"즐겨찾기 저장 실패: {ex.Message}"); }
    }

    private class FavEntry
    {
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("path")]
        public string Path { get; set; } = "";
    }
}
