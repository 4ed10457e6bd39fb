/*
 * Pins the mapping from permission mode spellings to six canonical names, along with the approval
 * rule and the display labels that PermissionModeCatalog provides.
 */
using FluentAssertions;
using TortaRio.Services.Agent;
using Xunit;

namespace TortaRio.Tests.Services;

public class PermissionModeCatalogTests
{
    [Theory]
    [InlineData(null, "Default")]
    [InlineData("", "Default")]
    [InlineData("ask", "Default")]
    [InlineData("passive", "Default")]
    [InlineData("auto", "AcceptEdits")]
    [InlineData("active", "AcceptEdits")]
    [InlineData("accept", "AcceptEdits")]
    [InlineData("plan", "Plan")]
    [InlineData("bypass", "BypassPermissions")]
    [InlineData("fullauto", "BypassPermissions")]
    [InlineData("dontask", "DontAsk")]
    [InlineData("silent", "DontAsk")]
    [InlineData("none", "Deny")]
    [InlineData("disabled", "Deny")]
    [InlineData("deny", "Deny")]
    [InlineData("unknown", "Default")]
    public void NormalizeGlobalMode_ShouldMapExpectedModes(string? input, string expected)
    {
        // Alternative names fold into the canonical set, for example passive to Default and
        // fullauto to BypassPermissions; null, empty and unrecognised input all land on Default.
        PermissionModeCatalog.NormalizeGlobalMode(input).Should().Be(expected);
    }

    [Theory]
    [InlineData("ask", "Default")]
    [InlineData("auto", "AcceptEdits")]
    [InlineData("plan", "Plan")]
    [InlineData("bypass", "BypassPermissions")]
    [InlineData("dontask", "DontAsk")]
    [InlineData("deny", "Deny")]
    [InlineData("unknown", "Default")]
    public void NormalizeToolOverride_ShouldMapExpectedModes(string input, string expected)
    {
        // Tool rules use the same canonical names, and an unrecognised rule value also becomes
        // Default.
        PermissionModeCatalog.NormalizeToolOverride(input).Should().Be(expected);
    }

    [Theory]
    [InlineData("ask", true)]
    [InlineData("auto", false)]
    [InlineData("acceptedits", false)]
    [InlineData("bypassPermissions", false)]
    [InlineData("dontAsk", false)]
    [InlineData("deny", false)]
    public void RequiresUserApproval_ShouldMatchPolicy(string input, bool expected)
    {
        // Only ask requires approval; inputs arrive in mixed case and alias form, such as auto and
        // dontAsk, so the check is expected to normalise them before deciding.
        PermissionModeCatalog.RequiresUserApproval(input).Should().Be(expected);
    }

    [Theory]
    [InlineData("Deny", "활용하지 않음")]
    [InlineData("Default", "소극 활용")]
    [InlineData("AcceptEdits", "적극 활용")]
    [InlineData("Plan", "계획 중심")]
    [InlineData("BypassPermissions", "완전 자동")]
    [InlineData("DontAsk", "질문 없이 진행")]
    public void ToDisplayLabel_ShouldReturnKoreanLabel(string mode, string expected)
    {
        // Each canonical mode has its own fixed label, and the inputs here are the canonical
        // names, not aliases.
        PermissionModeCatalog.ToDisplayLabel(mode).Should().Be(expected);
    }
}
