/*
 * Handles the "yaml" launcher prefix. It reads the clipboard text and parses it with a small
 * indentation-based parser into nested dictionaries, lists and scalars. It then turns the result
 * into launcher items for validation, top-level keys, path lookup, statistics or dotted
 * flattening. GetItemsAsync reads the clipboard once per query, parses it once through ParseYaml
 * and ParseBlock, and passes the tree to CountKeys, GetByPath, Flatten and FormatValue depending
 * on the subcommand. Copyable items carry ("copy", text) as their data, and ExecuteAsync writes
 * that text to the clipboard. QuickStat and the line-based stats rows count raw text with
 * KeyLineRegex and GetMaxDepth, so they can differ from the parsed key count.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// [9.0] YAML 파서·분석기
///
/// 트리거:
///   yaml             → 클립보드 YAML 미리보기
///   yaml validate    → 클립보드 YAML 유효성 검사 (Enter 복사)
///   yaml keys        → 최상위 키 목록
///   yaml get key     → 특정 키 값 조회 (예: yaml get server.port)
///   yaml stats       → 줄·키·깊이 통계
///   yaml flat        → 중첩 구조 평탄화 (내보내기 Enter)
/// </summary>
public partial class YamlHandler : IActionHandler
{
    /// <summary>
    /// GetItemsAsync treats the query as the text after this prefix, and its first word is the
    /// subcommand.
    /// </summary>
    public string Prefix => "yaml";

    public PluginMetadata Metadata => new("YAML",
        "YAML 파서·검증 — 키 조회 · 구조 분석 · 평탄화", "1.0", "AX");

    /// <summary>
    /// Builds the item list synchronously and returns it as an already completed task; the
    /// cancellation token is not consulted.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var arg = query.Trim();
        var items = new List<LauncherItem>();

        string? clipboard = null;
        try
        {
            // Clipboard access goes through the WPF dispatcher so it runs on the UI thread; any
            // exception is swallowed below, leaving clipboard null so the query is reported as an
            // empty clipboard instead of failing.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Clipboard.ContainsText())
                    clipboard = Clipboard.GetText();
            });
        }
        catch { }

        // With no subcommand, list the subcommands and, when the clipboard has text, add a
        // one-line QuickStat preview that Enter copies.
        if (string.IsNullOrWhiteSpace(arg))
        {
            items.Add(new LauncherItem("YAML 파서·분석기",
                "클립보드 YAML 분석  ·  yaml validate / keys / get key / stats / flat", null, null, null, "\uE8A5"));
            items.Add(new LauncherItem("yaml validate", "YAML 유효성 검사", null, null, null, "\uE8A5"));
            items.Add(new LauncherItem("yaml keys", "최상위 키 목록", null, null, null, "\uE8A5"));
            items.Add(new LauncherItem("yaml get key", "특정 키 값 조회", null, null, null, "\uE8A5"));
            items.Add(new LauncherItem("yaml stats", "줄·키·깊이 통계", null, null, null, "\uE8A5"));
            items.Add(new LauncherItem("yaml flat", "점 표기법 평탄화", null, null, null, "\uE8A5"));

            if (string.IsNullOrWhiteSpace(clipboard)) {
                items.Add(new LauncherItem("클립보드가 비어 있습니다",
                    "YAML 텍스트를 복사한 뒤 사용하세요", null, null, null, "\uE946"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            var preview = QuickStat(clipboard!);
            items.Add(new LauncherItem("── 클립보드 미리보기 ──",
                preview, null, ("copy", preview), null, "\uE8A5"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Every subcommand needs clipboard text, so this check comes before any parsing or
        // argument handling.
        if (string.IsNullOrWhiteSpace(clipboard))
        {
            items.Add(new LauncherItem("클립보드가 비어 있습니다",
                "YAML 텍스트를 복사한 뒤 사용하세요", null, null, null, "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Splits at the first space only, so for "get server.port" parts holds "get" and
        // "server.port"; the subcommand is compared case-insensitively.
        var parts = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var sub   = parts[0].ToLowerInvariant();

        // Parsed once up front; validate, keys, get and flat stop on a parse error, while stats
        // still shows its text-based counts and reports the error at the end.
        var (parsed, parseError) = ParseYaml(clipboard!);

        switch (sub)
        {
            case "validate":
            case "check":
            case "lint":
            {
                if (parseError != null)
                {
                    items.Add(new LauncherItem("❌ YAML 오류", parseError, null, null, null, "\uE783"));
                }
                else
                {
                    // Raw line count from splitting on '\n', so a trailing newline adds one: "a:
                    // 1\n" counts as 2 lines.
                    var lines = clipboard!.Split('\n').Length;
                    var keys  = CountKeys(parsed!);
                    items.Add(new LauncherItem("✓ 유효한 YAML",
                        $"{lines}줄  ·  키 {keys}개",
                        null, ("copy", "Valid YAML"), null, "\uE8A5"));
                }
                break;
            }

            case "keys":
            case "key":
            {
                if (parseError != null)
                {
                    items.Add(new LauncherItem("YAML 파싱 오류", parseError, null, null, null, "\uE783"));
                    break;
                }
                // ParseBlock builds Dictionary<string, object?>, the same runtime type as this
                // pattern, so any top-level mapping matches; a top-level list, or input with no
                // keys or list items (parsed is null), goes to the else branch.
                if (parsed is Dictionary<string, object> dict)
                {
                    items.Add(new LauncherItem($"최상위 키  {dict.Count}개", "", null, null, null, "\uE8A5"));
                    foreach (var (k, v) in dict)
                    {
                        // Nested values collapse to count summaries through FormatValue and are
                        // cut to 60 characters for display, while Enter copies only the key name.
                        var val = FormatValue(v);
                        items.Add(new LauncherItem(k,
                            val.Length > 60 ? val[..60] + "…" : val,
                            null, ("copy", k), null, "\uE8A5"));
                    }
                }
                else
                {
                    items.Add(new LauncherItem("최상위가 매핑이 아닙니다", "배열 또는 스칼라 값",
                        null, null, null, "\uE946"));
                }
                break;
            }

            case "get":
            {
                var keyPath = parts.Length > 1 ? parts[1].Trim() : "";
                if (string.IsNullOrWhiteSpace(keyPath))
                {
                    items.Add(new LauncherItem("키 경로 입력",
                        "예: yaml get server.port", null, null, null, "\uE783"));
                    break;
                }
                if (parseError != null)
                {
                    items.Add(new LauncherItem("YAML 파싱 오류", parseError, null, null, null, "\uE783"));
                    break;
                }
                // Segments select mapping keys by name and list elements by zero-based index, e.g.
                // "servers.0.host"; a key that itself contains a dot cannot be reached.
                var segments = keyPath.Split('.');
                var value    = GetByPath(parsed!, segments);
                // null here covers a missing key, an out-of-range or non-numeric list index, a
                // path that continues past a scalar, and a key whose value parsed to YAML null.
                if (value == null)
                {
                    items.Add(new LauncherItem($"'{keyPath}' 없음", "경로가 존재하지 않습니다",
                        null, null, null, "\uE946"));
                    break;
                }
                var valStr = FormatValue(value);
                items.Add(new LauncherItem(keyPath, valStr, null, ("copy", valStr), null, "\uE8A5"));
                break;
            }

            case "stats":
            case "stat":
            {
                // These counts come straight from the raw text, so they are shown even when
                // parsing failed.
                var totalLines   = clipboard!.Split('\n').Length;
                var emptyLines   = clipboard.Split('\n').Count(l => string.IsNullOrWhiteSpace(l));
                var commentLines = clipboard.Split('\n').Count(l => l.TrimStart().StartsWith('#'));
                // Counts lines such as "  port: 80" but not "- name: a"; see KeyLineRegex.
                var keyLines     = clipboard.Split('\n').Count(l => KeyLineRegex().IsMatch(l));
                var maxDepth     = GetMaxDepth(clipboard!);
                // -1 marks the recursive count as unavailable after a parse error; the summary row
                // shows it as is, and the detailed recursive row below is skipped.
                var totalKeys    = parseError == null ? CountKeys(parsed!) : -1;

                items.Add(new LauncherItem("YAML 통계",
                    $"{totalLines}줄  ·  키 {totalKeys}개  ·  깊이 {maxDepth}",
                    null, null, null, "\uE8A5"));
                items.Add(new LauncherItem("전체 줄", $"{totalLines}줄",
                    null, ("copy", $"{totalLines}"), null, "\uE8A5"));
                items.Add(new LauncherItem("빈 줄", $"{emptyLines}줄",
                    null, ("copy", $"{emptyLines}"), null, "\uE8A5"));
                items.Add(new LauncherItem("주석 줄", $"{commentLines}줄",
                    null, ("copy", $"{commentLines}"), null, "\uE8A5"));
                items.Add(new LauncherItem("키 줄", $"{keyLines}줄",
                    null, ("copy", $"{keyLines}"), null, "\uE8A5"));
                items.Add(new LauncherItem("최대 들여쓰기 깊이", $"{maxDepth}단계",
                    null, ("copy", $"{maxDepth}"), null, "\uE8A5"));
                if (parseError == null && totalKeys >= 0)
                {
                    items.Add(new LauncherItem("전체 키 수 (재귀)", $"{totalKeys}개",
                        null, ("copy", $"{totalKeys}"), null, "\uE8A5"));
                }
                if (parseError != null)
                {
                    items.Add(new LauncherItem("파싱 오류", parseError, null, null, null, "\uE783"));
                }
                break;
            }

            case "flat":
            case "flatten":
            {
                if (parseError != null)
                {
                    items.Add(new LauncherItem("YAML 파싱 오류", parseError,
                        null, null, null, "\uE783"));
                    break;
                }

                var flat = new List<(string Key, string Value)>();
                // Flatten adds one entry per leaf in dictionary enumeration order, e.g. server:
                // {port: 8080} gives ("server.port", "8080") and a list under items gives
                // items[0], items[1].
                Flatten(parsed!, "", flat);

                var sb = new System.Text.StringBuilder();
                foreach (var (fk, fv) in flat)
                    sb.AppendLine($"{fk}: {fv}");
                var flatStr = sb.ToString().TrimEnd();

                // The first row copies the whole flattened text; only the first 25 entries get
                // their own rows, each copying its full untruncated value.
                items.Add(new LauncherItem(
                    $"평탄화  ({flat.Count}개 키)",
                    "Enter → 전체 복사",
                    null, ("copy", flatStr), null, "\uE8A5"));

                foreach (var (fk, fv) in flat.Take(25))
                {
                    var fvShort = fv.Length > 50 ? fv[..50] + "…" : fv;
                    items.Add(new LauncherItem(fk, fvShort, null, ("copy", fv), null, "\uE8A5"));
                }

                if (flat.Count > 25)
                    items.Add(new LauncherItem($"… 외 {flat.Count - 25}개",
                        "전체 복사는 첫 항목 Enter",
                        null, null, null, "\uE8A5"));
                break;
            }

            default:
                items.Add(new LauncherItem("알 수 없는 서브커맨드",
                    "validate · keys · get key · stats · flat",
                    null, null, null, "\uE783"));
                break;
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items whose Data is a ("copy", string) tuple do anything; informational rows carry
        // null data and are ignored.
        if (item.Data is not ("copy", string text)) return Task.CompletedTask;
        try
        {
            // The write also goes through the UI dispatcher; a failure is reported by notification
            // instead of propagating to the caller.
            Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text));
            NotificationService.Notify("YAML", "클립보드에 복사했습니다.");
        }
        catch { NotificationService.Notify("YAML", "클립보드에 복사하지 못했습니다."); }
        return Task.CompletedTask;
    }

    // ─── 간이 YAML 파서 ─────────────────────────────────────────────────────

    private static (object? Result, string? Error) ParseYaml(string yaml)
    {
        // error starts empty and ParseBlock fills it on its first format mismatch; a trailing '\r'
        // is removed from each line so CRLF input parses like LF.
        var error = "";
        var lines = yaml.Split('\n').Select(l => l.TrimEnd('\r')).ToList();

        // 들여쓰기 감지
        int baseIndent = 0;
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) continue;
            int indent = line.Length - line.TrimStart().Length;
            if (indent > 0) { baseIndent = indent; break; }
        }

        // The top-level block starts at indent 0; the number of lines it consumed is not needed
        // here.
        var result = ParseBlock(lines, 0, ref error, out _);
        return (result, string.IsNullOrEmpty(error) ? null : error);
    }

    /// <summary>
    /// Parses the lines at or deeper than baseIndent into one node and returns in consumed how many
    /// lines it walked, blanks and comments included, so callers can skip them. A block becomes a
    /// list if any "- " item appears, else a dictionary if any "key:" line appears, else null; when
    /// both appear the list is returned and the keys are dropped. Nested values are parsed
    /// recursively from a copied slice of the following deeper lines.
    /// </summary>
    private static object? ParseBlock(List<string> lines, int baseIndent,
                                       ref string error, out int consumed)
    {
        consumed = 0;
        var dict  = new Dictionary<string, object?>();
        var list  = new List<object?>();
        bool isList = false;
        bool isDict = false;

        int i = 0;
        while (i < lines.Count)
        {
            var line = lines[i];
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) { i++; continue; }

            int indent = line.Length - line.TrimStart().Length;
            // A shallower line ends the block, and consumed then points at that line for the
            // caller.
            if (indent < baseIndent) break;

            var trimmed = line.TrimStart();

            // 리스트 항목
            if (trimmed.StartsWith("- "))
            {
                isList = true;
                var itemContent = trimmed[2..].Trim();
                // A bare "- " opens a nested block: the following deeper or blank lines are parsed
                // at indent + 2, and i moves past them plus the dash line itself through the i++
                // below.
                if (string.IsNullOrWhiteSpace(itemContent))
                {
                    // 다중 행 리스트
                    var subLines = lines.Skip(i + 1)
                        .TakeWhile(l => string.IsNullOrWhiteSpace(l) || (l.Length - l.TrimStart().Length) > indent)
                        .ToList();
                    int subConsumed;
                    var subVal = ParseBlock(subLines, indent + 2, ref error, out subConsumed);
                    list.Add(subVal);
                    i += subConsumed;
                }
                else if (Regex.IsMatch(itemContent, @"^(?:[\w\-]+|""[^""]*""|'[^']*')\s*:(\s|$)"))
                {
                    // 매핑 항목 ("- key: value" + 이어지는 들여쓴 키)
                    var subLines = new List<string> { new string(' ', indent + 2) + itemContent };
                    subLines.AddRange(lines.Skip(i + 1)
                        .TakeWhile(l => string.IsNullOrWhiteSpace(l) || (l.Length - l.TrimStart().Length) > indent));
                    list.Add(ParseBlock(subLines, indent + 2, ref error, out var subConsumed));
                    // subConsumed counts the rewritten first line, which stands for line i, so
                    // subtracting 1 and the i++ below land on the first unconsumed line: for "-
                    // name: a" followed by "  port: 1", subConsumed is 2 and i moves forward by 2.
                    i += subConsumed - 1;
                }
                else
                {
                    // Plain list items go to ParseScalar without StripComment, so a trailing " #
                    // note" stays part of the value.
                    list.Add(ParseScalar(itemContent));
                }
                i++;
                continue;
            }

            // 키: 값
            var colonIdx = trimmed.IndexOf(':');
            // colonIdx > 0 needs at least one character before the first colon; the key is the
            // text before it with quotes trimmed, so "a:b: c" gives key "a" and the string value
            // "b: c".
            if (colonIdx > 0)
            {
                isDict = true;
                var key = trimmed[..colonIdx].Trim().Trim('"', '\'');
                var rest = trimmed[(colonIdx + 1)..].Trim();

                if (string.IsNullOrEmpty(rest) || rest.StartsWith('#'))
                {
                    // 중첩 블록 (키와 같은 들여쓰기의 "- 항목" 목록 포함)
                    var subLines = lines.Skip(i + 1)
                        .TakeWhile(l => string.IsNullOrWhiteSpace(l) || (l.Length - l.TrimStart().Length) > indent ||
                                        (l.Length - l.TrimStart().Length) == indent && l.TrimStart().StartsWith("- "))
                        .ToList();
                    int subConsumed;
                    // A sequence may sit at the key's own column, e.g. "ports:" followed by "- 80"
                    // at the same indent; the TakeWhile above admits those lines, and the child is
                    // then parsed at the key's indent so ParseBlock does not stop at them as
                    // shallower than indent + 2.
                    bool sameIndentList = subLines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) is { } first &&
                                          first.Length - first.TrimStart().Length == indent;
                    var subVal = ParseBlock(subLines, sameIndentList ? indent : indent + 2, ref error, out subConsumed);
                    // A duplicate key overwrites the earlier value, so the last one wins; i skips
                    // the key line plus every line the child consumed.
                    dict[key] = subVal;
                    i += 1 + subConsumed;
                }
                else
                {
                    // 인라인 값 (주석 제거)
                    var valPart = StripComment(rest).Trim();
                    dict[key] = ParseScalar(valPart);
                    i++;
                }
                continue;
            }

            // 매핑·목록 항목과 같은 들여쓰기의 "키: 값"도 "- 항목"도 아닌 줄 (더 깊은 줄은 여러 줄 값으로 둠)
            if (indent == baseIndent && (isDict || isList) && !trimmed.StartsWith("---") && error.Length == 0)
                error = $"'{trimmed}': '키: 값' 또는 '- 항목' 형식이 아닌 줄";
            i++;
        }

        consumed = i;
        if (isList) return list;
        if (isDict) return dict;
        return null;
    }

    /// <summary>
    /// Tries, in order, the listed boolean and null spellings, a long, and a double under the
    /// invariant culture with NumberStyles.Any. Otherwise it returns the text with all leading and
    /// trailing quote characters trimmed. The checks run on the untrimmed text, so "'42'" and
    /// "\"true\"" stay strings. NumberStyles.Any allows group separators, so "1,000" becomes the
    /// double 1000.
    /// </summary>
    private static object? ParseScalar(string s)
    {
        if (s == "true" || s == "True" || s == "TRUE" || s == "yes" || s == "Yes") return true;
        if (s == "false" || s == "False" || s == "FALSE" || s == "no" || s == "No") return false;
        if (s == "null" || s == "~" || s == "Null" || s == "NULL") return null;
        if (long.TryParse(s, out var l)) return l;
        if (double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
        return s.Trim('"', '\'');
    }

    /// <summary>
    /// Cuts at the first '#' that begins the text or follows whitespace, skipping '#' inside a
    /// quote only when the value starts with that quote: "\"a # b\" # note" keeps the quoted part,
    /// and "color#1" stays whole.
    /// </summary>
    private static string StripComment(string s)
    {
        char quote = '\0';
        for (int j = 0; j < s.Length; j++)
        {
            var c = s[j];
            if (quote != '\0') { if (c == quote) quote = '\0'; }
            else if (j == 0 && (c == '"' || c == '\'')) quote = c;
            else if (c == '#' && (j == 0 || char.IsWhiteSpace(s[j - 1]))) return s[..j];
        }
        return s;
    }

    // ─── 분석 ────────────────────────────────────────────────────────────────

    private static string QuickStat(string yaml)
    {
        // Built from the raw text only, so the preview also appears for input the parser rejects.
        var lines = yaml.Split('\n').Length;
        var keys  = yaml.Split('\n').Count(l => KeyLineRegex().IsMatch(l));
        var depth = GetMaxDepth(yaml);
        return $"{lines}줄  ·  키 {keys}개  ·  최대 깊이 {depth}단계";
    }

    /// <summary>
    /// Takes the widest leading whitespace among non-blank, non-comment lines, halves it and adds
    /// one. A deepest indent of 4 gives 3, and text with no such lines gives 1. Each tab counts as
    /// one character.
    /// </summary>
    private static int GetMaxDepth(string yaml) =>
        yaml.Split('\n')
            .Where(l => !string.IsNullOrWhiteSpace(l) && !l.TrimStart().StartsWith('#'))
            .Select(l => l.Length - l.TrimStart().Length)
            .DefaultIfEmpty(0)
            .Max() / 2 + 1;

    /// <summary>
    /// Adds each mapping's own key count to the counts of its children: {a: {b: 1, c: 2}, d: [{e:
    /// 1}]} gives 2 + 2 + 1 = 5. Scalars and null count 0, because the discard arm also matches
    /// null.
    /// </summary>
    private static int CountKeys(object node) => node switch
    {
        Dictionary<string, object?> d => d.Count + d.Values.Sum(v => CountKeys(v!)),
        List<object?> l               => l.Sum(v => CountKeys(v!)),
        _                             => 0
    };

    /// <summary>
    /// Resolves one segment per call, and an empty path returns the current node. A null child is
    /// passed on with !, and since null matches neither type test, any further segment yields null.
    /// </summary>
    private static object? GetByPath(object node, string[] parts)
    {
        if (parts.Length == 0) return node;

        if (node is Dictionary<string, object?> dict)
        {
            var key = parts[0];
            if (!dict.TryGetValue(key, out var val)) return null;
            return GetByPath(val!, parts[1..]);
        }

        if (node is List<object?> list && int.TryParse(parts[0], out var idx) && idx >= 0 && idx < list.Count)
            return GetByPath(list[idx]!, parts[1..]);

        return null;
    }

    /// <summary>
    /// For mappings the prefix gains ".key", with no leading dot at the root; for lists it gains
    /// "[i]", so a top-level list yields "[0]", "[1]". Empty mappings and lists add nothing, and a
    /// null leaf is recorded as "(null)".
    /// </summary>
    private static void Flatten(object node, string prefix, List<(string, string)> result)
    {
        switch (node)
        {
            case Dictionary<string, object?> dict:
                foreach (var (k, v) in dict)
                {
                    var newKey = string.IsNullOrEmpty(prefix) ? k : prefix + "." + k;
                    Flatten(v!, newKey, result);
                }
                break;
            case List<object?> list:
                for (int i = 0; i < list.Count; i++)
                    Flatten(list[i]!, $"{prefix}[{i}]", result);
                break;
            default:
                result.Add((prefix, FormatValue(node)));
                break;
        }
    }

    /// <summary>
    /// Collapses containers to count summaries such as "{...3개 키}" and renders other values with
    /// their own ToString.
    /// </summary>
    private static string FormatValue(object? v) => v switch
    {
        null              => "(null)",
        bool b            => b ? "true" : "false",
        Dictionary<string, object?> d => $"{{...{d.Count}개 키}}",
        List<object?> l   => $"[...{l.Count}개 항목]",
        _                 => v.ToString() ?? ""
    };

    /// <summary>
    /// Matches a line whose first run of word characters, hyphens or quotes is followed by optional
    /// spaces and a colon; "- name: a" fails because a space separates the dash from the key.
    /// </summary>
    [GeneratedRegex(@"^\s*[\w\-""']+\s*:")]
    private static partial Regex KeyLineRegex();
}
