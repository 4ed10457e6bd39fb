using FluentAssertions;
using TortaRio.Services.Agent;
using Xunit;

namespace TortaRio.Tests.Services.Agent;

public class BackgroundAgentServiceTests
{
    [Fact]
    public async Task Start_WithAlreadyCancelledToken_StillEndsTheTaskAndReportsIt()
    {
        var service = new BackgroundAgentService(new AgentTypeMemoryRepository());
        var completed = new TaskCompletionSource<AgentCompletedEventArgs>();
        service.AgentCompleted += (_, e) => completed.TrySetResult(e);
        using var cts = new CancellationTokenSource();
        cts.Cancel();

        var id = service.Start("researcher", "count files", "", "", (_, _, _, _) => Task.FromResult("done"), cts.Token);

        var done = await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        done.Task.Id.Should().Be(id);
        done.Task.Status.Should().Be(BackgroundAgentStatus.Failed);
    }
}
