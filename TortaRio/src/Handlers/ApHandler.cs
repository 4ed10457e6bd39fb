/*
 * Applies a named text transformation to the current clipboard text and offers the result as a row
 * whose Enter writes it back to the clipboard. GetItemsAsync reads the clipboard through the UI
 * dispatcher and handles the replace form itself. It lists the Commands table for an empty query;
 * otherwise it runs Transform as a live preview or falls back to partial command matching. Rows
 * carry either ("result", text), which is copied as computed, or ("cmd", name), which ExecuteAsync
 * re-runs against whatever the clipboard holds at that moment. Transform reports bad JSON or
 * Base64 with FormatException and returns null for an unknown name.
 */
using System.Text;
using System.Windows;
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// Advanced Paste 핸들러. "ap " 프리픽스.
///
/// 클립보드 텍스트를 변환(대문자·소문자·정렬·중복제거·줄번호·JSON포맷) 후 클립보드에 복사.
///
/// 사용법:
///   ap                   → 지원 변환 목록
///   ap upper             → 대문자 변환
///   ap lower             → 소문자 변환
///   ap sort              → 줄 알파벳 정렬
///   ap unique            → 중복 줄 제거
///   ap number            → 줄 번호 추가 (1. 2. 3...)
///   ap reverse           → 줄 순서 뒤집기
///   ap count             → 글자·단어·줄 수 표시
///   ap blank             → 빈 줄 제거
///   ap json              → JSON 들여쓰기 포맷
///   ap single            → 줄바꿈 → 공백 변환
/// </summary>
public class ApHandler : IActionHandler
{
    public string Prefix => "ap";

    public PluginMetadata Metadata => new(
        Id:   "텍스트 변환",
        Name: "텍스트 변환",
        Description: "클립보드 텍스트 즉시 변환 (Advanced Paste)",
        Version: "1.0",
        Author: "AX");

    /// <summary>
    /// This table feeds the empty-query list, partial matching and the preview label. Every cmd
    /// listed has a case in Transform; replace is handled separately and is not listed here.
    /// </summary>
    private static readonly (string cmd, string label, string desc)[] Commands =
    [
        ("upper",   "대문자 변환",       "전체 텍스트를 대문자로"),
        ("lower",   "소문자 변환",       "전체 텍스트를 소문자로"),
        ("trim",    "공백 정리",         "각 줄 앞뒤 공백 제거"),
        ("sort",    "줄 정렬",           "알파벳/가나다 순 줄 정렬"),
        ("rsort",   "줄 역순 정렬",      "역순 줄 정렬"),
        ("unique",  "중복 제거",         "동일 줄 제거 (순서 유지)"),
        ("number",  "줄 번호 추가",      "각 줄 앞에 1. 2. 3. 번호"),
        ("reverse", "줄 순서 뒤집기",   "마지막 줄 → 첫 줄"),
        ("count",   "텍스트 통계",       "글자·단어·줄 수 표시"),
        ("blank",   "빈 줄 제거",        "빈 줄 삭제"),
        ("json",    "JSON 정리",         "JSON 들여쓰기 포맷팅"),
        ("single",  "한 줄로 합치기",   "줄바꿈 → 공백으로 연결"),
        ("slug",    "URL 슬러그",        "소문자 + 하이픈 (공백/특수문자 변환)"),
        ("base64",  "Base64 인코딩",     "텍스트 → Base64"),
        ("decode64","Base64 디코딩",     "Base64 → 텍스트"),
    ];

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // The query is lowercased so commands match case-insensitively; the replace branch goes
        // back to the original query to keep the case of its arguments.
        var q     = query.Trim().ToLowerInvariant();
        var items = new List<LauncherItem>();

        // 클립보드 읽기 (Dispatcher 경유)
        string clip;
        try
        {
            // Clipboard access runs on the UI thread through the dispatcher, and any failure is
            // treated like an empty clipboard.
            clip = Application.Current.Dispatcher.Invoke(() => Clipboard.GetText() ?? "");
        }
        catch
        {
            clip = "";
        }

        // An empty clipboard stops every command, including replace.
        if (string.IsNullOrEmpty(clip))
        {
            items.Add(new LauncherItem("클립보드가 비어 있습니다", "변환할 텍스트를 먼저 복사하세요", null, null, null, "\uE77F"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // For example, a 100-character clip becomes its first 77 characters plus "…". Newlines
        // become spaces, but carriage returns are kept.
        var preview = clip.Length > 80 ? clip[..77].Replace("\n", " ") + "…" : clip.Replace("\n", " ");
        // This counts the pieces split on '\n', so text ending in a newline counts one extra line.
        var lines = clip.Split('\n').Length;

        // replace 명령: ap replace {찾을 문자열} {바꿀 문자열}
        if (q.StartsWith("replace "))
        {
            // The code skips the 8 characters of "replace " in the trimmed original query. The
            // split keeps at most two parts, so "replace foo bar baz" finds "foo" and inserts "bar
            // baz", matching without regard to case.
            var parts = query.Trim()[8..].Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                var find    = parts[0];
                var replace = parts[1];
                var result  = clip.Replace(find, replace, StringComparison.OrdinalIgnoreCase);
                items.Add(new LauncherItem(
                    $"치환: '{find}' → '{replace}'",
                    "Enter: 클립보드 갱신",
                    null, ("result", result), null, "\uE77F"));
            }
            else
            {
                items.Add(new LauncherItem("사용법: ap replace {찾을값} {바꿀값}", "예: ap replace hello world", null, null, null, "\uE946"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 빈 쿼리 → 명령 목록 표시
        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem(
                "클립보드: " + preview,
                $"{clip.Length}자 · {lines}줄 · 아래 변환 명령 선택",
                null, null, null, "\uE77F"));

            foreach (var (cmd, label, desc) in Commands)
                items.Add(new LauncherItem("ap " + cmd + "  —  " + label, desc, null, ("cmd", cmd), null, "\uE8AC"));

            items.Add(new LauncherItem("ap replace {A} {B}  —  텍스트 치환", "A를 B로 전체 치환", null, null, null, "\uE8AC"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 변환 실행 (즉시 미리보기)
        string? transformed;
        try
        {
            // Only FormatException, raised by the json and decode64 paths, becomes an error row;
            // any other exception propagates to the caller.
            transformed = Transform(clip, q);
        }
        catch (FormatException ex)
        {
            items.Add(new LauncherItem(ex.Message, "클립보드는 변경되지 않습니다", null, null, null, "\uE7BA"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }
        if (transformed is not null)
        {
            var resultPreview = transformed.Length > 120 ? transformed[..117].Replace("\n", " ") + "…" : transformed.Replace("\n", " ");
            // When nothing matches, FirstOrDefault on this tuple array yields a default tuple with
            // a null label, which falls back to the typed command.
            var label    = Commands.FirstOrDefault(c => c.cmd == q).label ?? q;
            items.Add(new LauncherItem(label + " 결과", resultPreview + "  · Enter: 클립보드 갱신",
                null, ("result", transformed), null, "\uE77F"));
        }
        else
        {
            // 부분 매칭
            var matches = Commands.Where(c => c.cmd.Contains(q) || c.label.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count > 0)
            {
                foreach (var (cmd, label, desc) in matches)
                    items.Add(new LauncherItem("ap " + cmd + "  —  " + label, desc, null, ("cmd", cmd), null, "\uE8AC"));
            }
            else
            {
                items.Add(new LauncherItem("'" + q + "' 알 수 없는 변환 명령",
                    "ap upper/lower/trim/sort/unique/number/reverse/json ...", null, null, null, "\uE7BA"));
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // 즉시 결과 복사
        if (item.Data is ("result", string result))
        {
            try
            {
                // This copies the text computed when the row was built, even if the clipboard has
                // changed since.
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(result));
                NotificationService.Notify("ap", "변환 결과가 클립보드에 복사되었습니다.");
            }
            catch (Exception ex)
            {
                NotificationService.Notify("ap", $"복사 실패: {ex.Message}");
            }
            return Task.CompletedTask;
        }

        // 명령 선택 시 변환 후 클립보드 복사
        if (item.Data is ("cmd", string cmd))
        {
            try
            {
                // The clipboard is read again at this point and transformed. An unknown name
                // yields null and nothing is copied; errors, including FormatException, arrive as
                // a notification.
                var clip = Application.Current.Dispatcher.Invoke(() => Clipboard.GetText()) ?? "";
                var transformed = Transform(clip, cmd);
                if (transformed is not null)
                {
                    Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(transformed));
                    NotificationService.Notify("ap", "변환 결과가 클립보드에 복사되었습니다.");
                }
            }
            catch (Exception ex)
            {
                NotificationService.Notify("ap", $"변환 실패: {ex.Message}");
            }
        }

        return Task.CompletedTask;
    }

    // ── 변환 엔진 ────────────────────────────────────────────────
    private static string? Transform(string text, string cmd)
    {
        // Line commands split on '\n' and drop a trailing '\r', so CRLF text comes back joined
        // with '\n'. The upper, lower, json, slug and base64 commands work on the raw text.
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        // unique keeps first occurrences using an ordinal, case-sensitive comparison. sort and
        // rsort ignore case, number starts at 1, and single drops blank lines and trims before
        // joining with spaces. count returns the statistics text itself, which is what Enter
        // copies.
        return cmd switch
        {
            "upper"   => text.ToUpperInvariant(),
            "lower"   => text.ToLowerInvariant(),
            "trim"    => string.Join("\n", lines.Select(l => l.Trim())),
            "sort"    => string.Join("\n", lines.OrderBy(l => l, StringComparer.OrdinalIgnoreCase)),
            "rsort"   => string.Join("\n", lines.OrderByDescending(l => l, StringComparer.OrdinalIgnoreCase)),
            "unique"  => string.Join("\n", lines.Distinct()),
            "number"  => string.Join("\n", lines.Select((l, i) => $"{i + 1}. {l}")),
            "reverse" => string.Join("\n", Enumerable.Reverse(lines)),
            "blank"   => string.Join("\n", lines.Where(l => !string.IsNullOrWhiteSpace(l))),
            "single"  => string.Join(" ", lines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim())),
            "count"   => $"글자: {text.Length}  ·  단어: {CountWords(text)}  ·  줄: {lines.Length}  ·  바이트: {Encoding.UTF8.GetByteCount(text)}",
            "json"    => TryFormatJson(text),
            "slug"    => ToSlug(text),
            "base64"  => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)),
            "decode64"=> TryDecodeBase64(text),
            _ => null,
        };
    }

    /// <summary>
    /// Counts maximal runs of word characters or Hangul syllables, so "don't stop" counts three.
    /// </summary>
    private static int CountWords(string text) =>
        System.Text.RegularExpressions.Regex.Matches(text, @"[\w가-힣]+").Count;

    private static string TryFormatJson(string text)
    {
        try
        {
            // Any parse failure becomes a FormatException with a fixed message, which
            // GetItemsAsync shows as the row title. On success the document is rewritten with
            // indentation into memory.
            using var doc = System.Text.Json.JsonDocument.Parse(text);
            using var ms = new System.IO.MemoryStream();
            using var writer = new System.Text.Json.Utf8JsonWriter(ms, new System.Text.Json.JsonWriterOptions { Indented = true });
            doc.WriteTo(writer);
            // The flush is needed before ms.ToArray; without it, bytes still held by the writer
            // would be missing.
            writer.Flush();
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch
        {
            throw new FormatException("유효하지 않은 JSON입니다.");
        }
    }

    private static string ToSlug(string text)
    {
        // 한글·영문·숫자 유지, 공백·특수문자 → 하이픈
        var s = text.ToLowerInvariant().Trim();
        // Lowercasing first keeps uppercase letters from being stripped by this filter. For
        // example, "Hello, World! 2024" becomes "hello world 2024" here and "hello-world-2024"
        // after the next step.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"[^a-z0-9가-힣\s-]", "");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"[\s]+", "-");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"-{2,}", "-");
        // This removes hyphens left at either end, so "-a-" becomes "a".
        return s.Trim('-');
    }

    private static string TryDecodeBase64(string text)
    {
        try
        {
            // Surrounding whitespace is trimmed before decoding. Invalid Base64 becomes a
            // FormatException, while bytes that are not valid UTF-8 decode to replacement
            // characters instead of failing.
            var bytes = Convert.FromBase64String(text.Trim());
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            throw new FormatException("유효하지 않은 Base64입니다.");
        }
    }
}
