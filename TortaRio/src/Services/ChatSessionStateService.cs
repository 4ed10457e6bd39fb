/*
 * Keeps the chat window's per-tab state for three canonical tabs (Chat, Cowork, Code): one current
 * conversation, a remembered conversation id per tab, and in-memory streaming status and
 * running-activity entries. Load and Save copy the active tab and the tab ids to and from
 * settings, and LoadOrCreateConversation decides which stored or fresh conversation a tab shows.
 * Mutating methods first call EnsureCurrentConversation so a conversation for the tab exists, then
 * finish through TouchConversation, which stamps UpdatedAt, records the id and saves when storage
 * is passed, ignoring save errors. Execution events and agent runs are merged and capped per
 * conversation, and draft queue transitions are delegated to DraftQueueService.
 */
using TortaRio.Models;
using TortaRio.Services.Agent;

namespace TortaRio.Services;

public sealed class ChatSessionStateService
{
    /// <summary>
    /// Upper bound on ExecutionEvents per conversation; AppendExecutionEvent and
    /// NormalizeLoadedConversation drop the oldest entries from the front to stay within it.
    /// </summary>
    private const int MaxExecutionEventHistory = 400;
    /// <summary>
    /// Upper bound on AgentRunHistory per conversation; that list is kept newest first, so trimming
    /// removes entries from the end.
    /// </summary>
    private const int MaxAgentRunHistory = 12;
    /// <summary>
    /// Creates draft items and applies their state transitions; the items themselves are stored on
    /// each conversation's DraftQueueItems list.
    /// </summary>
    private readonly DraftQueueService _draftQueue = new();
    /// <summary>
    /// Load writes this already normalized, but the setter itself does not normalize; Save
    /// normalizes it again before persisting.
    /// </summary>
    public string ActiveTab { get; set; } = "Chat";
    /// <summary>
    /// A single conversation shared by all tabs; EnsureCurrentConversation replaces it whenever a
    /// different tab is requested.
    /// </summary>
    public ChatConversation? CurrentConversation { get; set; }
    /// <summary>
    /// Keys are the canonical tab names compared case-insensitively; a null value means the tab has
    /// no remembered conversation. Every write goes through NormalizeTab, which only returns these
    /// three names.
    /// </summary>
    public Dictionary<string, string?> TabConversationIds { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Chat"] = null,
        ["Cowork"] = null,
        ["Code"] = null
    };
    public bool IsStreaming { get; set; }
    /// <summary>
    /// Default status text; SetRuntimeState falls back to this same literal when given a blank
    /// status.
    /// </summary>
    public string StatusText { get; set; } = "대기 중";
    public bool IsStatusSpinning { get; set; }
    public string LastCompletedSummary { get; set; } = "";
    /// <summary>
    /// In-progress activities, found case-insensitively by key in UpsertRuntimeActivity and
    /// RemoveRuntimeActivity.
    /// </summary>
    public List<RuntimeActivity> ActiveRuntimeActivities { get; } = new();

    /// <summary>
    /// Key and Kind are init-only and fixed at creation; only Title and Summary are rewritten when
    /// an activity with the same key is upserted.
    /// </summary>
    public sealed class RuntimeActivity
    {
        public string Key { get; init; } = "";
        public string Kind { get; init; } = "";
        public string Title { get; set; } = "";
        public string Summary { get; set; } = "";
        public DateTime StartedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Returns the current conversation when its tab matches, otherwise replaces it with a new
    /// empty conversation for the tab; the replaced conversation is not saved here. Example:
    /// current Tab "Code", call with "Chat" gives a new Chat conversation.
    /// </summary>
    public ChatConversation EnsureCurrentConversation(string tab)
    {
        var normalizedTab = NormalizeTab(tab);
        if (CurrentConversation == null || !string.Equals(NormalizeTab(CurrentConversation.Tab), normalizedTab, StringComparison.OrdinalIgnoreCase))
        {
            CurrentConversation = new ChatConversation
            {
                Tab = normalizedTab
            };
        }
        // A blank Tab normalizes to Chat and so passes the test above for the Chat tab; this
        // stamps the canonical name onto it.
        if (string.IsNullOrWhiteSpace(CurrentConversation.Tab) ||
            !string.Equals(NormalizeTab(CurrentConversation.Tab), normalizedTab, StringComparison.OrdinalIgnoreCase))
            CurrentConversation.Tab = normalizedTab;
        return CurrentConversation;
    }

    /// <summary>
    /// Resets all three remembered ids to null, then copies each saved id whose key normalizes to a
    /// known tab and whose value is non-blank. Example: a saved key "코드" lands on "Code"; when two
    /// saved keys normalize to the same tab, the one enumerated last wins.
    /// </summary>
    public void Load(ISettingsService settings)
    {
        var llm = settings.Settings.Llm;
        ActiveTab = NormalizeTab(llm.LastActiveTab);
        // Iterates a snapshot of the keys so the loop does not enumerate the dictionary it is
        // writing to.
        foreach (var key in TabConversationIds.Keys.ToList())
            TabConversationIds[key] = null;

        foreach (var pair in llm.LastConversationIds)
        {
            var normalized = NormalizeTab(pair.Key);
            if (TabConversationIds.ContainsKey(normalized) && !string.IsNullOrWhiteSpace(pair.Value))
                TabConversationIds[normalized] = pair.Value;
        }
    }

    /// <summary>
    /// Replaces the settings' id dictionary with only the tabs that have a non-blank id, then
    /// persists; exceptions from settings.Save are not caught here.
    /// </summary>
    public void Save(ISettingsService settings)
    {
        var llm = settings.Settings.Llm;
        llm.LastActiveTab = NormalizeTab(ActiveTab);
        var lastConversationIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in TabConversationIds)
        {
            if (!string.IsNullOrWhiteSpace(pair.Value))
                lastConversationIds[pair.Key] = pair.Value!;
        }
        llm.LastConversationIds = lastConversationIds;
        settings.Save();
    }

    /// <summary>
    /// Blank ids are stored as null, so GetConversationId and Save treat them as "nothing
    /// remembered".
    /// </summary>
    public void RememberConversation(string tab, string? conversationId)
    {
        TabConversationIds[NormalizeTab(tab)] = string.IsNullOrWhiteSpace(conversationId) ? null : conversationId;
    }

    /// <summary>
    /// Resolves a tab's conversation in order: the remembered id if it loads and belongs to this
    /// tab, then the current conversation if it is this tab's and still empty, then (only when no
    /// id was remembered) the stored conversation for this tab that is pinned or most recently
    /// updated, and finally a fresh one. Each loaded result becomes CurrentConversation.
    /// </summary>
    public ChatConversation LoadOrCreateConversation(string tab, IChatStorageService storage, ISettingsService settings)
    {
        var normalizedTab = NormalizeTab(tab);
        var conversationId = GetConversationId(normalizedTab);
        var hasSavedId = !string.IsNullOrWhiteSpace(conversationId);

        // A remembered id that fails to load, or loads a conversation of another tab, is forgotten
        // and the search continues below.
        if (!string.IsNullOrWhiteSpace(conversationId))
        {
            var existing = storage.Load(conversationId!);
            if (existing != null)
            {
                // Stamp a missing tab from the key used to load so that legacy conversations
                // without a Tab field are not misidentified as Chat when loaded from a different tab.
                if (string.IsNullOrWhiteSpace(existing.Tab))
                    existing.Tab = normalizedTab;
                // Example: the Code tab's id loads a conversation whose Tab normalizes to Cowork;
                // this test fails and the id is cleared.
                if (string.Equals(NormalizeTab(existing.Tab), normalizedTab, StringComparison.OrdinalIgnoreCase))
                {
                    // Repairs null lists, event order and duplicate runs; the conversation is
                    // written back only when something changed, and a failed write still returns
                    // the loaded copy.
                    var normalizedExisting = NormalizeLoadedConversation(existing);
                    CurrentConversation = existing;
                    if (normalizedExisting)
                    {
                        try
                        {
                            storage.Save(existing);
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                    return existing;
                }
                RememberConversation(normalizedTab, null);
            }
            else
            {
                RememberConversation(normalizedTab, null);
            }
        }

        // Reuses an empty conversation already open for this tab instead of creating another one.
        if (CurrentConversation != null &&
            string.Equals(NormalizeTab(CurrentConversation.Tab), normalizedTab, StringComparison.OrdinalIgnoreCase) &&
            !HasActualContent(CurrentConversation))
        {
            return CurrentConversation;
        }

        // Uses hasSavedId from before the lookup above, so a tab whose remembered id was stale
        // skips this fallback and gets a fresh conversation.
        if (!hasSavedId)
        {
            // Pinned conversations sort ahead of unpinned ones; within each group the latest
            // UpdatedAt wins.
            var lastForTab = storage.LoadAllMeta()
                .Where(c => string.Equals(NormalizeTab(c.Tab), normalizedTab, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(c => c.Pinned)
                .ThenByDescending(c => c.UpdatedAt)
                .FirstOrDefault();
            if (lastForTab != null)
            {
                var fullConv = storage.Load(lastForTab.Id);
                if (fullConv != null)
                {
                    // Overwrites the stored tab spelling with the canonical name before
                    // normalizing.
                    fullConv.Tab = normalizedTab;
                    var normalized = NormalizeLoadedConversation(fullConv);
                    CurrentConversation = fullConv;
                    RememberConversation(normalizedTab, fullConv.Id);
                    if (normalized)
                    {
                        try
                        {
                            storage.Save(fullConv);
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                    return fullConv;
                }
            }
        }

        // No conversation is remembered for the tab until the fresh one is saved with content.
        RememberConversation(normalizedTab, null);
        return CreateFreshConversation(normalizedTab, settings);
    }

    /// <summary>
    /// Builds a new conversation for the tab and makes it current without saving it. Code and
    /// Cowork conversations start with an empty WorkFolder; Chat conversations leave WorkFolder at
    /// the model's default.
    /// </summary>
    public ChatConversation CreateFreshConversation(string tab, ISettingsService settings)
    {
        var normalizedTab = NormalizeTab(tab);
        var conv = new ChatConversation { Tab = normalizedTab };
        if (string.Equals(normalizedTab, "Code", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalizedTab, "Cowork", StringComparison.OrdinalIgnoreCase))
        {
            // 코드/코워크 탭 — 워크스페이스 미선택 상태로 시작
            conv.WorkFolder = "";
            CurrentConversation = conv;
            return conv;
        }
        // 채팅 탭은 설정된 작업 폴더를 사용하지 않음
        CurrentConversation = conv;
        return conv;
    }

    /// <summary>
    /// Builds a detached copy of source holding messages up to messageIndex, without making it
    /// current or saving it. Execution events and draft items are not copied; agent runs are copied
    /// as new record objects. Example: ordinal 3 with a 25-character reason gives the label "분기 3 ·
    /// " plus the first 18 trimmed characters and "…", appended to the source title in parentheses.
    /// </summary>
    public ChatConversation CreateBranchConversation(ChatConversation source, int messageIndex, int sourceMessageOrdinal, string? branchReason = null, string? contextLabel = null, string? runId = null)
    {
        var branchLabel = string.IsNullOrWhiteSpace(branchReason)
            ? $"분기 {sourceMessageOrdinal}"
            : $"분기 {sourceMessageOrdinal} · {Truncate(branchReason, 18)}";
        var branch = new ChatConversation
        {
            Title = source.Title + " (" + branchLabel + ")",
            Tab = source.Tab,
            Category = source.Category,
            WorkFolder = source.WorkFolder,
            SystemCommand = source.SystemCommand,
            ParentId = source.Id,
            BranchLabel = branchLabel,
            BranchAtIndex = messageIndex,
            ConversationFailedOnlyFilter = source.ConversationFailedOnlyFilter,
            ConversationRunningOnlyFilter = source.ConversationRunningOnlyFilter,
            ConversationSortMode = source.ConversationSortMode,
            AgentRunHistory = source.AgentRunHistory.Select(x => new ChatAgentRunRecord
            {
                RunId = x.RunId,
                Status = x.Status,
                Summary = x.Summary,
                LastIteration = x.LastIteration,
                StartedAt = x.StartedAt,
                UpdatedAt = x.UpdatedAt
            }).ToList()
        };

        // The bound is inclusive and also capped by the message count; a negative messageIndex
        // copies no messages.
        for (int i = 0; i <= messageIndex && i < source.Messages.Count; i++)
        {
            var m = source.Messages[i];
            // Each message is rebuilt field by field, with new lists for attached files and new
            // image objects, so later edits to the branch's messages do not reach the source;
            // fields not listed here are left at their defaults.
            branch.Messages.Add(new ChatMessage
            {
                Role = m.Role,
                Content = m.Content,
                Timestamp = m.Timestamp,
                MetaKind = m.MetaKind,
                MetaRunId = m.MetaRunId,
                Feedback = m.Feedback,
                AttachedFiles = m.AttachedFiles != null ? [.. m.AttachedFiles] : null,
                Images = m.Images?.Select(img => new ImageAttachment
                {
                    FileName = img.FileName,
                    MimeType = img.MimeType,
                    Base64 = img.Base64
                }).ToList(),
            });
        }

        // Adds an optional trailing assistant note tagged "branch_context" with the given run id,
        // so the branch records why it was created.
        if (!string.IsNullOrWhiteSpace(contextLabel))
        {
            branch.Messages.Add(new ChatMessage
            {
                Role = "assistant",
                Content = contextLabel.Trim(),
                Timestamp = DateTime.Now,
                MetaKind = "branch_context",
                MetaRunId = runId
            });
        }

        return branch;
    }

    /// <summary>
    /// Uses the conversation's own Tab. A conversation with nothing persistable is not written and
    /// its tab's id is cleared; if the save throws, the error is swallowed and the id is not
    /// recorded.
    /// </summary>
    public void SaveCurrentConversation(IChatStorageService storage, string tab)
    {
        var conv = CurrentConversation;
        if (conv == null)
            return;
        var normalizedTab = NormalizeTab(conv.Tab);
        if (!HasPersistableContent(conv))
        {
            RememberConversation(normalizedTab, null);
            return;
        }
        try
        {
            storage.Save(conv);
            RememberConversation(normalizedTab, conv.Id);
        }
        catch { }
    }

    /// <summary>
    /// Only drops the in-memory reference and the tab's remembered id; nothing is deleted from
    /// storage.
    /// </summary>
    public void ClearCurrentConversation(string tab)
    {
        CurrentConversation = null;
        RememberConversation(tab, null);
    }

    /// <summary>
    /// Forces the conversation onto the tab and repairs its lists before it becomes current. The id
    /// is remembered only when restoreMessages is true and the id is non-blank, but the
    /// conversation is still saved whenever storage is passed, with errors ignored.
    /// </summary>
    public ChatConversation SetCurrentConversation(string tab, ChatConversation conversation, IChatStorageService? storage = null, bool restoreMessages = true)
    {
        var normalizedTab = NormalizeTab(tab);
        conversation.Tab = normalizedTab;
        NormalizeLoadedConversation(conversation);
        CurrentConversation = conversation;
        if (restoreMessages && !string.IsNullOrWhiteSpace(conversation.Id))
            RememberConversation(normalizedTab, conversation.Id);
        try { storage?.Save(conversation); } catch { }
        return conversation;
    }

    /// <summary>
    /// Appends to the tab's conversation; with useForTitle, the first user message with text
    /// becomes the title, capped at 30 characters. Example: a 45-character message gives its first
    /// 30 characters plus "…". With saveImmediately false, UpdatedAt and the id are still updated
    /// but nothing is written.
    /// </summary>
    public ChatMessage AppendMessage(string tab, ChatMessage message, IChatStorageService? storage = null, bool useForTitle = false, bool saveImmediately = true)
    {
        var conv = EnsureCurrentConversation(tab);
        conv.Messages.Add(message);
        // The count runs after the Add, so a count of 1 means this message is the conversation's
        // first user message.
        if (useForTitle && string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase) &&
            conv.Messages.Count(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)) == 1 &&
            !string.IsNullOrWhiteSpace(message.Content))
        {
            conv.Title = message.Content.Length > 30 ? message.Content[..30] + "…" : message.Content;
        }
        TouchConversation(saveImmediately ? storage : null, tab);
        return message;
    }

    /// <summary>
    /// With ensureConversation false and no current conversation, a new conversation is made for
    /// the tab and becomes current; otherwise EnsureCurrentConversation picks it. The callback runs
    /// before the touch, so its changes are included in the save.
    /// </summary>
    public ChatConversation UpdateConversationMetadata(string tab, Action<ChatConversation> apply, IChatStorageService? storage = null, bool ensureConversation = true)
    {
        var conv = ensureConversation ? EnsureCurrentConversation(tab) : (CurrentConversation ?? new ChatConversation { Tab = NormalizeTab(tab) });
        apply(conv);
        // When ensureConversation is false and a conversation already exists, conv is that same
        // object, so this assignment only matters when nothing was current.
        if (CurrentConversation == null || ensureConversation)
            CurrentConversation = conv;
        TouchConversation(storage, tab);
        return conv;
    }

    public ChatConversation SaveConversationSettings(string tab, string permission, string dataUsage, string outputFormat, string mood, IChatStorageService? storage = null)
        => UpdateConversationMetadata(tab, conv =>
        {
            conv.Permission = permission;
            conv.DataUsage = dataUsage;
            conv.OutputFormat = outputFormat;
            conv.Mood = mood;
        }, storage);

    /// <summary>
    /// Looks only at the very last message; if that is not an assistant message, nothing is removed
    /// and false is returned.
    /// </summary>
    public bool RemoveLastAssistantMessage(string tab, IChatStorageService? storage = null)
    {
        var conv = CurrentConversation;
        if (conv == null || conv.Messages.Count == 0)
            return false;
        var last = conv.Messages[^1];
        if (!string.Equals(last.Role, "assistant", StringComparison.OrdinalIgnoreCase))
            return false;
        conv.Messages.RemoveAt(conv.Messages.Count - 1);
        TouchConversation(storage, tab);
        return true;
    }

    /// <summary>
    /// Replaces the text at the index and drops every later message. Example: five messages and
    /// index 2 keeps messages 0 to 2 with the new text at 2. An index outside the list returns
    /// false and changes nothing.
    /// </summary>
    public bool UpdateUserMessageAndTrim(string tab, int userMessageIndex, string newText, IChatStorageService? storage = null)
    {
        var conv = CurrentConversation;
        if (conv == null)
            return false;
        if (userMessageIndex < 0 || userMessageIndex >= conv.Messages.Count)
            return false;
        conv.Messages[userMessageIndex].Content = newText;
        while (conv.Messages.Count > userMessageIndex + 1)
            conv.Messages.RemoveAt(conv.Messages.Count - 1);
        TouchConversation(storage, tab);
        return true;
    }

    /// <summary>
    /// The message is found with List.IndexOf in the current conversation; one not in that list
    /// returns false. Blank feedback is stored as null, clearing any earlier feedback.
    /// </summary>
    public bool UpdateMessageFeedback(string tab, ChatMessage message, string? feedback, IChatStorageService? storage = null)
    {
        var conv = CurrentConversation;
        if (conv == null)
            return false;
        var idx = conv.Messages.IndexOf(message);
        if (idx < 0)
            return false;
        conv.Messages[idx].Feedback = string.IsNullOrWhiteSpace(feedback) ? null : feedback;
        TouchConversation(storage, tab);
        return true;
    }

    /// <summary>
    /// Converts the agent event into a stored event (the Type enum becomes its string name) and
    /// either merges it into the last stored event, when IsNearDuplicateExecutionEvent matches, or
    /// appends it, then trims to the cap and touches the conversation.
    /// </summary>
    public ChatConversation AppendExecutionEvent(string tab, AgentEvent evt, IChatStorageService? storage = null)
    {
        var conv = EnsureCurrentConversation(tab);
        conv.ExecutionEvents ??= new List<ChatExecutionEvent>();

        var newEvent = new ChatExecutionEvent
        {
            Timestamp = evt.Timestamp,
            RunId = evt.RunId,
            Type = evt.Type.ToString(),
            ToolName = evt.ToolName,
            Summary = evt.Summary,
            FilePath = evt.FilePath,
            Success = evt.Success,
            StepCurrent = evt.StepCurrent,
            StepTotal = evt.StepTotal,
            Iteration = evt.Iteration,
            Steps = evt.Steps?.ToList(),
            ElapsedMs = evt.ElapsedMs,
            InputTokens = evt.InputTokens,
            OutputTokens = evt.OutputTokens
        };

        // Merging keeps the newer timestamp and the larger counters. Example: ElapsedMs 1200 then
        // 1500 leaves 1500, and a new non-null Steps list replaces the old one.
        var merged = false;
        if (conv.ExecutionEvents.Count > 0)
        {
            var last = conv.ExecutionEvents[^1];
            if (IsNearDuplicateExecutionEvent(last, newEvent))
            {
                last.Timestamp = newEvent.Timestamp;
                last.ElapsedMs = Math.Max(last.ElapsedMs, newEvent.ElapsedMs);
                last.InputTokens = Math.Max(last.InputTokens, newEvent.InputTokens);
                last.OutputTokens = Math.Max(last.OutputTokens, newEvent.OutputTokens);
                last.StepCurrent = Math.Max(last.StepCurrent, newEvent.StepCurrent);
                last.StepTotal = Math.Max(last.StepTotal, newEvent.StepTotal);
                last.Steps = newEvent.Steps ?? last.Steps;
                last.Success = last.Success && newEvent.Success;
                if (string.IsNullOrWhiteSpace(last.FilePath))
                    last.FilePath = newEvent.FilePath;
                if (!string.IsNullOrWhiteSpace(newEvent.Summary) &&
                    newEvent.Summary.Length >= (last.Summary?.Length ?? 0))
                {
                    last.Summary = newEvent.Summary;
                }
                merged = true;
            }
        }

        if (!merged)
            conv.ExecutionEvents.Add(newEvent);

        // Drops the oldest events from the front. Example: 401 events removes the single entry at
        // index 0.
        if (conv.ExecutionEvents.Count > MaxExecutionEventHistory)
            conv.ExecutionEvents.RemoveRange(0, conv.ExecutionEvents.Count - MaxExecutionEventHistory);

        TouchConversation(storage, tab);
        return conv;
    }

    /// <summary>
    /// Keeps one record per non-blank RunId, moved to the front on each update. StartedAt is
    /// carried over from an existing record with the same RunId, else taken from the event;
    /// UpdatedAt is the local time now. Records with a blank RunId never match, so each call with
    /// one inserts a new record.
    /// </summary>
    public ChatConversation AppendAgentRun(string tab, AgentEvent evt, string status, string summary, IChatStorageService? storage = null)
    {
        var conv = EnsureCurrentConversation(tab);
        conv.AgentRunHistory ??= new List<ChatAgentRunRecord>();

        var newRecord = new ChatAgentRunRecord
        {
            RunId = evt.RunId,
            Status = status,
            Summary = summary,
            LastIteration = evt.Iteration,
            StartedAt = conv.AgentRunHistory.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.RunId) &&
                string.Equals(x.RunId, evt.RunId, StringComparison.OrdinalIgnoreCase))?.StartedAt ?? evt.Timestamp,
            UpdatedAt = DateTime.Now
        };

        var existingIdx = conv.AgentRunHistory.FindIndex(x =>
            !string.IsNullOrWhiteSpace(x.RunId) &&
            string.Equals(x.RunId, newRecord.RunId, StringComparison.OrdinalIgnoreCase));

        if (existingIdx >= 0)
        {
            conv.AgentRunHistory.RemoveAt(existingIdx);
            conv.AgentRunHistory.Insert(0, newRecord);
        }
        else
        {
            conv.AgentRunHistory.Insert(0, newRecord);
        }

        // The list is newest first, so the excess at the end is the oldest. Example: 13 records
        // removes the one at index 12.
        if (conv.AgentRunHistory.Count > MaxAgentRunHistory)
            conv.AgentRunHistory.RemoveRange(MaxAgentRunHistory, conv.AgentRunHistory.Count - MaxAgentRunHistory);

        TouchConversation(storage, tab);
        return conv;
    }

    /// <summary>
    /// Trims the text; blank or null text returns null before any conversation is created or saved.
    /// Priority and kind pass straight to DraftQueueService.CreateItem.
    /// </summary>
    public DraftQueueItem? EnqueueDraft(string tab, string text, string priority = "next", IChatStorageService? storage = null, string kind = "message")
    {
        var normalized = text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        var conv = EnsureCurrentConversation(tab);
        conv.DraftQueueItems ??= new List<DraftQueueItem>();
        var item = _draftQueue.CreateItem(normalized, priority, kind);
        conv.DraftQueueItems.Add(item);

        TouchConversation(storage, tab);
        return item;
    }

    /// <summary>
    /// Even read-only draft methods call EnsureCurrentConversation, so calling them with a
    /// different tab replaces the current conversation. The selection rule lives in
    /// DraftQueueService.
    /// </summary>
    public DraftQueueItem? GetNextQueuedDraft(string tab)
    {
        var conv = EnsureCurrentConversation(tab);
        return _draftQueue.GetNextQueuedItem(conv.DraftQueueItems);
    }

    public DraftQueueService.DraftQueueSummary GetDraftQueueSummary(string tab)
    {
        var conv = EnsureCurrentConversation(tab);
        return _draftQueue.GetSummary(conv.DraftQueueItems);
    }

    public IReadOnlyList<DraftQueueItem> GetDraftQueueItems(string tab)
    {
        var conv = EnsureCurrentConversation(tab);
        // Returns a copy, so callers cannot add or remove items in the conversation's list through
        // it.
        return (conv.DraftQueueItems ?? new List<DraftQueueItem>()).ToList();
    }

    /// <summary>
    /// Each Mark method finds the item by id through UpdateDraftItem; the conversation is touched
    /// and saved only when the DraftQueueService call returns true.
    /// </summary>
    public bool MarkDraftRunning(string tab, string draftId, IChatStorageService? storage = null)
    {
        return UpdateDraftItem(tab, draftId, item => _draftQueue.MarkRunning(item), storage);
    }

    public bool MarkDraftCompleted(string tab, string draftId, IChatStorageService? storage = null)
    {
        return UpdateDraftItem(tab, draftId, item => _draftQueue.MarkCompleted(item), storage);
    }

    public bool MarkDraftFailed(string tab, string draftId, string error, IChatStorageService? storage = null)
    {
        return UpdateDraftItem(tab, draftId, item => _draftQueue.MarkFailed(item, error), storage);
    }

    /// <summary>
    /// Fails the draft once AttemptCount has reached maxAutoRetries, otherwise asks
    /// DraftQueueService to schedule a retry. Example: with the default 3, AttemptCount 2 schedules
    /// a retry and AttemptCount 3 marks it failed.
    /// </summary>
    public bool ScheduleDraftRetry(string tab, string draftId, string error, int maxAutoRetries = 3, IChatStorageService? storage = null)
    {
        return UpdateDraftItem(tab, draftId, item =>
        {
            if (item == null)
                return false;
            if (item.AttemptCount >= maxAutoRetries)
                return _draftQueue.MarkFailed(item, error);
            return _draftQueue.ScheduleRetry(item, error);
        }, storage);
    }

    public bool ResetDraftToQueued(string tab, string draftId, IChatStorageService? storage = null)
    {
        return UpdateDraftItem(tab, draftId, item => _draftQueue.ResetToQueued(item), storage);
    }

    /// <summary>
    /// Removes every item whose id matches case-insensitively; saves only when at least one was
    /// removed.
    /// </summary>
    public bool RemoveDraft(string tab, string draftId, IChatStorageService? storage = null)
    {
        if (string.IsNullOrWhiteSpace(draftId))
            return false;
        var conv = EnsureCurrentConversation(tab);
        var removed = conv.DraftQueueItems?.RemoveAll(x => string.Equals(x.Id, draftId, StringComparison.OrdinalIgnoreCase)) ?? 0;
        if (removed <= 0)
            return false;
        TouchConversation(storage, tab);
        return true;
    }

    /// <summary>
    /// Flips the flag, persists it and returns the new value.
    /// </summary>
    public bool ToggleExecutionHistory(string tab, IChatStorageService? storage = null)
    {
        var conv = EnsureCurrentConversation(tab);
        conv.ShowExecutionHistory = !conv.ShowExecutionHistory;
        TouchConversation(storage, tab);
        return conv.ShowExecutionHistory;
    }

    /// <summary>
    /// A false sortByRecent stores "activity" as the sort mode.
    /// </summary>
    public void SaveConversationListPreferences(string tab, bool failedOnly, bool runningOnly, bool sortByRecent, IChatStorageService? storage = null)
    {
        var conv = EnsureCurrentConversation(tab);
        conv.ConversationFailedOnlyFilter = failedOnly;
        conv.ConversationRunningOnlyFilter = runningOnly;
        conv.ConversationSortMode = sortByRecent ? "recent" : "activity";
        TouchConversation(storage, tab);
    }

    /// <summary>
    /// Runtime status lives only in memory; nothing here is persisted. Blank status text falls back
    /// to the idle default.
    /// </summary>
    public void SetRuntimeState(bool isStreaming, string statusText, bool isStatusSpinning)
    {
        IsStreaming = isStreaming;
        StatusText = string.IsNullOrWhiteSpace(statusText) ? "대기 중" : statusText;
        IsStatusSpinning = isStatusSpinning;
    }

    /// <summary>
    /// A new key adds an entry stamped with the current time; an existing key keeps its Kind and
    /// StartedAt and only updates Title and Summary.
    /// </summary>
    public void UpsertRuntimeActivity(string key, string kind, string title, string summary)
    {
        var existing = ActiveRuntimeActivities.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            ActiveRuntimeActivities.Add(new RuntimeActivity
            {
                Key = key,
                Kind = kind,
                Title = title,
                Summary = summary,
                StartedAt = DateTime.Now
            });
            return;
        }
        existing.Title = title;
        existing.Summary = summary;
    }

    /// <summary>
    /// LastCompletedSummary only changes when a non-blank completion summary is given, so a blank
    /// one keeps the previous summary.
    /// </summary>
    public void RemoveRuntimeActivity(string key, string? completionSummary = null)
    {
        ActiveRuntimeActivities.RemoveAll(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(completionSummary))
            LastCompletedSummary = completionSummary;
    }

    public void ClearRuntimeActivities(string? completionSummary = null)
    {
        ActiveRuntimeActivities.Clear();
        if (!string.IsNullOrWhiteSpace(completionSummary))
            LastCompletedSummary = completionSummary;
    }

    /// <summary>
    /// Returns null both for a tab with nothing remembered and for any name that normalizes to a
    /// tab without an id.
    /// </summary>
    public string? GetConversationId(string tab)
    {
        TabConversationIds.TryGetValue(NormalizeTab(tab), out var id);
        return id;
    }

    /// <summary>
    /// Maps any tab label to one of the three canonical names; blank or unrecognised input becomes
    /// Chat. Example: "Cowork / Code" compacts to "coworkcode" and is matched as Cowork before the
    /// Code check; "code-tab" compacts to "codetab" and gives Code.
    /// </summary>
    private static string NormalizeTab(string? tab)
    {
        var normalized = (tab ?? "").Trim();
        if (string.IsNullOrEmpty(normalized))
            return "Chat";

        if (normalized.Contains("코워크", StringComparison.OrdinalIgnoreCase))
            return "Cowork";

        // Strips everything but letters and digits and lowercases, so spacing, punctuation and
        // case do not matter.
        var compact = new string(normalized.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        if (compact == "cowork" || compact == "coworkcode" || compact == "coworkcodetab")
            return "Cowork";

        if (normalized.Contains("코드", StringComparison.OrdinalIgnoreCase) || compact == "code" || compact == "codetab")
            return "Code";

        return "Chat";
    }

    /// <summary>
    /// Decides whether an open conversation is still empty enough to be reused by
    /// LoadOrCreateConversation; only messages, events, runs, drafts or pinning count.
    /// </summary>
    private static bool HasActualContent(ChatConversation conv)
    {
        if ((conv.Messages?.Count ?? 0) > 0) return true;
        if ((conv.ExecutionEvents?.Count ?? 0) > 0) return true;
        if ((conv.AgentRunHistory?.Count ?? 0) > 0) return true;
        if ((conv.DraftQueueItems?.Count ?? 0) > 0) return true;
        if (conv.Pinned) return true;
        return false;
    }

    /// <summary>
    /// Wider than HasActualContent: settings, a work folder, a parent link, a preview, or a
    /// category or title differing from the default literals also make the conversation worth
    /// saving. Example: a conversation with no messages but a renamed title is saved.
    /// </summary>
    private static bool HasPersistableContent(ChatConversation conv)
    {
        if ((conv.Messages?.Count ?? 0) > 0) return true;
        if ((conv.ExecutionEvents?.Count ?? 0) > 0) return true;
        if ((conv.AgentRunHistory?.Count ?? 0) > 0) return true;
        if ((conv.DraftQueueItems?.Count ?? 0) > 0) return true;
        if (conv.Pinned) return true;
        if (!string.IsNullOrWhiteSpace(conv.WorkFolder)) return true;
        if (!string.IsNullOrWhiteSpace(conv.SystemCommand)) return true;
        if (!string.IsNullOrWhiteSpace(conv.ParentId)) return true;
        if (!string.IsNullOrWhiteSpace(conv.Permission)) return true;
        if (!string.IsNullOrWhiteSpace(conv.DataUsage)) return true;
        if (!string.IsNullOrWhiteSpace(conv.OutputFormat)) return true;
        if (!string.IsNullOrWhiteSpace(conv.Mood)) return true;
        if (!string.IsNullOrWhiteSpace(conv.Preview)) return true;
        if (!string.Equals(conv.Category, "일반", StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.Equals((conv.Title ?? "").Trim(), "새 대화", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Replaces null lists with empty ones, sorts and merges execution events, keeps the newest
    /// record per run id ordered newest first, and applies both caps. Returns true when anything
    /// changed so callers can decide to write it back.
    /// </summary>
    private static bool NormalizeLoadedConversation(ChatConversation conversation)
    {
        var changed = false;
        conversation.Messages ??= new List<ChatMessage>();
        conversation.ExecutionEvents ??= new List<ChatExecutionEvent>();
        conversation.AgentRunHistory ??= new List<ChatAgentRunRecord>();
        conversation.DraftQueueItems ??= new List<DraftQueueItem>();

        var normalizedExecutionEvents = NormalizeExecutionEventsForResume(conversation.ExecutionEvents);
        // Compares element by element, so a reorder, or a merge that removed an element, counts as
        // a change.
        if (!conversation.ExecutionEvents.SequenceEqual(normalizedExecutionEvents))
        {
            conversation.ExecutionEvents = normalizedExecutionEvents;
            changed = true;
        }
        if (conversation.ExecutionEvents.Count > MaxExecutionEventHistory)
        {
            conversation.ExecutionEvents = conversation.ExecutionEvents
                .Skip(conversation.ExecutionEvents.Count - MaxExecutionEventHistory)
                .ToList();
            changed = true;
        }

        // Runs with a blank RunId get a fresh Guid as their group key, so each stays on its own.
        // Recency is UpdatedAt, or StartedAt when UpdatedAt is unset.
        var normalizedRuns = conversation.AgentRunHistory
            .GroupBy(run => string.IsNullOrWhiteSpace(run.RunId) ? Guid.NewGuid().ToString("N") : run.RunId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(run => run.UpdatedAt == default ? run.StartedAt : run.UpdatedAt)
                .First())
            .OrderByDescending(run => run.UpdatedAt == default ? run.StartedAt : run.UpdatedAt)
            .ToList();
        if (!conversation.AgentRunHistory.SequenceEqual(normalizedRuns))
        {
            conversation.AgentRunHistory = normalizedRuns;
            changed = true;
        }
        if (conversation.AgentRunHistory.Count > MaxAgentRunHistory)
        {
            // The list is newest first here, so Take keeps the most recent runs.
            conversation.AgentRunHistory = conversation.AgentRunHistory.Take(MaxAgentRunHistory).ToList();
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Two events are near duplicates only when run id, type, tool name, trimmed summary
    /// (case-sensitive), file path (null as empty) and success all match and their timestamps are
    /// at most 2 seconds apart in either order. Example: 10:00:00.5 and 10:00:02.4 are 1.9 s apart
    /// and match; 2.1 s apart would not.
    /// </summary>
    private static bool IsNearDuplicateExecutionEvent(ChatExecutionEvent left, ChatExecutionEvent right)
    {
        if (!string.Equals(left.RunId, right.RunId, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(left.Type, right.Type, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(left.ToolName, right.ToolName, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(left.Summary?.Trim(), right.Summary?.Trim(), StringComparison.Ordinal)) return false;
        if (!string.Equals(left.FilePath ?? "", right.FilePath ?? "", StringComparison.OrdinalIgnoreCase)) return false;
        if (left.Success != right.Success) return false;
        return (right.Timestamp - left.Timestamp).Duration() <= TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// 실행 이벤트를 시간순으로 정렬하고 근접한 중복 이벤트를 하나로 병합합니다.
    /// </summary>
    private static List<ChatExecutionEvent> NormalizeExecutionEventsForResume(IEnumerable<ChatExecutionEvent>? source)
    {
        if (source == null)
            return new List<ChatExecutionEvent>();

        // Null events are dropped; equal timestamps are ordered by Iteration, then ElapsedMs.
        var ordered = source
            .Where(evt => evt != null)
            .OrderBy(evt => evt.Timestamp == default ? DateTime.MinValue : evt.Timestamp)
            .ThenBy(evt => evt.Iteration)
            .ThenBy(evt => evt.ElapsedMs)
            .ToList();

        var normalized = new List<ChatExecutionEvent>(ordered.Count);
        foreach (var evt in ordered)
        {
            if (normalized.Count == 0)
            {
                normalized.Add(evt);
                continue;
            }

            var last = normalized[^1];

            // The merge writes into the earlier event, which is one of the input objects, so the
            // caller's event instances are changed in place.
            if (IsNearDuplicateExecutionEvent(last, evt))
            {
                last.Timestamp = evt.Timestamp;
                last.ElapsedMs = Math.Max(last.ElapsedMs, evt.ElapsedMs);
                last.InputTokens = Math.Max(last.InputTokens, evt.InputTokens);
                last.OutputTokens = Math.Max(last.OutputTokens, evt.OutputTokens);
                last.StepCurrent = Math.Max(last.StepCurrent, evt.StepCurrent);
                last.StepTotal = Math.Max(last.StepTotal, evt.StepTotal);
                // Unlike the merge in AppendExecutionEvent, this one also keeps the larger
                // Iteration, copies non-empty Steps into a new list and takes a non-blank
                // ToolInput.
                last.Iteration = Math.Max(last.Iteration, evt.Iteration);
                if (string.IsNullOrWhiteSpace(last.FilePath))
                    last.FilePath = evt.FilePath;
                if (!string.IsNullOrWhiteSpace(evt.Summary) && evt.Summary.Length >= (last.Summary?.Length ?? 0))
                    last.Summary = evt.Summary;
                if (evt.Steps is { Count: > 0 })
                    last.Steps = evt.Steps.ToList();
                if (!string.IsNullOrWhiteSpace(evt.ToolInput))
                    last.ToolInput = evt.ToolInput;
                last.Success = last.Success && evt.Success;
                continue;
            }

            normalized.Add(evt);
        }

        return normalized;
    }

    /// <summary>
    /// Common tail of every mutation: stamps UpdatedAt with local time, records a non-blank id for
    /// the conversation's tab and saves when storage is given. Save errors are swallowed, so
    /// callers report success even if the write failed.
    /// </summary>
    private void TouchConversation(IChatStorageService? storage, string tab)
    {
        var conv = EnsureCurrentConversation(tab);
        conv.UpdatedAt = DateTime.Now;
        var normalizedTab = NormalizeTab(conv.Tab);
        if (!string.IsNullOrWhiteSpace(conv.Id))
            RememberConversation(normalizedTab, conv.Id);
        try
        {
            storage?.Save(conv);
        }
        catch { }
    }

    /// <summary>
    /// Matches the first draft with the id (case-insensitive); a blank id or missing item returns
    /// false. The update callback reports whether it changed anything, and only then is the
    /// conversation touched and saved.
    /// </summary>
    private bool UpdateDraftItem(string tab, string draftId, Func<DraftQueueItem?, bool> update, IChatStorageService? storage)
    {
        if (string.IsNullOrWhiteSpace(draftId))
            return false;
        var conv = EnsureCurrentConversation(tab);
        var item = conv.DraftQueueItems?.FirstOrDefault(x => string.Equals(x.Id, draftId, StringComparison.OrdinalIgnoreCase));
        if (item == null)
            return false;
        if (!update(item))
            return false;
        TouchConversation(storage, tab);
        return true;
    }

    /// <summary>
    /// Trims, then cuts to max characters and appends "…". Example: a 25-character reason with max
    /// 18 keeps 18 characters plus the ellipsis; a short text is returned trimmed.
    /// </summary>
    private static string Truncate(string text, int max)
    {
        var value = text?.Trim() ?? "";
        return value.Length <= max ? value : value[..max] + "…";
    }
}
