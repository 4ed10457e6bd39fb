/*
 * Turns user-defined link templates from settings into launch items and opens the chosen URL
 * through the shell. The query's first word is the keyword and the rest is the argument: an exact
 * keyword with an argument yields ready-to-open items whose data is the expanded URL, while
 * anything else lists matching links as hints with null data, which ExecuteAsync ignores.
 */
using System.Diagnostics;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 파라미터 퀵링크 핸들러. ql [키워드] [인자]로 URL 템플릿을 채워 즉시 실행.
/// </summary>
public class QuickLinkHandler : IActionHandler
{
    private readonly SettingsService _settings;

    public string Prefix => "ql";

    public PluginMetadata Metadata => new(
        Id:   "QuickLink",
        Name: "QuickLink",
        Description: "파라미터 퀵링크 — ql [키워드] [인자]",
        Version: "1.0",
        Author: "AX");

    public QuickLinkHandler(SettingsService settings) => _settings = settings;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var links = _settings.Settings.QuickLinks;

        if (links.Count == 0)
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("등록된 퀵링크 없음",
                    "설정 → 일반 → 퀵링크에서 추가하세요. 예: keyword=maps, url=https://map.naver.com/p/search/{0}",
                    null, null, null, "\uE774"),
            });
        }

        var items = new List<LauncherItem>();
        // Splits into at most two pieces, so "maps seoul station" gives keyword "maps" and
        // argument "seoul station" with its inner space kept.
        var parts = query.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);

        // 전체 목록
        if (parts.Length == 0)
        {
            // A blank query lists every link, titled by its name or by its keyword when the name
            // is empty.
            foreach (var link in links)
            {
                items.Add(new LauncherItem(
                    link.Name.Length > 0 ? link.Name : link.Keyword,
                    $"ql {link.Keyword} [인자]  ·  {link.Description}  ·  {link.UrlTemplate}",
                    null, null, null, "\uE774"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // The keyword is lowercased and compared with each lowercased link keyword, so matching is
        // case-insensitive; the argument keeps its case.
        var keyword = parts[0].ToLowerInvariant();
        var args = parts.Length > 1 ? parts[1] : "";

        // 정확한 키워드 매칭 + 인자가 있으면 URL 실행 가능 항목
        var exact = links.Where(l => l.Keyword.ToLowerInvariant() == keyword).ToList();
        // Needs both an exact keyword and a non-blank argument; "maps" alone falls through to the
        // partial list below. Every link sharing that keyword yields its own item.
        if (exact.Count > 0 && !string.IsNullOrWhiteSpace(args))
        {
            foreach (var link in exact)
            {
                // The expanded URL is both the subtitle and the data that ExecuteAsync opens.
                var url = UrlTemplateEngine.ExpandFromQuery(link.UrlTemplate, args);
                items.Add(new LauncherItem(
                    (link.Name.Length > 0 ? link.Name : link.Keyword) + ": " + args,
                    url,
                    null, url, null, "\uE774"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 부분 매칭 — 키워드 또는 이름에 입력값 포함
        var filtered = links
            .Where(l => l.Keyword.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                        l.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Partial matches test keyword and name as substrings, so "ma" finds a link keyed "maps";
        // these items only guide typing.
        if (filtered.Count == 0)
        {
            items.Add(new LauncherItem(
                $"'{keyword}'에 해당하는 퀵링크 없음",
                "설정에서 새 퀵링크를 추가하세요",
                null, null, null, "\uE774"));
        }
        else
        {
            foreach (var link in filtered)
            {
                // The template's placeholders are shown in the title so the user sees which
                // arguments to type; these items carry null data.
                var placeholders = UrlTemplateEngine.GetPlaceholders(link.UrlTemplate);
                var placeholderInfo = placeholders.Count > 0
                    ? "  ·  인자: " + string.Join(", ", placeholders)
                    : "";
                items.Add(new LauncherItem(
                    $"ql {link.Keyword}" + placeholderInfo,
                    link.Description.Length > 0 ? link.Description : link.UrlTemplate,
                    null, null, null, "\uE774"));
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only non-blank string data is opened; with UseShellExecute the URL goes to the system's
        // default handler, and failures are logged rather than thrown.
        if (item.Data is string url && !string.IsNullOrWhiteSpace(url))
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.Warn($"퀵링크 열기 실패: {ex.Message}");
            }
        }
        return Task.CompletedTask;
    }
}
