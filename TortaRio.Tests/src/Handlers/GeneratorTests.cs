/*
 * The random-value commands: "rand" numbers up to the largest int, and the entropy that "pwd
 * passphrase" shows for phrases drawn from its word list.
 */
using System.Text.RegularExpressions;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Handlers;

[Collection("SettingsStorageTests")]
public class GeneratorTests
{
    private static readonly Launcher L = Launcher.Instance;

    [Fact]
    public async Task Rand_takes_the_largest_int_as_its_upper_bound()
    {
        var items = await L.Ask("rand 2147483647");
        items.Should().Contain(i => i.Subtitle.Contains("1~2147483647 랜덤 숫자"));
    }

    [Fact]
    public async Task Passphrase_entropy_counts_words_from_the_list_not_characters()
    {
        // Four words of a 48-word list, a 4-digit number and one of four separators: about 37 bits.
        var items = await L.Ask("pwd passphrase 4");
        var bits = items.Select(i => Regex.Match(i.Subtitle, @"엔트로피: ~(\d+)bit")).Where(m => m.Success)
            .Select(m => int.Parse(m.Groups[1].Value)).ToList();
        bits.Should().NotBeEmpty().And.OnlyContain(b => b == 37);
    }
}
