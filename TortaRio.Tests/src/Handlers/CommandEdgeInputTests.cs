/*
 * Launcher queries at the edges of a command's input: a timer longer than the runtime can wait, a
 * data size whose results are bits, a date inside a holiday that the calendar's table names, a
 * resolution outside the presets scaled by a quarter, a preset ratio typed as a decimal, and a
 * Korean month and day that the month does not have.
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
    [InlineData("aspect 1000 600", "250 × 150")]
    [InlineData("aspect 2.35:1", "영화 시네마스코프")]
    [InlineData("age 2월 30일", "날짜 형식 오류")]
    public async Task Command_answers_its_edge_input(string input, string expected)
    {
        var items = await L.Ask(input);
        items.Should().Contain(i => i.Title.Contains(expected) || i.Subtitle.Contains(expected),
            "'{0}' should answer with '{1}'", input, expected);
    }
}
