/*
 * Turns a date or keyword into launcher rows. A past or present date gives age figures, and a
 * future date, a holiday keyword or a "next <weekday>" phrase gives D-day figures. GetItemsAsync
 * tries the keyword table, then the weekday phrase, then TryParseDate, and passes the date to
 * BuildAgeItems or BuildDdayItems, which yield rows lazily. ExecuteAsync acts only on rows whose
 * Data is a ("copy", text) tuple and puts that text on the clipboard. Every comparison uses
 * DateTime.Today, so results shift at local midnight.
 */
using System.Globalization;
using System.Windows;
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 나이 계산 & D-day 핸들러. "age " 프리픽스.
///
/// 사용법:
///   age 1990-05-15        → 만 나이·연나이 계산
///   age 1990.05.15        → 날짜 구분자 . 허용
///   age 19900515          → 숫자만
///   age 2025-12-25        → 미래 날짜면 D-day 계산
///   age christmas         → 크리스마스 D-day
///   age newyear           → 새해 D-day
///   age 설날 / chuseok    → 음력 명절 (최근 날짜 기준)
///   age next monday       → 다음 요일 D-day
///
/// 결과: 만 나이 · 한국 나이 · 경과 일수 · 경과 개월 · 다음 생일
/// </summary>
public class AgeHandler : IActionHandler
{
    public string Prefix => "age";

    public PluginMetadata Metadata => new(
        Id:   "Age",
        Name: "Age",
        Description: "나이·D-day 계산기 — 만 나이 · 한국 나이 · D-day",
        Version: "1.0",
        Author: "AX");

    // ── 특수 키워드 ──────────────────────────────────────────────
    private static readonly Dictionary<string, Func<DateTime, DateTime>> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["christmas"] = t => new DateTime(t.Month > 12 || (t.Month == 12 && t.Day >= 26) ? t.Year + 1 : t.Year, 12, 25),
        ["xmas"]      = t => new DateTime(t.Month > 12 || (t.Month == 12 && t.Day >= 26) ? t.Year + 1 : t.Year, 12, 25),
        ["newyear"]   = t => new DateTime(t.Year + 1, 1, 1),
        ["new year"]  = t => new DateTime(t.Year + 1, 1, 1),
        ["설날"]       = t => GetNextLunarNewYear(t),
        ["chuseok"]   = t => GetNextChuseok(t),
        ["추석"]       = t => GetNextChuseok(t),
    };

    /// <summary>
    /// The work is synchronous, so it returns an already completed task. Each branch returns as
    /// soon as it has rows, so a query that matches a keyword never reaches date parsing.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q     = query.Trim();
        var items = new List<LauncherItem>();
        var today = DateTime.Today;

        // The help rows carry null Data, so choosing one does nothing in ExecuteAsync.
        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem("나이·D-day 계산기",
                "예: age 1990-05-15  /  age 2025-12-25  /  age christmas", null, null, null, "\uE787"));
            items.Add(new LauncherItem("age 1990-01-01", "생년월일 → 나이", null, null, null, "\uE787"));
            items.Add(new LauncherItem("age 2025-12-25", "미래 날짜 D-day", null, null, null, "\uE787"));
            items.Add(new LauncherItem("age christmas",  "크리스마스 D-day", null, null, null, "\uE787"));
            items.Add(new LauncherItem("age newyear",    "신년 D-day", null, null, null, "\uE787"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 키워드 ──────────────────────────────────────────────
        foreach (var (kw, fn) in Keywords)
        {
            // Matching is whole-string and case-insensitive, so "Christmas" matches but "christmas
            // eve" falls through to the later checks; the dictionary key, not the typed text,
            // becomes the label.
            if (q.Equals(kw, StringComparison.OrdinalIgnoreCase))
            {
                // The christmas and xmas entries give this year's Dec 25 up to and including Dec
                // 25, which shows as D-Day!, and give next year's from Dec 26 on; newyear always
                // gives next Jan 1.
                var target = fn(today);
                items.AddRange(BuildDdayItems(target, kw, today));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
        }

        // This is checked before TryParseDate so that "next fri" is not reported as a format
        // error; the whole typed query becomes the label.
        if (TryParseNextWeekday(q, out var nextDate))
        {
            items.AddRange(BuildDdayItems(nextDate, q, today));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 날짜 파싱 ────────────────────────────────────────────
        if (!TryParseDate(q, out var date))
        {
            items.Add(new LauncherItem("날짜 형식 오류", "예: 1990-05-15  /  1990.05.15  /  19900515  /  2025-12-25", null, null, null, "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Today itself counts as a birth date and gives age 0. The month-day formats take the
        // current year, so "3-1" after March 1 is treated as a birth date in this year.
        if (date <= today)
        {
            // 과거 생년월일 → 나이 계산
            items.AddRange(BuildAgeItems(date, today));
        }
        else
        {
            // 미래 날짜 → D-day
            items.AddRange(BuildDdayItems(date, date.ToString("yyyy-MM-dd"), today));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only a two-element tuple of "copy" and a string is acted on. The clipboard call runs on
        // the UI thread through the dispatcher, and any failure becomes a notification instead of
        // being thrown.
        if (item.Data is ("copy", string text))
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
                NotificationService.Notify("Age", "클립보드에 복사했습니다.");
            }
            catch { NotificationService.Notify("Age", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }

    // ── 나이 정보 항목 ────────────────────────────────────────────
    private static IEnumerable<LauncherItem> BuildAgeItems(DateTime birth, DateTime today)
    {
        int ageInt = CalcAge(birth, today);
        // Korean age counts calendar years touched, whether or not the birthday has passed: for a
        // birth on 1990-05-15, on 2025-03-01 this gives 36 while CalcAge gives 34.
        int ageKor = today.Year - birth.Year + 1;
        int days   = (today - birth).Days;
        // This is a calendar-month difference that ignores the day: for the same dates it is
        // (2025−1990)×12 + (3−5) = 418, although the 15th has not been reached.
        int months = (today.Year - birth.Year) * 12 + (today.Month - birth.Month);

        // 다음 생일
        var nextBirthday = NextBirthday(birth, today);
        // On the birthday itself NextBirthday returns today, so this shows D-0.
        int daysToNext   = (nextBirthday - today).Days;
        string nextBday  = $"{nextBirthday:yyyy-MM-dd} (D-{daysToNext})";

        var summary = $"생년월일: {birth:yyyy-MM-dd}\n" +
                      $"만 나이:  {ageInt}세\n" +
                      $"한국 나이: {ageKor}세\n" +
                      $"경과 일수: {days:N0}일\n" +
                      $"경과 개월: {months:N0}개월\n" +
                      $"다음 생일: {nextBday}";

        // The first row copies the whole multi-line summary. The rows after it copy single values,
        // and the weekday row has no Data, so Enter on it does nothing.
        yield return new LauncherItem(
            $"만 {ageInt}세  (한국식 {ageKor}세)",
            $"{birth:yyyy-MM-dd}  ·  {days:N0}일 경과  · Enter 복사",
            null, ("copy", summary), null, "\uE787");

        yield return new LauncherItem("만 나이",    $"{ageInt}세",   null, ("copy", ageInt.ToString()), null, "\uE787");
        yield return new LauncherItem("한국 나이",  $"{ageKor}세",   null, ("copy", ageKor.ToString()), null, "\uE787");
        yield return new LauncherItem("경과 일수",  $"{days:N0}일",  null, ("copy", days.ToString()), null, "\uE787");
        yield return new LauncherItem("경과 개월",  $"{months:N0}개월", null, ("copy", months.ToString()), null, "\uE787");
        yield return new LauncherItem("다음 생일",  $"{nextBirthday:yyyy-MM-dd}  ·  D-{daysToNext}", null, ("copy", nextBirthday.ToString("yyyy-MM-dd")), null, "\uE787");
        yield return new LauncherItem("태어난 요일", DayKor(birth.DayOfWeek), null, null, null, "\uE787");
    }

    // ── D-day 항목 ────────────────────────────────────────────────
    private static IEnumerable<LauncherItem> BuildDdayItems(DateTime target, string label, DateTime today)
    {
        // This is the whole-day difference. Every caller in this file passes a target on or after
        // today, but a negative value would still be shown as D+n.
        int diff  = (target - today).Days;
        int absDiff = Math.Abs(diff);

        string ddayStr = diff > 0 ? $"D-{diff}" : diff == 0 ? "D-Day!" : $"D+{absDiff}";

        yield return new LauncherItem(ddayStr,
            $"{target:yyyy-MM-dd} ({label})  ·  {DayKor(target.DayOfWeek)}",
            null, ("copy", ddayStr), null, "\uE787");

        yield return new LauncherItem("날짜",  target.ToString("yyyy-MM-dd"), null, ("copy", target.ToString("yyyy-MM-dd")), null, "\uE787");
        yield return new LauncherItem("요일",  DayKor(target.DayOfWeek), null, null, null, "\uE787");
        yield return new LauncherItem("남은 일수", diff > 0 ? $"{diff:N0}일 후" : diff == 0 ? "오늘!" : $"{absDiff:N0}일 전",
            null, ("copy", absDiff.ToString()), null, "\uE787");
        // For example, diff 17 prints "2주 3일".
        yield return new LauncherItem("남은 주",   $"{diff / 7}주 {diff % 7}일", null, null, null, "\uE787");
    }

    // ── 날짜 파싱 ────────────────────────────────────────────────
    private static bool TryParseDate(string s, out DateTime result)
    {
        result = default;
        s = s.Trim();

        // yyyyMMdd
        if (s.Length == 8 && s.All(char.IsDigit))
            return DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result);

        // 구분자 변환
        var normalized = s.Replace('.', '-').Replace('/', '-');
        // The formats are tried in order with the invariant culture. "M-d" has no year, so the
        // parse fills in the current year, and a two-digit year is resolved by the invariant
        // calendar.
        foreach (var fmt in new[] { "yyyy-M-d", "yyyy-MM-dd", "yy-M-d", "M-d" })
        {
            if (DateTime.TryParseExact(normalized, fmt, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out result))
                return true;
        }

        // 한국식 "5월 15일"
        if (normalized.Contains('월'))
        {
            // For example, "5월 15일" splits into "5", " 15" and "", giving month 5 and day 15 of
            // the current year. The day is checked against that year's month length, so "2월 29일"
            // passes only in a leap year.
            var parts = normalized.Split(new[] { '월', '일' });
            if (parts.Length >= 2 &&
                int.TryParse(parts[0].Trim(), out var m) &&
                int.TryParse(parts[1].Trim(), out var d) &&
                m >= 1 && m <= 12 &&
                d >= 1 && d <= DateTime.DaysInMonth(DateTime.Today.Year, m))
            {
                result = new DateTime(DateTime.Today.Year, m, d);
                return true;
            }
        }

        return false;
    }

    private static bool TryParseNextWeekday(string q, out DateTime result)
    {
        result = default;
        // Only the first two words count; anything after the weekday is ignored.
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !parts[0].Equals("next", StringComparison.OrdinalIgnoreCase))
            return false;

        // Lowercasing only affects the English names; the Korean forms match as typed.
        DayOfWeek? target = parts[1].ToLowerInvariant() switch
        {
            "monday" or "mon" or "월요일" or "월" => DayOfWeek.Monday,
            "tuesday" or "tue" or "화요일" or "화" => DayOfWeek.Tuesday,
            "wednesday" or "wed" or "수요일" or "수" => DayOfWeek.Wednesday,
            "thursday" or "thu" or "목요일" or "목" => DayOfWeek.Thursday,
            "friday" or "fri" or "금요일" or "금" => DayOfWeek.Friday,
            "saturday" or "sat" or "토요일" or "토" => DayOfWeek.Saturday,
            "sunday" or "sun" or "일요일" or "일" => DayOfWeek.Sunday,
            _ => null
        };
        if (target is null) return false;

        // This reads DateTime.Today again instead of using the caller's value.
        var today = DateTime.Today;
        // Adding 7 before the modulo keeps the result in 0–6: on a Wednesday (3), Monday (1) gives
        // (1−3+7)%7 = 5 days. The same weekday gives 0, which is raised to 7, so "next wednesday"
        // asked on a Wednesday is a week away.
        int diff = ((int)target.Value - (int)today.DayOfWeek + 7) % 7;
        if (diff == 0) diff = 7;
        result = today.AddDays(diff);
        return true;
    }

    private static int CalcAge(DateTime birth, DateTime today)
    {
        int age = today.Year - birth.Year;
        // One is subtracted while this year's birthday is still ahead; a Feb 29 birth counts as
        // not yet reached on Feb 28.
        if (today.Month < birth.Month || (today.Month == birth.Month && today.Day < birth.Day))
            age--;
        return age;
    }

    private static DateTime NextBirthday(DateTime birth, DateTime today)
    {
        // AddYears moves a Feb 29 birth to Feb 28 in non-leap years. A birthday equal to today is
        // kept, and one already passed this year moves to next year.
        var next = birth.AddYears(today.Year - birth.Year);
        return next < today ? birth.AddYears(today.Year - birth.Year + 1) : next;
    }

    // ── 음력 간이 계산 (2024-2030 근사) ─────────────────────────
    private static DateTime GetNextLunarNewYear(DateTime today)
    {
        // 2024=2/10, 2025=1/29, 2026=2/17, 2027=2/6, 2028=1/26, 2029=2/13, 2030=2/3
        var thisYear = new DateTime(today.Year, 2, 5); // 근사치
        // The per-year dates in the comment are reference only. The result is Feb 5 of this year
        // while that is today or later, otherwise Feb 5 of next year.
        return thisYear >= today ? thisYear : new DateTime(today.Year + 1, 2, 5);
    }

    private static DateTime GetNextChuseok(DateTime today)
    {
        // 추석 근사: 9월 28일 (범위 9/21~10/10)
        var thisYear = new DateTime(today.Year, 9, 28);
        // The same rule applies with Sep 28: on Sep 28 the result is today (D-Day!), and from Sep
        // 29 it is next year's.
        return thisYear >= today ? thisYear : new DateTime(today.Year + 1, 9, 28);
    }

    /// <summary>
    /// The empty-string fallback covers values outside the seven defined days.
    /// </summary>
    private static string DayKor(DayOfWeek dow) => dow switch
    {
        DayOfWeek.Monday    => "월요일",
        DayOfWeek.Tuesday   => "화요일",
        DayOfWeek.Wednesday => "수요일",
        DayOfWeek.Thursday  => "목요일",
        DayOfWeek.Friday    => "금요일",
        DayOfWeek.Saturday  => "토요일",
        DayOfWeek.Sunday    => "일요일",
        _ => "",
    };
}
