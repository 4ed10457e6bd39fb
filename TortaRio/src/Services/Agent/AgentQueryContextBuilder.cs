/*
 * Builds the message list sent for an agent query from a chat history. It finds the latest
 * compaction boundary and drops older non-system messages while keeping every system message. It
 * works on copies, so the source messages are left untouched, and may insert a system note
 * summarizing what the window carries. It then trims old tool results through
 * AgentToolResultBudget. The order matters: window start, tool-pair adjustment, copying, note
 * injection, then budgeting, with token estimates taken just before and after the budget step.
 */
using TortaRio.Models;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TortaRio.Services.Agent;

public static class AgentQueryContextBuilder
{
    /// <summary>
    /// Number of newest non-system messages whose tool results AgentToolResultBudget.Apply leaves
    /// untouched.
    /// </summary>
    private const int ProtectedRecentNonSystemMessages = 8;
    /// <summary>
    /// MetaKind tag of the injected note; InjectPostCompactContextMessage checks for it so a window
    /// never gets a second one.
    /// </summary>
    private const string PostCompactContextMetaKind = "post_compact_context";

    public static AgentQueryContextWindowResult Build(IReadOnlyList<ChatMessage> sourceMessages)
    {
        // Empty history short-circuits with an all-zero result and an empty, non-null Messages
        // list.
        if (sourceMessages.Count == 0)
        {
            return new AgentQueryContextWindowResult
            {
                Messages = new List<ChatMessage>(),
                SourceMessageCount = 0,
                ViewMessageCount = 0,
                WindowStartIndex = 0,
                BoundaryApplied = false,
                ToolPairExpanded = false,
                PreservedToolPairCount = 0,
                TruncatedToolResultCount = 0,
                TokensBeforeBudget = 0,
                TokensAfterBudget = 0,
            };
        }

        // startIndex is the index of the last boundary marker, or 0 when there is none, in which
        // case the whole history stays in view.
        var startIndex = FindWindowStartIndex(sourceMessages, out var boundaryApplied);
        // The helper may move the start earlier, and toolPairExpanded records that it did; for
        // example, a start of 12 adjusted to 10 gives true.
        var adjustedStartIndex = AgentMessageInvariantHelper.AdjustStartIndexForToolPairs(sourceMessages, startIndex, out var preservedToolPairCount);
        var toolPairExpanded = adjustedStartIndex < startIndex;

        var messages = new List<ChatMessage>(sourceMessages.Count);
        for (var i = 0; i < sourceMessages.Count; i++)
        {
            // System messages survive even when they sit before the window start; only non-system
            // ones before adjustedStartIndex are dropped, and relative order is kept. The boundary
            // marker at startIndex itself stays in view.
            if (!string.Equals(sourceMessages[i].Role, "system", StringComparison.OrdinalIgnoreCase)
                && i < adjustedStartIndex)
                continue;

            // Cloning lets the budget step replace and shorten entries without touching the
            // caller's list or its ChatMessage objects.
            messages.Add(CloneMessage(sourceMessages[i]));
        }

        // The note is added only when a boundary actually cut the history.
        if (boundaryApplied)
            InjectPostCompactContextMessage(messages);

        // Measured after the injection, so both token counts include the note and their difference
        // reflects only tool-result truncation.
        var tokensBeforeBudget = TokenEstimator.EstimateMessages(messages);
        // These literals equal AgentToolResultBudget's default limits; Apply swaps truncated
        // entries into messages in place.
        var budgetResult = AgentToolResultBudget.Apply(
            messages,
            ProtectedRecentNonSystemMessages,
            softCharLimit: 900,
            aggregateBudgetChars: 7500);
        var tokensAfterBudget = TokenEstimator.EstimateMessages(messages);

        return new AgentQueryContextWindowResult
        {
            Messages = messages,
            SourceMessageCount = sourceMessages.Count,
            ViewMessageCount = messages.Count,
            WindowStartIndex = adjustedStartIndex,
            BoundaryApplied = boundaryApplied,
            ToolPairExpanded = toolPairExpanded,
            PreservedToolPairCount = preservedToolPairCount,
            TruncatedToolResultCount = budgetResult.TruncatedCount,
            TokensBeforeBudget = tokensBeforeBudget,
            TokensAfterBudget = tokensAfterBudget
        };
    }

    /// <summary>
    /// Scans from the end so the newest marker wins; with markers at 3 and 9, the window starts at
    /// 9.
    /// </summary>
    private static int FindWindowStartIndex(IReadOnlyList<ChatMessage> sourceMessages, out bool boundaryApplied)
    {
        for (var i = sourceMessages.Count - 1; i >= 0; i--)
        {
            if (!IsQueryBoundaryMarker(sourceMessages[i]))
                continue;

            boundaryApplied = true;
            return i;
        }

        boundaryApplied = false;
        return 0;
    }

    /// <summary>
    /// A message is a boundary when its MetaKind is one of three values (case-insensitive), or else
    /// when its content starts with one of four fixed bracketed Korean headings (ordinal,
    /// case-sensitive); null fields count as empty.
    /// </summary>
    private static bool IsQueryBoundaryMarker(ChatMessage message)
    {
        var metaKind = message.MetaKind ?? "";
        if (metaKind.Equals("microcompact_boundary", StringComparison.OrdinalIgnoreCase)
            || metaKind.Equals("session_memory_compaction", StringComparison.OrdinalIgnoreCase)
            || metaKind.Equals("collapsed_boundary", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var content = message.Content ?? "";
        return content.StartsWith("[이전 대화 요약", StringComparison.Ordinal)
            || content.StartsWith("[세션 메모리 압축", StringComparison.Ordinal)
            || content.StartsWith("[이전 실행 묶음 압축", StringComparison.Ordinal)
            || content.StartsWith("[이전 압축 경계 병합", StringComparison.Ordinal);
    }

    /// <summary>
    /// Copies every listed field into a new ChatMessage, giving file lists and images new
    /// collections and objects so later edits don't reach the source; a non-null contentOverride
    /// replaces Content.
    /// </summary>
    private static ChatMessage CloneMessage(ChatMessage source, string? contentOverride = null)
    {
        return new ChatMessage
        {
            MsgId = source.MsgId,
            Role = source.Role,
            Content = contentOverride ?? source.Content,
            Timestamp = source.Timestamp,
            AttachedFiles = source.AttachedFiles?.ToList(),
            Images = source.Images?.Select(image => new ImageAttachment
            {
                Base64 = image.Base64,
                MimeType = image.MimeType,
                FileName = image.FileName
            }).ToList(),
            MetaKind = source.MetaKind,
            MetaRunId = source.MetaRunId,
            Feedback = source.Feedback,
            ResponseElapsedMs = source.ResponseElapsedMs,
            PromptTokens = source.PromptTokens,
            CompletionTokens = source.CompletionTokens
        };
    }

    /// <summary>
    /// Builds a short text note of what the window carries (summary boundaries, branch context,
    /// tool history, recent tool names, file paths, image count) and inserts it as a system message
    /// after the leading system messages.
    /// </summary>
    private static void InjectPostCompactContextMessage(List<ChatMessage> messages)
    {
        if (messages.Count == 0)
            return;

        // Skips when a note is already present, e.g. one carried over from the source history.
        if (messages.Any(m => string.Equals(m.MetaKind, PostCompactContextMetaKind, StringComparison.OrdinalIgnoreCase)))
            return;

        // Reversing before Distinct keeps the newest occurrence of each path; paths [a, b, A, c]
        // become [c, A, b], then at most five are kept.
        var recentFiles = messages
            .SelectMany(m => m.AttachedFiles ?? Enumerable.Empty<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Reverse()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToList();

        var imageCount = messages.Sum(m => m.Images?.Count ?? 0);
        // Counts by MetaKind only; content-prefix markers accepted by IsQueryBoundaryMarker are
        // not counted here.
        var boundaryCount = messages.Count(m =>
            string.Equals(m.MetaKind, "microcompact_boundary", StringComparison.OrdinalIgnoreCase)
            || string.Equals(m.MetaKind, "session_memory_compaction", StringComparison.OrdinalIgnoreCase)
            || string.Equals(m.MetaKind, "collapsed_boundary", StringComparison.OrdinalIgnoreCase));
        var branchContextCount = messages.Count(m =>
            string.Equals(m.MetaKind, "branch_context", StringComparison.OrdinalIgnoreCase));
        // Tool history is detected by the JSON prefix of the content, either tool-use blocks or a
        // tool result.
        var toolHistoryCount = messages.Count(m =>
            (m.Content ?? "").StartsWith("{\"_tool_use_blocks\"", StringComparison.Ordinal)
            || (m.Content ?? "").StartsWith("{\"type\":\"tool_result\"", StringComparison.Ordinal));

        // The role filter here is an exact, case-sensitive match on user; the newest four distinct
        // tool names are kept, most recent first.
        var recentToolNames = messages
            .Where(m => m.Role == "user")
            .Select(m => TryExtractToolResultToolName(m, out var toolName) ? toolName : "")
            .Where(toolName => !string.IsNullOrWhiteSpace(toolName))
            .Reverse()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToList();

        // With nothing to report, no note is inserted.
        if (recentFiles.Count == 0 && imageCount == 0 && boundaryCount == 0 && toolHistoryCount == 0 && branchContextCount == 0 && recentToolNames.Count == 0)
            return;

        var parts = new List<string>
        {
            "[post-compact context]"
        };

        if (boundaryCount > 0)
            parts.Add($"restored compact summaries: {boundaryCount}");
        if (branchContextCount > 0)
            parts.Add($"restored branch context: {branchContextCount}");
        if (toolHistoryCount > 0)
            parts.Add($"restored tool history blocks: {toolHistoryCount}");
        if (recentToolNames.Count > 0)
            parts.Add("restored recent tools: " + string.Join(", ", recentToolNames));
        if (recentFiles.Count > 0)
            parts.Add("restored file refs: " + string.Join(", ", recentFiles));
        if (imageCount > 0)
            parts.Add($"restored image refs: {imageCount}");

        // Inserting after the leading run of system messages keeps them first; with [system,
        // system, user] the note lands at index 2.
        var insertIndex = 0;
        while (insertIndex < messages.Count
               && string.Equals(messages[insertIndex].Role, "system", StringComparison.OrdinalIgnoreCase))
        {
            insertIndex++;
        }

        // The note has no MsgId and a local-time timestamp, and repeats the file list as its
        // attached files.
        messages.Insert(insertIndex, new ChatMessage
        {
            Role = "system",
            MetaKind = PostCompactContextMetaKind,
            Content = string.Join("\n", parts),
            Timestamp = DateTime.Now,
            AttachedFiles = recentFiles.Count > 0 ? recentFiles : null
        });
    }

    /// <summary>
    /// Returns true only for a user message whose content starts with the tool_result JSON prefix
    /// and holds a non-blank string tool_name. Malformed JSON, or a tool_name that is not a JSON
    /// string (GetString throws), falls into the empty catch and yields false with an empty name.
    /// </summary>
    private static bool TryExtractToolResultToolName(ChatMessage message, out string toolName)
    {
        toolName = "";
        if (!string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(message.Content)
            || !message.Content.StartsWith("{\"type\":\"tool_result\"", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(message.Content);
            if (doc.RootElement.TryGetProperty("tool_name", out var toolNameEl))
            {
                toolName = toolNameEl.GetString() ?? "";
                return !string.IsNullOrWhiteSpace(toolName);
            }
        }
        catch
        {
        }

        return false;
    }
}
