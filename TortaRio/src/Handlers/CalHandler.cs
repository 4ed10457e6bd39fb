/*
 * Answers launcher queries under the "cal" prefix with Korean calendar items built from a fixed
 * holiday table and weekend rules. GetItemsAsync trims the query and tries, in order, the keywords
 * next, workdays and today, then a full date, then a year and month, and otherwise falls back to
 * the current month. Each item meant to be acted on carries a ("copy", text) tuple in Data, which
 * ExecuteAsync later reads to place that text on the clipboard. Workday counts come from
 * IsWorkday, which treats table holidays, Saturdays and Sundays alike as days off. The only shared
 * state is the static table, which no method changes, so calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// "cal" prefix handler — 한국 달력 / 공휴일 / 업무일.
///
///   cal             → 이번달 공휴일 + 업무일 수
///   cal next        → 다음 공휴일 5개 + D-일수
///   cal 2025-06     → 특정 월 상세
///   cal workdays    → 이번달 업무일 수
///   cal today       → 오늘이 공휴일인지 확인
/// </summary>
public class CalHandler : IActionHandler
{
    /// <summary>
    /// Queries routed here arrive with this prefix already removed, so GetItemsAsync matches only
    /// the remainder, such as "next" or an empty string.
    /// </summary>
    public string Prefix => "cal";

    /// <summary>
    /// Returns a fresh metadata record on each read, not a cached instance.
    /// </summary>
    public PluginMetadata Metadata => new(
        "한국 달력",
        "공휴일·업무일 달력 — 이번달 · 다음 공휴일 · 업무일 계산",
        "1.0", "AX");

    // ── 공휴일 데이터 (2024–2027) ─────────────────────────────────────────────

    private static readonly Dictionary<DateOnly, string> Holidays = new Dictionary<DateOnly, string>
    {
        // 2024
        { new(2024, 1, 1),   "신정" },
        { new(2024, 2, 9),   "설날연휴" },
        { new(2024, 2, 10),  "설날" },
        { new(2024, 2, 11),  "설날연휴" },
        { new(2024, 2, 12),  "대체공휴일" },
        { new(2024, 3, 1),   "삼일절" },
        { new(2024, 4, 10),  "국회의원선거" },
        { new(2024, 5, 5),   "어린이날" },
        { new(2024, 5, 6),   "대체공휴일" },
        { new(2024, 5, 15),  "부처님오신날" },
        { new(2024, 6, 6),   "현충일" },
        { new(2024, 8, 15),  "광복절" },
        { new(2024, 9, 16),  "추석연휴" },
        { new(2024, 9, 17),  "추석" },
        { new(2024, 9, 18),  "추석연휴" },
        { new(2024, 10, 3),  "개천절" },
        { new(2024, 10, 9),  "한글날" },
        { new(2024, 12, 25), "크리스마스" },

        // 2025
        { new(2025, 1, 1),   "신정" },
        { new(2025, 1, 28),  "설날연휴" },
        { new(2025, 1, 29),  "설날" },
        { new(2025, 1, 30),  "설날연휴" },
        { new(2025, 3, 1),   "삼일절" },
        { new(2025, 3, 3),   "대체공휴일" },
        { new(2025, 5, 5),   "어린이날" },
        { new(2025, 5, 6),   "부처님오신날" },
        { new(2025, 6, 6),   "현충일" },
        { new(2025, 8, 15),  "광복절" },
        { new(2025, 10, 3),  "개천절" },
        { new(2025, 10, 5),  "추석연휴" },
        { new(2025, 10, 6),  "추석" },
        { new(2025, 10, 7),  "추석연휴" },
        { new(2025, 10, 8),  "대체공휴일" },
        { new(2025, 10, 9),  "한글날" },
        { new(2025, 12, 25), "크리스마스" },

        // 2026 설날·추석 확정분
        { new(2026, 1, 1),   "신정" },
        { new(2026, 2, 16),  "설날연휴" },
        { new(2026, 2, 17),  "설날" },
        { new(2026, 2, 18),  "설날연휴" },
        { new(2026, 3, 1),   "삼일절" },
        { new(2026, 3, 2),   "대체공휴일" },
        { new(2026, 5, 5),   "어린이날" },
        { new(2026, 5, 24),  "부처님오신날" },
        { new(2026, 5, 25),  "대체공휴일" },  // 부처님오신날 일요일
        { new(2026, 6, 6),   "현충일" },
        { new(2026, 6, 8),   "대체공휴일" },
        { new(2026, 8, 15),  "광복절" },
        { new(2026, 8, 17),  "대체공휴일" },  // 광복절 토요일
        { new(2026, 9, 24),  "추석연휴" },
        { new(2026, 9, 25),  "추석" },
        { new(2026, 9, 26),  "추석연휴" },
        { new(2026, 10, 3),  "개천절" },
        { new(2026, 10, 5),  "대체공휴일" },  // 개천절 토요일
        { new(2026, 10, 9),  "한글날" },
        { new(2026, 12, 25), "크리스마스" },

        // 2027 설날·추석 확정분
        { new(2027, 1, 1),   "신정" },
        { new(2027, 2, 7),   "설날연휴" },
        { new(2027, 2, 8),   "설날" },
        { new(2027, 2, 9),   "설날연휴" },
        { new(2027, 3, 1),   "삼일절" },
        { new(2027, 5, 5),   "어린이날" },
        { new(2027, 5, 13),  "부처님오신날" },
        { new(2027, 6, 6),   "현충일" },
        { new(2027, 6, 7),   "대체공휴일" },  // 현충일 일요일
        { new(2027, 8, 15),  "광복절" },
        { new(2027, 8, 16),  "대체공휴일" },  // 광복절 일요일
        { new(2027, 9, 13),  "추석연휴" },
        { new(2027, 9, 14),  "추석" },
        { new(2027, 9, 15),  "추석연휴" },
        { new(2027, 10, 3),  "개천절" },
        { new(2027, 10, 4),  "대체공휴일" },  // 개천절 일요일
        { new(2027, 10, 9),  "한글날" },
        { new(2027, 12, 25), "크리스마스" },
        { new(2027, 12, 27), "대체공휴일" },  // 크리스마스 토요일
    };

    /// <summary>
    /// Indexed by the DayOfWeek enum value, which starts at Sunday = 0, so the array must also
    /// begin with Sunday.
    /// </summary>
    private static readonly string[] DayNames = ["일", "월", "화", "수", "목", "금", "토"];

    // ── IActionHandler ────────────────────────────────────────────────────────

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Trimming lets " next " match the keyword and lets an all-space query take the empty
        // branch below.
        var q     = query.Trim();
        // Taken from the local clock, so every D-count and remaining-workday figure depends on the
        // machine's time zone.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var items = new List<LauncherItem>();

        // ── 빈 쿼리 → 이번 달 목록 ───────────────────────────────────────────
        if (string.IsNullOrWhiteSpace(q))
        {
            // An empty query shows the current month, with remaining workdays counted from today.
            BuildMonthItems(today.Year, today.Month, today, items);
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── next → 다음 공휴일 ────────────────────────────────────────────────
        if (q.Equals("next", StringComparison.OrdinalIgnoreCase))
        {
            // Header item with no Data, so choosing it copies nothing.
            items.Add(new LauncherItem("다음 공휴일 5개", "D-N일 표시  ·  Enter: 클립보드 복사",
                null, null, null, "\uE787"));

            // The strict greater-than leaves out a holiday that falls today, and Take(5) yields
            // fewer than five once the table runs out, down to just the header.
            var nextFive = Holidays.Keys
                .Where(d => d > today)
                .OrderBy(d => d)
                .Take(5);

            foreach (var date in nextFive)
            {
                // DayNumber difference gives whole days, so a holiday three days ahead shows D-3;
                // it is never zero because today is excluded above.
                int   dNum  = date.DayNumber - today.DayNumber;
                string name = Holidays[date];
                string dow  = DayOfWeekKor(date.DayOfWeek);
                string line = $"{date:yyyy-MM-dd} ({dow}) — {name}  D-{dNum}일";
                items.Add(new LauncherItem(
                    line,
                    "Enter: 클립보드 복사",
                    null,
                    Data: ("copy", $"{date:yyyy-MM-dd} {name}"),
                    Symbol: "\uE787"));
            }

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── workdays → 이번달 업무일 수 ──────────────────────────────────────
        if (q.Equals("workdays", StringComparison.OrdinalIgnoreCase))
        {
            // Total counts the whole month, while remaining runs from today to the last day
            // inclusive, so a workday today still counts as remaining.
            int total = CountWorkdays(today.Year, today.Month);
            int remaining = CountWorkdaysFrom(today, new DateOnly(
                today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month)));

            items.Add(new LauncherItem(
                $"{today.Year}년 {today.Month}월 업무일 — 총 {total}일",
                $"오늘 기준 잔여 업무일: {remaining}일",
                null,
                Data: ("copy", $"{today.Year}년 {today.Month}월 업무일: 총 {total}일, 잔여 {remaining}일"),
                Symbol: "\uE787"));

            // 이번 달 공휴일 목록 첨부
            var holidaysThisMonth = Holidays
                .Where(kv => kv.Key.Year == today.Year && kv.Key.Month == today.Month)
                .OrderBy(kv => kv.Key);

            // The query is deferred, so this loop and the Any check below each rerun the filter;
            // both see the same result because the table never changes.
            foreach (var kv in holidaysThisMonth)
            {
                string line = $"🎌 {kv.Key.Day}일 ({DayOfWeekKor(kv.Key.DayOfWeek)}) — {kv.Value}";
                items.Add(new LauncherItem(line, "Enter: 클립보드 복사", null,
                    Data: ("copy", $"{kv.Key:yyyy-MM-dd} {kv.Value}"), Symbol: "\uE787"));
            }

            if (!holidaysThisMonth.Any())
                items.Add(new LauncherItem("이번 달 공휴일 없음", "", null, null, null, "\uE787"));

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── today → 오늘 공휴일 여부 확인 ────────────────────────────────────
        if (q.Equals("today", StringComparison.OrdinalIgnoreCase))
        {
            // A table holiday takes priority over a weekend, so a holiday on a Saturday is
            // reported by its name rather than as a weekend.
            bool isHoliday = Holidays.TryGetValue(today, out var hName);
            bool isWeekend = today.DayOfWeek == DayOfWeek.Saturday || today.DayOfWeek == DayOfWeek.Sunday;
            string status = isHoliday ? $"공휴일 ({hName})" : isWeekend ? "주말" : "평일 (업무일)";

            items.Add(new LauncherItem(
                $"{today:yyyy-MM-dd} ({DayOfWeekKor(today.DayOfWeek)}) — {status}",
                "Enter: 클립보드 복사",
                null,
                Data: ("copy", $"{today:yyyy-MM-dd} ({DayOfWeekKor(today.DayOfWeek)}) {status}"),
                Symbol: "\uE787"));

            // Searches strictly after today, so if today is itself a holiday the next one listed
            // is a later date.
            var nextHoliday = Holidays.Keys
                .Where(d => d > today)
                .OrderBy(d => d)
                .FirstOrDefault();

            // FirstOrDefault returns the default DateOnly when no later holiday exists, and that
            // value can never be a real future date, so this test detects an empty result.
            if (nextHoliday != default)
            {
                int dNum = nextHoliday.DayNumber - today.DayNumber;
                items.Add(new LauncherItem(
                    $"다음 공휴일: {nextHoliday:yyyy-MM-dd} ({DayOfWeekKor(nextHoliday.DayOfWeek)}) — {Holidays[nextHoliday]}  D-{dNum}일",
                    "",
                    null,
                    Data: ("copy", $"{nextHoliday:yyyy-MM-dd} {Holidays[nextHoliday]}"),
                    Symbol: "\uE787"));
            }

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 특정 날짜 (yyyy-MM-dd, yyyy/MM/dd, yyyyMMdd) ────────────────────
        if (DateOnly.TryParseExact(q, ["yyyy-MM-dd", "yyyy/MM/dd", "yyyyMMdd"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly specificDate))
        {
            // 개별 날짜 체크 (yyyy-MM-dd 형식)
            bool isHoliday = Holidays.TryGetValue(specificDate, out var hName);
            // Uses the same status rule as the today branch, holiday before weekend, but applies
            // it to any parsed date; dates outside the table's years are judged only by weekday.
            bool isWeekend = specificDate.DayOfWeek == DayOfWeek.Saturday
                          || specificDate.DayOfWeek == DayOfWeek.Sunday;
            string status  = isHoliday ? $"공휴일 ({hName})" : isWeekend ? "주말" : "평일 (업무일)";

            items.Add(new LauncherItem(
                $"{specificDate:yyyy-MM-dd} ({DayOfWeekKor(specificDate.DayOfWeek)}) — {status}",
                "Enter: 클립보드 복사",
                null,
                Data: ("copy", $"{specificDate:yyyy-MM-dd} ({DayOfWeekKor(specificDate.DayOfWeek)}) {status}"),
                Symbol: "\uE787"));

            // A full date returns here, so an eight-digit yyyyMMdd query never reaches the
            // year-month parsing below.
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 년월 패턴 체크
        if (DateOnly.TryParseExact(q + "-01", ["yyyy-MM-dd", "yyyy/MM/dd", "yyyyMM-dd"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly monthDate)
            || TryParseYearMonth(q, out monthDate))
        {
            // Reached when the query plus "-01" parses as yyyy-MM-dd or yyyyMM-dd; a slash form
            // like yyyy/MM becomes yyyy/MM-01, which matches neither format, so TryParseYearMonth
            // handles it instead.
            BuildMonthItems(monthDate.Year, monthDate.Month, today, items);
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 날짜나 키워드가 아닌 경우 → 이번 달 표시
        BuildMonthItems(today.Year, today.Month, today, items);
        // Any unrecognised text also shows the current month instead of an empty list.
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    // ── ExecuteAsync ──────────────────────────────────────────────────────────

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Matches the Data tuples built in GetItemsAsync through ITuple; header and placeholder
        // items have null Data and fall through with no action.
        if (item.Data is ITuple t && t.Length == 2 && t[0] is string action && action == "copy"
            && t[1] is string text)
        {
            try
            {
                // WPF's Clipboard must be used on an STA thread, so the call is marshalled to the
                // application's UI dispatcher and waits for it to finish.
                System.Windows.Application.Current.Dispatcher.Invoke(
                    () => System.Windows.Clipboard.SetText(text));
                // Reached only when SetText returned without throwing.
                TortaRio.Services.NotificationService.Notify("달력", "클립보드에 복사했습니다.");
            }
            catch { TortaRio.Services.NotificationService.Notify("달력", "클립보드에 복사하지 못했습니다."); }
        }

        // Completes synchronously whether or not a copy was attempted.
        return Task.CompletedTask;
    }

    // ── 내부 헬퍼 ─────────────────────────────────────────────────────────────

    private static bool IsHoliday(DateOnly d) =>
        Holidays.ContainsKey(d) || d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday;

    /// <summary>
    /// A workday is any day that is neither in the table nor a Saturday or Sunday; a 30-day month
    /// with 8 weekend days and 1 weekday holiday gives 21 workdays.
    /// </summary>
    private static bool IsWorkday(DateOnly d) => !IsHoliday(d);

    /// <summary>
    /// Walks every day of the month, from 1 to DaysInMonth, and counts the workdays.
    /// </summary>
    private static int CountWorkdays(int year, int month)
    {
        int days = DateTime.DaysInMonth(year, month);
        int count = 0;
        for (int day = 1; day <= days; day++)
        {
            var d = new DateOnly(year, month, day);
            if (IsWorkday(d)) count++;
        }
        return count;
    }

    /// <summary>
    /// Both ends are inclusive, and if from is after to the loop never runs and the result is 0.
    /// </summary>
    private static int CountWorkdaysFrom(DateOnly from, DateOnly to)
    {
        int count = 0;
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            if (IsWorkday(d)) count++;
        }
        return count;
    }

    /// <summary>
    /// Converts an enum value to its single-character Korean weekday name through the Sunday-first
    /// array.
    /// </summary>
    private static string DayOfWeekKor(DayOfWeek dow) => DayNames[(int)dow];

    /// <summary>yyyy-MM 또는 yyyyMM 형식을 파싱.</summary>
    private static bool TryParseYearMonth(string q, out DateOnly result)
    {
        // Set first because out parameters must be assigned on every path, including failure.
        result = default;

        // "yyyy-MM" 또는 "yyyy/MM"
        foreach (var fmt in new[] { "yyyy-MM", "yyyy/MM" })
        {
            // DateTime parsing supplies a year and month; the result is pinned to day 1 so callers
            // get the month's start.
            if (DateTime.TryParseExact(q, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
            {
                result = new DateOnly(dt.Year, dt.Month, 1);
                return true;
            }
        }

        // "yyyyMM"
        if (q.Length == 6 && int.TryParse(q[..4], out int year))
        {
            // Everything after the first four characters is the month; a value such as 13 or 00
            // fails the range check and the method returns false.
            string mStr = q[4..];
            if (int.TryParse(mStr, out int month) && month is >= 1 and <= 12)
            {
                result = new DateOnly(year, month, 1);
                return true;
            }
        }

        return false;
    }

    /// <summary>특정 월 상세 목록 빌드.</summary>
    private static void BuildMonthItems(int year, int month, DateOnly today, List<LauncherItem> items)
    {
        // Counts workdays over the whole month, whatever today is.
        int total     = CountWorkdays(year, month);
        DateOnly last = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        // For the current month, remaining counts from today through the last day; a future month
        // gets the full total, and a past month gets 0.
        int remaining = today.Year == year && today.Month == month
            ? CountWorkdaysFrom(today, last)
            : (today < new DateOnly(year, month, 1) ? total : 0);

        // 업무일 통계
        string headLine = $"{year}년 {month}월 · 업무일 {total}일";
        // The remaining figure is shown only for the current month, since for other months it is
        // simply the total or zero.
        if (today.Year == year && today.Month == month)
            headLine += $" (잔여 {remaining}일)";

        // Copying this item copies the headline text exactly as shown.
        items.Add(new LauncherItem(
            headLine,
            "공휴일 목록  ·  Enter: 클립보드 복사",
            null,
            Data: ("copy", headLine),
            Symbol: "\uE787"));

        // 이번 달 공휴일 목록
        var monthHolidays = Holidays
            .Where(kv => kv.Key.Year == year && kv.Key.Month == month)
            .OrderBy(kv => kv.Key)
            .ToList();

        // A month with no table holidays, including every month outside the table's years, gets
        // one placeholder item with no Data.
        if (monthHolidays.Count == 0)
        {
            items.Add(new LauncherItem("공휴일 없음", "", null, null, null, "\uE787"));
            return;
        }

        foreach (var kv in monthHolidays)
        {
            // Same line format as in the workdays branch, so both lists look alike and copy the
            // same yyyy-MM-dd name text.
            string line = $"🎌 {kv.Key.Day}일 ({DayOfWeekKor(kv.Key.DayOfWeek)}) — {kv.Value}";
            items.Add(new LauncherItem(
                line,
                "Enter: 클립보드 복사",
                null,
                Data: ("copy", $"{kv.Key:yyyy-MM-dd} {kv.Value}"),
                Symbol: "\uE787"));
        }
    }
}
