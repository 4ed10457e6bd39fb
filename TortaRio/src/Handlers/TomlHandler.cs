/*
 * Reads TOML text from the clipboard, parses it with a small line-based parser into nested
 * TomlTable and TomlArray values, and turns the result into launcher items for the words typed
 * after the "toml" prefix. GetItemsAsync reads the clipboard on the UI dispatcher and calls
 * ParseToml. It then uses the first query word to pick a view: top-level keys, sections, a value
 * at a dotted path, counts, or a flattened listing. Copyable items carry a ("copy", text) tuple in
 * their data slot, and ExecuteAsync writes that text back to the clipboard on the dispatcher. The
 * parser helpers are static and share no state between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.SDK;
using System.Windows;

namespace TortaRio.Handlers;

/// <summary>
/// TOML 파서·분석기 핸들러 — prefix: "toml"
/// 기본 TOML 구조 검증, 키·섹션 나열, 값 조회, flat 경로 변환 지원.
/// </summary>
public class TomlHandler : IActionHandler
{
    public string Prefix => "toml";
    public PluginMetadata Metadata => new("TOML", "TOML 파서·분석기 — 키 조회·유효성 검사·평탄화", "1.0", "AX");

    /// <summary>
    /// Builds every item synchronously and returns them as a completed task; the cancellation token
    /// is not consulted. An empty query summarises the clipboard TOML; otherwise the first word is
    /// a subcommand and the second, if any, is its argument.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var trimmed = query.Trim();
        var items = new List<LauncherItem>();

        // Stays null when the clipboard has no text; the empty catch below also leaves it null if
        // the dispatcher call throws.
        string? clipboard = null;
        try
        {
            // WPF clipboard calls need the UI thread, and Invoke blocks until the read finishes,
            // so clipboard is set before it is used below.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (System.Windows.Clipboard.ContainsText())
                    clipboard = System.Windows.Clipboard.GetText().Trim();
            });
        }
        catch { }

        if (string.IsNullOrWhiteSpace(trimmed))
        {
            if (string.IsNullOrWhiteSpace(clipboard))
            {
                items.Add(new LauncherItem(
                    "TOML 파서·분석기",
                    "클립보드에 TOML을 복사하세요 · toml validate / keys / get / stats / flat",
                    null, null, null, "\uE8EC"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // With no query but clipboard text, the text is parsed and shown as a key count
            // followed by one item per top-level key.
            var (table, err) = ParseToml(clipboard);
            if (err != null)
            {
                items.Add(ErrorItem("TOML 파싱 오류: " + err));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            items.Add(new LauncherItem(
                "TOML 파싱 성공 ✓",
                $"최상위 키 {table!.Count}개  · toml get / flat / stats",
                null, null, null, "\uE8EC"));
            BuildTopKeys(items, table);
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Because empty entries are removed, "get  server.port" still yields arg "server.port";
        // words after the second are ignored. parts is non-empty because trimmed is not whitespace
        // here.
        var parts = trimmed.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        var sub   = parts[0].ToLowerInvariant();
        var arg   = parts.Length > 1 ? parts[1] : null;

        // validate
        if (sub is "validate" or "check" or "검사")
        {
            // A missing clipboard is parsed as an empty string, which gives an empty root table
            // and no error, so validate reports valid TOML with zero keys.
            var src = clipboard ?? "";
            var (_, err) = ParseToml(src);
            if (err != null)
                items.Add(ErrorItem("유효성 오류: " + err));
            else
            {
                var (table, _) = ParseToml(src);
                items.Add(new LauncherItem("✓ 유효한 TOML", $"최상위 키 {table!.Count}개", null, null, null, "\uE8EC"));
                BuildTopKeys(items, table!);
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // The remaining subcommands share this parsed table; a parse error returns a single error
        // item, so t below is never null.
        var (parsed, parseErr) = ParseToml(clipboard ?? "");
        if (parseErr != null && sub != "validate")
        {
            items.Add(ErrorItem("TOML 파싱 오류: " + parseErr));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }
        var t = parsed!;

        switch (sub)
        {
            case "keys" or "key":
                items.Add(new LauncherItem("최상위 키 목록", $"{t.Count}개", null, null, null, "\uE8EC"));
                BuildTopKeys(items, t);
                break;

            case "sections" or "section":
                // A section is any top-level key whose value is a table, so both [a] headers and
                // inline tables such as a = { x = 1 } count, while [[a]] arrays do not.
                var sections = t.Where(kv => kv.Value is TomlTable).Select(kv => kv.Key).ToList();
                items.Add(new LauncherItem($"섹션 {sections.Count}개", "", null, null, null, "\uE8EC"));
                foreach (var sec in sections)
                {
                    int cnt = t[sec] is TomlTable st ? st.Count : 0;
                    items.Add(new LauncherItem($"[{sec}]", $"{cnt}개 키", null, ("copy", sec), null, "\uE8EC"));
                }
                break;

            // The when guard sends a bare "get" on to the next case, which shows a usage example.
            case "get" when arg != null:
                // ParseTomlValue never stores null, so a null result here can only mean the path
                // was not found.
                var val = GetByPath(t, arg);
                if (val == null)
                {
                    items.Add(new LauncherItem($"'{arg}' 키를 찾을 수 없습니다", "", null, null, null, "\uE8EC"));
                    break;
                }
                // The title is cut to 60 characters, but the copy payloads carry the full string.
                var valStr = TomlValueToString(val);
                items.Add(new LauncherItem($"{arg} = {TruncateStr(valStr, 60)}", "Enter 복사", null, ("copy", valStr), null, "\uE8EC"));
                items.Add(CopyItem("값", valStr));
                items.Add(CopyItem("키 경로", arg));
                items.Add(CopyItem("타입", GetTomlType(val)));
                break;

            case "get":
                items.Add(ErrorItem("예: toml get server.port"));
                break;

            case "stats":
                // flat gets one entry per leaf path, with nested tables expanded and arrays kept
                // whole. Example: [server] with port = 80 and hosts = ["a"] gives server.port and
                // server.hosts, counted as one scalar and one array.
                var flat  = new Dictionary<string, object?>();
                FlattenTable(t, "", flat);
                // Counts the pieces between '\n' characters, so a trailing newline adds one and an
                // absent clipboard gives 1.
                var lines = (clipboard ?? "").Split('\n').Length;
                int arrayCount = flat.Values.Count(v => v is TomlArray);
                int tableCount = flat.Values.Count(v => v is TomlTable);
                int scalarCount = flat.Count - arrayCount - tableCount;
                items.Add(new LauncherItem("TOML 통계", "", null, null, null, "\uE8EC"));
                items.Add(CopyItem("전체 줄", lines.ToString()));
                items.Add(CopyItem("최상위 키", t.Count.ToString()));
                items.Add(CopyItem("전체 키(flat)", flat.Count.ToString()));
                items.Add(CopyItem("스칼라 값", scalarCount.ToString()));
                items.Add(CopyItem("배열", arrayCount.ToString()));
                items.Add(CopyItem("섹션(테이블)", t.Values.Count(v => v is TomlTable).ToString()));
                break;

            case "flat" or "flatten":
            {
                // The first item copies the whole flattened text, one "key = value" per line. Only
                // the first 20 entries get their own items. Example: 25 flat keys show the
                // summary, 20 entries and a final item for the 5 remaining.
                var flatAll  = new Dictionary<string, object?>();
                FlattenTable(t, "", flatAll);
                string flatText = string.Join("\n", flatAll.Select(kv => kv.Key + " = " + TomlValueToString(kv.Value)));
                items.Add(new LauncherItem($"평탄화 결과 {flatAll.Count}개", "전체 복사 → Enter", null, ("copy", flatText), null, "\uE8EC"));
                foreach (var (k, v) in flatAll.Take(20))
                    items.Add(new LauncherItem($"{k} = {TruncateStr(TomlValueToString(v), 50)}", GetTomlType(v), null, ("copy", TomlValueToString(v)), null, "\uE8EC"));
                if (flatAll.Count > 20)
                    items.Add(new LauncherItem($"... ({flatAll.Count - 20}개 더)", "전체는 Enter로 복사", null, null, null, "\uE8EC"));
                break;
            }

            default:
                items.Add(new LauncherItem($"알 수 없는 서브커맨드: '{sub}'", "validate · keys · sections · get <key> · stats · flat", null, null, null, "\uE783"));
                break;
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// Only items whose data is a ("copy", string) tuple do anything. The clipboard write runs on
    /// the dispatcher; a notification reports success, or failure if anything in the try throws.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is ("copy", string text))
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
                TortaRio.Services.NotificationService.Notify("TOML", "클립보드에 복사했습니다.");
            }
            catch { TortaRio.Services.NotificationService.Notify("TOML", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }

    // ─── TOML 파서 (기본 수준) ──────────────────────────────────────────────

    private sealed class TomlTable : Dictionary<string, object?> { }
    /// <summary>
    /// These two types give parsed tables and arrays their own runtime types, so the pattern
    /// matches throughout can tell them apart from each other and from scalars.
    /// </summary>
    private sealed class TomlArray : List<object?> { }

    /// <summary>
    /// Walks the text line by line, with current as the table that key = value lines write into;
    /// each section header resets it starting from root. Parsing continues after an error, but only
    /// the first error's line and message are kept, and any error discards the table. For
    /// multi-line strings and arrays, only the opening line is parsed into a value.
    /// </summary>
    private static (TomlTable? table, string? error) ParseToml(string src)
    {
        var root    = new TomlTable();
        var current = root;
        var lines = src.Split('\n');
        string? parseError = null;
        // multiQuote holds the opening triple quote of an unclosed multi-line string; arrayDepth
        // holds the number of brackets a multi-line array still has open.
        string? multiQuote = null;
        int arrayDepth = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            // 여러 줄 문자열·배열의 이어지는 줄
            if (multiQuote != null)
            {
                // Continuation lines of a multi-line string are skipped raw, before comments are
                // stripped, until a line contains the same triple quote.
                if (lines[i].Contains(multiQuote)) multiQuote = null;
                continue;
            }
            var line = StripComment(lines[i]).Trim();
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Array continuation lines only update the bracket balance. Example: "a = [" sets
            // depth 1, "1, 2," keeps it at 1, and "]" brings it to 0, so normal parsing resumes on
            // the next line.
            if (arrayDepth > 0)
            {
                arrayDepth += line.Count(c => c == '[') - line.Count(c => c == ']');
                continue;
            }

            // A line starting with '[' must also end with ']'; if it does not, an error is
            // recorded and current stays unchanged.
            if (line.StartsWith("[") && !line.EndsWith("]"))
            {
                if (parseError == null) parseError = $"줄 {i + 1}: 닫히지 않은 섹션 헤더";
                continue;
            }

            // Checked before the single-bracket case, since "[[" also starts with '['.
            if (line.StartsWith("[["))
            {
                // array of tables
                var keys = line.Trim('[', ']').Trim().Split('.');
                // For [[a.b]], the key a resolves to a table, created if it is missing or is not a
                // table. Then b names an array that gets a new table appended, and later key lines
                // fill that new entry.
                current = root;
                foreach (var k in keys[..^1])
                {
                    if (!current.TryGetValue(k, out var v) || v is not TomlTable t)
                    {
                        t = new TomlTable();
                        current[k] = t;
                    }
                    current = t;
                }
                // An existing array is reused, so repeated [[a.b]] headers append further entries;
                // a missing or non-array value is replaced by a new array.
                if (!current.TryGetValue(keys[^1], out var av) || av is not TomlArray arr)
                {
                    arr = new TomlArray();
                    current[keys[^1]] = arr;
                }
                var entry = new TomlTable();
                arr.Add(entry);
                current = entry;
                continue;
            }

            if (line.StartsWith("["))
            {
                // A header such as [a.b] walks from root and reuses or creates a table at each
                // key; a non-table value under that key is overwritten by a new table.
                var keys = line.Trim('[', ']').Trim().Split('.');
                current = root;
                foreach (var k in keys)
                {
                    if (!current.TryGetValue(k, out var v) || v is not TomlTable t)
                    {
                        t = new TomlTable();
                        current[k] = t;
                    }
                    current = t;
                }
                continue;
            }

            if (line.Contains('='))
            {
                // Splits at the first '=', so values may themselves contain '='. A dotted key such
                // as a.b = 1 is stored as the single literal key "a.b".
                var eqIdx = line.IndexOf('=');
                var key   = line[..eqIdx].Trim().Trim('"');
                var val   = line[(eqIdx + 1)..].Trim();
                try { current[key] = ParseTomlValue(val); }
                catch (System.Exception pvEx) { if (parseError == null) parseError = $"줄 {i + 1}: {pvEx.Message}"; }
                // A triple quote with no closing triple quote on the same line switches to
                // multi-line string mode. Otherwise, a value that opens with '[' sets arrayDepth
                // to its unclosed bracket count, which is zero for a one-line array.
                if (val.StartsWith("\"\"\"") || val.StartsWith("'''"))
                {
                    if (!val[3..].Contains(val[..3])) multiQuote = val[..3];
                }
                else if (val.StartsWith('['))
                    arrayDepth = val.Count(c => c == '[') - val.Count(c => c == ']');
            }
            else if (parseError == null)
            {
                // Any other non-empty line is an error.
                parseError = $"줄 {i + 1}: '=' 가 없는 줄";
            }
        }
        if (parseError != null)
            return (null, parseError);
        return (root, null);
    }

    /// <summary>
    /// Picks the type from the first character: quoted text becomes a string with its quotes
    /// trimmed, and brackets and braces are split on commas and parsed recursively. After that it
    /// tries true/false, long, and invariant-culture double in that order. Example: "8080" becomes
    /// long 8080, while "1e3" fails as long and becomes double 1000.
    /// </summary>
    private static object? ParseTomlValue(string val)
    {
        // 문자열
        if (val.StartsWith('"') || val.StartsWith('\''))
            return val.Trim('"', '\'');

        // 배열
        if (val.StartsWith('['))
        {
            var arr   = new TomlArray();
            // Example: "[1, "a", true]" yields long 1, string a and bool true.
            var inner = val.Trim('[', ']');
            foreach (var item in inner.Split(','))
            {
                var t = item.Trim();
                if (string.IsNullOrEmpty(t)) continue;
                arr.Add(ParseTomlValue(t));
            }
            return arr;
        }

        // 인라인 테이블
        if (val.StartsWith('{'))
        {
            var tbl   = new TomlTable();
            var inner = val.Trim('{', '}');
            foreach (var pair in inner.Split(','))
            {
                // Each pair splits at its first '=' only, and pairs without '=' are dropped.
                // Example: "{ x = 1, y = "b" }" gives x = 1 and y = b.
                var kv = pair.Split('=', 2);
                if (kv.Length == 2)
                    tbl[kv[0].Trim().Trim('"')] = ParseTomlValue(kv[1].Trim());
            }
            return tbl;
        }

        // 불린
        if (val == "true")  return true;
        if (val == "false") return false;

        // 정수
        if (long.TryParse(val, out var l)) return l;

        // 실수
        if (double.TryParse(val, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;

        // Unrecognised literals are kept as strings.
        return val.Trim('"', '\'');
    }

    /// <summary>
    /// Tracks whether the scan is inside a run opened by a double or single quote, and cuts the
    /// line at the first '#' outside such a run. Example: a = "x#y" # note keeps only the part
    /// before the second '#'.
    /// </summary>
    private static string StripComment(string line)
    {
        // # 주석 제거 (문자열 내 # 제외 단순 처리)
        bool inStr = false; char strChar = '"';
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (!inStr && (c == '"' || c == '\'')) { inStr = true; strChar = c; continue; }
            if (inStr && c == strChar) { inStr = false; continue; }
            if (!inStr && c == '#') return line[..i];
        }
        return line;
    }

    /// <summary>
    /// Follows each dotted segment into nested tables and returns null as soon as a segment is
    /// missing or the current value is not a table. Array elements cannot be reached this way.
    /// </summary>
    private static object? GetByPath(TomlTable table, string path)
    {
        var parts = path.Split('.');
        object? cur = table;
        foreach (var part in parts)
        {
            if (cur is TomlTable t && t.TryGetValue(part, out var v))
                cur = v;
            else
                return null;
        }
        return cur;
    }

    /// <summary>
    /// Recursively writes every non-table value into result under its dotted path, starting from an
    /// empty prefix at the root; arrays, including arrays of tables, are stored whole.
    /// </summary>
    private static void FlattenTable(TomlTable table, string prefix, Dictionary<string, object?> result)
    {
        foreach (var (k, v) in table)
        {
            var key = string.IsNullOrEmpty(prefix) ? k : prefix + "." + k;
            if (v is TomlTable sub)
                FlattenTable(sub, key, result);
            else
                result[key] = v;
        }
    }

    /// <summary>
    /// Tables and arrays show a count instead of their contents, and scalars are cut to 50
    /// characters; every item still copies the full rendered value.
    /// </summary>
    private static void BuildTopKeys(List<LauncherItem> items, TomlTable table)
    {
        foreach (var (k, v) in table)
        {
            var type = GetTomlType(v);
            var val  = v is TomlTable st ? $"{{ {st.Count}개 키 }}" :
                       v is TomlArray sa ? $"[ {sa.Count}개 항목 ]" :
                       TruncateStr(TomlValueToString(v), 50);
            items.Add(new LauncherItem($"{k} = {val}", type, null, ("copy", TomlValueToString(v)), null, "\uE8EC"));
        }
    }

    /// <summary>
    /// Renders values recursively; strings come out without quotes, and tables use the same "key =
    /// value" form as the flat listing.
    /// </summary>
    private static string TomlValueToString(object? v) => v switch
    {
        null       => "null",
        bool b     => b ? "true" : "false",
        TomlTable t => "{" + string.Join(", ", t.Select(kv => $"{kv.Key} = {TomlValueToString(kv.Value)}")) + "}",
        TomlArray a => "[" + string.Join(", ", a.Select(TomlValueToString)) + "]",
        _           => v.ToString() ?? ""
    };

    /// <summary>
    /// Maps the runtime types that ParseTomlValue produces to TOML type names, falling back to the
    /// CLR type name.
    /// </summary>
    private static string GetTomlType(object? v) => v switch
    {
        bool    => "Boolean",
        long    => "Integer",
        double  => "Float",
        string  => "String",
        TomlTable => "Table",
        TomlArray => "Array",
        null    => "null",
        _       => v.GetType().Name
    };

    /// <summary>
    /// Keeps the first max characters and appends an ellipsis; strings of length max or less pass
    /// through unchanged.
    /// </summary>
    private static string TruncateStr(string s, int max) => s.Length > max ? s[..max] + "…" : s;

    /// <summary>
    /// The value is both the visible subtitle and the copy payload.
    /// </summary>
    private static LauncherItem CopyItem(string label, string value)
        => new(label, value, null, ("copy", value), null, "\uE8EC");

    private static LauncherItem ErrorItem(string msg)
        => new(msg, "올바른 입력 형식을 확인하세요", null, null, null, "\uE783");
}
