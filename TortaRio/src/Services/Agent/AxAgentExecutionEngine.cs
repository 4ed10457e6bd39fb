/*
 * Turns a stored conversation into the message list sent to a model, chooses between an agent loop
 * and a plain model call based on the run tab, and records results back into session state.
 * PrepareExecution resolves the mode, stacks the system prompts and builds a cloned message list,
 * so file context, images and system messages never touch the stored conversation.
 * ExecutePreparedAsync passes that list to one of two runners supplied by the caller. Afterwards,
 * the finalize and normalize methods turn cancellation, errors or empty output into display text.
 * CommitAssistantMessage and the append methods then write to the session, restoring which
 * conversation is current when a different tab was changed.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

/// <summary>
/// The class has no fields, so one instance can serve any number of turns; all state lives in the
/// session, storage and conversations passed in.
/// </summary>
public sealed class AxAgentExecutionEngine
{
    public sealed record PreparedTurn(List<ChatMessage> Messages);

    /// <summary>
    /// UseStreamingTransport can only be true when UseAgentLoop is false; TaskSystemPrompt becomes
    /// the last prompt in the stack.
    /// </summary>
    public sealed record ExecutionMode(bool UseAgentLoop, bool UseStreamingTransport, string? TaskSystemPrompt);

    /// <summary>
    /// Messages already begins with the PromptStack entries as system messages; PromptStack is kept
    /// separately alongside them.
    /// </summary>
    public sealed record PreparedExecution(
        ExecutionMode Mode,
        IReadOnlyList<string> PromptStack,
        List<ChatMessage> Messages);

    /// <summary>
    /// FailureReason is null on success, and Cancelled is true only on the cancellation path.
    /// </summary>
    public sealed record FinalizedContent(string Content, bool Cancelled, string? FailureReason);

    /// <summary>
    /// CurrentConversation is what the session should show afterwards; UpdatedConversation is what
    /// the mutation returned, and both are the same object when the target tab is the active tab.
    /// </summary>
    public sealed record SessionMutationResult(
        ChatConversation CurrentConversation,
        ChatConversation UpdatedConversation);

    /// <summary>
    /// Order is conversation prompt, then slash prompt, then task prompt; blank entries are skipped
    /// and the rest are trimmed, so ("  A ", "", "T") yields ["A", "T"].
    /// </summary>
    public IReadOnlyList<string> BuildPromptStack(
        string? conversationSystem,
        string? slashSystem,
        string? taskSystem = null)
    {
        var prompts = new List<string>();
        if (!string.IsNullOrWhiteSpace(conversationSystem))
            prompts.Add(conversationSystem.Trim());
        if (!string.IsNullOrWhiteSpace(slashSystem))
            prompts.Add(slashSystem.Trim());
        if (!string.IsNullOrWhiteSpace(taskSystem))
            prompts.Add(taskSystem.Trim());
        return prompts;
    }

    /// <summary>
    /// Tab names match case-insensitively, so "code" selects the Code branch. Agent tabs force
    /// streaming off whatever the setting; for example ("code", true, …) gives (true, false,
    /// codeSystemPrompt).
    /// </summary>
    public ExecutionMode ResolveExecutionMode(
        string runTab,
        bool streamingEnabled,
        string resolvedService,
        string? coworkSystemPrompt,
        string? codeSystemPrompt)
    {
        if (string.Equals(runTab, "Cowork", StringComparison.OrdinalIgnoreCase))
            return new ExecutionMode(true, false, coworkSystemPrompt);
        if (string.Equals(runTab, "Code", StringComparison.OrdinalIgnoreCase))
            return new ExecutionMode(true, false, codeSystemPrompt);
        return new ExecutionMode(false, streamingEnabled, null);
    }

    public PreparedExecution PrepareExecution(
        ChatConversation conversation,
        string runTab,
        bool streamingEnabled,
        string resolvedService,
        string? conversationSystem,
        string? slashSystem,
        string? coworkSystemPrompt,
        string? codeSystemPrompt,
        string? fileContext = null,
        IReadOnlyList<ImageAttachment>? images = null)
    {
        // The mode must be resolved first, because its TaskSystemPrompt feeds into the prompt
        // stack on the next line.
        var mode = ResolveExecutionMode(runTab, streamingEnabled, resolvedService, coworkSystemPrompt, codeSystemPrompt);
        var promptStack = BuildPromptStack(conversationSystem, slashSystem, mode.TaskSystemPrompt);
        var prepared = PrepareTurn(conversation, promptStack, fileContext, images);
        return new PreparedExecution(mode, promptStack, prepared.Messages);
    }

    /// <summary>
    /// The runner's task is returned without awaiting, so its exceptions and cancellation reach the
    /// caller unchanged.
    /// </summary>
    public Task<string> ExecutePreparedAsync(
        PreparedExecution prepared,
        Func<IReadOnlyList<ChatMessage>, CancellationToken, Task<string>> agentLoopRunner,
        Func<IReadOnlyList<ChatMessage>, CancellationToken, Task<string>> llmRunner,
        CancellationToken cancellationToken)
    {
        return prepared.Mode.UseAgentLoop
            ? agentLoopRunner(prepared.Messages, cancellationToken)
            : llmRunner(prepared.Messages, cancellationToken);
    }

    public PreparedTurn PrepareTurn(
        ChatConversation conversation,
        IEnumerable<string> systemPrompts,
        string? fileContext = null,
        IReadOnlyList<ImageAttachment>? images = null)
    {
        // Only role, content, timestamp, attached files, images and run id are copied; any other
        // property keeps its default on the clone. Edits below therefore never reach
        // conversation.Messages.
        var messages = conversation.Messages.Select(CloneMessage).ToList();

        if (!string.IsNullOrWhiteSpace(fileContext))
        {
            // File context is appended to the last user message with no separator; if there is no
            // user message, it is dropped.
            var lastUserIdx = messages.FindLastIndex(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase));
            if (lastUserIdx >= 0)
                messages[lastUserIdx].Content = (messages[lastUserIdx].Content ?? "") + fileContext;
        }

        // Images replace, rather than extend, any images already on the last user message.
        if (images is { Count: > 0 })
        {
            var lastUserIdx = messages.FindLastIndex(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase));
            if (lastUserIdx >= 0)
                messages[lastUserIdx].Images = images.Select(CloneImage).ToList();
        }

        // Filtering runs again because callers may pass any sequence of prompts, not only
        // BuildPromptStack's output.
        var filteredPrompts = systemPrompts
            .Where(prompt => !string.IsNullOrWhiteSpace(prompt))
            .Select(prompt => prompt.Trim())
            .ToList();

        // Walking backwards while inserting at index 0 keeps the original order: prompts [A, B]
        // insert B, then A, giving [A, B, ...].
        for (var i = filteredPrompts.Count - 1; i >= 0; i--)
        {
            messages.Insert(0, new ChatMessage
            {
                Role = "system",
                Content = filteredPrompts[i],
            });
        }

        return new PreparedTurn(messages);
    }

    public ChatMessage CommitAssistantMessage(
        ChatSessionStateService session,
        ChatConversation conversation,
        string tab,
        string content,
        int promptTokens = 0,
        int completionTokens = 0,
        long? responseElapsedMs = null,
        string? metaRunId = null,
        IChatStorageService? storage = null)
    {
        // Negative token counts clamp to 0, an elapsed time of zero or less is stored as null, and
        // a blank run id becomes null.
        var message = new ChatMessage
        {
            Role = "assistant",
            Content = content,
            PromptTokens = Math.Max(0, promptTokens),
            CompletionTokens = Math.Max(0, completionTokens),
            ResponseElapsedMs = responseElapsedMs is > 0 ? responseElapsedMs : null,
            MetaRunId = string.IsNullOrWhiteSpace(metaRunId) ? null : metaRunId,
        };

        if (session != null)
        {
            // When the session has no current conversation, or the current one has the same id,
            // the message goes through the session with saving deferred. Otherwise it goes
            // straight onto the given conversation, which is saved at once if storage is provided.
            if (session.CurrentConversation == null ||
                string.Equals(session.CurrentConversation.Id, conversation.Id, StringComparison.Ordinal))
            {
                session.AppendMessage(tab, message, storage, saveImmediately: false);
            }
            else
            {
                conversation.Messages.Add(message);
                conversation.UpdatedAt = DateTime.Now;
                storage?.Save(conversation);
            }

            return message;
        }

        // Without a session, the message is added in memory only, even when storage was passed.
        conversation.Messages.Add(message);
        conversation.UpdatedAt = DateTime.Now;
        return message;
    }

    public string FinalizeAssistantTurn(
        ChatSessionStateService session,
        ChatConversation conversation,
        string tab,
        string content,
        int promptTokens = 0,
        int completionTokens = 0,
        long? responseElapsedMs = null,
        string? metaRunId = null,
        IChatStorageService? storage = null)
    {
        // Normalizing runs before the commit so an empty reply is replaced by a completion
        // message. The tab check here is case-sensitive, unlike ResolveExecutionMode.
        var normalized = NormalizeAssistantContentForUi(conversation, tab, content);
        if (tab is "Cowork" or "Code")
            conversation.ShowExecutionHistory = false;
        CommitAssistantMessage(session, conversation, tab, normalized, promptTokens, completionTokens, responseElapsedMs, metaRunId, storage);
        return normalized;
    }

    /// <summary>
    /// Cancellation takes priority over an error when both are set. Any partial content is kept,
    /// and a placeholder is used only when it is blank.
    /// </summary>
    public FinalizedContent FinalizeExecutionContentForUi(
        string? currentContent,
        Exception? error = null,
        bool cancelled = false)
    {
        if (cancelled)
            return new FinalizedContent(string.IsNullOrWhiteSpace(currentContent) ? "(취소됨)" : currentContent, true, "사용자가 작업을 중단했습니다.");

        if (error != null)
            return new FinalizedContent($"오류: {error.Message}", false, error.Message);

        return new FinalizedContent(currentContent ?? string.Empty, false, null);
    }

    public string NormalizeAssistantContentForUi(ChatConversation conversation, string runTab, string? content)
    {
        // Non-blank content is returned untrimmed. For agent tabs, the strict builder runs first
        // and a fixed notice covers a null result; other tabs use the fallback builder, which
        // always returns text.
        if (!string.IsNullOrWhiteSpace(content))
            return content;

        if (runTab is "Cowork" or "Code")
            return TryBuildStrictExecutionCompletionMessage(conversation, runTab)
                ?? "(실행은 종료되었지만 최종 요약 응답이 비어 있습니다. 실행 로그를 확인하세요.)";

        return BuildFallbackCompletionMessage(conversation, runTab);
    }

    /// <summary>
    /// Same branching as FinalizeExecutionContentForUi, except the error text gets a warning-sign
    /// prefix.
    /// </summary>
    public FinalizedContent FinalizeExecutionContent(
        string? currentContent,
        Exception? error = null,
        bool cancelled = false)
    {
        if (cancelled)
            return new FinalizedContent(string.IsNullOrWhiteSpace(currentContent) ? "(취소됨)" : currentContent, true, "사용자가 작업을 중단했습니다.");

        if (error != null)
            return new FinalizedContent($"⚠ 오류: {error.Message}", false, error.Message);

        return new FinalizedContent(currentContent ?? string.Empty, false, null);
    }

    public SessionMutationResult AppendExecutionEvent(
        ChatSessionStateService session,
        IChatStorageService storage,
        ChatConversation? activeConversation,
        string activeTab,
        string targetTab,
        AgentEvent evt)
    {
        // The session receives the normalized target tab name, not the raw value.
        return ApplyConversationMutation(
            session,
            storage,
            activeConversation,
            activeTab,
            targetTab,
            normalizedTarget => session.AppendExecutionEvent(normalizedTarget, evt));
    }

    public SessionMutationResult AppendAgentRun(
        ChatSessionStateService session,
        IChatStorageService storage,
        ChatConversation? activeConversation,
        string activeTab,
        string targetTab,
        AgentEvent evt,
        string status,
        string? summary)
    {
        // Same restore logic as AppendExecutionEvent, but the mutation records a run with its
        // status and summary.
        return ApplyConversationMutation(
            session,
            storage,
            activeConversation,
            activeTab,
            targetTab,
            normalizedTarget => session.AppendAgentRun(normalizedTarget, evt, status, summary));
    }

    /// <summary>
    /// Follows the same three-step order as NormalizeAssistantContentForUi.
    /// </summary>
    public string NormalizeAssistantContent(ChatConversation conversation, string runTab, string? content)
    {
        if (!string.IsNullOrWhiteSpace(content))
            return content;

        if (runTab is "Cowork" or "Code")
            return TryBuildStrictExecutionCompletionMessage(conversation, runTab)
                ?? "(실행은 종료되었지만 최종 요약 응답이 비어 있습니다. 실행 로그를 확인하세요.)";

        return BuildFallbackCompletionMessage(conversation, runTab);
    }

    private static string BuildFallbackCompletionMessage(ChatConversation conversation, string runTab)
    {
        // TryBuildEvidenceBackedCompletionMessage returns a non-null string on every path, so the
        // placeholder here is only a guard.
        return TryBuildEvidenceBackedCompletionMessage(conversation, runTab) ?? "(빈 응답)";
    }

    private static string? TryBuildEvidenceBackedCompletionMessage(ChatConversation conversation, string runTab)
    {
        // The switch is case-sensitive, so only exactly "Cowork" or "Code" gets a prefix.
        var prefix = runTab switch
        {
            "Cowork" => "코워크 작업이 완료되었습니다.",
            "Code" => "코드 작업이 완료되었습니다.",
            _ => null
        };

        // Null ExecutionEvents counts as empty. The newest event with a file path wins, and since
        // OrderByDescending is stable, timestamp ties keep the earlier list order.
        var artifactEvent = (conversation.ExecutionEvents ?? [])
            .Where(evt => !string.IsNullOrWhiteSpace(evt.FilePath) && IsEvidenceEventType(evt.Type))
            .OrderByDescending(evt => evt.Timestamp)
            .FirstOrDefault();
        if (artifactEvent != null)
        {
            // Without a summary, the body is just the file line; with one, it is the summary
            // followed by a path line.
            var body = string.IsNullOrWhiteSpace(artifactEvent.Summary)
                ? $"생성된 파일: {artifactEvent.FilePath}"
                : $"{artifactEvent.Summary}\n경로: {artifactEvent.FilePath}";
            return prefix == null ? body : $"{prefix}\n\n{body}";
        }

        // With no file event, the newest summary that is neither a lifecycle event nor internal
        // progress text is used instead.
        var latestSummary = (conversation.ExecutionEvents ?? [])
            .Where(evt => !string.IsNullOrWhiteSpace(evt.Summary) && IsEvidenceEventType(evt.Type) && !IsInternalExecutionSummary(evt.Summary))
            .OrderByDescending(evt => evt.Timestamp)
            .Select(evt => evt.Summary.Trim())
            .FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(latestSummary))
            return prefix == null ? latestSummary : $"{prefix}\n\n{latestSummary}";

        // With no evidence at all, agent tabs still get their prefix and other tabs get the
        // empty-reply placeholder.
        return prefix ?? "(빈 응답)";
    }

    /// <summary>
    /// Searches the same way as TryBuildEvidenceBackedCompletionMessage but with the strict
    /// filters, and returns null when nothing qualifies so the caller can supply its own notice.
    /// </summary>
    private static string? TryBuildStrictExecutionCompletionMessage(ChatConversation conversation, string runTab)
    {
        var prefix = runTab switch
        {
            "Cowork" => "코워크 작업이 완료되었습니다.",
            "Code" => "코드 작업이 완료되었습니다.",
            _ => null
        };

        var artifactEvent = (conversation.ExecutionEvents ?? [])
            .Where(evt => !string.IsNullOrWhiteSpace(evt.FilePath) && IsStrictExecutionArtifactType(evt.Type))
            .OrderByDescending(evt => evt.Timestamp)
            .FirstOrDefault();
        if (artifactEvent != null)
        {
            var body = string.IsNullOrWhiteSpace(artifactEvent.Summary)
                ? $"생성된 파일: {artifactEvent.FilePath}"
                : $"{artifactEvent.Summary}\n경로: {artifactEvent.FilePath}";
            return prefix == null ? body : $"{prefix}\n\n{body}";
        }

        // The strict internal-summary filter drops every summary starting with "LLM", which is
        // broader than the non-strict filter's prefix.
        var latestSummary = (conversation.ExecutionEvents ?? [])
            .Where(evt => !string.IsNullOrWhiteSpace(evt.Summary) && IsStrictExecutionArtifactType(evt.Type) && !IsStrictExecutionInternalSummary(evt.Summary))
            .OrderByDescending(evt => evt.Timestamp)
            .Select(evt => evt.Summary.Trim())
            .FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(latestSummary))
            return prefix == null ? latestSummary : $"{prefix}\n\n{latestSummary}";

        return null;
    }

    /// <summary>
    /// Images are copied one by one through CloneImage, and AttachedFiles becomes a new list
    /// holding the same elements.
    /// </summary>
    private static ChatMessage CloneMessage(ChatMessage source) => new()
    {
        Role = source.Role,
        Content = source.Content,
        Timestamp = source.Timestamp,
        AttachedFiles = source.AttachedFiles?.ToList(),
        Images = source.Images?.Select(CloneImage).ToList(),
        MetaRunId = source.MetaRunId,
    };

    private static ImageAttachment CloneImage(ImageAttachment source) => new()
    {
        Base64 = source.Base64,
        MimeType = source.MimeType,
        FileName = source.FileName,
    };

    /// <summary>
    /// Every type except the four session-lifecycle types counts as evidence, including a null
    /// type.
    /// </summary>
    internal static bool IsEvidenceEventType(string? type)
    {
        return !string.Equals(type, "UserPromptSubmit", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(type, "Paused", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(type, "Resumed", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(type, "SessionStart", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Flags progress text so it is not shown as a final answer. The "[System:" check here is
    /// case-sensitive, and text containing both the "반복 " token and a slash also counts.
    /// </summary>
    internal static bool IsInternalExecutionSummary(string? summary)
    {
        if (string.IsNullOrWhiteSpace(summary))
            return false;

        return summary.StartsWith("LLM에 요청 중", StringComparison.OrdinalIgnoreCase)
            || summary.StartsWith("도구 미호출 루프", StringComparison.OrdinalIgnoreCase)
            || summary.StartsWith("강제 실행 유도", StringComparison.OrdinalIgnoreCase)
            || summary.StartsWith("읽기 전용 도구", StringComparison.OrdinalIgnoreCase)
            || summary.StartsWith("병렬 실행", StringComparison.OrdinalIgnoreCase)
            || summary.StartsWith("Self-Reflection", StringComparison.OrdinalIgnoreCase)
            || summary.StartsWith("일시적 LLM 오류", StringComparison.OrdinalIgnoreCase)
            || summary.StartsWith("컨텍스트 한도 초과", StringComparison.OrdinalIgnoreCase)
            || (summary.Contains("반복 ") && summary.Contains('/'))
            || summary.Contains("[System:");
    }

    internal static bool IsStrictExecutionArtifactType(string? type)
    {
        // Excludes the same four lifecycle types as IsEvidenceEventType.
        return !string.Equals(type, "UserPromptSubmit", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(type, "Paused", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(type, "Resumed", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(type, "SessionStart", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike IsInternalExecutionSummary, this matches any summary starting with "LLM", has no
    /// token-plus-slash rule, and matches "[System:" case-insensitively.
    /// </summary>
    internal static bool IsStrictExecutionInternalSummary(string summary)
    {
        if (string.IsNullOrWhiteSpace(summary))
            return false;

        return summary.StartsWith("LLM", StringComparison.OrdinalIgnoreCase)
               || summary.StartsWith("도구 미호출 루프", StringComparison.OrdinalIgnoreCase)
               || summary.StartsWith("강제 실행 유도", StringComparison.OrdinalIgnoreCase)
               || summary.StartsWith("읽기 전용 도구", StringComparison.OrdinalIgnoreCase)
               || summary.StartsWith("병렬 실행", StringComparison.OrdinalIgnoreCase)
               || summary.StartsWith("Self-Reflection", StringComparison.OrdinalIgnoreCase)
               || summary.StartsWith("일시적 LLM 오류", StringComparison.OrdinalIgnoreCase)
               || summary.StartsWith("컨텍스트 한도 초과", StringComparison.OrdinalIgnoreCase)
               || summary.Contains("[System:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs the mutation for the target tab, then decides which conversation the session should
    /// show for the active tab. Candidates are tried in order: the caller's active conversation,
    /// the session's previous current conversation, a conversation loaded by the active tab's
    /// stored id, and finally one loaded or created.
    /// </summary>
    private static SessionMutationResult ApplyConversationMutation(
        ChatSessionStateService session,
        IChatStorageService storage,
        ChatConversation? activeConversation,
        string activeTab,
        string targetTab,
        Func<string, ChatConversation> mutate)
    {
        var normalizedTarget = NormalizeTabName(targetTab);
        var normalizedActiveTab = NormalizeTabName(activeTab);

        // When both tabs normalize to the same name, the mutated conversation simply becomes
        // current.
        if (string.Equals(normalizedTarget, normalizedActiveTab, StringComparison.OrdinalIgnoreCase))
        {
            var mutatedCurrent = mutate(normalizedTarget);
            session.CurrentConversation = mutatedCurrent;
            return new SessionMutationResult(mutatedCurrent, mutatedCurrent);
        }

        // Both are captured before mutate runs, so the checks below see the state as it was before
        // this call.
        var preservedActive = activeConversation;
        var preservedCurrent = session.CurrentConversation;
        var updated = mutate(normalizedTarget);

        // A candidate is reused only if its own tab normalizes to the active tab, so a
        // conversation from another tab is never shown.
        if (preservedActive != null && string.Equals(NormalizeTabName(preservedActive.Tab), normalizedActiveTab, StringComparison.OrdinalIgnoreCase))
        {
            session.CurrentConversation = preservedActive;
            return new SessionMutationResult(preservedActive, updated);
        }

        if (preservedCurrent != null && string.Equals(NormalizeTabName(preservedCurrent.Tab), normalizedActiveTab, StringComparison.OrdinalIgnoreCase))
        {
            session.CurrentConversation = preservedCurrent;
            return new SessionMutationResult(preservedCurrent, updated);
        }

        // A blank id skips the storage lookup and falls through to load-or-create.
        var activeConversationId = session.GetConversationId(normalizedActiveTab);
        var activeConversationLoaded = string.IsNullOrWhiteSpace(activeConversationId)
            ? null
            : storage.Load(activeConversationId);
        if (activeConversationLoaded != null)
        {
            session.CurrentConversation = activeConversationLoaded;
            return new SessionMutationResult(activeConversationLoaded, updated);
        }

        var fallbackActive = session.LoadOrCreateConversation(
            normalizedActiveTab,
            storage,
            GetFallbackSettings());
        session.CurrentConversation = fallbackActive;
        return new SessionMutationResult(fallbackActive, updated);
    }

    /// <summary>
    /// Uses the running App's settings instance when there is one, and otherwise builds a new
    /// SettingsService.
    /// </summary>
    private static SettingsService GetFallbackSettings()
    {
        if (System.Windows.Application.Current is App app)
            return app.SettingsService;
        return new SettingsService();
    }

    /// <summary>
    /// Maps free-form tab labels onto "Chat", "Cowork" or "Code". For example, null or blank gives
    /// Chat, "Cowork Code" compacts to "coworkcode" and gives Cowork, "Code Tab" compacts to
    /// "codetab" and gives Code, and "codex" gives Chat.
    /// </summary>
    private static string NormalizeTabName(string? tab)
    {
        var value = (tab ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(value))
            return "Chat";

        // The Korean Cowork check runs before the Code checks, so a label containing both words
        // maps to Cowork.
        if (value.Contains("코워크", StringComparison.OrdinalIgnoreCase))
            return "Cowork";

        var compact = new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        if (compact is "cowork" or "coworkcode" or "coworkcodetab")
            return "Cowork";

        if (value.Contains("코드", StringComparison.OrdinalIgnoreCase) ||
            compact is "code" or "codetab")
            return "Code";

        return "Chat";
    }
}
