/*
 * Approximates token counts from character counts, prices them with a built-in per-million table,
 * and formats counts and costs for display. Estimate sets the characters-per-token ratio from the
 * share of CJK characters, and EstimateMessages adds a fixed overhead per message. EstimateCost
 * multiplies token counts by the rates GetPricing picks from the service and model names.
 */
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// 문자 기반 토큰 수·비용 추정 유틸리티.
/// tiktoken 없는 경량 휴리스틱 (±10% 정확도).
/// </summary>
public static class TokenEstimator
{
    // 실용 추정: 영문 4자/토큰, 한글 2자/토큰 (평균)
    public static int Estimate(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        int cjk = 0;
        foreach (char c in text)
        {
            // U+AC00–U+D7A3 is the Hangul syllable block; U+3000–U+9FFF covers CJK punctuation,
            // kana and the unified ideographs.
            if (c >= '\uAC00' && c <= '\uD7A3') cjk++;
            else if (c >= '\u3000' && c <= '\u9FFF') cjk++;
        }
        // CJK 비율에 따라 토큰/문자 비율 조정
        double cjkRatio = text.Length > 0 ? (double)cjk / text.Length : 0;
        // Linear between the two ends: 100 Hangul characters give 2.0, or 50 tokens; 100 ASCII
        // characters give 4.0, or 25; half and half give 3.0, or 33.
        double charsPerToken = 4.0 - cjkRatio * 2.0; // 0.0 CJK → 4.0, 1.0 CJK → 2.0
        // Any non-empty text counts as at least 1 token: "ab" gives 0.5, which truncates to 0 and
        // is raised to 1.
        return Math.Max(1, (int)(text.Length / charsPerToken));
    }

    /// <summary>메시지 리스트 전체 토큰 수</summary>
    public static int EstimateMessages(IEnumerable<ChatMessage> messages)
    {
        int total = 0;
        foreach (var m in messages)
            total += Estimate(m.Content) + 4; // 메시지당 오버헤드 4토큰
        return total;
    }

    /// <summary>서비스·모델에 따른 입력/출력 비용 추정 (USD)</summary>
    public static (double inputPer1K, double outputPer1K) EstimateCost(
        int promptTokens, int completionTokens, string service, string model)
    {
        // 가격표: input/output per 1M tokens (USD)
        var (inputPer1M, outputPer1M) = GetPricing(service, model);
        // For example, 2,000 prompt tokens on a claude-sonnet model cost 2000 / 1,000,000 × 3.0 =
        // $0.006.
        double cost_in  = promptTokens    / 1_000_000.0 * inputPer1M;
        double cost_out = completionTokens / 1_000_000.0 * outputPer1M;
        return (cost_in, cost_out);
    }

    public static (double input, double output) GetPricing(string service, string model)
    {
        // Service and model are joined, so either can match. Arms are tried top to bottom and the
        // first substring hit wins, so "ollama:claude-sonnet" is priced as claude-sonnet, not as
        // free.
        string m = (service + ":" + model).ToLowerInvariant();
        return m switch
        {
            // Anthropic
            _ when m.Contains("claude-opus")   => (15.0,  75.0),
            _ when m.Contains("claude-sonnet")  => (3.0,   15.0),
            _ when m.Contains("claude-haiku")   => (0.25,  1.25),
            // Google
            _ when m.Contains("gemini-2.5-pro") => (1.25, 10.0),
            _ when m.Contains("gemini-2.5-flash") => (0.15, 0.6),
            _ when m.Contains("gemini-2.0")     => (0.10, 0.4),
            // Local
            _ when m.Contains("ollama")        => (0.0,  0.0),
            _ when m.Contains("vllm")          => (0.0,  0.0),
            _                                   => (1.0,  3.0), // 알 수 없는 모델 notional
        };
    }

    /// <summary>토큰 수를 읽기 좋은 문자열로 포맷 (1.2k, 34.5k 등)</summary>
    public static string Format(int count)
    {
        // The "0.#" format keeps at most one decimal: 1,234 gives "1.2k", 1,000 gives "1k" and
        // 1,500,000 gives "1.5M".
        return count >= 1_000_000 ? $"{count / 1_000_000.0:0.#}M"
             : count >= 1_000     ? $"{count / 1_000.0:0.#}k"
             : count.ToString();
    }

    /// <summary>비용 문자열 포맷 ($0.0001 → $0.0001, $12.34 → $12.34)</summary>
    public static string FormatCost(double usd)
    {
        // Smaller amounts get more decimals: 0.0042 gives "$0.0042", 0.5 gives "$0.500" and 12.3
        // gives "$12.30"; exactly zero shows the free label.
        return usd == 0 ? "무료"
             : usd < 0.01  ? $"${usd:F4}"
             : usd < 1.0   ? $"${usd:F3}"
             :                $"${usd:F2}";
    }

    /// <summary>컨텍스트 사용률 (0.0~1.0)</summary>
    public static double GetContextUsage(int currentTokens, int maxContextTokens)
    {
        if (maxContextTokens <= 0) return 0;
        // Clamped at 1.0 when the token count exceeds the limit; a non-positive limit reports 0.
        return Math.Min(1.0, (double)currentTokens / maxContextTokens);
    }
}
