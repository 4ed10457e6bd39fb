/*
 * Fetches a page through one shared HttpClient and reduces its HTML to plain text capped at
 * maxChars. ExtractAsync downloads the page and hands it to ExtractTextFromHtml, which can also be
 * called directly on HTML already in hand.
 */
using System.Net.Http;
using System.Text.RegularExpressions;

namespace TortaRio.Services;

/// <summary>웹 페이지 HTML에서 본문 텍스트를 추출할 때 사용하는 공유 유틸리티.</summary>
public static class ContentExtractor
{
    /// <summary>
    /// Shared across all calls, with a 10-second timeout and a fixed User-Agent header on every
    /// request.
    /// </summary>
    private static readonly HttpClient _client = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
        DefaultRequestHeaders = { { "User-Agent", "Mozilla/5.0 (compatible; TortaRio/1.0)" } }
    };

    /// <summary>
    /// Backreference \1 makes the closing tag match the opening name, so whole blocks are removed
    /// along with their inner text.
    /// </summary>
    private static readonly Regex ScriptStyle = new(@"<(script|style|nav|header|footer|aside|noscript)[^>]*>[\s\S]*?</\1>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HtmlTags = new(@"<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex MultiWhitespace = new(@"\s{2,}", RegexOptions.Compiled);
    private static readonly Regex HtmlEntities = new(@"&(?:amp|lt|gt|quot|nbsp|#\d+);", RegexOptions.Compiled);

    /// <summary>URL에서 텍스트 콘텐츠 추출 (스크립트/스타일/네비 제거).</summary>
    public static async Task<string> ExtractAsync(string url, int maxChars = 3000, CancellationToken ct = default)
    {
        try
        {
            string html = await _client.GetStringAsync(url, ct);
            return ExtractTextFromHtml(html, maxChars);
        }
        catch (Exception ex)
        {
            // Any failure, timeout and cancellation included, comes back as a bracketed message
            // string instead of an exception, so callers always receive text.
            return $"[콘텐츠 추출 실패: {ex.Message}]";
        }
    }

    /// <summary>HTML 문자열에서 텍스트 추출.</summary>
    public static string ExtractTextFromHtml(string html, int maxChars = 3000)
    {
        // Blocks are removed first because the generic tag pattern would strip only their tags and
        // keep the script and navigation text.
        string text = ScriptStyle.Replace(html, " ");
        text = HtmlTags.Replace(text, " ");
        // Named entities map to characters, while numeric entities become a space.
        text = HtmlEntities.Replace(text, m => m.Value switch
        {
            "&amp;" => "&", "&lt;" => "<", "&gt;" => ">", "&quot;" => "\"", "&nbsp;" => " ",
            _ => " "
        });
        // Only runs of two or more whitespace characters collapse to one space, so a lone newline
        // stays.
        text = MultiWhitespace.Replace(text, " ").Trim();
        // The cut appends "…", so the result can be maxChars + 1 characters long.
        return text.Length > maxChars ? text[..maxChars] + "…" : text;
    }
}
