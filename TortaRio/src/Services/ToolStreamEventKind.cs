/*
 * Kinds of event in a tool-enabled model stream.
 */
namespace TortaRio.Services;

public enum ToolStreamEventKind
{
    TextDelta,
    ToolCallReady,
    RetryReset,
    Completed
}
