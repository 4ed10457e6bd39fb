/*
 * Lists the kinds of row in an agent transcript.
 */
namespace TortaRio.Services.Agent;

internal enum TranscriptRowKind
{
    AssistantText,
    Thinking,
    ToolActivity,
    Permission,
    ToolResult,
    CompactBoundary,
    Waiting,
    PlanApproval,
    Status
}
