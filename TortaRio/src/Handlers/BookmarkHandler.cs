/*
 * Searches bookmarks read from browser profile folders under the local application data directory,
 * and opens the chosen URL through the shell. GetItemsAsync refreshes an instance-level list when
 * needed and then filters it. RefreshCacheIfNeeded rebuilds that list at most every five minutes:
 * it enumerates Bookmarks files lazily through GetBookmarkFiles and parses each with
 * ParseChromeBookmarks, which recurses through WalkNode. Each result item keeps its URL in Data
 * for ExecuteAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// Chrome/Edge 북마크 검색 핸들러.
/// 쿼리가 있을 때만 결과를 제공하며, 5분 TTL 인메모리 캐시를 사용합니다.
/// Prefix = null → 쿼리가 있을 때만 동작하는 폴백 핸들러.
/// </summary>
public class BookmarkHandler : IActionHandler
{
    public string? Prefix => null; // 폴백 — 쿼리가 있을 때만 동작

    public PluginMetadata Metadata => new(
        Id:   "Bookmarks",
        Name: "Bookmarks",
        Description: "Chrome / Edge 북마크 검색",
        Version: "1.0",
        Author: "Launcher Team");

    private record BookmarkEntry(string Name, string Url);

    private List<BookmarkEntry>? _cache;
    private DateTime _cacheTime = DateTime.MinValue;
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

    // ─── IActionHandler ──────────────────────────────────────────────

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // The blank check comes before the refresh, so no file is read until a non-empty query
        // arrives.
        if (string.IsNullOrWhiteSpace(query))
            return Task.FromResult<IEnumerable<LauncherItem>>(Array.Empty<LauncherItem>());

        RefreshCacheIfNeeded();

        if (_cache == null || _cache.Count == 0)
            return Task.FromResult<IEnumerable<LauncherItem>>(Array.Empty<LauncherItem>());

        var q = query.Trim().ToLowerInvariant();
        // Matching is a case-insensitive substring test on the name or the URL, so "Git" becomes
        // "git" and matches a URL containing "github". Take(8) keeps the first eight hits in load
        // order: browser path order, then Default before numbered profiles, then bookmark_bar,
        // other and synced.
        var matches = _cache
            .Where(b => b.Name.ToLowerInvariant().Contains(q) ||
                        (b.Url?.ToLowerInvariant().Contains(q) ?? false))
            .Take(8)
            .Select(b => new LauncherItem(
                b.Name,
                b.Url ?? "",
                null,
                b.Url, // Data = URL string
                null,
                "\uE774"))
            .ToList();

        return Task.FromResult<IEnumerable<LauncherItem>>(matches);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string url && !string.IsNullOrWhiteSpace(url))
        {
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it with the registered
                // handler. A failure is logged and not rethrown.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.Warn($"북마크 열기 실패: {ex.Message}");
            }
        }
        return Task.CompletedTask;
    }

    // ─── 캐시 관리 ───────────────────────────────────────────────────

    private void RefreshCacheIfNeeded()
    {
        // The list is reused while it is younger than CacheTtl: a query four minutes after loading
        // reuses it, and one at six minutes rereads every file. A failing file is logged and
        // skipped while the other files still load. An empty result is cached for the full TTL
        // too.
        if (_cache != null && (DateTime.Now - _cacheTime) < CacheTtl)
            return;

        var result = new List<BookmarkEntry>();

        foreach (var bookmarkFile in GetBookmarkFiles())
        {
            try
            {
                var json = File.ReadAllText(bookmarkFile);
                ParseChromeBookmarks(json, result);
            }
            catch (Exception ex)
            {
                LogService.Warn($"북마크 파일 읽기 실패: {bookmarkFile} — {ex.Message}");
            }
        }

        _cache = result;
        _cacheTime = DateTime.Now;
        LogService.Info($"북마크 로드 완료: {result.Count}개");
    }

    // ─── 파일 경로 탐색 ───────────────────────────────────────────────

    /// <summary>
    /// Chrome / Edge 의 모든 프로필에서 Bookmarks 파일 경로를 yield 합니다.
    /// </summary>
    private static IEnumerable<string> GetBookmarkFiles()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Chrome 베이스 경로 목록
        var chromePaths = new[]
        {
            Path.Combine(localAppData, "Google", "Chrome", "User Data"),
            Path.Combine(localAppData, "Google", "Chrome Beta", "User Data"),
            Path.Combine(localAppData, "Google", "Chrome Dev", "User Data"),
            Path.Combine(localAppData, "Google", "Chrome SxS", "User Data"),
        };

        // Edge 베이스 경로 목록
        var edgePaths = new[]
        {
            Path.Combine(localAppData, "Microsoft", "Edge", "User Data"),
            Path.Combine(localAppData, "Microsoft", "Edge Beta", "User Data"),
            Path.Combine(localAppData, "Microsoft", "Edge Dev", "User Data"),
            Path.Combine(localAppData, "Microsoft", "Edge Canary", "User Data"),
        };

        // Paths are yielded lazily, Default first and then each "Profile *" folder. A path is
        // yielded only where the profile root and its Bookmarks file both exist.
        foreach (var profileRoot in chromePaths.Concat(edgePaths))
        {
            if (!Directory.Exists(profileRoot)) continue;

            // Default/Bookmarks
            var defaultBookmark = Path.Combine(profileRoot, "Default", "Bookmarks");
            if (File.Exists(defaultBookmark))
                yield return defaultBookmark;

            // Profile N/Bookmarks
            foreach (var dir in Directory.GetDirectories(profileRoot, "Profile *"))
            {
                var f = Path.Combine(dir, "Bookmarks");
                if (File.Exists(f))
                    yield return f;
            }
        }
    }

    // ─── JSON 파싱 ───────────────────────────────────────────────────

    /// <summary>
    /// Chrome Bookmarks JSON 구조:
    /// {
    ///   "roots": {
    ///     "bookmark_bar": { "children": [...] },
    ///     "other":        { "children": [...] },
    ///     "synced":       { "children": [...] }
    ///   }
    /// }
    /// 각 노드: { "type": "url"|"folder", "name": "...", "url": "...", "children": [...] }
    /// </summary>
    private static void ParseChromeBookmarks(string json, List<BookmarkEntry> result)
    {
        // Malformed JSON makes JsonNode.Parse throw to the caller's catch. Only the three named
        // roots are walked, and a root must itself have type "folder" to add anything.
        var root = JsonNode.Parse(json);
        var roots = root?["roots"];
        if (roots == null) return;

        foreach (var key in new[] { "bookmark_bar", "other", "synced" })
        {
            var rootNode = roots[key];
            if (rootNode != null)
                WalkNode(rootNode, result);
        }
    }

    private static void WalkNode(JsonNode node, List<BookmarkEntry> result)
    {
        // GetValue<string> throws if a field is not a JSON string. Entries from that file that
        // were added to the shared list before the throw remain in it. A url node needs a
        // non-blank name and url, and nodes with any other or missing type are ignored.
        var type = node["type"]?.GetValue<string>();

        if (type == "url")
        {
            var name = node["name"]?.GetValue<string>() ?? "";
            var url = node["url"]?.GetValue<string>() ?? "";
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(url))
                result.Add(new BookmarkEntry(name, url));
        }
        else if (type == "folder")
        {
            var children = node["children"]?.AsArray();
            if (children == null) return;
            foreach (var child in children)
            {
                if (child != null)
                    WalkNode(child, result);
            }
        }
    }
}
