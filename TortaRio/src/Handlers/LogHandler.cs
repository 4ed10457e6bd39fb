/*
 * Turns log text into launcher result items for "log" queries and copies the chosen item's text to
 * the clipboard. GetItemsAsync takes the text from a file named by the first query token or,
 * failing that, from the clipboard, then picks a view from the subcommand token. The views all
 * share ParseLogLines and DetectLevel, which split the text into numbered lines and tag each line
 * with a level. Items that carry a ("copy", text) tuple as Data are later handled by ExecuteAsync,
 * which writes that text back to the clipboard.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 로그 파일 분석 핸들러.
/// log <경로>            — 파일 로드 후 ERROR/WARN/INFO/DEBUG 줄 수 요약
/// log error / warn       — 해당 레벨 줄 필터
/// log last [N]           — 마지막 N줄 (기본 20)
/// log first [N]          — 처음 N줄 (기본 20)
/// log grep <키워드>      — 키워드 포함 줄
/// log stats              — 레벨별 통계 + 날짜별 분포
/// log exceptions         — 스택 트레이스/예외 블록 추출
/// log today              — 오늘 날짜 줄
/// </summary>
public partial class LogHandler : IActionHandler
{
    // 지원 로그 레벨 패턴
    private static readonly (string Level, string[] Patterns)[] LevelPatterns =
    {
        ("ERROR", new[] { "[ERROR]", "ERROR:", "ERRO ", "error", "Error", "FATAL", "[FATAL]", "Exception", "EXCEPTION" }),
        ("WARN",  new[] { "[WARN]", "WARN:", "WARNING", "warning", "Warning", "[WARNING]" }),
        ("INFO",  new[] { "[INFO]", "INFO:", "information", "Information" }),
        ("DEBUG", new[] { "[DEBUG]", "DEBUG:", "debug", "Debug", "TRACE", "[TRACE]" }),
    };

    public string Prefix => "log";

    public PluginMetadata Metadata => new(
        Id:   "Log",
        Name: "Log",
        Description: "로그 파일 분석기 — ERROR/WARN 필터·tail·grep·통계·예외 추출",
        Version: "1.0",
        Author: "AX");

    /// <summary>
    /// Builds every result list synchronously and wraps it in a completed task. The cancellation
    /// token is not consulted.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        // 클립보드 소스
        string? clipSrc = null;
        string? srcLabel = null;
        try
        {
            // Clipboard access is marshalled onto the WPF dispatcher thread. Any failure is
            // swallowed, so clipSrc simply stays null and the clipboard counts as empty.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Clipboard.ContainsText())
                    clipSrc = Clipboard.GetText();
            });
        }
        catch { }

        // An empty query shows either a usage hint or, when the clipboard has text, a summary of
        // that text.
        if (string.IsNullOrWhiteSpace(q))
        {
            if (string.IsNullOrWhiteSpace(clipSrc))
            {
                items.Add(new LauncherItem("로그 파일 분석기",
                    "클립보드에 로그를 복사하거나 log <파일경로>  /  log error  /  log grep <키워드>",
                    null, null, null, Symbol: "\uE9D9"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            srcLabel = "클립보드";
            BuildSummary(items, clipSrc, srcLabel);
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 파일 경로로 시작하는지 확인
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The query is non-blank at this point, so the split always yields at least one token.
        var firstLower = parts[0].ToLowerInvariant();

        // 파일 경로 판단
        bool isFile = firstLower.Contains('\\') || firstLower.Contains('/') || firstLower.Contains(':') ||
                      firstLower.EndsWith(".log") || firstLower.EndsWith(".txt");
        string? fileSrc = null;

        if (isFile && File.Exists(parts[0]))
        {
            string? readErr = null;
            string? content = null;
            // A read failure becomes a single error item, and the subcommand is never reached.
            try { content = File.ReadAllText(parts[0]); }
            catch (Exception ex) { readErr = ex.Message; }

            if (readErr != null)
            {
                items.Add(ErrorItem($"파일 읽기 오류: {readErr}"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            fileSrc = content;
            srcLabel = Path.GetFileName(parts[0]);
            // 두 번째 토큰을 서브커맨드로 사용하기 위해 앞에서 제거
            if (parts.Length == 1)
            {
                BuildSummary(items, fileSrc!, srcLabel);
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            // Shifts the tokens so the rest of the switch sees the same layout as the clipboard
            // form. For example, "C:\app.log last 50" becomes parts ["last", "50"] with firstLower
            // "last".
            firstLower = parts[1].ToLowerInvariant();
            parts = parts[1..];
        }
        else
        {
            // 파일 경로가 아닌 경우 클립보드 소스 사용
            srcLabel = "클립보드";
        }

        // A file's content wins over the clipboard. When neither source has text, an error item is
        // returned.
        var src = fileSrc ?? clipSrc ?? "";
        if (string.IsNullOrWhiteSpace(src))
        {
            items.Add(ErrorItem("분석할 로그가 없습니다. 클립보드에 로그를 복사하세요."));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 줄 파싱
        var lines = ParseLogLines(src);

        // An unrecognized first token falls through to default and shows a summary. For example,
        // "log foo" summarizes the clipboard text.
        switch (firstLower)
        {
            case "error" or "err":
                BuildFilteredLines(items, lines, "ERROR", "ERROR / FATAL / Exception", srcLabel);
                break;

            case "warn" or "warning":
                BuildFilteredLines(items, lines, "WARN", "WARN / WARNING", srcLabel);
                break;

            case "info":
                BuildFilteredLines(items, lines, "INFO", "INFO / information", srcLabel);
                break;

            case "debug" or "trace":
                BuildFilteredLines(items, lines, "DEBUG", "DEBUG / TRACE", srcLabel);
                break;

            case "last" or "tail":
            {
                int count = 20;
                // The optional count is clamped to 1..500 and stays at 20 when the token is not a
                // number. For example, "last 0" gives 1, "last 9999" gives 500 and "last abc"
                // gives 20.
                if (parts.Length >= 2 && int.TryParse(parts[1], out int n))
                    count = Math.Clamp(n, 1, 500);
                var tail = lines.TakeLast(count).ToList();
                var allText = string.Join("\n", tail.Select(l => l.Raw));
                items.Add(new LauncherItem($"마지막 {tail.Count}줄 ({srcLabel})", "Enter 전체 복사",
                    null, ("copy", allText), null, Symbol: "\uE9D9"));
                foreach (var l in tail)
                    items.Add(BuildLineItem(l));
                break;
            }

            case "first" or "head":
            {
                int count = 20;
                if (parts.Length >= 2 && int.TryParse(parts[1], out int n))
                    count = Math.Clamp(n, 1, 500);
                var head = lines.Take(count).ToList();
                var allText = string.Join("\n", head.Select(l => l.Raw));
                items.Add(new LauncherItem($"처음 {head.Count}줄 ({srcLabel})", "Enter 전체 복사",
                    null, ("copy", allText), null, Symbol: "\uE9D9"));
                foreach (var l in head)
                    items.Add(BuildLineItem(l));
                break;
            }

            case "grep" or "find" or "search":
            {
                if (parts.Length < 2) { items.Add(ErrorItem("예: log grep Exception")); break; }
                // Rejoins the remaining tokens with single spaces, so runs of spaces in the
                // keyword collapse. "grep a   b" searches for "a b", ignoring case.
                var kw = string.Join(" ", parts[1..]);
                var hits = lines.Where(l => l.Raw.Contains(kw, StringComparison.OrdinalIgnoreCase)).ToList();
                var allText = string.Join("\n", hits.Select(l => l.Raw));
                items.Add(new LauncherItem($"'{kw}' 검색 결과: {hits.Count}줄", "Enter 전체 복사",
                    null, ("copy", allText), null, Symbol: "\uE9D9"));
                // Only the first 15 hits are listed. Both the header and the overflow item copy
                // every hit.
                foreach (var l in hits.Take(15))
                    items.Add(BuildLineItem(l));
                if (hits.Count > 15)
                    items.Add(new LauncherItem($"... ({hits.Count - 15}줄 더)", "Enter 전체 복사",
                        null, ("copy", allText), null, Symbol: "\uE9D9"));
                break;
            }

            case "stats":
                BuildStats(items, lines, src, srcLabel);
                break;

            case "exceptions" or "exception" or "ex":
            {
                // Works on the raw text rather than the parsed lines, because blocks span several
                // lines.
                var exLines = ExtractExceptions(src);
                items.Add(new LauncherItem($"예외 블록 {exLines.Count}개 발견", srcLabel,
                    null, null, null, Symbol: "\uE9D9"));
                for (int i = 0; i < exLines.Count; i++)
                {
                    // The block's first line serves as its preview. The subtitle counts the
                    // block's lines.
                    var preview = exLines[i].Split('\n')[0];
                    items.Add(new LauncherItem($"#{i + 1}  {TruncateStr(preview, 60)}",
                        $"{exLines[i].Split('\n').Length}줄",
                        null, ("copy", exLines[i]), null, Symbol: "\uE9D9"));
                }
                if (exLines.Count == 0)
                    items.Add(new LauncherItem("예외·스택트레이스 패턴 없음", "", null, null, null, Symbol: "\uE9D9"));
                break;
            }

            case "today":
            {
                // Matches today's date as a plain substring in either dash or slash form.
                var today  = DateTime.Today.ToString("yyyy-MM-dd");
                var todaySlashed = DateTime.Today.ToString("yyyy/MM/dd");
                var hits = lines.Where(l => l.Raw.Contains(today) || l.Raw.Contains(todaySlashed)).ToList();
                var allText = string.Join("\n", hits.Select(l => l.Raw));
                items.Add(new LauncherItem($"오늘({today}) {hits.Count}줄", "Enter 전체 복사",
                    null, ("copy", allText), null, Symbol: "\uE9D9"));
                foreach (var l in hits.Take(15))
                    items.Add(BuildLineItem(l));
                break;
            }

            default:
                // 아무 것도 매칭 안 되면 요약 표시
                BuildSummary(items, src, srcLabel);
                break;
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items whose Data is a two-element tuple with "copy" first and a string second do
        // anything here. Error and header items carry null Data and are ignored.
        if (item.Data is ("copy", string text))
        {
            try
            {
                // A clipboard failure is swallowed, so no notification is shown in that case.
                Application.Current.Dispatcher.Invoke(() => { Clipboard.SetText(text); });
                Services.NotificationService.Notify("Log", "클립보드에 복사했습니다.");
            }
            catch { }
        }
        return Task.CompletedTask;
    }

    // ─── 분석 함수 ──────────────────────────────────────────────────────────

    private static void BuildSummary(List<LauncherItem> items, string src, string label)
    {
        // Parses again from the raw text, because callers pass src rather than parsed lines.
        var lines = ParseLogLines(src);
        int errCount  = lines.Count(l => l.Level == "ERROR");
        int warnCount = lines.Count(l => l.Level == "WARN");
        int infoCount = lines.Count(l => l.Level == "INFO");
        int dbgCount  = lines.Count(l => l.Level == "DEBUG");
        int othCount  = lines.Count(l => l.Level == "OTHER");

        items.Add(new LauncherItem($"{label}  —  {lines.Count}줄",
            $"ERROR:{errCount}  WARN:{warnCount}  INFO:{infoCount}  DEBUG:{dbgCount}",
            null, null, null, Symbol: "\uE9D9"));

        // The ERROR and WARN hint rows appear only when that level has at least one line.
        if (errCount > 0)
            items.Add(new LauncherItem($"🔴 ERROR  {errCount}줄",
                "log error 서브커맨드로 상세 보기", null, null, null, Symbol: "\uE9D9"));
        if (warnCount > 0)
            items.Add(new LauncherItem($"🟡 WARN   {warnCount}줄",
                "log warn 서브커맨드로 상세 보기", null, null, null, Symbol: "\uE9D9"));

        // These rows copy just the number shown as their subtitle.
        items.Add(CopyItem($"전체 줄 수", lines.Count.ToString()));
        items.Add(CopyItem($"ERROR 줄", errCount.ToString()));
        items.Add(CopyItem($"WARN 줄", warnCount.ToString()));

        // 마지막 5줄 미리보기
        items.Add(new LauncherItem("── 마지막 5줄 ──", "", null, null, null, Symbol: "\uE9D9"));
        // A source that ends in a newline contributes an empty final line, which can show up here
        // as an untagged row.
        foreach (var l in lines.TakeLast(5))
            items.Add(BuildLineItem(l));
    }

    /// <summary>
    /// Filters on the exact level tag assigned by DetectLevel. The header row copying all hits is
    /// added even when there are none, followed by a "none" row.
    /// </summary>
    private static void BuildFilteredLines(List<LauncherItem> items, List<LogLine> lines,
        string level, string label, string? srcLabel)
    {
        var hits = lines.Where(l => l.Level == level).ToList();
        var allText = string.Join("\n", hits.Select(l => l.Raw));
        items.Add(new LauncherItem($"{label}  {hits.Count}줄 ({srcLabel})", "Enter 전체 복사",
            null, ("copy", allText), null, Symbol: "\uE9D9"));

        if (hits.Count == 0)
        {
            items.Add(new LauncherItem(label + " 줄이 없습니다", "", null, null, null, Symbol: "\uE9D9"));
            return;
        }

        foreach (var l in hits.Take(15))
            items.Add(BuildLineItem(l));

        if (hits.Count > 15)
            items.Add(new LauncherItem($"... ({hits.Count - 15}줄 더)", "Enter 전체 복사",
                null, ("copy", allText), null, Symbol: "\uE9D9"));
    }

    private static void BuildStats(List<LauncherItem> items, List<LogLine> lines, string src, string? label)
    {
        // The counts keep a fixed order ERROR, WARN, INFO, DEBUG, OTHER, and levels with zero
        // lines are skipped.
        var counts = new Dictionary<string, int>
        {
            ["ERROR"] = lines.Count(l => l.Level == "ERROR"),
            ["WARN"]  = lines.Count(l => l.Level == "WARN"),
            ["INFO"]  = lines.Count(l => l.Level == "INFO"),
            ["DEBUG"] = lines.Count(l => l.Level == "DEBUG"),
            ["OTHER"] = lines.Count(l => l.Level == "OTHER"),
        };

        items.Add(new LauncherItem("로그 통계 (" + label + ")", $"총 {lines.Count}줄", null, null, null, Symbol: "\uE9D9"));
        foreach (var (k, v) in counts.Where(kv => kv.Value > 0))
            items.Add(CopyItem(k, $"{v}줄  ({v * 100.0 / Math.Max(1, lines.Count):F1}%)"));

        // 날짜별 분포 (YYYY-MM-DD 패턴)
        var dateMap = new Dictionary<string, int>();
        foreach (var l in lines)
        {
            // Only the first date-like match on each line counts. The match is exactly ten
            // characters, so the slice keeps all of it, separators included; the same day written
            // with dashes and with slashes lands under two different keys.
            var m = DatePattern().Match(l.Raw);
            if (m.Success)
            {
                var d = m.Value[..10];
                dateMap[d] = dateMap.GetValueOrDefault(d) + 1;
            }
        }
        if (dateMap.Count > 0)
        {
            items.Add(new LauncherItem("── 날짜별 분포 ──", "", null, null, null, Symbol: "\uE9D9"));
            // Keys are sorted descending as strings, which for a single separator style puts the
            // five latest days first.
            foreach (var (d, cnt) in dateMap.OrderByDescending(kv => kv.Key).Take(5))
                items.Add(CopyItem(d, $"{cnt}줄"));
        }
    }

    /// <summary>
    /// A small state machine opens a block on a line containing "Exception" or "Error:", or on a
    /// trimmed line starting with "at " or "Caused by". It keeps appending while lines match those
    /// tests or start with "...". The first line that fails closes the block and is itself dropped.
    /// Consecutive exceptions with no ordinary line between them merge into one block.
    /// </summary>
    private static List<string> ExtractExceptions(string src)
    {
        var blocks = new List<string>();
        var lines = src.Split('\n');
        bool inBlock = false;
        var current = new System.Text.StringBuilder();

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            bool startsEx = line.Contains("Exception") || line.Contains("Error:") ||
                            line.TrimStart().StartsWith("at ") || line.TrimStart().StartsWith("Caused by");

            if (!inBlock && startsEx)
            {
                inBlock = true;
                current.Clear();
                current.AppendLine(line);
            }
            else if (inBlock)
            {
                if (startsEx || line.TrimStart().StartsWith("at ") || line.TrimStart().StartsWith("..."))
                {
                    current.AppendLine(line);
                }
                else
                {
                    if (current.Length > 0)
                        blocks.Add(current.ToString().Trim());
                    inBlock = false;
                    current.Clear();
                }
            }
        }
        // Flushes a block that is still open when the text ends, so a trailing stack trace is not
        // lost.
        if (inBlock && current.Length > 0)
            blocks.Add(current.ToString().Trim());

        return blocks;
    }

    // ─── 헬퍼 ────────────────────────────────────────────────────────────────

    private record LogLine(int No, string Level, string Raw);

    [GeneratedRegex(@"\d{4}[-/]\d{2}[-/]\d{2}")]
    private static partial Regex DatePattern();

    /// <summary>
    /// Splits on '\n' and strips a trailing '\r', so CRLF and LF text both parse. No is 1-based,
    /// and every line is kept, including blank ones, which come out as OTHER.
    /// </summary>
    private static List<LogLine> ParseLogLines(string src) =>
        src.Split('\n')
            .Select((raw, i) =>
            {
                var level = DetectLevel(raw);
                return new LogLine(i + 1, level, raw.TrimEnd('\r'));
            })
            .ToList();

    /// <summary>
    /// Makes two passes over LevelPatterns in the order ERROR, WARN, INFO, DEBUG. The first pass
    /// accepts only bracketed or colon-ending markers; the second accepts any pattern. So "[INFO]
    /// retry after error" is INFO, whereas a single pass would return ERROR via "error". Matching
    /// is ordinal and case-sensitive, which is why several casings are listed.
    /// </summary>
    private static string DetectLevel(string line)
    {
        foreach (var (lvl, pats) in LevelPatterns)
            if (pats.Any(pat => (pat.StartsWith('[') || pat.EndsWith(':')) && line.Contains(pat, StringComparison.Ordinal)))
                return lvl;
        foreach (var (lvl, pats) in LevelPatterns)
            if (pats.Any(pat => line.Contains(pat, StringComparison.Ordinal)))
                return lvl;
        return "OTHER";
    }

    /// <summary>
    /// Each row shows a level emoji and at most 80 characters of the line. The subtitle holds the
    /// line number and level, and Enter copies the full untrimmed line.
    /// </summary>
    private static LauncherItem BuildLineItem(LogLine l)
    {
        var tag = l.Level switch
        {
            "ERROR" => "🔴",
            "WARN"  => "🟡",
            "INFO"  => "🔵",
            "DEBUG" => "⚪",
            _       => "  ",
        };
        var preview = TruncateStr(l.Raw, 80);
        return new LauncherItem($"{tag} {preview}", $"줄 {l.No}  ({l.Level})",
            null, ("copy", l.Raw), null, Symbol: "\uE9D9");
    }

    /// <summary>
    /// Cuts only when the string is strictly longer than max. For example, a 100-character line
    /// becomes its first 80 characters plus "…".
    /// </summary>
    private static string TruncateStr(string s, int max) =>
        s.Length > max ? s[..max] + "…" : s;

    /// <summary>
    /// The subtitle and the copied text are the same value.
    /// </summary>
    private static LauncherItem CopyItem(string label, string value) =>
        new(label, value, null, ("copy", value), null, Symbol: "\uE9D9");

    /// <summary>
    /// Uses a different symbol and null Data, so selecting it copies nothing.
    /// </summary>
    private static LauncherItem ErrorItem(string msg) =>
        new(msg, "올바른 입력 형식을 확인하세요", null, null, null, Symbol: "\uE783");
}
