/*
 * Turns a launcher query that starts with the "str" prefix into result items that show string
 * transformations of either the text typed after the subcommand or the current clipboard text.
 * GetItemsAsync reads the clipboard once on the UI dispatcher and splits the query on spaces. It
 * then dispatches on the first token and returns items; most of them carry Data ("copy", value).
 * ExecuteAsync later receives the chosen item and, for such a tuple, writes the value back to the
 * clipboard. The helpers are static string functions and source-generated regexes, which is why
 * the class is partial.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// str: — 문자열 조작 도구.
///
/// 사용법:
///   str escape HTML <텍스트>         → HTML 이스케이프
///   str escape URL <텍스트>          → URL 인코딩
///   str escape JSON <텍스트>         → JSON 이스케이프
///   str escape Regex <텍스트>        → 정규식 특수문자 이스케이프
///   str unescape HTML <텍스트>       → HTML 디코딩
///   str unescape URL <텍스트>        → URL 디코딩
///   str unescape JSON <텍스트>       → JSON 디코딩
///   str repeat <횟수> <구분> <텍스트> → 텍스트 반복
///   str pad <너비> [문자] [left|right|both]  → 패딩
///   str wrap <열수> <텍스트>         → 줄바꿈 (원하는 열 기준)
///   str sort [asc|desc]              → 줄 정렬 (아래 클립보드)
///   str unique                       → 중복 줄 제거
///   str lines                        → 줄 수 계산
///   str join <구분>                  → 줄 → 한 줄로 연결
///   str split <구분>                 → 한 줄 → 여러 줄 분리
///   str replace <찾기> <바꾸기> <텍스트>  → 단순 문자열 교체
///   str extract <패턴종류> <텍스트>   → 특정 패턴 추출 (url/email/num/ip)
///   텍스트 없이 입력하면 클립보드 내용 사용
/// </summary>
public partial class StrHandler : IActionHandler
{
    public string Prefix => "str";

    public PluginMetadata Metadata => new(
        Id:   "Str",
        Name: "Str",
        Description: "문자열 조작 도구 — HTML/URL/JSON 이스케이프·반복·패딩·줄 정렬·추출",
        Version: "1.0",
        Author: "AX");

    /// <summary>
    /// The cancellation token is never checked. All work runs synchronously, and the list is
    /// returned as an already-completed task.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var input = query.Trim();
        var items = new List<LauncherItem>();
        string? clipboard = null;
        try
        {
            // The WPF clipboard must be touched on the UI thread, hence Dispatcher.Invoke. Any
            // exception, such as a clipboard held by another process, is swallowed and leaves
            // clipboard null, which each subcommand later treats as "".
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (Clipboard.ContainsText()) clipboard = Clipboard.GetText();
            });
        }
        catch { }

        if (string.IsNullOrWhiteSpace(input))
        {
            items.Add(new LauncherItem("문자열 조작 도구",
                "str escape/unescape  /  str repeat  /  str pad  /  str sort  /  str extract  …",
                Symbol: "\uE8AB"));

            if (!string.IsNullOrWhiteSpace(clipboard))
            {
                // Long clipboard text is cut for display. For example, 100 characters show
                // characters 0–39 plus "…", while the subtitle still reports 100자.
                var preview = clipboard.Length > 40 ? clipboard[..40] + "…" : clipboard;
                items.Add(new LauncherItem($"클립보드: \"{preview}\"",
                    $"{clipboard.Length}자  · 아래 서브커맨드로 조작",
                    Symbol: "\uE8AB"));
                BuildQuickMenu(items, clipboard);
            }
            else
            {
                items.Add(new LauncherItem("클립보드가 비어 있습니다", "텍스트를 복사한 뒤 사용하세요",
                    Symbol: "\uE946"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Input is trimmed and not all whitespace, so parts has at least one element. Runs of
        // spaces collapse, so text rebuilt with string.Join(" ", …) has single spaces and no
        // leading or trailing spaces.
        var parts = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sub   = parts[0].ToLowerInvariant();

        // ── escape / unescape ───────────────────────────────────────────────────
        if (sub is "escape" or "esc" or "unescape" or "unesc")
        {
            var isEscape = sub is "escape" or "esc";
            // The token after the subcommand (for example HTML or URL) is skipped. Text starts at
            // the third token, and every format is listed at once.
            var src = parts.Length >= 3 ? string.Join(" ", parts[2..]) : (clipboard ?? "");

            if (string.IsNullOrEmpty(src))
            {
                items.Add(ErrorItem("처리할 텍스트가 없습니다"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            var dir = isEscape ? "이스케이프" : "이스케이프 해제";
            items.Add(new LauncherItem($"── {dir} ──", "",
                Symbol: "\uE8AB"));

            items.Add(CopyItem("HTML", isEscape ? HtmlEncode(src) : HtmlDecode(src)));
            items.Add(CopyItem("URL", isEscape ? Uri.EscapeDataString(src) : Uri.UnescapeDataString(src)));
            items.Add(CopyItem("JSON", isEscape ? JsonEscape(src) : JsonUnescape(src)));
            // Regex escaping has no inverse here, so it appears only in the escape direction.
            if (isEscape) items.Add(CopyItem("Regex", RegexEscape(src)));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── repeat ──────────────────────────────────────────────────────────────
        if (sub == "repeat")
        {
            var count = 3;
            var sep = "";
            var src = clipboard ?? "";
            // Count defaults to 3 and is clamped to 1..100. For example, "repeat 500" gives 100,
            // and a non-numeric count keeps 3.
            if (parts.Length >= 2 && int.TryParse(parts[1], out var n)) count = Math.Clamp(n, 1, 100);
            // The literal tokens \n and \t become a real newline and tab. Typed text needs a
            // separator token before it: "str repeat 2 - ab" yields "ab-ab".
            if (parts.Length >= 3) sep = parts[2] == "\\n" ? "\n" : parts[2] == "\\t" ? "\t" : parts[2];
            if (parts.Length >= 4) src = string.Join(" ", parts[3..]);
            if (string.IsNullOrEmpty(src))
            {
                items.Add(ErrorItem("반복할 텍스트가 없습니다"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            var repeated = string.Join(sep, Enumerable.Repeat(src, count));
            // The preview shows at most 60 characters plus "…", while Data holds the full string.
            items.Add(new LauncherItem(repeated.Length > 60 ? repeated[..60] + "…" : repeated,
                $"{count}회 반복  · Enter 복사", Symbol: "\uE8AB",
                Data: ("copy", repeated)));
            items.Add(CopyItem("결과", repeated));
            items.Add(CopyItem("결과 길이", $"{repeated.Length}자"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── pad ─────────────────────────────────────────────────────────────────
        if (sub == "pad")
        {
            // str pad <width> [char] [left|right|both]
            if (parts.Length < 2 || !int.TryParse(parts[1], out var width))
            {
                items.Add(ErrorItem("예: str pad 20  /  str pad 20 left  /  str pad 20 * right"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            // The direction is the third token unless that token is one character and a fourth
            // exists. For "str pad 20 * right", ch is '*' and dir is "right". For "str pad 20
            // left", ch is a space and dir is "left".
            var dir = parts.Length >= 3 ? parts[2].ToLowerInvariant() : "right";
            char ch = ' ';
            if (parts.Length >= 4 && parts[2].Length == 1) { ch = parts[2][0]; dir = parts[3].ToLowerInvariant(); }
            // A lone third token becomes the pad character only if it does not occur anywhere in
            // "left right both". For "str pad 20 x", ch is 'x' and dir stays "x", which falls to
            // right padding.
            if (parts.Length >= 3 && parts[2].Length == 1 && !"left right both".Contains(parts[2]))
                ch = parts[2][0];

            // Pad always works on the clipboard; no typed text is read.
            var src = clipboard ?? "";
            if (string.IsNullOrEmpty(src))
            {
                items.Add(ErrorItem("클립보드에 텍스트가 없습니다"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // A width at or below the text length returns the text unchanged, and a negative width
            // makes PadLeft/PadRight throw ArgumentOutOfRangeException. For "both", "abc" with
            // width 10 is left-padded to (3+10)/2=6 and then right-padded to 10, giving 3
            // characters on the left and 4 on the right.
            string padded = dir switch
            {
                "left" => src.PadLeft(width, ch),
                "both" => src.PadLeft((src.Length + width) / 2, ch).PadRight(width, ch),
                _      => src.PadRight(width, ch),
            };
            items.Add(new LauncherItem($"\"{padded}\"", $"{dir} 패딩 {width}자  · Enter 복사",
                Symbol: "\uE8AB",
                Data: ("copy", padded)));
            items.Add(CopyItem("결과", padded));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── wrap ────────────────────────────────────────────────────────────────
        if (sub == "wrap")
        {
            // str wrap <cols> <text>
            if (parts.Length < 2 || !int.TryParse(parts[1], out var cols))
            {
                items.Add(ErrorItem("예: str wrap 80"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            var src = parts.Length >= 3 ? string.Join(" ", parts[2..]) : (clipboard ?? "");
            if (string.IsNullOrEmpty(src))
            {
                items.Add(ErrorItem("줄바꿈할 텍스트가 없습니다"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            var result = WordWrap(src, cols);
            // Only the first five wrapped lines are previewed. The header's line count is taken
            // from the full result.
            var preview = result.Split('\n').Take(5);
            items.Add(new LauncherItem($"{cols}자 줄바꿈", $"{result.Split('\n').Length}줄  · Enter 복사",
                Symbol: "\uE8AB", Data: ("copy", result)));
            foreach (var line in preview)
                items.Add(new LauncherItem(line.Length > 60 ? line[..60] + "…" : line, "",
                    Symbol: "\uE8AB"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── sort ────────────────────────────────────────────────────────────────
        if (sub == "sort")
        {
            // "desc" or "d" sorts descending, and any other word sorts ascending. The direction
            // token is always consumed, so typed text starts at the third token.
            var dir = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "asc";
            var src = parts.Length >= 3 ? string.Join(" ", parts[2..]) : (clipboard ?? "");
            var desc = dir is "desc" or "d";
            if (string.IsNullOrEmpty(src))
            {
                items.Add(ErrorItem("정렬할 텍스트가 없습니다"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            // Lines are split on '\n' only, with blank lines dropped, so CRLF text keeps '\r' at
            // the line ends. OrderBy uses the default, culture-sensitive string comparer.
            var lines = src.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var sorted = desc
                ? lines.OrderByDescending(l => l).ToArray()
                : lines.OrderBy(l => l).ToArray();
            var result = string.Join("\n", sorted);
            items.Add(new LauncherItem($"{sorted.Length}줄 {(desc ? "내림차순" : "오름차순")} 정렬", "Enter 복사",
                Symbol: "\uE8AB", Data: ("copy", result)));
            foreach (var l in sorted.Take(6))
                items.Add(new LauncherItem(l.Length > 60 ? l[..60] : l, "",
                    Symbol: "\uE8AB"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── unique ──────────────────────────────────────────────────────────────
        if (sub is "unique" or "dedup")
        {
            var src = parts.Length >= 2 ? string.Join(" ", parts[1..]) : (clipboard ?? "");
            if (string.IsNullOrEmpty(src))
            {
                items.Add(ErrorItem("중복 제거할 텍스트가 없습니다"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            var lines = src.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Ordinal Distinct keeps each line's first occurrence in its original order. For
            // example, "a\nb\na" reports 3줄 → 2줄 (중복 1개 제거). Empty lines are removed before
            // counting.
            var unique = lines.Distinct(StringComparer.Ordinal).ToArray();
            var result = string.Join("\n", unique);
            items.Add(new LauncherItem($"{lines.Length}줄 → {unique.Length}줄 (중복 {lines.Length - unique.Length}개 제거)",
                "Enter 복사", Symbol: "\uE8AB", Data: ("copy", result)));
            foreach (var l in unique.Take(6))
                items.Add(new LauncherItem(l.Length > 60 ? l[..60] : l, "", Symbol: "\uE8AB"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── join ────────────────────────────────────────────────────────────────
        if (sub == "join")
        {
            // The token after "join" is the separator, defaulting to ",". The text always comes
            // from the clipboard, with empty lines dropped.
            var sep = parts.Length >= 2 ? parts[1] : ",";
            if (sep == "\\n") sep = "\n";
            else if (sep == "\\t") sep = "\t";
            var src = clipboard ?? "";
            if (string.IsNullOrEmpty(src))
            {
                items.Add(ErrorItem("연결할 텍스트가 없습니다"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            var lines = src.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var joined = string.Join(sep, lines);
            items.Add(new LauncherItem(joined.Length > 60 ? joined[..60] + "…" : joined,
                $"{lines.Length}줄 연결  · Enter 복사",
                Symbol: "\uE8AB", Data: ("copy", joined)));
            items.Add(CopyItem("결과", joined));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── split ───────────────────────────────────────────────────────────────
        if (sub == "split")
        {
            var sep = parts.Length >= 2 ? parts[1] : ",";
            if (sep == "\\n") sep = "\n";
            else if (sep == "\\t") sep = "\t";
            var src = parts.Length >= 3 ? string.Join(" ", parts[2..]) : (clipboard ?? "");
            if (string.IsNullOrEmpty(src))
            {
                items.Add(ErrorItem("분리할 텍스트가 없습니다"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            // StringSplitOptions.None keeps empty pieces, so "a,,b" split on "," gives three
            // items, one of them empty.
            var split = src.Split(sep, StringSplitOptions.None);
            var result = string.Join("\n", split);
            items.Add(new LauncherItem($"'{sep}'로 분리 → {split.Length}개",
                "Enter 복사", Symbol: "\uE8AB", Data: ("copy", result)));
            foreach (var s in split.Take(8))
                items.Add(new LauncherItem(s.Length > 60 ? s[..60] : s, "", Symbol: "\uE8AB"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── replace ─────────────────────────────────────────────────────────────
        if (sub == "replace")
        {
            // Both the search and replacement strings are single space-free tokens, and both are
            // required. Text to process may follow them.
            if (parts.Length < 3)
            {
                items.Add(ErrorItem("예: str replace 찾을텍스트 바꿀텍스트"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            var find = parts[1];
            var repl = parts[2];
            var src = parts.Length >= 4 ? string.Join(" ", parts[3..]) : (clipboard ?? "");
            if (string.IsNullOrEmpty(src))
            {
                items.Add(ErrorItem("처리할 텍스트가 없습니다"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            var result = ReplaceCount(src, find, repl, out var count);
            items.Add(new LauncherItem($"'{find}' → '{repl}'  ({count}개 교체)",
                "Enter 복사", Symbol: "\uE8AB", Data: ("copy", result)));
            items.Add(CopyItem("결과", result));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── extract ─────────────────────────────────────────────────────────────
        if (sub == "extract")
        {
            // The kind defaults to "url". An unknown kind yields an empty list and so reports "no
            // pattern". Numbers keep duplicates in order, while the other kinds are deduplicated
            // with case-sensitive Distinct.
            var pattern = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "url";
            var src = parts.Length >= 3 ? string.Join(" ", parts[2..]) : (clipboard ?? "");
            if (string.IsNullOrEmpty(src))
            {
                items.Add(ErrorItem("추출할 텍스트가 없습니다"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            var matches = pattern switch
            {
                "url"     => UrlRegex().Matches(src).Select(m => m.Value).Distinct().ToList(),
                "email"   => EmailRegex().Matches(src).Select(m => m.Value).Distinct().ToList(),
                "num" or "number" or "숫자" => NumberRegex().Matches(src).Select(m => m.Value).ToList(),
                "ip"      => IpRegex().Matches(src).Select(m => m.Value).Distinct().ToList(),
                _         => new List<string>(),
            };

            if (matches.Count == 0)
            {
                items.Add(new LauncherItem($"'{pattern}' 패턴 없음",
                    src.Length > 40 ? src[..40] : src, Symbol: "\uE8AB"));
            }
            else
            {
                // The header copies every match joined by newlines. Only the first ten matches are
                // listed, and each can be copied on its own.
                items.Add(new LauncherItem($"{pattern} {matches.Count}개 추출",
                    "Enter로 전체 복사",
                    Symbol: "\uE8AB",
                    Data: ("copy", string.Join("\n", matches))));
                foreach (var m in matches.Take(10))
                    items.Add(new LauncherItem(m, "", Symbol: "\uE8AB",
                        Data: ("copy", m)));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── lines / count ───────────────────────────────────────────────────────
        if (sub is "lines" or "info" or "count")
        {
            // Statistics always use the clipboard, and any words after the subcommand are ignored.
            var src = clipboard ?? "";
            if (string.IsNullOrEmpty(src))
            {
                items.Add(ErrorItem("분석할 텍스트가 없습니다"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            // Line count is the number of '\n' plus one, so "a\nb\n" counts 3 lines, one of them
            // blank.
            var lines = src.Split('\n');
            var words = src.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            items.Add(new LauncherItem($"{lines.Length}줄  ·  {words.Length}단어  ·  {src.Length}자",
                "텍스트 분석", Symbol: "\uE8AB"));
            items.Add(CopyItem("전체 줄 수", lines.Length.ToString()));
            items.Add(CopyItem("빈 줄 수", lines.Count(l => string.IsNullOrWhiteSpace(l)).ToString()));
            items.Add(CopyItem("단어 수", words.Length.ToString()));
            items.Add(CopyItem("전체 문자 수", src.Length.ToString()));
            items.Add(CopyItem("공백 제외 문자", src.Count(c => !char.IsWhiteSpace(c)).ToString()));
            // The byte count follows UTF-8 rules. For example, each Hangul syllable counts 3 bytes
            // while ASCII counts 1.
            items.Add(CopyItem("바이트 (UTF-8)", System.Text.Encoding.UTF8.GetByteCount(src).ToString()));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        items.Add(new LauncherItem($"알 수 없는 서브커맨드: '{sub}'",
            "escape · unescape · repeat · pad · wrap · sort · unique · join · split · replace · extract · lines",
            Symbol: "\uE783"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// Only items whose Data is a ("copy", string) tuple do anything. Help, preview and error items
    /// fall through and complete at once.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is ("copy", string text))
        {
            try
            {
                // The clipboard write also runs on the UI thread. Any failure is caught and
                // reported as a notification instead of escaping.
                System.Windows.Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text));
                NotificationService.Notify("Str", "클립보드에 복사했습니다.");
            }
            catch { NotificationService.Notify("Str", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }

    // ── 헬퍼 ──────────────────────────────────────────────────────────────────

    private static void BuildQuickMenu(List<LauncherItem> items, string src)
    {
        // Shown only for an empty query with non-blank clipboard text, as one-step shortcuts for
        // three common escapes.
        items.Add(CopyItem("HTML 이스케이프", HtmlEncode(src)));
        items.Add(CopyItem("URL 인코딩", Uri.EscapeDataString(src)));
        items.Add(CopyItem("JSON 이스케이프", JsonEscape(src)));
    }

    /// <summary>
    /// "&amp;" is replaced first so that the entities added afterwards are not encoded again. For
    /// example, "&lt;a&amp;b&gt;" becomes "&amp;lt;a&amp;amp;b&amp;gt;".
    /// </summary>
    private static string HtmlEncode(string s)
        => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
            .Replace("\"", "&quot;").Replace("'", "&#39;");

    /// <summary>
    /// HttpUtility decodes named and numeric entities, so it reverses HtmlEncode output including
    /// "&amp;#39;".
    /// </summary>
    private static string HtmlDecode(string s)
        => System.Web.HttpUtility.HtmlDecode(s);

    private static string JsonEscape(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s)
        {
            switch (c)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n");  break;
                case '\r': sb.Append("\\r");  break;
                case '\t': sb.Append("\\t");  break;
                default:
                    if (c < 0x20) sb.Append($"\\u{(int)c:X4}");
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    private static string JsonUnescape(string s)
        => s.Replace("\\\"", "\"").Replace("\\\\", "\\")
            .Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t");

    /// <summary>
    /// Regex.Escape escapes regex metacharacters and whitespace so the text matches literally.
    /// </summary>
    private static string RegexEscape(string s)
        => Regex.Escape(s);

    /// <summary>
    /// Wrapping is greedy and splits only on spaces. Existing newlines stay inside a word and count
    /// toward its length, and a word longer than cols is never broken. For "aa bb cc" with cols 5:
    /// "aa bb" fills exactly 5, then "cc" starts a new line. The lineLen &gt; 0 check prevents a
    /// newline before the first word.
    /// </summary>
    private static string WordWrap(string text, int cols)
    {
        var words = text.Split(' ');
        var sb = new StringBuilder();
        var lineLen = 0;
        foreach (var word in words)
        {
            if (lineLen + word.Length + 1 > cols && lineLen > 0)
            {
                sb.Append('\n');
                lineLen = 0;
            }
            else if (lineLen > 0)
            {
                sb.Append(' ');
                lineLen++;
            }
            sb.Append(word);
            lineLen += word.Length;
        }
        return sb.ToString();
    }

    /// <summary>
    /// The scan is ordinal and non-overlapping from left to right. For example, "aaa" with "aa"
    /// replaced by "X" gives "Xa" and count 1. The search string must be non-empty for the index to
    /// advance, which a query token always is.
    /// </summary>
    private static string ReplaceCount(string src, string from, string to, out int count)
    {
        count = 0;
        var sb = new StringBuilder();
        var i = 0;
        while (true)
        {
            var idx = src.IndexOf(from, i, StringComparison.Ordinal);
            if (idx < 0) { sb.Append(src[i..]); break; }
            sb.Append(src[i..idx]);
            sb.Append(to);
            count++;
            i = idx + from.Length;
        }
        return sb.ToString();
    }

    /// <summary>
    /// The value is both the subtitle and the text copied when the item is executed.
    /// </summary>
    private static LauncherItem CopyItem(string label, string value)
        => new(label, value, Symbol: "\uE8AB", Data: ("copy", value));

    /// <summary>
    /// Error items carry no Data, so ExecuteAsync ignores them.
    /// </summary>
    private static LauncherItem ErrorItem(string msg)
        => new(msg, "올바른 입력 형식을 확인하세요", Symbol: "\uE783");

    // ── 정규식 ────────────────────────────────────────────────────────────────
    [GeneratedRegex(@"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}")]
    private static partial Regex EmailRegex();

    /// <summary>
    /// A URL match runs to the first whitespace, quote or angle bracket, so trailing punctuation
    /// such as a period is included.
    /// </summary>
    [GeneratedRegex(@"https?://[^\s""'<>]+")]
    private static partial Regex UrlRegex();

    /// <summary>
    /// Matches an optional minus and digits, plus an optional fraction. "3.14" stays whole, while
    /// "1,000" yields "1" and "000".
    /// </summary>
    [GeneratedRegex(@"-?\d+(\.\d+)?")]
    private static partial Regex NumberRegex();

    [GeneratedRegex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b")]
    private static partial Regex IpRegex();
}
