/*
 * Formats and analyses SQL taken from the clipboard for a launcher: GetItemsAsync reads the
 * clipboard text, picks a mode from the first word of the query, and returns display rows, some of
 * which carry a ("copy", text) payload. ExecuteAsync later writes that payload back to the
 * clipboard. Formatting runs Tokenize, then MergeKeywords, then Format. Minify and
 * TransformKeywords work on the raw text and leave quoted literals untouched. The stats and table
 * modes rely on regex scans, with Keywords used to filter out non-table words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// SQL 포맷터·분석기.
///
/// 사용법: sql · sql mini · sql upper · sql stats · sql tables · sql select table
/// </summary>
public partial class SqlHandler : IActionHandler
{
    public string Prefix => "sql";

    public PluginMetadata Metadata => new(
        "SQL",
        "SQL 포맷터·분석기 — 들여쓰기 · 미니파이 · 키워드 · 테이블 추출",
        "1.0",
        "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        string? clipboard = null;
        // Clipboard access goes through the application dispatcher so it runs on the UI thread.
        // Any failure is swallowed and leaves clipboard null, which later shows the
        // empty-clipboard row.
        try { Application.Current.Dispatcher.Invoke(() => { if (Clipboard.ContainsText()) clipboard = Clipboard.GetText(); }); }
        catch { }

        if (string.IsNullOrWhiteSpace(q))
        {
            // An empty query lists the available modes and then, if clipboard text exists, adds a
            // formatted preview of it.
            items.Add(new LauncherItem("SQL 포맷터·분석기", "클립보드 SQL 포맷  ·  sql mini / upper / lower / stats / tables", null, null, null, "\uE8F1"));
            items.Add(new LauncherItem("sql",         "들여쓰기 포맷",        null, null, null, "\uE8F1"));
            items.Add(new LauncherItem("sql mini",    "미니파이 (한 줄)",     null, null, null, "\uE8F1"));
            items.Add(new LauncherItem("sql upper",   "키워드 대문자",        null, null, null, "\uE8F1"));
            items.Add(new LauncherItem("sql lower",   "키워드 소문자",        null, null, null, "\uE8F1"));
            items.Add(new LauncherItem("sql stats",   "테이블·컬럼·조건 분석", null, null, null, "\uE8F1"));
            items.Add(new LauncherItem("sql tables",  "FROM/JOIN 테이블 목록", null, null, null, "\uE8F1"));
            items.Add(new LauncherItem("sql select T","SELECT 쿼리 빠른 생성", null, null, null, "\uE8F1"));

            if (string.IsNullOrWhiteSpace(clipboard))
            {
                items.Add(new LauncherItem("클립보드가 비어 있습니다", "SQL 쿼리를 복사한 뒤 사용하세요", null, null, null, "\uE946"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            var formatted = Format(clipboard);
            // Only the first formatted line is shown, cut to 60 characters plus an ellipsis; the
            // copy payload still holds the full formatted text.
            var first = formatted.Split('\n').FirstOrDefault() ?? "";
            items.Add(new LauncherItem("클립보드 SQL 포맷",
                first.Length > 60 ? first[..60] + "…" : first,
                null, ("copy", formatted), null, "\uE8F1"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Splits into at most two parts, the command word and the rest; q is trimmed and non-empty
        // here, so parts[0] always exists.
        var parts = q.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var cmd   = parts[0].ToLowerInvariant();

        // ── sql select <table> ────────────────────────────────────────────

        if (cmd == "select")
        {
            var table = parts.Length > 1 ? parts[1].Trim() : "your_table";
            var tmpl  = BuildSelectTemplate(table);
            items.Add(new LauncherItem($"SELECT * FROM {table}", "Enter → 복사", null, ("copy", tmpl), null, "\uE8F1"));
            // The template has seven lines, so Take(8) shows every line, one row each; these rows
            // carry no copy payload.
            foreach (var line in tmpl.Split('\n').Take(8))
                items.Add(new LauncherItem(line, "", null, null, null, "\uE8F1"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        if (string.IsNullOrWhiteSpace(clipboard))
        {
            items.Add(new LauncherItem("클립보드가 비어 있습니다", "SQL 쿼리를 복사한 뒤 사용하세요", null, null, null, "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        switch (cmd)
        {
            case "format" or "pretty" or "fmt":
            {
                var formatted = Format(clipboard);
                items.Add(new LauncherItem("SQL 포맷 완료",
                    $"{formatted.Split('\n').Length}줄  · Enter 복사",
                    null, ("copy", formatted), null, "\uE8F1"));
                AddPreview(items, formatted, 8);
                break;
            }

            case "minify" or "mini" or "compact":
            {
                var mini = Minify(clipboard);
                items.Add(new LauncherItem("SQL 미니파이 완료",
                    $"{mini.Length}자  · Enter 복사",
                    null, ("copy", mini), null, "\uE8F1"));
                var preview = mini.Length > 80 ? mini[..80] + "…" : mini;
                items.Add(new LauncherItem(preview, "", null, ("copy", mini), null, "\uE8F1"));
                break;
            }

            case "upper":
            {
                var result = TransformKeywords(clipboard, toUpper: true);
                items.Add(new LauncherItem("키워드 대문자 변환", "Enter → 복사", null, ("copy", result), null, "\uE8F1"));
                AddPreview(items, result, 6);
                break;
            }

            case "lower":
            {
                var result = TransformKeywords(clipboard, toUpper: false);
                items.Add(new LauncherItem("키워드 소문자 변환", "Enter → 복사", null, ("copy", result), null, "\uE8F1"));
                AddPreview(items, result, 6);
                break;
            }

            case "stat" or "analyze" or "stats":
            {
                items.AddRange(BuildStatsItems(clipboard));
                break;
            }

            case "tables" or "table":
            {
                var tables = ExtractTables(clipboard);
                items.Add(new LauncherItem($"테이블 {tables.Count}개", "FROM / JOIN 에서 추출",
                    null, null, null, "\uE8F1"));
                foreach (var t in tables)
                    items.Add(new LauncherItem(t, "", null, ("copy", t), null, "\uE8F1"));
                if (tables.Count == 0)
                    items.Add(new LauncherItem("테이블 없음", "FROM 절이 없습니다", null, null, null, "\uE946"));
                break;
            }

            // Any unrecognised command word falls back to formatting, like the "format" case but
            // without the copy hint in the subtitle.
            default:
            {
                var formatted = Format(clipboard);
                items.Add(new LauncherItem("SQL 포맷 완료",
                    $"{formatted.Split('\n').Length}줄",
                    null, ("copy", formatted), null, "\uE8F1"));
                AddPreview(items, formatted, 8);
                break;
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items whose Data is a ("copy", string) tuple do anything; every other item
        // completes as a no-op.
        if (item.Data is ("copy", string text))
        {
            try
            {
                // The notification follows SetText inside the same try, so a failed clipboard
                // write skips the notification and is swallowed.
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text));
                Services.NotificationService.Notify("SQL", "클립보드에 복사했습니다.");
            }
            catch { }
        }
        return Task.CompletedTask;
    }

    // ── SQL 포맷 ──────────────────────────────────────────────────────────

    private static readonly string[] Keywords =
    [
        "SELECT", "FROM", "WHERE", "JOIN", "LEFT JOIN", "RIGHT JOIN", "INNER JOIN", "OUTER JOIN", "FULL JOIN", "CROSS JOIN",
        "ON", "AND", "OR", "NOT", "INSERT INTO", "VALUES", "UPDATE", "SET", "DELETE FROM", "DELETE",
        "CREATE TABLE", "CREATE INDEX", "CREATE VIEW", "DROP TABLE", "DROP INDEX", "ALTER TABLE",
        "ADD COLUMN", "DROP COLUMN", "RENAME TO", "GROUP BY", "ORDER BY", "HAVING", "LIMIT", "OFFSET",
        "DISTINCT", "UNION", "UNION ALL", "INTERSECT", "EXCEPT", "CASE", "WHEN", "THEN", "ELSE", "END",
        "IN", "NOT IN", "EXISTS", "NOT EXISTS", "BETWEEN", "LIKE", "IS NULL", "IS NOT NULL",
        "AS", "WITH", "RECURSIVE", "COUNT", "SUM", "AVG", "MIN", "MAX", "COALESCE", "NULLIF",
        "CAST", "SUBSTRING", "TRIM", "UPPER", "LOWER", "LENGTH", "REPLACE", "NOW", "CURRENT_DATE",
        "CURRENT_TIMESTAMP", "DATE_FORMAT", "BEGIN", "COMMIT", "ROLLBACK", "TRANSACTION",
        "PRIMARY KEY", "FOREIGN KEY", "REFERENCES", "UNIQUE", "NOT NULL", "DEFAULT", "INDEX", "CONSTRAINT"
    ];

    /// <summary>
    /// Keywords that start a new line in Format. The lookup ignores case, and MergeKeywords uses
    /// this set to decide which two-word pairs are joined into one token.
    /// </summary>
    private static readonly HashSet<string> NewlineKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "JOIN", "LEFT JOIN", "RIGHT JOIN", "INNER JOIN", "OUTER JOIN",
        "FULL JOIN", "CROSS JOIN", "ON", "GROUP BY", "ORDER BY", "HAVING", "LIMIT", "OFFSET",
        "UNION", "UNION ALL", "INTERSECT", "EXCEPT", "INSERT INTO", "VALUES", "UPDATE", "SET",
        "DELETE FROM", "DELETE", "CREATE TABLE", "CREATE INDEX", "CREATE VIEW", "DROP TABLE",
        "ALTER TABLE", "WITH", "AND", "OR"
    };

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"\s*([(),])\s*")]
    private static partial Regex SpaceAroundParensRegex();

    /// <summary>
    /// Matches a single-quoted literal with '' escapes, a double-quoted one with "" escapes, or a
    /// backtick identifier. Its capture group makes Regex.Split keep the literals in the split
    /// output.
    /// </summary>
    [GeneratedRegex(@"('(?:[^']|'')*'|""(?:[^""]|"""")*""|`[^`]*`)")]
    private static partial Regex LiteralRegex();

    [GeneratedRegex(@"\s+,")]
    private static partial Regex SpaceBeforeCommaRegex();

    /// <summary>
    /// Captures the word after FROM or JOIN, made of word characters, dots, brackets, backticks and
    /// double quotes; a following "(" does not match, so subqueries yield no name.
    /// </summary>
    [GeneratedRegex(@"(?:FROM|JOIN)\s+([\w\.\[\]`""]+)", RegexOptions.IgnoreCase)]
    private static partial Regex TableRegex();

    /// <summary>
    /// The lazy match stops at the first FROM after SELECT, and Singleline lets the column list
    /// span lines.
    /// </summary>
    [GeneratedRegex(@"SELECT\s+(.*?)\s+FROM", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex SelectColsRegex();

    /// <summary>
    /// Walks the tokens with an indent depth (two spaces per level). For "select a,b from t where
    /// x=1 and y=2" this yields the lines "SELECT a ,", "  b ", "FROM t ", "WHERE x=1 " and "AND
    /// y=2". Only the final TrimEnd strips trailing spaces, so inner lines keep theirs.
    /// </summary>
    private static string Format(string sql)
    {
        // 줄바꿈·탭은 토크나이저에서 구분자로 처리 (리터럴 내부는 유지)
        var s = sql.Trim();

        var sb      = new StringBuilder();
        var indent  = 0;
        var tokens  = MergeKeywords(Tokenize(s));

        foreach (var token in tokens)
        {
            var up = token.ToUpperInvariant();

            if (up == ")")
            {
                // Closing parenthesis: depth never drops below zero, and ")" goes on its own line
                // at the reduced indent unless the builder already ends in a newline.
                indent = Math.Max(0, indent - 1);
                if (sb.Length > 0 && sb[^1] != '\n') sb.AppendLine();
                sb.Append(new string(' ', indent * 2));
                sb.Append(token);
            }
            else if (NewlineKeywords.Contains(up))
            {
                // No newline before the very first keyword, so the output does not start with a
                // blank line.
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                    sb.Append(new string(' ', indent * 2));
                }
                sb.Append(token.ToUpperInvariant());
                sb.Append(' ');
            }
            else if (up == "(")
            {
                // The opening parenthesis stays on the current line; only the depth rises, so
                // later newline keywords and commas inside it indent one level deeper.
                sb.Append(token);
                indent++;
            }
            else if (up == ",")
            {
                sb.Append(',');
                sb.AppendLine();
                // Each comma ends the line, and the next item is indented one step further than
                // the current depth.
                sb.Append(new string(' ', indent * 2 + 2));
            }
            else
            {
                sb.Append(token);
                sb.Append(' ');
            }
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Regex.Split with a capturing pattern puts literals at odd indexes and the text between them
    /// at even ones. "f ( a , b ) = 'x  y'" becomes "f(a,b)= 'x  y'", and the spaces inside the
    /// quotes survive.
    /// </summary>
    private static string Minify(string sql)
    {
        // 리터럴(홀수 조각)은 그대로 두고 그 밖의 공백만 정리
        var parts = LiteralRegex().Split(sql);
        for (var i = 0; i < parts.Length; i += 2)
        {
            var s = WhitespaceRegex().Replace(parts[i], " ");
            s = SpaceAroundParensRegex().Replace(s, "$1");
            parts[i] = SpaceBeforeCommaRegex().Replace(s, ",");
        }
        return string.Concat(parts).Trim();
    }

    private static string TransformKeywords(string sql, bool toUpper)
    {
        var result = sql;
        // Runs one regex pass per keyword, longest first, over the whole text.
        foreach (var kw in Keywords.OrderByDescending(k => k.Length))
        {
            // The literal alternative comes first, so a quoted string starting at a position is
            // consumed whole. The match evaluator returns literals unchanged and re-cases only
            // bare keyword matches bounded by \b.
            var pattern = @"('(?:[^']|'')*'|""(?:[^""]|"""")*""|`[^`]*`)|\b" + Regex.Escape(kw) + @"\b";
            var replacement = toUpper ? kw.ToUpperInvariant() : kw.ToLowerInvariant();
            result = Regex.Replace(result, pattern, m => m.Groups[1].Success ? m.Value : replacement, RegexOptions.IgnoreCase);
        }
        return result;
    }

    private static List<LauncherItem> BuildStatsItems(string sql)
    {
        var items   = new List<LauncherItem>();
        var upper   = sql.ToUpperInvariant();

        var tables  = ExtractTables(sql);
        var columns = ExtractSelectColumns(sql);
        var whereConditions = CountConditions(sql);
        var joins   = CountMatches(upper, @"\bJOIN\b");
        // Counts every SELECT beyond the first; text with no SELECT gives -1, which the display
        // clamps to 0.
        var subQ    = CountMatches(upper, @"\bSELECT\b") - 1;
        var hasOrderBy = upper.Contains("ORDER BY");
        var hasGroupBy = upper.Contains("GROUP BY");
        // These are plain substring checks on the upper-cased text, not word matches.
        var hasLimit   = upper.Contains("LIMIT");
        var dml     = DetectDml(upper);

        items.Add(new LauncherItem($"SQL 분석  [{dml}]",
            $"테이블 {tables.Count}개  ·  JOIN {joins}개  ·  WHERE 조건 {whereConditions}개",
            null, null, null, "\uE8F1"));

        // Only the DML type and the three counts carry copy payloads; the other rows are
        // display-only.
        items.Add(new LauncherItem("DML 유형", dml, null, ("copy", dml), null, "\uE8F1"));
        items.Add(new LauncherItem("테이블 수", $"{tables.Count}개", null, ("copy", $"{tables.Count}"), null, "\uE8F1"));
        items.Add(new LauncherItem("JOIN 수", $"{joins}개", null, ("copy", $"{joins}"), null, "\uE8F1"));
        items.Add(new LauncherItem("WHERE 조건 수", $"{whereConditions}개", null, ("copy", $"{whereConditions}"), null, "\uE8F1"));
        if (columns.Count > 0)
            items.Add(new LauncherItem("SELECT 컬럼", $"{columns.Count}개", null, null, null, "\uE8F1"));
        items.Add(new LauncherItem("서브쿼리", $"{Math.Max(0, subQ)}개", null, null, null, "\uE8F1"));
        items.Add(new LauncherItem("GROUP BY", hasGroupBy ? "있음" : "없음", null, null, null, "\uE8F1"));
        items.Add(new LauncherItem("ORDER BY", hasOrderBy ? "있음" : "없음", null, null, null, "\uE8F1"));
        items.Add(new LauncherItem("LIMIT", hasLimit ? "있음" : "없음", null, null, null, "\uE8F1"));
        items.Add(new LauncherItem("전체 길이", $"{sql.Length}자", null, null, null, "\uE8F1"));

        return items;
    }

    /// <summary>
    /// Deduplicates case-insensitively, so "Orders" and "ORDERS" count once, keeping the first
    /// spelling seen. Surrounding bracket, backtick and quote characters are trimmed, so "JOIN
    /// `orders`" yields "orders".
    /// </summary>
    private static List<string> ExtractTables(string sql)
    {
        var matches = TableRegex().Matches(sql);
        var seen    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in matches)
        {
            var t = m.Groups[1].Value.Trim().Trim('[', ']', '`', '"');
            if (!string.IsNullOrWhiteSpace(t) && !IsKeyword(t))
                seen.Add(t);
        }
        return seen.ToList();
    }

    private static List<string> ExtractSelectColumns(string sql)
    {
        var m = SelectColsRegex().Match(sql);
        if (!m.Success) return [];
        // Splits the captured column text on commas: "SELECT a, b FROM t" gives ["a", "b"], and
        // empty pieces are dropped.
        return m.Groups[1].Value.Split(',').Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)).ToList();
    }

    /// <summary>
    /// Counts from the first "WHERE" substring to the end of the text, adding one to the number of
    /// AND/OR words. "WHERE x=1 AND y=2 OR z=3" gives 2 + 1 = 3; text without WHERE gives 0.
    /// </summary>
    private static int CountConditions(string sql)
    {
        var upper   = sql.ToUpperInvariant();
        var whereIdx = upper.IndexOf("WHERE", StringComparison.Ordinal);
        if (whereIdx < 0) return 0;
        var afterWhere = upper[whereIdx..];
        return Regex.Matches(afterWhere, @"\b(AND|OR)\b").Count + 1;
    }

    private static int CountMatches(string text, string pattern) =>
        Regex.Matches(text, pattern, RegexOptions.IgnoreCase).Count;

    /// <summary>
    /// Expects already upper-cased text. Prefixes are tried in order and the first match wins;
    /// anything else maps to the generic label.
    /// </summary>
    private static string DetectDml(string upper)
    {
        if (upper.TrimStart().StartsWith("SELECT")) return "SELECT";
        if (upper.TrimStart().StartsWith("INSERT")) return "INSERT";
        if (upper.TrimStart().StartsWith("UPDATE")) return "UPDATE";
        if (upper.TrimStart().StartsWith("DELETE")) return "DELETE";
        if (upper.TrimStart().StartsWith("CREATE")) return "CREATE";
        if (upper.TrimStart().StartsWith("ALTER"))  return "ALTER";
        if (upper.TrimStart().StartsWith("DROP"))   return "DROP";
        if (upper.TrimStart().StartsWith("WITH"))   return "CTE/WITH";
        return "기타";
    }

    /// <summary>
    /// Linear scan over Keywords, ignoring case; matches whole entries only, so "LEFT" alone is not
    /// a keyword but "LEFT JOIN" is.
    /// </summary>
    private static bool IsKeyword(string s) =>
        Keywords.Any(k => k.Equals(s, StringComparison.OrdinalIgnoreCase));

    // ── 토크나이저 (문자열 리터럴 보호) ──────────────────────────────────

    private static List<string> Tokenize(string sql)
    {
        // State: buf collects the current token, inStr marks being inside a quoted run, and quote
        // holds the character that will close it.
        var tokens  = new List<string>();
        var buf     = new StringBuilder();
        var inStr   = false;
        var quote   = ' ';

        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];

            if (inStr)
            {
                buf.Append(c);
                if (c == quote)
                {
                    // A doubled quote character is an escape: both are kept and the string stays
                    // open. For 'it''s' the whole literal stays one token.
                    if (i + 1 < sql.Length && sql[i + 1] == quote) { buf.Append(sql[++i]); continue; }
                    inStr = false;
                }
                continue;
            }

            if (c == '\'' || c == '"' || c == '`')
            {
                // An opening quote flushes any pending word, so N'abc' becomes the tokens "N" and
                // "'abc'".
                if (buf.Length > 0) { tokens.Add(buf.ToString()); buf.Clear(); }
                buf.Append(c); inStr = true; quote = c;
                continue;
            }

            // Parentheses and commas are always single tokens, even with no surrounding spaces.
            if (c is '(' or ')' or ',')
            {
                if (buf.Length > 0) { tokens.Add(buf.ToString().Trim()); buf.Clear(); }
                tokens.Add(c.ToString());
                continue;
            }

            if (char.IsWhiteSpace(c))
            {
                if (buf.Length > 0) { tokens.Add(buf.ToString().Trim()); buf.Clear(); }
                continue;
            }

            buf.Append(c);
        }

        // An unterminated literal reaches this point still in buf and becomes one final token
        // holding the rest of the text.
        if (buf.Length > 0) tokens.Add(buf.ToString().Trim());
        return tokens.Where(t => !string.IsNullOrEmpty(t)).ToList();
    }

    private static List<string> MergeKeywords(List<string> tokens)
    {
        var merged = new List<string>();
        foreach (var t in tokens)
        {
            // Compares the previous merged token plus the current one against NewlineKeywords:
            // "group" followed by "by" becomes "group BY"-style "group by", keeping the original
            // casing. Format upper-cases it later.
            if (merged.Count > 0 && NewlineKeywords.Contains(merged[^1] + " " + t))
                merged[^1] = merged[^1] + " " + t;
            else
                merged.Add(t);
        }
        return merged;
    }

    /// <summary>
    /// Fixed seven-line template; the table text is inserted as given, with no quoting.
    /// </summary>
    private static string BuildSelectTemplate(string table) =>
        $"SELECT\n  *\nFROM\n  {table}\nWHERE\n  1 = 1\nLIMIT 100;";

    /// <summary>
    /// Blank lines are skipped after being counted by Take, so fewer than maxLines rows may be
    /// added.
    /// </summary>
    private static void AddPreview(List<LauncherItem> items, string text, int maxLines)
    {
        foreach (var line in text.Split('\n').Take(maxLines))
        {
            var l = line.TrimEnd();
            if (!string.IsNullOrWhiteSpace(l))
                items.Add(new LauncherItem(l, "", null, null, null, "\uE8F1"));
        }
    }
}
