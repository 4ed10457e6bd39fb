/*
 * Reads the text after the prefix as one date command, tests the forms in a fixed order and
 * returns at the first match. Empty text gives today's date, the Unix time and year progress.
 * "+30d" or "-2w" shifts today by days, weeks, months or years. A 10–13 digit number is read as a
 * Unix timestamp, "unix" gives the current timestamp, and a date in DateFormats gives a D-day
 * count. Each result is built by Item, which stores its title as Data so ExecuteAsync copies that
 * title on the UI thread.
 */
using System.Text.RegularExpressions;
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 날짜 계산/변환 핸들러. ax date 2026-12-25 → D-day, ax date +30d → 날짜 계산.
/// </summary>
public class DateCalcHandler : IActionHandler
{
    /// <summary>
    /// TryParseExact accepts any of these formats. An eight-digit input such as "20261225" is read
    /// as yyyyMMdd because the timestamp check needs at least ten digits.
    /// </summary>
    private static readonly string[] DateFormats =
        new[] { "yyyy-MM-dd", "yyyy/MM/dd", "yyyyMMdd", "MM/dd/yyyy", "dd-MM-yyyy" };

    public string Prefix => "date";

    public PluginMetadata Metadata => new(
        Name: "DateCalc",
        Description: "날짜 계산 · D-day · 타임스탬프 변환",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var now = DateTime.Now;
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            // 현재 날짜 정보
            var dayOfWeek = now.ToString("dddd", new System.Globalization.CultureInfo("ko-KR"));
            items.Add(Item($"{now:yyyy-MM-dd} ({dayOfWeek})",
                $"{now:HH:mm:ss}  ·  {now:yyyy-MM-dd}"));
            items.Add(Item($"유닉스 타임스탬프: {new DateTimeOffset(now).ToUnixTimeSeconds()}",
                "현재 시각의 Unix epoch"));
            // Remaining days are counted from today's date to 31 December, so the count is 0 on
            // the last day of the year.
            items.Add(Item($"올해 {now.DayOfYear}일째 / 남은 일: {(new DateTime(now.Year, 12, 31) - now.Date).Days}일",
                $"ISO 주차: {System.Globalization.ISOWeek.GetWeekOfYear(now)}주"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 날짜 ±N일 계산: +30d, -100d
        var calcMatch = Regex.Match(q, @"^([+-])(\d+)([dDwWmMyY])$");
        // The unit letter is lower-cased, so "M" means months, and there is no minutes unit.
        if (calcMatch.Success && int.TryParse(calcMatch.Groups[2].Value, out var parsedNum))
        {
            var sign = calcMatch.Groups[1].Value == "+" ? 1 : -1;
            var num = parsedNum * sign;
            var unit = calcMatch.Groups[3].Value.ToLowerInvariant();

            // AddMonths and AddYears move to the last valid day when needed, for example 31
            // January +1m gives the end of February.
            DateTime result;
            try
            {
                result = unit switch
                {
                    "d" => now.AddDays(num),
                    "w" => now.AddDays(num * 7.0),
                    "m" => now.AddMonths(num),
                    "y" => now.AddYears(num),
                    _ => now,
                };
            }
            catch (ArgumentOutOfRangeException)
            {
                items.Add(new LauncherItem("날짜 형식을 인식할 수 없습니다",
                    "예: +30d, -100d, 2026-12-25, 1711584000, unix",
                    Symbol: "\uE7BA"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            var dow = result.ToString("dddd", new System.Globalization.CultureInfo("ko-KR"));
            // Only dates are compared, so the time of day never changes the day count.
            var diff = (result.Date - now.Date).Days;
            var diffStr = diff >= 0 ? $"오늘로부터 {diff}일 후" : $"오늘로부터 {Math.Abs(diff)}일 전";

            items.Add(Item($"{result:yyyy-MM-dd} ({dow})", diffStr));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Unix 타임스탬프 변환: 1711584000
        if (Regex.IsMatch(q, @"^\d{10,13}$") && long.TryParse(q, out var unixTs))
        {
            // 밀리초면 초로 변환
            var secs = unixTs > 9_999_999_999 ? unixTs / 1000 : unixTs;
            // Numbers above 9,999,999,999 (11–13 digits) are treated as milliseconds, for example
            // 1711584000000 becomes 1711584000 seconds. The result is shown in local time.
            var dt = DateTimeOffset.FromUnixTimeSeconds(secs).LocalDateTime;
            var dow = dt.ToString("dddd", new System.Globalization.CultureInfo("ko-KR"));
            items.Add(Item($"{dt:yyyy-MM-dd HH:mm:ss} ({dow})", $"Unix {unixTs} → 로컬 시간"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 현재 타임스탬프: ax date unix
        if (q.Equals("unix", StringComparison.OrdinalIgnoreCase) ||
            q.Equals("to unix", StringComparison.OrdinalIgnoreCase))
        {
            // Data is the title, so Enter copies only the number.
            var ts = new DateTimeOffset(now).ToUnixTimeSeconds();
            items.Add(Item($"{ts}", $"현재 시각 ({now:yyyy-MM-dd HH:mm:ss}) → Unix 타임스탬프"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 날짜 형식 파싱: 2026-12-25 → D-day
        if (DateTime.TryParseExact(q,
            DateFormats,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var targetDate))
        {
            var dow = targetDate.ToString("dddd", new System.Globalization.CultureInfo("ko-KR"));
            var diff = (targetDate.Date - now.Date).Days;
            // A future date shows "D-n" and a past date shows "D+n". For example, a date three
            // days ahead gives "D-3", and the same day gives "오늘".
            var diffStr = diff > 0 ? $"D-{diff} (앞으로 {diff}일)"
                        : diff == 0 ? "오늘"
                        : $"D+{Math.Abs(diff)} ({Math.Abs(diff)}일 지남)";

            items.Add(Item($"{targetDate:yyyy-MM-dd} ({dow})", diffStr));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 파싱 불가
        items.Add(new LauncherItem("날짜 형식을 인식할 수 없습니다",
            "예: +30d, -100d, 2026-12-25, 1711584000, unix",
            Symbol: "\uE7BA"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// The title doubles as Data, so what is copied is exactly the text shown on the first line.
    /// </summary>
    private static LauncherItem Item(string title, string subtitle) => new(
        title,
        $"{subtitle}  ·  Enter로 복사",
        Data: title,
        Symbol: "\uE823");

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string text && !string.IsNullOrWhiteSpace(text))
        {
            // The copy is marshalled onto the UI thread through the Dispatcher, any failure is
            // swallowed, and it does nothing if there is no Application.
            try { Application.Current?.Dispatcher.Invoke(() => Clipboard.SetText(text)); }
            catch (Exception) { }
        }
        return Task.CompletedTask;
    }
}
