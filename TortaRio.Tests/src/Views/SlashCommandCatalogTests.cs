/*
 * Checks the built-in slash command catalog: prefix matching depends on which tab is active, and
 * core commands resolve to fixed marker action strings.
 */
using TortaRio.Views;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Views;

public class SlashCommandCatalogTests
{
    [Fact]
    public void MatchBuiltinCommands_ShouldFilterDevCommandsInChatTab()
    {
        // The same prefix "/rev" matches nothing outside the terminal tab but exactly "/review"
        // inside it, so that command is hidden from the chat tab.
        var chatTabResult = SlashCommandCatalog.MatchBuiltinCommands("/rev", isTerminalTab: false);
        var devTabResult = SlashCommandCatalog.MatchBuiltinCommands("/rev", isTerminalTab: true);

        chatTabResult.Should().BeEmpty();
        devTabResult.Should().ContainSingle(x => x.cmd == "/review");
    }

    [Fact]
    public void Catalog_ShouldContainCoreParityCommands()
    {
        // TryGetEntry yields a tuple whose action field holds a double-underscore marker such as
        // "__COMPACT__".
        SlashCommandCatalog.TryGetEntry("/compact", out var compact).Should().BeTrue();
        compact.action.Should().Be("__COMPACT__");

        SlashCommandCatalog.TryGetEntry("/permissions", out var permissions).Should().BeTrue();
        permissions.action.Should().Be("__PERMISSIONS__");

        SlashCommandCatalog.TryGetEntry("/mcp", out var mcp).Should().BeTrue();
        mcp.action.Should().Be("__MCP__");
    }
}
