namespace TortaRio.Models;

/// <summary>하루치 사용 통계. UsageStatisticsService가 날짜별 JSON 파일(yyyy-MM-dd.json)로 저장합니다.</summary>
public class DailyUsageStats
{
    /// <summary>yyyy-MM-dd</summary>
    public string Date { get; set; } = "";
    public int LauncherOpens { get; set; }
    public int ActiveSeconds { get; set; }
    /// <summary>명령 키 → 실행 횟수.</summary>
    public Dictionary<string, int> CommandUsage { get; set; } = new();
    /// <summary>탭 → 대화 횟수.</summary>
    public Dictionary<string, int> ChatCounts { get; set; } = new();
    public long TotalTokens { get; set; }
    public long PromptTokens { get; set; }
    public long CompletionTokens { get; set; }
}
