/*
 * Reads a text file in whatever encoding it was saved in: a BOM decides first (UTF-8, UTF-32,
 * UTF-16), then bytes that are valid UTF-8 are read as UTF-8, and anything else as the legacy
 * Korean code page (CP949). ResolveWriteEncoding gives back the encoding to rewrite such a file
 * with, keeping a UTF-8 BOM only where there was one.
 */
using System.Text;

namespace TortaRio.Services.Agent;

public static class TextFileCodec
{
    public static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    /// <summary>읽은 텍스트와 감지된 인코딩.</summary>
    public readonly record struct TextReadResult(string Text, Encoding Encoding, bool HasBom);

    public static TextReadResult ReadAllText(string path) => Decode(File.ReadAllBytes(path));

    public static async Task<TextReadResult> ReadAllTextAsync(string path, CancellationToken ct = default)
        => Decode(await File.ReadAllBytesAsync(path, ct));

    public static Task WriteAllTextAsync(string path, string text, Encoding encoding, CancellationToken ct = default)
        => File.WriteAllTextAsync(path, text, encoding, ct);

    /// <summary>다시 쓸 때의 인코딩: UTF-8 은 원래 BOM 유무를 따르고, 나머지는 그대로.</summary>
    public static Encoding ResolveWriteEncoding(Encoding detected, bool hasBom)
        => detected.CodePage == Encoding.UTF8.CodePage ? new UTF8Encoding(hasBom) : detected;

    public static TextReadResult Decode(byte[] bytes)
    {
        foreach (var enc in new Encoding[] { Encoding.UTF8, Encoding.UTF32, Encoding.Unicode, Encoding.BigEndianUnicode })
        {
            var bom = enc.GetPreamble();
            if (bytes.AsSpan().StartsWith(bom))
                return new(enc.GetString(bytes, bom.Length, bytes.Length - bom.Length), enc, true);
        }
        try
        {
            return new(new UTF8Encoding(false, true).GetString(bytes), Utf8NoBom, false);
        }
        catch (DecoderFallbackException)
        {
            var legacy = Legacy();
            return new(legacy.GetString(bytes), legacy, false);
        }
    }

    /// <summary>CP949 (EUC-KR 확장) — .NET Core 에서는 CodePages 공급자 등록이 필요하다.</summary>
    public static Encoding Legacy()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(949);
    }
}
