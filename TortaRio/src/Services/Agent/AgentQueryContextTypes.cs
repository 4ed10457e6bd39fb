/*
 * Types that AgentQueryContextBuilder and AgentToolResultBudget use: the built context window, and
 * the helper that keeps each tool_result next to the assistant turn holding its tool_use.
 */
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

/// <summary>AgentQueryContextBuilder.Build의 결과: LLM에 보낼 메시지 창과 그 통계.</summary>
public sealed class AgentQueryContextWindowResult
{
    public List<ChatMessage> Messages { get; init; } = new();
    public int SourceMessageCount { get; init; }
    public int ViewMessageCount { get; init; }
    public int WindowStartIndex { get; init; }
    public bool BoundaryApplied { get; init; }
    public bool ToolPairExpanded { get; init; }
    public int PreservedToolPairCount { get; init; }
    public int TruncatedToolResultCount { get; init; }
    public int TokensBeforeBudget { get; init; }
    public int TokensAfterBudget { get; init; }
}

/// <summary>tool_use/tool_result 쌍이 창 경계에서 끊기지 않게 하는 도우미.</summary>
public static class AgentMessageInvariantHelper
{
    /// <summary>LlmService.CreateToolResultMessage가 만든 메시지이면 tool_use_id를 돌려줍니다.</summary>
    public static bool TryGetToolResultId(ChatMessage message, out string toolUseId)
    {
        toolUseId = "";
        var content = message.Content ?? "";
        if (!string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase)
            || !content.StartsWith("{\"type\":\"tool_result\"", StringComparison.Ordinal))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(content);
            if (doc.RootElement.TryGetProperty("tool_use_id", out var id))
                toolUseId = id.GetString() ?? "";
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// 창이 tool_result로 시작해 그 tool_use가 창 밖에 남으면, 그 assistant 메시지까지 시작을 당깁니다.
    /// preservedToolPairCount는 그렇게 함께 보존된 tool_result 수입니다.
    /// </summary>
    public static int AdjustStartIndexForToolPairs(IReadOnlyList<ChatMessage> messages, int startIndex, out int preservedToolPairCount)
    {
        preservedToolPairCount = 0;
        var start = Math.Clamp(startIndex, 0, messages.Count);
        while (start < messages.Count && TryGetToolResultId(messages[start], out _))
        {
            var owner = start - 1;
            while (owner >= 0 && TryGetToolResultId(messages[owner], out _))
                owner--;
            if (owner < 0 || !IsToolUseMessage(messages[owner]))
                break;
            for (var i = owner + 1; i < messages.Count && TryGetToolResultId(messages[i], out _); i++)
                preservedToolPairCount++;
            start = owner;
        }
        return start;
    }

    private static bool IsToolUseMessage(ChatMessage message)
        => string.Equals(message.Role, "assistant", StringComparison.OrdinalIgnoreCase)
           && (message.Content ?? "").StartsWith("{\"_tool_use_blocks\"", StringComparison.Ordinal);
}
