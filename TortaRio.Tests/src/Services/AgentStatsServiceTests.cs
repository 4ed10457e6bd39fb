/*
 * Checks the statistics service's private retry-quality and summary logic by calling its
 * non-public static methods through reflection. The rate tests pin the arithmetic directly. The
 * summary test feeds in two sessions of different task types and checks the per-type counts and
 * per-type rates.
 */
using TortaRio.Services;
using FluentAssertions;
using System.Reflection;
using Xunit;

namespace TortaRio.Tests.Services;

public class AgentStatsServiceTests
{
    [Fact]
    public void CalculateRetryQualityRate_ReturnsOneWhenNoSignals()
    {
        // With no recovered and no blocked signals, the rate is pinned at 1.0 rather than a 0/0
        // result.
        var rate = InvokePrivateStatic<double>("CalculateRetryQualityRate", 0, 0);

        rate.Should().Be(1.0);
    }

    [Fact]
    public void CalculateRetryQualityRate_ReturnsRecoveryRatio()
    {
        // The expected 0.75 equals 3/(3+1): recovered divided by recovered plus blocked.
        var rate = InvokePrivateStatic<double>("CalculateRetryQualityRate", 3, 1);

        rate.Should().BeApproximately(0.75, 0.0001);
    }

    [Fact]
    public void BuildSummary_ComputesTaskTypeRetryQualityBreakdown()
    {
        var records = new List<AgentStatsService.AgentSessionRecord>
        {
            new()
            {
                TaskType = "bugfix",
                ToolCalls = 3,
                InputTokens = 10,
                OutputTokens = 5,
                RecoveredAfterFailureCount = 2,
                RepeatedFailureBlockedCount = 1,
            },
            new()
            {
                TaskType = "feature",
                ToolCalls = 4,
                InputTokens = 12,
                OutputTokens = 7,
                RecoveredAfterFailureCount = 1,
                RepeatedFailureBlockedCount = 1,
            }
        };

        // Bugfix gives 2/(2+1) ≈ 0.6667 and feature gives 1/(1+1) = 0.5. Each type has exactly one
        // session, so each breakdown count is 1. The list is wrapped as the single reflection
        // argument.
        var summary = InvokePrivateStatic<AgentStatsService.AgentStatsSummary>("BuildSummary", records);

        summary.TaskTypeBreakdown["bugfix"].Should().Be(1);
        summary.TaskTypeBreakdown["feature"].Should().Be(1);
        summary.RetryQualityByTaskType["bugfix"].Should().BeApproximately(0.6666666666666666, 0.0001);
        summary.RetryQualityByTaskType["feature"].Should().BeApproximately(0.5, 0.0001);
    }

    private static T InvokePrivateStatic<T>(string methodName, params object[] arguments)
    {
        // GetMethod by name alone throws AmbiguousMatchException if the name is overloaded, and
        // returns null if no non-public static method has that name. The NotBeNull check turns
        // that null into a readable failure.
        var method = typeof(AgentStatsService).GetMethod(
            methodName,
            BindingFlags.NonPublic | BindingFlags.Static);

        method.Should().NotBeNull($"{methodName} should exist on AgentStatsService");
        var raw = method!.Invoke(null, arguments);
        raw.Should().NotBeNull();
        // The cast unboxes value-type results such as double, so T must match the method's return
        // type exactly.
        return (T)raw!;
    }
}
