/*
 * Checks the schedule rule's active-hour window through the service's private ShouldRunSchedule,
 * called by reflection because the schedule timer is the only caller.
 */
using TortaRio.Services;
using FluentAssertions;
using System.Reflection;
using Xunit;

namespace TortaRio.Tests.Services;

public class AgentTriggerServiceTests
{
    [Fact]
    public void ShouldRunSchedule_RunsInsideWindowThatCrossesMidnight()
    {
        // Hours 22 to 6 run overnight, so 23:00 lies inside the window.
        var rule = new TriggerRule { Type = "schedule", ActiveHourStart = 22, ActiveHourEnd = 6 };
        var method = typeof(AgentTriggerService).GetMethod("ShouldRunSchedule", BindingFlags.NonPublic | BindingFlags.Static);

        method.Should().NotBeNull();
        var result = (bool)method!.Invoke(null, new object[] { rule, new DateTime(2026, 1, 5, 23, 0, 0) })!;

        result.Should().BeTrue();
    }
}
