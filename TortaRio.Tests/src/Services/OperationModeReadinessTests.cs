/*
 * Checks that operation mode is enforced inside the components themselves, not only in the
 * permission check. WebSearchHandler reads the mode from the SettingsService it was given each
 * time it builds items. HttpTool and OpenExternalTool refuse in internal mode even when Permission
 * is Auto. Outcomes are identified by fixed marker text in item titles or tool output.
 */
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FluentAssertions;
using TortaRio.Handlers;
using TortaRio.Services;
using TortaRio.Services.Agent;
using Xunit;

namespace TortaRio.Tests.Services;

public class OperationModeReadinessTests
{
    [Fact]
    public async Task WebSearch_InternalMode_ShowsBlockedMessage()
    {
        var settings = new SettingsService();
        settings.Settings.OperationMode = "internal";
        var handler = new WebSearchHandler(settings);

        var items = (await handler.GetItemsAsync("tortario", CancellationToken.None)).ToList();

        items.Should().NotBeEmpty();
        // In internal mode the handler still returns items, and the first one carries the blocked
        // marker in place of search entries.
        items[0].Title.Should().Contain("차단");
    }

    [Fact]
    public async Task WebSearch_ExternalMode_ReturnsSearchItems()
    {
        var settings = new SettingsService();
        settings.Settings.OperationMode = "external";
        var handler = new WebSearchHandler(settings);

        var items = (await handler.GetItemsAsync("tortario", CancellationToken.None)).ToList();

        items.Should().NotBeEmpty();
        items.Any(i => i.Title.Contains("검색")).Should().BeTrue();
        // Search items must appear, and none of them may carry the blocked marker.
        items.Any(i => i.Title.Contains("차단")).Should().BeFalse();
    }

    [Fact]
    public async Task WebSearch_ModeSwitch_InternalToExternal_ShouldReflectImmediately()
    {
        var settings = new SettingsService();
        var handler = new WebSearchHandler(settings);

        settings.Settings.OperationMode = "internal";
        var internalItems = (await handler.GetItemsAsync("tortario", CancellationToken.None)).ToList();

        // The mode changes on the same settings object after the handler was built; the second
        // query picking up the change shows the handler reads the setting on each call rather than
        // caching it at construction.
        settings.Settings.OperationMode = "external";
        var externalItems = (await handler.GetItemsAsync("tortario", CancellationToken.None)).ToList();

        internalItems.Should().NotBeEmpty();
        externalItems.Should().NotBeEmpty();
        internalItems[0].Title.Should().Contain("차단");
        externalItems.Any(i => i.Title.Contains("검색")).Should().BeTrue();
    }

    [Fact]
    public async Task HttpTool_InternalMode_IsBlockedEvenWhenCalledDirectly()
    {
        var tool = new HttpTool();
        // The tool takes its arguments as a JSON object; a loopback http address is still blocked,
        // since only the scheme decides what counts as external.
        using var doc = JsonDocument.Parse("""
        {"method":"GET","url":"http://127.0.0.1:8080/health"}
        """);
        var context = new AgentContext
        {
            OperationMode = "internal",
            Permission = "Auto"
        };

        // Calling ExecuteAsync directly skips CheckToolPermissionAsync, so this failure must come
        // from the tool's own mode check.
        var result = await tool.ExecuteAsync(doc.RootElement, context, CancellationToken.None);

        result.Success.Should().BeFalse();
        result.Output.Should().Contain("사내모드");
    }

    [Fact]
    public async Task OpenExternal_InternalMode_BlocksExternalUrl()
    {
        var tool = new OpenExternalTool();
        using var doc = JsonDocument.Parse("""
        {"path":"https://example.com"}
        """);
        var context = new AgentContext
        {
            OperationMode = "internal",
            Permission = "Auto"
        };

        var result = await tool.ExecuteAsync(doc.RootElement, context, CancellationToken.None);

        result.Success.Should().BeFalse();
        result.Output.Should().Contain("사내모드");
    }
}
