using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// "today" 프리픽스 핸들러 — 오늘의 업무 통합 뷰.
/// 날짜·요일 정보, 미완료 할일 요약, 오늘 알림, 공휴일 여부를 한 번에 표시합니다.
/// 결과 항목 클릭/Enter → 해당 정보 클립보드 복사.
/// </summary>
public class TodayHandler : IActionHandler
{
    public string Prefix => "today";
    public PluginMetadata Metadata => new("오늘", "오늘 업무 통합 뷰 — 날짜·할일·알림·공휴일", "1.0", "AX", null);

    private static readonly string TodoPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "todos.json");

    /// <summary>
    /// Ordered Sunday-first so that casting DayOfWeek (Sunday = 0 … Saturday = 6) gives the index
    /// directly.
    /// </summary>
    private static readonly string[] DayNames = ["일", "월", "화", "수", "목", "금", "토"];

    /// <summary>
    /// Keys are exact calendar days; any day not listed and not on a weekend is treated as a
    /// workday by IsHoliday.
    /// </summary>
    private static readonly Dictionary<DateOnly, string> Holidays = new()
    {
        // 2025
        [new(2025, 1, 1)]   = "신정",
        [new(2025, 1, 28)]  = "설날연휴",
        [new(2025, 1, 29)]  = "설날",
        [new(2025, 1, 30)]  = "설날연휴",
        [new(2025, 3, 1)]   = "삼일절",
        [new(2025, 3, 3)]   = "대체공휴일",
        [new(2025, 5, 5)]   = "어린이날",
        [new(2025, 5, 6)]   = "부처님오신날",
        [new(2025, 6, 6)]   = "현충일",
        [new(2025, 8, 15)]  = "광복절",
        [new(2025, 10, 3)]  = "개천절",
        [new(2025, 10, 5)]  = "추석연휴",
        [new(2025, 10, 6)]  = "추석",
        [new(2025, 10, 7)]  = "추석연휴",
        [new(2025, 10, 8)]  = "대체공휴일",
        [new(2025, 10, 9)]  = "한글날",
        [new(2025, 12, 25)] = "크리스마스",
        // 2026
        [new(2026, 1, 1)]   = "신정",
        [new(2026, 2, 16)]  = "설날연휴",
        [new(2026, 2, 17)]  = "설날",
        [new(2026, 2, 18)]  = "설날연휴",
        [new(2026, 3, 1)]   = "삼일절",
        [new(2026, 3, 2)]   = "대체공휴일",
        [new(2026, 5, 5)]   = "어린이날",
        [new(2026, 5, 24)]  = "부처님오신날",
        [new(2026, 5, 25)]  = "대체공휴일",
        [new(2026, 6, 6)]   = "현충일",
        [new(2026, 6, 8)]   = "대체공휴일",
        [new(2026, 8, 15)]  = "광복절",
        [new(2026, 8, 17)]  = "대체공휴일",
        [new(2026, 9, 24)]  = "추석연휴",
        [new(2026, 9, 25)]  = "추석",
        [new(2026, 9, 26)]  = "추석연휴",
        [new(2026, 10, 3)]  = "개천절",
        [new(2026, 10, 5)]  = "대체공휴일",
        [new(2026, 10, 9)]  = "한글날",
        [new(2026, 12, 25)] = "크리스마스",
        // 2027
        [new(2027, 1, 1)]   = "신정",
        [new(2027, 2, 7)]   = "설날연휴",
        [new(2027, 2, 8)]   = "설날",
        [new(2027, 2, 9)]   = "설날연휴",
        [new(2027, 3, 1)]   = "삼일절",
        [new(2027, 5, 5)]   = "어린이날",
        [new(2027, 5, 13)]  = "부처님오신날",
        [new(2027, 6, 6)]   = "현충일",
        [new(2027, 6, 7)]   = "대체공휴일",
        [new(2027, 8, 15)]  = "광복절",
        [new(2027, 8, 16)]  = "대체공휴일",
        [new(2027, 9, 13)]  = "추석연휴",
        [new(2027, 9, 14)]  = "추석",
        [new(2027, 9, 15)]  = "추석연휴",
        [new(2027, 10, 3)]  = "개천절",
        [new(2027, 10, 4)]  = "대체공휴일",
        [new(2027, 10, 9)]  = "한글날",
        [new(2027, 12, 25)] = "크리스마스",
        [new(2027, 12, 27)] = "대체공휴일",
    };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var items = new List<LauncherItem>();

        // DateTime.Today uses the local clock, so the view changes at local midnight.
        var today = DateOnly.FromDateTime(DateTime.Today);
        string dayName = DayNames[(int)today.DayOfWeek];

        // ── 날짜·요일·공휴일 정보 ─────────────────────────────────────────
        bool isHoliday = Holidays.TryGetValue(today, out string? holidayName);
        bool isWeekend = today.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
        // A listed holiday takes precedence over the weekend label, so a holiday falling on a
        // Saturday shows its name rather than "주말".
        string dayTag = isHoliday
            ? $"공휴일 — {holidayName}"
            : isWeekend ? "주말" : "평일 (업무일)";

        // The display title and the copied text use different formats: the title is spelled out in
        // Korean, and the copied text uses ISO yyyy-MM-dd.
        items.Add(new LauncherItem(
            Title:        $"{today:yyyy년 MM월 dd일} ({dayName}요일)",
            Subtitle: dayTag,
            IconPath:       null,
            Data:        ("copy", $"{today:yyyy-MM-dd} ({dayName}) {dayTag}"),
            ActionUrl:    null,
            Symbol:      "\uE8BF"));

        // ── 미완료 할일 ──────────────────────────────────────────────────
        var (pendingCount, pendingTexts) = LoadPendingTodos();
        // LoadPendingTodos already caps the texts at three, so Take(3) only guards the display if
        // that cap changes.
        string todoDesc = pendingCount == 0
            ? "미완료 할일 없음"
            : string.Join("  /  ", pendingTexts.Take(3));

        items.Add(new LauncherItem(
            Title:        $"미완료 할일  {pendingCount}건",
            Subtitle: todoDesc,
            IconPath:       null,
            Data:        null,
            ActionUrl:    null,
            Symbol:      "\uE762"));

        // ── 오늘 알림 ────────────────────────────────────────────────────
        var reminders = RemindHandler.GetTodayReminders();
        // Exactly one reminder item is added either way, so the list always has five entries.
        if (reminders.Count == 0)
        {
            items.Add(new LauncherItem(
                Title:        "오늘 알림 없음",
                Subtitle: "remind HH:mm 메시지  로 알림을 설정하세요",
                IconPath:       null,
                Data:        null,
                ActionUrl:    null,
                Symbol:      "\uE787"));
        }
        else
        {
            string remindDesc = string.Join("  /  ",
                reminders.Take(3).Select(r => $"{r.Time:HH:mm} {r.Message}"));

            items.Add(new LauncherItem(
                Title:        $"오늘 알림  {reminders.Count}건",
                Subtitle: remindDesc,
                IconPath:       null,
                Data:        null,
                ActionUrl:    null,
                Symbol:      "\uE787"));
        }

        // ── 다음 공휴일 ──────────────────────────────────────────────────
        var nextHoliday = Holidays.Keys
            .Where(d => d > today)
            .OrderBy(d => d)
            .FirstOrDefault();

        // FirstOrDefault on DateOnly yields default(DateOnly) when no key lies after today, so
        // comparing to default detects an exhausted table.
        if (nextHoliday != default)
        {
            // DayNumber is a day count, so the difference is whole days; a holiday three days
            // ahead gives 3 and shows "D-3일".
            int daysUntil    = nextHoliday.DayNumber - today.DayNumber;
            string nextDayName = DayNames[(int)nextHoliday.DayOfWeek];
            items.Add(new LauncherItem(
                Title:        $"다음 공휴일: {nextHoliday:MM/dd} ({nextDayName})  {Holidays[nextHoliday]}",
                Subtitle: $"D-{daysUntil}일",
                IconPath:       null,
                Data:        ("copy", $"{nextHoliday:yyyy-MM-dd} {Holidays[nextHoliday]} D-{daysUntil}"),
                ActionUrl:    null,
                Symbol:      "\uE787"));
        }
        else
        {
            items.Add(new LauncherItem(
                Title:        "다음 공휴일 정보 없음",
                Subtitle: "",
                IconPath:       null,
                Data:        null,
                ActionUrl:    null,
                Symbol:      "\uE787"));
        }

        // ── 이번달 잔여 업무일 ───────────────────────────────────────────
        var endOfMonth = new DateOnly(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
        // The range includes today, so a workday today counts as remaining; on the last day of the
        // month the result is 1 or 0.
        int remainingWorkdays = CountWorkdaysFrom(today, endOfMonth);
        // Counts the whole month regardless of today. For example, a 30-day month with 8 weekend
        // days and 1 listed weekday holiday gives 21.
        int totalWorkdays     = CountWorkdays(today.Year, today.Month);
        items.Add(new LauncherItem(
            Title:        $"이번달 잔여 업무일  {remainingWorkdays}일",
            Subtitle: $"{today.Year}년 {today.Month}월 총 업무일: {totalWorkdays}일",
            IconPath:       null,
            Data:        null,
            ActionUrl:    null,
            Symbol:      "\uE8BF"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // The positional pattern matches only a two-element tuple whose first value is "copy" and
        // whose second is a string; null Data and other shapes fall through to a no-op.
        if (item.Data is ("copy", string text) && !string.IsNullOrWhiteSpace(text))
        {
            try
            {
                // WPF's clipboard must be set on the UI (STA) thread, so the call is marshalled
                // through the application dispatcher and blocks until it completes.
                System.Windows.Application.Current.Dispatcher.Invoke(
                    () => System.Windows.Clipboard.SetText(text));
                NotificationService.Notify("오늘", "클립보드에 복사했습니다.");
            }
            catch { NotificationService.Notify("오늘", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }

    // ─── Helpers ────────────────────────────────────────────────────────────

    /// <summary>
    /// todos.json에서 미완료 항목 수와 최대 3개의 텍스트를 반환합니다.
    /// </summary>
    private static (int count, List<string> texts) LoadPendingTodos()
    {
        try
        {
            // A missing file, a non-array root and any parse or type error below all yield the
            // same (0, empty) result.
            if (!File.Exists(TodoPath))
                return (0, new List<string>());

            string json = File.ReadAllText(TodoPath, Encoding.UTF8);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                return (0, new List<string>());

            int count = 0;
            var texts = new List<string>();

            foreach (var el in root.EnumerateArray())
            {
                // An element without a "done" property counts as pending.
                bool done = false;
                // GetBoolean throws if "done" is not a JSON boolean, and TryGetProperty throws if
                // the element is not an object. Either case discards the whole file through the
                // catch rather than skipping one entry.
                if (el.TryGetProperty("done", out var doneProp))
                    done = doneProp.GetBoolean();

                if (!done)
                {
                    count++;
                    // The count includes every pending entry, but text is kept for only the first
                    // three that have a "text" property. With five pending entries, count is 5 and
                    // texts holds three strings.
                    if (texts.Count < 3 && el.TryGetProperty("text", out var textProp))
                        texts.Add(textProp.GetString() ?? "");
                }
            }

            return (count, texts);
        }
        catch
        {
            return (0, new List<string>());
        }
    }

    /// <summary>
    /// 해당 날짜가 공휴일인지 확인합니다 (하드코딩 딕셔너리 + 주말).
    /// </summary>
    private static bool IsHoliday(DateOnly d) =>
        Holidays.ContainsKey(d) || d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    /// <summary>
    /// 지정 연월의 업무일(공휴일·주말 제외) 수를 반환합니다.
    /// </summary>
    private static int CountWorkdays(int year, int month)
    {
        int days = DateTime.DaysInMonth(year, month);
        int count = 0;
        // Walks every day of the month through IsHoliday, so both counting helpers share one
        // definition of a workday.
        for (int d = 1; d <= days; d++)
        {
            var date = new DateOnly(year, month, d);
            if (!IsHoliday(date))
                count++;
        }
        return count;
    }

    /// <summary>
    /// from부터 to까지 업무일(공휴일·주말 제외) 수를 반환합니다 (inclusive).
    /// </summary>
    private static int CountWorkdaysFrom(DateOnly from, DateOnly to)
    {
        int count = 0;
        // Inclusive on both ends; if from is later than to, the loop never runs and the result is
        // 0.
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            if (!IsHoliday(d))
                count++;
        }
        return count;
    }
}
