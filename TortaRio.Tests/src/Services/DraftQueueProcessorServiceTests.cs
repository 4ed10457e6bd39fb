/*
 * Drives drafts stored in a ChatSessionStateService under the "Chat" key through
 * DraftQueueProcessorService. TryStartNext picks a draft and marks it running, and HandleFailure
 * re-queues it with a retry time. PromoteReadyBlockedItems clears expired retry windows, and
 * ClearCompleted removes finished items. Every test starts an item before failing or completing
 * it. The optional TaskRunService argument makes these calls record a queue task.
 */
using TortaRio.Services;
using FluentAssertions;

namespace TortaRio.Tests.Services;

public class DraftQueueProcessorServiceTests
{
    [Fact]
    public void TryStartNext_PicksPreferredDraftAndMarksItRunning()
    {
        var service = new ChatSessionStateService();
        var processor = new DraftQueueProcessorService();
        var first = service.EnqueueDraft("Chat", "first", "next");
        var second = service.EnqueueDraft("Chat", "second", "later");

        // The preferred id wins even though the second draft was enqueued later, and the other
        // draft stays untouched.
        var started = processor.TryStartNext(service, "Chat", preferredDraftId: second.Id);

        started.Should().NotBeNull();
        started!.Id.Should().Be(second.Id);
        service.GetDraftQueueItems("Chat").Single(x => x.Id == second.Id).State.Should().Be("running");
        service.GetDraftQueueItems("Chat").Single(x => x.Id == first.Id).State.Should().Be("queued");
    }

    [Fact]
    public void HandleFailure_SchedulesRetryBeforeRetryLimit()
    {
        var service = new ChatSessionStateService();
        var processor = new DraftQueueProcessorService();
        var item = service.EnqueueDraft("Chat", "retry me", "next");
        processor.TryStartNext(service, "Chat", preferredDraftId: item.Id);

        // This is the first attempt against a limit of 3. HandleFailure returns true, and the item
        // goes back to queued with NextRetryAt set, even though retryOnFailure is false.
        var retrying = processor.HandleFailure(service, "Chat", item.Id, "boom", retryOnFailure: false, maxRetryCount: 3);

        retrying.Should().BeTrue();
        var updated = service.GetDraftQueueItems("Chat").Single(x => x.Id == item.Id);
        updated.State.Should().Be("queued");
        updated.NextRetryAt.Should().NotBeNull();
    }

    [Fact]
    public void PromoteReadyBlockedItems_ClearsExpiredRetryWindow()
    {
        var service = new ChatSessionStateService();
        var processor = new DraftQueueProcessorService();
        var item = service.EnqueueDraft("Chat", "retry me", "next");
        processor.TryStartNext(service, "Chat", preferredDraftId: item.Id);
        processor.HandleFailure(service, "Chat", item.Id, "boom", retryOnFailure: false, maxRetryCount: 3);
        // Backdating NextRetryAt by one second expires the retry window without waiting. Index 0
        // is the only item in the queue.
        service.CurrentConversation!.DraftQueueItems[0].NextRetryAt = DateTime.Now.AddSeconds(-1);

        // Returns how many items were promoted. Here that is 1, and the promoted item's
        // NextRetryAt is cleared to null.
        var promoted = processor.PromoteReadyBlockedItems(service, "Chat");

        promoted.Should().Be(1);
        service.CurrentConversation.DraftQueueItems[0].NextRetryAt.Should().BeNull();
    }

    [Fact]
    public void ClearCompleted_RemovesCompletedItems()
    {
        var service = new ChatSessionStateService();
        var processor = new DraftQueueProcessorService();
        var item = service.EnqueueDraft("Chat", "done item", "next");
        processor.TryStartNext(service, "Chat", preferredDraftId: item.Id);
        processor.Complete(service, "Chat", item.Id);

        // Returns the number of removed items, and the queue ends up empty.
        var cleared = processor.ClearCompleted(service, "Chat");

        cleared.Should().Be(1);
        service.GetDraftQueueItems("Chat").Should().BeEmpty();
    }

    [Fact]
    public void TryStartNext_AndHandleFailure_RecordQueueTasks()
    {
        var service = new ChatSessionStateService();
        var processor = new DraftQueueProcessorService();
        var taskRuns = new TaskRunService();
        var item = service.EnqueueDraft("Chat", "retry me", "next");

        processor.TryStartNext(service, "Chat", preferredDraftId: item.Id, taskRunService: taskRuns);
        // The same TaskRunService instance is passed to both calls, so the failure can close the
        // task that the start opened.
        processor.HandleFailure(service, "Chat", item.Id, "boom", retryOnFailure: false, maxRetryCount: 3, taskRunService: taskRuns);

        taskRuns.ActiveTasks.Should().BeEmpty();
        // ContainSingle shows that start and failure yield one record, not two. An item waiting
        // for a retry is recorded with the status "blocked", and no task is left active.
        taskRuns.RecentTasks.Should().ContainSingle(t => t.Kind == "queue" && t.Status == "blocked");
    }
}
