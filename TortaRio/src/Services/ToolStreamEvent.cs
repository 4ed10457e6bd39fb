/*
 * Immutable record for one streaming event: its kind, optional text, and optional tool-call
 * content block.
 */
namespace TortaRio.Services;

/// <summary>스트리밍 이벤트 페이로드</summary>
public sealed record ToolStreamEvent(
    ToolStreamEventKind Kind,
    string? Text = "",
    ContentBlock? ToolCall = null)
{
    public ToolStreamEventKind Kind { get; init; } = Kind;
    public string? Text { get; init; } = Text;
    public ContentBlock? ToolCall { get; init; } = ToolCall;
}
