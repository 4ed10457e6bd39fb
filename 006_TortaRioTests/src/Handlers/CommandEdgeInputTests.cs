/*
 * Launcher queries at the edges of a command's input: a timer longer than the runtime can wait, a
 * data size whose results are bits, and a date inside a holiday that the calendar's table names.
 * Each goes through the app's own CommandResolver, as HandlerCommandTests does.
 */
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Handlers;

[Collection("SettingsStorageTests")]
public class CommandEdgeInputTests
{
    private static readonly Launcher L = Launcher.Instance;

    [Theory]
    [InlineData("/timer 1000h", "형식 오류")]
    [InlineData("unit 1 kb", "8,192 BIT")]
    [InlineData("cal 2026-02-16", "공휴일 (설날연휴)")]
    public async Task Command_answers_its_edge_input(string input, string expected)
    {
        var items = await L.Ask(input);
        items.Should().Contain(i => i.Title.Contains(expected) || i.Subtitle.Contains(expected),
            "'{0}' should answer with '{1}'", input, expected);
    }
}
