/*
 * Turns the text after a type keyword into one copyable launcher result. GetItemsAsync splits the
 * query and sends it to HandleEncode, or to HandleDecode when it begins with "decode ". Both build
 * their output through SingleResult, which shortens only the shown subtext and keeps the full
 * value in Data for ExecuteAsync to copy to the clipboard. Empty or one-word queries fall back to
 * HelpItems, and a failed conversion becomes an error item instead of an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// encode / encode base64 / encode url / encode hex / encode md5 / encode sha256 — 인코딩·해싱 핸들러.
/// </summary>
public class EncodeHandler : IActionHandler
{
    public string? Prefix => "encode ";

    public PluginMetadata Metadata => new(
        Name: "Encoder",
        Description: "인코딩/해싱 — encode base64/url/hex/md5/sha256 텍스트",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var raw = query.Trim();

        if (string.IsNullOrWhiteSpace(raw))
            return Task.FromResult(HelpItems());

        // "base64", "url", "hex", "md5", "sha256", "sha512", "html" 형태 파싱
        // "encode base64 hello" → type="base64", input="hello"
        // "encode decode base64 SGVsbG8=" → decode in base64

        if (raw.StartsWith("decode ", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(HandleDecode(raw[7..].Trim()));

        // The type keyword ends at the first space, so a single word such as "md5" has none and
        // shows the help list instead of hashing an empty string.
        var firstSpace = raw.IndexOf(' ');
        if (firstSpace < 0)
            return Task.FromResult(HelpItems());

        var type  = raw[..firstSpace].Trim().ToLowerInvariant();
        // Only the whole query is trimmed, so extra spaces after the keyword stay in the input:
        // "hex  a" gives type "hex" and input " a", which encodes to "2061".
        var input = raw[(firstSpace + 1)..];

        return Task.FromResult(HandleEncode(type, input));
    }

    // ─── 인코딩 ──────────────────────────────────────────────────────────

    private static IEnumerable<LauncherItem> HandleEncode(string type, string input)
    {
        try
        {
            // Branches that need bytes encode the input as UTF-8 first, so "hi" becomes "aGk=" in
            // base64 and "6869" in hex. The hashes come back as lowercase hex of 32, 40, 64 or 128
            // characters for MD5, SHA-1, SHA-256 and SHA-512.
            return type switch
            {
                "base64" or "b64"   => SingleResult("Base64 인코딩",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(input))),
                "url"               => SingleResult("URL 인코딩",
                    Uri.EscapeDataString(input)),
                "hex"               => SingleResult("HEX 인코딩",
                    Convert.ToHexString(Encoding.UTF8.GetBytes(input)).ToLowerInvariant()),
                "md5"               => SingleResult("MD5 해시", MD5Hash(input)),
                "sha1"              => SingleResult("SHA-1 해시", SHA1Hash(input)),
                "sha256"            => SingleResult("SHA-256 해시", SHA256Hash(input)),
                "sha512"            => SingleResult("SHA-512 해시", SHA512Hash(input)),
                "html"              => SingleResult("HTML 엔티티 인코딩",
                    System.Net.WebUtility.HtmlEncode(input)),
                _ => new[] { new LauncherItem($"알 수 없는 타입: {type}",
                    "base64, url, hex, md5, sha1, sha256, sha512, html 중 선택", Symbol: "\uE7BA") }
            };
        }
        catch (Exception ex)
        {
            // Any exception thrown by a branch becomes a single item whose subtext is the
            // exception message, so the caller still receives a list.
            return new[] { new LauncherItem("변환 오류", ex.Message, Symbol: "\uEA39") };
        }
    }

    private static IEnumerable<LauncherItem> HandleDecode(string rest)
    {
        // The first word after "decode " names the type, and with no following space there is no
        // value to decode, so a usage item is returned.
        var spaceIdx = rest.IndexOf(' ');
        if (spaceIdx < 0)
            return new[] { new LauncherItem("사용법: encode decode <타입> <값>",
                "타입: base64, url, hex, html", Symbol: "\uE946") };

        var type  = rest[..spaceIdx].Trim().ToLowerInvariant();
        var input = rest[(spaceIdx + 1)..];

        try
        {
            // Bad input throws inside the switch: Convert.FromBase64String rejects "abc" because
            // its length is not a multiple of 4, and Convert.FromHexString rejects odd-length
            // strings such as "686". The catch below reports the message.
            return type switch
            {
                "base64" or "b64" => SingleResult("Base64 디코딩",
                    Encoding.UTF8.GetString(Convert.FromBase64String(input))),
                "url"             => SingleResult("URL 디코딩",
                    Uri.UnescapeDataString(input)),
                "hex"             => SingleResult("HEX 디코딩",
                    Encoding.UTF8.GetString(Convert.FromHexString(input))),
                "html"            => SingleResult("HTML 엔티티 디코딩",
                    System.Net.WebUtility.HtmlDecode(input)),
                _ => new[] { new LauncherItem($"디코딩 불가 타입: {type}",
                    "디코딩 지원: base64, url, hex, html", Symbol: "\uE7BA") }
            };
        }
        catch (Exception ex)
        {
            return new[] { new LauncherItem("디코딩 오류", ex.Message, Symbol: "\uEA39") };
        }
    }

    private static IEnumerable<LauncherItem> SingleResult(string title, string result)
    {
        // Values over 80 characters are cut to 77 plus an ellipsis for display only, so a
        // 128-character SHA-512 digest shows 78 characters while Data keeps the full result for
        // copying.
        var display = result.Length <= 80 ? result : result[..77] + "…";
        return new[]
        {
            new LauncherItem(title, $"{display}  ·  Enter로 복사",
                Symbol: "\uE8CB", Data: result)
        };
    }

    private static IEnumerable<LauncherItem> HelpItems() => new[]
    {
        new LauncherItem("encode base64 <텍스트>",     "Base64 인코딩/디코딩",    Symbol: "\uE8CB"),
        new LauncherItem("encode url <텍스트>",        "URL 퍼센트 인코딩/디코딩", Symbol: "\uE8CB"),
        new LauncherItem("encode hex <텍스트>",        "16진수 인코딩/디코딩",    Symbol: "\uE8CB"),
        new LauncherItem("encode md5 <텍스트>",        "MD5 해시 (단방향)",       Symbol: "\uE8CB"),
        new LauncherItem("encode sha256 <텍스트>",     "SHA-256 해시 (단방향)",   Symbol: "\uE8CB"),
        new LauncherItem("encode html <텍스트>",       "HTML 엔티티 인코딩/디코딩", Symbol: "\uE8CB"),
        new LauncherItem("encode decode base64 <값>",  "Base64 디코딩 예시",      Symbol: "\uE8CB"),
    };

    /// <summary>
    /// Each hash helper hashes the UTF-8 bytes and lowercases the uppercase output of
    /// Convert.ToHexString, which matches the format of the hex encoder.
    /// </summary>
    private static string MD5Hash(string input) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

    private static string SHA1Hash(string input) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

    private static string SHA256Hash(string input) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

    private static string SHA512Hash(string input) =>
        Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string t)
        {
            // Clipboard.SetText can throw when the clipboard cannot be opened, and that error is
            // dropped so execution completes without error.
            try { Clipboard.SetText(t); } catch { }
        }

        return Task.CompletedTask;
    }
}
