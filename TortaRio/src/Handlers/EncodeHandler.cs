/*
 * Turns the text after a type word into an encoded, decoded or hashed string and shows it as one
 * launcher item whose full value is copied on Enter. GetItemsAsync splits the query: a leading
 * "decode " sends the remainder to HandleDecode, otherwise the first word picks an encoding or
 * hash in HandleEncode. Both pass their output through SingleResult, which shortens the subtitle
 * but keeps the whole value in Data, and ExecuteAsync later copies that Data to the clipboard. Any
 * conversion exception becomes an error item instead of propagating out of GetItemsAsync.
 */
using System.Security.Cryptography;
using System.Text;
using TortaRio.SDK;
namespace TortaRio.Handlers;

/// <summary>
/// 인코딩/해싱 런처 핸들러 — "encode" 프리픽스.
///
/// 사용법:
///   encode base64 텍스트       — Base64 인코딩/디코딩
///   encode url 텍스트          — URL 퍼센트 인코딩/디코딩
///   encode hex 텍스트          — 16진수 인코딩/디코딩
///   encode md5 텍스트          — MD5 해시
///   encode sha256 텍스트       — SHA-256 해시
///   encode sha1 텍스트         — SHA-1 해시
///   encode sha512 텍스트       — SHA-512 해시
///   encode html 텍스트         — HTML 엔티티 인코딩/디코딩
///   encode decode base64 값    — 디코딩
/// </summary>
public class EncodeHandler : IActionHandler
{
    public string Prefix => "encode ";

    public PluginMetadata Metadata => new(
        Id:   "Encoder",
        Name: "Encoder",
        Description: "인코딩/해싱 — encode base64/url/hex/md5/sha256 텍스트",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Trimming first means trailing spaces never reach the converted value, and an all-space
        // query shows the help list.
        var q = query.Trim();

        if (string.IsNullOrWhiteSpace(q))
            return Task.FromResult<IEnumerable<LauncherItem>>(HelpItems());

        // "decode base64 값" 또는 "base64 값" 형태 처리
        var isDecodeMode = q.StartsWith("decode ", StringComparison.OrdinalIgnoreCase);
        if (isDecodeMode)
        {
            // "decode " is seven characters, so the slice starts right after it; "decode base64
            // aGk=" leaves "base64 aGk=" for HandleDecode.
            var rest = q[7..].Trim();
            return Task.FromResult<IEnumerable<LauncherItem>>(HandleDecode(rest));
        }

        // "TYPE 값" 분리
        var spaceIdx = q.IndexOf(' ');
        // A single word with no value, such as "sha256", has nothing to convert, so the help list
        // is returned instead.
        if (spaceIdx < 0)
            return Task.FromResult<IEnumerable<LauncherItem>>(HelpItems());

        var type = q[..spaceIdx].Trim().ToLowerInvariant();
        // Only the first space separates type from value and the rest is kept verbatim, so "sha256
        // hello world" hashes "hello world", and a second space after the type becomes part of the
        // value.
        var input = q[(spaceIdx + 1)..];

        return Task.FromResult(HandleEncode(type, input));
    }

    private static IEnumerable<LauncherItem> HandleEncode(string type, string input)
    {
        try
        {
            // Matching is on the lowercased word, so "SHA256" and "sha256" behave the same; every
            // byte-based encoding and hash works on the UTF-8 bytes of the text.
            switch (type)
            {
                case "base64":
                case "b64":
                    return SingleResult("Base64 인코딩", Convert.ToBase64String(Encoding.UTF8.GetBytes(input)));

                case "url":
                    return SingleResult("URL 인코딩", Uri.EscapeDataString(input));

                case "hex":
                    // Convert.ToHexString emits uppercase, so it is lowercased to match the hash
                    // output; "hi" gives "6869".
                    return SingleResult("HEX 인코딩", Convert.ToHexString(Encoding.UTF8.GetBytes(input)).ToLowerInvariant());

                case "md5":
                    return SingleResult("MD5 해시", MD5Hash(input));

                case "sha1":
                    return SingleResult("SHA-1 해시", SHA1Hash(input));

                case "sha256":
                    return SingleResult("SHA-256 해시", SHA256Hash(input));

                case "sha512":
                    return SingleResult("SHA-512 해시", SHA512Hash(input));

                case "html":
                    return SingleResult("HTML 엔티티 인코딩", System.Net.WebUtility.HtmlEncode(input));

                default:
                    return new[] { new LauncherItem(
                        $"알 수 없는 타입: {type}",
                        "base64, url, hex, md5, sha1, sha256, sha512, html 중 선택",
                        Symbol: "\uE7BA") };
            }
        }
        catch (Exception ex)
        {
            // Catching here turns any conversion failure into a visible item carrying the
            // exception message.
            return new[] { new LauncherItem("변환 오류", ex.Message, Symbol: "\uEA39") };
        }
    }

    private static IEnumerable<LauncherItem> HandleDecode(string rest)
    {
        var spaceIdx = rest.IndexOf(' ');
        // Decoding needs both a type and a value, as in "base64 aGk="; without a space only the
        // usage hint is returned.
        if (spaceIdx < 0)
            return new[] { new LauncherItem("사용법: encode decode <타입> <값>",
                "타입: base64, url, hex, html", Symbol: "\uE946") };

        var type  = rest[..spaceIdx].Trim().ToLowerInvariant();
        var input = rest[(spaceIdx + 1)..];

        try
        {
            switch (type)
            {
                case "base64":
                case "b64":
                    // Malformed Base64 throws FormatException, which the catch below turns into a
                    // "디코딩 오류" item; "aGk=" decodes to "hi".
                    var bytes = Convert.FromBase64String(input);
                    return SingleResult("Base64 디코딩", Encoding.UTF8.GetString(bytes));

                case "url":
                    return SingleResult("URL 디코딩", Uri.UnescapeDataString(input));

                case "hex":
                    // FromHexString accepts either letter case but throws on an odd length or a
                    // non-hex character such as in "abc"; bytes that are not valid UTF-8 become
                    // replacement characters rather than an error.
                    var hexBytes = Convert.FromHexString(input);
                    return SingleResult("HEX 디코딩", Encoding.UTF8.GetString(hexBytes));

                case "html":
                    return SingleResult("HTML 엔티티 디코딩", System.Net.WebUtility.HtmlDecode(input));

                default:
                    return new[] { new LauncherItem($"디코딩 불가 타입: {type}",
                        "디코딩 지원: base64, url, hex, html", Symbol: "\uE7BA") };
            }
        }
        catch (Exception ex)
        {
            return new[] { new LauncherItem("디코딩 오류", ex.Message, Symbol: "\uEA39") };
        }
    }

    private static IEnumerable<LauncherItem> SingleResult(string title, string result)
    {
        // 결과가 너무 길면 잘라서 표시, 복사 시 전체 값
        var display = result.Length > 80 ? result[..77] + "…" : result;
        // Example: a SHA-512 digest is 128 hex characters, so the subtitle shows its first 77 plus
        // "…" while Enter still copies all 128, because ExecuteAsync reads Data and not the
        // subtitle.
        return new[] { new LauncherItem(title, display + "  ·  Enter로 복사", Data: result, Symbol: "\uE8CB") };
    }

    private static IEnumerable<LauncherItem> HelpItems() =>
    [
        new("encode base64 <텍스트>",  "Base64 인코딩/디코딩",       Symbol: "\uE8CB"),
        new("encode url <텍스트>",      "URL 퍼센트 인코딩/디코딩",   Symbol: "\uE8CB"),
        new("encode hex <텍스트>",      "16진수 인코딩/디코딩",        Symbol: "\uE8CB"),
        new("encode md5 <텍스트>",      "MD5 해시 (단방향)",          Symbol: "\uE8CB"),
        new("encode sha256 <텍스트>",   "SHA-256 해시 (단방향)",      Symbol: "\uE8CB"),
        new("encode html <텍스트>",     "HTML 엔티티 인코딩/디코딩",  Symbol: "\uE8CB"),
        new("encode decode base64 <값>","Base64 디코딩 예시",         Symbol: "\uE8CB"),
    ];

    // ── 해시 유틸 ─────────────────────────────────────────────────────

    private static string MD5Hash(string input)
    {
        // Every hash helper hashes the UTF-8 bytes and returns lowercase hex at two characters per
        // byte: 32 for MD5, 40 for SHA-1, 64 for SHA-256 and 128 for SHA-512.
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string SHA1Hash(string input)
    {
        var bytes = SHA1.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string SHA256Hash(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string SHA512Hash(string input)
    {
        var bytes = SHA512.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    // ── 클립보드 복사 실행 ────────────────────────────────────────────

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items built by SingleResult carry a string Data; help and error items have none, so
        // Enter on them does nothing.
        if (item.Data is string value)
        {
            // Clipboard failures, such as the clipboard being held by another program, are
            // reported in a notice instead of surfacing from the handler.
            try { System.Windows.Clipboard.SetText(value); }
            catch (Exception) { Services.NotificationService.Notify("Encoder", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }
}
