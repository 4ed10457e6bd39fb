using System.Text;
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

/// <summary>
/// 컨텍스트 윈도우 관리 서비스.
/// LLM 입력 한도의 65%에 도달하면 자동으로 대화 이력을 압축합니다.
///
/// 압축 전략 (2단계):
/// 1단계: Tool 결과 및 오래된 긴 메시지 단축 (대용량 파일 읽기 결과 등)
/// 2단계: 이전 대화 요약 (LLM에게 요약 요청)
/// </summary>
public static class ContextCondenser
{
    private const int MaxToolResultChars = 1500;
    private const int RecentKeepCount = 6;

    /// <summary>
    /// 서비스별 컨텍스트 윈도우 한도 (입력 토큰).
    /// 이 한도의 65% 지점에서 압축합니다.
    /// </summary>
    private static int GetModelInputLimit(string service, string model)
    {
        var key = (service + ":" + model).ToLowerInvariant();

        // Claude: 180K
        if (key.Contains("claude")) return 180000;

        // Gemini: 900K
        if (key.Contains("gemini-2.5")) return 900000;
        if (key.Contains("gemini-2.0")) return 900000;
        if (key.Contains("gemini")) return 900000;

        // GPT-4 계열: 120K
        if (key.Contains("gpt-4")) return 120000;

        return 16000; // 보수적 기본값
    }

    /// <summary>
    /// 컨텍스트 한도를 초과하면 자동으로 압축을 수행합니다.
    /// </summary>
    public static async Task<bool> CondenseIfNeededAsync(
        List<ChatMessage> messages,
        LlmService llm,
        int maxOutputTokens,
        CancellationToken ct = default)
    {
        if (messages.Count < 6) return false;

        var (svc, mdl) = llm.GetCurrentModelInfo();
        var inputLimit = (int)(GetModelInputLimit(svc, mdl) * 0.65); // 65% 도달 시 선제적 압축

        var inputTokens = TokenEstimator.EstimateMessages(messages);
        if (inputTokens < inputLimit) return false;

        // ── Phase 1: Tool 결과 축약 (가장 효과적, 비용 없음) ──
        var compacted = false;
        compacted |= TruncateToolResults(messages);

        inputTokens = TokenEstimator.EstimateMessages(messages);
        if (inputTokens < inputLimit) return compacted;

        // ── Phase 2: LLM 요약 (비용 발생하지만 가장 효과적) ──
        compacted |= await SummarizeOldMessagesAsync(messages, llm, ct);

        if (compacted)
        {
            var newTokens = TokenEstimator.EstimateMessages(messages);
            LogService.Info($"Context Condenser: {inputTokens} → {newTokens} 토큰 (절감 {inputTokens - newTokens})");
        }

        return compacted;
    }

    // ──── Phase 1: Tool 결과 축약 ────

    /// <summary>
    /// Tool 결과(content가 "tool_result" JSON으로 시작) 메시지 및 오래된 긴 메시지를 축약.
    /// 최근 6개 메시지는 유지, 그 이전 메시지만 압축.
    /// </summary>
    private static bool TruncateToolResults(List<ChatMessage> messages)
    {
        var cutoff = Math.Max(0, messages.Count - RecentKeepCount);
        var compacted = false;

        for (var i = 0; i < cutoff; i++)
        {
            var msg = messages[i];
            if (msg.Content == null) continue;

            // Tool 결과 메시지 감지 (JSON 직렬화된 tool_result)
            if (msg.Content.StartsWith("{\"type\":\"tool_result\"") && msg.Content.Length > MaxToolResultChars)
            {
                // JSON tool_result에서 content 부분만 축약
                messages[i] = new ChatMessage
                {
                    Role = msg.Role,
                    Content = TruncateToolResultJson(msg.Content),
                    Timestamp = msg.Timestamp
                };
                compacted = true;
            }
            // assistant 메시지 중 tool_use 블록 형태는 지나치게 긴 경우만 축약
            else if (msg.Role == "assistant" && msg.Content.Length > MaxToolResultChars * 2
                     && msg.Content.StartsWith("{\"_tool_use_blocks\""))
            {
                if (msg.Content.Length > MaxToolResultChars * 3)
                {
                    messages[i] = new ChatMessage
                    {
                        Role = msg.Role,
                        // 원본 JSON 구조를 최대한 보존하면서 길이만 제한
                        Content = msg.Content.Substring(0, MaxToolResultChars * 2) + "...[축약됨]\"]}",
                        Timestamp = msg.Timestamp
                    };
                    compacted = true;
                }
            }
            // system 메시지를 제외한 긴 메시지는 앞부분만 유지
            else if (msg.Content.Length > MaxToolResultChars * 3 && msg.Role != "system")
            {
                messages[i] = new ChatMessage
                {
                    Role = msg.Role,
                    Content = msg.Content.Substring(0, MaxToolResultChars) +
                              "\n\n...[이전 내용 축약됨 — 원본 " + $"{msg.Content.Length:N0}" + "자 중 " + $"{MaxToolResultChars:N0}" + "자 유지]",
                    Timestamp = msg.Timestamp
                };
                compacted = true;
            }
        }

        return compacted;
    }

    /// <summary>
    /// tool_result JSON에서 output 필드를 축약.
    /// </summary>
    private static string TruncateToolResultJson(string json)
    {
        // "output":"..." 필드의 값 부분을 축약
        var outputIdx = json.IndexOf("\"output\":\"", StringComparison.Ordinal);
        if (outputIdx < 0)
        {
            // output 필드가 없으면 전체를 축약
            return json.Substring(0, Math.Min(json.Length, MaxToolResultChars)) + "...[축약됨]}";
        }

        var valueStart = outputIdx + "\"output\":\"".Length;
        // 값의 끝을 찾음 (이스케이프된 따옴표 고려)
        var valueEnd = valueStart;
        while (valueEnd < json.Length)
        {
            if (json[valueEnd] == '\\') { valueEnd += 2; continue; }
            if (json[valueEnd] == '"') break;
            valueEnd++;
        }

        var outputLen = valueEnd - valueStart;
        if (outputLen <= MaxToolResultChars) return json;

        // 앞뒤 유지 패턴: 처음 + "...[축약됨]..." + 끝
        var headLen = MaxToolResultChars / 2;

        return json.Substring(0, valueStart) +
               json.Substring(valueStart, headLen) +
               "\\n...[축약됨: " + $"{outputLen:N0}" + "자 중 " + $"{MaxToolResultChars:N0}" + "자 유지]\\n" +
               json.Substring(valueStart + outputLen - headLen, headLen) +
               json.Substring(valueEnd);
    }

    // ──── Phase 2: LLM 요약 ────

    /// <summary>
    /// 오래된 대화를 LLM에게 요약 요청하여 하나의 메시지로 축약.
    /// 비용이 발생하므로 최후의 수단으로만 사용.
    /// </summary>
    private static async Task<bool> SummarizeOldMessagesAsync(
        List<ChatMessage> messages, LlmService llm, CancellationToken ct)
    {
        // system 메시지(첫 번째)와 마지막 RecentKeepCount개 제외
        var systemMsg = messages.FirstOrDefault(m => m.Role == "system");
        var nonSystemMessages = messages.Where(m => m.Role != "system").ToList();

        var recentKeep = Math.Min(RecentKeepCount, nonSystemMessages.Count);
        var splitIndex = nonSystemMessages.Count - recentKeep;
        while (splitIndex > 0 && (nonSystemMessages[splitIndex].Role == "assistant"
               || (nonSystemMessages[splitIndex].Content ?? "").StartsWith("{\"type\":\"tool_result\"")))
            splitIndex--;
        var recentMessages = nonSystemMessages.Skip(splitIndex).ToList();
        var oldMessages = nonSystemMessages.Take(splitIndex).ToList();

        if (oldMessages.Count < 3) return false; // 요약할 만큼 충분하지 않음

        // 요약 요청 프롬프트 구성
        var sb = new StringBuilder();
        sb.AppendLine("다음 대화 기록을 간결하게 요약하세요.");
        sb.AppendLine("반드시 유지할 정보: 사용자 요청, 핵심 결정 사항, 생성/수정된 파일 경로, 작업 진행 상황, 중요한 결과.");
        sb.AppendLine("제거할 정보: 도구 실행의 상세 출력, 반복되는 내용, 중간 사고 과정.");
        sb.AppendLine("요약은 대화와 동일한 언어로 작성하세요. 글머리 기호(-)로 핵심 사항만 나열하세요.\n---");

        foreach (var m in oldMessages)
        {
            var role = m.Role;
            var content = m.Content ?? "";
            // 도구 호출 JSON은 간략화
            if (content.StartsWith("{\"_tool_use_blocks\""))
                content = "[도구 호출]";
            else if (content.StartsWith("{\"type\":\"tool_result\""))
                content = "[도구 결과]";
            else if (content.Length > 300)
                content = content.Substring(0, 300) + "...";

            sb.AppendLine($"[{role}]: {content}");
        }

        // LLM에게 요약 요청 (비 Agent 일반 대화로)
        try
        {
            var summaryMessages = new List<ChatMessage>
            {
                new() { Role = "user", Content = sb.ToString() }
            };

            var summary = await llm.SendAsync(summaryMessages, ct);
            if (string.IsNullOrEmpty(summary)) return false;

            // 기존 메시지 교체: system + 요약 + 최근 N개
            messages.Clear();
            if (systemMsg != null) messages.Add(systemMsg);

            messages.Add(new ChatMessage
            {
                Role = "user",
                Content = $"[이전 대화 요약 — {oldMessages.Count}개 메시지 압축]\n{summary}",
                Timestamp = DateTime.Now
            });
            messages.Add(new ChatMessage
            {
                Role = "assistant",
                Content = "이전 대화 내용을 확인했습니다. 이어서 작업하겠습니다.",
                Timestamp = DateTime.Now
            });

            messages.AddRange(recentMessages);
            return true;
        }
        catch (Exception ex)
        {
            LogService.Warn("Context Condenser 요약 실패: " + ex.Message);
            return false;
        }
    }
}
