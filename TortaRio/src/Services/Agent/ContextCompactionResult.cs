/*
 * Holds the outcome of one compaction run: token counts before and after, several per-stage
 * counters, and the ordered names of the stages that ran.
 */
using TortaRio.Models;

namespace TortaRio.Services.Agent;

public sealed class ContextCompactionResult
{
    public bool Changed { get; set; }
    public int BeforeTokens { get; set; }
    public int AfterTokens { get; set; }
    /// <summary>
    /// Clamped at zero, so a run that grows the count, say 900 before and 1000 after, reports 0
    /// saved rather than -100.
    /// </summary>
    public int SavedTokens => Math.Max(0, BeforeTokens - AfterTokens);
    public bool SessionMemoryApplied { get; set; }
    public int SessionMemoryMergedMessages { get; set; }
    public int MicrocompactBoundaryCount { get; set; }
    public int MicrocompactSingleCount { get; set; }
    public int SnippedMessageCount { get; set; }
    public int CollapsedBoundaryCount { get; set; }
    public List<string> AppliedStages { get; } = new();
    /// <summary>
    /// Joins stage names in the order they were added; an empty list yields the fixed fallback
    /// text.
    /// </summary>
    public string StageSummary => AppliedStages.Count == 0 ? "없음" : string.Join(" -> ", AppliedStages);
}
