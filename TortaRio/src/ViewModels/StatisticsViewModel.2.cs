/*
 * Loads 30 days of usage records on each Refresh and turns them into bound chart items, summary
 * strings and a favorites list for the statistics tab. Refresh passes the same list to every
 * builder, and each builder clears and refills only its own collection or properties, so calling
 * Refresh again replaces the data rather than appending to it. Bar sizes are scaled against the
 * largest value in the range shown. A maximum of zero is replaced by 1, so empty data gives
 * zero-length bars instead of a division by zero. Favorites come from a separate JSON file, not
 * from the usage records.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TortaRio.Services;

namespace TortaRio.ViewModels;

/// <summary>통계 탭 전용 ViewModel. 30일 사용량 통계를 차트 항목으로 변환해 바인딩.</summary>
public class StatisticsViewModel : INotifyPropertyChanged
{
    // 막대 차트 최대 높이 (픽셀)
    private const double MaxBarHeight = 66.0;
    // 가로 막대 그래프 최대 너비 (픽셀)
    private const double MaxBarWidth = 200.0;

    /// <summary>
    /// Backing fields for the card strings. The constructor calls Refresh, so they already hold
    /// built text before any binding reads them.
    /// </summary>
    private string _todayDate = "";
    private string _todaySummary = "";
    private string _peakDate = "";
    private string _peakDaySummary = "";
    private string _weekSummary = "";
    private string _totalOpensSummary = "";
    private string _agentSummary = "";
    private string _promptTokenLabel = "";
    private string _completionTokenLabel = "";
    private string _tokenRatioSummary = "";
    private bool _hasFavorites;

    /// <summary>자주 여는 항목 데이터 존재 여부.</summary>
    public bool HasFavorites
    {
        get => _hasFavorites;
        // The setter is private, so only BuildTopFavorites sets this, based on whether any
        // favorite entry was added.
        private set { _hasFavorites = value; OnPropertyChanged(nameof(HasFavorites)); }
    }

    /// <summary>오늘 날짜 표시 문자열 (예: "2026년 4월 9일").</summary>
    public string TodayDate
    {
        get => _todayDate;
        // Like the other setters here, it raises PropertyChanged on every assignment, even when
        // the value is unchanged, so each Refresh re-notifies all bound text.
        set { _todayDate = value; OnPropertyChanged(nameof(TodayDate)); }
    }

    /// <summary>오늘 요약 문자열 (예: "12회 호출  ·  3시간 20분").</summary>
    public string TodaySummary
    {
        get => _todaySummary;
        set { _todaySummary = value; OnPropertyChanged(nameof(TodaySummary)); }
    }

    /// <summary>최고 호출일 표시 날짜 (예: "2026년 4월 8일"). 기록 없으면 빈 문자열.</summary>
    public string PeakDate
    {
        get => _peakDate;
        set { _peakDate = value; OnPropertyChanged(nameof(PeakDate)); }
    }

    /// <summary>최고 호출일 요약 (예: "19회 호출"). 기록 없으면 "기록 없음".</summary>
    public string PeakDaySummary
    {
        get => _peakDaySummary;
        set { _peakDaySummary = value; OnPropertyChanged(nameof(PeakDaySummary)); }
    }

    /// <summary>
    /// Sum of LauncherOpens from this week's Sunday through today, built in BuildSummaryCards, e.g.
    /// "이번 주  37회".
    /// </summary>
    public string WeekSummary
    {
        get => _weekSummary;
        set { _weekSummary = value; OnPropertyChanged(nameof(WeekSummary)); }
    }

    /// <summary>
    /// Sum of LauncherOpens over every record returned for the 30-day query.
    /// </summary>
    public string TotalOpensSummary
    {
        get => _totalOpensSummary;
        set { _totalOpensSummary = value; OnPropertyChanged(nameof(TotalOpensSummary)); }
    }

    /// <summary>AI 대화 요약 (예: "오늘 5회 대화 · 1.2K 토큰  |  30일 합계 89회 · 45.2K 토큰").</summary>
    public string AgentSummary
    {
        get => _agentSummary;
        set { _agentSummary = value; OnPropertyChanged(nameof(AgentSummary)); }
    }

    /// <summary>입력(Prompt) 토큰 비율 막대 너비 (픽셀).</summary>
    private double _promptBarWidth;
    /// <summary>
    /// Share of a 400-pixel bar for prompt tokens. It and CompletionBarWidth add up to 400 whenever
    /// any tokens exist, and both are 0 otherwise.
    /// </summary>
    public double PromptBarWidth
    {
        get => _promptBarWidth;
        set { _promptBarWidth = value; OnPropertyChanged(nameof(PromptBarWidth)); }
    }

    /// <summary>출력(Completion) 토큰 비율 막대 너비 (픽셀).</summary>
    private double _completionBarWidth;
    public double CompletionBarWidth
    {
        get => _completionBarWidth;
        set { _completionBarWidth = value; OnPropertyChanged(nameof(CompletionBarWidth)); }
    }

    /// <summary>입력 토큰 수치 레이블 (예: "입력 45.2K").</summary>
    public string PromptTokenLabel
    {
        get => _promptTokenLabel;
        set { _promptTokenLabel = value; OnPropertyChanged(nameof(PromptTokenLabel)); }
    }

    /// <summary>출력 토큰 수치 레이블 (예: "출력 12.8K").</summary>
    public string CompletionTokenLabel
    {
        get => _completionTokenLabel;
        set { _completionTokenLabel = value; OnPropertyChanged(nameof(CompletionTokenLabel)); }
    }

    /// <summary>토큰 비율 요약 (예: "30일 합계: 입력 45.2K + 출력 12.8K = 58.0K").</summary>
    public string TokenRatioSummary
    {
        get => _tokenRatioSummary;
        set { _tokenRatioSummary = value; OnPropertyChanged(nameof(TokenRatioSummary)); }
    }

    /// <summary>최근 14일 호출 횟수 막대 차트 항목.</summary>
    public ObservableCollection<DayBarItem> LauncherOpenBars { get; } = [];

    /// <summary>최근 14일 활성 시간 막대 차트 항목.</summary>
    public ObservableCollection<DayBarItem> ActiveTimeBars { get; } = [];

    /// <summary>가장 많이 사용된 명령어 상위 10개.</summary>
    public ObservableCollection<CommandStatItem> TopCommands { get; } = [];

    /// <summary>자주 여는 항목 상위 6개.</summary>
    public ObservableCollection<FavoriteStatItem> TopFavorites { get; } = [];

    /// <summary>최근 14일 AI 대화 횟수 막대 차트 항목.</summary>
    public ObservableCollection<DayBarItem> ChatCountBars { get; } = [];

    /// <summary>최근 14일 토큰 사용량 막대 차트 항목.</summary>
    public ObservableCollection<DayBarItem> TokenUsageBars { get; } = [];

    /// <summary>요일별 평균 호출 횟수 막대 차트 항목 (월~일).</summary>
    public ObservableCollection<DayBarItem> WeekdayAvgBars { get; } = [];

    /// <summary>탭별 대화 비율 항목.</summary>
    public ObservableCollection<TabRatioItem> TabChatRatios { get; } = [];

    // ── 생성자 ─────────────────────────────────────────────────────────────────

    public StatisticsViewModel()
    {
        // Building here means a new instance already holds data; later changes appear only after
        // an explicit Refresh call.
        Refresh();
    }

    /// <summary>통계 데이터를 다시 읽어 차트·카드 갱신.</summary>
    public void Refresh()
    {
        // Every builder reads this one list. The 14-day charts take its last 14 entries, so they
        // show the newest days only if the list ends with the newest day.
        var stats = UsageStatisticsService.GetStats(30);
        // Each record's Date string is compared against this text, so a record counts as today
        // only if its Date is stored exactly as "yyyy-MM-dd".
        var today = DateTime.Today.ToString("yyyy-MM-dd");

        // 호출 횟수: 최근 14일만 (너무 많으면 잘림)
        BuildLauncherOpenChart(stats, today);

        // 활성 시간: 최근 14일
        BuildActiveTimeChart(stats, today);

        // AI 대화 횟수: 최근 14일
        BuildChatCountChart(stats, today);

        // 토큰 사용량: 최근 14일
        BuildTokenUsageChart(stats, today);

        // 최다 명령어 Top 10 (전체 30일 합산)
        BuildTopCommands(stats);

        // 요일별 평균 호출 횟수
        BuildWeekdayAvgChart(stats);

        // 탭별 대화 비율
        BuildTabChatRatios(stats);

        // 토큰 비율 (입력 vs 출력)
        BuildTokenRatio(stats);

        // 카드 요약 업데이트
        BuildSummaryCards(stats, today);

        // 자주 여는 항목
        BuildTopFavorites();
    }

    // ── 차트 빌더 ──────────────────────────────────────────────────────────────

    private void BuildLauncherOpenChart(
        System.Collections.Generic.List<Models.DailyUsageStats> stats, string today)
    {
        // 최근 14일
        var recent = stats.TakeLast(14).ToList();
        // The busiest of the shown days gets the full 66-pixel bar, e.g. a maximum of 10 gives a
        // day with 5 opens 66*5/10 = 33 px. A maximum of 0 becomes 1, so an all-zero range draws
        // zero-height bars.
        var maxVal = recent.Max(s => s.LauncherOpens);
        if (maxVal == 0) maxVal = 1;

        LauncherOpenBars.Clear();
        foreach (var s in recent)
        {
            // An unparseable date falls back to MinValue. The checks below turn that into empty
            // labels and tooltip, but the bar is still drawn.
            var date = DateTime.TryParse(s.Date, out var d) ? d : DateTime.MinValue;
            LauncherOpenBars.Add(new DayBarItem
            {
                DateLabel    = date != DateTime.MinValue ? $"{date.Month}/{date.Day}" : "",
                DayLabel     = date != DateTime.MinValue ? GetKoreanDayOfWeek(date.DayOfWeek) : "",
                Value        = s.LauncherOpens,
                BarHeight    = MaxBarHeight * s.LauncherOpens / maxVal,
                ValueLabel   = s.LauncherOpens > 0 ? s.LauncherOpens.ToString() : "",
                ToolTipText  = date != DateTime.MinValue
                               ? $"{date:yyyy-MM-dd} ({GetKoreanDayOfWeek(date.DayOfWeek)})\n호출 {s.LauncherOpens}회"
                               : "",
                IsToday      = s.Date == today
            });
        }
    }

    /// <summary>
    /// Uses the same scaling as the launcher chart, measured in seconds. FormatActiveTime returns
    /// an empty label for zero-second days.
    /// </summary>
    private void BuildActiveTimeChart(
        System.Collections.Generic.List<Models.DailyUsageStats> stats, string today)
    {
        var recent = stats.TakeLast(14).ToList();
        var maxVal = recent.Max(s => s.ActiveSeconds);
        if (maxVal == 0) maxVal = 1;

        ActiveTimeBars.Clear();
        foreach (var s in recent)
        {
            var date = DateTime.TryParse(s.Date, out var d) ? d : DateTime.MinValue;
            ActiveTimeBars.Add(new DayBarItem
            {
                DateLabel    = date != DateTime.MinValue ? $"{date.Month}/{date.Day}" : "",
                DayLabel     = date != DateTime.MinValue ? GetKoreanDayOfWeek(date.DayOfWeek) : "",
                Value        = s.ActiveSeconds,
                BarHeight    = MaxBarHeight * s.ActiveSeconds / maxVal,
                ValueLabel   = FormatActiveTime(s.ActiveSeconds),
                ToolTipText  = date != DateTime.MinValue
                               ? $"{date:yyyy-MM-dd} ({GetKoreanDayOfWeek(date.DayOfWeek)})\n활성 {FormatActiveTime(s.ActiveSeconds)}"
                               : "",
                IsToday      = s.Date == today
            });
        }
    }

    private void BuildChatCountChart(
        System.Collections.Generic.List<Models.DailyUsageStats> stats, string today)
    {
        var recent = stats.TakeLast(14).ToList();

        // 각 날짜별 합계
        var maxVal = recent.Max(s => s.ChatCounts.Values.Sum());
        if (maxVal == 0) maxVal = 1;

        ChatCountBars.Clear();
        foreach (var s in recent)
        {
            var date = DateTime.TryParse(s.Date, out var d) ? d : DateTime.MinValue;
            // GetValueOrDefault gives 0 for a tab with no entry that day, so a missing key counts
            // as zero instead of throwing.
            var chatVal   = s.ChatCounts.GetValueOrDefault("Chat");
            var coworkVal = s.ChatCounts.GetValueOrDefault("Cowork");
            var codeVal   = s.ChatCounts.GetValueOrDefault("Code");
            var totalVal  = chatVal + coworkVal + codeVal;
            var isToday   = s.Date == today;

            ChatCountBars.Add(new DayBarItem
            {
                DateLabel   = date.ToString("M/d"),
                DayLabel    = date.ToString("ddd").Substring(0, 1),
                Value       = totalVal,
                BarHeight   = totalVal > 0 ? totalVal * MaxBarHeight / maxVal : 2,
                ValueLabel  = totalVal > 0 ? totalVal.ToString() : "",
                ToolTipText = $"{s.Date} ({date:ddd})\nChat: {chatVal}회 · Cowork: {coworkVal}회 · Code: {codeVal}회",
                IsToday     = isToday
            });
        }
    }

    private void BuildTokenUsageChart(
        System.Collections.Generic.List<Models.DailyUsageStats> stats, string today)
    {
        var recent = stats.TakeLast(14).ToList();
        // Kept as long so large token totals stay exact in BarHeight. Value is clamped to
        // int.MaxValue before its int cast.
        long maxVal = recent.Max(s => s.TotalTokens);
        if (maxVal == 0) maxVal = 1;

        TokenUsageBars.Clear();
        foreach (var s in recent)
        {
            var date  = DateTime.TryParse(s.Date, out var d) ? d : DateTime.MinValue;
            bool isToday = s.Date == today;
            long t    = s.TotalTokens;

            TokenUsageBars.Add(new DayBarItem
            {
                DateLabel    = date.ToString("M/d"),
                DayLabel     = date.ToString("ddd").Substring(0, 1),
                Value        = (int)Math.Min(t, int.MaxValue),
                BarHeight    = t > 0 ? t * MaxBarHeight / maxVal : 2,
                ValueLabel   = t > 0 ? FormatTokens(t) : "",
                ToolTipText  = $"{s.Date} ({date:ddd})\n프롬프트: {s.PromptTokens:N0} · 완료: {s.CompletionTokens:N0} · 합계: {s.TotalTokens:N0}",
                IsToday      = isToday
            });
        }
    }

    /// <summary>
    /// Thresholds are checked from the largest down, one decimal place: 950 → "950", 1,234 →
    /// "1.2K", 2,500,000 → "2.5M".
    /// </summary>
    private static string FormatTokens(long tokens) =>
        tokens >= 1_000_000 ? $"{tokens / 1_000_000.0:F1}M"
        : tokens >= 1_000   ? $"{tokens / 1_000.0:F1}K"
        : tokens.ToString();

    private void BuildWeekdayAvgChart(
        System.Collections.Generic.List<Models.DailyUsageStats> stats)
    {
        // This fixed Monday-first array sets the on-screen bar order, independent of DayOfWeek's
        // Sunday-first numbering.
        var allDows = new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
                              DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };

        // 요일별 LauncherOpens 합산
        var groups = new System.Collections.Generic.Dictionary<DayOfWeek, System.Collections.Generic.List<int>>();
        // Every weekday gets a list up front, so indexing below never misses a key and weekdays
        // without records average to 0.
        foreach (var dow in allDows) groups[dow] = [];

        foreach (var s in stats)
        {
            // Records whose Date fails to parse are left out of every weekday group.
            if (DateTime.TryParse(s.Date, out var d))
                groups[d.DayOfWeek].Add(s.LauncherOpens);
        }

        // Averages count only days present in the records, e.g. Mondays with 4, 6 and 8 opens give
        // 6.0. The floor of 1 stops low averages from filling the chart: a top average of 0.5
        // draws at 0.5*66 = 33 px, not full height.
        double maxAvg = allDows.Max(dow => groups[dow].Count > 0 ? groups[dow].Average() : 0);
        if (maxAvg < 1) maxAvg = 1;

        WeekdayAvgBars.Clear();
        foreach (var dow in allDows)
        {
            var vals = groups[dow];
            double avg = vals.Count > 0 ? vals.Average() : 0;
            WeekdayAvgBars.Add(new DayBarItem
            {
                DateLabel   = "",
                DayLabel    = GetKoreanDayOfWeek(dow),
                Value       = (int)Math.Round(avg),
                BarHeight   = avg > 0 ? avg * MaxBarHeight / maxAvg : 2,
                ValueLabel  = avg > 0 ? avg.ToString("F1") : "",
                ToolTipText = $"{GetKoreanDayOfWeek(dow)}요일 평균 {avg:F1}회 ({vals.Count}일 데이터)",
                IsToday     = DateTime.Today.DayOfWeek == dow
            });
        }
    }

    private void BuildTabChatRatios(
        System.Collections.Generic.List<Models.DailyUsageStats> stats)
    {
        // Totals across all records. Only the three tab keys are counted here; other ChatCounts
        // keys are ignored.
        int totalChat = 0, totalCowork = 0, totalCode = 0;
        foreach (var s in stats)
        {
            totalChat   += s.ChatCounts.GetValueOrDefault("Chat");
            totalCowork += s.ChatCounts.GetValueOrDefault("Cowork");
            totalCode   += s.ChatCounts.GetValueOrDefault("Code");
        }

        int grand = totalChat + totalCowork + totalCode;
        // The fallback matters only when all three totals are 0; it makes every percentage and
        // width 0 instead of NaN.
        if (grand == 0) grand = 1;

        TabChatRatios.Clear();
        // Widths are out of 300 pixels, so the three bars add up to 300 when any chats exist, e.g.
        // 6 Chat out of 8 total gives 75% and 225 px. The label rounds with F0.
        TabChatRatios.Add(new TabRatioItem
        {
            TabName      = "Chat",
            Count        = totalChat,
            Percentage   = 100.0 * totalChat / grand,
            BarWidth     = 300.0 * totalChat / grand,
            PercentLabel = $"{100.0 * totalChat / grand:F0}%  ({totalChat}회)",
            Color        = new System.Windows.Media.SolidColorBrush(
                               (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#818CF8"))
        });
        TabChatRatios.Add(new TabRatioItem
        {
            TabName      = "Cowork",
            Count        = totalCowork,
            Percentage   = 100.0 * totalCowork / grand,
            BarWidth     = 300.0 * totalCowork / grand,
            PercentLabel = $"{100.0 * totalCowork / grand:F0}%  ({totalCowork}회)",
            Color        = new System.Windows.Media.SolidColorBrush(
                               (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981"))
        });
        TabChatRatios.Add(new TabRatioItem
        {
            TabName      = "Code",
            Count        = totalCode,
            Percentage   = 100.0 * totalCode / grand,
            BarWidth     = 300.0 * totalCode / grand,
            PercentLabel = $"{100.0 * totalCode / grand:F0}%  ({totalCode}회)",
            Color        = new System.Windows.Media.SolidColorBrush(
                               (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F59E0B"))
        });
    }

    private void BuildTokenRatio(
        System.Collections.Generic.List<Models.DailyUsageStats> stats)
    {
        long totalPrompt     = stats.Sum(s => s.PromptTokens);
        long totalCompletion = stats.Sum(s => s.CompletionTokens);
        long total           = totalPrompt + totalCompletion;

        // 바 너비 계산: 최대 400픽셀 기준
        if (total == 0) total = 1;
        // Example: 300 prompt and 100 completion tokens give bars of 300 px and 100 px, labeled
        // 75% and 25%.
        PromptBarWidth     = 400.0 * totalPrompt     / total;
        CompletionBarWidth = 400.0 * totalCompletion / total;

        PromptTokenLabel     = $"입력 {FormatTokens(totalPrompt)} ({100.0 * totalPrompt / total:F0}%)";
        CompletionTokenLabel = $"출력 {FormatTokens(totalCompletion)} ({100.0 * totalCompletion / total:F0}%)";
        // Sums the real totals rather than total, which may have been raised to 1, so with no
        // tokens the grand figure shows 0.
        TokenRatioSummary    = $"30일 합계  입력 {FormatTokens(totalPrompt)} + 출력 {FormatTokens(totalCompletion)} = {FormatTokens(totalPrompt + totalCompletion)}";
    }

    private void BuildTopCommands(
        System.Collections.Generic.List<Models.DailyUsageStats> stats)
    {
        // 전체 기간 명령어 집계
        var merged = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Merging is case-insensitive, so "Open" and "open" from different days add into one
        // entry, keyed by the first spelling seen.
        foreach (var s in stats)
            foreach (var (cmd, count) in s.CommandUsage)
                merged[cmd] = (merged.TryGetValue(cmd, out var c) ? c : 0) + count;

        // The sort is stable, so equal counts keep the dictionary's enumeration order. top[0] is
        // the largest count and becomes the full 200-pixel reference, e.g. counts 40 and 10 give
        // 200 and 50 px.
        var top = merged.OrderByDescending(kv => kv.Value).Take(10).ToList();
        // With no commands the loop adds nothing, so the fallback of 1 is never used as a divisor.
        int maxCount = top.Count > 0 ? top[0].Value : 1;

        TopCommands.Clear();
        for (int i = 0; i < top.Count; i++)
        {
            TopCommands.Add(new CommandStatItem
            {
                Rank     = i + 1,
                Command  = top[i].Key,
                Count    = top[i].Value,
                BarWidth = MaxBarWidth * top[i].Value / maxCount
            });
        }
    }

    private void BuildSummaryCards(
        System.Collections.Generic.List<Models.DailyUsageStats> stats, string today)
    {
        // 오늘 카드
        TodayDate = DateTime.Today.ToString("yyyy년 M월 d일");
        // Found by exact Date string; with no record for today the card shows "데이터 없음".
        var todayStats = stats.FirstOrDefault(s => s.Date == today);
        TodaySummary = todayStats is not null
            ? $"{todayStats.LauncherOpens}회 호출  ·  {FormatActiveTime(todayStats.ActiveSeconds)}"
            : "데이터 없음";

        // 최고 호출일 카드
        var peak = stats.OrderByDescending(s => s.LauncherOpens).FirstOrDefault();
        // Among tied days, the earliest in the list wins because the sort is stable. A peak of 0
        // opens is treated as no record.
        if (peak is not null && peak.LauncherOpens > 0)
        {
            // If the stored date does not parse, the raw Date string is shown instead.
            PeakDate    = DateTime.TryParse(peak.Date, out var pd) ? pd.ToString("yyyy년 M월 d일") : peak.Date;
            PeakDaySummary = $"{peak.LauncherOpens}회 호출";
        }
        else
        {
            PeakDate       = "";
            PeakDaySummary = "기록 없음";
        }

        // 이번 주 카드: 이번 주 일요일~오늘
        var weekStart = DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek);
        // DayOfWeek numbers Sunday as 0, so subtracting it gives the latest Sunday at midnight; on
        // a Wednesday that is Today minus 3 days. Records dated on or after it are counted.
        var weekTotal = stats
            .Where(s => DateTime.TryParse(s.Date, out var d) && d >= weekStart)
            .Sum(s => s.LauncherOpens);
        WeekSummary = $"이번 주  {weekTotal}회";

        // 30일 합계
        var total30 = stats.Sum(s => s.LauncherOpens);
        TotalOpensSummary = $"30일 합계  {total30}회";

        // AI 대화 요약: 전체 AI 대화 합산 + 토큰
        int total30Chat = stats.Sum(s => s.ChatCounts.Values.Sum());
        // Unlike the tab ratio, chat totals here sum every ChatCounts value, not only the three
        // tab keys.
        long total30Tokens = stats.Sum(s => s.TotalTokens);
        int todayChat = todayStats is not null ? todayStats.ChatCounts.Values.Sum() : 0;
        // When today has no record, the card shows 0 chats and FormatTokens prints "0" tokens.
        long todayTokens = todayStats?.TotalTokens ?? 0;
        AgentSummary = $"오늘 {todayChat}회 대화 · {FormatTokens(todayTokens)} 토큰  |  " +
                       $"30일 합계 {total30Chat}회 · {FormatTokens(total30Tokens)} 토큰";
    }

    private void BuildTopFavorites()
    {
        TopFavorites.Clear();
        // Resolves to TortaRio\favorites.json under the user's roaming application data folder.
        var favPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TortaRio", "favorites.json");

        if (!System.IO.File.Exists(favPath))
        {
            HasFavorites = false;
            return;
        }

        try
        {
            var opts = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var raw  = System.Text.Json.JsonSerializer.Deserialize<List<FavFileEntry>>(
                           System.IO.File.ReadAllText(favPath), opts) ?? [];
            // Keeps the first six entries in file order with no sorting, so Rank is the entry's
            // position in the file.
            var items = raw.Take(6).ToList();

            if (items.Count == 0) { HasFavorites = false; return; }

            for (int i = 0; i < items.Count; i++)
            {
                var fav = items[i];
                // Environment variables are expanded only for the existence checks; the item keeps
                // the unexpanded Path for display.
                var expandedPath = Environment.ExpandEnvironmentVariables(fav.Path);
                // Only a path that exists as a directory gets the folder icon. Anything else,
                // including a missing path, gets the file icon, and a missing path also gets
                // Exists false.
                bool isDir = System.IO.Directory.Exists(expandedPath);
                bool exists = isDir || System.IO.File.Exists(expandedPath);
                TopFavorites.Add(new FavoriteStatItem
                {
                    Rank   = i + 1,
                    Name   = fav.Name,
                    Path   = fav.Path,
                    Icon   = isDir ? "\uE8B7" : "\uE8A5",  // Segoe MDL2 폴더/파일
                    Exists = exists
                });
            }
            HasFavorites = TopFavorites.Count > 0;
        }
        catch
        {
            // Any failure reading or parsing the file, such as malformed JSON, hides the section
            // instead of throwing out of Refresh.
            HasFavorites = false;
        }
    }

    /// <summary>CommandFavoriteEntry의 JSON 역직렬화용 경량 레코드 (StatisticsViewModel 전용).</summary>
    private class FavFileEntry
    {
        /// <summary>
        /// With the case-insensitive options, "name" or "Name" both bind. Absent fields keep their
        /// empty-string defaults.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("path")]
        public string Path { get; set; } = "";
    }

    // ── 유틸리티 ──────────────────────────────────────────────────────────────

    /// <summary>DayOfWeek → 1글자 한글 요일명 반환.</summary>
    private static string GetKoreanDayOfWeek(DayOfWeek dow) => dow switch
    {
        DayOfWeek.Monday    => "월",
        DayOfWeek.Tuesday   => "화",
        DayOfWeek.Wednesday => "수",
        DayOfWeek.Thursday  => "목",
        DayOfWeek.Friday    => "금",
        DayOfWeek.Saturday  => "토",
        _                   => "일",
    };

    /// <summary>초 단위 활성 시간을 "N시간 M분" 형식 문자열로 변환.</summary>
    private static string FormatActiveTime(int totalSeconds)
    {
        // Zero or negative seconds give an empty string, which the active-time chart shows as an
        // empty bar label.
        if (totalSeconds <= 0) return "";
        var hours   = totalSeconds / 3600;
        // Example: 3,900 s is 1 hour with 300 s left, which is 5 minutes, giving "1시간 5분"; 7,200 s
        // gives "2시간".
        var minutes = (totalSeconds % 3600) / 60;
        if (hours > 0 && minutes > 0) return $"{hours}시간 {minutes}분";
        if (hours > 0)               return $"{hours}시간";
        if (minutes > 0)             return $"{minutes}분";
        // Reached only for 1 to 59 seconds, e.g. 45 gives "45초".
        return $"{totalSeconds}초";
    }

    // ── INotifyPropertyChanged ────────────────────────────────────────────────

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Callers here pass nameof explicitly; when the argument is omitted, CallerMemberName fills in
    /// the calling member's name.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
