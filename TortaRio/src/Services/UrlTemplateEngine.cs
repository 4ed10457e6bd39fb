/*
 * Fills URL templates with URL-encoded user arguments. Expand first substitutes numbered
 * placeholders by position, then replaces any remaining {word} with the first argument.
 * ExpandFromQuery splits a typed query on spaces to supply those arguments, and GetPlaceholders
 * lists the names found in a template.
 */
using System.Text.RegularExpressions;

namespace TortaRio.Services;

/// <summary>
/// URL 템플릿 치환 엔진.
/// 지원 형식:
///   {0}, {1}, {2} ... — 공백 구분 순서 인자
///   {query}           — 첫 번째 인자
/// </summary>
public static class UrlTemplateEngine
{
    private static readonly Regex IndexedPlaceholder = new(@"\{(\d+)\}",
        RegexOptions.Compiled);

    private static readonly Regex NamedPlaceholder = new(@"\{(\w+)\}",
        RegexOptions.Compiled);

    /// <summary>
    /// 템플릿의 플레이스홀더를 args로 치환하여 최종 URL 반환.
    /// </summary>
    /// <param name="urlTemplate">치환할 URL 템플릿 (예: "https://site.com/?q={0}")</param>
    /// <param name="args">순서대로 치환할 값들</param>
    public static string Expand(string urlTemplate, params string[] args)
    {
        if (string.IsNullOrEmpty(urlTemplate)) return urlTemplate;

        // Every argument is escaped with EscapeDataString before substitution, so "a b&c" goes in
        // as a%20b%26c.
        string[] encoded = args.Select(System.Uri.EscapeDataString).ToArray();

        // 인덱스 기반 치환 {0}, {1}, ...
        string result = IndexedPlaceholder.Replace(urlTemplate, m =>
        {
            // An index past the end of the arguments leaves the {n} text in place for the next
            // pass.
            if (int.TryParse(m.Groups[1].Value, out int idx) && idx < encoded.Length)
                return encoded[idx];
            return m.Value; // 매칭 실패 시 원본 유지
        });

        // 이름 기반 치환 {query} 등 — 첫 번째 인자 사용
        result = NamedPlaceholder.Replace(result, m =>
        {
            // \w also matches digits, so any {n} left by the first pass is replaced here with the
            // first argument too. With no arguments at all, placeholders stay literal.
            if (encoded.Length > 0) return encoded[0];
            return m.Value;
        });

        return result;
    }

    /// <summary>
    /// 사용자 입력 문자열을 공백으로 분리해 인자 배열로 치환.
    /// alias.Argument에서 호출 시 사용.
    /// </summary>
    public static string ExpandFromQuery(string urlTemplate, string query)
    {
        // Runs of spaces collapse: "  foo   bar " gives [foo, bar], so {0} becomes foo and {1}
        // becomes bar.
        var args = query.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return Expand(urlTemplate, args);
    }

    /// <summary>템플릿에 포함된 플레이스홀더 목록 반환</summary>
    public static IReadOnlyList<string> GetPlaceholders(string urlTemplate)
    {
        var list = new List<string>();
        // Uses the {word} pattern, so a numbered placeholder such as {0} is listed as "0".
        foreach (Match m in NamedPlaceholder.Matches(urlTemplate))
            list.Add(m.Groups[1].Value);
        return list;
    }
}
