/*
 * Exercises DraftQueueService directly on DraftQueueItem objects, without a chat session.
 * CreateItem takes the text and a priority label ("now", "next" or "later"). MarkRunning,
 * MarkCompleted, MarkFailed and ResetToQueued move State and return a bool, and they also maintain
 * AttemptCount and LastError. ScheduleRetry sets NextRetryAt, which CanRunNow compares against a
 * time passed by the caller. GetSummary counts items per state and chooses the next runnable item.
 * The tests set CreatedAt and NextRetryAt by hand to control ordering and blocking.
 */
using TortaRio.Models;
using TortaRio.Services;
using FluentAssertions;

namespace TortaRio.Tests.Services;

public class DraftQueueServiceTests
{
    [Fact]
    public void GetNextQueuedItem_UsesPriorityThenCreatedAt()
    {
        var service = new DraftQueueService();
        var later = service.CreateItem("later item", "later");
        // "later" is made the oldest item and "now" the newest. An oldest-first rule would pick
        // "later", so getting "now" shows that priority outranks age.
        later.CreatedAt = DateTime.Now.AddMinutes(-3);
        var next = service.CreateItem("next item", "next");
        next.CreatedAt = DateTime.Now.AddMinutes(-2);
        var now = service.CreateItem("now item", "now");
        now.CreatedAt = DateTime.Now.AddMinutes(-1);

        var result = service.GetNextQueuedItem(new[] { later, next, now });

        result.Should().NotBeNull();
        result!.Text.Should().Be("now item");
    }

    [Fact]
    public void MarkRunningAndCompleted_UpdateState()
    {
        var service = new DraftQueueService();
        var item = service.CreateItem("task", "next");

        service.MarkRunning(item).Should().BeTrue();
        item.State.Should().Be("running");
        // The first MarkRunning moves AttemptCount from 0 to 1.
        item.AttemptCount.Should().Be(1);

        service.MarkCompleted(item).Should().BeTrue();
        item.State.Should().Be("completed");
        item.LastError.Should().BeNull();
    }

    [Fact]
    public void MarkFailed_SetsErrorAndKeepsAttemptHistory()
    {
        var service = new DraftQueueService();
        var item = service.CreateItem("task", "next");
        service.MarkRunning(item);

        service.MarkFailed(item, "boom").Should().BeTrue();
        item.State.Should().Be("failed");
        item.LastError.Should().Be("boom");
        // Failing does not roll back the attempt counted by MarkRunning.
        item.AttemptCount.Should().Be(1);
    }

    [Fact]
    public void ResetToQueued_ClearsErrorAndReturnsQueuedState()
    {
        var service = new DraftQueueService();
        var item = service.CreateItem("task", "next");
        service.MarkRunning(item);
        service.MarkFailed(item, "boom");

        service.ResetToQueued(item).Should().BeTrue();
        item.State.Should().Be("queued");
        item.LastError.Should().BeNull();
    }

    [Fact]
    public void GetSummary_ReturnsCountsAndNextItem()
    {
        var service = new DraftQueueService();
        var queued = service.CreateItem("queued", "next");
        var running = service.CreateItem("running", "now");
        var failed = service.CreateItem("failed", "later");
        service.MarkRunning(running);
        // This item is failed without being started. Its MarkFailed result is not checked, but it
        // must still count as failed.
        service.MarkFailed(failed, "boom");

        var summary = service.GetSummary(new[] { queued, running, failed });

        summary.TotalCount.Should().Be(3);
        summary.QueuedCount.Should().Be(1);
        summary.RunningCount.Should().Be(1);
        summary.FailedCount.Should().Be(1);
        summary.CompletedCount.Should().Be(0);
        summary.NextItem.Should().NotBeNull();
        // The running and failed items are not candidates, so the only queued item becomes
        // NextItem.
        summary.NextItem!.Text.Should().Be("queued");
    }

    [Fact]
    public void ScheduleRetry_BlocksItemUntilRetryTime()
    {
        var service = new DraftQueueService();
        var item = service.CreateItem("task", "next");
        service.MarkRunning(item);

        // Sends a running item back to queued, records the reason in LastError and stamps a
        // NextRetryAt.
        service.ScheduleRetry(item, "temporary");

        item.State.Should().Be("queued");
        item.LastError.Should().Be("temporary");
        item.NextRetryAt.Should().NotBeNull();
        // Passing a time one second on either side of NextRetryAt tests the boundary without
        // waiting.
        service.CanRunNow(item, item.NextRetryAt!.Value.AddSeconds(-1)).Should().BeFalse();
        service.CanRunNow(item, item.NextRetryAt!.Value.AddSeconds(1)).Should().BeTrue();
    }

    [Fact]
    public void GetSummary_IncludesBlockedItemsAndNextReadyAt()
    {
        var service = new DraftQueueService();
        var blocked = service.CreateItem("blocked", "next");
        // A NextRetryAt two minutes ahead makes this item blocked.
        blocked.NextRetryAt = DateTime.Now.AddMinutes(2);
        var ready = service.CreateItem("ready", "next");

        var summary = service.GetSummary(new[] { blocked, ready });

        // The blocked item counts only in BlockedCount, not in QueuedCount. NextReadyAt reports
        // when a blocked item becomes ready, and NextItem skips the blocked item even though it
        // was created first.
        summary.QueuedCount.Should().Be(1);
        summary.BlockedCount.Should().Be(1);
        summary.NextReadyAt.Should().NotBeNull();
        summary.NextItem.Should().NotBeNull();
        summary.NextItem!.Text.Should().Be("ready");
    }

    [Fact]
    public void GetSummary_UsesGivenTimeForBlockedItems()
    {
        var service = new DraftQueueService();
        var item = service.CreateItem("retry", "next");
        item.NextRetryAt = DateTime.Now.AddMinutes(2);

        // At a time past NextRetryAt the item is ready, so it is queued and not blocked.
        var summary = service.GetSummary(new[] { item }, item.NextRetryAt.Value.AddMinutes(1));

        summary.QueuedCount.Should().Be(1);
        summary.BlockedCount.Should().Be(0);
        summary.NextReadyAt.Should().BeNull();
    }
}
