/*
 * Exercises the static ClipboardHandler.ExecuteBuiltin entry point, which takes a command key such
 * as "$upper" and the clipboard text and returns the transformed text or null. Each fact calls it
 * directly with no shared setup or state, so the tests run independently and in any order. Failure
 * handling differs by command: $ts, $epoch and unknown or empty keys yield null, while $json hands
 * the input back unchanged. Several tests check only containment or a pattern rather than an exact
 * string, which leaves the exact layout of the output open. One fact runs a script transformer
 * through the private TransformAsync.
 */
using Xunit;
using FluentAssertions;
using TortaRio.Handlers;

namespace TortaRio.Tests.Handlers;

/// <summary>ClipboardHandler 내장 변환 테스트 — 대소문자·Base64·URL인코딩 등</summary>
public class ClipboardTransformTests
{
    // ── 대소문자 변환 ────────────────────────────────────────────────────

    [Fact]
    public void Upper_ConvertsToUppercase()
    {
        ClipboardHandler.ExecuteBuiltin("$upper", "hello world").Should().Be("HELLO WORLD");
    }

    [Fact]
    public void Lower_ConvertsToLowercase()
    {
        ClipboardHandler.ExecuteBuiltin("$lower", "HELLO WORLD").Should().Be("hello world");
    }

    // ── Base64 ──────────────────────────────────────────────────────────

    [Fact]
    public void Base64Encode_EncodesCorrectly()
    {
        // The expected value is the standard Base64 of the ASCII bytes of "hello", and it ends in
        // one '=' because five bytes leave a partial three-byte group.
        ClipboardHandler.ExecuteBuiltin("$b64e", "hello").Should().Be("aGVsbG8=");
    }

    [Fact]
    public void Base64Decode_DecodesCorrectly()
    {
        ClipboardHandler.ExecuteBuiltin("$b64d", "aGVsbG8=").Should().Be("hello");
    }

    [Fact]
    public void Base64_RoundTrip()
    {
        // The Hangul text makes the round trip cover multi-byte characters, so encoding and
        // decoding must use the same text encoding for the string to come back equal.
        var original = "TortaRio 테스트";
        var encoded = ClipboardHandler.ExecuteBuiltin("$b64e", original);
        var decoded = ClipboardHandler.ExecuteBuiltin("$b64d", encoded);
        decoded.Should().Be(original);
    }

    // ── URL 인코딩/디코딩 ────────────────────────────────────────────────

    [Fact]
    public void UrlEncode_EncodesSpaces()
    {
        // A space must become %20 rather than '+', so form-style encoding would not satisfy this
        // test.
        ClipboardHandler.ExecuteBuiltin("$urle", "hello world").Should().Be("hello%20world");
    }

    [Fact]
    public void UrlDecode_DecodesSpaces()
    {
        ClipboardHandler.ExecuteBuiltin("$urld", "hello%20world").Should().Be("hello world");
    }

    [Fact]
    public void UrlEncode_EncodesSpecialChars()
    {
        var result = ClipboardHandler.ExecuteBuiltin("$urle", "a=b&c=d");
        // '=' must become %3D and '&' must become %26, with uppercase hex digits, while letters
        // pass through unchanged.
        result.Should().Be("a%3Db%26c%3Dd");
    }

    [Fact]
    public void UrlDecode_DecodesSpecialChars()
    {
        var result = ClipboardHandler.ExecuteBuiltin("$urld", "a%3Db%26c%3Dd");
        result.Should().Be("a=b&c=d");
    }

    // ── 트림/줄 정리 ────────────────────────────────────────────────────

    [Fact]
    public void Trim_RemovesLeadingTrailingWhitespace()
    {
        ClipboardHandler.ExecuteBuiltin("$trim", "  hello  ").Should().Be("hello");
    }

    [Fact]
    public void Trim_PreservesInternalSpaces()
    {
        ClipboardHandler.ExecuteBuiltin("$trim", "  hello world  ").Should().Be("hello world");
    }

    [Fact]
    public void Lines_RemovesEmptyLines()
    {
        // The line holding only two spaces must count as empty. If it were merely trimmed and
        // kept, a double line break would remain between b and c.
        var input = "a\n\nb\n  \nc";
        var result = ClipboardHandler.ExecuteBuiltin("$lines", input);
        // 빈 줄(공백만 있는 줄 포함)이 제거되면 "\n\n" 패턴이 없어야 한다
        result.Should().NotContain("\n\n");
        result.Should().Contain("a");
        result.Should().Contain("b");
        result.Should().Contain("c");
    }

    [Fact]
    public void Lines_TrimsEachLine()
    {
        var input = "  hello  \n  world  ";
        var result = ClipboardHandler.ExecuteBuiltin("$lines", input);
        result.Should().Contain("hello");
        result.Should().Contain("world");
        // Only the removal of leading spaces is asserted. Trailing spaces on each line are not
        // checked.
        result.Should().NotContain("  hello");
    }

    // ── 타임스탬프 ──────────────────────────────────────────────────────

    [Fact]
    public void Timestamp_EpochZero_Returns1970()
    {
        var result = ClipboardHandler.ExecuteBuiltin("$ts", "0");
        result.Should().NotBeNullOrEmpty();
        // Epoch zero only has to show the year 1970, and the rest of the format is left open.
        result.Should().Contain("1970");
    }

    [Fact]
    public void Timestamp_ValidEpoch_ReturnsDateString()
    {
        var result = ClipboardHandler.ExecuteBuiltin("$ts", "1700000000");
        result.Should().NotBeNullOrEmpty();
        // The pattern only needs a yyyy-MM-dd style run somewhere in the output, so a time part or
        // other text may surround it.
        result.Should().MatchRegex(@"\d{4}-\d{2}-\d{2}");
    }

    [Fact]
    public void Timestamp_InvalidInput_ReturnsNull()
    {
        ClipboardHandler.ExecuteBuiltin("$ts", "not-a-number").Should().BeNull();
    }

    // ── 날짜→타임스탬프 ─────────────────────────────────────────────────

    [Fact]
    public void Epoch_ValidDate_ReturnsNumber()
    {
        var result = ClipboardHandler.ExecuteBuiltin("$epoch", "1970-01-01");
        result.Should().NotBeNullOrEmpty();
        // The test checks only that the output parses as a long, not which number it is.
        long.TryParse(result, out _).Should().BeTrue();
    }

    [Fact]
    public void Epoch_InvalidDate_ReturnsNull()
    {
        ClipboardHandler.ExecuteBuiltin("$epoch", "not-a-date").Should().BeNull();
    }

    // ── JSON 포맷 ────────────────────────────────────────────────────────

    [Fact]
    public void JsonFormat_MinifiedJson_AddsIndentation()
    {
        var input = """{"a":1,"b":2}""";
        var result = ClipboardHandler.ExecuteBuiltin("$json", input);
        result.Should().NotBeNullOrEmpty();
        result.Should().Contain("\n"); // 들여쓰기 추가됨
        result.Should().Contain("\"a\"");
    }

    [Fact]
    public void JsonFormat_AlreadyFormatted_StaysValid()
    {
        var input = "{\n  \"a\": 1\n}";
        var result = ClipboardHandler.ExecuteBuiltin("$json", input);
        result.Should().NotBeNullOrEmpty();
        result.Should().Contain("\"a\"");
    }

    [Fact]
    public void JsonFormat_InvalidJson_ReturnsOriginal()
    {
        // Unlike $ts and $epoch, a failed parse here yields the input itself rather than null.
        var input = "not json";
        var result = ClipboardHandler.ExecuteBuiltin("$json", input);
        result.Should().Be(input); // 파싱 실패 시 원문 반환
    }

    // ── Markdown 제거 ────────────────────────────────────────────────────

    [Fact]
    public void StripMarkdown_RemovesBold()
    {
        var result = ClipboardHandler.ExecuteBuiltin("$md", "**bold text**");
        result.Should().NotContain("**");
        result.Should().Contain("bold text");
    }

    [Fact]
    public void StripMarkdown_RemovesItalic()
    {
        var result = ClipboardHandler.ExecuteBuiltin("$md", "*italic*");
        // The check targets the wrapped form, so it passes once the paired asterisks around the
        // word no longer both remain.
        result.Should().NotContain("*italic*");
        result.Should().Contain("italic");
    }

    [Fact]
    public void StripMarkdown_RemovesInlineCode()
    {
        var result = ClipboardHandler.ExecuteBuiltin("$md", "`code`");
        result.Should().NotContain("`");
        result.Should().Contain("code");
    }

    // ── 미등록 키 ───────────────────────────────────────────────────────

    [Fact]
    public void UnknownKey_ReturnsNull()
    {
        ClipboardHandler.ExecuteBuiltin("$unknown", "input").Should().BeNull();
    }

    [Fact]
    public void EmptyKey_ReturnsNull()
    {
        // An empty key is treated like any unregistered key and must yield null rather than throw.
        ClipboardHandler.ExecuteBuiltin("", "input").Should().BeNull();
    }

    // ── 스크립트 ────────────────────────────────────────────────────────

    [Fact]
    public async Task Script_with_no_timeout_set_returns_its_output()
    {
        var t = new TortaRio.Models.ClipboardTransformer { Key = "cat", Type = "script", Command = "cat", Timeout = 0 };
        var transform = typeof(ClipboardHandler).GetMethod("TransformAsync",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var result = await (Task<string?>)transform.Invoke(null, new object[] { t, "hello", CancellationToken.None })!;
        result.Should().Be("hello");
    }
}
