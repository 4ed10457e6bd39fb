/*
 * Turns a launcher query of the form keyword plus argument into quick-link results read from the
 * saved settings, and opens the chosen URL. GetItemsAsync reads the QuickLinks list on every call,
 * so settings edits show up on the next query. A keyword with an argument expands each
 * exact-keyword match through UrlTemplateEngine into a finished URL stored in Data. A bare or
 * partial keyword falls back to substring filtering with placeholder hints, and ExecuteAsync opens
 * only items whose Data is a non-blank string.
 */
using System.Diagnostics;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

public class QuickLinkHandler : IActionHandler
{
    public string Prefix => "ql";

    public PluginMetadata Metadata => new(
        Name:        "QuickLink",
        Description: "파라미터 퀵링크 — ql [키워드] [인자]",
        Version:     "1.0",
        Author:      "AX");

    private readonly SettingsService _settings;

    public QuickLinkHandler(SettingsService settings) => _settings = settings;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var links = _settings.Settings.QuickLinks;
        if (links.Count == 0)
            return Task.FromResult<IEnumerable<LauncherItem>>([
                new LauncherItem("등록된 퀵링크 없음", "설정 → 일반 → 퀵링크에서 추가하세요. 예: keyword=maps, url=https://map.naver.com/p/search/{0}",
                    Symbol: "\uE774")
            ]);

        var items = new List<LauncherItem>();
        // The split limit of two keeps everything after the first space as one argument, so "maps
        // seoul station" gives keyword "maps" and argument "seoul station"; a blank query yields
        // zero parts.
        var parts = query.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);

        // ql 만 입력 → 전체 목록
        if (parts.Length == 0)
        {
            foreach (var l in links)
                items.Add(new LauncherItem(
                    l.Name.Length > 0 ? l.Name : l.Keyword,
                    $"ql {l.Keyword} [인자]  ·  {l.Description}  ·  {l.UrlTemplate}",
                    Symbol: "\uE774"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        var keyword = parts[0].ToLowerInvariant();
        var arg     = parts.Length > 1 ? parts[1] : "";

        var match = links.Where(l => l.Keyword.ToLowerInvariant() == keyword).ToList();

        // An exact keyword with no argument falls through to the filter branch, so typing only
        // "maps" shows a hint row instead of a URL with an empty slot.
        if (match.Count > 0 && !string.IsNullOrWhiteSpace(arg))
        {
            // 키워드 + 인자 완성 → 일치하는 퀵링크마다 미리보기 항목
            foreach (var l in match)
            {
                var url = UrlTemplateEngine.ExpandFromQuery(l.UrlTemplate, arg);
                items.Add(new LauncherItem(
                    (l.Name.Length > 0 ? l.Name : l.Keyword) + ": " + arg,
                    url,
                    Symbol: "\uE774",
                    Data: url));
            }
        }
        else
        {
            // 키워드 필터 (인자 없음)
            var filtered = links.Where(l =>
                l.Keyword.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                l.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();

            if (filtered.Count == 0)
            {
                items.Add(new LauncherItem(
                    $"'{keyword}'에 해당하는 퀵링크 없음",
                    "설정에서 새 퀵링크를 추가하세요",
                    Symbol: "\uE774"));
            }
            else
            {
                foreach (var l in filtered)
                {
                    var placeholders = UrlTemplateEngine.GetPlaceholders(l.UrlTemplate);
                    var hint         = placeholders.Count > 0 ? "  ·  인자: " + string.Join(", ", placeholders) : "";
                    items.Add(new LauncherItem(
                        $"ql {l.Keyword}{hint}",
                        l.Description.Length > 0 ? l.Description : l.UrlTemplate,
                        Symbol: "\uE774"));
                }
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // 최종 URL은 Data에 저장됨 — 그대로 열기
        if (item.Data is string url && !string.IsNullOrWhiteSpace(url))
        {
            // Any exception from starting the shell process is caught and logged as a warning
            // instead of reaching the caller.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { LogService.Warn($"퀵링크 열기 실패: {ex.Message}"); }
        }
        return Task.CompletedTask;
    }
}
