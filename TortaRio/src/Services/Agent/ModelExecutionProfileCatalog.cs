/*
 * Turns a free-form profile key into one fixed set of agent execution settings. Normalize reduces
 * any key to one of five canonical names, and anything unrecognised becomes "balanced". Get
 * normalizes first and then builds a new ExecutionPolicy record for the matching profile. The
 * class keeps no state, so callers can pass raw configuration or user text in any order and as
 * often as they like.
 */
namespace TortaRio.Services.Agent;

/// <summary>
/// 모델이 알아서 판단하게 두기보다 실행 전략을 명시적으로 고르는 카탈로그다.
/// 최초 도구 호출 강제, 계획 이행 촉진, 읽기 병렬성, 문서 특화 폴백 같은
/// 실행 정책을 프로필 단위로 제공한다.
/// </summary>
public static class ModelExecutionProfileCatalog
{
    /// <summary>
    /// Trims the key and lowercases it with invariant rules before matching; a null key is turned
    /// into "" first, so it does not throw. For example, "  Tool_Call_Strict " becomes
    /// "tool_call_strict", while "strict" or "" becomes "balanced". Every arm returns one of five
    /// literals, so the result is always one of those five names.
    /// </summary>
    public static string Normalize(string key)
    {
        return (key ?? "").Trim().ToLowerInvariant() switch
        {
            "tool_call_strict" => "tool_call_strict",
            "reasoning_first" => "reasoning_first",
            "fast_readonly" => "fast_readonly",
            "document_heavy" => "document_heavy",
            _ => "balanced",
        };
    }

    /// <summary>
    /// Builds a new record on every call. Because records compare by value, two calls with the same
    /// key give equal policies. Each arm sets Key to the same literal that Normalize returns, so
    /// Get(k).Key always equals Normalize(k).
    /// </summary>
    public static ExecutionPolicy Get(string key)
    {
        // Because Normalize has already run, the discard arm is reached only by "balanced". Across
        // the five profiles, only tool_call_strict sets ForceToolCallAfterPlan,
        // InjectPreCallToolReminder and a non-zero CodeDiffGateMaxRetries. Only document_heavy
        // sets PreferAggressiveDocumentFallback. fast_readonly turns off post-tool verification
        // and the code-quality and document gates, sets every gate retry count to 0, and allows
        // the largest read batch (10). RecentExecutionGateMaxRetries and
        // ExecutionSuccessGateMaxRetries are 0 in every profile, and EnableParallelReadBatch is
        // true in all of them. When adding a profile, add its name to both Normalize and this
        // switch; otherwise it falls back to balanced.
        return Normalize(key) switch
        {
            "tool_call_strict" => new ExecutionPolicy(
                Key: "tool_call_strict",
                Label: "도구 호출 우선",
                ForceInitialToolCall: true,
                ForceToolCallAfterPlan: true,
                ToolTemperatureCap: 0.2,

                NoToolResponseThreshold: 1,
                NoToolRecoveryMaxRetries: 4,
                PlanExecutionRetryMax: 2,
                DocumentPlanRetryMax: 0,
                PreferAggressiveDocumentFallback: false,
                ReduceEarlyMemoryPressure: true,
                EnablePostToolVerification: true,
                EnableCodeQualityGates: true,
                EnableDocumentVerificationGate: false,
                EnableParallelReadBatch: true,
                MaxParallelReadBatch: 8,
                CodeVerificationGateMaxRetries: 1,
                HighImpactBuildTestGateMaxRetries: 1,
                FinalReportGateMaxRetries: 1,
                CodeDiffGateMaxRetries: 1,
                RecentExecutionGateMaxRetries: 0,
                ExecutionSuccessGateMaxRetries: 0,
                DocumentVerificationGateMaxRetries: 0,
                TerminalEvidenceGateMaxRetries: 1,
                InjectPreCallToolReminder: true),

            "reasoning_first" => new ExecutionPolicy(
                Key: "reasoning_first",
                Label: "추론 우선",
                ForceInitialToolCall: false,
                ForceToolCallAfterPlan: false,
                ToolTemperatureCap: 0.45,

                NoToolResponseThreshold: 2,
                NoToolRecoveryMaxRetries: 2,
                PlanExecutionRetryMax: 2,
                DocumentPlanRetryMax: 2,
                PreferAggressiveDocumentFallback: false,
                ReduceEarlyMemoryPressure: false,
                EnablePostToolVerification: true,
                EnableCodeQualityGates: true,
                EnableDocumentVerificationGate: true,
                EnableParallelReadBatch: true,
                MaxParallelReadBatch: 6,
                CodeVerificationGateMaxRetries: 1,
                HighImpactBuildTestGateMaxRetries: 1,
                FinalReportGateMaxRetries: 1,
                CodeDiffGateMaxRetries: 0,
                RecentExecutionGateMaxRetries: 0,
                ExecutionSuccessGateMaxRetries: 0,
                DocumentVerificationGateMaxRetries: 1,
                TerminalEvidenceGateMaxRetries: 1,
                InjectPreCallToolReminder: false),

            "fast_readonly" => new ExecutionPolicy(
                Key: "fast_readonly",
                Label: "읽기 속도 우선",
                ForceInitialToolCall: true,
                ForceToolCallAfterPlan: false,
                ToolTemperatureCap: 0.25,

                NoToolResponseThreshold: 1,
                NoToolRecoveryMaxRetries: 1,
                PlanExecutionRetryMax: 1,
                DocumentPlanRetryMax: 1,
                PreferAggressiveDocumentFallback: false,
                ReduceEarlyMemoryPressure: true,
                EnablePostToolVerification: false,
                EnableCodeQualityGates: false,
                EnableDocumentVerificationGate: false,
                EnableParallelReadBatch: true,
                MaxParallelReadBatch: 10,
                CodeVerificationGateMaxRetries: 0,
                HighImpactBuildTestGateMaxRetries: 0,
                FinalReportGateMaxRetries: 0,
                CodeDiffGateMaxRetries: 0,
                RecentExecutionGateMaxRetries: 0,
                ExecutionSuccessGateMaxRetries: 0,
                DocumentVerificationGateMaxRetries: 0,
                TerminalEvidenceGateMaxRetries: 0,
                InjectPreCallToolReminder: false),

            "document_heavy" => new ExecutionPolicy(
                Key: "document_heavy",
                Label: "문서 생성 우선",
                ForceInitialToolCall: false,
                ForceToolCallAfterPlan: false,
                ToolTemperatureCap: 0.35,

                NoToolResponseThreshold: 1,
                NoToolRecoveryMaxRetries: 1,
                PlanExecutionRetryMax: 1,
                DocumentPlanRetryMax: 0,
                PreferAggressiveDocumentFallback: true,
                ReduceEarlyMemoryPressure: true,
                EnablePostToolVerification: false,
                EnableCodeQualityGates: false,
                EnableDocumentVerificationGate: true,
                EnableParallelReadBatch: true,
                MaxParallelReadBatch: 6,
                CodeVerificationGateMaxRetries: 0,
                HighImpactBuildTestGateMaxRetries: 0,
                FinalReportGateMaxRetries: 1,
                CodeDiffGateMaxRetries: 0,
                RecentExecutionGateMaxRetries: 0,
                ExecutionSuccessGateMaxRetries: 0,
                DocumentVerificationGateMaxRetries: 1,
                TerminalEvidenceGateMaxRetries: 1,
                InjectPreCallToolReminder: false),

            _ => new ExecutionPolicy(
                Key: "balanced",
                Label: "균형",
                ForceInitialToolCall: true,
                ForceToolCallAfterPlan: false,
                ToolTemperatureCap: 0.35,

                NoToolResponseThreshold: 2,
                NoToolRecoveryMaxRetries: 2,
                PlanExecutionRetryMax: 2,
                DocumentPlanRetryMax: 0,
                PreferAggressiveDocumentFallback: false,
                ReduceEarlyMemoryPressure: false,
                EnablePostToolVerification: false,
                EnableCodeQualityGates: true,
                EnableDocumentVerificationGate: true,
                EnableParallelReadBatch: true,
                MaxParallelReadBatch: 6,
                CodeVerificationGateMaxRetries: 1,
                HighImpactBuildTestGateMaxRetries: 1,
                FinalReportGateMaxRetries: 1,
                CodeDiffGateMaxRetries: 0,
                RecentExecutionGateMaxRetries: 0,
                ExecutionSuccessGateMaxRetries: 0,
                DocumentVerificationGateMaxRetries: 1,
                TerminalEvidenceGateMaxRetries: 1,
                InjectPreCallToolReminder: false),
        };
    }

    /// <summary>
    /// This is a positional record, so every argument except the last one is required when it is
    /// built. InjectPreCallToolReminder defaults to false when it is left out, although all five
    /// profiles above set it explicitly. ToolTemperatureCap is nullable, but every profile here
    /// gives it a value.
    /// </summary>
    public sealed record ExecutionPolicy(
        string Key,
        string Label,
        bool ForceInitialToolCall,
        bool ForceToolCallAfterPlan,
        double? ToolTemperatureCap,
        int NoToolResponseThreshold,
        int NoToolRecoveryMaxRetries,
        int PlanExecutionRetryMax,
        int DocumentPlanRetryMax,
        bool PreferAggressiveDocumentFallback,
        bool ReduceEarlyMemoryPressure,
        bool EnablePostToolVerification,
        bool EnableCodeQualityGates,
        bool EnableDocumentVerificationGate,
        bool EnableParallelReadBatch,
        int MaxParallelReadBatch,
        int CodeVerificationGateMaxRetries,
        int HighImpactBuildTestGateMaxRetries,
        int FinalReportGateMaxRetries,
        int CodeDiffGateMaxRetries,
        int RecentExecutionGateMaxRetries,
        int ExecutionSuccessGateMaxRetries,
        int DocumentVerificationGateMaxRetries,
        int TerminalEvidenceGateMaxRetries,
        bool InjectPreCallToolReminder = false);
}
