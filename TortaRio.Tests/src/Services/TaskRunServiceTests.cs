/*
 * Exercises TaskRunService only through its public calls, checking the ActiveTasks and RecentTasks
 * lists and the summary it reports. Every test builds its own service, so no state carries over
 * between tests. Tasks are opened and closed in three ways: directly with StartOrUpdate and
 * Complete, through live AgentEvent and SubAgentStatusEvent feeds, or by replaying saved
 * ChatExecutionEvent records. Closing a task moves it from the active list to the recent list.
 * Kinds and statuses are compared as plain strings, so renaming a value such as "permission" or
 * "waiting" in the service breaks these assertions.
 */
using System;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Services;

public class TaskRunServiceTests
{
    /// <summary>
    /// Calling StartOrUpdate twice with the same id must change the existing task in place, not add
    /// a second one.
    /// </summary>
    [Fact]
    public void StartOrUpdate_UsesUnderlyingStore()
    {
        var service = new TaskRunService();

        service.StartOrUpdate("agent:1", "agent", "main", "thinking", "running");
        // Reuses id "agent:1" and adds the optional file path, so the later summary and path
        // replace the earlier values.
        service.StartOrUpdate("agent:1", "agent", "main", "done", "running", "E:\\a.txt");

        // A single active entry shows that the id is the key; two entries here would mean updates
        // append instead of merge.
        service.ActiveTasks.Should().ContainSingle();
        service.ActiveTasks[0].Summary.Should().Be("done");
        service.ActiveTasks[0].FilePath.Should().Be("E:\\a.txt");
    }

    [Fact]
    public void CompleteAndRestoreRecent_ExposeStoreState()
    {
        var service = new TaskRunService();
        service.StartOrUpdate("tool:1", "tool", "file_read", "reading", "running");
        // Complete takes the task's id and a final status, and it moves the task out of the active
        // list.
        service.Complete("tool:1", "done", "completed");

        service.ActiveTasks.Should().BeEmpty();
        service.RecentTasks.Should().ContainSingle();

        // After RestoreRecent, the earlier "tool:1" entry is gone and only the restored item
        // remains. So the restored list replaces the recent history rather than being merged into
        // it.
        service.RestoreRecent(new[]
        {
            new TaskRunStore.TaskRun
            {
                Id = "agent:2",
                Kind = "agent",
                Title = "main",
                Summary = "restored",
                Status = "completed",
                UpdatedAt = DateTime.Now
            }
        });

        service.RecentTasks.Should().ContainSingle();
        service.RecentTasks[0].Id.Should().Be("agent:2");
    }

    [Fact]
    public void Changed_FiresWhenUnderlyingStoreChanges()
    {
        var service = new TaskRunService();
        var count = 0;
        // Counts every Changed notification raised by the two calls below.
        service.Changed += () => count++;

        service.StartOrUpdate("tool:1", "tool", "grep", "searching", "running");
        service.Complete("tool:1", "done", "completed");

        // Each call must raise at least one notification. The lower bound allows the service to
        // raise extra notifications without failing the test.
        count.Should().BeGreaterThanOrEqualTo(2);
    }

    [Fact]
    public void ApplyAgentEvent_TracksPermissionAndToolLifecycle()
    {
        var service = new TaskRunService();

        // A PermissionRequest event on its own opens an active task of kind "permission".
        service.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-1",
            Type = AgentEventType.PermissionRequest,
            ToolName = "file_write",
            Summary = "ask"
        });

        service.ActiveTasks.Should().ContainSingle(t => t.Kind == "permission");

        service.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-1",
            Type = AgentEventType.ToolCall,
            ToolName = "file_read",
            Summary = "reading"
        });

        // The ToolResult is matched to the ToolCall above by run id and tool name. Success true
        // turns that tool task into a recent task with status "completed".
        service.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-1",
            Type = AgentEventType.ToolResult,
            ToolName = "file_read",
            Summary = "done",
            Success = true
        });

        // The predicate form of ContainSingle requires exactly one completed tool task, so the
        // call and the result must not produce two recent entries.
        service.RecentTasks.Should().ContainSingle(t => t.Kind == "tool" && t.Status == "completed");
    }

    [Fact]
    public void ApplySubAgentStatus_TracksSubAgentLifecycle()
    {
        var service = new TaskRunService();

        // Running followed by Completed for the same Id is one sub-agent lifecycle.
        service.ApplySubAgentStatus(new SubAgentStatusEvent
        {
            Id = "worker-1",
            Task = "scan",
            Status = SubAgentRunStatus.Running,
            Summary = "started"
        });

        service.ApplySubAgentStatus(new SubAgentStatusEvent
        {
            Id = "worker-1",
            Task = "scan",
            Status = SubAgentRunStatus.Completed,
            Summary = "completed"
        });

        service.ActiveTasks.Should().BeEmpty();
        service.RecentTasks.Should().ContainSingle(t => t.Kind == "subagent" && t.Status == "completed");
        // Completing a sub-agent is expected to leave a second recent entry of kind "background"
        // next to the "subagent" one.
        service.RecentTasks.Should().Contain(t => t.Kind == "background" && t.Status == "completed");
    }

    [Fact]
    public void ExplicitLifecycleApis_TrackPermissionHookAndBackgroundTasks()
    {
        var service = new TaskRunService();

        // The permission request is started and completed by run id and tool name, so both calls
        // must pass the same pair.
        service.StartPermissionRequest("run-2", "file_write", "ask");
        service.CompletePermissionRequest("run-2", "file_write", "granted");

        // A hook result has no start call; it goes straight into the recent list as completed.
        service.RecordHookResult("run-2", "file_write", "pre hook ok");

        // Background runs are opened and closed with the same id ("worker-2") and title.
        service.StartBackgroundRun("worker-2", "worker-2", "running");
        service.CompleteBackgroundRun("worker-2", "worker-2", "done");

        service.ActiveTasks.Should().BeEmpty();
        service.RecentTasks.Should().Contain(t => t.Kind == "permission" && t.Status == "completed");
        service.RecentTasks.Should().Contain(t => t.Kind == "hook" && t.Status == "completed");
        service.RecentTasks.Should().Contain(t => t.Kind == "background" && t.Status == "completed");
    }

    [Fact]
    public void QueueLifecycleApis_TrackQueueTasks()
    {
        var service = new TaskRunService();

        // Queue runs are keyed by a queue name plus an item id; here the queue is "Chat" and the
        // item is "draft-1".
        service.StartQueueRun("Chat", "draft-1", "first draft");
        // The fourth argument sets the final status, so the recent task ends as "blocked" rather
        // than "completed".
        service.CompleteQueueRun("Chat", "draft-1", "retry wait", "blocked");

        service.ActiveTasks.Should().BeEmpty();
        service.RecentTasks.Should().ContainSingle(t => t.Kind == "queue" && t.Status == "blocked");
    }

    [Fact]
    public void RestoreRecentFromExecutionEvents_BuildsRecentTaskHistory()
    {
        var service = new TaskRunService();
        var now = DateTime.Now;

        // Three terminal events a minute apart, given oldest first. Each one produces one recent
        // task and no active task.
        service.RestoreRecentFromExecutionEvents(new[]
        {
            new ChatExecutionEvent
            {
                Timestamp = now.AddMinutes(-3),
                RunId = "run-1",
                Type = "ToolResult",
                ToolName = "file_read",
                Summary = "read",
                Success = true
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddMinutes(-2),
                RunId = "run-1",
                Type = "PermissionDenied",
                ToolName = "file_write",
                Summary = "deny",
                Success = false
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddMinutes(-1),
                RunId = "run-1",
                Type = "Complete",
                Summary = "done",
                Success = true
            }
        });

        service.ActiveTasks.Should().BeEmpty();
        service.RecentTasks.Should().HaveCount(3);
        // Recent tasks are listed newest first. Complete at -1 minute becomes "agent" at index 0,
        // PermissionDenied at -2 becomes "permission" at index 1, and ToolResult at -3 becomes
        // "tool" at index 2.
        service.RecentTasks[0].Kind.Should().Be("agent");
        service.RecentTasks[1].Kind.Should().Be("permission");
        service.RecentTasks[2].Kind.Should().Be("tool");
    }

    /// <summary>
    /// Tests tagged with the "Suite" value "ReplayStability" can be picked out with an xUnit trait
    /// filter.
    /// </summary>
    [Fact]
    [Trait("Suite", "ReplayStability")]
    public void RestoreRecentFromExecutionEvents_PrefersTerminalEventsWhenTimestampsEqual()
    {
        var service = new TaskRunService();
        var now = DateTime.Now;

        // All four events share one timestamp, so the time alone cannot decide which event of each
        // pair comes last.
        service.RestoreRecentFromExecutionEvents(new[]
        {
            new ChatExecutionEvent
            {
                Timestamp = now,
                RunId = "run-1",
                Type = "ToolCall",
                ToolName = "file_read",
                Summary = "call",
                Success = true,
                Iteration = 1
            },
            new ChatExecutionEvent
            {
                Timestamp = now,
                RunId = "run-1",
                Type = "ToolResult",
                ToolName = "file_read",
                Summary = "done",
                Success = false,
                Iteration = 2
            },
            new ChatExecutionEvent
            {
                Timestamp = now,
                RunId = "run-1",
                Type = "PermissionRequest",
                ToolName = "file_write",
                Summary = "ask",
                Success = true,
                Iteration = 1
            },
            new ChatExecutionEvent
            {
                Timestamp = now,
                RunId = "run-1",
                Type = "PermissionDenied",
                ToolName = "file_write",
                Summary = "deny",
                Success = false,
                Iteration = 2
            }
        });

        // Four events fold into two tasks. The call and result for file_read merge into one tool
        // task, and the request and denial for file_write merge into one permission task.
        service.RecentTasks.Should().HaveCount(2);
        // The tool task carries the ToolResult's summary "done", and its Success false becomes
        // status "failed". The terminal event must win over the ToolCall even though the
        // timestamps tie.
        service.RecentTasks.Should().Contain(t => t.Kind == "tool" && t.Status == "failed" && t.Summary == "done");
        service.RecentTasks.Should().Contain(t => t.Kind == "permission" && t.Status == "failed" && t.Summary == "deny");
    }

    [Fact]
    [Trait("Suite", "ReplayStability")]
    public void RestoreRecentFromExecutionEvents_RebuildsActiveTasksFromNonTerminalEvents()
    {
        var service = new TaskRunService();
        var now = DateTime.Now;

        // No event here is terminal, so each one must leave an active task open instead of a
        // recent one.
        service.RestoreRecentFromExecutionEvents(new[]
        {
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-3),
                RunId = "run-2",
                Type = "Thinking",
                Summary = "thinking",
                Iteration = 1
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-2),
                RunId = "run-2",
                Type = "ToolCall",
                ToolName = "file_read",
                Summary = "call",
                Iteration = 2
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-1),
                RunId = "run-2",
                Type = "PermissionRequest",
                ToolName = "file_write",
                Summary = "ask",
                Iteration = 3
            }
        });

        // Three active tasks come from the three events: Thinking gives the agent task, ToolCall
        // gives the tool task and PermissionRequest gives the permission task.
        service.ActiveTasks.Should().HaveCount(3);
        service.ActiveTasks.Should().Contain(t => t.Kind == "agent" && t.Status == "running");
        service.ActiveTasks.Should().Contain(t => t.Kind == "tool" && t.Status == "running");
        // A pending permission is "waiting", unlike the agent and tool tasks, which are "running".
        service.ActiveTasks.Should().Contain(t => t.Kind == "permission" && t.Status == "waiting");
    }

    [Fact]
    [Trait("Suite", "ReplayStability")]
    public void RestoreRecentFromExecutionEvents_RebuildsSkillCallAsActiveTask()
    {
        var service = new TaskRunService();
        var now = DateTime.Now;

        // A SkillCall followed by an unrelated Thinking event; the Thinking event must not close
        // the skill task.
        service.RestoreRecentFromExecutionEvents(new[]
        {
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-2),
                RunId = "run-s1",
                Type = "SkillCall",
                ToolName = "review_skill",
                Summary = "skill running",
                Iteration = 1
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-1),
                RunId = "run-s1",
                Type = "Thinking",
                Summary = "thinking",
                Iteration = 2
            }
        });

        // The skill task's Title comes from the event's ToolName ("review_skill").
        service.ActiveTasks.Should().Contain(t => t.Kind == "skill" && t.Title == "review_skill" && t.Status == "running");
    }

    [Fact]
    public void RestoreRecentFromExecutionEvents_RemovesActiveTaskWhenTerminalEventAppears()
    {
        var service = new TaskRunService();
        var now = DateTime.Now;

        // A call followed by its successful result for the same run and tool.
        service.RestoreRecentFromExecutionEvents(new[]
        {
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-2),
                RunId = "run-3",
                Type = "ToolCall",
                ToolName = "file_read",
                Summary = "call",
                Iteration = 1
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-1),
                RunId = "run-3",
                Type = "ToolResult",
                ToolName = "file_read",
                Summary = "done",
                Success = true,
                Iteration = 2
            }
        });

        // Once the result is replayed, the active tool entry for file_read has to be gone, not
        // just duplicated into the recent list.
        service.ActiveTasks.Should().NotContain(t => t.Kind == "tool" && t.Title == "file_read");
        service.RecentTasks.Should().Contain(t => t.Kind == "tool" && t.Status == "completed");
    }

    [Fact]
    [Trait("Suite", "ReplayStability")]
    public void RestoreRecentFromExecutionEvents_CompleteClearsDanglingRunScopedActiveTasks()
    {
        var service = new TaskRunService();
        var now = DateTime.Now;

        // Neither the file_edit call nor the permission request is ever closed on its own; only
        // the run-level Complete follows them.
        service.RestoreRecentFromExecutionEvents(new[]
        {
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-3),
                RunId = "run-4",
                Type = "ToolCall",
                ToolName = "file_edit",
                Summary = "call",
                Iteration = 1
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-2),
                RunId = "run-4",
                Type = "PermissionRequest",
                ToolName = "file_edit",
                Summary = "ask",
                Iteration = 2
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-1),
                RunId = "run-4",
                Type = "Complete",
                Summary = "done",
                Iteration = 3,
                Success = true
            }
        });

        // Complete must close every task still open under "run-4", including the tool call and the
        // permission request, leaving nothing active.
        service.ActiveTasks.Should().BeEmpty();
        service.RecentTasks.Should().Contain(t => t.Kind == "agent" && t.Status == "completed");
    }

    [Fact]
    [Trait("Suite", "ReplayStability")]
    public void RestoreRecentFromExecutionEvents_CompleteClearsParallelToolCallsForSameRun()
    {
        var service = new TaskRunService();
        var now = DateTime.Now;

        // Two tool calls run in the same iteration, but only file_read gets a result, so grep is
        // still open when Complete arrives.
        service.RestoreRecentFromExecutionEvents(new[]
        {
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-4),
                RunId = "run-parallel",
                Type = "ToolCall",
                ToolName = "file_read",
                Summary = "read",
                Iteration = 1
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-3),
                RunId = "run-parallel",
                Type = "ToolCall",
                ToolName = "grep",
                Summary = "grep",
                Iteration = 1
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-2),
                RunId = "run-parallel",
                Type = "ToolResult",
                ToolName = "file_read",
                Summary = "done",
                Success = true,
                Iteration = 2
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-1),
                RunId = "run-parallel",
                Type = "Complete",
                Summary = "complete",
                Success = true,
                Iteration = 3
            }
        });

        // Complete also clears the grep call that never received its own result.
        service.ActiveTasks.Should().BeEmpty();
        service.RecentTasks.Should().Contain(t => t.Kind == "agent" && t.Status == "completed");
    }

    [Fact]
    public void RestoreRecentFromExecutionEvents_RunLevelErrorClearsDanglingRunScopedActiveTasks()
    {
        var service = new TaskRunService();
        var now = DateTime.Now;

        // Same shape as the Complete case, but the run ends with an Error event whose Success is
        // false.
        service.RestoreRecentFromExecutionEvents(new[]
        {
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-3),
                RunId = "run-5",
                Type = "ToolCall",
                ToolName = "file_write",
                Summary = "call",
                Iteration = 1
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-2),
                RunId = "run-5",
                Type = "PermissionRequest",
                ToolName = "file_write",
                Summary = "ask",
                Iteration = 2
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-1),
                RunId = "run-5",
                Type = "Error",
                Summary = "fatal",
                Iteration = 3,
                Success = false
            }
        });

        service.ActiveTasks.Should().BeEmpty();
        // The Error event marks the agent task "failed" and still clears the open tool and
        // permission tasks for the run.
        service.RecentTasks.Should().Contain(t => t.Kind == "agent" && t.Status == "failed");
    }

    [Fact]
    public void GetSummary_ReturnsActiveAndPendingPermissionCounts()
    {
        var service = new TaskRunService();
        // Opens one agent task and one waiting permission, then completes the agent, leaving only
        // the permission active.
        service.StartOrUpdate("agent:1", "agent", "main", "thinking", "running");
        // The id follows the kind:run:tool pattern; the "waiting" status is what makes this task
        // count as a pending permission.
        service.StartOrUpdate("permission:1:file_write", "permission", "file_write permission", "ask", "waiting");
        service.Complete("agent:1", "done", "completed");

        var summary = service.GetSummary();

        // ActiveCount is 1 because only the permission task remains open after the agent is
        // completed.
        summary.ActiveCount.Should().Be(1);
        summary.PendingPermissionCount.Should().Be(1);
        summary.LatestRecentTask.Should().NotBeNull();
        // The latest recent task is the agent that was just completed, since it is the only recent
        // entry.
        summary.LatestRecentTask!.Id.Should().Be("agent:1");
    }

    [Fact]
    [Trait("Suite", "ReplayStability")]
    public void RestoreRecentFromExecutionEvents_ResumedKeepsAgentTaskActive()
    {
        var service = new TaskRunService();
        var now = DateTime.Now;

        // Thinking, then Paused, then Resumed for one run; the last state decides whether the
        // agent task is active.
        service.RestoreRecentFromExecutionEvents(new[]
        {
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-3),
                RunId = "run-r1",
                Type = "Thinking",
                Summary = "thinking",
                Iteration = 1
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-2),
                RunId = "run-r1",
                Type = "Paused",
                Summary = "paused",
                Iteration = 2
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-1),
                RunId = "run-r1",
                Type = "Resumed",
                Summary = "resumed",
                Iteration = 3
            }
        });

        // After Resumed, the agent task must be active again with status "running", so Paused
        // alone does not finish the run.
        service.ActiveTasks.Should().Contain(t => t.Kind == "agent" && t.Status == "running");
    }

    [Fact]
    [Trait("Suite", "ReplayStability")]
    public void RestoreRecentFromExecutionEvents_StopRequestedClearsDanglingRunScopedTasks()
    {
        var service = new TaskRunService();
        var now = DateTime.Now;

        // StopRequested acts as a run-level end, like Complete and Error.
        service.RestoreRecentFromExecutionEvents(new[]
        {
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-3),
                RunId = "run-stop",
                Type = "ToolCall",
                ToolName = "file_edit",
                Summary = "call",
                Iteration = 1
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-2),
                RunId = "run-stop",
                Type = "PermissionRequest",
                ToolName = "file_edit",
                Summary = "ask",
                Iteration = 2
            },
            new ChatExecutionEvent
            {
                Timestamp = now.AddSeconds(-1),
                RunId = "run-stop",
                Type = "StopRequested",
                Summary = "stop",
                Iteration = 3
            }
        });

        service.ActiveTasks.Should().BeEmpty();
        // Only the agent task's presence in the recent list is checked; its final status is left
        // open.
        service.RecentTasks.Should().Contain(t => t.Kind == "agent");
    }

    [Fact]
    public void ApplyAgentEvent_StopRequestedCompletesRunAndClearsPending()
    {
        var service = new TaskRunService();

        // The live counterpart of the replayed stop test: a pending permission, then a
        // StopRequested event for the same run.
        service.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-stop-live",
            Type = AgentEventType.PermissionRequest,
            ToolName = "file_write",
            Summary = "ask"
        });

        service.ApplyAgentEvent(new AgentEvent
        {
            RunId = "run-stop-live",
            Type = AgentEventType.StopRequested,
            Summary = "stop"
        });

        // StopRequested must end the run and drop the waiting permission, so no active task
        // remains.
        service.ActiveTasks.Should().BeEmpty();
        service.RecentTasks.Should().Contain(t => t.Kind == "agent");
    }

    [Fact]
    public void ApplyAgentEvent_StopRequestedMarksAgentCancelled()
    {
        var service = new TaskRunService();

        service.ApplyAgentEvent(new AgentEvent { RunId = "run-1", Type = AgentEventType.Thinking, Summary = "thinking" });
        service.ApplyAgentEvent(new AgentEvent { RunId = "run-1", Type = AgentEventType.StopRequested, Summary = "stop" });

        // Replay of the same history gives cancelled, so the live path must too.
        service.RecentTasks.Should().ContainSingle(t => t.Kind == "agent").Which.Status.Should().Be("cancelled");
    }

    [Fact]
    public void ApplyAgentEvent_RunLevelErrorClosesRunningTools()
    {
        var service = new TaskRunService();

        service.ApplyAgentEvent(new AgentEvent { RunId = "run-1", Type = AgentEventType.ToolCall, ToolName = "grep", Summary = "searching" });
        service.ApplyAgentEvent(new AgentEvent { RunId = "run-1", Type = AgentEventType.Error, Summary = "boom" });

        service.ActiveTasks.Should().BeEmpty();
        service.RecentTasks.Should().Contain(t => t.Kind == "tool" && t.Status == "failed");
    }

    [Fact]
    public void ApplyAgentEvent_CompleteEndsAgentRestoredFromHistory()
    {
        var service = new TaskRunService();
        service.RestoreRecentFromExecutionEvents(new[]
        {
            new ChatExecutionEvent { Timestamp = DateTime.Now.AddSeconds(-1), RunId = "run-1", Type = "Thinking", Summary = "thinking", Iteration = 1 }
        });

        // The run goes on live after the restore, and its Complete must end the restored entry.
        service.ApplyAgentEvent(new AgentEvent { RunId = "run-1", Type = AgentEventType.Complete, Summary = "done" });

        service.ActiveTasks.Should().BeEmpty();
    }
}
