/*
 * Shrinks old tool-result messages so a conversation fits a character budget. Apply walks the
 * messages before a protected tail of recent non-system messages and sums tool-result lengths
 * oldest first. An entry over the per-result limit, or any entry once the running total passes the
 * aggregate budget, is replaced in its list slot by a copy whose JSON content is cut to a head and
 * tail. TruncateToolResultJson and CreateClearedToolResultJson rebuild tool_result JSON with only
 * its type, id, name and new content.
 */
using System.Linq;
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

/// <summary>
/// Counters from one Apply call; all stay zero when the protected tail covers every non-system
/// message.
/// </summary>
public sealed class AgentToolResultBudgetResult
{
    public int TruncatedCount { get; set; }
    public int ProcessedCount { get; set; }
    public int TotalCharsBefore { get; set; }
}

public static class AgentToolResultBudget
{
    public const int DefaultSoftCharLimit = 900;
    public const int DefaultAggregateBudgetChars = 7_500;

    /// <summary>
    /// Mutates messages only by replacing list entries, never the ChatMessage objects themselves.
    /// </summary>
    public static AgentToolResultBudgetResult Apply(
        List<ChatMessage> messages,
        int protectedRecentNonSystemMessages,
        int softCharLimit = DefaultSoftCharLimit,
        int aggregateBudgetChars = DefaultAggregateBudgetChars)
    {
        var result = new AgentToolResultBudgetResult();
        var nonSystemIndexes = messages
            .Select((message, index) => new { message, index })
            .Where(x => !string.Equals(x.message.Role, "system", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.index)
            .ToList();

        // With eight protected and eight or fewer non-system messages, nothing is eligible.
        if (nonSystemIndexes.Count <= protectedRecentNonSystemMessages)
            return result;

        // protectedStart is the list index of the oldest protected message; with non-system
        // indexes 1 to 10 and 8 protected, it is 3, so only indexes 0 to 2 are checked. A
        // non-positive protection count makes the whole list eligible.
        var protectedStart = protectedRecentNonSystemMessages <= 0
            ? messages.Count
            : nonSystemIndexes[Math.Max(0, nonSystemIndexes.Count - protectedRecentNonSystemMessages)];
        var aggregateChars = 0;

        for (var i = 0; i < protectedStart; i++)
        {
            var message = messages[i];
            if (!AgentMessageInvariantHelper.TryGetToolResultId(message, out _))
                continue;

            var content = message.Content ?? "";
            if (string.IsNullOrWhiteSpace(content))
                continue;

            result.ProcessedCount++;
            result.TotalCharsBefore += content.Length;
            // The running total uses original lengths and is never reduced by truncation, so once
            // it passes the budget every later tool result is sent to truncation.
            aggregateChars += content.Length;

            if (content.Length <= softCharLimit && aggregateChars <= aggregateBudgetChars)
                continue;

            // Truncation returns the input when the inner content field is within the limit, e.g.
            // an 850-char JSON past the budget whose content is 700 chars; such entries are left
            // and not counted.
            var truncated = TruncateToolResultJson(content, softCharLimit);
            if (string.Equals(truncated, content, StringComparison.Ordinal))
                continue;

            messages[i] = CloneMessage(message, truncated);
            result.TruncatedCount++;
        }

        return result;
    }

    /// <summary>
    /// Keeps the first 360 and the last up to 220 chars of the content field, joined by a marker
    /// with the original length; 2,000 chars become 360, marker, 220. Other JSON properties are
    /// dropped, and non-tool_result JSON or short content comes back unchanged. If parsing fails or
    /// a field isn't a JSON string, the raw text is cut to softCharLimit with a plain marker, so
    /// the output is no longer JSON.
    /// </summary>
    public static string TruncateToolResultJson(string json, int softCharLimit = DefaultSoftCharLimit)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var typeEl) ? typeEl.GetString() ?? "" : "";
            if (!string.Equals(type, "tool_result", StringComparison.Ordinal))
                return json;

            var toolUseId = root.TryGetProperty("tool_use_id", out var idEl) ? idEl.GetString() ?? "" : "";
            var toolName = root.TryGetProperty("tool_name", out var nameEl) ? nameEl.GetString() ?? "" : "";
            var content = root.TryGetProperty("content", out var contentEl) ? contentEl.GetString() ?? "" : "";
            if (content.Length <= softCharLimit)
                return json;

            var head = content[..Math.Min(360, content.Length)];
            // The tail never overlaps the head: for 500 chars of content with a 400 limit, the
            // head is 360 and the tail is 140.
            var tailLength = Math.Min(220, Math.Max(0, content.Length - head.Length));
            var tail = tailLength > 0 ? content[^tailLength..] : "";
            var trimmed = head + $"\n...[tool_result 축약: {content.Length:N0}자]...\n" + tail;
            return JsonSerializer.Serialize(new
            {
                type = "tool_result",
                tool_use_id = toolUseId,
                tool_name = toolName,
                content = trimmed
            });
        }
        catch
        {
            return json.Length <= softCharLimit
                ? json
                : json[..Math.Min(softCharLimit, json.Length)] + "...[tool_result 축약]";
        }
    }

    /// <summary>
    /// Same rebuild as truncation, but the content is replaced outright; non-tool_result JSON is
    /// returned as is, and unparsable input yields just clearedContent.
    /// </summary>
    public static string CreateClearedToolResultJson(string json, string clearedContent)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var typeEl) ? typeEl.GetString() ?? "" : "";
            if (!string.Equals(type, "tool_result", StringComparison.Ordinal))
                return json;

            var toolUseId = root.TryGetProperty("tool_use_id", out var idEl) ? idEl.GetString() ?? "" : "";
            var toolName = root.TryGetProperty("tool_name", out var nameEl) ? nameEl.GetString() ?? "" : "";

            return JsonSerializer.Serialize(new
            {
                type = "tool_result",
                tool_use_id = toolUseId,
                tool_name = toolName,
                content = clearedContent
            });
        }
        catch
        {
            return clearedContent;
        }
    }

    /// <summary>
    /// Same field copy as the query builder's clone, so the caller's original message object is not
    /// altered.
    /// </summary>
    private static ChatMessage CloneMessage(ChatMessage source, string content)
        => new()
        {
            MsgId = source.MsgId,
            Role = source.Role,
            Content = content,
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
