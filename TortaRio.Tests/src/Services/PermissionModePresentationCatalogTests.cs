/*
 * Checks the order in which permission modes are presented and that an unrecognized mode name
 * resolves to the Default presentation.
 */
using TortaRio.Services.Agent;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Services;

public class PermissionModePresentationCatalogTests
{
    [Fact]
    public void Ordered_ShouldMatchExpectedModeOrder()
    {
        // ContainInOrder checks relative order only, so extra modes placed between these would
        // still pass.
        PermissionModePresentationCatalog.Ordered
            .Select(x => x.Mode)
            .Should().ContainInOrder("Deny", "Default", "AcceptEdits", "Plan", "BypassPermissions", "DontAsk");
    }

    [Fact]
    public void Resolve_ShouldFallbackToDefaultPresentation_OnUnknownMode()
    {
        var presentation = PermissionModePresentationCatalog.Resolve("unknown-mode");

        presentation.Mode.Should().Be("Default");
    }
}
