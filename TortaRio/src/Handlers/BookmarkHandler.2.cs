/*
 * Searches bookmarks from Chrome and Edge profiles on every non-blank query, with no prefix.
 * RefreshCacheIfNeeded rebuilds the shared _cache and _cacheTime from every Bookmarks file found,
 * at most once per five minutes, before each search. Matches are case-insensitive substrings of
 * name or URL, capped at eight in file order. The URL travels in item Data to ExecuteAsync, which
 * opens it through the shell and logs any failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// Chrome / Edge 북마크 인라인 검색.
/// 프리픽스 없이 런처에 입력하면 자동으로 결과를 보여줍니다.
/// 북마크 목록은 최대 5분 동안 캐시된 후 다시 로드됩니다.
/// </summary>
public class BookmarkHandler : IActionHandler
{
    public string? Prefix => null; // 인라인 핸들러

    public PluginMetadata Metadata => new("Bookmarks", "Chrome / Edge 북마크 검색", "1.0", "AX");

    private record BookmarkEntry(string Name, string Url);

    /// <summary>
    /// Null means nothing has loaded yet. An empty list still counts as loaded, so if no bookmarks
    /// are found the files are not read again until the TTL passes.
    /// </summary>
    private List<BookmarkEntry>? _cache;
    private DateTime _cacheTime = DateTime.MinValue;
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query))
            return Task.FromResult<IEnumerable<LauncherItem>>([]);

        // This runs before the empty check, so the first non-blank query pays the cost of reading
        // every file.
        RefreshCacheIfNeeded();

        if (_cache == null || _cache.Count == 0)
            return Task.FromResult<IEnumerable<LauncherItem>>([]);

        // The query is trimmed and lowered once, and each entry is lowered per comparison, so "
        // GitHub " matches a name containing "github".
        var q = query.Trim().ToLowerInvariant();
        var results = _cache
            .Where(b => b.Name.ToLowerInvariant().Contains(q) ||
                        (b.Url?.ToLowerInvariant().Contains(q) ?? false))
            .Take(8)
            .Select(b => new LauncherItem(
                b.Name,
                b.Url ?? "",
                null,
                b.Url,
                null,
                "\uE774"))
            .ToList();

        return Task.FromResult<IEnumerable<LauncherItem>>(results);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string url && !string.IsNullOrWhiteSpace(url))
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.Warn($"북마크 열기 실패: {ex.Message}");
            }
        }
        return Task.CompletedTask;
    }

    private void RefreshCacheIfNeeded()
    {
        // The age is measured in local time from the last rebuild; a query four minutes after a
        // load uses the cache, and one at five minutes or later reloads.
        if (_cache != null && DateTime.Now - _cacheTime < CacheTtl)
            return;

        var all = new List<BookmarkEntry>();
        foreach (var filePath in GetBookmarkFiles())
        {
            // A file that fails to read or parse is logged and skipped. Entries it added before
            // the failure stay in the list, because ParseChromeBookmarks appends to the same list.
            try { ParseChromeBookmarks(File.ReadAllText(filePath), all); }
            catch (Exception ex) { LogService.Warn($"북마크 파일 읽기 실패: {filePath} — {ex.Message}"); }
        }

        _cache = all;
        _cacheTime = DateTime.Now;
        LogService.Info($"북마크 로드 완료: {all.Count}개");
    }

    private static IEnumerable<string> GetBookmarkFiles()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Chrome standard + beta/dev/canary
        var chromeRoots = new[]
        {
            Path.Combine(localAppData, "Google", "Chrome", "User Data"),
            Path.Combine(localAppData, "Google", "Chrome Beta", "User Data"),
            Path.Combine(localAppData, "Google", "Chrome Dev", "User Data"),
            Path.Combine(localAppData, "Google", "Chrome SxS", "User Data"),
        };

        // Edge standard + beta/dev/canary
        var edgeRoots = new[]
        {
            Path.Combine(localAppData, "Microsoft", "Edge", "User Data"),
            Path.Combine(localAppData, "Microsoft", "Edge Beta", "User Data"),
            Path.Combine(localAppData, "Microsoft", "Edge Dev", "User Data"),
            Path.Combine(localAppData, "Microsoft", "Edge Canary", "User Data"),
        };

        // Each channel root holds a Default profile plus numbered "Profile *" folders. The same
        // bookmark in several profiles appears once per profile.
        foreach (var profileRoot in chromeRoots.Concat(edgeRoots))
        {
            if (!Directory.Exists(profileRoot)) continue;

            var defaultBm = Path.Combine(profileRoot, "Default", "Bookmarks");
            if (File.Exists(defaultBm)) yield return defaultBm;

            foreach (var profileDir in Directory.GetDirectories(profileRoot, "Profile *"))
            {
                var bm = Path.Combine(profileDir, "Bookmarks");
                if (File.Exists(bm)) yield return bm;
            }
        }
    }

    private static void ParseChromeBookmarks(string json, List<BookmarkEntry> result)
    {
        // Only the bookmark_bar, other and synced trees under roots are read. A file without roots
        // adds nothing, and malformed JSON throws to the caller's catch.
        var root = JsonNode.Parse(json)?["roots"];
        if (root == null) return;

        foreach (var key in new[] { "bookmark_bar", "other", "synced" })
        {
            var node = root[key];
            if (node != null)
                WalkNode(node, result);
        }
    }

    private static void WalkNode(JsonNode node, List<BookmarkEntry> result)
    {
        var type = node["type"]?.GetValue<string>();

        // Nodes other than url and folder are ignored. Folders recurse to any depth, and url nodes
        // with a blank name or URL are dropped.
        if (type == "url")
        {
            var name = node["name"]?.GetValue<string>() ?? "";
            var url  = node["url"]?.GetValue<string>() ?? "";
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(url))
                result.Add(new BookmarkEntry(name, url));
        }
        else if (type == "folder")
        {
            var children = node["children"]?.AsArray();
            if (children == null) return;
            foreach (var child in children)
                if (child != null) WalkNode(child, result);
        }
    }
}
