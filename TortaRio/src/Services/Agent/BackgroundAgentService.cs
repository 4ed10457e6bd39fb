/*
 * Runs sub-agent work on the thread pool and reports the outcome through an event. Start registers
 * a BackgroundAgentTask in a concurrent dictionary, then starts a Task.Run. That task appends the
 * agent type's stored memory to the context, calls the supplied runner, caps the result length,
 * records the status and raises AgentCompleted. The entry is removed once the run ends, so
 * GetActive and GetById see only pending or running tasks. Finished results reach callers only
 * through the event.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace TortaRio.Services.Agent;

/// <summary>서브에이전트의 실행 상태.</summary>
public enum BackgroundAgentStatus
{
    Pending,
    Running,
    Completed,
    Failed
}

/// <summary>백그라운드 서브에이전트 태스크.</summary>
public class BackgroundAgentTask
{
    public string Id { get; init; } = "";
    public string AgentType { get; init; } = "";
    public string Description { get; init; } = "";
    public string Context { get; init; } = "";
    public string WorkingDirectory { get; init; } = "";
    /// <summary>
    /// Written from the background thread while other threads may read it through GetActive; it
    /// moves from Pending to Running as soon as the work item starts.
    /// </summary>
    public BackgroundAgentStatus Status { get; set; } = BackgroundAgentStatus.Pending;
    public string? Result { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// UTC, set when Start creates the object, which can be slightly before the work actually
    /// begins.
    /// </summary>
    public DateTime StartedAt { get; init; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
}

/// <summary>서브에이전트가 완료되거나 실패했을 때 발생하는 이벤트 인수.</summary>
public class AgentCompletedEventArgs : EventArgs
{
    public BackgroundAgentTask Task { get; init; } = null!;
    public string? Result { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// SubAgent를 백그라운드로 실행하고 완료 시 알림하는 서비스.
/// </summary>
public class BackgroundAgentService
{
    /// <summary>
    /// Counted in characters; a longer result is cut to this length and a marker line is appended.
    /// </summary>
    private const int MaxResultLength = 100_000;

    /// <summary>
    /// Holds only tasks whose run has not finished, keyed by the eight-character id.
    /// </summary>
    private readonly ConcurrentDictionary<string, BackgroundAgentTask> _running = new();
    private readonly AgentTypeMemoryRepository _memoryRepo;

    /// <summary>
    /// Raised on the background thread, once per task, for both success and failure.
    /// </summary>
    public event EventHandler<AgentCompletedEventArgs>? AgentCompleted;

    public BackgroundAgentService(AgentTypeMemoryRepository memoryRepo)
    {
        _memoryRepo = memoryRepo;
    }

    /// <summary>SubAgent를 백그라운드에서 실행 시작하여 ID를 반환합니다.</summary>
    public string Start(
        string agentType,
        string description,
        string context,
        string workingDirectory,
        Func<string, string, string, CancellationToken, Task<string>> agentRunner,
        CancellationToken ct = default)
    {
        // The first 8 hex digits of a GUID, for example 3f2a9c1e.
        var id = Guid.NewGuid().ToString("N")[..8];
        var task = new BackgroundAgentTask
        {
            Id = id,
            AgentType = agentType,
            Description = description,
            Context = context,
            WorkingDirectory = workingDirectory,
            Status = BackgroundAgentStatus.Pending,
        };

        _running[id] = task;

        // Fire-and-forget: passing CancellationToken.None ensures the delegate starts even if ct
        // is already cancelled, so its catch and finally blocks always run.
        _ = Task.Run(async () =>
        {
            task.Status = BackgroundAgentStatus.Running;
            try
            {
                // A token cancelled before the run ends as Failed with the cancellation message,
                // the same path as runner errors.
                ct.ThrowIfCancellationRequested();
                // 에이전트 메모리 로드 후 컨텍스트에 추가
                var memory = await _memoryRepo.LoadMemoryAsync(agentType);
                // Null or empty memory leaves the context unchanged; otherwise the memory follows
                // a blank line and an "earlier learning" heading.
                var fullContext = string.IsNullOrEmpty(memory)
                    ? context
                    : $"{context}\n\n## 이전 학습:\n{memory}";

                var result = await agentRunner(agentType, description, fullContext, ct);

                if (result.Length > MaxResultLength)
                {
                    // Example: a 150,000-character result keeps its first 100,000 characters plus
                    // the marker, so the stored text slightly exceeds the cap.
                    result = result[..MaxResultLength] + "\n\n[결과가 100,000자를 초과하여 잘림]";
                }

                task.Result = result;
                task.Status = BackgroundAgentStatus.Completed;
                task.CompletedAt = DateTime.UtcNow;
                // State is set before the event fires, so handlers see a finished task; the
                // dictionary entry is still present during the handler and is removed only in
                // finally.
                AgentCompleted?.Invoke(this, new AgentCompletedEventArgs { Task = task, Result = result });
            }
            catch (Exception ex)
            {
                task.Status = BackgroundAgentStatus.Failed;
                task.Error = ex.Message;
                task.CompletedAt = DateTime.UtcNow;
                AgentCompleted?.Invoke(this, new AgentCompletedEventArgs { Task = task, Error = ex.Message });
            }
            finally
            {
                _running.TryRemove(id, out _);
            }
        }, CancellationToken.None);

        return id;
    }

    /// <summary>현재 실행 중인 백그라운드 태스크 목록을 반환합니다.</summary>
    public IReadOnlyList<BackgroundAgentTask> GetActive() => _running.Values.ToList();

    /// <summary>ID로 태스크를 조회합니다.</summary>
    public BackgroundAgentTask? GetById(string id) =>
        _running.TryGetValue(id, out var task) ? task : null;
}
