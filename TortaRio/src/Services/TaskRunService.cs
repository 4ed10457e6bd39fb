/*
 * Tracks agent work as keyed task entries in a TaskRunStore. It turns live agent and sub-agent
 * events into start and complete calls, and it rebuilds the store from saved execution history.
 * Most entries are identified by a string key of the form kind:runId:name, or kind:name when no
 * run id exists. The Complete, Error and StopRequested paths use the run part of that key to close
 * every tool, permission and hook entry of a run at once. Replay works in three stages: sort and
 * merge near-duplicate events, run a forward pass to find what was still open, then run a
 * newest-first pass that keeps up to 25 finished entries.
 */
using TortaRio.Services.Agent;
using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// A thin layer over TaskRunStore: every public start or complete method comes down to Upsert,
/// Complete or CompleteByPrefix on the store, with a key built by the private helpers below.
/// </summary>
public sealed class TaskRunService
{
    /// <summary>
    /// A snapshot built by GetSummary; its values are computed once and do not follow later store
    /// changes.
    /// </summary>
    public sealed class TaskSummaryState
    {
        public int ActiveCount { get; init; }
        /// <summary>
        /// Counts active entries whose kind is permission or whose status is waiting; an entry that
        /// matches both is counted once.
        /// </summary>
        public int PendingPermissionCount { get; init; }
        public TaskRunStore.TaskRun? LatestRecentTask { get; init; }
        public bool HasActiveTasks => ActiveCount > 0;
    }

    private readonly TaskRunStore _store;

    /// <summary>
    /// The parameterless constructor creates its own store, which callers can reach afterwards
    /// through Store.
    /// </summary>
    public TaskRunService() : this(new TaskRunStore())
    {
    }

    public TaskRunService(TaskRunStore store)
    {
        _store = store;
        // Re-raises the store's Changed through this service's event; the lambda reads Changed at
        // call time, so handlers added after construction still fire.
        _store.Changed += () => Changed?.Invoke();
    }

    public TaskRunStore Store => _store;

    /// <summary>
    /// Both lists come straight from the store, so their order and length are the store's.
    /// </summary>
    public IReadOnlyList<TaskRunStore.TaskRun> ActiveTasks => _store.ActiveTasks;
    public IReadOnlyList<TaskRunStore.TaskRun> RecentTasks => _store.RecentTasks;

    /// <summary>
    /// Raised only through the store forwarding set up in the constructor; no method here raises it
    /// directly.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Status defaults to running; callers pass waiting for permission requests and paused for a
    /// paused agent.
    /// </summary>
    public void StartOrUpdate(string id, string kind, string title, string summary, string status = "running", string? filePath = null)
        => _store.Upsert(id, kind, title, summary, status, filePath);

    public void Complete(string id, string? summary = null, string status = "completed")
        => _store.Complete(id, summary, status);

    /// <summary>
    /// The prefix form lets one call close many entries; ApplyAgentEvent passes prefixes such as
    /// tool:r1: to end every tool entry of run r1.
    /// </summary>
    public void CompleteByPrefix(string prefix, string? summary = null, string status = "completed")
        => _store.CompleteByPrefix(prefix, summary, status);

    /// <summary>
    /// Hands saved recent entries to the store unchanged, without the replay rebuilding done by
    /// RestoreRecentFromExecutionEvents.
    /// </summary>
    public void RestoreRecent(IEnumerable<TaskRunStore.TaskRun> recent)
        => _store.RestoreRecent(recent);

    /// <summary>
    /// Builds a throwaway AgentEvent only to reuse the key helper; run r1 gives agent:r1:main, and
    /// an empty run id gives agent:main.
    /// </summary>
    public void StartAgentRun(string runId, string summary)
        => StartOrUpdate(GetAgentTaskKey(new AgentEvent { RunId = runId }), "agent", "main", summary);

    public void CompleteAgentRun(string runId, string summary, bool success)
        => Complete(GetAgentTaskKey(new AgentEvent { RunId = runId }), summary, success ? "completed" : "failed");

    /// <summary>
    /// Skills share the tool: key space with tools, so a later ToolResult for the same run and name
    /// closes a skill entry; only Kind and the fallback title differ. For example, run r1 with tool
    /// grep gives key tool:r1:grep and title grep.
    /// </summary>
    public void StartToolRun(string runId, string toolName, string summary, string? filePath = null, bool skill = false)
        => StartOrUpdate(GetToolTaskKey(new AgentEvent { RunId = runId, ToolName = toolName }), skill ? "skill" : "tool", string.IsNullOrWhiteSpace(toolName) ? (skill ? "skill" : "tool") : toolName, summary, "running", filePath);

    public void CompleteToolRun(string runId, string toolName, string summary, bool success)
        => Complete(GetToolTaskKey(new AgentEvent { RunId = runId, ToolName = toolName }), summary, success ? "completed" : "failed");

    /// <summary>
    /// Permission entries start in waiting status, which GetSummary counts as pending; an empty
    /// tool name gives the title permission request and the key permission:r1:unknown.
    /// </summary>
    public void StartPermissionRequest(string runId, string toolName, string summary, string? filePath = null)
        => StartOrUpdate(GetPermissionTaskKey(new AgentEvent { RunId = runId, ToolName = toolName }), "permission", string.IsNullOrWhiteSpace(toolName) ? "permission request" : (toolName + " permission"), summary, "waiting", filePath);

    /// <summary>
    /// A denied request is stored as failed; there is no separate denied status.
    /// </summary>
    public void CompletePermissionRequest(string runId, string toolName, string summary, bool granted = true)
        => Complete(GetPermissionTaskKey(new AgentEvent { RunId = runId, ToolName = toolName }), summary, granted ? "completed" : "failed");

    /// <summary>
    /// Hooks are reported only after they ran, so the entry is upserted and completed in the same
    /// call and never stays active; the upsert gives Complete an entry to act on.
    /// </summary>
    public void RecordHookResult(string runId, string toolName, string summary, bool success = true, string? filePath = null)
    {
        StartOrUpdate(GetHookTaskKey(new AgentEvent { RunId = runId, ToolName = toolName }), "hook", string.IsNullOrWhiteSpace(toolName) ? "hook" : (toolName + " hook"), summary, "running", filePath);
        Complete(GetHookTaskKey(new AgentEvent { RunId = runId, ToolName = toolName }), summary, success ? "completed" : "failed");
    }

    public void StartBackgroundRun(string id, string title, string summary)
    {
        var taskId = BuildBackgroundTaskId(id);
        StartOrUpdate(taskId, "background", string.IsNullOrWhiteSpace(title) ? "background" : title, summary);
    }

    /// <summary>
    /// If the start was never seen, for example a Completed sub-agent event arriving without
    /// Started, an active entry is created first so Complete finds it; ids are compared
    /// case-insensitively.
    /// </summary>
    public void CompleteBackgroundRun(string id, string title, string summary, bool success = true)
    {
        var taskId = BuildBackgroundTaskId(id);
        if (!ActiveTasks.Any(x => string.Equals(x.Id, taskId, StringComparison.OrdinalIgnoreCase)))
        {
            StartOrUpdate(taskId, "background", string.IsNullOrWhiteSpace(title) ? "background" : title, summary);
        }
        Complete(taskId, summary, success ? "completed" : "failed");
    }

    /// <summary>
    /// Queue entries are keyed by tab and id, so the same id in two tabs gives two entries: tab
    /// chat with id 7 gives queue:chat:7, titled chat queue.
    /// </summary>
    public void StartQueueRun(string tab, string id, string summary)
    {
        var taskId = BuildQueueTaskId(tab, id);
        var title = string.IsNullOrWhiteSpace(tab) ? "queue" : tab + " queue";
        StartOrUpdate(taskId, "queue", title, summary);
    }

    /// <summary>
    /// Unlike the other completers, the caller supplies the final status string directly; a missing
    /// active entry is created first, as in CompleteBackgroundRun.
    /// </summary>
    public void CompleteQueueRun(string tab, string id, string summary, string status)
    {
        var taskId = BuildQueueTaskId(tab, id);
        if (!ActiveTasks.Any(x => string.Equals(x.Id, taskId, StringComparison.OrdinalIgnoreCase)))
        {
            var title = string.IsNullOrWhiteSpace(tab) ? "queue" : tab + " queue";
            StartOrUpdate(taskId, "queue", title, summary);
        }
        Complete(taskId, summary, status);
    }

    /// <summary>
    /// Reads ActiveTasks once so both counts come from the same list.
    /// </summary>
    public TaskSummaryState GetSummary()
    {
        var active = ActiveTasks;
        // LatestRecentTask is the first entry of RecentTasks in the store's order, or null when
        // there are none.
        return new TaskSummaryState
        {
            ActiveCount = active.Count,
            PendingPermissionCount = active.Count(task =>
                string.Equals(task.Kind, "permission", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(task.Status, "waiting", StringComparison.OrdinalIgnoreCase)),
            LatestRecentTask = RecentTasks.FirstOrDefault()
        };
    }

    /// <summary>
    /// Rebuilds both the active and recent lists from saved execution events and replaces the
    /// store's state in one RestoreState call.
    /// </summary>
    public void RestoreRecentFromExecutionEvents(IEnumerable<ChatExecutionEvent> history)
    {
        var recent = new List<TaskRunStore.TaskRun>();
        // Active entries keyed by scoped id, compared case-insensitively; a later start event for
        // the same key overwrites an earlier one.
        var active = new Dictionary<string, TaskRunStore.TaskRun>(StringComparer.OrdinalIgnoreCase);
        // Holds the ids already added to recent, so each key appears there at most once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The events come back sorted oldest first with near-duplicates merged, and the forward
        // pass below depends on that order.
        var normalized = NormalizeReplayHistory(history);
        if (normalized.Count > 0)
        {
            foreach (var item in normalized)
            {
                var scopedId = TryGetScopedId(item);
                // Event types with no scoped id, including HookResult, play no part in working out
                // what is still active.
                if (string.IsNullOrWhiteSpace(scopedId))
                {
                    continue;
                }

                // Start-like events (permission request, tool or skill call, thinking, planning,
                // pause, resume) open or replace the entry for their key.
                if (TryCreateActiveTaskFromExecutionEvent(item, out var activeTask))
                {
                    active[scopedId] = activeTask;
                    continue;
                }

                // A terminal event closes its own key and, for run-wide ends, every entry of the
                // run. For example, ToolCall r1/grep opens tool:r1:grep, and a later Complete for
                // r1 removes agent:r1:main and tool:r1:grep.
                if (IsTerminalExecutionEvent(item))
                {
                    active.Remove(scopedId);
                    RemoveRunScopedActiveTasks(active, item);
                }
            }

            // The second pass walks newest first; at equal timestamps GetReplayPriority puts
            // outcomes ahead of calls, so the most final event for a key is met first and wins
            // through the seen set.
            foreach (var item in normalized.OrderByDescending(x => x.Timestamp).ThenByDescending(GetReplayPriority).ThenByDescending(x => x.Iteration).ThenByDescending(x => x.ElapsedMs))
            {
                // Only finished outcomes become recent entries; start events return null and are
                // skipped.
                var task = TryCreateTaskFromExecutionEvent(item);
                if (task == null || !seen.Add(task.Id))
                    continue;

                recent.Add(task);
                // The recent list is capped at 25 entries.
                if (recent.Count >= 25)
                    break;
            }
        }
        // Called even when nothing was found, so null or empty history hands the store empty
        // active and recent collections.
        _store.RestoreState(active.Values, recent);
    }

    /// <summary>
    /// Breaks ties between events with equal timestamps in the newest-first pass, where higher
    /// values sort first. Failed tool and hook results rank above successful ones (55 over 50, 65
    /// over 60), and unlisted types fall to 10.
    /// </summary>
    private static int GetReplayPriority(ChatExecutionEvent evt)
    {
        if (string.Equals(evt.Type, "Error", StringComparison.OrdinalIgnoreCase)) return 100;
        if (string.Equals(evt.Type, "Complete", StringComparison.OrdinalIgnoreCase)) return 90;
        if (string.Equals(evt.Type, "PermissionDenied", StringComparison.OrdinalIgnoreCase)) return 80;
        if (string.Equals(evt.Type, "PermissionGranted", StringComparison.OrdinalIgnoreCase)) return 70;
        if (string.Equals(evt.Type, "HookResult", StringComparison.OrdinalIgnoreCase)) return evt.Success ? 60 : 65;
        if (string.Equals(evt.Type, "ToolResult", StringComparison.OrdinalIgnoreCase)) return evt.Success ? 50 : 55;
        if (string.Equals(evt.Type, "ToolCall", StringComparison.OrdinalIgnoreCase)) return 40;
        if (string.Equals(evt.Type, "PermissionRequest", StringComparison.OrdinalIgnoreCase)) return 30;
        return 10;
    }

    /// <summary>
    /// Maps one live agent event onto the start and complete helpers, filling in a fallback summary
    /// when the event has none; event types not listed are ignored.
    /// </summary>
    public void ApplyAgentEvent(AgentEvent evt)
    {
        switch (evt.Type)
        {
            case AgentEventType.PermissionRequest:
                StartPermissionRequest(evt.RunId, evt.ToolName, string.IsNullOrWhiteSpace(evt.Summary) ? "waiting for permission" : evt.Summary, evt.FilePath);
                break;
            case AgentEventType.PermissionGranted:
                CompletePermissionRequest(evt.RunId, evt.ToolName, string.IsNullOrWhiteSpace(evt.Summary) ? "permission granted" : evt.Summary, true);
                break;
            case AgentEventType.PermissionDenied:
                CompletePermissionRequest(evt.RunId, evt.ToolName, string.IsNullOrWhiteSpace(evt.Summary) ? "permission denied" : evt.Summary, false);
                break;
            case AgentEventType.ToolCall:
                // The fallback summary for a tool call is the tool name plus running; for a tool
                // result it is just the tool name.
                StartToolRun(evt.RunId, evt.ToolName, string.IsNullOrWhiteSpace(evt.Summary) ? evt.ToolName + " running" : evt.Summary, evt.FilePath);
                break;
            case AgentEventType.ToolResult:
                CompleteToolRun(evt.RunId, evt.ToolName, string.IsNullOrWhiteSpace(evt.Summary) ? evt.ToolName : evt.Summary, evt.Success);
                break;
            case AgentEventType.SkillCall:
                StartToolRun(evt.RunId, evt.ToolName, string.IsNullOrWhiteSpace(evt.Summary) ? evt.ToolName + " running" : evt.Summary, evt.FilePath, skill: true);
                break;
            case AgentEventType.HookResult:
                RecordHookResult(evt.RunId, evt.ToolName, string.IsNullOrWhiteSpace(evt.Summary) ? "hook running" : evt.Summary, evt.Success, evt.FilePath);
                break;
            // Thinking and planning both upsert the run's agent entry as running, passing the
            // summary through even when it is empty.
            case AgentEventType.Thinking:
            case AgentEventType.Planning:
                StartAgentRun(evt.RunId, evt.Summary);
                break;
            // Pause and resume update the same agent entry in place, switching only the status
            // between paused and running.
            case AgentEventType.Paused:
                StartOrUpdate(GetAgentTaskKey(evt), "agent", "main", string.IsNullOrWhiteSpace(evt.Summary) ? "agent paused" : evt.Summary, "paused", evt.FilePath);
                break;
            case AgentEventType.Resumed:
                StartOrUpdate(GetAgentTaskKey(evt), "agent", "main", string.IsNullOrWhiteSpace(evt.Summary) ? "agent resumed" : evt.Summary, "running", evt.FilePath);
                break;
            // Ends the agent entry, then every tool, permission and hook entry of the run. The
            // trailing colon in tool:r1: keeps keys of run r12 from matching; with no run id, the
            // bare tool: prefix is passed instead.
            case AgentEventType.Complete:
                CompleteAgentRun(evt.RunId, string.IsNullOrWhiteSpace(evt.Summary) ? "task completed" : evt.Summary, true);
                CompleteByPrefix(string.IsNullOrWhiteSpace(evt.RunId) ? "tool:" : "tool:" + evt.RunId + ":", string.IsNullOrWhiteSpace(evt.Summary) ? "task completed" : evt.Summary, "completed");
                CompleteByPrefix(string.IsNullOrWhiteSpace(evt.RunId) ? "permission:" : "permission:" + evt.RunId + ":", string.IsNullOrWhiteSpace(evt.Summary) ? "task completed" : evt.Summary, "completed");
                CompleteByPrefix(string.IsNullOrWhiteSpace(evt.RunId) ? "hook:" : "hook:" + evt.RunId + ":", string.IsNullOrWhiteSpace(evt.Summary) ? "task completed" : evt.Summary, "completed");
                break;
            // The agent entry is upserted first so it exists before it is completed as cancelled,
            // and the run's other entries end as cancelled as well.
            case AgentEventType.StopRequested:
                StartOrUpdate(GetAgentTaskKey(evt), "agent", "main", string.IsNullOrWhiteSpace(evt.Summary) ? "agent stop requested" : evt.Summary, "running", evt.FilePath);
                Complete(GetAgentTaskKey(evt), string.IsNullOrWhiteSpace(evt.Summary) ? "agent stop requested" : evt.Summary, "cancelled");
                CompleteByPrefix(string.IsNullOrWhiteSpace(evt.RunId) ? "tool:" : "tool:" + evt.RunId + ":", string.IsNullOrWhiteSpace(evt.Summary) ? "agent stop requested" : evt.Summary, "cancelled");
                CompleteByPrefix(string.IsNullOrWhiteSpace(evt.RunId) ? "permission:" : "permission:" + evt.RunId + ":", string.IsNullOrWhiteSpace(evt.Summary) ? "agent stop requested" : evt.Summary, "cancelled");
                CompleteByPrefix(string.IsNullOrWhiteSpace(evt.RunId) ? "hook:" : "hook:" + evt.RunId + ":", string.IsNullOrWhiteSpace(evt.Summary) ? "agent stop requested" : evt.Summary, "cancelled");
                break;
            // An error that names a tool fails only that tool's entry. A run-level error fails the
            // agent entry and the run's tool, permission and hook entries.
            case AgentEventType.Error:
                if (!string.IsNullOrWhiteSpace(evt.ToolName))
                {
                    CompleteToolRun(evt.RunId, evt.ToolName, string.IsNullOrWhiteSpace(evt.Summary) ? evt.ToolName : evt.Summary, false);
                }
                else
                {
                    CompleteAgentRun(evt.RunId, string.IsNullOrWhiteSpace(evt.Summary) ? "error occurred" : evt.Summary, false);
                    CompleteByPrefix(string.IsNullOrWhiteSpace(evt.RunId) ? "tool:" : "tool:" + evt.RunId + ":", string.IsNullOrWhiteSpace(evt.Summary) ? "error occurred" : evt.Summary, "failed");
                    CompleteByPrefix(string.IsNullOrWhiteSpace(evt.RunId) ? "permission:" : "permission:" + evt.RunId + ":", string.IsNullOrWhiteSpace(evt.Summary) ? "error occurred" : evt.Summary, "failed");
                    CompleteByPrefix(string.IsNullOrWhiteSpace(evt.RunId) ? "hook:" : "hook:" + evt.RunId + ":", string.IsNullOrWhiteSpace(evt.Summary) ? "error occurred" : evt.Summary, "failed");
                }
                break;
        }
    }

    /// <summary>
    /// Each sub-agent update drives two entries, subagent:id and background:id, kept in step. The
    /// summary falls back to the task text when none is given, and statuses other than Started,
    /// Completed and Failed change nothing.
    /// </summary>
    public void ApplySubAgentStatus(SubAgentStatusEvent evt)
    {
        var taskId = string.IsNullOrWhiteSpace(evt.Id) ? "subagent:unknown" : "subagent:" + evt.Id;
        var title = string.IsNullOrWhiteSpace(evt.Id) ? "sub-agent" : evt.Id;
        var summary = string.IsNullOrWhiteSpace(evt.Summary) ? evt.Task : evt.Summary;

        switch (evt.Status)
        {
            case SubAgentRunStatus.Started:
                StartOrUpdate(taskId, "subagent", title, summary, "running");
                // StartBackgroundRun gets the raw id, so an empty id maps to background:unknown,
                // just as the subagent key maps to subagent:unknown.
                StartBackgroundRun(evt.Id, title, summary);
                break;
            case SubAgentRunStatus.Completed:
                Complete(taskId, summary, "completed");
                CompleteBackgroundRun(evt.Id, title, summary, true);
                break;
            case SubAgentRunStatus.Failed:
                Complete(taskId, summary, "failed");
                CompleteBackgroundRun(evt.Id, title, summary, false);
                break;
        }
    }

    /// <summary>
    /// Live agent keys match the replay helper BuildScopedId: run r1 gives agent:r1:main, and no
    /// run id gives agent:main.
    /// </summary>
    private static string GetAgentTaskKey(AgentEvent evt)
        => !string.IsNullOrWhiteSpace(evt.RunId) ? "agent:" + evt.RunId + ":main" : "agent:main";

    /// <summary>
    /// Tool, permission and hook keys share one layout: kind:runId:tool, or kind:tool without a run
    /// id, with unknown used when the tool name is empty.
    /// </summary>
    private static string GetToolTaskKey(AgentEvent evt)
    {
        var tool = string.IsNullOrWhiteSpace(evt.ToolName) ? "unknown" : evt.ToolName;
        return !string.IsNullOrWhiteSpace(evt.RunId) ? "tool:" + evt.RunId + ":" + tool : "tool:" + tool;
    }

    private static string GetPermissionTaskKey(AgentEvent evt)
    {
        var tool = string.IsNullOrWhiteSpace(evt.ToolName) ? "unknown" : evt.ToolName;
        return !string.IsNullOrWhiteSpace(evt.RunId) ? "permission:" + evt.RunId + ":" + tool : "permission:" + tool;
    }

    private static string GetHookTaskKey(AgentEvent evt)
    {
        var tool = string.IsNullOrWhiteSpace(evt.ToolName) ? "unknown" : evt.ToolName;
        return !string.IsNullOrWhiteSpace(evt.RunId) ? "hook:" + evt.RunId + ":" + tool : "hook:" + tool;
    }

    /// <summary>
    /// Empty or whitespace ids all collapse onto background:unknown, so such runs share one entry.
    /// </summary>
    private static string BuildBackgroundTaskId(string id)
        => !string.IsNullOrWhiteSpace(id) ? "background:" + id : "background:unknown";

    /// <summary>
    /// An empty tab becomes default and an empty id becomes unknown; for example, an empty tab with
    /// id 3 gives queue:default:3.
    /// </summary>
    private static string BuildQueueTaskId(string tab, string id)
    {
        var normalizedTab = string.IsNullOrWhiteSpace(tab) ? "default" : tab;
        var normalizedId = string.IsNullOrWhiteSpace(id) ? "unknown" : id;
        return "queue:" + normalizedTab + ":" + normalizedId;
    }

    /// <summary>
    /// Turns one finished replay event into a recent entry: permission outcomes, tool results, hook
    /// results, and agent Complete, Error or StopRequested. Start and update times both take the
    /// event's timestamp, since only one event is seen. Any other type returns null.
    /// </summary>
    private static TaskRunStore.TaskRun? TryCreateTaskFromExecutionEvent(ChatExecutionEvent item)
    {
        // A local key builder with the same layout as the static BuildScopedId, so ids built here
        // match the keys used in the active pass.
        string BuildScopedId(string prefix, ChatExecutionEvent evt)
        {
            var tool = string.IsNullOrWhiteSpace(evt.ToolName) ? "main" : evt.ToolName;
            return !string.IsNullOrWhiteSpace(evt.RunId) ? $"{prefix}:{evt.RunId}:{tool}" : prefix + ":" + tool;
        }

        if (string.Equals(item.Type, "PermissionGranted", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "PermissionDenied", StringComparison.OrdinalIgnoreCase))
        {
            return new TaskRunStore.TaskRun
            {
                Id = BuildScopedId("permission", item),
                Kind = "permission",
                Title = string.IsNullOrWhiteSpace(item.ToolName) ? "permission" : item.ToolName + " permission",
                Summary = item.Summary,
                Status = string.Equals(item.Type, "PermissionDenied", StringComparison.OrdinalIgnoreCase) ? "failed" : "completed",
                StartedAt = item.Timestamp,
                UpdatedAt = item.Timestamp,
                FilePath = item.FilePath
            };
        }

        if (string.Equals(item.Type, "ToolResult", StringComparison.OrdinalIgnoreCase))
        {
            return new TaskRunStore.TaskRun
            {
                Id = BuildScopedId("tool", item),
                Kind = "tool",
                Title = string.IsNullOrWhiteSpace(item.ToolName) ? "tool" : item.ToolName,
                Summary = item.Summary,
                Status = item.Success ? "completed" : "failed",
                StartedAt = item.Timestamp,
                UpdatedAt = item.Timestamp,
                FilePath = item.FilePath
            };
        }

        if (string.Equals(item.Type, "HookResult", StringComparison.OrdinalIgnoreCase))
        {
            return new TaskRunStore.TaskRun
            {
                Id = BuildScopedId("hook", item),
                Kind = "hook",
                Title = string.IsNullOrWhiteSpace(item.ToolName) ? "hook" : item.ToolName + " hook",
                Summary = item.Summary,
                Status = item.Success ? "completed" : "failed",
                StartedAt = item.Timestamp,
                UpdatedAt = item.Timestamp,
                FilePath = item.FilePath
            };
        }

        // Agent end types map to statuses: Error gives failed, StopRequested gives cancelled and
        // Complete gives completed. A tool-scoped Error also lands here, under the agent prefix
        // with the tool name as its last segment.
        if (string.Equals(item.Type, "Complete", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "Error", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "StopRequested", StringComparison.OrdinalIgnoreCase))
        {
            return new TaskRunStore.TaskRun
            {
                Id = BuildScopedId("agent", item),
                Kind = "agent",
                Title = "main",
                Summary = item.Summary,
                Status = string.Equals(item.Type, "Error", StringComparison.OrdinalIgnoreCase)
                    ? "failed"
                    : string.Equals(item.Type, "StopRequested", StringComparison.OrdinalIgnoreCase) ? "cancelled" : "completed",
                StartedAt = item.Timestamp,
                UpdatedAt = item.Timestamp,
                FilePath = item.FilePath
            };
        }

        return null;
    }

    /// <summary>
    /// Builds the active entry for a start-like replay event and returns false for every other
    /// type; the empty TaskRun assigned first only satisfies the out parameter on that false path.
    /// </summary>
    private static bool TryCreateActiveTaskFromExecutionEvent(ChatExecutionEvent item, out TaskRunStore.TaskRun task)
    {
        task = new TaskRunStore.TaskRun();

        if (string.Equals(item.Type, "PermissionRequest", StringComparison.OrdinalIgnoreCase))
        {
            task = new TaskRunStore.TaskRun
            {
                Id = BuildScopedId("permission", item),
                Kind = "permission",
                Title = string.IsNullOrWhiteSpace(item.ToolName) ? "permission request" : item.ToolName + " permission",
                Summary = item.Summary,
                Status = "waiting",
                StartedAt = item.Timestamp,
                UpdatedAt = item.Timestamp,
                FilePath = item.FilePath
            };
            return true;
        }

        if (string.Equals(item.Type, "ToolCall", StringComparison.OrdinalIgnoreCase))
        {
            task = new TaskRunStore.TaskRun
            {
                Id = BuildScopedId("tool", item),
                Kind = "tool",
                Title = string.IsNullOrWhiteSpace(item.ToolName) ? "tool" : item.ToolName,
                Summary = item.Summary,
                Status = "running",
                StartedAt = item.Timestamp,
                UpdatedAt = item.Timestamp,
                FilePath = item.FilePath
            };
            return true;
        }

        // Skill calls share the tool: key with tool calls, so a ToolResult for the same name
        // closes them in the forward pass.
        if (string.Equals(item.Type, "SkillCall", StringComparison.OrdinalIgnoreCase))
        {
            task = new TaskRunStore.TaskRun
            {
                Id = BuildScopedId("tool", item),
                Kind = "skill",
                Title = string.IsNullOrWhiteSpace(item.ToolName) ? "skill" : item.ToolName,
                Summary = item.Summary,
                Status = "running",
                StartedAt = item.Timestamp,
                UpdatedAt = item.Timestamp,
                FilePath = item.FilePath
            };
            return true;
        }

        // Pause and resume write the same agent key, so whichever comes later decides whether the
        // rebuilt entry is paused or running.
        if (string.Equals(item.Type, "Paused", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "Resumed", StringComparison.OrdinalIgnoreCase))
        {
            task = new TaskRunStore.TaskRun
            {
                Id = BuildScopedId("agent", item),
                Kind = "agent",
                Title = "main",
                Summary = item.Summary,
                Status = string.Equals(item.Type, "Paused", StringComparison.OrdinalIgnoreCase) ? "paused" : "running",
                StartedAt = item.Timestamp,
                UpdatedAt = item.Timestamp,
                FilePath = item.FilePath
            };
            return true;
        }

        if (string.Equals(item.Type, "Thinking", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "Planning", StringComparison.OrdinalIgnoreCase))
        {
            task = new TaskRunStore.TaskRun
            {
                Id = BuildScopedId("agent", item),
                Kind = "agent",
                Title = "main",
                Summary = item.Summary,
                Status = "running",
                StartedAt = item.Timestamp,
                UpdatedAt = item.Timestamp,
                FilePath = item.FilePath
            };
            return true;
        }

        return false;
    }

    /// <summary>
    /// Lists the types that end an entry during the forward pass. HookResult is not among them,
    /// because hooks never open an active entry in replay.
    /// </summary>
    private static bool IsTerminalExecutionEvent(ChatExecutionEvent item)
    {
        if (string.Equals(item.Type, "PermissionGranted", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "PermissionDenied", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(item.Type, "ToolResult", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(item.Type, "Complete", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(item.Type, "Error", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(item.Type, "StopRequested", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Clears the whole run for Complete, StopRequested and an Error without a tool name. It needs
    /// a run id, since without one there is no prefix to match. Each prefix ends in a colon, so run
    /// r1 never clears keys of run r12.
    /// </summary>
    private static void RemoveRunScopedActiveTasks(Dictionary<string, TaskRunStore.TaskRun> active, ChatExecutionEvent item)
    {
        if (string.IsNullOrWhiteSpace(item.RunId))
        {
            return;
        }

        var shouldClearRunScoped =
            string.Equals(item.Type, "Complete", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "StopRequested", StringComparison.OrdinalIgnoreCase) ||
            (string.Equals(item.Type, "Error", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(item.ToolName));

        if (!shouldClearRunScoped)
        {
            return;
        }

        var prefixes = new[]
        {
            "agent:" + item.RunId + ":",
            "tool:" + item.RunId + ":",
            "permission:" + item.RunId + ":",
            "hook:" + item.RunId + ":"
        };

        // The matching keys are copied to a list before removal, because a Dictionary cannot be
        // modified while its Keys are being enumerated.
        foreach (var key in active.Keys.Where(key => prefixes.Any(prefix => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            active.Remove(key);
        }
    }

    /// <summary>
    /// Maps an event to the key it opens or closes, using the same prefix choices as the two task
    /// builders. Error picks tool or agent depending on whether it names a tool, and HookResult and
    /// unlisted types give null.
    /// </summary>
    private static string? TryGetScopedId(ChatExecutionEvent item)
    {
        if (string.Equals(item.Type, "PermissionRequest", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "PermissionGranted", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "PermissionDenied", StringComparison.OrdinalIgnoreCase))
        {
            return BuildScopedId("permission", item);
        }

        if (string.Equals(item.Type, "ToolCall", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "SkillCall", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "ToolResult", StringComparison.OrdinalIgnoreCase))
        {
            return BuildScopedId("tool", item);
        }

        if (string.Equals(item.Type, "Thinking", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "Planning", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "Paused", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "Resumed", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "StopRequested", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Type, "Complete", StringComparison.OrdinalIgnoreCase))
        {
            return BuildScopedId("agent", item);
        }

        if (string.Equals(item.Type, "Error", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(item.ToolName) ? BuildScopedId("agent", item) : BuildScopedId("tool", item);
        }

        return null;
    }

    /// <summary>
    /// Uses the layout prefix:runId:tool, or prefix:tool without a run id, with main used for an
    /// empty tool name. For example, ToolCall for run r1 and tool grep gives tool:r1:grep, and
    /// Thinking with no run id gives agent:main.
    /// </summary>
    private static string BuildScopedId(string prefix, ChatExecutionEvent evt)
    {
        var tool = string.IsNullOrWhiteSpace(evt.ToolName) ? "main" : evt.ToolName;
        return !string.IsNullOrWhiteSpace(evt.RunId) ? $"{prefix}:{evt.RunId}:{tool}" : prefix + ":" + tool;
    }

    /// <summary>
    /// Drops null items, orders the history oldest first by timestamp, iteration and elapsed time,
    /// and folds runs of near-identical events into one. Each merge compares against the last kept
    /// event, whose timestamp then moves forward. A chain of repeats, each under two seconds apart,
    /// therefore collapses into one event however long the chain lasts.
    /// </summary>
    private static IReadOnlyList<ChatExecutionEvent> NormalizeReplayHistory(IEnumerable<ChatExecutionEvent>? history)
    {
        if (history == null)
            return Array.Empty<ChatExecutionEvent>();

        var ordered = history
            .Where(x => x != null)
            .OrderBy(x => x.Timestamp == default ? DateTime.MinValue : x.Timestamp)
            .ThenBy(x => x.Iteration)
            .ThenBy(x => x.ElapsedMs)
            .ToList();

        var merged = new List<ChatExecutionEvent>(ordered.Count);
        foreach (var current in ordered)
        {
            if (merged.Count == 0)
            {
                merged.Add(current);
                continue;
            }

            var previous = merged[^1];
            if (!IsNearDuplicateReplayEvent(previous, current))
            {
                merged.Add(current);
                continue;
            }

            // On a merge, the kept event takes the newest timestamp and the larger of each
            // counter. It keeps its own file path unless that is empty, and it takes the other
            // event's steps and tool input when those are present.
            previous.Timestamp = current.Timestamp;
            previous.ElapsedMs = Math.Max(previous.ElapsedMs, current.ElapsedMs);
            previous.InputTokens = Math.Max(previous.InputTokens, current.InputTokens);
            previous.OutputTokens = Math.Max(previous.OutputTokens, current.OutputTokens);
            previous.StepCurrent = Math.Max(previous.StepCurrent, current.StepCurrent);
            previous.StepTotal = Math.Max(previous.StepTotal, current.StepTotal);
            previous.Iteration = Math.Max(previous.Iteration, current.Iteration);
            if (string.IsNullOrWhiteSpace(previous.FilePath))
                previous.FilePath = current.FilePath;
            // Merged summaries already match after trimming, so this only keeps the longer
            // spelling, preferring the newer one on a tie.
            if (!string.IsNullOrWhiteSpace(current.Summary) && current.Summary.Length >= (previous.Summary?.Length ?? 0))
                previous.Summary = current.Summary;
            if (current.Steps is { Count: > 0 })
                previous.Steps = current.Steps.ToList();
            if (!string.IsNullOrWhiteSpace(current.ToolInput))
                previous.ToolInput = current.ToolInput;
            previous.Success = previous.Success && current.Success;
        }

        return merged;
    }

    /// <summary>
    /// Two events are near duplicates when run id, type, tool name and file path match ignoring
    /// case, summaries match exactly after trimming, success flags agree, and the timestamps lie at
    /// most two seconds apart in either direction. For example, two ToolCall events for r1/grep at
    /// 10.0 s and 11.5 s merge, while events at 10.0 s and 12.5 s stay separate.
    /// </summary>
    private static bool IsNearDuplicateReplayEvent(ChatExecutionEvent left, ChatExecutionEvent right)
    {
        if (!string.Equals(left.RunId, right.RunId, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(left.Type, right.Type, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(left.ToolName, right.ToolName, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(left.Summary?.Trim(), right.Summary?.Trim(), StringComparison.Ordinal))
            return false;
        // A null file path is read as empty here, so null and empty paths compare equal.
        if (!string.Equals(left.FilePath ?? "", right.FilePath ?? "", StringComparison.OrdinalIgnoreCase))
            return false;
        if (left.Success != right.Success)
            return false;

        var delta = (right.Timestamp - left.Timestamp).Duration();
        return delta <= TimeSpan.FromSeconds(2);
    }
}
