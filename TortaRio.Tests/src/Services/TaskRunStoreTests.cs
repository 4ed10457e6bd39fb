/*
 * Exercises TaskRunStore's task lifecycle: Upsert adds or updates an active task keyed by id,
 * Complete and CompleteByPrefix move active tasks into the recent list with a final summary and
 * status, RestoreRecent swaps in a saved recent snapshot, and Changed notifies subscribers. Each
 * test builds its own store, so no state is shared between tests.
 */
using TortaRio.Services;
using FluentAssertions;

namespace TortaRio.Tests.Services;

public class TaskRunStoreTests
{
    [Fact]
    public void Upsert_UpdatesExistingTaskWithoutDuplicating()
    {
        var store = new TaskRunStore();

        store.Upsert("tool:1", "tool", "file_read", "first", "running");
        // The same id "tool:1" is reused, so this call must overwrite the summary and add the file
        // path on the existing entry instead of adding a second one.
        store.Upsert("tool:1", "tool", "file_read", "updated", "running", "E:\\a.txt");

        store.ActiveTasks.Should().HaveCount(1);
        store.ActiveTasks[0].Summary.Should().Be("updated");
        store.ActiveTasks[0].FilePath.Should().Be("E:\\a.txt");
    }

    [Fact]
    public void Complete_MovesTaskToRecent()
    {
        var store = new TaskRunStore();
        store.Upsert("agent:1", "agent", "main", "working", "running");

        // The final summary replaces "working" from the upsert, as asserted below.
        store.Complete("agent:1", "done", "completed");

        store.ActiveTasks.Should().BeEmpty();
        store.RecentTasks.Should().ContainSingle();
        store.RecentTasks[0].Summary.Should().Be("done");
        store.RecentTasks[0].Status.Should().Be("completed");
    }

    [Fact]
    public void CompleteByPrefix_MovesMatchingTasksOnly()
    {
        var store = new TaskRunStore();
        store.Upsert("tool:run1:file_read", "tool", "file_read", "reading", "running");
        store.Upsert("tool:run1:grep", "tool", "grep", "searching", "running");
        store.Upsert("agent:run1", "agent", "main", "planning", "running");

        // The trailing colon in the prefix matches both tool ids, while "agent:run1" does not
        // start with it and stays active.
        store.CompleteByPrefix("tool:run1:", "tool batch done", "completed");

        store.ActiveTasks.Should().ContainSingle(t => t.Id == "agent:run1");
        store.RecentTasks.Should().HaveCount(2);
        store.RecentTasks.Should().OnlyContain(t => t.Summary == "tool batch done");
    }

    [Fact]
    public void Changed_FiresWhenStoreChanges()
    {
        var store = new TaskRunStore();
        var count = 0;
        store.Changed += () => count++;

        store.Upsert("agent:1", "agent", "main", "thinking", "running");
        store.Complete("agent:1", "done", "completed");

        // Only a lower bound is checked: at least two notifications across the upsert and the
        // completion.
        count.Should().BeGreaterThanOrEqualTo(2);
    }

    [Fact]
    public void RestoreRecent_ReplacesRecentSnapshotAndClearsActive()
    {
        var store = new TaskRunStore();
        store.Upsert("agent:1", "agent", "main", "thinking", "running");

        // The snapshot replaces the recent list and also clears the active task added above.
        store.RestoreRecent(new[]
        {
            new TaskRunStore.TaskRun
            {
                Id = "tool:1",
                Kind = "tool",
                Title = "file_read",
                Summary = "done",
                Status = "completed",
                UpdatedAt = DateTime.Now
            }
        });

        store.ActiveTasks.Should().BeEmpty();
        store.RecentTasks.Should().ContainSingle();
        store.RecentTasks[0].Id.Should().Be("tool:1");
    }
}
