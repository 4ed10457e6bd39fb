/*
 * The app-wide state that the chat window's panels read: the permission policy, the skill, MCP and
 * tool catalogs from settings, the task timeline (through TaskRunService), background jobs, the
 * recent permission and hook events, the current agent run and its history, and the draft queue
 * of the attached chat session. It also formats the lines and headers those panels show.
 */
using TortaRio.Models;
using TortaRio.Services.Agent;

namespace TortaRio.Services;

public sealed class AppStateService : IAppStateService
{
    public sealed class SkillCatalogState
    {
        public bool Enabled { get; init; }
        public string FolderPath { get; init; } = "";
        public int LoadedCount { get; init; }
        public int AvailableCount { get; init; }
        public int UnavailableCount { get; init; }
    }

    public sealed class McpCatalogState
    {
        public int ConfiguredServerCount { get; init; }
        public int EnabledServerCount { get; init; }
    }

    public sealed class PermissionPolicyState
    {
        public string FilePermission { get; init; } = PermissionModeCatalog.Default;
        public string AgentDecisionLevel { get; init; } = "";
        public string PlanMode { get; init; } = "off";
        public IReadOnlyList<KeyValuePair<string, string>> ToolOverrides { get; init; } = Array.Empty<KeyValuePair<string, string>>();
        public int ToolOverrideCount => ToolOverrides.Count;
    }

    public sealed class AgentCatalogState
    {
        public int RegisteredToolCount { get; init; }
        public int McpToolCount { get; init; }
        public int SkillToolCount { get; init; }
    }

    public sealed class AgentRunState
    {
        public string RunId { get; init; } = "";
        public string Status { get; init; } = "";
        public string Summary { get; init; } = "";
        public int LastIteration { get; init; }
        public DateTime StartedAt { get; init; } = DateTime.Now;
        public DateTime UpdatedAt { get; init; } = DateTime.Now;
    }

    public sealed class PermissionEventState
    {
        public string RunId { get; init; } = "";
        public string ToolName { get; init; } = "";
        /// <summary>requested, granted 또는 denied.</summary>
        public string Status { get; init; } = "";
        public string Summary { get; init; } = "";
        public DateTime Timestamp { get; init; }
    }

    public sealed class HookEventState
    {
        public string RunId { get; init; } = "";
        public string ToolName { get; init; } = "";
        public string Summary { get; init; } = "";
        public bool Success { get; init; }
        public DateTime Timestamp { get; init; }
    }

    public sealed class BackgroundJobSummaryState
    {
        public int ActiveCount { get; init; }
        public BackgroundJobService.BackgroundJobState? LatestRecent { get; init; }
    }

    public sealed class PermissionSummaryState
    {
        public string DefaultMode { get; init; } = "";
        public string EffectiveMode { get; init; } = "";
        public int OverrideCount { get; init; }
        /// <summary>low, medium 또는 high.</summary>
        public string RiskLevel { get; init; } = "";
        public IReadOnlyList<KeyValuePair<string, string>> TopOverrides { get; init; } = Array.Empty<KeyValuePair<string, string>>();
    }

    public sealed class TaskSummaryState
    {
        public int ActiveCount { get; init; }
        public int PendingPermissionCount { get; init; }
        public TaskRunStore.TaskRun? LatestRecentTask { get; init; }
        public AgentRunState? LatestFailedRun { get; init; }
    }

    public sealed class OperationalStatusState
    {
        public bool ShowRuntimeBadge { get; init; }
        public string RuntimeLabel { get; init; } = "";
        public bool ShowLastCompleted { get; init; }
        public string LastCompletedText { get; init; } = "";
        /// <summary>none, running, permission_waiting, failed_run 또는 permission_denied.</summary>
        public string StripKind { get; init; } = "none";
        public string StripText { get; init; } = "";
    }

    public sealed class OperationalStatusPresentationState
    {
        public bool ShowRuntimeBadge { get; init; }
        public string RuntimeLabel { get; init; } = "";
        public bool ShowLastCompleted { get; init; }
        public string LastCompletedText { get; init; } = "";
        public bool ShowCompactStrip { get; init; }
        public string StripKind { get; init; } = "none";
        public string StripText { get; init; } = "";
        public string StripBackgroundHex { get; init; } = "";
        public string StripBorderHex { get; init; } = "";
        public string StripForegroundHex { get; init; } = "";
        public bool ShowQuickStrip { get; init; }
        public string QuickRunningText { get; init; } = "";
        public string QuickHotText { get; init; } = "";
        public bool QuickRunningActive { get; init; }
        public bool QuickHotActive { get; init; }
        public string QuickRunningBackgroundHex { get; init; } = "";
        public string QuickRunningBorderHex { get; init; } = "";
        public string QuickRunningForegroundHex { get; init; } = "";
        public string QuickHotBackgroundHex { get; init; } = "";
        public string QuickHotBorderHex { get; init; } = "";
        public string QuickHotForegroundHex { get; init; } = "";
    }

    public sealed class ConversationRunSummaryState
    {
        public int AgentRunCount { get; init; }
        public int FailedAgentRunCount { get; init; }
        public string LastAgentRunSummary { get; init; } = "";
        public DateTime? LastFailedAt { get; init; }
        public DateTime? LastCompletedAt { get; init; }
    }

    public sealed class RunDetailSummaryState
    {
        public string RunId { get; init; } = "";
        public IReadOnlyList<ChatExecutionEvent> Events { get; init; } = Array.Empty<ChatExecutionEvent>();
        public IReadOnlyList<string> FilePaths { get; init; } = Array.Empty<string>();
    }

    public sealed class RunDisplayState
    {
        public string HeaderText { get; init; } = "";
        public string MetaText { get; init; } = "";
        public string SummaryText { get; init; } = "";
    }

    public sealed class RunPlanHistoryState
    {
        public string OriginalSummary { get; init; } = "";
        public IReadOnlyList<string> OriginalSteps { get; init; } = Array.Empty<string>();
        public string RevisedSummary { get; init; } = "";
        public IReadOnlyList<string> RevisedSteps { get; init; } = Array.Empty<string>();
        public string FinalApprovedSummary { get; init; } = "";
        public IReadOnlyList<string> FinalApprovedSteps { get; init; } = Array.Empty<string>();
        public bool HasAny => OriginalSummary.Length > 0 || RevisedSummary.Length > 0 || FinalApprovedSummary.Length > 0;
    }

    private const int MaxRunHistory = 12;
    private const int MaxEventHistory = 30;

    private readonly TaskRunService _tasks = new();
    private readonly BackgroundJobService _jobs = new();
    private readonly List<AgentRunState> _runHistory = new();
    private readonly List<PermissionEventState> _permissionEvents = new();
    private readonly List<HookEventState> _hookEvents = new();

    public AppStateService()
    {
        _tasks.Changed += RaiseChanged;
        _jobs.Changed += RaiseChanged;
    }

    public event Action? StateChanged;

    public ChatSessionStateService ChatSession { get; private set; } = new();
    public SkillCatalogState Skills { get; private set; } = new();
    public McpCatalogState Mcp { get; private set; } = new();
    public PermissionPolicyState Permissions { get; private set; } = new();
    public AgentCatalogState AgentCatalog { get; private set; } = new();
    public AgentRunState AgentRun { get; private set; } = new();
    public IReadOnlyList<AgentRunState> AgentRunHistory => _runHistory.ToList();
    public IReadOnlyList<TaskRunStore.TaskRun> ActiveTasks => _tasks.ActiveTasks;
    public IReadOnlyList<TaskRunStore.TaskRun> RecentTasks => _tasks.RecentTasks;

    private void RaiseChanged() => StateChanged?.Invoke();

    public void AttachChatSession(ChatSessionStateService session) => ChatSession = session;

    public void LoadFromSettings(ISettingsService settings)
    {
        var llm = settings.Settings.Llm;
        Permissions = new PermissionPolicyState
        {
            FilePermission = PermissionModeCatalog.NormalizeGlobalMode(llm.FilePermission),
            AgentDecisionLevel = llm.AgentDecisionLevel ?? "",
            PlanMode = llm.PlanMode ?? "off",
            ToolOverrides = (llm.ToolPermissions ?? new()).OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList(),
        };
        Skills = new SkillCatalogState
        {
            Enabled = llm.EnableSkillSystem,
            FolderPath = llm.SkillsFolderPath ?? "",
            LoadedCount = Skills.LoadedCount,
            AvailableCount = Skills.AvailableCount,
            UnavailableCount = Skills.UnavailableCount,
        };
        var servers = llm.McpServers ?? new();
        Mcp = new McpCatalogState
        {
            ConfiguredServerCount = servers.Count,
            EnabledServerCount = servers.Count(s => s.Enabled),
        };
        RaiseChanged();
    }

    public void RefreshSkillCatalog(IEnumerable<SkillDefinition> skills, string folderPath)
    {
        var list = skills.ToList();
        Skills = new SkillCatalogState
        {
            Enabled = Skills.Enabled,
            FolderPath = folderPath,
            LoadedCount = list.Count,
            AvailableCount = list.Count(s => s.IsAvailable),
            UnavailableCount = list.Count(s => !s.IsAvailable),
        };
        RaiseChanged();
    }

    public void RefreshAgentCatalog(ToolRegistry registry)
    {
        var tools = registry.All.ToList();
        AgentCatalog = new AgentCatalogState
        {
            RegisteredToolCount = tools.Count,
            McpToolCount = tools.Count(t => t is McpTool),
            SkillToolCount = tools.Count(t => t.GetType().Name.EndsWith("Skill", StringComparison.Ordinal)),
        };
        RaiseChanged();
    }

    // ─── Tasks ───────────────────────────────────────────────────────────

    public void UpsertTask(string id, string kind, string title, string summary, string status = "running", string? filePath = null)
        => _tasks.StartOrUpdate(id, kind, title, summary, status, filePath);

    public void CompleteTask(string id, string? summary = null, string status = "completed")
        => _tasks.Complete(id, summary, status);

    public void ClearTasksByPrefix(string prefix, string? summary = null, string status = "completed")
        => _tasks.CompleteByPrefix(prefix, summary, status);

    public void RestoreRecentTasks(IEnumerable<ChatExecutionEvent> history)
        => _tasks.RestoreRecentFromExecutionEvents(history);

    public TaskSummaryState GetTaskSummary()
    {
        var summary = _tasks.GetSummary();
        return new TaskSummaryState
        {
            ActiveCount = summary.ActiveCount,
            PendingPermissionCount = summary.PendingPermissionCount,
            LatestRecentTask = summary.LatestRecentTask,
            LatestFailedRun = GetLatestFailedRun(),
        };
    }

    // ─── Agent events ────────────────────────────────────────────────────

    public void ApplyAgentEvent(AgentEvent evt)
    {
        _tasks.ApplyAgentEvent(evt);

        switch (evt.Type)
        {
            case AgentEventType.PermissionRequest:
            case AgentEventType.PermissionGranted:
            case AgentEventType.PermissionDenied:
                AddCapped(_permissionEvents, new PermissionEventState
                {
                    RunId = evt.RunId,
                    ToolName = evt.ToolName,
                    Status = evt.Type == AgentEventType.PermissionRequest ? "requested"
                        : evt.Type == AgentEventType.PermissionGranted ? "granted" : "denied",
                    Summary = evt.Summary,
                    Timestamp = evt.Timestamp,
                });
                break;
            case AgentEventType.HookResult:
            case AgentEventType.Decision when evt.Summary.StartsWith("[Hook:", StringComparison.OrdinalIgnoreCase):
                AddCapped(_hookEvents, new HookEventState
                {
                    RunId = evt.RunId,
                    ToolName = evt.ToolName,
                    Summary = evt.Summary,
                    Success = evt.Success,
                    Timestamp = evt.Timestamp,
                });
                break;
            case AgentEventType.Thinking:
            case AgentEventType.Planning:
            case AgentEventType.Resumed:
                UpsertAgentRun(evt.RunId, "running", evt.Summary, evt.Iteration);
                break;
            case AgentEventType.Paused:
                UpsertAgentRun(evt.RunId, "paused", evt.Summary, evt.Iteration);
                break;
            case AgentEventType.Complete:
                CompleteAgentRun(evt.RunId, "completed", evt.Summary, evt.Iteration);
                break;
            case AgentEventType.StopRequested:
                CompleteAgentRun(evt.RunId, "cancelled", evt.Summary, evt.Iteration);
                break;
            case AgentEventType.Error when string.IsNullOrWhiteSpace(evt.ToolName):
                CompleteAgentRun(evt.RunId, "failed", evt.Summary, evt.Iteration);
                break;
        }
    }

    private void AddCapped<T>(List<T> list, T item)
    {
        list.Add(item);
        if (list.Count > MaxEventHistory) list.RemoveAt(0);
        RaiseChanged();
    }

    public IReadOnlyList<PermissionEventState> GetRecentPermissionEvents(int limit = 10)
        => _permissionEvents.OrderByDescending(e => e.Timestamp).Take(limit).ToList();

    public PermissionEventState? GetLatestDeniedPermission()
        => _permissionEvents.Where(e => e.Status == "denied").OrderByDescending(e => e.Timestamp).FirstOrDefault();

    public string FormatPermissionEventLine(PermissionEventState item)
    {
        var label = item.Status switch
        {
            "denied" => "권한 거부",
            "granted" => "권한 승인",
            _ => "권한 요청",
        };
        return $"{item.Timestamp:HH:mm:ss} · {label} · {item.ToolName} · {item.Summary}";
    }

    public IReadOnlyList<HookEventState> GetRecentHookEvents(int limit = 10)
        => _hookEvents.OrderByDescending(e => e.Timestamp).Take(limit).ToList();

    public string FormatHookEventLine(HookEventState item)
        => $"{item.Timestamp:HH:mm:ss} · hook {(item.Success ? "ok" : "failed")} · {item.ToolName} · {item.Summary}";

    // ─── Background jobs ─────────────────────────────────────────────────

    public void ApplySubAgentStatus(SubAgentStatusEvent evt)
    {
        _tasks.ApplySubAgentStatus(evt);
        var summary = string.IsNullOrWhiteSpace(evt.Summary) ? evt.Task : evt.Summary;
        switch (evt.Status)
        {
            case SubAgentRunStatus.Started:
                _jobs.Upsert(evt.Id, "subagent", evt.Id, summary);
                break;
            case SubAgentRunStatus.Completed:
                _jobs.Complete(evt.Id, summary, "completed");
                break;
            case SubAgentRunStatus.Failed:
                _jobs.Complete(evt.Id, summary, "failed");
                break;
        }
    }

    public BackgroundJobSummaryState GetBackgroundJobSummary() => new()
    {
        ActiveCount = _jobs.ActiveJobs.Count,
        LatestRecent = _jobs.RecentJobs.FirstOrDefault(),
    };

    public IReadOnlyList<BackgroundJobService.BackgroundJobState> GetActiveBackgroundJobs() => _jobs.ActiveJobs.ToList();
    public IReadOnlyList<BackgroundJobService.BackgroundJobState> GetRecentBackgroundJobs() => _jobs.RecentJobs.ToList();

    // ─── Drafts and status ───────────────────────────────────────────────

    public IReadOnlyList<DraftQueueItem> GetDraftQueueItems(string tab) => ChatSession.GetDraftQueueItems(tab);

    public DraftQueueService.DraftQueueSummary GetDraftQueueSummary(string tab) => ChatSession.GetDraftQueueSummary(tab);

    public OperationalStatusState GetOperationalStatus(string tab)
    {
        var drafts = GetDraftQueueSummary(tab);
        var runtimeCount = _jobs.ActiveJobs.Count + drafts.QueuedCount + drafts.RunningCount
            + (AgentRun.Status == "running" ? 1 : 0);
        var pendingPermissions = _tasks.GetSummary().PendingPermissionCount;
        var latestRun = _runHistory.FirstOrDefault();
        var latestDenied = GetLatestDeniedPermission();

        var (kind, text) =
            pendingPermissions > 0 ? ("permission_waiting", $"권한 대기 {pendingPermissions}")
            : runtimeCount > 0 ? ("running", $"진행 중 {runtimeCount}")
            : latestRun?.Status == "failed" ? ("failed_run", $"실패한 실행 · {latestRun.Summary}")
            : latestDenied != null ? ("permission_denied", $"권한 거부 · {latestDenied.ToolName}")
            : ("none", "");

        var lastCompleted = ChatSession.LastCompletedSummary ?? "";
        return new OperationalStatusState
        {
            ShowRuntimeBadge = runtimeCount > 0,
            RuntimeLabel = runtimeCount > 0 ? $"실행 중 {runtimeCount}" : "",
            ShowLastCompleted = lastCompleted.Length > 0,
            LastCompletedText = lastCompleted,
            StripKind = kind,
            StripText = text,
        };
    }

    public PermissionSummaryState GetPermissionSummary(ChatConversation? conversation = null)
    {
        var defaultMode = Permissions.FilePermission;
        var effective = string.IsNullOrWhiteSpace(conversation?.Permission)
            ? defaultMode
            : PermissionModeCatalog.NormalizeGlobalMode(conversation!.Permission);
        var risk = effective switch
        {
            PermissionModeCatalog.BypassPermissions or PermissionModeCatalog.DontAsk or PermissionModeCatalog.AcceptEdits => "high",
            PermissionModeCatalog.Deny => "low",
            _ => "medium",
        };
        return new PermissionSummaryState
        {
            DefaultMode = defaultMode,
            EffectiveMode = effective,
            OverrideCount = Permissions.ToolOverrideCount,
            RiskLevel = risk,
            TopOverrides = Permissions.ToolOverrides.Take(3).ToList(),
        };
    }

    // ─── Agent runs ──────────────────────────────────────────────────────

    public void UpsertAgentRun(string runId, string status, string summary, int iteration)
    {
        var startedAt = AgentRun.RunId == runId ? AgentRun.StartedAt : DateTime.Now;
        AgentRun = new AgentRunState
        {
            RunId = runId,
            Status = status,
            Summary = summary,
            LastIteration = iteration,
            StartedAt = startedAt,
            UpdatedAt = DateTime.Now,
        };
        RaiseChanged();
    }

    public void CompleteAgentRun(string runId, string status, string summary, int iteration)
    {
        UpsertAgentRun(runId, status, summary, iteration);
        _runHistory.RemoveAll(r => r.RunId == runId);
        _runHistory.Insert(0, AgentRun);
        if (_runHistory.Count > MaxRunHistory)
            _runHistory.RemoveRange(MaxRunHistory, _runHistory.Count - MaxRunHistory);
        RaiseChanged();
    }

    public void RestoreAgentRunHistory(IEnumerable<ChatAgentRunRecord> records)
    {
        _runHistory.Clear();
        _runHistory.AddRange(records
            .OrderByDescending(r => r.UpdatedAt)
            .Take(MaxRunHistory)
            .Select(ToRunState));
        RaiseChanged();
    }

    /// <summary>
    /// 마지막 실행 이벤트가 아직 끝나지 않았으면 그 실행을 진행 중으로, 끝났으면 기록에서 그 실행(없으면 최신)을 되살립니다.
    /// </summary>
    public void RestoreCurrentAgentRun(IEnumerable<ChatExecutionEvent> events, IEnumerable<ChatAgentRunRecord> records)
    {
        var latest = events.OrderByDescending(e => e.Timestamp).FirstOrDefault();
        var recordList = records.ToList();
        if (latest != null && !IsTerminalType(latest.Type))
        {
            AgentRun = new AgentRunState
            {
                RunId = latest.RunId,
                Status = "running",
                Summary = latest.Summary,
                LastIteration = latest.Iteration,
                UpdatedAt = latest.Timestamp,
            };
        }
        else
        {
            var record = recordList.FirstOrDefault(r => latest != null && r.RunId == latest.RunId)
                         ?? recordList.OrderByDescending(r => r.UpdatedAt).FirstOrDefault();
            AgentRun = record != null ? ToRunState(record) : new AgentRunState();
        }
        RaiseChanged();
    }

    private static bool IsTerminalType(string type)
        => type is "Complete" or "Completed" or "Error" or "StopRequested";

    private static AgentRunState ToRunState(ChatAgentRunRecord r) => new()
    {
        RunId = r.RunId,
        Status = r.Status,
        Summary = r.Summary,
        LastIteration = r.LastIteration,
        StartedAt = r.StartedAt,
        UpdatedAt = r.UpdatedAt,
    };

    public IReadOnlyList<AgentRunState> GetRecentAgentRuns(int limit = 5) => _runHistory.Take(limit).ToList();

    public AgentRunState? GetLatestFailedRun() => _runHistory.FirstOrDefault(r => r.Status == "failed");

    public AgentRunState? GetAgentRunById(string runId)
        => AgentRun.RunId == runId && _runHistory.All(r => r.RunId != runId)
            ? AgentRun
            : _runHistory.FirstOrDefault(r => r.RunId == runId);

    public ChatAgentRunRecord? GetLatestConversationRun(IEnumerable<ChatAgentRunRecord>? records)
        => records?.OrderByDescending(r => r.UpdatedAt).FirstOrDefault();

    public ConversationRunSummaryState GetConversationRunSummary(IEnumerable<ChatAgentRunRecord>? records)
    {
        var list = (records ?? Enumerable.Empty<ChatAgentRunRecord>()).OrderByDescending(r => r.UpdatedAt).ToList();
        return new ConversationRunSummaryState
        {
            AgentRunCount = list.Count,
            FailedAgentRunCount = list.Count(r => r.Status == "failed"),
            LastAgentRunSummary = list.FirstOrDefault()?.Summary ?? "",
            LastFailedAt = list.FirstOrDefault(r => r.Status == "failed")?.UpdatedAt,
            LastCompletedAt = list.FirstOrDefault(r => r.Status == "completed")?.UpdatedAt,
        };
    }

    public RunDetailSummaryState GetRunDetailSummary(IEnumerable<ChatExecutionEvent>? events, string runId, int maxEvents = 8, int maxFiles = 5)
    {
        var runEvents = (events ?? Enumerable.Empty<ChatExecutionEvent>())
            .Where(e => e.RunId == runId)
            .OrderByDescending(e => e.Timestamp)
            .ToList();
        return new RunDetailSummaryState
        {
            RunId = runId,
            Events = runEvents.Take(maxEvents).ToList(),
            FilePaths = runEvents
                .Select(e => e.FilePath)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(maxFiles)
                .ToList(),
        };
    }

    public RunDisplayState GetRunDisplay(AgentRunState run)
    {
        var shortId = run.RunId.Length > 8 ? run.RunId[..8] : run.RunId;
        return new RunDisplayState
        {
            HeaderText = $"run {shortId} · {GetStatusLabel(run.Status)}",
            MetaText = $"iteration {run.LastIteration} · {run.UpdatedAt:HH:mm:ss}",
            SummaryText = run.Summary,
        };
    }

    private static string GetStatusLabel(string status) => status switch
    {
        "completed" => "완료",
        "failed" => "실패",
        "running" => "진행 중",
        "paused" => "일시정지",
        "cancelled" => "취소",
        _ => status,
    };

    public string FormatExecutionEventLine(ChatExecutionEvent evt)
    {
        var label = evt.Type switch
        {
            "ToolResult" => $"{evt.ToolName} 결과",
            "ToolCall" => $"{evt.ToolName} 실행",
            "SkillCall" => $"{evt.ToolName} 스킬",
            "Decision" => evt.Summary.Split(" · ", 2)[0],
            "PermissionRequest" => "권한 요청",
            "PermissionGranted" => "권한 승인",
            "PermissionDenied" => "권한 거부",
            "HookResult" => "hook",
            "Thinking" => "생각",
            "Planning" => "계획",
            "Complete" or "Completed" => "완료",
            "Error" => "오류",
            _ => evt.Type,
        };
        return $"{evt.Timestamp:HH:mm:ss} · {label} · {evt.Summary}";
    }

    /// <summary>
    /// 실행의 첫 계획(원안), 마지막 재계획(수정안), 마지막 "계획 승인" 결정(최종 승인안)을 모읍니다.
    /// </summary>
    public RunPlanHistoryState GetRunPlanHistory(IEnumerable<ChatExecutionEvent>? events, string runId)
    {
        var runEvents = (events ?? Enumerable.Empty<ChatExecutionEvent>())
            .Where(e => e.RunId == runId)
            .OrderBy(e => e.Timestamp)
            .ToList();
        var plans = runEvents.Where(e => e.Type == "Planning").ToList();
        var approved = runEvents.LastOrDefault(e => e.Type == "Decision"
            && e.Summary.StartsWith("계획 승인", StringComparison.Ordinal));
        var original = plans.FirstOrDefault();
        var revised = plans.Count > 1 ? plans[^1] : null;
        return new RunPlanHistoryState
        {
            OriginalSummary = original?.Summary ?? "",
            OriginalSteps = original?.Steps?.ToList() ?? new List<string>(),
            RevisedSummary = revised?.Summary ?? "",
            RevisedSteps = revised?.Steps?.ToList() ?? new List<string>(),
            FinalApprovedSummary = approved?.Summary ?? "",
            FinalApprovedSteps = approved?.Steps?.ToList() ?? (revised ?? original)?.Steps?.ToList() ?? new List<string>(),
        };
    }
}
