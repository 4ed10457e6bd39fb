/*
 * Exercises the per-tab chat session state service through its public calls and checks the
 * conversation each call leaves behind. Most tests build a fresh service, feed it events, runs,
 * drafts or messages for a named tab, and then read CurrentConversation or the remembered
 * conversation id for that tab. Save and load tests pair the service with a storage service and a
 * settings service, because saving writes the conversation and remembers its id, and a later load
 * reads that id back. The restart test creates a second service that shares only storage and
 * settings, which checks that nothing else carries state between instances.
 */
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using FluentAssertions;
using Xunit;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRio.Tests.Services;

public class ChatSessionStateServiceTests
{
    [Fact]
    public void AppendExecutionEvent_CreatesConversationAndTrimsToLatest400()
    {
        // No conversation exists yet, so the first append must create one for the Code tab.
        var sut = new ChatSessionStateService();

        // 405 events against a cap of 400: the five oldest (run-0 to run-4) should be dropped,
        // leaving run-5 first and run-404 last.
        for (var i = 0; i < 405; i++)
        {
            sut.AppendExecutionEvent("Code", new AgentEvent
            {
                RunId = $"run-{i}",
                Type = AgentEventType.ToolResult,
                ToolName = "file_read",
                Summary = $"event-{i}",
                Timestamp = DateTime.Now.AddSeconds(i),
                Success = true
            });
        }

        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.Tab.Should().Be("Code");
        sut.CurrentConversation.ExecutionEvents.Should().HaveCount(400);
        // The list keeps oldest-first order after trimming, so index 0 is the oldest event that
        // survived.
        sut.CurrentConversation.ExecutionEvents[0].RunId.Should().Be("run-5");
        sut.CurrentConversation.ExecutionEvents[^1].RunId.Should().Be("run-404");
    }

    [Fact]
    public void AppendExecutionEvent_MergesNearDuplicateEvents()
    {
        var sut = new ChatSessionStateService();
        var ts = DateTime.Now;

        // This event and the next share RunId, type, tool name and summary and are one second
        // apart, which the service treats as one event.
        sut.AppendExecutionEvent("Code", new AgentEvent
        {
            RunId = "run-dup",
            Type = AgentEventType.ToolResult,
            ToolName = "file_read",
            Summary = "same summary",
            Timestamp = ts,
            Success = true,
            StepCurrent = 1,
            StepTotal = 3,
            InputTokens = 12,
            OutputTokens = 8,
            ElapsedMs = 20
        });

        // The second event carries new step, token and elapsed values; after the merge those
        // values replace the first ones.
        sut.AppendExecutionEvent("Code", new AgentEvent
        {
            RunId = "run-dup",
            Type = AgentEventType.ToolResult,
            ToolName = "file_read",
            Summary = "same summary",
            Timestamp = ts.AddSeconds(1),
            Success = true,
            StepCurrent = 2,
            StepTotal = 3,
            InputTokens = 18,
            OutputTokens = 11,
            ElapsedMs = 40
        });

        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.ExecutionEvents.Should().HaveCount(1);
        sut.CurrentConversation.ExecutionEvents[0].StepCurrent.Should().Be(2);
        sut.CurrentConversation.ExecutionEvents[0].ElapsedMs.Should().Be(40);
        // InputTokens is 18, not 12 + 18 = 30, so the merge overwrites fields and does not sum
        // them.
        sut.CurrentConversation.ExecutionEvents[0].InputTokens.Should().Be(18);
    }

    [Fact]
    public void AppendAgentRun_KeepsLatestTwelveRuns()
    {
        var sut = new ChatSessionStateService();

        // Fifteen runs against a cap of twelve, so run-0, run-1 and run-2 should be dropped.
        for (var i = 0; i < 15; i++)
        {
            sut.AppendAgentRun("Cowork", new AgentEvent
            {
                RunId = $"run-{i}",
                Type = AgentEventType.Completed,
                Summary = $"summary-{i}",
                Timestamp = DateTime.Now.AddMinutes(-i),
                Iteration = i
            }, "completed", $"done-{i}");
        }

        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.AgentRunHistory.Should().HaveCount(12);
        // run-14 comes first despite its oldest timestamp, which shows that in-session history
        // puts the most recently appended run first.
        sut.CurrentConversation.AgentRunHistory[0].RunId.Should().Be("run-14");
        sut.CurrentConversation.AgentRunHistory[^1].RunId.Should().Be("run-3");
    }

    [Fact]
    public void AppendAgentRun_UpsertsByRunIdKeepingLatestState()
    {
        var sut = new ChatSessionStateService();
        var ts = DateTime.Now;

        // The same RunId is appended twice, first as running at iteration 1 and then as completed
        // at iteration 2.
        sut.AppendAgentRun("Code", new AgentEvent
        {
            RunId = "run-dup",
            Type = AgentEventType.Running,
            Summary = "running",
            Timestamp = ts,
            Iteration = 1
        }, "running", "running");

        sut.AppendAgentRun("Code", new AgentEvent
        {
            RunId = "run-dup",
            Type = AgentEventType.Completed,
            Summary = "completed",
            Timestamp = ts.AddSeconds(5),
            Iteration = 2
        }, "completed", "completed");

        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.AgentRunHistory.Should().HaveCount(1);
        sut.CurrentConversation.AgentRunHistory[0].RunId.Should().Be("run-dup");
        // One record remains, holding the later status, and LastIteration takes the event's
        // Iteration value of 2.
        sut.CurrentConversation.AgentRunHistory[0].Status.Should().Be("completed");
        sut.CurrentConversation.AgentRunHistory[0].LastIteration.Should().Be(2);
    }

    [Fact]
    public void AppendExecutionEvent_KeepsIteration()
    {
        var sut = new ChatSessionStateService();

        sut.AppendExecutionEvent("Code", new AgentEvent
        {
            RunId = "run-it",
            Type = AgentEventType.ToolResult,
            ToolName = "file_read",
            Summary = "read",
            Timestamp = DateTime.Now,
            Iteration = 3
        });

        sut.CurrentConversation!.ExecutionEvents[0].Iteration.Should().Be(3);
    }

    [Fact]
    public void AppendAgentRun_UpsertKeepsOriginalStartedAt()
    {
        var sut = new ChatSessionStateService();
        var ts = DateTime.Now;

        sut.AppendAgentRun("Code", new AgentEvent { RunId = "run-start", Type = AgentEventType.Running, Timestamp = ts, Iteration = 1 }, "running", "running");
        sut.AppendAgentRun("Code", new AgentEvent { RunId = "run-start", Type = AgentEventType.Completed, Timestamp = ts.AddSeconds(5), Iteration = 2 }, "completed", "completed");

        // The later event updates the record, but the run still started at the first event.
        sut.CurrentConversation!.AgentRunHistory[0].StartedAt.Should().Be(ts);
    }

    [Fact]
    public void EnqueueDraft_AndToggleExecutionHistory_UpdateConversationState()
    {
        var sut = new ChatSessionStateService();

        // The padded text is stored trimmed, and the returned item is the same draft that lands in
        // the queue.
        var item = sut.EnqueueDraft("Chat", "  follow up draft  ", "now");
        // The toggle returns the new flag value, which must match what is stored on the
        // conversation.
        var show = sut.ToggleExecutionHistory("Chat");

        item.Should().NotBeNull();
        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.DraftQueueItems.Should().ContainSingle();
        sut.CurrentConversation.DraftQueueItems[0].Text.Should().Be("follow up draft");
        sut.CurrentConversation.DraftQueueItems[0].Priority.Should().Be("now");
        show.Should().BeFalse();
        sut.CurrentConversation.ShowExecutionHistory.Should().BeFalse();
    }

    [Fact]
    public void GetDraftQueueItems_ReturnsSnapshotOfCurrentConversationQueue()
    {
        var sut = new ChatSessionStateService();
        sut.EnqueueDraft("Chat", "first draft", "next");
        sut.EnqueueDraft("Chat", "second draft", "later");

        // The returned list keeps enqueue order: the first draft is at index 0 and the second,
        // with "later", is at index 1.
        var items = sut.GetDraftQueueItems("Chat");

        items.Should().HaveCount(2);
        items[0].Text.Should().Be("first draft");
        items[1].Priority.Should().Be("later");
    }

    [Fact]
    public void ScheduleDraftRetry_RequeuesBeforeMaxAttempts()
    {
        var sut = new ChatSessionStateService();
        var item = sut.EnqueueDraft("Chat", "retry me", "next");
        // The draft is moved to running before the retry, matching the point at which a real send
        // would fail.
        sut.MarkDraftRunning("Chat", item.Id);

        // With a maximum of 3 attempts, the first failure is still under the limit, so a retry is
        // scheduled and true comes back.
        var scheduled = sut.ScheduleDraftRetry("Chat", item.Id, "temporary", 3);

        scheduled.Should().BeTrue();
        // Scheduling a retry puts the draft back to queued and stamps a next-retry time, so it is
        // picked up again later.
        sut.CurrentConversation!.DraftQueueItems[0].State.Should().Be("queued");
        sut.CurrentConversation.DraftQueueItems[0].NextRetryAt.Should().NotBeNull();
    }

    [Fact]
    public void SaveConversationListPreferences_PersistsFilterFlags()
    {
        var sut = new ChatSessionStateService();

        // The two filter flags map to failed-only and running-only, and the third true maps to the
        // "recent" sort mode.
        sut.SaveConversationListPreferences("Chat", true, true, true);

        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.ConversationFailedOnlyFilter.Should().BeTrue();
        sut.CurrentConversation.ConversationRunningOnlyFilter.Should().BeTrue();
        sut.CurrentConversation.ConversationSortMode.Should().Be("recent");
    }

    [Fact]
    public void ClearCurrentConversation_RemovesRememberedConversationIdForTab()
    {
        var sut = new ChatSessionStateService();
        // Remembering an id first gives the clear call something to forget.
        sut.RememberConversation("Code", "conv-1");

        // Clearing must drop both the remembered id and the current conversation, so the next
        // access starts fresh.
        sut.ClearCurrentConversation("Code");

        sut.GetConversationId("Code").Should().BeNull();
        sut.CurrentConversation.Should().BeNull();
    }

    [Fact]
    public void SaveCurrentConversation_RemembersConversationId_WhenOnlyExecutionHistoryExists()
    {
        var sut = new ChatSessionStateService();
        var storage = new ChatStorageService();
        // The conversation is emptied except for one execution event, to show that events alone
        // count as content worth saving.
        var conversation = sut.EnsureCurrentConversation("Code");
        conversation.Messages.Clear();
        conversation.ExecutionEvents = new List<ChatExecutionEvent>
        {
            new ChatExecutionEvent
            {
                RunId = "run-1",
                Type = "ToolResult",
                ToolName = "file_read",
                Summary = "read",
                Timestamp = DateTime.Now
            }
        };
        conversation.AgentRunHistory.Clear();
        conversation.DraftQueueItems.Clear();

        sut.SaveCurrentConversation(storage, "Code");

        // The save went through, because the service now remembers the conversation's id for Code.
        sut.GetConversationId("Code").Should().Be(conversation.Id);
    }

    [Fact]
    public void SaveCurrentConversation_DoesNotPersistEmptyFreshConversation()
    {
        var sut = new ChatSessionStateService();
        var storage = new ChatStorageService();
        // Every content list and optional field is blanked, so the conversation has nothing to
        // keep.
        var conversation = sut.EnsureCurrentConversation("Cowork");
        conversation.Messages.Clear();
        conversation.ExecutionEvents.Clear();
        conversation.AgentRunHistory.Clear();
        conversation.DraftQueueItems.Clear();
        conversation.Preview = "";
        conversation.WorkFolder = "";
        conversation.SystemCommand = "";
        conversation.Permission = null;
        conversation.DataUsage = null;
        conversation.OutputFormat = null;
        conversation.Mood = null;
        conversation.Category = "일반";
        conversation.Title = "새 대화";

        // Saving an empty conversation is a no-op: no id is remembered and storage has no entry
        // for it.
        sut.SaveCurrentConversation(storage, "Cowork");

        sut.GetConversationId("Cowork").Should().BeNull();
        // Loading the id from storage gives null, which confirms nothing was written.
        storage.Load(conversation.Id).Should().BeNull();
    }

    [Fact]
    public void SaveCurrentConversation_RemembersConversationId_WhenOnlyAgentRunHistoryExists()
    {
        var sut = new ChatSessionStateService();
        var storage = new ChatStorageService();
        // As in the execution-event case, agent run history alone is enough for the save to go
        // through.
        var conversation = sut.EnsureCurrentConversation("Code");
        conversation.Messages.Clear();
        conversation.ExecutionEvents.Clear();
        conversation.AgentRunHistory = new List<ChatAgentRunRecord>
        {
            new ChatAgentRunRecord
            {
                RunId = "run-2",
                Status = "completed",
                Summary = "done",
                UpdatedAt = DateTime.Now
            }
        };
        conversation.DraftQueueItems.Clear();

        sut.SaveCurrentConversation(storage, "Code");

        sut.GetConversationId("Code").Should().Be(conversation.Id);
    }

    [Fact]
    public void SaveCurrentConversation_RemembersConversationId_WhenOnlyDraftQueueExists()
    {
        var sut = new ChatSessionStateService();
        var storage = new ChatStorageService();
        // A single queued draft is enough content for the conversation to be saved and remembered.
        var conversation = sut.EnsureCurrentConversation("Code");
        conversation.Messages.Clear();
        conversation.ExecutionEvents.Clear();
        conversation.AgentRunHistory.Clear();
        conversation.DraftQueueItems = new List<DraftQueueItem>
        {
            new DraftQueueItem
            {
                Id = "draft-1",
                Text = "todo",
                Priority = "next",
                State = "queued",
                CreatedAt = DateTime.Now
            }
        };

        sut.SaveCurrentConversation(storage, "Code");

        sut.GetConversationId("Code").Should().Be(conversation.Id);
    }

    [Fact]
    public void SaveCurrentConversation_UsesConversationTabToAvoidCrossTabContamination()
    {
        var sut = new ChatSessionStateService();
        var storage = new ChatStorageService();
        // The conversation belongs to Code, but the save call below passes Chat.
        var conversation = new ChatConversation
        {
            Tab = "Code",
            Messages = new List<ChatMessage>
            {
                new ChatMessage { Role = "user", Content = "code message" }
            }
        };
        sut.CurrentConversation = conversation;

        // The save uses the conversation's own Tab, so the id is remembered under Code and Chat
        // stays empty.
        sut.SaveCurrentConversation(storage, "Chat");

        sut.GetConversationId("Code").Should().Be(conversation.Id);
        sut.GetConversationId("Chat").Should().BeNull();
    }

    [Fact]
    public void SetCurrentConversation_UpdatesCurrentConversationAndRememberedId()
    {
        var sut = new ChatSessionStateService();
        // The empty Tab must be filled in from the tab argument when the conversation is set.
        var conversation = new ChatConversation
        {
            Id = "conv-42",
            Tab = "",
            Title = "test title"
        };

        var current = sut.SetCurrentConversation("Cowork", conversation, restoreMessages: true);

        current.Tab.Should().Be("Cowork");
        // The exact instance is installed, not a copy, and its id is remembered for Cowork.
        sut.CurrentConversation.Should().BeSameAs(conversation);
        sut.GetConversationId("Cowork").Should().Be("conv-42");
    }

    [Fact]
    public void SetCurrentConversation_ForcesConversationTabToRequestedTab()
    {
        var sut = new ChatSessionStateService();
        // Here the conversation says Chat but is set on Code; the requested tab wins.
        var conversation = new ChatConversation
        {
            Id = "conv-99",
            Tab = "Chat",
            Title = "wrong tab"
        };

        var current = sut.SetCurrentConversation("Code", conversation, restoreMessages: true);

        current.Tab.Should().Be("Code");
        sut.GetConversationId("Code").Should().Be("conv-99");
    }

    [Fact]
    public void EnsureCurrentConversation_WhenTabDiffers_CreatesIsolatedConversation()
    {
        var sut = new ChatSessionStateService();
        // The current conversation belongs to Chat and holds one message.
        sut.CurrentConversation = new ChatConversation
        {
            Tab = "Chat",
            Messages = new List<ChatMessage>
            {
                new ChatMessage { Role = "user", Content = "chat message" }
            }
        };

        // Asking for Code while Chat is current must not reuse the Chat conversation, so an empty
        // Code conversation comes back.
        var current = sut.EnsureCurrentConversation("Code");

        current.Tab.Should().Be("Code");
        current.Messages.Should().BeEmpty();
    }

    [Fact]
    public void LoadOrCreateConversation_WhenRememberedIdPointsToDifferentTab_CreatesFreshConversation()
    {
        var sut = new ChatSessionStateService();
        var storage = new ChatStorageService();
        var settings = new SettingsService();

        // A conversation saved under Chat, whose id is then wrongly remembered for Code.
        var chatConversation = new ChatConversation
        {
            Id = "conv-chat-tab",
            Tab = "Chat",
            Title = "chat only"
        };
        storage.Save(chatConversation);

        // 잘못 저장된 기억 데이터 시뮬레이션: Code 탭이 Chat conversation id를 참조
        sut.RememberConversation("Code", chatConversation.Id);

        // The loaded conversation's Tab does not match, so it is rejected and a new Code
        // conversation is made in its place.
        var loaded = sut.LoadOrCreateConversation("Code", storage, settings);

        loaded.Tab.Should().Be("Code");
        loaded.Id.Should().NotBe(chatConversation.Id);
        // The stale mapping is removed, and the new conversation is not remembered yet, so the
        // lookup gives null.
        sut.GetConversationId("Code").Should().BeNull();
    }

    [Fact]
    [Trait("Suite", "ReplayStability")]
    public void LoadOrCreateConversation_NormalizesHistoryOrderAndCompactsSize()
    {
        var sut = new ChatSessionStateService();
        var storage = new ChatStorageService();
        var settings = new SettingsService();
        var baseTime = new DateTime(2026, 4, 3, 1, 0, 0, DateTimeKind.Local);

        var source = new ChatConversation
        {
            Id = $"conv-history-normalize-{Guid.NewGuid():N}",
            Tab = "Code",
            Title = "history normalize"
        };

        // 420 events with timestamps falling as i grows: i = 0 is the newest and i = 419 the
        // oldest. Twenty run ids repeat in a cycle.
        for (var i = 0; i < 420; i++)
        {
            source.ExecutionEvents.Add(new ChatExecutionEvent
            {
                RunId = $"run-{i % 20}",
                Type = "ToolResult",
                ToolName = "file_read",
                Summary = $"event-{i}",
                Timestamp = baseTime.AddSeconds(420 - i) // intentionally descending input
            });
        }

        // Twenty run records; UpdatedAt rises with i, so run-19 is newest and run-0 oldest, though
        // they are added oldest first.
        for (var i = 0; i < 20; i++)
        {
            source.AgentRunHistory.Add(new ChatAgentRunRecord
            {
                RunId = $"run-{i}",
                Status = i % 2 == 0 ? "completed" : "failed",
                Summary = $"summary-{i}",
                UpdatedAt = baseTime.AddMinutes(i - 20), // intentionally descending
                StartedAt = baseTime.AddMinutes(i - 21)
            });
        }

        storage.Save(source);
        sut.RememberConversation("Code", source.Id);

        // Loading trims and reorders the stored lists, and the saved data is left as written.
        var loaded = sut.LoadOrCreateConversation("Code", storage, settings);

        // 압축(최신 400개) + 시간 오름차순 정렬
        loaded.ExecutionEvents.Should().HaveCount(400);
        // After loading, events run from oldest to newest, the reverse of the stored order.
        loaded.ExecutionEvents.First().Timestamp.Should().BeBefore(loaded.ExecutionEvents.Last().Timestamp);

        // run history 압축(최신 12개) + 최근 실행이 앞에 오도록 정렬
        loaded.AgentRunHistory.Should().HaveCount(12);
        // Keeping the 12 newest by UpdatedAt gives run-19 down to run-8, with the newest first.
        loaded.AgentRunHistory.First().RunId.Should().Be("run-19");
        loaded.AgentRunHistory.Last().RunId.Should().Be("run-8");
    }

    [Fact]
    [Trait("Suite", "ReplayStability")]
    public void LoadOrCreateConversation_NormalizesAgentRunDuplicatesByRunId()
    {
        var sut = new ChatSessionStateService();
        var storage = new ChatStorageService();
        var settings = new SettingsService();
        var baseTime = new DateTime(2026, 4, 3, 1, 0, 0, DateTimeKind.Local);

        var source = new ChatConversation
        {
            Id = $"conv-run-dedupe-{Guid.NewGuid():N}",
            Tab = "Code",
            Title = "run dedupe"
        };

        // 같은 runId의 레코드가 중복 저장된 상황(예: running/completed 이벤트 분리 저장)
        source.AgentRunHistory = new List<ChatAgentRunRecord>
        {
            new ChatAgentRunRecord
            {
                // Two records for run-a: the running one is updated at minus 2 minutes and the
                // completed one at minus 1 minute.
                RunId = "run-a",
                Status = "running",
                Summary = "old",
                UpdatedAt = baseTime.AddMinutes(-2),
                StartedAt = baseTime.AddMinutes(-3),
                LastIteration = 1
            },
            new ChatAgentRunRecord
            {
                RunId = "run-a",
                Status = "completed",
                Summary = "new",
                UpdatedAt = baseTime.AddMinutes(-1),
                StartedAt = baseTime.AddMinutes(-3),
                LastIteration = 2
            },
            new ChatAgentRunRecord
            {
                RunId = "run-b",
                Status = "failed",
                Summary = "other",
                UpdatedAt = baseTime,
                StartedAt = baseTime.AddMinutes(-1),
                LastIteration = 1
            }
        };
        // run-b is updated at the base time, so it is the newest record of all.
        storage.Save(source);
        sut.RememberConversation("Code", source.Id);

        // Loading collapses records that share a RunId into one, keeping the latest UpdatedAt.
        var loaded = sut.LoadOrCreateConversation("Code", storage, settings);

        loaded.AgentRunHistory.Should().HaveCount(2);
        // run-b is newest and comes first; run-a follows as its completed, "new" record.
        loaded.AgentRunHistory[0].RunId.Should().Be("run-b");
        loaded.AgentRunHistory[1].RunId.Should().Be("run-a");
        loaded.AgentRunHistory[1].Status.Should().Be("completed");
        loaded.AgentRunHistory[1].Summary.Should().Be("new");
    }

    [Fact]
    public void Load_NormalizesLegacyAndCaseInsensitiveTabKeys()
    {
        var sut = new ChatSessionStateService();
        var settings = new SettingsService();
        // The stored tab is lowercase, and the service must map it to the canonical "Code".
        settings.Settings.Llm.LastActiveTab = "code";
        // Legacy and lowercase keys under a case-insensitive dictionary; the coworkcode key should
        // go to Cowork.
        settings.Settings.Llm.LastConversationIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["coworkcode"] = "conv-cowork-legacy",
            ["code"] = "conv-code-lower",
            ["chat"] = "conv-chat-lower"
        };

        sut.Load(settings);

        // Lookups use the canonical tab names, which shows each stored key was mapped onto one of
        // them.
        sut.ActiveTab.Should().Be("Code");
        sut.GetConversationId("Cowork").Should().Be("conv-cowork-legacy");
        sut.GetConversationId("Code").Should().Be("conv-code-lower");
        sut.GetConversationId("Chat").Should().Be("conv-chat-lower");
    }

    [Fact]
    public void AppendMessage_FirstUserMessageUpdatesConversationTitle()
    {
        var sut = new ChatSessionStateService();

        // This first append uses the default storage and save arguments, while the second passes
        // them explicitly.
        sut.AppendMessage("Chat", new ChatMessage
        {
            Role = "user",
            Content = "first user request"
        });
        sut.AppendMessage("Chat", new ChatMessage
        {
            Role = "assistant",
            Content = "answer"
        }, storage: null, saveImmediately: false);

        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.Messages.Should().HaveCount(2);
        // The first user message sets the title, and the assistant reply that follows does not
        // change it.
        sut.CurrentConversation.Title.Should().Be("first user request");
    }

    [Fact]
    public void AppendMessage_RemembersConversationIdForActiveTab()
    {
        var sut = new ChatSessionStateService();

        // Appending to a tab with no conversation creates one and remembers its id straight away.
        sut.AppendMessage("Code", new ChatMessage
        {
            Role = "user",
            Content = "run build"
        });

        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.Tab.Should().Be("Code");
        sut.GetConversationId("Code").Should().Be(sut.CurrentConversation.Id);
    }

    [Fact]
    public void UpdateConversationMetadata_UpdatesCurrentConversationFields()
    {
        var sut = new ChatSessionStateService();
        sut.EnsureCurrentConversation("Code");

        // The callback edits the current conversation in place, and the fields set inside it are
        // what the asserts read back.
        sut.UpdateConversationMetadata("Code", conv =>
        {
            conv.Title = "new title";
            conv.Category = "제품분석";
            conv.SystemCommand = "system prompt";
        });

        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.Title.Should().Be("new title");
        sut.CurrentConversation.Category.Should().Be("제품분석");
        sut.CurrentConversation.SystemCommand.Should().Be("system prompt");
    }

    [Fact]
    public void SaveConversationSettings_UpdatesConversationScopedPreferences()
    {
        var sut = new ChatSessionStateService();

        // The four strings map in order to Permission, DataUsage, OutputFormat and Mood on a
        // conversation made on demand.
        sut.SaveConversationSettings("Cowork", "Ask", "active", "markdown", "modern");

        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.Permission.Should().Be("Ask");
        sut.CurrentConversation.DataUsage.Should().Be("active");
        sut.CurrentConversation.OutputFormat.Should().Be("markdown");
        sut.CurrentConversation.Mood.Should().Be("modern");
    }

    [Fact]
    public void RemoveLastAssistantMessage_RemovesOnlyAssistantTail()
    {
        var sut = new ChatSessionStateService();
        sut.AppendMessage("Chat", new ChatMessage { Role = "user", Content = "u1" }, storage: null, saveImmediately: false);
        sut.AppendMessage("Chat", new ChatMessage { Role = "assistant", Content = "a1" }, storage: null, saveImmediately: false);

        // Removal returns true only when the last message is from the assistant; here a1 goes and
        // u1 stays.
        var removed = sut.RemoveLastAssistantMessage("Chat", storage: null);

        removed.Should().BeTrue();
        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.Messages.Should().ContainSingle();
        sut.CurrentConversation.Messages[0].Role.Should().Be("user");
    }

    [Fact]
    public void UpdateUserMessageAndTrim_RewritesTailFromTargetIndex()
    {
        var sut = new ChatSessionStateService();
        sut.AppendMessage("Chat", new ChatMessage { Role = "user", Content = "u1" }, storage: null, saveImmediately: false);
        sut.AppendMessage("Chat", new ChatMessage { Role = "assistant", Content = "a1" }, storage: null, saveImmediately: false);
        sut.AppendMessage("Chat", new ChatMessage { Role = "user", Content = "u2" }, storage: null, saveImmediately: false);
        sut.AppendMessage("Chat", new ChatMessage { Role = "assistant", Content = "a2" }, storage: null, saveImmediately: false);

        // Index 2 is u2: its text is replaced and every later message is dropped, so a2 goes and
        // four messages become three.
        var updated = sut.UpdateUserMessageAndTrim("Chat", 2, "u2-edited", null);

        updated.Should().BeTrue();
        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.Messages.Should().HaveCount(3);
        sut.CurrentConversation.Messages[2].Content.Should().Be("u2-edited");
    }

    [Fact]
    public void UpdateMessageFeedback_UpdatesStoredMessageFeedback()
    {
        var sut = new ChatSessionStateService();
        var assistantMessage = new ChatMessage { Role = "assistant", Content = "answer" };
        sut.AppendMessage("Chat", assistantMessage, storage: null, saveImmediately: false);

        // The message is found by the same instance that was appended, and its feedback is set to
        // like.
        var updated = sut.UpdateMessageFeedback("Chat", assistantMessage, "like", storage: null);

        updated.Should().BeTrue();
        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.Messages[0].Feedback.Should().Be("like");
    }

    [Fact]
    public void CreateFreshConversation_AppliesDefaultWorkFolderOutsideChatTab()
    {
        var sut = new ChatSessionStateService();
        var settings = new SettingsService();
        // A default work folder in settings, which fresh non-Chat conversations should pick up.
        settings.Settings.Llm.WorkFolder = "E:\\workspace";

        // The fresh conversation also becomes the current one, which the last assert checks by
        // reference.
        var conversation = sut.CreateFreshConversation("Code", settings);

        conversation.Tab.Should().Be("Code");
        conversation.WorkFolder.Should().Be("E:\\workspace");
        sut.CurrentConversation.Should().BeSameAs(conversation);
    }

    [Fact]
    public void CreateBranchConversation_ClonesConversationContextUpToBranchPoint()
    {
        var sut = new ChatSessionStateService();
        var source = new ChatConversation
        {
            Id = "source-1",
            Title = "Main",
            Tab = "Code",
            Category = "제품분석",
            WorkFolder = "E:\\workspace",
            SystemCommand = "system",
            ConversationFailedOnlyFilter = true,
            ConversationRunningOnlyFilter = true,
            ConversationSortMode = "recent",
            AgentRunHistory = new List<ChatAgentRunRecord>
            {
                new ChatAgentRunRecord
                {
                    RunId = "run-1",
                    Status = "completed",
                    Summary = "done",
                    LastIteration = 2
                }
            },
            Messages = new List<ChatMessage>
            {
                new ChatMessage { Role = "user", Content = "u1", Timestamp = DateTime.Now.AddMinutes(-3) },
                new ChatMessage { Role = "assistant", Content = "a1", Timestamp = DateTime.Now.AddMinutes(-2), MetaKind = "meta", MetaRunId = "run-1" },
                new ChatMessage { Role = "user", Content = "u2", Timestamp = DateTime.Now.AddMinutes(-1) }
            }
        };

        // Branching at index 1 copies u1 and a1, leaves out u2, and adds one branch context
        // message: three in all. The ordinal 2 goes into the label.
        var branch = sut.CreateBranchConversation(source, messageIndex: 1, sourceMessageOrdinal: 2, branchReason: "follow-up", contextLabel: "context message", runId: "run-ctx");

        branch.ParentId.Should().Be("source-1");
        branch.Tab.Should().Be("Code");
        branch.WorkFolder.Should().Be("E:\\workspace");
        branch.BranchLabel.Should().Contain("2");
        branch.Messages.Should().HaveCount(3);
        // The copied assistant message keeps its MetaRunId, so run links still work in the branch.
        branch.Messages[1].MetaRunId.Should().Be("run-1");
        branch.Messages[2].MetaKind.Should().Be("branch_context");
        // Run history is carried into the branch along with the parent id, tab and work folder.
        branch.AgentRunHistory.Should().ContainSingle();
    }

    [Fact]
    public void DraftStateHelpers_SelectAndTransitionQueuedItems()
    {
        var sut = new ChatSessionStateService();
        // The first draft is queued as next, and the second is enqueued later as now.
        var first = sut.EnqueueDraft("Chat", "first", "next");
        var second = sut.EnqueueDraft("Chat", "second", "now");

        // The now draft is picked before the earlier next draft, so priority decides the order,
        // not enqueue order.
        var next = sut.GetNextQueuedDraft("Chat");
        next.Should().NotBeNull();
        next!.Id.Should().Be(second.Id);

        sut.MarkDraftRunning("Chat", second.Id).Should().BeTrue();
        // A running draft can be marked failed, and the error text is kept as LastError.
        sut.MarkDraftFailed("Chat", second.Id, "error").Should().BeTrue();
        // The first draft goes straight from queued to completed, and this call still returns
        // true.
        sut.MarkDraftCompleted("Chat", first.Id).Should().BeTrue();

        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.DraftQueueItems.Should().Contain(x => x.Id == second.Id && x.State == "failed" && x.LastError == "error");
        sut.CurrentConversation.DraftQueueItems.Should().Contain(x => x.Id == first.Id && x.State == "completed");
    }

    [Fact]
    public void DraftStateHelpers_ResetAndRemoveDraft()
    {
        var sut = new ChatSessionStateService();
        var item = sut.EnqueueDraft("Chat", "queued item", "next");

        // This walks one draft from running to failed and back to queued, then removes it; each
        // step must report success.
        sut.MarkDraftRunning("Chat", item.Id).Should().BeTrue();
        sut.MarkDraftFailed("Chat", item.Id, "boom").Should().BeTrue();
        sut.ResetDraftToQueued("Chat", item.Id).Should().BeTrue();
        sut.RemoveDraft("Chat", item.Id).Should().BeTrue();

        sut.CurrentConversation.Should().NotBeNull();
        sut.CurrentConversation!.DraftQueueItems.Should().NotContain(x => x.Id == item.Id);
    }

    [Fact]
    public void GetDraftQueueSummary_ReturnsConversationQueueSnapshot()
    {
        var sut = new ChatSessionStateService();
        var first = sut.EnqueueDraft("Chat", "first", "next");
        var second = sut.EnqueueDraft("Chat", "second", "now");
        // The second draft is run and completed, so only the first stays queued.
        sut.MarkDraftRunning("Chat", second.Id);
        sut.MarkDraftCompleted("Chat", second.Id);

        var summary = sut.GetDraftQueueSummary("Chat");

        // The total counts every state: one queued plus one completed makes 2.
        summary.TotalCount.Should().Be(2);
        summary.QueuedCount.Should().Be(1);
        summary.CompletedCount.Should().Be(1);
        summary.NextItem.Should().NotBeNull();
        // NextItem skips completed drafts, so the queued first draft is next.
        summary.NextItem!.Id.Should().Be(first.Id);
    }

    [Fact]
    public void RememberConversation_NormalizesCoworkAliasesToSingleBucket()
    {
        var sut = new ChatSessionStateService();

        // Three spellings of the same tab; all should land in the Cowork bucket.
        sut.RememberConversation("Cowork Code", "conv-1");
        sut.RememberConversation("cowork/code", "conv-2");
        // The third spelling, given as escaped characters, is also mapped to Cowork.
        sut.RememberConversation("\uCF54\uC6CC\uD06C/\uCF54\uB4DC", "conv-3");

        // The last write wins within the shared bucket, so conv-3 is kept, and Code and Chat are
        // untouched.
        sut.GetConversationId("Cowork").Should().Be("conv-3");
        sut.GetConversationId("Code").Should().BeNull();
        sut.GetConversationId("Chat").Should().BeNull();
    }

    [Fact]
    public void LoadOrCreateConversation_RestoresRunHistoryAndExecutionEventsAfterRestart()
    {
        var storage = new ChatStorageService();
        var settings = new SettingsService();
        var sut = new ChatSessionStateService();

        var source = new ChatConversation
        {
            Id = $"conv-replay-{Guid.NewGuid():N}",
            Tab = "Code",
            Title = "restore test",
            Messages = new List<ChatMessage>
            {
                new() { Role = "user", Content = "build it" }
            },
            ExecutionEvents = new List<ChatExecutionEvent>
            {
                new()
                {
                    RunId = "run-restore-1",
                    Type = "ToolResult",
                    ToolName = "build_run",
                    Summary = "build ok",
                    Timestamp = DateTime.Now
                }
            },
            AgentRunHistory = new List<ChatAgentRunRecord>
            {
                new()
                {
                    RunId = "run-restore-1",
                    Status = "completed",
                    Summary = "done",
                    UpdatedAt = DateTime.Now
                }
            }
        };

        // Setting the conversation with storage passed in makes it current and remembers its id
        // for Code.
        sut.SetCurrentConversation("Code", source, storage, restoreMessages: true);
        sut.SaveCurrentConversation(storage, "Code");
        // Saving to settings writes the remembered tab-to-id map, which is all the new instance
        // gets besides storage.
        sut.Save(settings);

        // 앱 재시작 시나리오 시뮬레이션: 새 서비스 인스턴스에서 settings + storage만으로 복원
        var restarted = new ChatSessionStateService();
        // The new service reads the remembered ids from settings before any conversation is
        // loaded.
        restarted.Load(settings);
        var loaded = restarted.LoadOrCreateConversation("Code", storage, settings);

        // The same id coming back shows the remembered id was followed into storage and not
        // replaced by a fresh conversation.
        loaded.Id.Should().Be(source.Id);
        loaded.Tab.Should().Be("Code");
        loaded.ExecutionEvents.Should().ContainSingle();
        loaded.AgentRunHistory.Should().ContainSingle();
        loaded.AgentRunHistory[0].RunId.Should().Be("run-restore-1");
    }
}
