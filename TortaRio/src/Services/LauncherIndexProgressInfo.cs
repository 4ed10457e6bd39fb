namespace TortaRio.Services;

public sealed class LauncherIndexProgressInfo
{
    public bool IsRunning { get; init; }
    public double ProgressPercent { get; init; }
    public string StatusText { get; init; } = "";
    public string DetailText { get; init; } = "";

    public static LauncherIndexProgressInfo Idle() => new()
    {
        IsRunning = false,
        ProgressPercent = 0,
        StatusText = "색인 대기 중",
        DetailText = "필요할 때 전체 색인을 시작합니다.",
    };

    public static LauncherIndexProgressInfo Running(double progressPercent, string statusText, string detailText) => new()
    {
        IsRunning = true,
        ProgressPercent = Math.Clamp(progressPercent, 0, 100),
        StatusText = statusText,
        DetailText = detailText,
    };

    public static LauncherIndexProgressInfo Completed(int count, TimeSpan duration, string statusText) => new()
    {
        IsRunning = false,
        ProgressPercent = 100,
        StatusText = statusText,
        DetailText = count > 0
            ? $"현재 검색 가능 항목 {count:N0}개 · 최근 전체 색인 {duration.TotalSeconds:F1}초"
            : "검색 가능한 항목이 없습니다.",
    };
}
