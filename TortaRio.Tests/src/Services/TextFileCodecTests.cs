/*
 * Round-trips temporary files through TextFileCodec to check encoding detection: UTF-8 without a
 * byte-order mark, keeping an existing UTF-8 mark on rewrite, and reading code page 949 bytes.
 * ReadAllTextAsync returns the decoded text with the detected encoding and a mark flag, which
 * ResolveWriteEncoding turns back into a write encoding. Each test deletes its file afterwards.
 */
using System.IO;
using System.Text;
using TortaRio.Services.Agent;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Services;

public sealed class TextFileCodecTests
{
    [Fact]
    public async Task ReadAllTextAsync_DetectsUtf8WithoutBom()
    {
        var path = Path.GetTempFileName();
        try
        {
            // The Hangul characters produce multi-byte UTF-8 sequences; plain ASCII would decode
            // identically under many encodings and prove nothing.
            var content = "한글 UTF8 테스트\nline2";
            await TextFileCodec.WriteAllTextAsync(path, content, TextFileCodec.Utf8NoBom);

            var result = await TextFileCodec.ReadAllTextAsync(path);

            result.Text.Should().Be(content);
            result.Encoding.CodePage.Should().Be(Encoding.UTF8.CodePage);
            result.HasBom.Should().BeFalse();
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot replace the test's own outcome.
            try { File.Delete(path); } catch { }
        }
    }

    [Fact]
    public async Task ResolveWriteEncoding_PreservesUtf8Bom()
    {
        var path = Path.GetTempFileName();
        try
        {
            var bomUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
            await TextFileCodec.WriteAllTextAsync(path, "first", bomUtf8);

            var read = await TextFileCodec.ReadAllTextAsync(path);
            // Feeding the detected encoding and mark flag back in must give an encoding that
            // writes the mark again.
            var writeEnc = TextFileCodec.ResolveWriteEncoding(read.Encoding, read.HasBom);
            await TextFileCodec.WriteAllTextAsync(path, "second", writeEnc);

            var bytes = await File.ReadAllBytesAsync(path);
            // A length over three shows text follows the EF BB BF mark, not just the mark alone.
            bytes.Length.Should().BeGreaterThan(3);
            bytes[0].Should().Be(0xEF);
            bytes[1].Should().Be(0xBB);
            bytes[2].Should().Be(0xBF);
        }
        finally
        {
            try { File.Delete(path); } catch { }
        }
    }

    [Fact]
    public async Task ReadAllTextAsync_ReadsLegacyKoreanEncoding()
    {
        // Code page 949 cannot be obtained on .NET 8 until the code-pages provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var cp949 = Encoding.GetEncoding(949);
        var path = Path.GetTempFileName();
        try
        {
            var source = "가나다 테스트";
            // Bytes are written directly, bypassing the codec, so the file has no mark and reading
            // must detect the legacy encoding from content.
            await File.WriteAllBytesAsync(path, cp949.GetBytes(source));

            var result = await TextFileCodec.ReadAllTextAsync(path);

            result.Text.Should().Be(source);
            result.HasBom.Should().BeFalse();
        }
        finally
        {
            try { File.Delete(path); } catch { }
        }
    }
}
