/*
 * Holds the agent's task entries for the status panel: the active ones keyed by id, and the
 * finished ones newest first (at most 25). Every change raises Changed.
 */
namespace TortaRio.Services;

/// <summary>진행 중/최근 작업 저장소 (TaskRunService가 사용).</summary>
public class TaskRunStore
{
    /// <summary>작업 항목 하나 (agent, tool, permission, hook, skill ...).</summary>
    public class TaskRun
    {
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Title { get; set; } = "";
        public string Summary { get; set; } = "";
        public string Status { get; set; } = "running";
        public DateTime StartedAt { get; set; } = DateTime.Now;
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        public string? FilePath { get; set; }
    }

    private const int MaxRecent = 25;
    private readonly object _lock = new();
    private readonly List<TaskRun> _active = new();
    private readonly List<TaskRun> _recent = new();

    public event Action? Changed;

    public IReadOnlyList<TaskRun> ActiveTasks { get { lock (_lock) return _active.ToList(); } }
    public IReadOnlyList<TaskRun> RecentTasks { get { lock (_lock) return _recent.ToList(); } }

    /// <summary>같은 id의 활성 항목이 있으면 갱신하고, 없으면 추가합니다.</summary>
    public void Upsert(string id, string kind, string title, string summary, string status, string? filePath = null)
    {
        lock (_lock)
        {
            var task = _active.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
            if (task == null)
            {
                task = new TaskRun { Id = id, StartedAt = DateTime.Now };
                _active.Add(task);
            }
            task.Kind = kind;
            task.Title = title;
            task.Summary = summary;
            task.Status = status;
            task.UpdatedAt = DateTime.Now;
            if (filePath != null) task.FilePath = filePath;
        }
        Changed?.Invoke();
    }

    /// <summary>활성 항목을 최근 목록 맨 앞으로 옮깁니다. summary가 null이면 기존 요약을 둡니다.</summary>
    public void Complete(string id, string? summary = null, string status = "completed")
    {
        lock (_lock)
        {
            var task = _active.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
            if (task == null) return;
            MoveToRecent(task, summary, status);
        }
        Changed?.Invoke();
    }

    /// <summary>id가 prefix로 시작하는 활성 항목을 모두 끝냅니다.</summary>
    public void CompleteByPrefix(string prefix, string? summary = null, string status = "completed")
    {
        lock (_lock)
        {
            var matches = _active.Where(t => t.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0) return;
            foreach (var task in matches)
                MoveToRecent(task, summary, status);
        }
        Changed?.Invoke();
    }

    /// <summary>저장된 최근 목록으로 바꾸고 활성 항목은 비웁니다.</summary>
    public void RestoreRecent(IEnumerable<TaskRun> recent) => RestoreState(Array.Empty<TaskRun>(), recent);

    /// <summary>활성/최근 목록을 한 번에 바꿉니다 (최근 목록은 주어진 순서 그대로).</summary>
    public void RestoreState(IEnumerable<TaskRun> active, IEnumerable<TaskRun> recent)
    {
        lock (_lock)
        {
            _active.Clear();
            _active.AddRange(active ?? Array.Empty<TaskRun>());
            _recent.Clear();
            _recent.AddRange((recent ?? Array.Empty<TaskRun>()).Take(MaxRecent));
        }
        Changed?.Invoke();
    }

    private void MoveToRecent(TaskRun task, string? summary, string status)
    {
        _active.Remove(task);
        if (summary != null) task.Summary = summary;
        task.Status = status;
        task.UpdatedAt = DateTime.Now;
        _recent.RemoveAll(t => string.Equals(t.Id, task.Id, StringComparison.OrdinalIgnoreCase));
        _recent.Insert(0, task);
        if (_recent.Count > MaxRecent)
            _recent.RemoveRange(MaxRecent, _recent.Count - MaxRecent);
    }
}
