/*
 * Turns a cron query into launcher items. An empty query shows a usage hint and six sample
 * expressions. Otherwise an @ keyword is replaced by its five-field form, TryParseCron validates
 * the result, and Describe summarises it; up to five upcoming run times from GetNextRuns and one
 * row per field from DescribeField follow. Items whose data is a ("copy", text) tuple are the ones
 * ExecuteAsync acts on, putting the text on the clipboard through the WPF dispatcher. The matching
 * helpers parse fields with int.Parse unguarded, relying on TryParseCron having accepted the same
 * comma, slash and range grammar first.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// cron 표현식 → 사람이 읽을 수 있는 설명 + 다음 실행 시간.
/// 사용법: cron {표현식}
/// 예) cron 0 9 * * 1-5
///     cron */15 * * * *
///     cron @daily
/// </summary>
public class CronHandler : IActionHandler
{
    public string? Prefix => "cron";

    public PluginMetadata Metadata => new(
        Id:   "Cron",
        Name: "Cron",
        Description: "Cron 표현식 설명기 — 다음 실행 시간 · 한국어 설명",
        Version: "1.0",
        Author: "Contoso");

    // ─── 특수 키워드 ──────────────────────────────────────────────────────

    private static readonly Dictionary<string, string> SpecialKeywords =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["@yearly"] = "0 0 1 1 *",
            ["@annually"] = "0 0 1 1 *",
            ["@monthly"] = "0 0 1 * *",
            ["@weekly"] = "0 0 * * 0",
            ["@daily"] = "0 0 * * *",
            ["@midnight"] = "0 0 * * *",
            ["@hourly"] = "0 * * * *",
        };

    /// <summary>
    /// Only the first six entries are shown, via Take(6) on empty input, so the last four are not
    /// displayed by this handler.
    /// </summary>
    private static readonly (string Expr, string Desc)[] CommonExamples =
    [
        ("* * * * *", "매 분 실행"),
        ("0 * * * *", "매 시간 정각"),
        ("0 9 * * *", "매일 오전 9시"),
        ("0 9 * * 1-5", "평일 오전 9시"),
        ("0 0 * * *", "매일 자정"),
        ("0 0 1 * *", "매월 1일 자정"),
        ("0 0 1 1 *", "매년 1월 1일"),
        ("*/5 * * * *", "5분마다"),
        ("0 9,18 * * 1-5", "평일 오전 9시·오후 6시"),
        ("30 23 * * 5", "매주 금요일 오후 11시 30분"),
    ];

    // ─── GetItemsAsync ────────────────────────────────────────────────────

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Keyword lookup below uses the whole trimmed query, case-insensitively, so "@DAILY"
        // resolves but "@daily x" does not and then fails parsing.
        var trimmed = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(trimmed))
        {
            // This hint carries no data, so ExecuteAsync ignores it when chosen.
            items.Add(new LauncherItem(
                "Cron 표현식 설명기",
                "예: cron 0 9 * * 1-5  /  cron @daily  /  cron */15 * * * *",
                null, null, null, "\uE823"));
            // 예시 제공
            foreach (var (expr, desc) in CommonExamples.Take(6))
            {
                // The ("copy", expr) tuple is the exact shape ExecuteAsync checks for.
                items.Add(new LauncherItem(
                    expr,
                    desc,
                    null,
                    ("copy", expr),
                    null,
                    "\uE823"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 특수 키워드 처리
        var resolvedExpr = trimmed;
        if (SpecialKeywords.TryGetValue(trimmed, out var special))
            resolvedExpr = special;

        // 파싱 시도
        if (!TryParseCron(resolvedExpr, out var cron))
        {
            // The message quotes the raw input, not the keyword-resolved expression.
            items.Add(new LauncherItem(
                "파싱 실패",
                $"'{trimmed}'은 유효한 cron 표현식이 아닙니다. 형식: 분 시 일 월 요일",
                null, null, null, "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        var description = Describe(cron);
        // The copy payload is the resolved form, so choosing the result of "cron @daily" copies "0
        // 0 * * *".
        items.Add(new LauncherItem(
            description,
            $"표현식: {resolvedExpr}  · Enter 복사",
            null,
            ("copy", resolvedExpr),
            null,
            "\uE823"));

        // 다음 실행 시각 (최대 5개)
        var nextRuns = GetNextRuns(cron, DateTime.Now, 5);
        // The list can be empty even for a valid expression: "0 0 30 2 *" passes validation
        // because 30 ≤ 31 but never matches, so the header is skipped.
        if (nextRuns.Count > 0)
        {
            items.Add(new LauncherItem("─ 다음 실행 시간 ─", "", null, null, null, "\uE823"));
            foreach (var dt in nextRuns)
            {
                var relative = GetRelativeTime(dt);
                // "ddd" uses the current culture's day abbreviation; the copied text always ends
                // in ":00" because GetNextRuns zeroes the seconds.
                items.Add(new LauncherItem(
                    dt.ToString("yyyy-MM-dd HH:mm (ddd)"),
                    relative,
                    null,
                    ("copy", dt.ToString("yyyy-MM-dd HH:mm:ss")),
                    null,
                    "\uE823"));
            }
        }

        // 각 필드 설명 추가
        items.Add(new LauncherItem("─ 필드 분석 ─", "", null, null, null, "\uE823"));
        // These rows use DescribeField for every field, so the weekday row shows numbers such as
        // "1~5요일" rather than the day names Describe produces.
        items.Add(new LauncherItem("분", DescribeField(cron.Minute, 0, 59, "분"), null, null, null, "\uE823"));
        items.Add(new LauncherItem("시", DescribeField(cron.Hour, 0, 23, "시"), null, null, null, "\uE823"));
        items.Add(new LauncherItem("일", DescribeField(cron.Day, 1, 31, "일"), null, null, null, "\uE823"));
        items.Add(new LauncherItem("월", DescribeField(cron.Month, 1, 12, "월"), null, null, null, "\uE823"));
        items.Add(new LauncherItem("요일", DescribeField(cron.DayOfWeek, 0, 7, "요일"), null, null, null, "\uE823"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    // ─── ExecuteAsync ─────────────────────────────────────────────────────

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Matching through ITuple accepts the value tuples built above; any other data shape falls
        // through and nothing happens.
        if (item.Data is ITuple { Length: 2 } tuple &&
            tuple[0] is "copy" &&
            tuple[1] is string text)
        {
            try
            {
                // Invoke runs the clipboard call synchronously on the UI thread, so an exception
                // it throws reaches the catch below and triggers the failure notice.
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text));
                TortaRio.Services.NotificationService.Notify("Cron", "클립보드에 복사했습니다.");
            }
            catch
            {
                TortaRio.Services.NotificationService.Notify("Cron", "클립보드 복사에 실패했습니다.");
            }
        }
        return Task.CompletedTask;
    }

    // ─── CRON 파서 ────────────────────────────────────────────────────────

    private record CronExpr(
        string Minute,
        string Hour,
        string Day,
        string Month,
        string DayOfWeek);

    private static bool TryParseCron(string expr, out CronExpr result)
    {
        // The out parameter must be assigned before any early false return, hence the all-wildcard
        // placeholder.
        result = new CronExpr("*", "*", "*", "*", "*");
        // Only spaces separate fields; input with any other field count, including a six-field
        // form with seconds, is rejected by the next check.
        var parts = expr.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 5) return false;

        // 기본 형식 검증
        if (!IsValidCronField(parts[0], 0, 59)) return false;
        if (!IsValidCronField(parts[1], 0, 23)) return false;
        if (!IsValidCronField(parts[2], 1, 31)) return false;
        if (!IsValidCronField(parts[3], 1, 12)) return false;
        // The weekday range is 0 to 7 so that both 0 and 7 can denote Sunday.
        if (!IsValidCronField(parts[4], 0, 7)) return false;

        result = new CronExpr(parts[0], parts[1], parts[2], parts[3], parts[4]);
        return true;
    }

    /// <summary>
    /// A field is "*" or a comma list whose parts are a step (base "*" or an integer, step ≥ 1), a
    /// range, or a single value. A part containing both '/' and '-', such as "1-5/2", fails because
    /// "1-5" is not an integer.
    /// </summary>
    private static bool IsValidCronField(string field, int min, int max)
    {
        if (field == "*") return true;
        foreach (var part in field.Split(','))
        {
            if (part.Contains('/'))
            {
                var slashParts = part.Split('/');
                if (slashParts.Length != 2) return false;
                if (slashParts[0] != "*" && !int.TryParse(slashParts[0], out _)) return false;
                if (!int.TryParse(slashParts[1], out var step) || step < 1) return false;
            }
            else if (part.Contains('-'))
            {
                var rangeParts = part.Split('-');
                if (rangeParts.Length != 2) return false;
                if (!int.TryParse(rangeParts[0], out var lo) || !int.TryParse(rangeParts[1], out var hi))
                    return false;
                // Ranges must ascend, so a wrap-around such as "22-2" is rejected.
                if (lo < min || hi > max || lo > hi) return false;
            }
            else
            {
                if (!int.TryParse(part, out var v)) return false;
                if (v < min || v > max) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Checks every minute from the next whole minute up to 366 days ahead. When both day and
    /// weekday are restricted either may match; otherwise the "*" side always matches and the AND
    /// reduces to the restricted one. For "0 9 * * 1-5" searched from Friday 10:30, the first
    /// result is Monday 09:00.
    /// </summary>
    private static List<DateTime> GetNextRuns(CronExpr cron, DateTime from, int count)
    {
        var results = new List<DateTime>();
        // 분 단위로 탐색 (최대 1년치)
        var cur = from.AddSeconds(-from.Second).AddMinutes(1);
        // The limit bounds the scan; a yearly schedule such as "0 0 1 1 *" returns at most two of
        // the five requested runs.
        var limit = from.AddDays(366);

        while (results.Count < count && cur < limit)
        {
            if (MatchesMonth(cron.Month, cur.Month) &&
                (cron.Day != "*" && cron.DayOfWeek != "*"
                    ? MatchesDay(cron.Day, cur.Day) || MatchesDayOfWeek(cron.DayOfWeek, (int)cur.DayOfWeek)
                    : MatchesDay(cron.Day, cur.Day) && MatchesDayOfWeek(cron.DayOfWeek, (int)cur.DayOfWeek)) &&
                MatchesHour(cron.Hour, cur.Hour) &&
                MatchesMinute(cron.Minute, cur.Minute))
            {
                // Stepping one minute after a match lets "* * * * *" return five consecutive
                // minutes.
                results.Add(cur);
                cur = cur.AddMinutes(1);
            }
            else
            {
                cur = AdvanceCron(cron, cur);
            }
        }
        return results;
    }

    /// <summary>
    /// Returns the next minute regardless of cron, so the scan visits every minute one by one.
    /// </summary>
    private static DateTime AdvanceCron(CronExpr cron, DateTime dt)
    {
        // 단순 1분 단위 진행 (간결성 우선)
        return dt.AddMinutes(1);
    }

    private static bool MatchesField(string field, int value, int min, int max)
    {
        if (field == "*") return true;
        foreach (var part in field.Split(','))
        {
            if (part.Contains('/'))
            {
                var sp = part.Split('/');
                int step = int.Parse(sp[1]);
                int start = sp[0] == "*" ? min : int.Parse(sp[0]);
                for (int v = start; v <= max; v += step)
                    if (v == value) return true;
            }
            else if (part.Contains('-'))
            {
                var rp = part.Split('-');
                int lo = int.Parse(rp[0]), hi = int.Parse(rp[1]);
                if (value >= lo && value <= hi) return true;
            }
            else
            {
                if (int.Parse(part) == value) return true;
            }
        }
        return false;
    }

    private static bool MatchesMinute(string f, int v) => MatchesField(f, v, 0, 59);
    private static bool MatchesHour(string f, int v) => MatchesField(f, v, 0, 23);
    private static bool MatchesDay(string f, int v) => MatchesField(f, v, 1, 31);
    private static bool MatchesMonth(string f, int v) => MatchesField(f, v, 1, 12);
    /// <summary>
    /// DateTime.DayOfWeek gives 0 for Sunday, so a Sunday is rechecked as 7: for "5-7", 0 is
    /// outside 5..7 but 7 is inside, so Sunday matches.
    /// </summary>
    private static bool MatchesDayOfWeek(string f, int v)
    {
        if (f == "*") return true;
        // 0=일요일~6=토요일 (SUN=0 또는 7 모두 허용)
        return MatchesField(f, v, 0, 7) || (v == 0 && MatchesField(f, 7, 0, 7));
    }

    // ─── 사람이 읽을 수 있는 설명 ─────────────────────────────────────────

    private static string Describe(CronExpr c)
    {
        // For "0 9 * * 1-5" the composed text below is "월~금요일 9시 0분 실행"; the parts appear in the
        // order month, day, weekday, hour, minute.
        var minDesc = c.Minute == "*" ? "매 분" : DescribeField(c.Minute, 0, 59, "분");
        var hourDesc = c.Hour == "*" ? "매 시간" : DescribeField(c.Hour, 0, 23, "시");
        var dayDesc = c.Day == "*" ? "" : DescribeField(c.Day, 1, 31, "일");
        var monthDesc = c.Month == "*" ? "" : DescribeField(c.Month, 1, 12, "월");
        var dayOfWeekDesc = c.DayOfWeek == "*" ? "" : DescribeWeekday(c.DayOfWeek);

        // 흔한 패턴 — 요약 표현
        if (c.Minute == "0" && c.Hour == "0" && c.Day == "*" && c.Month == "*" && c.DayOfWeek == "*")
            return "매일 자정(00:00)";
        // These shortcut texts need exact field strings, so an equivalent such as "00 * * * *"
        // gets the composed sentence instead.
        if (c.Minute == "0" && c.Hour == "*" && c.Day == "*" && c.Month == "*" && c.DayOfWeek == "*")
            return "매 시간 정각";
        if (c.Minute == "*" && c.Hour == "*" && c.Day == "*" && c.Month == "*" && c.DayOfWeek == "*")
            return "매 분 실행";

        // 조합 문장
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrEmpty(monthDesc)) { sb.Append(monthDesc); sb.Append(' '); }
        if (!string.IsNullOrEmpty(dayDesc)) { sb.Append(dayDesc); sb.Append(' '); }
        if (!string.IsNullOrEmpty(dayOfWeekDesc)) { sb.Append(dayOfWeekDesc); sb.Append(' '); }
        sb.Append(hourDesc);
        sb.Append(' ');
        sb.Append(minDesc);
        sb.Append(" 실행");

        return sb.ToString().Trim();
    }

    private static string DescribeField(string field, int min, int max, string unit)
    {
        if (field == "*") return $"모든 {unit}";
        if (field.StartsWith("*/"))
            return $"{field[2..]}{unit}마다";
        if (field.Contains('-'))
        {
            var rp = field.Split('-');
            return $"{rp[0]}~{rp[1]}{unit}";
        }
        if (field.Contains(','))
        {
            // Splitting and rejoining on ',' reproduces the field unchanged, so "9,18" for hours
            // gives "9,18시".
            return string.Join(",", field.Split(',')) + unit;
        }
        return field + unit;
    }

    private static string DescribeWeekday(string field)
    {
        // 0=일, 1=월, 2=화, 3=수, 4=목, 5=금, 6=토, 7=일
        string[] days = ["일", "월", "화", "수", "목", "금", "토", "일"];
        if (field.Contains('-'))
        {
            var rp = field.Split('-');
            if (int.TryParse(rp[0], out int a) && int.TryParse(rp[1], out int b))
                return $"{days[a]}~{days[Math.Min(b, 7)]}요일";
        }
        if (field.Contains(','))
        {
            var names = field.Split(',')
                .Where(p => int.TryParse(p, out _))
                .Select(p => days[int.Parse(p) % 8]);
            return string.Join(",", names) + "요일";
        }
        if (int.TryParse(field, out int d))
            return $"{days[d % 8]}요일";
        return field;
    }

    private static string GetRelativeTime(DateTime dt)
    {
        // Measured against a fresh DateTime.Now, and the casts truncate. A gap of 1 day 3 hours 20
        // minutes reads "1일 3시간 후", 2 hours 5 minutes reads "2시간 5분 후", and a run at the next
        // minute boundary within 60 seconds reads "1분 이내".
        var diff = dt - DateTime.Now;
        if (diff.TotalMinutes < 1) return "1분 이내";
        if (diff.TotalHours < 1) return $"{(int)diff.TotalMinutes}분 후";
        if (diff.TotalDays < 1) return $"{(int)diff.TotalHours}시간 {diff.Minutes}분 후";
        if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}일 {diff.Hours}시간 후";
        return $"{(int)diff.TotalDays}일 후";
    }
}
