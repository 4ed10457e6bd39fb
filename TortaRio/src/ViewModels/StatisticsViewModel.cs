/*
 * Turns the list of daily usage records from UsageStatisticsService into bindable chart bars,
 * ratio bars, ranked lists and summary strings, and reads the favorites file in the
 * ApplicationData folder for the top saved items. Refresh fetches 30 days once, stamps today as
 * yyyy-MM-dd text and hands the same list to each Build method. Each Build method clears and
 * refills its own collection or sets its own properties. Bars are scaled against the largest value
 * in their set, and an all-zero set is divided by 1 instead. Every property setter raises
 * PropertyChanged so WPF bindings follow each rebuild.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Views;

namespace TortaRio.ViewModels;

public class StatisticsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Height given to the tallest bar in each day chart; other bars get MaxBarHeight times their
    /// value over the set's maximum, e.g. 5 opens against a 20-open peak gives 66 * 5 / 20 = 16.5.
    /// </summary>
    private const double MaxBarHeight = 66;
    /// <summary>
    /// Width of the top-ranked command's bar; the other commands scale down from it.
    /// </summary>
    private const double MaxBarWidth  = 200;

    public ObservableCollection<DayBarItem>      LauncherOpenBars { get; } = new();
    public ObservableCollection<DayBarItem>      ActiveTimeBars   { get; } = new();
    public ObservableCollection<CommandStatItem> TopCommands      { get; } = new();
    public ObservableCollection<FavoriteStatItem> TopFavorites    { get; } = new();

    // 즐겨찾기 항목이 있는지 여부
    private bool _hasFavorites;
    /// <summary>
    /// BuildTopFavorites sets this false on every early exit and on any failure, so it stays true
    /// only when at least one favorite was added.
    /// </summary>
    public bool HasFavorites
    {
        get => _hasFavorites;
        private set { _hasFavorites = value; OnPropertyChanged(nameof(HasFavorites)); }
    }

    // ── Chat ──────────────────────────────────────────────────────────────────
    public ObservableCollection<DayBarItem>  ChatCountBars      { get; } = new();
    public ObservableCollection<DayBarItem>  TokenUsageBars     { get; } = new();
    public ObservableCollection<DayBarItem>  WeekdayAvgBars     { get; } = new();
    public ObservableCollection<TabRatioItem> TabChatRatios     { get; } = new();

    /// <summary>
    /// These two widths split a 400-wide bar between input and output tokens, so they add up to 400
    /// unless both totals are zero.
    /// </summary>
    private double _promptBarWidth;
    private double _completionBarWidth;
    public double PromptBarWidth      { get => _promptBarWidth;      set { _promptBarWidth = value;      OnPropertyChanged(nameof(PromptBarWidth)); } }
    public double CompletionBarWidth  { get => _completionBarWidth;  set { _completionBarWidth = value;  OnPropertyChanged(nameof(CompletionBarWidth)); } }

    private string _promptTokenLabel    = "";
    private string _completionTokenLabel = "";
    private string _tokenRatioSummary   = "";
    public string PromptTokenLabel    { get => _promptTokenLabel;    set { _promptTokenLabel = value;    OnPropertyChanged(nameof(PromptTokenLabel)); } }
    public string CompletionTokenLabel { get => _completionTokenLabel; set { _completionTokenLabel = value; OnPropertyChanged(nameof(CompletionTokenLabel)); } }
    public string TokenRatioSummary   { get => _tokenRatioSummary;   set { _tokenRatioSummary = value;   OnPropertyChanged(nameof(TokenRatioSummary)); } }

    private string _todayDate       = "";
    private string _todaySummary    = "";
    private string _peakDate        = "";
    private string _peakDaySummary  = "";
    private string _weekSummary     = "";
    private string _totalOpensSummary = "";
    private string _agentSummary    = "";

    public string TodayDate     { get => _todayDate;      set { _todayDate = value;      OnPropertyChanged(nameof(TodayDate)); } }
    public string TodaySummary  { get => _todaySummary;   set { _todaySummary = value;   OnPropertyChanged(nameof(TodaySummary)); } }
    public string PeakDate      { get => _peakDate;       set { _peakDate = value;       OnPropertyChanged(nameof(PeakDate)); } }
    public string PeakDaySummary { get => _peakDaySummary; set { _peakDaySummary = value; OnPropertyChanged(nameof(PeakDaySummary)); } }
    public string WeekSummary   { get => _weekSummary;    set { _weekSummary = value;    OnPropertyChanged(nameof(WeekSummary)); } }
    public string TotalOpensSummary { get => _totalOpensSummary; set { _totalOpensSummary = value; OnPropertyChanged(nameof(TotalOpensSummary)); } }
    public string AgentSummary  { get => _agentSummary;   set { _agentSummary = value;   OnPropertyChanged(nameof(AgentSummary)); } }

    /// <summary>
    /// Loads the data at once so bindings have values as soon as the view model exists.
    /// </summary>
    public StatisticsViewModel()
    {
        Refresh();
    }

    /// <summary>
    /// Each builder clears its collection first, so calling Refresh again replaces the data rather
    /// than appending to it. IsToday flags match only when a record's Date is the same yyyy-MM-dd
    /// text as today.
    /// </summary>
    public void Refresh()
    {
        var stats    = UsageStatisticsService.GetStats(30);
        var today    = DateTime.Today.ToString("yyyy-MM-dd");

        BuildLauncherOpenChart(stats, today);
        BuildActiveTimeChart(stats, today);
        BuildChatCountChart(stats, today);
        BuildTokenUsageChart(stats, today);
        BuildTopCommands(stats);
        BuildWeekdayAvgChart(stats);
        BuildTabChatRatios(stats);
        BuildTokenRatio(stats);
        BuildSummaryCards(stats, today);
        BuildTopFavorites();
    }

    // ─── 일자별 런처 호출 차트 (최근 14일) ───────────────────────────────────

    private void BuildLauncherOpenChart(List<DailyUsageStats> stats, string today)
    {
        // Charts the last 14 entries of the list; Max throws on an empty sequence, so at least one
        // record is required. The zero guard stops an all-zero window from dividing by zero and
        // leaves every bar at height 0.
        var recent = stats.TakeLast(14).ToList();
        var maxVal = recent.Max(s => s.LauncherOpens);
        if (maxVal == 0) maxVal = 1;

        LauncherOpenBars.Clear();
        foreach (var s in recent)
        {
            // A Date that fails to parse yields empty labels and an empty tooltip, but the bar is
            // still added.
            DateTime dt = DateTime.TryParse(s.Date, out var d) ? d : DateTime.MinValue;

            LauncherOpenBars.Add(new DayBarItem
            {
                DateLabel   = dt != DateTime.MinValue ? $"{dt.Month}/{dt.Day}" : "",
                DayLabel    = dt != DateTime.MinValue ? GetKoreanDayOfWeek(dt.DayOfWeek) : "",
                Value       = s.LauncherOpens,
                BarHeight   = MaxBarHeight * s.LauncherOpens / maxVal,
                ValueLabel  = s.LauncherOpens > 0 ? s.LauncherOpens.ToString() : "",
                ToolTipText = dt != DateTime.MinValue
                                ? $"{dt:yyyy-MM-dd} ({GetKoreanDayOfWeek(dt.DayOfWeek)})\n호출 {s.LauncherOpens}회"
                                : "",
                IsToday     = s.Date == today,
            });
        }
    }

    // ─── 일자별 활성 시간 차트 ────────────────────────────────────────────────

    private void BuildActiveTimeChart(List<DailyUsageStats> stats, string today)
    {
        var recent = stats.TakeLast(14).ToList();
        // Uses the same 14-entry window and zero guard as the launcher chart, scaled by seconds;
        // ValueLabel is empty on zero-second days because FormatActiveTime returns "" for them.
        var maxVal = recent.Max(s => s.ActiveSeconds);
        if (maxVal == 0) maxVal = 1;

        ActiveTimeBars.Clear();
        foreach (var s in recent)
        {
            DateTime dt = DateTime.TryParse(s.Date, out var d) ? d : DateTime.MinValue;

            ActiveTimeBars.Add(new DayBarItem
            {
                DateLabel   = dt != DateTime.MinValue ? $"{dt.Month}/{dt.Day}" : "",
                DayLabel    = dt != DateTime.MinValue ? GetKoreanDayOfWeek(dt.DayOfWeek) : "",
                Value       = s.ActiveSeconds,
                BarHeight   = MaxBarHeight * s.ActiveSeconds / maxVal,
                ValueLabel  = FormatActiveTime(s.ActiveSeconds),
                ToolTipText = dt != DateTime.MinValue
                                ? $"{dt:yyyy-MM-dd} ({GetKoreanDayOfWeek(dt.DayOfWeek)})\n활성 {FormatActiveTime(s.ActiveSeconds)}"
                                : "",
                IsToday     = s.Date == today,
            });
        }
    }

    // ─── Chat 일별 요청수 차트 ────────────────────────────────────────────────

    private void BuildChatCountChart(List<DailyUsageStats> stats, string today)
    {
        var recent = stats.TakeLast(14).ToList();
        // The scale is the largest per-day sum over every value in ChatCounts.
        var maxVal = recent.Max(s => s.ChatCounts.Sum(kv => kv.Value));
        if (maxVal == 0) maxVal = 1;

        ChatCountBars.Clear();
        foreach (var s in recent)
        {
            DateTime dt = DateTime.TryParse(s.Date, out var d) ? d : DateTime.MinValue;
            // A missing tab key counts as zero through GetValueOrDefault.
            int chat    = s.ChatCounts.GetValueOrDefault("Chat", 0);
            int cowork  = s.ChatCounts.GetValueOrDefault("Cowork", 0);
            int code    = s.ChatCounts.GetValueOrDefault("Code", 0);
            int total   = chat + cowork + code;
            bool isToday = s.Date == today;

            // A day with no chats still gets a bar of height 2. The day label is the first
            // character of the current culture's abbreviated day name.
            ChatCountBars.Add(new DayBarItem
            {
                DateLabel   = dt.ToString("M/d"),
                DayLabel    = dt.ToString("ddd").Substring(0, 1),
                Value       = total,
                BarHeight   = total > 0 ? total * MaxBarHeight / maxVal : 2,
                ValueLabel  = total > 0 ? total.ToString() : "",
                ToolTipText = $"{s.Date} ({dt:ddd})\nChat: {chat}회 · Cowork: {cowork}회 · Code: {code}회",
                IsToday     = isToday,
            });
        }
    }

    // ─── Chat 일별 토큰 사용 차트 ────────────────────────────────────────────

    private void BuildTokenUsageChart(List<DailyUsageStats> stats, string today)
    {
        var recent = stats.TakeLast(14).ToList();
        // The token scale uses the per-day TotalTokens peak; long times the double MaxBarHeight
        // gives a fractional height.
        var maxVal = recent.Max(s => s.TotalTokens);
        if (maxVal == 0) maxVal = 1;

        TokenUsageBars.Clear();
        foreach (var s in recent)
        {
            DateTime dt   = DateTime.TryParse(s.Date, out var d) ? d : DateTime.MinValue;
            bool isToday  = s.Date == today;
            long tokens   = s.TotalTokens;

            TokenUsageBars.Add(new DayBarItem
            {
                DateLabel   = dt.ToString("M/d"),
                DayLabel    = dt.ToString("ddd").Substring(0, 1),
                Value       = (int)Math.Min(tokens, int.MaxValue),
                BarHeight   = tokens > 0 ? tokens * MaxBarHeight / maxVal : 2,
                ValueLabel  = tokens > 0 ? FormatTokens(tokens) : "",
                ToolTipText = $"{s.Date} ({dt:ddd})\n프롬프트: {s.PromptTokens:N0} · 완료: {s.CompletionTokens:N0} · 합계: {s.TotalTokens:N0}",
                IsToday     = isToday,
            });
        }
    }

    /// <summary>
    /// Shortens counts to one decimal, so 1,234,567 becomes "1.2M", 1,500 becomes "1.5K" and 999
    /// stays "999"; the decimal separator follows the current culture.
    /// </summary>
    private static string FormatTokens(long tokens) =>
        tokens >= 1_000_000 ? $"{tokens / 1_000_000.0:F1}M"
        : tokens >= 1_000   ? $"{tokens / 1_000.0:F1}K"
        : tokens.ToString();

    // ─── 요일별 평균 실행횟수 차트 ───────────────────────────────────────────

    private void BuildWeekdayAvgChart(List<DailyUsageStats> stats)
    {
        // All seven days are pre-seeded so the lookups below never miss a key, even for a weekday
        // with no records.
        var groups = new Dictionary<DayOfWeek, List<int>>();
        foreach (var dow in Enum.GetValues<DayOfWeek>())
            groups[dow] = new List<int>();

        // Unlike the day charts, this averages over the whole list; records whose Date does not
        // parse are skipped.
        foreach (var s in stats)
        {
            if (DateTime.TryParse(s.Date, out var date))
                groups[date.DayOfWeek].Add(s.LauncherOpens);
        }

        // 평균 계산 후 차트 항목 생성
        var days = new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
                           DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };
        // Columns run Monday to Sunday. The scale is floored at 1, so averages below one keep
        // short bars, e.g. a best average of 0.5 gives 0.5 * 66 / 1 = 33 rather than full height.
        var maxVal = days.Max(dow => groups[dow].Count > 0 ? groups[dow].Average() : 0.0);
        if (maxVal < 1) maxVal = 1;

        WeekdayAvgBars.Clear();
        foreach (var dow in days)
        {
            var list = groups[dow];
            double avg = list.Count > 0 ? list.Average() : 0;
            // IsToday here marks the weekday column that matches today, not a specific date.
            bool isToday = DateTime.Today.DayOfWeek == dow;

            // Value holds the average rounded to an int, while the label keeps one decimal.
            WeekdayAvgBars.Add(new DayBarItem
            {
                DateLabel   = "",
                DayLabel    = GetKoreanDayOfWeek(dow),
                Value       = (int)Math.Round(avg),
                BarHeight   = avg > 0 ? avg * MaxBarHeight / maxVal : 2,
                ValueLabel  = avg > 0 ? avg.ToString("F1") : "",
                ToolTipText = $"{GetKoreanDayOfWeek(dow)}요일 평균 {avg:F1}회 ({list.Count}일 데이터)",
                IsToday     = isToday,
            });
        }
    }

    // ─── 탭별 비율 (Chat / Cowork / Code) ───────────────────────────────────

    private void BuildTabChatRatios(List<DailyUsageStats> stats)
    {
        // Sums each tab over the full list; with no chats the divisor becomes 1, so all three rows
        // show 0% and zero width instead of NaN.
        int totalChat = 0, totalCowork = 0, totalCode = 0;
        foreach (var s in stats)
        {
            totalChat   += s.ChatCounts.GetValueOrDefault("Chat", 0);
            totalCowork += s.ChatCounts.GetValueOrDefault("Cowork", 0);
            totalCode   += s.ChatCounts.GetValueOrDefault("Code", 0);
        }
        int total = totalChat + totalCowork + totalCode;
        if (total == 0) total = 1;

        TabChatRatios.Clear();
        // Widths scale against 300 and percentages against 100 with the same divisor, e.g. 6, 3
        // and 1 chats give 60%, 30% and 10% and widths 180, 90 and 30. Rounded labels may not add
        // up to exactly 100.
        TabChatRatios.Add(new TabRatioItem
        {
            TabName       = "Chat",
            Count         = totalChat,
            Percentage    = 100.0 * totalChat / total,
            BarWidth      = 300.0 * totalChat / total,
            PercentLabel  = $"{100.0 * totalChat / total:F0}%  ({totalChat}회)",
            Color         = ThemeResourceHelper.HexBrush("#818CF8"),
        });
        TabChatRatios.Add(new TabRatioItem
        {
            TabName       = "Cowork",
            Count         = totalCowork,
            Percentage    = 100.0 * totalCowork / total,
            BarWidth      = 300.0 * totalCowork / total,
            PercentLabel  = $"{100.0 * totalCowork / total:F0}%  ({totalCowork}회)",
            Color         = ThemeResourceHelper.HexBrush("#10B981"),
        });
        TabChatRatios.Add(new TabRatioItem
        {
            TabName       = "Code",
            Count         = totalCode,
            Percentage    = 100.0 * totalCode / total,
            BarWidth      = 300.0 * totalCode / total,
            PercentLabel  = $"{100.0 * totalCode / total:F0}%  ({totalCode}회)",
            Color         = ThemeResourceHelper.HexBrush("#F59E0B"),
        });
    }

    // ─── 프롬프트/완료 토큰 비율 ─────────────────────────────────────────────

    private void BuildTokenRatio(List<DailyUsageStats> stats)
    {
        long totalP = stats.Sum(s => s.PromptTokens);
        long totalC = stats.Sum(s => s.CompletionTokens);
        long total  = totalP + totalC;
        // The zero guard only protects the divisions; the summary line re-adds totalP and totalC,
        // so it shows 0 rather than 1.
        if (total == 0) total = 1;

        const double maxBarW = 400.0;
        PromptBarWidth     = maxBarW * totalP / total;
        CompletionBarWidth = maxBarW * totalC / total;
        PromptTokenLabel      = $"입력 {FormatTokens(totalP)} ({100.0 * totalP / total:F0}%)";
        CompletionTokenLabel  = $"출력 {FormatTokens(totalC)} ({100.0 * totalC / total:F0}%)";
        TokenRatioSummary     = $"30일 합계  입력 {FormatTokens(totalP)} + 출력 {FormatTokens(totalC)} = {FormatTokens(totalP + totalC)}";
    }

    // ─── 상단 명령 Top 10 ─────────────────────────────────────────────────────

    private void BuildTopCommands(List<DailyUsageStats> stats)
    {
        // Command names merge without regard to case, so "Open" and "open" on different days add
        // into one entry, keyed by whichever spelling came first.
        var aggregated = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in stats)
            foreach (var (cmd, cnt) in s.CommandUsage)
                aggregated[cmd] = aggregated.GetValueOrDefault(cmd) + cnt;

        // Keeps at most 10 commands, highest first, so the first bar gets the full MaxBarWidth,
        // e.g. counts 40 and 10 give widths 200 and 50.
        var top    = aggregated.OrderByDescending(kv => kv.Value).Take(10).ToList();
        var maxCnt = top.Count > 0 ? top[0].Value : 1;

        TopCommands.Clear();
        for (int i = 0; i < top.Count; i++)
        {
            TopCommands.Add(new CommandStatItem
            {
                Rank     = i + 1,
                Command  = top[i].Key,
                Count    = top[i].Value,
                BarWidth = MaxBarWidth * top[i].Value / maxCnt,
            });
        }
    }

    // ─── 요약 카드 ────────────────────────────────────────────────────────────

    private void BuildSummaryCards(List<DailyUsageStats> stats, string today)
    {
        TodayDate = DateTime.Today.ToString("yyyy년 M월 d일");

        // Finds today's record by exact text match; with no match the card shows "데이터 없음" and
        // today's chat and token counts become zero.
        var todayStat = stats.FirstOrDefault(s => s.Date == today);
        TodaySummary = todayStat != null
            ? $"{todayStat.LauncherOpens}회 호출  ·  {FormatActiveTime(todayStat.ActiveSeconds)}"
            : "데이터 없음";

        // OrderByDescending is stable, so on a tie the record earliest in the list wins; a peak of
        // 0 is treated as no record, and a Date that doesn't parse is shown as raw text.
        var peak = stats.OrderByDescending(s => s.LauncherOpens).FirstOrDefault();
        if (peak != null && peak.LauncherOpens > 0)
        {
            PeakDate       = DateTime.TryParse(peak.Date, out var pd) ? pd.ToString("yyyy년 M월 d일") : peak.Date;
            PeakDaySummary = $"{peak.LauncherOpens}회 호출";
        }
        else
        {
            PeakDate       = "";
            PeakDaySummary = "기록 없음";
        }

        // Subtracting DayOfWeek (Sunday = 0) gives this week's Sunday, e.g. on a Wednesday it goes
        // back 3 days, so the week total runs from Sunday through today.
        var weekStart = DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek);
        var thisWeek  = stats
            .Where(s => DateTime.TryParse(s.Date, out var dt) && dt >= weekStart)
            .Sum(s => s.LauncherOpens);
        WeekSummary = $"이번 주  {thisWeek}회";

        var totalOpens = stats.Sum(s => s.LauncherOpens);
        TotalOpensSummary = $"30일 합계  {totalOpens}회";

        // Chat totals here sum every ChatCounts value, not just the three named tabs.
        var totalChats  = stats.Sum(s => s.ChatCounts.Sum(kv => kv.Value));
        var totalTokens = stats.Sum(s => s.TotalTokens);
        int todayChats  = todayStat != null ? todayStat.ChatCounts.Sum(kv => kv.Value) : 0;
        long todayTokens = todayStat?.TotalTokens ?? 0;

        AgentSummary = $"오늘 {todayChats}회 대화 · {FormatTokens(todayTokens)} 토큰"
                     + $"  |  30일 합계 {totalChats}회 · {FormatTokens(totalTokens)} 토큰";
    }

    // ─── 자주 사용하는 항목 ──────────────────────────────────────────────────

    /// <summary>favorites.json 파일을 직접 읽어 Top N 항목을 통계 모델에 채운다.</summary>
    private void BuildTopFavorites()
    {
        // Cleared first so that no exit path leaves entries from an earlier Refresh.
        TopFavorites.Clear();

        // The file is ApplicationData\TortaRio\favorites.json; a missing file means no favorites,
        // not an error.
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
            var json   = System.IO.File.ReadAllText(favPath);
            // Property names match without regard to case, and a JSON null document becomes an
            // empty list.
            var opts   = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var items  = System.Text.Json.JsonSerializer.Deserialize<List<FavFileEntry>>(json, opts)
                         ?? new List<FavFileEntry>();

            // Takes the first six entries in file order; no usage count is consulted.
            var top = items.Take(6).ToList();
            if (top.Count == 0)
            {
                HasFavorites = false;
                return;
            }

            for (int i = 0; i < top.Count; i++)
            {
                var fav       = top[i];
                // Environment variables are expanded only for the existence checks; Path keeps the
                // stored, unexpanded text.
                var expanded  = Environment.ExpandEnvironmentVariables(fav.Path);
                // A directory takes precedence over a file; Exists is false when neither is found,
                // but the item is still listed.
                bool isFolder = System.IO.Directory.Exists(expanded);
                bool exists   = isFolder || System.IO.File.Exists(expanded);

                TopFavorites.Add(new FavoriteStatItem
                {
                    Rank   = i + 1,
                    Name   = fav.Name,
                    Path   = fav.Path,
                    Icon   = isFolder ? "\uE8B7" : "\uE8A5", // 폴더 or 문서
                    Exists = exists,
                });
            }

            HasFavorites = TopFavorites.Count > 0;
        }
        catch
        {
            // Any read, parse or path error ends with HasFavorites false.
            HasFavorites = false;
        }
    }

    // favorites.json 역직렬화용 내부 DTO
    private class FavFileEntry
    {
        /// <summary>
        /// Maps the lowercase "name" and "path" keys; the "" defaults apply when a key is absent.
        /// </summary>
        [JsonPropertyName("name")]  public string Name  { get; set; } = "";
        [JsonPropertyName("path")]  public string Path  { get; set; } = "";
    }

    // ─── 유틸리티 ─────────────────────────────────────────────────────────────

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

    /// <summary>
    /// Leftover seconds are dropped once there are minutes or hours: 3,720 gives "1시간 2분", 3,630
    /// gives "1시간", 45 gives "45초", and zero or a negative value gives "".
    /// </summary>
    private static string FormatActiveTime(int totalSeconds)
    {
        if (totalSeconds <= 0) return "";
        int h = totalSeconds / 3600;
        int m = (totalSeconds % 3600) / 60;
        if (h > 0 && m > 0) return $"{h}시간 {m}분";
        if (h > 0) return $"{h}시간";
        if (m > 0) return $"{m}분";
        return $"{totalSeconds}초";
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The setters pass the name explicitly; CallerMemberName fills it only when a caller leaves it
    /// out.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
