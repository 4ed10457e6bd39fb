/*
 * Checks that completing a running job removes it from the active list and records it once among
 * recent jobs.
 */
using TortaRio.Services;
using FluentAssertions;

namespace TortaRio.Tests.Services;

public class BackgroundJobServiceTests
{
    [Fact]
    public void UpsertAndComplete_MoveJobFromActiveToRecent()
    {
        var svc = new BackgroundJobService();
        svc.Upsert("job-1", "subagent", "worker-1", "scan", "running");
        // The assertions expect the second argument to become the summary and the third the
        // status.
        svc.Complete("job-1", "done", "completed");

        svc.ActiveJobs.Should().BeEmpty();
        svc.RecentJobs.Should().ContainSingle();
        svc.RecentJobs[0].Status.Should().Be("completed");
        svc.RecentJobs[0].Summary.Should().Be("done");
    }
}
