/*
 * Checks how tab names map to settings: which tab strings count as Code or Cowork, which flag
 * governs post-tool verification on each tab, and which tool names the Code tab drops when its
 * feature switches are off.
 */
using System.Linq;
using System.Text.Json;
using TortaRio.Models;
using TortaRio.Services.Agent;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Services;

public class AgentTabSettingsResolverTests
{
    /// <summary>
    /// Only Code and Cowork are flagged. Chat and null fall through to false for both checks, so
    /// null must be accepted without throwing.
    /// </summary>
    [Theory]
    [InlineData("Code", true, false)]
    [InlineData("Cowork", false, true)]
    [InlineData("Chat", false, false)]
    [InlineData(null, false, false)]
    public void TabDetection_ShouldMatchExpected(string? tab, bool isCode, bool isCowork)
    {
        AgentTabSettingsResolver.IsCodeTab(tab).Should().Be(isCode);
        AgentTabSettingsResolver.IsCoworkTab(tab).Should().Be(isCowork);
    }

    [Fact]
    public void IsPostToolVerificationEnabled_ShouldUseTabSpecificFlags()
    {
        // The two flags are set to opposite values, so a mix-up between tabs would flip a result.
        // Chat stays false even though the cowork flag is on.
        var settings = new LlmSettings
        {
            EnableCoworkVerification = true,
            Code = new CodeSettings
            {
                EnableCodeVerification = false,
            },
        };

        AgentTabSettingsResolver.IsPostToolVerificationEnabled("Cowork", settings).Should().BeTrue();
        AgentTabSettingsResolver.IsPostToolVerificationEnabled("Code", settings).Should().BeFalse();
        AgentTabSettingsResolver.IsPostToolVerificationEnabled("Chat", settings).Should().BeFalse();
    }

    [Fact]
    public void EnumerateCodeTabDisabledTools_ShouldReflectCodeSettings()
    {
        // Each switch that is off maps to a fixed group of tool names: two for plan mode, two for
        // team and three for cron. Worktree stays enabled, so its pair must be absent.
        var settings = new CodeSettings
        {
            EnablePlanModeTools = false,
            EnableWorktreeTools = true,
            EnableTeamTools = false,
            EnableCronTools = false,
        };

        var disabled = AgentTabSettingsResolver.EnumerateCodeTabDisabledTools(settings).ToList();
        disabled.Should().Contain(new[] { "enter_plan_mode", "exit_plan_mode" });
        disabled.Should().Contain(new[] { "team_create", "team_delete" });
        disabled.Should().Contain(new[] { "cron_create", "cron_delete", "cron_list" });
        disabled.Should().NotContain(new[] { "enter_worktree", "exit_worktree" });
    }
}
