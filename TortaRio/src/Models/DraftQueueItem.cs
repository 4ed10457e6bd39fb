namespace TortaRio.Models;

/// <summary>대화 입력 대기열 항목 (대화와 함께 저장됩니다).</summary>
public class DraftQueueItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Text { get; set; } = "";
    /// <summary>now / next / later</summary>
    public string Priority { get; set; } = "next";
    /// <summary>message / command …</summary>
    public string Kind { get; set; } = "message";
    /// <summary>queued / running / completed / failed</summary>
    public string State { get; set; } = "queued";
    public int AttemptCount { get; set; }
    public string? LastError { get; set; }
    public DateTime? NextRetryAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
