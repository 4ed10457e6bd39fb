namespace TortaRio.Services;

/// <summary>AgentPerformanceLogService가 한 줄(NDJSON)로 기록하는 성능 측정값.</summary>
public sealed class AgentPerformanceEntry
{
    public DateTime Timestamp { get; init; }
    public string Area { get; init; } = "";
    public string Name { get; init; } = "";
    public string ConversationId { get; init; } = "";
    public string Tab { get; init; } = "";
    public long DurationMs { get; init; }
    public string Detail { get; init; } = "";
}
