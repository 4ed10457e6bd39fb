/*
 * Exercises two layers of the agent's gatekeeping. The first is the static operation-mode checks,
 * which turn a mode string into internal or external and decide whether a tool call targets an
 * http or https address. The second is AgentContext permission resolution, which is built on those
 * checks. GetEffectiveToolPermission combines the global Permission with ToolPermissions rules,
 * each keyed by a tool name alone or by a tool plus an argument pattern. CheckToolPermissionAsync
 * turns that result and the operation mode into allow or block, and calls AskPermission only when
 * a prompt is still needed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using FluentAssertions;
using TortaRio.Services;
using TortaRio.Services.Agent;
using Xunit;

namespace TortaRio.Tests.Services;

public class OperationModePolicyTests
{
    [Fact]
    public void Normalize_DefaultsToInternalWhenMissingOrUnknown()
    {
        OperationModePolicy.Normalize(null).Should().Be("internal");
        OperationModePolicy.Normalize("").Should().Be("internal");
        // Any value other than a recognised external name falls back to internal, so a missing or
        // misspelled setting ends in the more restrictive mode.
        OperationModePolicy.Normalize("unknown").Should().Be("internal");
    }

    [Fact]
    public void Normalize_MapsExternalMode()
    {
        OperationModePolicy.Normalize("external").Should().Be("external");
        // Matching ignores case, and the result is always the lower-case form.
        OperationModePolicy.Normalize("EXTERNAL").Should().Be("external");
    }

    [Fact]
    public void IsBlockedAgentToolInInternalMode_BlocksExternalHttpAndUrlOpen()
    {
        OperationModePolicy.IsBlockedAgentToolInInternalMode("http_tool", "https://example.com").Should().BeTrue();
        OperationModePolicy.IsBlockedAgentToolInInternalMode("open_external", "https://example.com").Should().BeTrue();
        // Blocking depends on the argument as well as the tool name: the same tool given a local
        // file path is not blocked.
        OperationModePolicy.IsBlockedAgentToolInInternalMode("open_external", "E:\\work\\report.html").Should().BeFalse();
    }

    [Fact]
    public void IsExternalUrl_DetectsOnlyHttpSchemes()
    {
        OperationModePolicy.IsExternalUrl("https://example.com").Should().BeTrue();
        // Only the scheme is judged, so an intranet-looking host over http still counts as
        // external.
        OperationModePolicy.IsExternalUrl("http://intranet.local").Should().BeTrue();
        OperationModePolicy.IsExternalUrl("E:\\work\\report.html").Should().BeFalse();
        // A mailto address has a scheme, but it is not http or https, so it is not treated as
        // external.
        OperationModePolicy.IsExternalUrl("mailto:admin@example.com").Should().BeFalse();
        OperationModePolicy.IsExternalUrl("not-a-url").Should().BeFalse();
    }

    [Fact]
    public async Task AgentContext_CheckToolPermissionAsync_BlocksRestrictedToolsInInternalMode()
    {
        var context = new AgentContext
        {
            OperationMode = "internal",
            Permission = "AcceptEdits"
        };

        var blocked = await context.CheckToolPermissionAsync("http_tool", "https://example.com");
        // No AskPermission is set, so both outcomes must be reached without a prompt; the read
        // tool passes in internal mode because only outbound tools are restricted.
        var allowed = await context.CheckToolPermissionAsync("file_read", "E:\\work\\a.txt");

        blocked.Should().BeFalse();
        allowed.Should().BeTrue();
    }

    [Fact]
    public async Task AgentContext_CheckToolPermissionAsync_AllowsRestrictedToolsInExternalMode()
    {
        var context = new AgentContext
        {
            OperationMode = "external",
            Permission = "AcceptEdits"
        };

        // Same tool and URL as the internal case with only the mode changed, showing that the
        // block comes from OperationMode and not from Permission.
        var allowed = await context.CheckToolPermissionAsync("http_tool", "https://example.com");

        allowed.Should().BeTrue();
    }

    [Fact]
    public void AgentContext_GetEffectiveToolPermission_PrefersPatternRule()
    {
        var c = new AgentContext
        {
            Permission = "Default",
            ToolPermissions = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["process"] = "deny",
                ["process@git *"] = "acceptedits",
                ["*@*.md"] = "default"
            }
        };

        // The git pattern matches and beats the tool-wide deny, but its acceptedits value comes
        // back as Default because AcceptEdits does not lift the process tool out of prompting, as
        // the AcceptEdits test below also expects.
        c.GetEffectiveToolPermission("process", "git status").Should().Be("Default");
        // A command that matches no pattern falls back to the plain tool-name rule, which is deny.
        c.GetEffectiveToolPermission("process", "powershell -NoProfile").Should().Be("Deny");
        // The only matching rule is the wildcard for any tool on .md files, which says default,
        // yet the read tool is expected to resolve to AcceptEdits.
        c.GetEffectiveToolPermission("file_read", "E:\\work\\README.md").Should().Be("AcceptEdits");
    }

    [Fact]
    public async Task AgentContext_CheckToolPermissionAsync_UsesPatternRuleWithoutPrompt()
    {
        var askCalled = false;
        var context = new AgentContext
        {
            OperationMode = "external",
            Permission = "Default",
            ToolPermissions = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["process@git *"] = "bypassPermissions"
            },
            AskPermission = (_, _) =>
            {
                askCalled = true;
                return Task.FromResult(false);
            }
        };

        // The rule value is written in camel case, which the resolver must accept; since
        // AskPermission would return false, a true result shows the rule decided without a prompt.
        var allowed = await context.CheckToolPermissionAsync("process", "git status");

        allowed.Should().BeTrue();
        askCalled.Should().BeFalse();
    }

    [Fact]
    public void AgentContext_GetEffectiveToolPermission_DenyPatternPrecedesAllowPattern()
    {
        var c = new AgentContext
        {
            Permission = "AcceptEdits",
            ToolPermissions = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["process@git *"] = "acceptedits",
                ["process@git push *"] = "deny"
            }
        };

        // The broad git rule is listed first, yet the more specific deny for git push wins, so
        // dictionary order does not decide; git status still reports Default for the process tool.
        c.GetEffectiveToolPermission("process", "git status").Should().Be("Default");
        c.GetEffectiveToolPermission("process", "git push origin main").Should().Be("Deny");
    }

    [Fact]
    public void AgentContext_GetEffectiveToolPermission_SupportsPipePatternSyntax()
    {
        var c = new AgentContext
        {
            Permission = "Default",
            ToolPermissions = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["process|git *"] = "acceptedits",
                ["process|git push *"] = "deny"
            }
        };

        // A pipe between tool and pattern is read the same way as the @ separator.
        c.GetEffectiveToolPermission("process", "git status").Should().Be("Default");
        c.GetEffectiveToolPermission("process", "git push origin main").Should().Be("Deny");
    }

    [Fact]
    public void AgentContext_GetEffectiveToolPermission_SupportsFunctionPatternSyntax()
    {
        var c = new AgentContext
        {
            Permission = "Default",
            ToolPermissions = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["process(git *)"] = "dontask",
                ["process(git push *)"] = "deny"
            }
        };

        // Unlike acceptedits, a dontask rule on the process tool comes back unchanged as DontAsk.
        c.GetEffectiveToolPermission("process", "git status").Should().Be("DontAsk");
        c.GetEffectiveToolPermission("process", "git push origin main").Should().Be("Deny");
    }

    [Fact]
    public void AgentContext_GetEffectiveToolPermission_AcceptEditsAllowsWriteButKeepsProcessPrompted()
    {
        var c = new AgentContext
        {
            Permission = "AcceptEdits"
        };

        // With no rules, global AcceptEdits grants file writes but leaves the process tool at
        // Default, so commands still need approval.
        c.GetEffectiveToolPermission("process", "git status").Should().Be("Default");
        c.GetEffectiveToolPermission("file_write", "E:\\work\\out.txt").Should().Be("AcceptEdits");
    }

    [Fact]
    public async Task AgentContext_CheckToolPermissionAsync_PlanModeBlocksWriteButAllowsRead()
    {
        var askCalled = false;
        var context = new AgentContext
        {
            OperationMode = "external",
            Permission = "Plan",
            AskPermission = (_, _) =>
            {
                askCalled = true;
                return Task.FromResult(true);
            }
        };

        // Plan mode refuses the write outright: AskPermission would approve, so a false result
        // with no recorded call shows that no prompt was made.
        var writeAllowed = await context.CheckToolPermissionAsync("file_write", "E:\\work\\out.txt");
        var readAllowed = await context.CheckToolPermissionAsync("file_read", "E:\\work\\in.txt");

        writeAllowed.Should().BeFalse();
        readAllowed.Should().BeTrue();
        askCalled.Should().BeFalse();
    }

    [Fact]
    public async Task AgentContext_CheckToolPermissionAsync_BypassPermissionsSkipsPrompt()
    {
        var askCalled = false;
        var context = new AgentContext
        {
            OperationMode = "external",
            Permission = "BypassPermissions",
            AskPermission = (_, _) =>
            {
                askCalled = true;
                return Task.FromResult(false);
            }
        };

        // The process tool, which stays prompted under AcceptEdits, is allowed here with no call
        // to AskPermission.
        var allowed = await context.CheckToolPermissionAsync("process", "git status");

        allowed.Should().BeTrue();
        askCalled.Should().BeFalse();
    }

    [Fact]
    public async Task AgentContext_CheckToolPermissionAsync_DenyModeBlocksWriteButAllowsRead()
    {
        var context = new AgentContext
        {
            OperationMode = "external",
            Permission = "Deny"
        };

        // Global Deny stops writes while reads stay allowed, the same split as Plan mode, and no
        // AskPermission is needed to reach either result.
        var writeAllowed = await context.CheckToolPermissionAsync("file_write", "E:\\work\\out.txt");
        var readAllowed = await context.CheckToolPermissionAsync("file_read", "E:\\work\\in.txt");

        writeAllowed.Should().BeFalse();
        readAllowed.Should().BeTrue();
    }

    [Fact]
    public void PlanMode_DeniesCsvCreate()
    {
        var service = new PermissionDecisionService(PermissionMode.Plan, [], []);
        service.Decide("csv_create", "E:\\work\\t.csv").Should().Be(PermissionDecision.Deny);
    }
}
