using System;
using System.Collections.Generic;
using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// 입력 문자열에서 토큰 수를 추정합니다.
/// </summary>
public static class TokenEstimator
{
    /// <summary>
    /// 언어 비율 휴리스틱: 평균 2~4자 = 1토큰
    /// CJK 문자 비율이 높을수록 짧은 토큰 단위 반영
    /// </summary>
    public static int Estimate(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;

        var cjkCount = 0;
        var totalChars = text.Length;

        foreach (var ch in text)
        {
            // 한글 음절(AC00-D7A3), CJK 기호/가나/한자(3000-9FFF)
            if (ch is >= '\uAC00' and <= '\uD7A3')
            {
                cjkCount++;
            }
            else if (ch is >= '\u3000' and <= '\u9FFF')
            {
                cjkCount++;
            }
        }

        // CJK 문자는 토큰당 ~2자, 라틴 문자는 ~4자
        var cjkRatio = totalChars > 0 ? (double)cjkCount / totalChars : 0;
        var charsPerToken = 4.0 - (cjkRatio * 2.0); // CJK 많으면 2.0, 라틴만이면 4.0

        return Math.Max(1, (int)(totalChars / charsPerToken));
    }

    /// <summary>메시지 목록의 총 토큰 수를 추정합니다.</summary>
    public static int EstimateMessages(IEnumerable<ChatMessage> messages)
    {
        int total = 0;
        foreach (var msg in messages)
            total += Estimate(msg.Content) + 4; // 역할 프레임 오버헤드 ~4토큰
        return total;
    }

    /// <summary>
    /// 한 턴(입력/출력 토큰)의 추정 비용을 USD로 계산합니다.
    /// </summary>
    public static (double InputCost, double OutputCost) EstimateCost(
        int promptTokens, int completionTokens, string service, string model)
    {
        (double inPer1M, double outPer1M) = GetPricing(service, model);
        return (
            InputCost: promptTokens / 1_000_000.0 * inPer1M,
            OutputCost: completionTokens / 1_000_000.0 * outPer1M
        );
    }

    /// <summary>모델별 1M 토큰 가격 (USD, 입력/출력).</summary>
    public static (double inputPer1M, double outputPer1M) GetPricing(string service, string model)
    {
        var key = (service + ":" + model).ToLowerInvariant();
        if (key.Contains("claude-opus"))   return (15.00,  75.00);
        if (key.Contains("claude-sonnet")) return ( 3.00,  15.00);
        if (key.Contains("claude-haiku"))  return ( 0.25,   1.25);
        if (key.Contains("gemini-2.5-pro")) return (1.25, 10.00);
        if (key.Contains("gemini-2.5-flash")) return (0.15, 0.60);
        if (key.Contains("gemini-2.0"))    return ( 0.10,   0.40);
        if (key.Contains("ollama"))        return ( 0.00,   0.00); // 로컬 = 무료
        if (key.Contains("vllm"))          return ( 0.00,   0.00);
        // 기본값 (미지 모델)
        return (1.00, 3.00);
    }

    /// <summary>토큰 수를 사람이 읽기 쉬운 형식으로 변환합니다 (1.2k, 3M 등).</summary>
    public static string Format(int count)
    {
        return count >= 1_000_000 ? $"{count / 1_000_000.0:0.#}M"
             : count >= 1_000     ? $"{count / 1000.0:0.#}k"
             : count.ToString();
    }

    /// <summary>USD 비용을 인라인 표시용 문자열로 변환합니다.</summary>
    public static string FormatCost(double usd)
    {
        if (usd == 0)     return "무료";
        if (usd < 0.01)   return $"${usd:F4}";
        if (usd < 1.0)    return $"${usd:F3}";
        return $"${usd:F2}";
    }

    /// <summary>에이전트 루프 컨텍스트 사용률 (0.0 ~ 1.0). maxContextTokens가 0이면 0 반환.</summary>
    public static double GetContextUsage(int currentTokens, int maxContextTokens)
    {
        if (maxContextTokens <= 0) return 0;
        return Math.Min(1.0, (double)currentTokens / maxContextTokens);
    }
}
