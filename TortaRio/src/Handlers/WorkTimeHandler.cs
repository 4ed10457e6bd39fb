/*
 * Works out daily hours worked from start and end times, less lunch, then overtime past eight
 * hours and, given an hourly wage, pay with overtime at 1.5×. A separate "week" command gives
 * hours over 40, and "pay" reuses the last daily result. That result sits in a static field, so a
 * time calculation must come before "pay" gives a figure. Every result item carries a ("copy",
 * text) pair, which ExecuteAsync puts on the clipboard.
 */
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 근무시간 계산 핸들러 (접두사: work).
///
/// ■ 기능
///   work → 도움말 표시
///   work 09:00 18:30 → 근무시간 계산 (점심 1시간 자동 제외)
///   work 09:00 18:30 -30 → 점심 30분 제외
///   work 09:00 18:30 pay 15000 → 기본 시급으로 급여 계산
///   work week 45.5 → 주 40h 초과 자동 산출
///
/// ■ 계산식
///   근무시간 = (퇴근 - 출근) - 점심
///   초과근무 = 근무시간 - 8
///   기본급 = MIN(근무,8) × 시급
///   연장급 = 초과 × 시급 × 1.5
/// </summary>
public class WorkTimeHandler : IActionHandler
{
    public string Prefix => "work";

    public PluginMetadata Metadata => new(
        Id:          "근무시간 계산",
        Name:        "근무시간 계산",
        Description: "출퇴근 시간 입력 → 근무시간·초과근무·급여 계산",
        Version:     "1.0",
        Author:      "Northwind");

    // ── 상수 ─────────────────────────────────────────────────────────────────
    private const double DefaultLunchMinutes      = 60d;
    /// <summary>
    /// These constants drive every figure here: hours over 8 per day or 40 per week count as
    /// overtime, and overtime pay is 1.5 times the wage.
    /// </summary>
    private const double StandardWorkHoursPerDay  = 8d;
    private const double StandardWorkHoursPerWeek = 40d;
    private const double OvertimeMultiplier       = 1.5;

    // 마지막 계산 결과
    private static double _lastWorkedHours;

    // ── 시간 파싱 ─────────────────────────────────────────────────────────────

    private static bool TryParseTime(string s, out TimeSpan result)
    {
        result = default;
        s = s.Trim();

        // HH:mm
        if (s.Contains(':'))
        {
            // The colon form takes hours 0–47, so "26:00" means 2 a.m. the next day, while the
            // four-digit form below allows only 0–23.
            var parts = s.Split(':');
            if (parts.Length == 2 &&
                int.TryParse(parts[0], out int h) &&
                int.TryParse(parts[1], out int m) &&
                h is >= 0 and <= 47 && m is >= 0 and < 60)
            {
                result = new TimeSpan(h, m, 0);
                return true;
            }
            return false;
        }

        // HHmm (예: 0900)
        if (s.Length == 4 &&
            int.TryParse(s[..2], out int hh) &&
            int.TryParse(s[2..], out int mm) &&
            hh is >= 0 and <= 23 && mm is >= 0 and < 60)
        {
            // "0900" becomes 9:00; any other length or non-digit text fails.
            result = new TimeSpan(hh, mm, 0);
            return true;
        }

        return false;
    }

    // ── 근무시간 계산 ──────────────────────────────────────────────────────────

    private static bool TryParseWorkTime(string q,
        out TimeSpan start, out TimeSpan end,
        out double lunchMinutes, out double payWage)
    {
        // Lunch defaults to 60 minutes and wage to 0, which means "no pay line".
        start = default; end = default;
        lunchMinutes = DefaultLunchMinutes; payWage = 0;

        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return false;

        if (!TryParseTime(parts[0], out start)) return false;
        if (!TryParseTime(parts[1], out end)) return false;

        // Tokens after the two times may come in any order; "-30" sets lunch to 30 minutes, "pay
        // 15000" sets the wage and skips its value, and unknown tokens are ignored.
        for (int i = 2; i < parts.Length; i++)
        {
            var p = parts[i];
            // NumberStyles.Any with the invariant culture accepts group separators, so "15,000"
            // parses as 15000.
            if (p.StartsWith('-') && double.TryParse(p[1..],
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double lm))
                lunchMinutes = lm;
            else if (p.Equals("pay", StringComparison.OrdinalIgnoreCase) && i + 1 < parts.Length
                     && double.TryParse(parts[i + 1],
                         System.Globalization.NumberStyles.Any,
                         System.Globalization.CultureInfo.InvariantCulture, out double wage))
            {
                payWage = wage; i++;
            }
        }

        return true;
    }

    /// <summary>
    /// Wage 10000 and 10 hours give basic 8×10000 = 80000, overtime 2×10000×1.5 = 30000, total
    /// 110000; under 8 hours, overtime is 0.
    /// </summary>
    private static (double basic, double overtime, double total) CalcPay(double wage, double workedHours)
    {
        var basic = Math.Min(workedHours, StandardWorkHoursPerDay);
        var ot    = Math.Max(0, workedHours - StandardWorkHoursPerDay);
        var bPay  = basic * wage;
        var oPay  = ot * wage * OvertimeMultiplier;
        return (bPay, oPay, bPay + oPay);
    }

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        // 도움말
        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem("근무시간 계산기", "work 09:00 18:30 → 근무시간  /  work 09:00 18:30 -30 → 점심 30분  /  work 09:00 18:30 pay 15000 → 급여", null, null, null, "\uE916"));
            items.Add(new LauncherItem("work 09:00 18:30", "점심 1시간 자동 제외", null, null, null, "\uE916"));
            items.Add(new LauncherItem("work 09:00 18:30 -30", "점심 30분 제외", null, null, null, "\uE916"));
            items.Add(new LauncherItem("work pay 15000", "이전 계산 재활용 급여 산출", null, null, null, "\uE916"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 서브커맨드: pay (이전 계산 + 시급)
        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sub = parts[0].ToLowerInvariant();

        // "pay" needs no times; it applies the wage to the hours kept from the last time
        // calculation.
        if (sub == "pay")
        {
            if (parts.Length >= 2 && double.TryParse(parts[1],
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double wage))
            {
                // Zero also counts as "no earlier calculation", including a real result of 0
                // hours.
                if (_lastWorkedHours <= 0)
                {
                    items.Add(new LauncherItem("이전 계산 없음", "먼저 시간을 계산하세요: work HH:mm HH:mm", null, null, null, "\uE783"));
                    return Task.FromResult<IEnumerable<LauncherItem>>(items);
                }
                var (bPay, oPay, total) = CalcPay(wage, _lastWorkedHours);
                var result = $"근무 {_lastWorkedHours:F1}시간 | 시급 {wage:#,0}원 | 기본 {bPay:#,0}원 | 초과 {oPay:#,0}원 | 합계 {total:#,0}원";
                items.Add(new LauncherItem($"급여: {total:#,0}원",
                    $"기본 {bPay:#,0}원 + 초과(1.5배) {oPay:#,0}원  ·  Enter: 복사",
                    null, ("copy", result), null, "\uE916"));
            }
            else
            {
                items.Add(new LauncherItem("시급을 입력하세요", "예: work pay 15000", null, null, null, "\uE783"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // work week 45.5 → 주간 초과근무
        if (sub == "week")
        {
            if (parts.Length >= 2 && double.TryParse(parts[1],
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double wk))
            {
                // Input 45.5 gives 5.5 overtime hours; anything up to 40 gives 0.
                var weekOt = Math.Max(0, wk - StandardWorkHoursPerWeek);
                var result = $"주간 근무 {wk:F1}시간  초과근무 {weekOt:F1}시간 (기준 {StandardWorkHoursPerWeek}h)";
                items.Add(new LauncherItem(result, "Enter: 복사",
                    null, ("copy", result), null, "\uE916"));
            }
            else
            {
                items.Add(new LauncherItem("시간을 입력하세요", "예: work week 45.5", null, null, null, "\uE783"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // work HH:mm HH:mm [-lunch] [pay wage]
        if (!TryParseWorkTime(q, out var start, out var end, out var lunchMin, out var payWage))
        {
            items.Add(new LauncherItem("시간 형식 오류", "예: work 09:00 18:30  또는  work 09:00 18:30 -30 pay 15000", null, null, null, "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 야간 교대 (퇴근 < 출근) 처리
        if (end <= start)
            end = end.Add(TimeSpan.FromHours(24));

        // If the end is not after the start, 24 hours are added: 22:00 to 06:00 becomes 22:00 to
        // 30:00, so raw is 8 hours and 7 after the default lunch. Equal times count as 24 hours.
        var raw = end - start;
        var lunch = TimeSpan.FromMinutes(lunchMin);
        var worked = raw - lunch;
        var workedH = worked.TotalHours;
        // A lunch longer than the shift would give a negative figure, so it is clamped to 0.
        if (workedH < 0) workedH = 0;

        // The static field is shared by every instance and every later "pay" query, and is
        // overwritten by each valid time calculation.
        _lastWorkedHours = workedH;

        // 7.75 hours splits into 7 hours and 45 minutes.
        var h = (int)workedH;
        var m = (int)Math.Round((workedH - h) * 60);
        var ot = Math.Max(0, workedH - StandardWorkHoursPerDay);
        var summary = $"근무 {workedH:F1}시간 ({h}시간 {m}분)  초과 {ot:F1}시간";

        items.Add(new LauncherItem($"근무시간: {workedH:F1}시간 ({h}시간 {m}분)",
            $"초과근무: {ot:F1}시간  ·  Enter: 복사", null, ("copy", summary), null, "\uE916"));
        items.Add(new LauncherItem($"초과근무: {ot:F1}시간",
            $"기준 8시간 초과분  /  점심 제외: {lunchMin}분", null, ("copy", $"초과근무: {ot:F1}시간"), null, "\uE916"));

        // The pay line appears only when a positive wage was parsed from "pay".
        if (payWage > 0)
        {
            var (bPay, oPay, total) = CalcPay(payWage, workedH);
            var payResult = $"급여: {total:#,0}원 (기본 {bPay:#,0}원 + 초과 {oPay:#,0}원) | 시급 {payWage:#,0}원";
            items.Add(new LauncherItem($"급여: {total:#,0}원",
                $"기본 {bPay:#,0}원 + 초과(1.5배) {oPay:#,0}원  ·  Enter: 복사",
                null, ("copy", payResult), null, "\uE916"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only copy items do anything; a clipboard failure is reported, not thrown.
        if (item.Data is ("copy", string text))
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText(text));
                NotificationService.Notify("근무시간", "클립보드에 복사했습니다.");
            }
            catch
            {
                NotificationService.Notify("근무시간", "클립보드 복사에 실패했습니다.");
            }
        }
        return Task.CompletedTask;
    }
}
