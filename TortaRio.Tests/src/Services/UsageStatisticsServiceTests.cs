/*
 * Records launcher opens, chats and tokens through the static UsageStatisticsService and reads
 * today's entry back from GetStats; the counts are compared as differences, since the service
 * keeps one live record per process and day.
 */
using TortaRio.Models;
using TortaRio.Services;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Services;

public sealed class UsageStatisticsServiceTests
{
    [Fact]
    public void Records_AddUpInTodaysEntry()
    {
        var before = Today();

        UsageStatisticsService.RecordLauncherOpen();
        UsageStatisticsService.RecordLauncherOpen();
        UsageStatisticsService.RecordChat("Code");
        UsageStatisticsService.RecordChat("Code");
        UsageStatisticsService.RecordChat(" ");
        UsageStatisticsService.RecordTokens(100, 40);
        UsageStatisticsService.RecordTokens(0, 10);

        var after = Today();
        after.Date.Should().Be(DateTime.Today.ToString("yyyy-MM-dd"));
        (after.LauncherOpens - before.LauncherOpens).Should().Be(2);
        (Count(after, "Code") - Count(before, "Code")).Should().Be(2);
        (Count(after, "Chat") - Count(before, "Chat")).Should().Be(1, "a blank tab counts as Chat");
        (after.PromptTokens - before.PromptTokens).Should().Be(100);
        (after.CompletionTokens - before.CompletionTokens).Should().Be(50);
        (after.TotalTokens - before.TotalTokens).Should().Be(150);
        UsageStatisticsService.GetStats(3).Select(d => d.Date).Should()
            .Equal(DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd"), DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), after.Date);
    }

    private static DailyUsageStats Today() => UsageStatisticsService.GetStats(1).Single();

    private static int Count(DailyUsageStats d, string tab) => d.ChatCounts.GetValueOrDefault(tab);
}
