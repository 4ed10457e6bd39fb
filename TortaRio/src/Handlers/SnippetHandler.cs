/*
 * The ";" prefix: finds the text snippets saved in the settings by key or name and, on Enter,
 * copies the chosen snippet to the clipboard with its variables filled in: {{date}} becomes
 * today's date (yyyy-MM-dd) and {{time}} the current time (HH:mm).
 */
using TortaRio.Models;
using TortaRio.Services;

namespace TortaRio.Handlers;

public class SnippetHandler : IActionHandler
{
    private readonly SettingsService _settings;

    public SnippetHandler(SettingsService settings) => _settings = settings;

    public string Prefix => ";";

    public PluginMetadata Metadata => new("Snippet", "텍스트 스니펫", "1.0", "AX", "저장된 템플릿 불러오기 · 변수 치환 지원");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var items = _settings.Settings.Snippets
            .Where(s => query.Length == 0 ||
                        s.Key.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        s.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(s => new LauncherItem($";{s.Key}  {s.Name}",
                s.Content.ReplaceLineEndings(" ").Trim() is var c && c.Length > 60 ? c[..60] + "…" : c,
                null, s, null, "\uE70B"))
            .ToList();
        if (items.Count == 0)
            items.Add(new LauncherItem("일치하는 스니펫이 없습니다", "설정 › 스니펫에서 키워드·내용을 추가하세요", null, null, null, "\uE946"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not SnippetEntry snippet) return Task.CompletedTask;
        var text = Expand(snippet.Content, DateTime.Now);
        System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
        NotificationService.Notify("스니펫", $"'{snippet.Key}' 내용을 클립보드에 복사했습니다.");
        return Task.CompletedTask;
    }

    internal static string Expand(string content, DateTime now) => content
        .Replace("{{date}}", now.ToString("yyyy-MM-dd"))
        .Replace("{{time}}", now.ToString("HH:mm"));
}
