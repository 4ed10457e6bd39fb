using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// 대기열 드래프트 실행과 복구를 관리하는 서비스.
/// </summary>
public sealed class DraftQueueProcessorService
{
    /// <summary>
    /// 대기열에서 실행할 다음 드래프트가 있는지 확인합니다.
    /// </summary>
    /// <param name="session">채팅 세션 상태.</param>
    /// <param name="tab">대상 탭 ID.</param>
    /// <returns>다음 드래프트가 있으면 true.</returns>
    public bool CanStartNext(ChatSessionStateService session, string tab) => session?.GetNextQueuedDraft(tab) != null;

    /// <summary>
    /// 다음 queued 드래프트를 running 상태로 바꾸고 실행 큐 레코드를 시작합니다.
    /// </summary>
    /// <param name="session">채팅 세션 상태.</param>
    /// <param name="tab">대상 탭 ID.</param>
    /// <param name="storage">채팅 저장소.</param>
    /// <param name="preferredDraftId">우선 실행할 항목 ID.</param>
    /// <param name="taskRunService">실행 큐 서비스.</param>
    /// <returns>시작한 드래프트. 대상이 없으면 null.</returns>
    public DraftQueueItem? TryStartNext(
        ChatSessionStateService session,
        string tab,
        IChatStorageService? storage = null,
        string? preferredDraftId = null,
        TaskRunService? taskRunService = null)
    {
        if (session == null)
            return null;

        DraftQueueItem? next = null;
        if (!string.IsNullOrWhiteSpace(preferredDraftId))
        {
            next = session.GetDraftQueueItems(tab)
                .FirstOrDefault(x => string.Equals(x.Id, preferredDraftId, StringComparison.OrdinalIgnoreCase));
            if (next != null && !string.Equals(next.State, "queued", StringComparison.OrdinalIgnoreCase))
            {
                session.ResetDraftToQueued(tab, next.Id, storage);
                next = session.GetDraftQueueItems(tab)
                    .FirstOrDefault(x => string.Equals(x.Id, preferredDraftId, StringComparison.OrdinalIgnoreCase));
            }
        }

        next ??= session.GetNextQueuedDraft(tab);
        if (next == null)
            return null;
        if (!session.MarkDraftRunning(tab, next.Id, storage))
            return null;

        taskRunService?.StartQueueRun(tab, next.Id, next.Text);
        return session.GetDraftQueueItems(tab)
                   .FirstOrDefault(x => string.Equals(x.Id, next.Id, StringComparison.OrdinalIgnoreCase))
               ?? next;
    }

    /// <summary>
    /// 드래프트를 완료 처리하고 실행 큐 레코드도 종료합니다.
    /// </summary>
    /// <param name="session">채팅 세션 상태.</param>
    /// <param name="tab">대상 탭 ID.</param>
    /// <param name="draftId">드래프트 ID.</param>
    /// <param name="storage">채팅 저장소.</param>
    /// <param name="taskRuns">실행 큐 서비스.</param>
    /// <returns>완료 처리되었으면 true.</returns>
    public bool Complete(ChatSessionStateService session, string tab, string draftId, IChatStorageService? storage = null, TaskRunService? taskRuns = null)
    {
        var completed = session?.MarkDraftCompleted(tab, draftId, storage) ?? false;
        if (completed)
            taskRuns?.CompleteQueueRun(tab, draftId, "대기열 작업 완료", "completed");
        return completed;
    }

    /// <summary>
    /// 실패/중단을 재시도 또는 복구 상태로 반영합니다.
    /// </summary>
    /// <param name="session">채팅 세션 상태.</param>
    /// <param name="tab">대상 탭 ID.</param>
    /// <param name="draftId">드래프트 ID.</param>
    /// <param name="error">오류 메시지.</param>
    /// <param name="retryOnFailure">재시도 대기 없이 곧바로 대기열로 되돌릴지 여부(사용자 중단 등).</param>
    /// <param name="maxRetryCount">자동 재시도 상한.</param>
    /// <param name="storage">채팅 저장소.</param>
    /// <param name="taskRunService">실행 큐 서비스.</param>
    /// <returns>상태 전이에 성공하면 true.</returns>
    public bool HandleFailure(
        ChatSessionStateService session,
        string tab,
        string draftId,
        string? error,
        bool retryOnFailure = false,
        int maxRetryCount = 3,
        IChatStorageService? storage = null,
        TaskRunService? taskRunService = null)
    {
        if (session == null)
            return false;

        if (retryOnFailure)
        {
            var resetToQueued = session.ResetDraftToQueued(tab, draftId, storage);
            if (resetToQueued)
                taskRunService?.CompleteQueueRun(tab, draftId, string.IsNullOrWhiteSpace(error) ? "대기열 작업 중단" : error, "cancelled");
            return resetToQueued;
        }

        var handled = session.ScheduleDraftRetry(tab, draftId, error, maxRetryCount, storage);
        if (handled)
        {
            var item = session.GetDraftQueueItems(tab)
                .FirstOrDefault(x => string.Equals(x.Id, draftId, StringComparison.OrdinalIgnoreCase));
            var blocked = item?.NextRetryAt != null;
            taskRunService?.CompleteQueueRun(
                tab,
                draftId,
                string.IsNullOrWhiteSpace(error) ? blocked ? "재시도 대기" : "대기열 작업 실패" : error,
                blocked ? "blocked" : "failed");
        }

        return handled;
    }

    /// <summary>
    /// queued+blocked 항목 중 재시도 시간이 지난 것을 실행 가능 상태로 승격합니다.
    /// </summary>
    /// <param name="session">채팅 세션 상태.</param>
    /// <param name="tab">대상 탭 ID.</param>
    /// <param name="storage">채팅 저장소.</param>
    /// <returns>승격된 항목 수.</returns>
    public int PromoteReadyBlockedItems(ChatSessionStateService session, string tab, IChatStorageService? storage = null)
    {
        if (session == null)
            return 0;

        var promoted = 0;
        foreach (var item in session.GetDraftQueueItems(tab)
                     .Where(x => string.Equals(x.State, "queued", StringComparison.OrdinalIgnoreCase)
                                 && x.NextRetryAt.HasValue
                                 && x.NextRetryAt.Value <= DateTime.Now)
                     .ToList())
        {
            if (session.ResetDraftToQueued(tab, item.Id, storage))
                promoted++;
        }

        return promoted;
    }

    /// <summary>
    /// 완료된 항목을 정리합니다.
    /// </summary>
    /// <param name="session">채팅 세션 상태.</param>
    /// <param name="tab">대상 탭 ID.</param>
    /// <param name="storage">채팅 저장소.</param>
    /// <returns>정리한 항목 수.</returns>
    public int ClearCompleted(ChatSessionStateService session, string tab, IChatStorageService? storage = null)
        => ClearByState(session, tab, "completed", storage);

    /// <summary>
    /// 실패 항목을 정리합니다.
    /// </summary>
    /// <param name="session">채팅 세션 상태.</param>
    /// <param name="tab">대상 탭 ID.</param>
    /// <param name="storage">채팅 저장소.</param>
    /// <returns>정리한 항목 수.</returns>
    public int ClearFailed(ChatSessionStateService session, string tab, IChatStorageService? storage = null)
        => ClearByState(session, tab, "failed", storage);

    /// <summary>
    /// 사용자 대기 항목을 정리합니다.
    /// </summary>
    /// <param name="session">채팅 세션 상태.</param>
    /// <param name="tab">대상 탭 ID.</param>
    /// <param name="storage">채팅 저장소.</param>
    /// <returns>정리한 항목 수.</returns>
    public int ClearQueued(ChatSessionStateService session, string tab, IChatStorageService? storage = null)
        => ClearByState(session, tab, "queued", storage);

    /// <summary>
    /// 실행 중인 항목을 대기열에서 제거합니다.
    /// </summary>
    /// <param name="session">채팅 세션 상태.</param>
    /// <param name="tab">대상 탭 ID.</param>
    /// <param name="storage">채팅 저장소.</param>
    /// <returns>정리한 항목 수.</returns>
    public int CancelRunning(ChatSessionStateService session, string tab, IChatStorageService? storage = null)
    {
        if (session == null)
            return 0;

        var cleared = 0;
        foreach (var item in session.GetDraftQueueItems(tab)
                     .Where(x => string.Equals(x.State, "running", StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            if (session.RemoveDraft(tab, item.Id, storage))
                cleared++;
        }

        return cleared;
    }

    private static int ClearByState(ChatSessionStateService? session, string tab, string state, IChatStorageService? storage)
    {
        if (session == null)
            return 0;

        var cleared = 0;
        foreach (var item in session.GetDraftQueueItems(tab)
                     .Where(x => string.Equals(x.State, state, StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            if (session.RemoveDraft(tab, item.Id, storage))
                cleared++;
        }

        return cleared;
    }
}
