/*
 * Immutable positional record describing how one transcript row is shown: its kind, badge, title,
 * description, group key and collapse behavior.
 */
namespace TortaRio.Services.Agent;

internal sealed record AgentTranscriptRowPresentation(
    TranscriptRowKind Kind,
    string BadgeLabel,
    string Title,
    string Description,
    string GroupKey,
    bool IsCollapsible,
    bool IsExpandedByDefault);
