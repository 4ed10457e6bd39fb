/*
 * The "stats" prefix: counts the clipboard text's characters (with and without spaces), words and
 * lines, estimates its reading time at 500 characters a minute, and lists its most frequent words.
 * "stats <keyword>" also counts how often the keyword occurs. Enter copies the chosen line.
 */
using System.Text.RegularExpressions;
using TortaRio.Services;

namespace TortaRio.Handlers;

public class TextStatsHandler : IActionHandler
{
    public string Prefix => "stats";

    public PluginMetadata Metadata => new("TextStats", "텍스트 통계 분석", "1.0", "AX", "클립보드 텍스트 글자·단어·줄 수, 키워드 빈도, 읽기 시간 추정");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var text = System.Windows.Application.Current.Dispatcher.Invoke(() =>
            System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : "");
        if (string.IsNullOrEmpty(text))
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("클립보드에 텍스트가 없습니다", "텍스트를 복사한 뒤 stats 를 입력하세요", null, null, null, "\uE8D2")
            });

        var words = Regex.Matches(text, @"[\p{L}\p{N}_]+").Select(m => m.Value).ToList();
        var lines = text.Split('\n').Length;
        var noSpace = text.Count(c => !char.IsWhiteSpace(c));
        var minutes = Math.Max(1, (int)Math.Ceiling(noSpace / 500.0));
        var items = new List<LauncherItem>
        {
            Stat($"글자 수  {text.Length:N0}", $"공백 제외 {noSpace:N0}"),
            Stat($"단어 수  {words.Count:N0}", $"줄 수 {lines:N0}"),
            Stat($"읽기 시간  약 {minutes}분", "분당 500자 기준"),
        };
        var keyword = query.Trim();
        if (keyword.Length > 0)
        {
            var count = Regex.Matches(text, Regex.Escape(keyword), RegexOptions.IgnoreCase).Count;
            items.Insert(0, Stat($"'{keyword}'  {count}회", "키워드 빈도"));
        }
        var top = words.GroupBy(w => w.ToLowerInvariant()).Where(g => g.Key.Length > 1)
            .OrderByDescending(g => g.Count()).Take(5)
            .Select(g => $"{g.Key}({g.Count()})");
        items.Add(Stat("자주 쓴 단어  " + string.Join(", ", top), "상위 5개"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    private static LauncherItem Stat(string title, string subtitle) =>
        new(title, subtitle, null, title, null, "\uE8D2");

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string line)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(line));
            NotificationService.Notify("텍스트 통계", "클립보드에 복사했습니다.");
        }
        return Task.CompletedTask;
    }
}
