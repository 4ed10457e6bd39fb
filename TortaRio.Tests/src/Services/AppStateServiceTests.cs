/*
 * Exercises AppStateService, which holds in-memory state built from several inputs: settings, tool
 * registries, agent events, sub-agent status updates and an attached chat session. It turns them
 * into counts, task lists, run history and display strings. Every fact builds its own service
 * instance, so no state carries over between tests. Most tests follow the same pattern: feed data
 * in through a mutator such as LoadFromSettings, UpsertTask, ApplyAgentEvent, ApplySubAgentStatus
 * or one of the Restore methods, then read it back through properties or the Get and Format
 * methods. Draft queue checks only work after AttachChatSession, because the service reads queue
 * items from that session. Facts tagged with the ReplayStability trait check that state can be
 * rebuilt from stored execution events and run records.
 */
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using FluentAssertions;

namespace TortaRio.Tests.Services;

/// <summary>
/// Each fact constructs a new AppStateService, and sometimes a SettingsService or
/// ChatSessionStateService, so no expectation depends on the order the tests run in.
/// </summary>
public class AppStateServiceTests
{
    [Fact]
    public void LoadFromSettings_DefaultPermission_ShouldBeDeny()
    {
        // The settings object is used without any changes, so whatever it holds by default flows
        // straight into the service.
        var settings = new SettingsService();
        var state = new AppStateService();

        state.LoadFromSettings(settings);

        // Deny must appear on both the raw Permissions snapshot and the summary. With no
        // conversation passed, the effective mode is expected to equal the default mode.
        state.Permissions.FilePermission.Should().Be("Deny");
        var summary = state.GetPermissionSummary();
        summary.DefaultMode.Should().Be("Deny");
        summary.EffectiveMode.Should().Be("Deny");
    }

    [Fact]
    public void LoadFromSettings_ReflectsPermissionAndMcpSummary()
    {
        var settings = new SettingsService();
        // Each setting assigned below maps to one assertion further down, so a change to how
        // LoadFromSettings copies a field shows up as a single failing line.
        settings.Settings.Llm.FilePermission = "AcceptEdits";
        settings.Settings.Llm.AgentDecisionLevel = "normal";
        settings.Settings.Llm.PlanMode = "always";
        // This single ToolPermissions entry is what later yields ToolOverrideCount 1 and exactly
        // one ToolOverrides item.
        settings.Settings.Llm.ToolPermissions["process"] = "Deny";
        settings.Settings.Llm.EnableSkillSystem = true;
        settings.Settings.Llm.SkillsFolderPath = @"C:\skills";
        // Two servers, one of them disabled. ConfiguredServerCount counts both and
        // EnabledServerCount counts only the enabled one, which gives 2 and 1.
        settings.Settings.Llm.McpServers = new()
        {
            new McpServerEntry { Name = "one", Enabled = true, Transport = "stdio" },
            new McpServerEntry { Name = "two", Enabled = false, Transport = "stdio" },
        };

        var state = new AppStateService();
        state.LoadFromSettings(settings);

        state.Permissions.FilePermission.Should().Be("AcceptEdits");
        state.Permissions.AgentDecisionLevel.Should().Be("normal");
        state.Permissions.PlanMode.Should().Be("always");
        state.Permissions.ToolOverrideCount.Should().Be(1);
        state.Permissions.ToolOverrides.Should().ContainSingle();
        state.Skills.Enabled.Should().BeTrue();
        state.Skills.FolderPath.Should().Be(@"C:\skills");
        state.Mcp.ConfiguredServerCount.Should().Be(2);
        state.Mcp.EnabledServerCount.Should().Be(1);
    }

    [Fact]
    public void RefreshSkillCatalog_ComputesCounts()
    {
        var state = new AppStateService();
        // Availability of true, false and true gives LoadedCount 3, AvailableCount 2 and
        // UnavailableCount 1, so available plus unavailable must add up to loaded.
        var skills = new[]
        {
            new SkillDefinition { Name = "alpha", IsAvailable = true },
            new SkillDefinition { Name = "beta", IsAvailable = false },
            new SkillDefinition { Name = "gamma", IsAvailable = true },
        };

        // The folder passed here replaces the FolderPath on the service, showing that the refresh
        // writes the path as well as the counts.
        state.RefreshSkillCatalog(skills, @"D:\skills");

        state.Skills.LoadedCount.Should().Be(3);
        state.Skills.AvailableCount.Should().Be(2);
        state.Skills.UnavailableCount.Should().Be(1);
        state.Skills.FolderPath.Should().Be(@"D:\skills");
    }

    [Fact]
    public void RefreshAgentCatalog_ComputesToolTypeBreakdown()
    {
        // ToolRegistry is disposable, so the using declaration releases it when the test returns.
        using var registry = new ToolRegistry();
        // The MCP client is configured with a command named fake. The test only registers and
        // counts this tool and never invokes it.
        registry.Register(new McpTool(new McpClientService(new McpServerEntry
        {
            Name = "fake",
            Enabled = true,
            Transport = "stdio",
            Command = "fake"
        }), new McpToolDefinition
        {
            Name = "mcp_lookup",
            Description = "lookup"
        }));
        // One MCP tool, one skill and one plain file tool give a total of 3, with 1 MCP tool and 1
        // skill tool. The file tool counts only toward the total.
        registry.Register(new ExcelSkill());
        registry.Register(new FileReadTool());

        var state = new AppStateService();
        state.RefreshAgentCatalog(registry);

        state.AgentCatalog.RegisteredToolCount.Should().Be(3);
        state.AgentCatalog.McpToolCount.Should().Be(1);
        state.AgentCatalog.SkillToolCount.Should().Be(1);
    }

    [Fact]
    public void UpsertTask_UpdatesExistingTaskInsteadOfDuplicating()
    {
        var state = new AppStateService();

        // Both calls use the id tool:1, so the second one updates the first. The summary changes
        // and the optional file path argument gets filled in, while the list stays at one entry.
        state.UpsertTask("tool:1", "tool", "file_read", "first", "running");
        state.UpsertTask("tool:1", "tool", "file_read", "updated", "running", @"E:\a.txt");

        state.ActiveTasks.Should().HaveCount(1);
        state.ActiveTasks[0].Summary.Should().Be("updated");
        state.ActiveTasks[0].FilePath.Should().Be(@"E:\a.txt");
    }

    [Fact]
    public void CompleteTask_MovesTaskFromActiveToRecent()
    {
        var state = new AppStateService();
        state.UpsertTask("agent:run1", "agent", "main", "working", "running");

        // Completing removes the task from ActiveTasks and puts it in RecentTasks. The status and
        // summary given to CompleteTask replace the running values.
        state.CompleteTask("agent:run1", "done", "completed");

        state.ActiveTasks.Should().BeEmpty();
        state.RecentTasks.Should().ContainSingle();
        state.RecentTasks[0].Status.Should().Be("completed");
        state.RecentTasks[0].Summary.Should().Be("done");
    }

    [Fact]
    public void ClearTasksByPrefix_MovesMatchingTasksOnly()
    {
        var state = new AppStateService();
        state.UpsertTask("tool:run1:file_read", "tool", "file_read", "reading", "running");
        state.UpsertTask("tool:run1:grep", "tool", "grep", "searching", "running");
        state.UpsertTask("agent:run1", "agent", "main", "planning", "running");

        // The prefix tool:run1: matches the first two ids but not agent:run1. Two tasks move to
        // RecentTasks with the shared summary and status, and the agent task stays active.
        state.ClearTasksByPrefix("tool:run1:", "tool batch done", "completed");

        state.ActiveTasks.Should().ContainSingle(t => t.Id == "agent:run1");
        state.RecentTasks.Should().HaveCount(2);
        state.RecentTasks.Should().OnlyContain(t => t.Status == "completed");
        state.RecentTasks.Should().OnlyContain(t => t.Summary == "tool batch done");
    }

    [Fact]
    public void CompleteTask_KeepsOnlyRecentTwentyFiveItems()
    {
        var state = new AppStateService();

        // Thirty tasks are each started and then completed in turn. The recent list keeps only the
        // newest 25, newest first.
        for (int i = 0; i < 30; i++)
        {
            var id = $"tool:{i}";
            state.UpsertTask(id, "tool", $"tool-{i}", $"summary-{i}", "running");
            state.CompleteTask(id, $"done-{i}", "completed");
        }

        // With 30 completions and a cap of 25, the oldest 5 (tool:0 to tool:4) are dropped. That
        // leaves tool:29 at index 0 and tool:5 as the last item.
        state.RecentTasks.Should().HaveCount(25);
        state.RecentTasks[0].Id.Should().Be("tool:29");
        state.RecentTasks[^1].Id.Should().Be("tool:5");
    }

    [Fact]
    public void StateChanged_FiresWhenTaskStateChanges()
    {
        var state = new AppStateService();
        var count = 0;
        // The handler takes no arguments and only counts calls, so the event reports that
        // something changed, not what changed.
        state.StateChanged += () => count++;

        state.UpsertTask("agent:run1", "agent", "main", "thinking", "running");
        state.CompleteTask("agent:run1", "done", "completed");

        // At least two raises are required, one per mutation. The check allows extra raises in
        // case a single call raises more than once.
        count.Should().BeGreaterThanOrEqualTo(2);
    }

    [Fact]
    public void ChatExecutionEvent_Serialization_PreservesRunId()
    {
        var execEvent = new ChatExecutionEvent
        {
            RunId = "run-123",
            Type = "ToolCall",
            ToolName = "file_read",
            Summary = "reading",
        };

        // A round trip through System.Text.Json with default options checks that RunId and
        // ToolName are written out and read back unchanged.
        var json = System.Text.Json.JsonSerializer.Serialize(execEvent);
        var deserialized = System.Text.Json.JsonSerializer.Deserialize<ChatExecutionEvent>(json);

        // Deserialize returns null when the JSON is a literal null, so NotBeNull is checked first
        // and justifies the null-forgiving operator on the next line.
        deserialized.Should().NotBeNull();
        deserialized!.RunId.Should().Be("run-123");
        deserialized.ToolName.Should().Be("file_read");
    }

    [Fact]
    public void GetDraftQueueItems_ReadsAttachedChatSessionItems()
    {
        var state = new AppStateService();
        var session = new ChatSessionStateService();
        // The session is attached first and the draft is enqueued afterwards, yet the service
        // still sees the draft. So the service reads the live session queue, not a snapshot taken
        // when attaching.
        state.AttachChatSession(session);
        // The Chat key used here must match the key passed to GetDraftQueueItems, or the read
        // comes from a different queue.
        session.EnqueueDraft("Chat", "draft one", "next");

        var items = state.GetDraftQueueItems("Chat");

        items.Should().ContainSingle();
        items[0].Text.Should().Be("draft one");
    }

    [Fact]
    public void GetDraftQueueSummary_MapsBlockedDraftCounts()
    {
        var state = new AppStateService();
        var session = new ChatSessionStateService();
        state.AttachChatSession(session);
        // The draft is moved to running and then given a retry with the value 3. The summary must
        // then count it as blocked and report a NextReadyAt time.
        var draft = session.EnqueueDraft("Chat", "draft one", "next");
        session.MarkDraftRunning("Chat", draft.Id);
        session.ScheduleDraftRetry("Chat", draft.Id, "temporary", 3);

        var summary = state.GetDraftQueueSummary("Chat");

        summary.BlockedCount.Should().Be(1);
        summary.NextReadyAt.Should().NotBeNull();
    }

    [Fact]
    public void ApplyAgentEvent_StoresRecentPermissionHistory()
    {
        var state = new AppStateService();

        // The request is stamped two seconds before the denial, so the denial is the newer event
        // and must come first in GetRecentPermissionEvents.
        state.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-1",
            Type = AgentEventType.PermissionRequest,
            ToolName = "file_write",
            Summary = "권한 확인 필요 · 대상: a.txt",
            Timestamp = DateTime.Now.AddSeconds(-2),
        });
        state.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-1",
            Type = AgentEventType.PermissionDenied,
            ToolName = "file_write",
            Summary = "권한 거부",
            Timestamp = DateTime.Now,
        });

        // The history keeps both the request and the denial, newest first. The newest one maps to
        // status denied, GetLatestDeniedPermission returns a value, and the formatted line
        // includes that event's summary text.
        state.GetRecentPermissionEvents().Should().HaveCount(2);
        state.GetRecentPermissionEvents()[0].Status.Should().Be("denied");
        state.GetLatestDeniedPermission().Should().NotBeNull();
        state.FormatPermissionEventLine(state.GetRecentPermissionEvents()[0]).Should().Contain("권한 거부");
    }

    [Fact]
    public void ApplyAgentEvent_StoresRecentHookHistory()
    {
        var state = new AppStateService();

        // A Decision event whose summary starts with a Hook tag in brackets goes into the hook
        // history with its tool name kept. Its formatted line is expected to contain the word
        // hook.
        state.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-hook",
            Type = AgentEventType.Decision,
            ToolName = "file_write",
            Summary = "[Hook:precheck] ok",
            Timestamp = DateTime.Now,
            Success = true,
        });

        state.GetRecentHookEvents().Should().ContainSingle();
        state.GetRecentHookEvents()[0].ToolName.Should().Be("file_write");
        state.FormatHookEventLine(state.GetRecentHookEvents()[0]).Should().Contain("hook");
    }

    [Fact]
    public void ApplySubAgentStatus_StoresBackgroundJobHistory()
    {
        var state = new AppStateService();

        // Started and then Completed for the same Id leave zero active jobs and one recent job.
        // The job title is the sub-agent Id, not the task text.
        state.ApplySubAgentStatus(new SubAgentStatusEvent
        {
            Id = "worker-1",
            Task = "scan",
            Status = SubAgentRunStatus.Started,
            Summary = "started",
        });
        state.ApplySubAgentStatus(new SubAgentStatusEvent
        {
            Id = "worker-1",
            Task = "scan",
            Status = SubAgentRunStatus.Completed,
            Summary = "completed",
        });

        state.GetBackgroundJobSummary().ActiveCount.Should().Be(0);
        state.GetRecentBackgroundJobs().Should().ContainSingle();
        state.GetRecentBackgroundJobs()[0].Title.Should().Be("worker-1");
    }

    [Fact]
    public void GetBackgroundJobSummary_ReturnsActiveJobCount()
    {
        var state = new AppStateService();

        // One Started event with no completion gives one active job. Since nothing has finished,
        // LatestRecent stays null.
        state.ApplySubAgentStatus(new SubAgentStatusEvent
        {
            Id = "worker-2",
            Task = "index",
            Status = SubAgentRunStatus.Started,
            Summary = "running",
        });

        var summary = state.GetBackgroundJobSummary();
        summary.ActiveCount.Should().Be(1);
        summary.LatestRecent.Should().BeNull();
    }

    [Fact]
    public void GetActiveBackgroundJobs_ReturnsActiveItems()
    {
        var state = new AppStateService();

        state.ApplySubAgentStatus(new SubAgentStatusEvent
        {
            Id = "worker-2",
            Task = "index",
            Status = SubAgentRunStatus.Started,
            Summary = "running",
        });

        state.GetActiveBackgroundJobs().Should().ContainSingle();
        // Contain is used instead of Be, so the job id only has to include worker-2, not equal it.
        state.GetActiveBackgroundJobs()[0].Id.Should().Contain("worker-2");
    }

    [Fact]
    public void GetOperationalStatus_PrioritizesQueueAndBackgroundSignals()
    {
        var state = new AppStateService();
        var session = new ChatSessionStateService();
        state.AttachChatSession(session);
        // One queued draft and one started background job are the two items behind the number 2 in
        // both the runtime label and the strip text. The strip kind becomes running.
        var draft = session.EnqueueDraft("Chat", "follow up", "next");

        state.ApplySubAgentStatus(new SubAgentStatusEvent
        {
            Id = "worker-3",
            Task = "scan",
            Status = SubAgentRunStatus.Started,
            Summary = "running",
        });

        var status = state.GetOperationalStatus("Chat");

        status.ShowRuntimeBadge.Should().BeTrue();
        status.RuntimeLabel.Should().Be("실행 중 2");
        status.StripKind.Should().Be("running");
        status.StripText.Should().Contain("진행 중 2");
        draft.Should().NotBeNull();
    }

    [Fact]
    public void GetPermissionSummary_UsesConversationOverrideWhenPresent()
    {
        var state = new AppStateService();
        var settings = new SettingsService();
        // Default stays the default mode while the conversation's AcceptEdits becomes the
        // effective mode, so a per-conversation permission takes precedence over the global
        // setting.
        settings.Settings.Llm.FilePermission = "Default";
        settings.Settings.Llm.ToolPermissions["process"] = "Deny";
        state.LoadFromSettings(settings);

        // The single process entry in ToolPermissions gives OverrideCount 1 and one TopOverrides
        // key. In this setup the risk level is expected to be high.
        var summary = state.GetPermissionSummary(new ChatConversation { Permission = "AcceptEdits" });

        summary.EffectiveMode.Should().Be("AcceptEdits");
        summary.DefaultMode.Should().Be("Default");
        summary.OverrideCount.Should().Be(1);
        summary.RiskLevel.Should().Be("high");
        summary.TopOverrides.Should().ContainSingle();
        summary.TopOverrides[0].Key.Should().Be("process");
    }

    [Fact]
    public void UpsertAgentRun_TracksLatestRunState()
    {
        var state = new AppStateService();

        // All four arguments are copied straight onto the single AgentRun snapshot that the
        // assertions read.
        state.UpsertAgentRun("run-42", "running", "planning", 3);

        state.AgentRun.RunId.Should().Be("run-42");
        state.AgentRun.Status.Should().Be("running");
        state.AgentRun.Summary.Should().Be("planning");
        state.AgentRun.LastIteration.Should().Be(3);
    }

    [Fact]
    public void CompleteAgentRun_StoresFinalState()
    {
        var state = new AppStateService();

        state.UpsertAgentRun("run-42", "running", "planning", 2);
        // Completion overwrites status, summary and iteration on AgentRun, so 5 replaces 2. It
        // also adds exactly one history record for run-42.
        state.CompleteAgentRun("run-42", "completed", "done", 5);

        state.AgentRun.RunId.Should().Be("run-42");
        state.AgentRun.Status.Should().Be("completed");
        state.AgentRun.Summary.Should().Be("done");
        state.AgentRun.LastIteration.Should().Be(5);
        state.AgentRunHistory.Should().ContainSingle();
        state.AgentRunHistory[0].RunId.Should().Be("run-42");
    }

    [Fact]
    public void CompleteAgentRun_KeepsOnlyRecentTwelveHistoryItems()
    {
        var state = new AppStateService();

        // Fifteen runs complete in order. The history keeps 12, newest first.
        for (int i = 0; i < 15; i++)
        {
            state.UpsertAgentRun($"run-{i}", "running", $"summary-{i}", i);
            state.CompleteAgentRun($"run-{i}", "completed", $"done-{i}", i);
        }

        // Fifteen runs against a cap of 12 drops run-0 to run-2, leaving run-14 at index 0 and
        // run-3 as the last item.
        state.AgentRunHistory.Should().HaveCount(12);
        state.AgentRunHistory[0].RunId.Should().Be("run-14");
        state.AgentRunHistory[^1].RunId.Should().Be("run-3");
    }

    [Fact]
    public void RestoreAgentRunHistory_LoadsLatestItemsInDescendingOrder()
    {
        var state = new AppStateService();
        var now = DateTime.Now;

        // The records arrive oldest first, and restore must return them newest first. So run-2,
        // updated one minute ago, comes before run-1, updated two minutes ago.
        state.RestoreAgentRunHistory(new[]
        {
            new ChatAgentRunRecord { RunId = "run-1", Status = "completed", Summary = "first", LastIteration = 1, UpdatedAt = now.AddMinutes(-2) },
            new ChatAgentRunRecord { RunId = "run-2", Status = "failed", Summary = "second", LastIteration = 2, UpdatedAt = now.AddMinutes(-1) }
        });

        state.AgentRunHistory.Should().HaveCount(2);
        state.AgentRunHistory[0].RunId.Should().Be("run-2");
        state.AgentRunHistory[1].RunId.Should().Be("run-1");
    }

    [Fact]
    [Trait("Suite", "ReplayStability")]
    public void RestoreCurrentAgentRun_PrefersRunningExecutionEventOverHistory()
    {
        var state = new AppStateService();
        var now = DateTime.Now;

        // A non-terminal Thinking event for run-live wins over the older completed record for
        // run-old. AgentRun takes the event's run id, summary and iteration 5, and its status
        // becomes running, which the event itself does not state.
        state.RestoreCurrentAgentRun(
            new[]
            {
                new ChatExecutionEvent { RunId = "run-live", Type = "Thinking", Summary = "진행 중", Iteration = 5, Timestamp = now },
            },
            new[]
            {
                new ChatAgentRunRecord { RunId = "run-old", Status = "completed", Summary = "완료", LastIteration = 2, UpdatedAt = now.AddMinutes(-1) },
            });

        state.AgentRun.RunId.Should().Be("run-live");
        state.AgentRun.Status.Should().Be("running");
        state.AgentRun.Summary.Should().Be("진행 중");
        state.AgentRun.LastIteration.Should().Be(5);
    }

    [Fact]
    [Trait("Suite", "ReplayStability")]
    public void RestoreCurrentAgentRun_UsesLatestRunHistoryWhenEventIsTerminal()
    {
        var state = new AppStateService();
        var now = DateTime.Now;

        // When the latest event is Complete, the state comes from the matching run record instead.
        // That is why the status becomes completed.
        state.RestoreCurrentAgentRun(
            new[]
            {
                new ChatExecutionEvent { RunId = "run-x", Type = "Complete", Summary = "끝", Iteration = 6, Timestamp = now },
            },
            new[]
            {
                new ChatAgentRunRecord { RunId = "run-x", Status = "completed", Summary = "끝", LastIteration = 6, StartedAt = now.AddMinutes(-2), UpdatedAt = now },
            });

        state.AgentRun.RunId.Should().Be("run-x");
        state.AgentRun.Status.Should().Be("completed");
        state.AgentRun.Summary.Should().Be("끝");
        state.AgentRun.LastIteration.Should().Be(6);
    }

    [Fact]
    [Trait("Suite", "ReplayStability")]
    public void RestoreRecentTasks_RebuildsRecentTaskTimelineFromExecutionEvents()
    {
        var state = new AppStateService();
        var now = DateTime.Now;

        // Three events from one run, oldest to newest: a tool result, a permission denial and a
        // completion. Each becomes a finished task listed newest first. The Complete event maps to
        // kind agent, the denial to kind permission with status failed, and the tool result to
        // kind tool.
        state.RestoreRecentTasks(new[]
        {
            new ChatExecutionEvent { Timestamp = now.AddMinutes(-3), RunId = "run-1", Type = "ToolResult", ToolName = "file_read", Summary = "읽기 완료", Success = true },
            new ChatExecutionEvent { Timestamp = now.AddMinutes(-2), RunId = "run-1", Type = "PermissionDenied", ToolName = "file_write", Summary = "권한 거부", Success = false },
            new ChatExecutionEvent { Timestamp = now.AddMinutes(-1), RunId = "run-1", Type = "Complete", Summary = "작업 완료", Success = true },
        });

        state.ActiveTasks.Should().BeEmpty();
        state.RecentTasks.Should().HaveCount(3);
        state.RecentTasks[0].Kind.Should().Be("agent");
        state.RecentTasks[1].Kind.Should().Be("permission");
        state.RecentTasks[1].Status.Should().Be("failed");
        state.RecentTasks[2].Kind.Should().Be("tool");
    }

    [Fact]
    [Trait("Suite", "ReplayStability")]
    public void RestoreRecentTasks_PermissionDeniedLeavesNoActivePermissionAfterResume()
    {
        var state = new AppStateService();
        var now = DateTime.Now;

        // A request followed by a denial must close the permission task, while the later Thinking
        // event leaves a running agent task active. The denial stays in RecentTasks as failed.
        state.RestoreRecentTasks(new[]
        {
            new ChatExecutionEvent { Timestamp = now.AddMinutes(-3), RunId = "run-11", Type = "PermissionRequest", ToolName = "file_write", Summary = "권한 확인", Iteration = 1 },
            new ChatExecutionEvent { Timestamp = now.AddMinutes(-2), RunId = "run-11", Type = "PermissionDenied", ToolName = "file_write", Summary = "권한 거부", Success = false, Iteration = 2 },
            new ChatExecutionEvent { Timestamp = now.AddMinutes(-1), RunId = "run-11", Type = "Thinking", Summary = "다음 단계 재계획", Iteration = 3 },
        });

        state.ActiveTasks.Should().NotContain(t => t.Kind == "permission");
        state.ActiveTasks.Should().Contain(t => t.Kind == "agent" && t.Status == "running");
        state.RecentTasks.Should().Contain(t => t.Kind == "permission" && t.Status == "failed");
    }

    [Fact]
    [Trait("Suite", "ReplayStability")]
    public void ApplyAgentEvent_ReplaysHookTimelineInReverseChronologicalOrder()
    {
        var state = new AppStateService();
        var now = DateTime.Now;

        // Both events are hook Decisions that use internal permission tool names. The second one
        // is two seconds newer, so GetRecentHookEvents with a limit of 2 returns it first.
        state.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-hook-replay",
            Type = AgentEventType.Decision,
            ToolName = "__permission_request__",
            Summary = "[Hook:a] first",
            Timestamp = now.AddSeconds(-2),
            Success = true,
        });
        state.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-hook-replay",
            Type = AgentEventType.Decision,
            ToolName = "__permission_denied__",
            Summary = "[Hook:b] second",
            Timestamp = now,
            Success = false,
        });

        var events = state.GetRecentHookEvents(2);

        events.Should().HaveCount(2);
        events[0].ToolName.Should().Be("__permission_denied__");
        events[1].ToolName.Should().Be("__permission_request__");
    }

    [Fact]
    public void ApplyAgentEvent_TracksPermissionLifecycleInTaskStore()
    {
        var state = new AppStateService();
        var request = new AgentEvent
        {
            RunId = "run-1",
            Type = AgentEventType.PermissionRequest,
            ToolName = "file_write",
            Summary = "권한 확인 필요",
        };

        // PermissionRequest opens a single active permission task with status waiting. The later
        // PermissionGranted, with the same run id and tool name, closes it as completed.
        state.ApplyAgentEvent(request);

        state.ActiveTasks.Should().ContainSingle();
        state.ActiveTasks[0].Kind.Should().Be("permission");
        state.ActiveTasks[0].Status.Should().Be("waiting");

        state.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-1",
            Type = AgentEventType.PermissionGranted,
            ToolName = "file_write",
            Summary = "승인됨",
        });

        state.ActiveTasks.Should().BeEmpty();
        state.RecentTasks.Should().ContainSingle();
        state.RecentTasks[0].Kind.Should().Be("permission");
        state.RecentTasks[0].Status.Should().Be("completed");
    }

    [Fact]
    public void ApplyAgentEvent_TracksAgentRunCompletion()
    {
        var state = new AppStateService();

        // Thinking opens the run and Complete, at a later iteration, ends it. AgentRun must end as
        // completed under run-42, and RecentTasks must hold a completed agent task.
        state.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-42",
            Type = AgentEventType.Thinking,
            Summary = "작업 준비",
            Iteration = 1,
        });

        state.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-42",
            Type = AgentEventType.Complete,
            Summary = "작업 완료",
            Iteration = 3,
        });

        state.AgentRun.RunId.Should().Be("run-42");
        state.AgentRun.Status.Should().Be("completed");
        state.RecentTasks.Should().Contain(t => t.Kind == "agent" && t.Status == "completed");
    }

    [Fact]
    public void ApplySubAgentStatus_TracksSubAgentLifecycle()
    {
        var state = new AppStateService();

        // One Started status creates two active tasks at once, one of kind subagent and one of
        // kind background. Completed for the same Id must then clear both.
        state.ApplySubAgentStatus(new SubAgentStatusEvent
        {
            Id = "research-1",
            Task = "scan project",
            Status = SubAgentRunStatus.Started,
            Summary = "started",
        });

        state.ActiveTasks.Should().HaveCount(2);
        state.ActiveTasks.Should().Contain(x => x.Kind == "subagent");
        state.ActiveTasks.Should().Contain(x => x.Kind == "background");

        state.ApplySubAgentStatus(new SubAgentStatusEvent
        {
            Id = "research-1",
            Task = "scan project",
            Status = SubAgentRunStatus.Completed,
            Summary = "done",
        });

        state.ActiveTasks.Should().BeEmpty();
        state.RecentTasks.Should().Contain(t => t.Kind == "subagent" && t.Status == "completed");
    }

    [Fact]
    public void GetTaskSummary_ReturnsPendingPermissionAndLatestFailure()
    {
        var state = new AppStateService();

        // The file_read call and result pair finishes, the permission request stays waiting, and
        // run-2 ends in an Error after Thinking. That leaves one active task, the pending
        // permission, and run-2 as the latest failed run.
        state.ApplyAgentEvent(new AgentEvent { RunId = "run-0", Type = AgentEventType.ToolCall, ToolName = "file_read", Summary = "읽는 중" });
        state.ApplyAgentEvent(new AgentEvent { RunId = "run-0", Type = AgentEventType.ToolResult, ToolName = "file_read", Summary = "완료", Success = true });

        state.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-1",
            Type = AgentEventType.PermissionRequest,
            ToolName = "file_write",
            Summary = "권한 확인 필요",
        });

        state.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-2",
            Type = AgentEventType.Thinking,
            Summary = "실패 전 준비",
            Iteration = 1,
        });

        state.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-2",
            Type = AgentEventType.Error,
            Summary = "실패",
            Iteration = 2,
        });

        var summary = state.GetTaskSummary();

        summary.ActiveCount.Should().Be(1);
        summary.PendingPermissionCount.Should().Be(1);
        summary.LatestRecentTask.Should().NotBeNull();
        summary.LatestFailedRun.Should().NotBeNull();
        summary.LatestFailedRun!.RunId.Should().Be("run-2");
    }

    [Fact]
    public void GetRecentAgentRuns_AndLatestFailedRun_ReturnExpectedItems()
    {
        var state = new AppStateService();

        // Runs finish in the order 1, 2, 3, and only run-2 fails. The two most recent are run-3
        // then run-2, and the latest failed run is run-2 even though run-3 finished after it.
        state.UpsertAgentRun("run-1", "running", "one", 1);
        state.CompleteAgentRun("run-1", "completed", "done-1", 1);
        state.UpsertAgentRun("run-2", "running", "two", 2);
        state.CompleteAgentRun("run-2", "failed", "done-2", 2);
        state.UpsertAgentRun("run-3", "running", "three", 3);
        state.CompleteAgentRun("run-3", "completed", "done-3", 3);

        var recent = state.GetRecentAgentRuns(2);
        var failed = state.GetLatestFailedRun();

        recent.Should().HaveCount(2);
        recent[0].RunId.Should().Be("run-3");
        recent[1].RunId.Should().Be("run-2");
        failed.Should().NotBeNull();
        failed!.RunId.Should().Be("run-2");
    }

    [Fact]
    public void GetDraftQueueSummary_ReadsAttachedChatSessionQueue()
    {
        var state = new AppStateService();
        var session = new ChatSessionStateService();
        state.AttachChatSession(session);

        // The second draft is started and completed, leaving the first as the only queued item.
        // The total counts both drafts, and NextItem points to the first draft, which is still
        // queued.
        var first = session.EnqueueDraft("Chat", "first", "next");
        var second = session.EnqueueDraft("Chat", "second", "now");
        session.MarkDraftRunning("Chat", second.Id);
        session.MarkDraftCompleted("Chat", second.Id);

        var summary = state.GetDraftQueueSummary("Chat");

        summary.TotalCount.Should().Be(2);
        summary.QueuedCount.Should().Be(1);
        summary.CompletedCount.Should().Be(1);
        summary.NextItem.Should().NotBeNull();
        summary.NextItem!.Id.Should().Be(first.Id);
    }

    [Fact]
    public void GetConversationRunSummary_ComputesConversationSidebarMeta()
    {
        var state = new AppStateService();
        var now = DateTime.Now;

        // Two completed records and one failed. LastAgentRunSummary comes from the newest record
        // by UpdatedAt, LastFailedAt from the newest failed record, and LastCompletedAt from the
        // newest completed record.
        var summary = state.GetConversationRunSummary(new[]
        {
            new ChatAgentRunRecord { RunId = "run-3", Status = "completed", Summary = "latest", UpdatedAt = now },
            new ChatAgentRunRecord { RunId = "run-2", Status = "failed", Summary = "failed", UpdatedAt = now.AddMinutes(-1) },
            new ChatAgentRunRecord { RunId = "run-1", Status = "completed", Summary = "older", UpdatedAt = now.AddMinutes(-2) },
        });

        summary.AgentRunCount.Should().Be(3);
        summary.FailedAgentRunCount.Should().Be(1);
        summary.LastAgentRunSummary.Should().Be("latest");
        summary.LastFailedAt.Should().Be(now.AddMinutes(-1));
        summary.LastCompletedAt.Should().Be(now);
    }

    [Fact]
    public void GetAgentRunById_AndLatestConversationRun_ReturnExpectedRun()
    {
        var state = new AppStateService();

        state.UpsertAgentRun("run-1", "running", "one", 1);
        state.CompleteAgentRun("run-1", "completed", "one-done", 1);
        state.UpsertAgentRun("run-2", "running", "two", 2);
        state.CompleteAgentRun("run-2", "failed", "two-failed", 2);

        // Looks up run-2 by exact id in the history built by the calls above.
        var run = state.GetAgentRunById("run-2");
        var now = DateTime.Now;
        // The newest record by UpdatedAt is expected here, which is run-2, one minute ahead of
        // run-1.
        var latest = state.GetLatestConversationRun(new[]
        {
            new ChatAgentRunRecord { RunId = "run-2", UpdatedAt = now.AddMinutes(1) },
            new ChatAgentRunRecord { RunId = "run-1", UpdatedAt = now },
        });

        run.Should().NotBeNull();
        run!.RunId.Should().Be("run-2");
        latest.Should().NotBeNull();
        latest!.RunId.Should().Be("run-2");
    }

    [Fact]
    public void GetLatestConversationRun_UsesTimestampWhenHistoryOrderIsUnsorted()
    {
        var state = new AppStateService();
        state.UpsertAgentRun("run-1", "running", "one", 1);
        state.CompleteAgentRun("run-1", "completed", "one-done", 1);
        state.UpsertAgentRun("run-2", "running", "two", 2);
        state.CompleteAgentRun("run-2", "failed", "two-failed", 2);

        var now = DateTime.Now;
        // The list is passed oldest first, so choosing by position would return run-1. The result
        // must still be run-2, because it has the later UpdatedAt.
        var latest = state.GetLatestConversationRun(new[]
        {
            new ChatAgentRunRecord { RunId = "run-1", UpdatedAt = now },
            new ChatAgentRunRecord { RunId = "run-2", UpdatedAt = now.AddMinutes(1) },
        });

        latest.Should().NotBeNull();
        latest!.RunId.Should().Be("run-2");
    }

    [Fact]
    public void GetConversationRunSummary_UsesLatestByTimestampWhenUnsorted()
    {
        var state = new AppStateService();
        var now = DateTime.Now;

        // The input order is oldest, newest, middle. The summary must choose run-2 as latest
        // because it is two minutes ahead. LastCompletedAt must come from run-3, one minute ahead,
        // not from run-1, which is listed first.
        var summary = state.GetConversationRunSummary(new[]
        {
            new ChatAgentRunRecord { RunId = "run-1", Status = "completed", Summary = "older shown first", UpdatedAt = now.AddMinutes(-5) },
            new ChatAgentRunRecord { RunId = "run-2", Status = "failed", Summary = "latest failed", UpdatedAt = now.AddMinutes(2) },
            new ChatAgentRunRecord { RunId = "run-3", Status = "completed", Summary = "latest completed", UpdatedAt = now.AddMinutes(1) },
        });

        summary.AgentRunCount.Should().Be(3);
        summary.FailedAgentRunCount.Should().Be(1);
        summary.LastAgentRunSummary.Should().Be("latest failed");
        summary.LastFailedAt.Should().Be(now.AddMinutes(2));
        summary.LastCompletedAt.Should().Be(now.AddMinutes(1));
    }

    [Fact]
    public void GetRunDetailSummary_ReturnsRecentEventsAndDistinctFiles()
    {
        var state = new AppStateService();
        var now = DateTime.Now;

        // Only run-1 events count, so the run-2 event and its c.cs path are ignored. Events are
        // sorted newest first and cut to maxEvents 2, giving Complete and then ToolResult.
        // Distinct file paths, newest first, are b.cs and then a.cs, which stays below maxFiles 3.
        var summary = state.GetRunDetailSummary(new[]
        {
            new ChatExecutionEvent { RunId = "run-1", Type = "ToolCall", Timestamp = now.AddMinutes(-3), FilePath = @"E:\a.cs" },
            new ChatExecutionEvent { RunId = "run-1", Type = "ToolResult", Timestamp = now.AddMinutes(-2), FilePath = @"E:\a.cs" },
            new ChatExecutionEvent { RunId = "run-1", Type = "Complete", Timestamp = now.AddMinutes(-1), FilePath = @"E:\b.cs" },
            new ChatExecutionEvent { RunId = "run-2", Type = "ToolCall", Timestamp = now, FilePath = @"E:\c.cs" },
        }, "run-1", maxEvents: 2, maxFiles: 3);

        summary.RunId.Should().Be("run-1");
        summary.Events.Should().HaveCount(2);
        summary.Events[0].Type.Should().Be("Complete");
        summary.Events[1].Type.Should().Be("ToolResult");
        summary.FilePaths.Should().Equal(@"E:\b.cs", @"E:\a.cs");
    }

    [Fact]
    public void GetRunDetailSummary_FilePathsFollowLatestEventOrderEvenWhenHistoryIsUnsorted()
    {
        var state = new AppStateService();
        var now = DateTime.Now;

        // Timestamps in list order are -10, -1, -5 and -2 minutes. Sorted newest first, the paths
        // read latest, latest, mid, old. Dropping the repeat keeps the first occurrence, giving
        // latest, mid, old.
        var summary = state.GetRunDetailSummary(new[]
        {
            new ChatExecutionEvent { RunId = "run-x", Type = "ToolResult", Timestamp = now.AddMinutes(-10), FilePath = @"E:\old.cs" },
            new ChatExecutionEvent { RunId = "run-x", Type = "ToolResult", Timestamp = now.AddMinutes(-1), FilePath = @"E:\latest.cs" },
            new ChatExecutionEvent { RunId = "run-x", Type = "ToolResult", Timestamp = now.AddMinutes(-5), FilePath = @"E:\mid.cs" },
            new ChatExecutionEvent { RunId = "run-x", Type = "ToolResult", Timestamp = now.AddMinutes(-2), FilePath = @"E:\latest.cs" },
        }, "run-x", maxEvents: 4, maxFiles: 3);

        summary.FilePaths.Should().Equal(@"E:\latest.cs", @"E:\mid.cs", @"E:\old.cs");
    }

    [Fact]
    public void GetRunDisplay_AndFormatExecutionEventLine_ReturnFormattedText()
    {
        var state = new AppStateService();
        // The expected header shows only run-1234, the first eight characters of the run id,
        // followed by the label for the completed status. The meta line shows the iteration and
        // the time of day to the second.
        var agentRun = new AppStateService.AgentRunState
        {
            RunId = "run-123456789",
            Status = "completed",
            Summary = "요약",
            LastIteration = 4,
            UpdatedAt = new DateTime(2026, 4, 2, 9, 30, 0),
        };
        // The line joins three parts with a middle dot: the time of day to the second, the tool
        // name with a result label because the type is ToolResult, and the summary.
        var execEvent = new ChatExecutionEvent
        {
            RunId = "run-1",
            Type = "ToolResult",
            ToolName = "file_read",
            Summary = "읽기 완료",
            Timestamp = new DateTime(2026, 4, 2, 9, 31, 0),
        };

        var display = state.GetRunDisplay(agentRun);
        var line = state.FormatExecutionEventLine(execEvent);

        display.HeaderText.Should().Be("run run-1234 · 완료");
        display.MetaText.Should().Be("iteration 4 · 09:30:00");
        display.SummaryText.Should().Be("요약");
        line.Should().Be("09:31:00 · file_read 결과 · 읽기 완료");
    }

    [Fact]
    public void FormatExecutionEventLine_UsesDecisionLabel()
    {
        var state = new AppStateService();
        // For a Decision, the middle label is taken from the start of the summary. Here that label
        // is the whole summary, so the same words appear twice in the line.
        var execEvent = new ChatExecutionEvent
        {
            RunId = "run-1",
            Type = "Decision",
            Summary = "계획 승인",
            Timestamp = new DateTime(2026, 4, 2, 9, 32, 0),
        };

        var line = state.FormatExecutionEventLine(execEvent);

        line.Should().Be("09:32:00 · 계획 승인 · 계획 승인");
    }

    [Fact]
    public void GetRunPlanHistory_ReturnsOriginalRevisedAndFinalApprovedSnapshots()
    {
        var state = new AppStateService();
        var now = new DateTime(2026, 4, 3, 10, 0, 0);
        // Run-1 has a first plan, a change request, a revised plan and an approval that carries
        // steps, while the run-2 plan must be ignored. The first Planning event becomes the
        // original, the later Planning event becomes the revision, and the approval Decision gives
        // the final snapshot.
        var items = new List<ChatExecutionEvent>
        {
            new()
            {
                RunId = "run-1",
                Type = "Planning",
                Summary = "작업 계획: 2단계",
                Steps = new List<string> { "요구사항 분석", "초안 작성" },
                Timestamp = now.AddSeconds(1),
            },
            new()
            {
                RunId = "run-1",
                Type = "Decision",
                Summary = "계획 수정 요청",
                Timestamp = now.AddSeconds(2),
            },
            new()
            {
                RunId = "run-1",
                Type = "Planning",
                Summary = "수정된 계획: 3단계",
                Steps = new List<string> { "요구사항 분석", "초안 작성", "검증" },
                Timestamp = now.AddSeconds(3),
            },
            new()
            {
                RunId = "run-1",
                Type = "Decision",
                Summary = "계획 승인(편집 반영) · 3단계",
                Steps = new List<string> { "요구사항 분석", "초안 작성", "검증" },
                Timestamp = now.AddSeconds(4),
            },
            new()
            {
                RunId = "run-2",
                Type = "Planning",
                Summary = "다른 실행",
                Steps = new List<string> { "무시" },
                Timestamp = now.AddSeconds(5),
            },
        };

        var history = state.GetRunPlanHistory(items, "run-1");

        history.OriginalSummary.Should().Be("작업 계획: 2단계");
        history.OriginalSteps.Should().Equal("요구사항 분석", "초안 작성");
        history.RevisedSummary.Should().Be("수정된 계획: 3단계");
        history.RevisedSteps.Should().Equal("요구사항 분석", "초안 작성", "검증");
        history.FinalApprovedSummary.Should().Be("계획 승인(편집 반영) · 3단계");
        history.FinalApprovedSteps.Should().Equal("요구사항 분석", "초안 작성", "검증");
        history.HasAny.Should().BeTrue();
    }

    [Fact]
    public void FormatExecutionEventLine_UsesDecisionRejectedLabel()
    {
        var state = new AppStateService();
        // A rejection summary yields a label copied from the text before its first middle dot. The
        // expected line therefore repeats that prefix before the whole summary.
        var execEvent = new ChatExecutionEvent
        {
            RunId = "run-1",
            Type = "Decision",
            Summary = "계획 반려 · 수정 요청",
            Timestamp = new DateTime(2026, 4, 2, 9, 33, 0),
        };

        var line = state.FormatExecutionEventLine(execEvent);

        line.Should().Be("09:33:00 · 계획 반려 · 계획 반려 · 수정 요청");
    }
}
