namespace TortaRio.Services.Agent;

/// <summary>
/// 컨텍스트 윈도우 사용량을 모니터링하여 자동 압축을 결정합니다.
/// </summary>
public class AutoCompactMonitor
{
    private readonly int _thresholdPercent;

    /// <param name="thresholdPercent">자동 압축 트리거 임계값 (기본 80%).</param>
    public AutoCompactMonitor(int thresholdPercent = 80)
    {
        _thresholdPercent = Math.Clamp(thresholdPercent, 50, 95);
    }

    /// <summary>현재 토큰 사용량이 임계값을 초과했는지 확인합니다.</summary>
    public bool ShouldCompact(int currentTokens, int maxTokens)
    {
        if (maxTokens <= 0) return false;
        var usagePercent = (int)((double)currentTokens / maxTokens * 100.0);
        return usagePercent >= _thresholdPercent;
    }

    /// <summary>사용률을 퍼센트로 반환합니다.</summary>
    public static int CalculateUsagePercent(int currentTokens, int maxTokens)
    {
        if (maxTokens <= 0) return 0;
        return (int)((double)currentTokens / maxTokens * 100.0);
    }
}
