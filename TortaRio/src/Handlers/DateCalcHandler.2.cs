/*
 * Answers date queries. The query is tried in this order: empty (today's summary), a signed
 * offset, a 10–13 digit Unix timestamp, the word "unix", then fixed date formats, with a hint item
 * as the last resort. All results are measured against one DateTime.Now snapshot. The Item helper
 * puts each title into Data, so ExecuteAsync copies exactly the displayed title.
 */
using System.Windows;
using System.Text.RegularExpressions;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 날짜 계산기 · D-day · 타임스탬프 변환.
/// 사용법:
///   date +30d       → 오늘로부터 30일 후
///   date -100d      → 오늘로부터 100일 전
///   date 2026-12-25 → 해당 날짜의 요일 + D-day
///   date unix       → 현재 Unix 타임스탬프
///   date 1711584000 → Unix 타임스탬프 → 날짜 변환
/// </summary>
public class DateCalcHandler : IActionHandler
{
    public string? Prefix => "date";
    public PluginMetadata Metadata => new("DateCalc", "날짜 계산 · D-day · 타임스탬프 변환", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q     = query.Trim();
        // This single local-time snapshot is shared by every branch, so all differences are
        // relative to the same instant.
        var today = DateTime.Now;
        var items = new List<LauncherItem>();

        // ── 인수 없음 → 오늘 정보 ─────────────────────────────────────────
        if (string.IsNullOrWhiteSpace(q))
        {
            var dow = today.ToString("dddd", new System.Globalization.CultureInfo("ko-KR"));
            items.Add(Item($"{today:yyyy-MM-dd} ({dow})", $"{today:HH:mm:ss}  ·  {today:yyyy-MM-dd}"));
            items.Add(Item($"유닉스 타임스탬프: {new DateTimeOffset(today).ToUnixTimeSeconds()}", "현재 시각의 Unix epoch"));
            items.Add(Item($"올해 {today.DayOfYear}일째 / 남은 일: {(new DateTime(today.Year, 12, 31) - today.Date).Days}일",
                           $"ISO 주차: {System.Globalization.ISOWeek.GetWeekOfYear(today)}주"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── +N / -N (일 단위) ─────────────────────────────────────────────
        var shiftM = Regex.Match(q, @"^([+-])(\d+)([dDwWmMyY])$");
        if (shiftM.Success && int.TryParse(shiftM.Groups[2].Value, out var parsedN))
        {
            bool forward = shiftM.Groups[1].Value == "+";
            int  n       = parsedN * (forward ? 1 : -1);
            char unit    = shiftM.Groups[3].Value.ToLowerInvariant()[0];

            DateTime result;
            try
            {
                result = unit switch
                {
                    'd' => today.AddDays(n),
                    'w' => today.AddDays(n * 7.0),
                    'm' => today.AddMonths(n),
                    'y' => today.AddYears(n),
                    _   => today,
                };
            }
            catch (ArgumentOutOfRangeException)
            {
                items.Add(new LauncherItem("날짜 형식을 인식할 수 없습니다", "예: +30d, -100d, 2026-12-25, 1711584000, unix",
                    null, null, null, Symbol: "\uE7BA"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            var dow  = result.ToString("dddd", new System.Globalization.CultureInfo("ko-KR"));
            // Only the date parts are subtracted, so the time of day never changes the day count.
            // For example, "+1m" from January 31 lands on the last day of February because
            // AddMonths clamps the day, and diff is then 28 or 29.
            var diff = (result.Date - today.Date).Days;
            var rel  = diff >= 0 ? $"오늘로부터 {diff}일 후" : $"오늘로부터 {Math.Abs(diff)}일 전";
            items.Add(Item($"{result:yyyy-MM-dd} ({dow})", rel));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 숫자 → Unix 타임스탬프 (초 단위 또는 밀리초) → 날짜 ─────────
        if (Regex.IsMatch(q, @"^\d{10,13}$") && long.TryParse(q, out var unixTs))
        {
            // Values above 9,999,999,999 (the largest 10-digit number) are treated as milliseconds
            // and divided by 1000. For example, 1711584000000 becomes 1711584000 seconds.
            var unixSeconds = unixTs > 9_999_999_999L ? unixTs / 1000 : unixTs;
            // The UTC instant is shown in the machine's local time zone.
            var dt   = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
            var dow  = dt.ToString("dddd", new System.Globalization.CultureInfo("ko-KR"));
            items.Add(Item($"{dt:yyyy-MM-dd HH:mm:ss} ({dow})", $"Unix {unixTs} → 로컬 시간"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── "unix" → 현재 타임스탬프 ──────────────────────────────────────
        if (q.Equals("unix", StringComparison.OrdinalIgnoreCase) ||
            q.Equals("to unix", StringComparison.OrdinalIgnoreCase))
        {
            var ts = new DateTimeOffset(today).ToUnixTimeSeconds();
            items.Add(Item($"{ts}", $"현재 시각 ({today:yyyy-MM-dd HH:mm:ss}) → Unix 타임스탬프"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 날짜 파싱 → 요일 + D-day ─────────────────────────────────────
        if (DateTime.TryParseExact(q, DateFormats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsedDate))
        {
            var dow  = parsedDate.ToString("dddd", new System.Globalization.CultureInfo("ko-KR"));
            var diff = (parsedDate.Date - today.Date).Days;
            // Future dates show D-N, past dates show D+N, and the same day shows as today.
            var rel  = diff > 0 ? $"D-{diff} (앞으로 {diff}일)" : diff == 0 ? "오늘" : $"D+{Math.Abs(diff)} ({Math.Abs(diff)}일 지남)";
            items.Add(Item($"{parsedDate:yyyy-MM-dd} ({dow})", rel));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        items.Add(new LauncherItem("날짜 형식을 인식할 수 없습니다", "예: +30d, -100d, 2026-12-25, 1711584000, unix",
            null, null, null, Symbol: "\uE7BA"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// Data is set to the title, so Enter copies the visible date or number text together with
    /// anything appended to it, such as the weekday.
    /// </summary>
    private static LauncherItem Item(string title, string subtitle)
        => new(title, subtitle + "  ·  Enter로 복사", null, title, null, Symbol: "\uE823");

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string s && !string.IsNullOrWhiteSpace(s))
        {
            // The clipboard call is dispatched to the application's UI thread. If that fails, or
            // there is no current Application, the copy is skipped without an error.
            try { Application.Current?.Dispatcher.Invoke(() => Clipboard.SetText(s)); }
            catch { }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The separators and digit counts differ between these formats, so each input shape matches at
    /// most one of them. For example, "03/04/2026" is read as MM/dd/yyyy, which is March 4.
    /// </summary>
    private static readonly string[] DateFormats = ["yyyy-MM-dd", "yyyy/MM/dd", "yyyyMMdd", "MM/dd/yyyy", "dd-MM-yyyy"];
}
