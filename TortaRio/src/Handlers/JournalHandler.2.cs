/*
 * Builds a daily work journal for the "journal" prefix. The query is read as a date, with empty
 * input meaning today. That day's usage statistics become launcher items: the first carries a full
 * markdown report in its Data, and the rest carry single-line stats. ExecuteAsync copies the
 * chosen item's Data text to the clipboard and reports the outcome through a notification.
 */
using System.Linq;
using System.Text;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Models;   // DailyUsageStats 사용
using TortaRio.Services; // UsageStatisticsService 사용

namespace TortaRio.Handlers;

/// <summary>
/// Journal — 업무 일지 자동 생성 핸들러
/// journal           → 오늘 업무 일지 (마크다운)
/// journal 2026-03-25 → 특정 날짜 업무 일지
/// </summary>
public class JournalHandler : IActionHandler
{
    public string? Prefix => "journal";

    public PluginMetadata Metadata => new(
        Name: "Journal",
        Description: "업무 일지 자동 생성 — journal",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var input = query.Trim();

        // 날짜 파싱
        DateTime targetDate;
        if (string.IsNullOrWhiteSpace(input))
        {
            targetDate = DateTime.Today;
        }
        else if (DateTime.TryParse(input, out var parsed))
        {
            targetDate = parsed.Date;
        }
        else
        {
            // Unparseable input yields one error item with no Data, so choosing it makes
            // ExecuteAsync do nothing.
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("날짜 형식 오류", "예: journal 2026-03-25 또는 journal (오늘)",
                    Icon: "\uE7BA")
            });
        }

        // 해당 날짜 스택 + 활동 로그에서 통계 생성
        var stats = UsageStatisticsService.GetStats(Math.Max((DateTime.Today - targetDate).Days + 1, 1));
        // The count passed to GetStats is the number of days from targetDate to today inclusive:
        // two days ago gives 3, and a future date is clamped to 1. The matching entry is found by
        // comparing its Date string with the "yyyy-MM-dd" form.
        var dayStats = stats.FirstOrDefault(s => s.Date == targetDate.ToString("yyyy-MM-dd"));

        var items = new List<LauncherItem>();

        // With no entry for the day, a single Data-less "no records" item is returned.
        if (dayStats == null)
        {
            items.Add(new LauncherItem(
                $"{targetDate:yyyy-MM-dd} — 기록 없음",
                "해당 날짜의 사용 기록이 없습니다",
                Icon: "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Seconds are converted to hours and later shown with one decimal, so 9000 seconds reads
        // as 2.5.
        var activityHours = dayStats.ActiveSeconds / 3600.0;
        var md = new StringBuilder();
        md.AppendLine($"## 업무 일지 — {targetDate:yyyy-MM-dd} ({targetDate:dddd})");
        md.AppendLine();
        md.AppendLine($"- **PC 활성 시간**: {activityHours:F1}시간");
        md.AppendLine($"- **런처 호출**: {dayStats.LauncherOpens}회");

        if (dayStats.CommandUsage.Count > 0)
        {
            md.AppendLine();
            md.AppendLine("### 사용한 명령어");
            // The markdown lists at most the ten most-used commands, highest count first.
            foreach (var cmd in dayStats.CommandUsage.OrderByDescending(x => x.Value).Take(10))
                md.AppendLine($"- `{cmd.Key}` — {cmd.Value}회");
        }

        md.AppendLine();
        md.AppendLine("---");
        // The footer time is when the report was generated, not the target date.
        md.AppendLine($"*TortaRio 자동 생성 · {DateTime.Now:HH:mm}*");

        var markdown = md.ToString();

        // 요약 아이템
        var topCommands = dayStats.CommandUsage
            .OrderByDescending(x => x.Value)
            .Take(3)
            .Select(x => x.Key);
        // The summary names up to three top commands; topCommands is only enumerated when usage
        // exists.
        var cmdSummary = dayStats.CommandUsage.Count > 0
            ? "주요 명령: " + string.Join(", ", topCommands)
            : "명령어 사용 기록 없음";

        items.Add(new LauncherItem(
            $"{targetDate:yyyy-MM-dd} 업무 일지 — 클립보드로 복사",
            $"활성 {activityHours:F1}h · 런처 {dayStats.LauncherOpens}회 · {cmdSummary}",
            Data: markdown,
            Icon: "\uE70B"));

        // 개별 통계 아이템
        items.Add(new LauncherItem($"PC 활성 시간: {activityHours:F1}시간",
            "잠금 해제 시간 기준 누적",
            Data: $"PC 활성 시간: {activityHours:F1}시간",
            Icon: "\uE823"));

        items.Add(new LauncherItem($"런처 호출: {dayStats.LauncherOpens}회",
            "Alt+Space 또는 트레이 클릭",
            Data: $"런처 호출: {dayStats.LauncherOpens}회",
            Icon: "\uE721"));

        if (dayStats.CommandUsage.Count > 0)
        {
            // Up to five top commands also become separate items whose Data is a short copyable
            // line.
            foreach (var cmd in dayStats.CommandUsage.OrderByDescending(x => x.Value).Take(5))
            {
                items.Add(new LauncherItem(
                    $"{cmd.Key} — {cmd.Value}회",
                    "Enter로 복사",
                    Data: $"{cmd.Key}: {cmd.Value}회",
                    Icon: "\uE756"));
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Items whose Data is null, not a string, or blank are ignored.
        if (item.Data is string text && !string.IsNullOrWhiteSpace(text))
        {
            try
            {
                // The clipboard call runs on the WPF dispatcher thread; any exception it throws is
                // caught and reported as a copy failure.
                Application.Current?.Dispatcher.Invoke(() =>
                    Clipboard.SetText(text));
                NotificationService.Notify("업무 일지", "클립보드에 복사되었습니다");
            }
            catch { NotificationService.Notify("업무 일지", "클립보드 복사에 실패했습니다"); }
        }
        return Task.CompletedTask;
    }
}
