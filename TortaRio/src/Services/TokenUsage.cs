/*
 * Immutable record pairing prompt and completion token counts with their sum.
 */
namespace TortaRio.Services;

/// <summary>
/// 프롬프트/응답 토큰 사용량.
/// </summary>
public record TokenUsage(int PromptTokens, int CompletionTokens)
{
    /// <summary>
    /// Recomputed on each read, not stored; e.g. 120 prompt + 30 completion gives 150.
    /// </summary>
    public int TotalTokens => PromptTokens + CompletionTokens;
}
