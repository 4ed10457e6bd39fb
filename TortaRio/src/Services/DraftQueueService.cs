using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// 드래프트 큐의 우선순위/대기열 로직을 담당하는 서비스.
/// </summary>
public sealed class DraftQueueService
{
    /// <summary>
    /// 대기열 요약.
    /// </summary>
    public sealed class DraftQueueSummary
    {
        /// <summary>전체 항목 수.</summary>
        public int TotalCount { get; init; }
        /// <summary>대기(queued) 항목 수.</summary>
        public int QueuedCount { get; init; }
        /// <summary>실행 중(running) 항목 수.</summary>
        public int RunningCount { get; init; }
        /// <summary>차단(blocked) 항목 수.</summary>
        public int BlockedCount { get; init; }
        /// <summary>실패(failed) 항목 수.</summary>
        public int FailedCount { get; init; }
        /// <summary>완료(completed) 항목 수.</summary>
        public int CompletedCount { get; init; }
        /// <summary>다음 실행 항목.</summary>
        public DraftQueueItem? NextItem { get; init; }
        /// <summary>다음 실행 시간.</summary>
        public DateTime? NextReadyAt { get; init; }
    }

    /// <summary>
    /// 대기열 생성 항목을 생성합니다.
    /// </summary>
    /// <param name="text">메시지 본문.</param>
    /// <param name="priority">우선순위(now/next/later).</param>
    /// <param name="kind">항목 종류.</param>
    /// <returns>생성된 대기열 항목.</returns>
    public DraftQueueItem CreateItem(string text, string priority = "next", string kind = "message")
        => new()
        {
            Text = text.Trim(),
            Priority = NormalizePriority(priority),
            Kind = string.IsNullOrWhiteSpace(kind) ? "message" : kind.Trim().ToLowerInvariant(),
            State = "queued",
            CreatedAt = DateTime.Now
        };

    /// <summary>
    /// 현재 상태를 기준으로 다음 실행할 대기열 항목을 선택합니다.
    /// </summary>
    /// <param name="items">대기열 항목 목록.</param>
    /// <param name="now">기준 시각. null이면 현재 시각.</param>
    /// <returns>다음으로 실행할 항목, 없으면 null.</returns>
    public DraftQueueItem? GetNextQueuedItem(IEnumerable<DraftQueueItem>? items, DateTime? now = null)
    {
        var at = now ?? DateTime.Now;
        return items?
            .Where(x => CanRunNow(x, at))
            .OrderBy(GetPriorityRank)
            .ThenBy(x => x.CreatedAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// 항목 집합을 요약합니다.
    /// </summary>
    /// <param name="items">대기열 항목 목록.</param>
    /// <param name="now">기준 시각. null이면 현재 시각.</param>
    /// <returns>대기열 요약.</returns>
    public DraftQueueSummary GetSummary(IEnumerable<DraftQueueItem>? items, DateTime? now = null)
    {
        var at = now ?? DateTime.Now;
        var source = items?.ToList() ?? [];
        var next = GetNextQueuedItem(source, at);
        var nextBlocked = source.Where(x => IsBlocked(x, at)).Select(x => x.NextRetryAt).Where(x => x.HasValue).OrderBy(x => x).FirstOrDefault();
        return new DraftQueueSummary
        {
            TotalCount = source.Count,
            QueuedCount = source.Count(x => CanRunNow(x, at)),
            RunningCount = source.Count(x => string.Equals(x.State, "running", StringComparison.OrdinalIgnoreCase)),
            BlockedCount = source.Count(x => IsBlocked(x, at)),
            FailedCount = source.Count(x => string.Equals(x.State, "failed", StringComparison.OrdinalIgnoreCase)),
            CompletedCount = source.Count(x => string.Equals(x.State, "completed", StringComparison.OrdinalIgnoreCase)),
            NextItem = next,
            NextReadyAt = nextBlocked
        };
    }

    /// <summary>
    /// 항목을 running 상태로 바꾸고 시도 횟수를 증가시킵니다.
    /// </summary>
    /// <param name="item">대상 항목.</param>
    /// <returns>상태 전이 성공 여부.</returns>
    public bool MarkRunning(DraftQueueItem? item)
    {
        if (item == null)
            return false;

        item.State = "running";
        item.LastError = null;
        item.NextRetryAt = null;
        item.AttemptCount++;
        return true;
    }

    /// <summary>
    /// 항목을 completed 상태로 바꿉니다.
    /// </summary>
    /// <param name="item">대상 항목.</param>
    /// <returns>상태 전이 성공 여부.</returns>
    public bool MarkCompleted(DraftQueueItem? item)
    {
        if (item == null)
            return false;

        item.State = "completed";
        item.LastError = null;
        item.NextRetryAt = null;
        return true;
    }

    /// <summary>
    /// 항목을 failed 상태로 바꾸고 오류를 기록합니다.
    /// </summary>
    /// <param name="item">대상 항목.</param>
    /// <param name="error">오류 메시지.</param>
    /// <returns>상태 전이 성공 여부.</returns>
    public bool MarkFailed(DraftQueueItem? item, string? error)
    {
        if (item == null)
            return false;

        item.State = "failed";
        item.LastError = string.IsNullOrWhiteSpace(error) ? null : error.Trim();
        item.NextRetryAt = null;
        return true;
    }

    /// <summary>
    /// 실패 항목을 재시도 대기(blocked) 상태로 예약합니다.
    /// </summary>
    /// <param name="item">대상 항목.</param>
    /// <param name="error">오류 메시지.</param>
    /// <param name="delay">재시도까지 대기 시간.</param>
    /// <returns>상태 전이 성공 여부.</returns>
    public bool ScheduleRetry(DraftQueueItem? item, string? error, TimeSpan? delay = null)
    {
        if (item == null)
            return false;

        item.State = "queued";
        item.LastError = string.IsNullOrWhiteSpace(error) ? null : error.Trim();
        item.NextRetryAt = DateTime.Now.Add(delay ?? GetRetryDelay(item));
        return true;
    }

    /// <summary>
    /// 항목을 queued 상태로 되돌립니다.
    /// </summary>
    /// <param name="item">대상 항목.</param>
    /// <returns>상태 전이 성공 여부.</returns>
    public bool ResetToQueued(DraftQueueItem? item)
    {
        if (item == null)
            return false;

        item.State = "queued";
        item.LastError = null;
        item.NextRetryAt = null;
        return true;
    }

    /// <summary>
    /// 재시도 대기 시간을 계산합니다.
    /// </summary>
    /// <param name="item">대상 항목.</param>
    /// <returns>재시도까지 대기 시간.</returns>
    public TimeSpan GetRetryDelay(DraftQueueItem item)
        => TimeSpan.FromSeconds(Math.Min(300, 15 * Math.Max(1, (int)Math.Pow(2, Math.Max(0, item.AttemptCount - 1)))));

    /// <summary>
    /// 현재 시점에 실행 가능한 항목인지 확인합니다.
    /// </summary>
    /// <param name="item">대상 항목.</param>
    /// <param name="now">기준 시각. null이면 현재 시각.</param>
    /// <returns>실행 가능하면 true.</returns>
    public bool CanRunNow(DraftQueueItem? item, DateTime? now = null)
    {
        if (!IsQueued(item))
            return false;

        var at = now ?? DateTime.Now;
        return item!.NextRetryAt == null || item.NextRetryAt <= at;
    }

    private static bool IsQueued(DraftQueueItem? item)
        => string.Equals(item?.State, "queued", StringComparison.OrdinalIgnoreCase);

    private static bool IsBlocked(DraftQueueItem item, DateTime at) => IsQueued(item) && item.NextRetryAt != null && item.NextRetryAt > at;

    private static string NormalizePriority(string? priority) => priority switch
    {
        "now" => "now",
        "later" => "later",
        _ => "next"
    };

    private static int GetPriorityRank(DraftQueueItem item) => NormalizePriority(item.Priority) switch
    {
        "now" => 0,
        "next" => 1,
        _ => 2
    };
}
