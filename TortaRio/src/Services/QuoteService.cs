/*
 * The phrases shown by the work-time reminder, grouped in a few categories. GetRandom picks one
 * from the categories enabled in the reminder settings (all of them when none is enabled); the
 * today_events category holds date-bound entries and offers only those that match today.
 */
namespace TortaRio.Services;

public static class QuoteService
{
    private static readonly (string Text, string Author)[] Rest =
    [
        ("한 시간마다 5분, 화면에서 눈을 떼고 먼 곳을 바라보세요.", "휴식 안내"),
        ("자리에서 일어나 어깨와 목을 천천히 돌려 보세요.", "휴식 안내"),
        ("물 한 잔 마실 시간입니다.", "휴식 안내"),
    ];

    private static readonly (string Text, string Author)[] Focus =
    [
        ("지금 하는 일 하나에만 집중해 보세요.", "집중 안내"),
        ("큰 일은 작은 단계로 나누면 시작하기 쉬워집니다.", "집중 안내"),
        ("오늘 끝낼 일 세 가지를 정해 보세요.", "집중 안내"),
    ];

    /// <summary>오늘의 기념일 (MM-dd, 문구).</summary>
    private static readonly (string Date, string Text)[] Events =
    [
        ("01-01", "새해 첫날입니다. 올해의 목표를 적어 보세요."),
        ("03-01", "오늘은 삼일절입니다."),
        ("05-05", "오늘은 어린이날입니다."),
        ("06-06", "오늘은 현충일입니다."),
        ("08-15", "오늘은 광복절입니다."),
        ("10-03", "오늘은 개천절입니다."),
        ("10-09", "오늘은 한글날입니다."),
        ("12-25", "오늘은 성탄절입니다."),
    ];

    /// <summary>(키, 표시 이름, 문구 수) — 설정 화면의 분류 목록.</summary>
    public static IReadOnlyList<(string Key, string Name, Func<int> GetCount)> Categories { get; } =
    [
        ("rest", "휴식", () => Rest.Length),
        ("focus", "집중", () => Focus.Length),
        ("today_events", "오늘의 기념일", () => Events.Length),
    ];

    /// <summary>오늘 날짜에 해당하는 기념일 수.</summary>
    public static int GetTodayMatchCount() => TodayEvents().Count();

    /// <summary>사용 설정된 분류에서 문구 하나를 고릅니다. 분류가 비어 있으면 전체에서 고릅니다.</summary>
    public static (string Text, string Author) GetRandom(IEnumerable<string>? categories)
    {
        var keys = categories?.ToList() is { Count: > 0 } list ? list : Categories.Select(c => c.Key).ToList();
        bool On(string key) => keys.Contains(key, StringComparer.OrdinalIgnoreCase);

        var pool = new List<(string Text, string Author)>();
        if (On("rest")) pool.AddRange(Rest);
        if (On("focus")) pool.AddRange(Focus);
        if (On("today_events")) pool.AddRange(TodayEvents().Select(e => (e, "오늘의 기념일")));
        if (pool.Count == 0) pool.AddRange(Rest);
        return pool[Random.Shared.Next(pool.Count)];
    }

    private static IEnumerable<string> TodayEvents()
    {
        var today = DateTime.Today.ToString("MM-dd");
        return Events.Where(e => e.Date == today).Select(e => e.Text);
    }
}
