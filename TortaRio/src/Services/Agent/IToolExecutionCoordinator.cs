/*
 * Internal contract for two agent operations: trying to prefetch a read-only tool for one content
 * block, and sending chat messages with the given tools to get content blocks back. The sending
 * call takes a phase label and optionally a run state, forced tool calling, and prefetch and
 * stream-event callbacks.
 */
using TortaRio.Models;
using TortaRio.Services;
namespace TortaRio.Services.Agent;

internal interface IToolExecutionCoordinator
{
    Task<ToolPrefetchResult> TryPrefetchReadOnlyToolAsync(
        ContentBlock block,
        IReadOnlyCollection<IAgentTool> tools,
        AgentContext context,
        CancellationToken ct);

    Task<List<ContentBlock>> SendWithToolsWithRecoveryAsync(
        List<ChatMessage> messages,
        IReadOnlyCollection<IAgentTool> tools,
        CancellationToken ct,
        string phaseLabel,
        AgentLoopService.RunState? runState = null,
        bool forceToolCall = false,
        Func<ContentBlock, Task<ToolPrefetchResult>>? prefetchToolCallAsync = null,
        Func<ToolStreamEvent, Task>? onStreamEventAsync = null);
}
