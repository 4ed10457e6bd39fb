/*
 * Turns typed or clipboard text into launcher items, each showing the text run through one
 * conversion from the Cases table, and copies a chosen result back to the clipboard. GetItemsAsync
 * reads the clipboard on the UI dispatcher, then branches: an empty query previews every
 * conversion of the clipboard text, a known key lists that result first and then the other
 * distinct results, and an unknown key lists the valid keys. Each copyable item carries a ("copy",
 * text) tuple as its Data, which ExecuteAsync matches. Most converters share Tokenize, and every
 * call goes through TrySafeConvert.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 텍스트 케이스 변환 핸들러.
/// "text camel hello world" → helloWorld
/// "text snake hello world" → hello_world
/// 입력 없으면 클립보드 사용.
///
/// 지원 케이스:
/// - camel: helloWorld (단어 시작 소문자, 이후 단어 대문자)
/// - pascal: HelloWorld (모두 단어 시작 대문자)
/// - snake: hello_world (모두 소문자, _ 구분)
/// - const / screaming: HELLO_WORLD (대문자, _ 구분)
/// - kebab: hello-world (소문자, - 구분)
/// - slug: hello-world (URL 안전, 특수문자 제거)
/// - upper: HELLO WORLD
/// - lower: hello world
/// - title: Hello World
/// - trim: 양쪽 공백 제거
/// </summary>
public partial class TextCaseHandler : IActionHandler
{
    public string Prefix => "text";

    public PluginMetadata Metadata => new(
        Id:   "Text",
        Name: "Text",
        Description: "텍스트 케이스 변환 — camelCase · snake_case · PascalCase · slug 등",
        Version: "1.0",
        Author: "AX");

    /// <summary>
    /// Name becomes the item subtitle, and Key is compared against the first word of the query.
    /// </summary>
    private record CaseItem(string Name, string Key, System.Func<string, string> Convert);

    /// <summary>
    /// The order of this array is the order of the items in every list; a lookup by key takes the
    /// first match.
    /// </summary>
    private static readonly CaseItem[] Cases =
    {
        new("camelCase",          "camel",   s => ToCamel(s)),
        new("PascalCase",         "pascal",  s => ToPascal(s)),
        new("snake_case",         "snake",   s => ToSnake(s)),
        new("SCREAMING_SNAKE_CASE","const",  s => ToConst(s)),
        new("kebab-case",         "kebab",   s => ToKebab(s)),
        new("URL slug",           "slug",    s => ToSlug(s)),
        new("dot.case",           "dot",     s => ToDot(s)),
        new("UPPER CASE",         "upper",   s => s.ToUpperInvariant()),
        new("lower case",         "lower",   s => s.ToLowerInvariant()),
        new("Title Case",         "title",   s => ToTitle(s)),
        new("Sentence case",      "sentence",s => ToSentence(s)),
        new("뒤집기 (reverse)",    "reverse", s => new string(s.Reverse().ToArray())),
        new("공백 정리 (trim)",   "trim",    s => s.Trim()),
    };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Trimming sends an all-space query to the empty-query branch.
        var q = query.Trim();
        var items = new List<LauncherItem>();

        // 클립보드 텍스트 (입력 우선, 없으면 클립보드)
        string? clipboard = null;
        // The WPF clipboard is reached through the UI dispatcher, and any exception leaves
        // clipboard null, which is treated the same as an empty clipboard.
        try
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (System.Windows.Clipboard.ContainsText())
                    clipboard = System.Windows.Clipboard.GetText().Trim();
            });
        }
        catch { }

        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem("텍스트 케이스 변환기",
                "클립보드 텍스트를 다양한 케이스로 변환  ·  text camel / snake / pascal / kebab…", null, null, null, "\uE8AB"));

            if (string.IsNullOrWhiteSpace(clipboard))
            {
                items.Add(new LauncherItem("클립보드가 비어 있습니다", "텍스트를 복사한 뒤 사용하세요", null, null, null, "\uE946"));
                foreach (var c in Cases)
                    items.Add(new LauncherItem($"text {c.Key}", c.Name, null, null, null, "\uE8AB"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // 클립보드 텍스트를 모든 케이스로 미리보기
            var preview = clipboard.Length > 30 ? clipboard[..30] + "…" : clipboard;
            // The title shows at most 30 characters plus an ellipsis, while the subtitle gives the
            // full length; a 45-character text shows its first 30 and "45자".
            items.Add(new LauncherItem($"입력: \"{preview}\"", $"{clipboard.Length}자  · 아래에서 선택", null, null, null, "\uE8AB"));
            foreach (var c in Cases)
            {
                // Here the item title is the converted text itself, so each row is a ready-to-copy
                // result.
                var result = TrySafeConvert(c.Convert, clipboard);
                items.Add(new LauncherItem(result, c.Name,
                    null, ("copy", result), null, "\uE8AB"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 입력 파싱: "text camel hello world"
        var partsRaw = q.Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries);
        // Splitting into at most two parts keeps the rest of the query whole; "snake Hello World"
        // gives sub "snake" and the text "Hello World".
        var sub = partsRaw[0].ToLowerInvariant();
        // With no text after the key, the clipboard text is used, and it may be null.
        var text = partsRaw.Length > 1 ? partsRaw[1] : clipboard;

        if (string.IsNullOrWhiteSpace(text))
        {
            items.Add(new LauncherItem("텍스트가 없습니다",
                "클립보드에 텍스트를 복사하거나 text camel <직접입력> 형식으로 사용하세요", null, null, null, "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        var match = Cases.FirstOrDefault(c => c.Key.Equals(sub, System.StringComparison.OrdinalIgnoreCase));
        if (match != null)
        {
            var result = TrySafeConvert(match.Convert, text);
            // Typed text is shown in full, while clipboard text is cut to 30 characters, the same
            // as the preview above.
            var input = partsRaw.Length > 1 ? $"입력: \"{text}\"" : $"클립보드: \"{(text.Length > 30 ? text[..30] + "…" : text)}\"";
            items.Add(new LauncherItem(result,
                $"{match.Name}  · Enter 복사", null, ("copy", result), null, "\uE8AB"));
            items.Add(new LauncherItem(input, "원본", null, ("copy", text), null, "\uE8AB"));

            // 다른 케이스도 제안
            items.Add(new LauncherItem("── 다른 케이스 ──", "", null, null, null, "\uE8AB"));
            // The chosen key is excluded here, and results equal to the chosen one are skipped;
            // choosing lower for "hello world" leaves out trim, which also yields "hello world".
            foreach (var c in Cases.Where(c => c.Key != sub))
            {
                var r = TrySafeConvert(c.Convert, text);
                if (r != result)
                    items.Add(new LauncherItem(r, c.Name, null, ("copy", r), null, "\uE8AB"));
            }
        }
        else
        {
            // For an unknown key, the preview below converts the clipboard text rather than any
            // typed text.
            items.Add(new LauncherItem($"알 수 없는 케이스: '{sub}'",
                "camel · pascal · snake · const · kebab · slug · dot · upper · lower · title · sentence · reverse · trim",
                null, null, null, "\uE783"));
            // 모든 케이스로 미리보기
            if (!string.IsNullOrWhiteSpace(clipboard))
            {
                foreach (var c in Cases)
                {
                    var r = TrySafeConvert(c.Convert, clipboard);
                    items.Add(new LauncherItem(r, c.Name, null, ("copy", r), null, "\uE8AB"));
                }
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items whose Data is a tuple of "copy" and a string act on Enter; headers and
        // messages carry null Data and do nothing.
        if (item.Data is ("copy", string text))
        {
            try
            {
                // Setting the clipboard also goes through the dispatcher; any failure shows the
                // retry notification instead of the success one.
                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
                NotificationService.Notify("Text", "클립보드에 복사했습니다.");
            }
            catch
            {
                NotificationService.Notify("Text", "클립보드에 복사하지 못했습니다. 다시 시도하세요.");
            }
        }
        return Task.CompletedTask;
    }

    // ─── 케이스 변환 함수들 ───────────────────────────────────

    private static string TrySafeConvert(System.Func<string, string> fn, string input)
    {
        // If any converter throws, the input comes back unchanged, so one failing conversion never
        // stops the list from being built.
        try { return fn(input); } catch { return input; }
    }

    /// <summary>단어 분리 — 공백, _, -, ., CamelCase 경계에서 토큰화</summary>
    private static string[] Tokenize(string s)
    {
        // CamelCase: "helloWorld" → "hello World"
        var camelSplit = CamelBoundaryRegex().Replace(s, "$1 $2");
        // 특수문자 → 공백
        var normalized = SeparatorRegex().Replace(camelSplit, " ");
        // Example: "helloWorld-foo_bar" becomes "hello World-foo_bar", then "hello World foo bar",
        // giving four tokens. The boundary regex needs an ASCII lowercase letter directly before
        // an uppercase one, so "HTTPServer" stays a single token.
        return normalized.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
    }

    private static string ToCamel(string s)
    {
        var words = Tokenize(s);
        // With no tokens, the input is returned as is, so "---" stays "---"; ToPascal has no such
        // guard and returns an empty string.
        if (words.Length == 0) return s;
        // The first word is lowercased whole, and each later word gets one capital followed by
        // lowercase, so "get HTTPServer" becomes "getHttpserver".
        var sb = new StringBuilder(words[0].ToLowerInvariant());
        for (int i = 1; i < words.Length; i++)
            sb.Append(char.ToUpperInvariant(words[i][0]) + words[i][1..].ToLowerInvariant());
        return sb.ToString();
    }

    private static string ToPascal(string s)
    {
        var words = Tokenize(s);
        var sb = new StringBuilder();
        foreach (var w in words)
            sb.Append(char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant());
        return sb.ToString();
    }

    /// <summary>
    /// "Hello World" becomes "hello_world"; the const, kebab and dot variants differ only in their
    /// joiner and letter case.
    /// </summary>
    private static string ToSnake(string s)
        => string.Join("_", Tokenize(s).Select(w => w.ToLowerInvariant()));

    private static string ToConst(string s)
        => string.Join("_", Tokenize(s).Select(w => w.ToUpperInvariant()));

    private static string ToKebab(string s)
        => string.Join("-", Tokenize(s).Select(w => w.ToLowerInvariant()));

    private static string ToSlug(string s)
    {
        // URL 안전: 영숫자 + 하이픈만. NFD 정규화로 악센트 제거 (é → e).
        var normalized = s.Normalize(System.Text.NormalizationForm.FormD);
        var ascii = new StringBuilder();
        foreach (var c in normalized)
            if (c < 128) ascii.Append(c);
        var slugCore = SeparatorRegex().Replace(ascii.ToString().ToLowerInvariant(), "-");
        // 영숫자 + 하이픈만 남김
        slugCore = NonSlugRegex().Replace(slugCore, "");
        slugCore = MultipleDashRegex().Replace(slugCore, "-");
        // Trimming drops the hyphens left at either end by leading or trailing separators.
        return slugCore.Trim('-');
    }

    private static string ToDot(string s)
        => string.Join(".", Tokenize(s).Select(w => w.ToLowerInvariant()));

    private static string ToTitle(string s)
    {
        // Title splits only on single spaces, without Tokenize, so underscores stay and double
        // spaces survive: "hELLO  wORLD" becomes "Hello  World".
        var words = s.Split(' ');
        return string.Join(" ", words.Select(w =>
            w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));
    }

    private static string ToSentence(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // Everything is lowercased and only the first char is uppercased, so text that starts with
        // a space gets no capital letter.
        var lower = s.ToLowerInvariant();
        return char.ToUpperInvariant(lower[0]) + lower[1..];
    }

    // 소스 생성 regex
    [GeneratedRegex(@"([a-z])([A-Z])")]
    private static partial Regex CamelBoundaryRegex();
    /// <summary>
    /// Runs of whitespace, hyphen, underscore, dot, slash and backslash are each collapsed into one
    /// match.
    /// </summary>
    [GeneratedRegex(@"[\s\-_./\\]+")]
    private static partial Regex SeparatorRegex();
    /// <summary>
    /// This regex runs on already-lowercased text, so uppercase letters need not be listed.
    /// </summary>
    [GeneratedRegex(@"[^a-z0-9\-]")]
    private static partial Regex NonSlugRegex();
    [GeneratedRegex(@"-{2,}")]
    private static partial Regex MultipleDashRegex();
}
