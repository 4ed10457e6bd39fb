/*
 * Lists the font family names installed in the system as WPF reports them, filters them by
 * substring, and copies a chosen name, or all matches, to the clipboard. GetFonts builds a sorted
 * list once and keeps it in a static cache shared by every instance, so fonts installed later are
 * not seen for the life of the process. GetItemsAsync creates items whose Data is ("copy", text),
 * and ExecuteAsync copies that text on the UI thread.
 */
using System.Windows.Media;

using System.Windows;
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// font: — 시스템 폰트 목록 조회 및 폰트 이름 클립보드 복사.
/// 사용법: font  또는  font {이름검색}
/// Enter → 폰트 이름 클립보드 복사
/// </summary>
public class FontHandler : IActionHandler
{
    public string Prefix => "font";
    public PluginMetadata Metadata => new("Font", "시스템 폰트 목록 — 검색 · 이름 복사", "1.0", "AX");

    /// <summary>
    /// Stays null until the first GetFonts call; _lock guards only that first fill.
    /// </summary>
    private static List<string>? _fontCache;
    private static readonly object _lock = new();

    private static List<string> GetFonts()
    {
        // Double-checked locking: the fast path skips the lock, and the check is repeated inside
        // it so only one thread enumerates the fonts.
        if (_fontCache != null) return _fontCache;
        lock (_lock)
        {
            if (_fontCache != null) return _fontCache;
            try
            {
                // Source gives the family name string, which is sorted ignoring case. If
                // enumeration throws, the cache becomes an empty list and is never rebuilt.
                _fontCache = Fonts.SystemFontFamilies
                    .Select(f => f.Source)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch { _fontCache = []; }
        }
        return _fontCache;
    }

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();
        var fonts = GetFonts();

        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem($"설치된 폰트  {fonts.Count}개", "font <검색어> 로 필터링",
                          Data: null, Symbol: "\uE8D2"));
            // 카테고리 요약
            var groups = new[] { ("한글 폰트", "malgun"), ("나눔 폰트", "nanum"), ("코딩용 폰트", "mono"),
                                  ("Arial 계열", "arial"), ("Times 계열", "times"), ("Consolas", "consolas") };
            // Each group counts the fonts whose name contains its keyword and is skipped when the
            // count is zero. The summary items have null Data, so Enter does nothing on them.
            foreach (var (label, kw) in groups)
            {
                var cnt = fonts.Count(f => f.Contains(kw, StringComparison.OrdinalIgnoreCase));
                if (cnt > 0)
                    items.Add(new LauncherItem(label, $"{cnt}개  · font {kw}",
                                  Data: null, Symbol: "\uE8D2"));
            }
            // With an empty query, only the first 15 names in alphabetical order are listed.
            foreach (var f in fonts.Take(15))
                items.Add(MakeFontItem(f));
        }
        else
        {
            var matched = fonts.Where(f => f.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matched.Count == 0)
            {
                items.Add(new LauncherItem("결과 없음", $"'{q}' 포함 폰트가 없습니다",
                              Data: null, Symbol: "\uE946"));
            }
            else
            {
                // The header's Data joins every match with newlines, so Enter on it copies all
                // matches. For example, with 45 matches only 30 items are listed, but the header
                // copies all 45.
                items.Add(new LauncherItem($"'{q}' 검색 결과  {matched.Count}개", "전체 복사: 첫 항목 Enter",
                              Data: ("copy", string.Join("\n", matched)), Symbol: "\uE8D2"));
                foreach (var f in matched.Take(30))
                    items.Add(MakeFontItem(f));
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    private static LauncherItem MakeFontItem(string fontName) =>
        new($"{fontName}", "폰트 이름  · Enter 복사",
            Data: ("copy", fontName), Symbol: "\uE8D2");

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Items with null Data, such as headers and summaries, skip the copy.
        if (item.Data is ("copy", string text))
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text));
                NotificationService.Notify("Font", "클립보드에 복사했습니다.");
            }
            catch { NotificationService.Notify("Font", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }
}
