/*
 * Turns a launcher query into rows of city clock times, using the Cities table of Windows time
 * zone IDs and TimeZoneInfo. GetItemsAsync tries the query forms in a fixed order: empty text
 * lists every city, a "meeting" or "미팅" prefix goes to BuildMeetingItems, a time followed by a
 * city goes to TryParseConversion, and any other text is matched against city aliases. Times the
 * user types are read as Seoul time on Seoul's current date and carried to other zones through
 * UTC. Rows that can be copied hold a ("copy_time", text) tuple in Data, which ExecuteAsync puts
 * on the clipboard.
 */
using System.Windows;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// tz 빠른 실행 — 주요 도시 시간대 변환 (Windows 내장 TimeZoneInfo 사용).
///
/// 사용법:
///   tz               → 주요 도시 현재 시각
///   tz 도쿄          → 도쿄 현재 시각
///   tz 10:00 서울    → 서울 10:00 을 다른 도시로 변환
///   tz meeting 14:00 → 서울 14:00 미팅을 주요 도시 시각으로 변환
/// </summary>
public class TimeZoneHandler : IActionHandler
{
    public string Prefix => "tz";
    /// <summary>
    /// A new metadata record is built each time this property is read.
    /// </summary>
    public PluginMetadata Metadata => new(
        "TimeZone",
        "시간대 변환기 — 주요 도시 현재 시각 · 시각 변환",
        "1.0", "ExampleDev", null);

    // 도시 → Windows TimeZone ID 매핑
    private static readonly (string Name, string TzId, string Flag, string[] Aliases)[] Cities =
    {
        ("서울",        "Korea Standard Time",        "🇰🇷", new[]{"seoul","서울","부산","인천","kst","한국"}),
        ("도쿄",        "Tokyo Standard Time",         "🇯🇵", new[]{"tokyo","도쿄","osaka","오사카","jst","일본"}),
        ("베이징",      "China Standard Time",         "🇨🇳", new[]{"beijing","베이징","상하이","shanghai","cst","중국"}),
        ("방콕",        "SE Asia Standard Time",       "🇹🇭", new[]{"bangkok","방콕","ict","태국"}),
        ("두바이",      "Arabian Standard Time",       "🇦🇪", new[]{"dubai","두바이","gst","uae"}),
        ("모스크바",    "Russian Standard Time",       "🇷🇺", new[]{"moscow","모스크바","msk","러시아"}),
        ("파리",        "Romance Standard Time",       "🇫🇷", new[]{"paris","파리","cet","프랑스"}),
        ("런던",        "GMT Standard Time",           "🇬🇧", new[]{"london","런던","gmt","영국"}),
        ("뉴욕",        "Eastern Standard Time",       "🇺🇸", new[]{"new york","뉴욕","nyc","est","동부"}),
        ("시카고",      "Central Standard Time",       "🇺🇸", new[]{"chicago","시카고","cst","중부"}),
        ("로스앤젤레스","Pacific Standard Time",       "🇺🇸", new[]{"los angeles","la","로스앤젤레스","pst","서부"}),
        ("시드니",      "AUS Eastern Standard Time",   "🇦🇺", new[]{"sydney","시드니","aest","호주"}),
        ("싱가포르",    "Singapore Standard Time",     "🇸🇬", new[]{"singapore","싱가포르","sgt"}),
        ("뭄바이",      "India Standard Time",         "🇮🇳", new[]{"mumbai","뭄바이","ist","인도"}),
        ("도하",        "Arab Standard Time",          "🇶🇦", new[]{"doha","도하","ast","카타르"}),
    };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // The query is lower-cased once here so it can be compared with plain Contains against the
        // alias lists, which are all written in lower case.
        var q = query.Trim().ToLowerInvariant();
        var items = new List<LauncherItem>();
        // One UTC instant is taken here and passed to every time calculation in this call, so all
        // rows of a result describe the same moment.
        var utcNow = DateTimeOffset.UtcNow;

        if (string.IsNullOrWhiteSpace(q))
        {
            // 주요 도시 전체 현재 시각
            items.Add(new LauncherItem("주요 도시 현재 시각", $"기준: UTC {utcNow:HH:mm}", null, null, null, "\uE917"));
            foreach (var (name, tzId, flag, _) in Cities)
            {
                var (time, offset) = GetCityTime(tzId, utcNow);
                items.Add(new LauncherItem($"{flag} {name}", $"{time}  ({offset})", null,
                    ("copy_time", $"{name}: {time} ({offset})"), null, "\uE917"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // "tz meeting HH:mm" → 서울 미팅 시각을 다른 도시로 변환
        if (q.StartsWith("meeting ") || q.StartsWith("미팅 "))
        {
            // The StartsWith check above guarantees a space, so this takes everything after the
            // first space: for "meeting 14:00" the time text is "14:00".
            var timePart = q.Contains(' ') ? q[(q.IndexOf(' ') + 1)..].Trim() : "";
            return Task.FromResult(BuildMeetingItems(timePart, utcNow));
        }

        // "tz HH:mm city" → 특정 시각 → 다른 도시
        var converted = TryParseConversion(q, utcNow);
        // TryParseConversion returns null when the first word is not a time or no city matches, so
        // the query falls through to a plain city lookup.
        if (converted != null) return Task.FromResult(converted);

        // "tz city" → 해당 도시 현재 시각
        var matched = Cities.Where(c => c.Aliases.Any(a => a.Contains(q))).ToList();
        // Matching is by substring of an alias, so one query can hit several cities: "cst" is
        // listed for both 베이징 and 시카고, and "to" is part of "tokyo".
        if (matched.Count > 0)
        {
            foreach (var (name, tzId, flag, _) in matched)
            {
                var (time, offset) = GetCityTime(tzId, utcNow);
                items.Add(new LauncherItem($"{flag} {name}  {time}", $"UTC {offset}", null,
                    ("copy_time", $"{name}: {time} ({offset})"), null, "\uE917"));
                // KST 차이
                var koreaOffset = GetOffset("Korea Standard Time");
                // These offsets come from GetOffset, which reads the current instant itself rather
                // than utcNow, and a zone that cannot be found counts as offset zero.
                var cityOffset  = GetOffset(tzId);
                // Example: Tokyo and Seoul are both UTC+9, so diff is 0 and the label reads "서울과
                // 동일"; for other values the format "+0;-0" writes an explicit sign.
                var diff = (cityOffset - koreaOffset).TotalHours;
                var diffLabel = diff == 0 ? "서울과 동일" :
                                diff > 0  ? $"서울보다 {diff:+0;-0}시간" : $"서울보다 {diff:+0;-0}시간";
                items.Add(new LauncherItem(diffLabel, $"서울(KST) 기준 시차", null, null, null, "\uE8F4"));
            }
        }
        else
        {
            // 부분 입력 힌트 — 모든 도시 표시
            foreach (var (name, tzId, flag, _) in Cities)
            {
                // Reached when no alias contains the text, as with a misspelling, so the user
                // still sees every city.
                var (time, offset) = GetCityTime(tzId, utcNow);
                items.Add(new LauncherItem($"{flag} {name}  {time}", offset, null,
                    ("copy_time", $"{name}: {time} ({offset})"), null, "\uE917"));
            }
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only rows built by this handler carry a ("copy_time", string) tuple; header rows have
        // null Data and do nothing.
        if (item.Data is ("copy_time", string text))
        {
            // The clipboard call is marshalled to the UI thread through the WPF dispatcher, and
            // any exception becomes a failure notification instead of propagating.
            try { Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text)); Services.NotificationService.Notify("시간대", "클립보드에 복사했습니다."); }
            catch { Services.NotificationService.Notify("시간대", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }

    // ── 도시 시각 계산 ─────────────────────────────────────────────────────
    private static (string Time, string Offset) GetCityTime(string tzId, DateTimeOffset utcNow)
    {
        try
        {
            // Any failure here, such as an ID not installed on the machine, is caught below and
            // shown as "--:--" with an empty offset.
            var tzInfo = TimeZoneInfo.FindSystemTimeZoneById(tzId);
            var local  = TimeZoneInfo.ConvertTime(utcNow, tzInfo);
            // The offset is taken at the given instant, so daylight saving is applied if it is in
            // force at that moment.
            var offs   = tzInfo.GetUtcOffset(utcNow);
            // Example: Seoul's +9 hours gives "UTC+09:00"; for a negative offset the minus sign
            // comes from the formatted Hours, as in "UTC-05:00".
            var offStr = $"UTC{(offs >= TimeSpan.Zero ? "+" : "")}{offs.Hours:D2}:{offs.Minutes:D2}";
            // The time string includes the abbreviated weekday in the current culture, so a date
            // change across zones is visible.
            return (local.ToString("HH:mm (ddd)"), offStr);
        }
        catch { return ("--:--", ""); }
    }

    private static TimeSpan GetOffset(string tzId)
    {
        // Failure returns zero, so a missing zone is treated as UTC in the difference from Seoul.
        try   { return TimeZoneInfo.FindSystemTimeZoneById(tzId).GetUtcOffset(DateTimeOffset.UtcNow); }
        catch { return TimeSpan.Zero; }
    }

    // ── 미팅 시각 변환 (서울 기준) ─────────────────────────────────────────
    private IEnumerable<LauncherItem> BuildMeetingItems(string timePart, DateTimeOffset utcNow)
    {
        var items = new List<LauncherItem>();
        // Anything TimeOnly rejects produces a single error row, and only the hour and minute of a
        // parsed time are used below.
        if (!TimeOnly.TryParse(timePart, out var meetingTime))
        {
            items.Add(new LauncherItem("시각 형식 오류", "HH:mm 형식으로 입력하세요 (예: tz meeting 10:00)", null, null, null, "\uE783"));
            return items;
        }

        // 서울(KST) 기준으로 오늘 날짜 meetingTime → UTC
        var seoulTz    = TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time");
        var seoulNow   = TimeZoneInfo.ConvertTime(utcNow, seoulTz);
        // The meeting is placed on today's Seoul date with Seoul's current offset; example: 14:00
        // becomes 14:00+09:00, which is 05:00 UTC, so Tokyo shows 14:00 and London 05:00 or 06:00
        // depending on its daylight saving.
        var meetingDt  = new DateTimeOffset(seoulNow.Date.AddHours(meetingTime.Hour).AddMinutes(meetingTime.Minute),
                                            seoulTz.GetUtcOffset(utcNow));
        var meetingUtc = meetingDt.ToUniversalTime();

        items.Add(new LauncherItem($"🇰🇷 서울 미팅 시각: {meetingTime:HH:mm}", "주요 도시 동일 시각", null, null, null, "\uE917"));

        // Seoul is left out because the header row already shows its time.
        foreach (var (name, tzId, flag, _) in Cities.Where(c => c.TzId != "Korea Standard Time"))
        {
            var (time, offset) = GetCityTime(tzId, meetingUtc);
            // Unlike the current-time rows, the copied text here leaves out the offset.
            items.Add(new LauncherItem($"{flag} {name}  {time}", offset,
                null, ("copy_time", $"{name}: {time}"), null, "\uE917"));
        }

        return items;
    }

    // ── 시각 변환 "10:00 서울" ─────────────────────────────────────────────
    private IEnumerable<LauncherItem>? TryParseConversion(string q, DateTimeOffset utcNow)
    {
        // "HH:mm city" 패턴
        var sep = q.Contains(" to ") ? " to " : q.Contains(' ') ? " " : null;
        // A query with no space, such as a bare city name, cannot be in time-plus-city form.
        if (sep == null) return null;

        // " to " takes priority, so "10:00 to 뉴욕" splits into "10:00" and "뉴욕"; with plain spaces
        // only the first one separates, which keeps "new york" whole.
        var parts = q.Split(sep, 2);
        if (parts.Length < 2) return null;

        // A first part that is not a time returns null so the caller tries the text as a city
        // name.
        if (!TimeOnly.TryParse(parts[0].Trim(), out var time)) return null;

        var cityQuery = parts[1].Trim().ToLowerInvariant();
        var matched = Cities.Where(c => c.Aliases.Any(a => a.Contains(cityQuery))).ToList();
        if (matched.Count == 0) return null;

        var items = new List<LauncherItem>();
        var seoulTz   = TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time");
        var seoulNow  = TimeZoneInfo.ConvertTime(utcNow, seoulTz);
        // As in BuildMeetingItems, the time is read as Seoul time on Seoul's current date whatever
        // city is named; the named cities only choose which zones the rows show.
        var inputDt   = new DateTimeOffset(seoulNow.Date.AddHours(time.Hour).AddMinutes(time.Minute),
                                           seoulTz.GetUtcOffset(utcNow));
        var inputUtc  = inputDt.ToUniversalTime();

        items.Add(new LauncherItem($"🇰🇷 서울 {time:HH:mm} 기준 변환", "Enter → 클립보드 복사", null, null, null, "\uE8F4"));

        foreach (var (name, tzId, flag, _) in matched)
        {
            var (converted, offset) = GetCityTime(tzId, inputUtc);
            items.Add(new LauncherItem($"{flag} {name}  {converted}", offset,
                null, ("copy_time", $"{name}: {converted}"), null, "\uE917"));
        }
        return items;
    }
}
