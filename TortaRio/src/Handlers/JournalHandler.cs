/*
 * Builds a daily work log from usage statistics for the date typed after the prefix, or for today
 * when nothing is typed. GetItemsAsync parses the date and fetches enough days of statistics to
 * reach it. It then picks that day's record and returns one item holding a markdown log, plus
 * items for single facts. ExecuteAsync copies the chosen item's text to the clipboard and shows a
 * notice.
 */
using System.Text;
using TortaRio.SDK;
using TortaRio.Services;
namespace TortaRio.Handlers;
public class JournalHandler : IActionHandler
{
    public string Prefix => "journal";
    public PluginMetadata Metadata => new("Journal", "업무 일지 자동 생성 — journal", "1.0","AX");
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var input = query.Trim();
        DateTime targetDate;
        // Anything DateTime.TryParse accepts in the current culture is allowed, and the time part
        // is dropped so the day span below counts whole days. Input that can't be parsed returns
        // one hint item and stops.
        if (string.IsNullOrWhiteSpace(input)) targetDate = DateTime.Today;
        else if (DateTime.TryParse(input, out var parsed)) targetDate = parsed.Date;
        else return Task.FromResult<IEnumerable<LauncherItem>>(new[] {new LauncherItem("날짜 형식 오류","예: journal 2026-03-25 또는 journal (오늘)",null,null,null,"\uE7BA")}); int daysBack = (DateTime.Today - targetDate).Days;
        // The count reaches back to the target date. Three days ago gives daysBack 3, so 4 days
        // are requested. A future date gives a negative span, which is clamped to 1.
        var allStats  = Services.UsageStatisticsService.GetStats(Math.Max(daysBack + 1, 1));
        // The record is found by comparing its date string with the target date in yyyy-MM-dd
        // form.
        var dayStat   = allStats.FirstOrDefault(s => s.Date == targetDate.ToString("yyyy-MM-dd"));
        var items = new List<LauncherItem>();
        if (dayStat is null)
        {
            items.Add(new LauncherItem($"{targetDate:yyyy-MM-dd} — 기록 없음","해당 날짜의 사용 기록이 없습니다", null,null,null,"\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }
        var activeHours = dayStat.ActiveSeconds / 3600.0;
        var sb = new StringBuilder();
        sb.AppendLine($"## 업무 일지 — {targetDate:yyyy-MM-dd} ({targetDate:dddd})");sb.AppendLine();
        sb.AppendLine($"- **PC 활성 시간**: {activeHours:F1}시간");
        sb.AppendLine($"- **런처 호출**: {dayStat.LauncherOpens}회");
        if (dayStat.CommandUsage.Count > 0)
        {
            sb.AppendLine(); sb.AppendLine("### 사용한 명령어");
            // Commands are ranked by use count, highest first. The log lists ten of them, the hint
            // names three, and five become items of their own.
            foreach (var kv in dayStat.CommandUsage.OrderByDescending(x => x.Value).Take(10))
                sb.AppendLine($"- `{kv.Key}` — {kv.Value}회");
        }
        sb.AppendLine();sb.AppendLine("---");sb.AppendLine($"*TortaRio 자동 생성 · {DateTime.Now:HH:mm}*");
        var journal = sb.ToString();
        var topCmds  = dayStat.CommandUsage.OrderByDescending(x => x.Value).Take(3).Select(x => x.Key);
        var cmdHint  = dayStat.CommandUsage.Count > 0 ? "주요 명령: " + string.Join(", ", topCmds) : "명령어 사용 기록 없음";
        // Only this first item holds the whole markdown log; the other items hold one line each.
        // ExecuteAsync copies whichever string the chosen item holds.
        items.Add(new LauncherItem($"{targetDate:yyyy-MM-dd} 업무 일지 — 클립보드로 복사",$"활성 {activeHours:F1}h · 런처 {dayStat.LauncherOpens}회 · {cmdHint}",
            null,journal,null,"\uE70B"));
        items.Add(new LauncherItem($"PC 활성 시간: {activeHours:F1}시간","잠금 해제 시간 기준 누적",null,$"PC 활성 시간: {activeHours:F1}시간",null,"\uE823"));
        items.Add(new LauncherItem($"런처 호출: {dayStat.LauncherOpens}회","Alt+Space 또는 트레이 클릭",null,$"런처 호출: {dayStat.LauncherOpens}회",null,"\uE721"));
        if (dayStat.CommandUsage.Count > 0)
            foreach (var kv in dayStat.CommandUsage.OrderByDescending(x => x.Value).Take(5))
                items.Add(new LauncherItem($"{kv.Key} — {kv.Value}회","Enter로 복사",null,$"{kv.Key}: {kv.Value}회",null,"\uE756"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string text && !string.IsNullOrWhiteSpace(text))
        {
            // The clipboard is set through the WPF dispatcher because it has to be touched on the
            // UI thread. A failed copy is reported in the notice instead of the success message.
            bool copied = false;
            try { if (System.Windows.Application.Current is { } app) { app.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text)); copied = true; } } catch (Exception) { }
            NotificationService.Notify("업무 일지", copied ? "클립보드에 복사되었습니다" : "클립보드 복사에 실패했습니다");
        } return Task.CompletedTask;
    }
}
