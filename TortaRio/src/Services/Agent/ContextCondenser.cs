/*
 * Shrinks a chat history in place before a model call once its estimated token count reaches 65%
 * of the input limit: the per-model limit, capped by the caller's token budget (the whole limit
 * when proactive compaction is off). CondenseIfNeededAsync first shortens long older messages through
 * TruncateToolResults and re-estimates. Only if the count is still over the threshold does it ask
 * the model to summarize older messages through SummarizeOldMessagesAsync, which rebuilds the
 * list. The most recent messages (six unless the caller says otherwise) are left alone by both
 * steps, except that tool results among them are shortened when the caller asks for it.
 */
using System.Text;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

/// <summary>
/// LLM 호출 전 히스토리 압축기 (Context Condenser).
/// 메시지 토큰이 임계값을 넘으면 오래된 tool_result를 축약하여
/// 리밋 도달 전에 규모 있는 작업을 계속할 수 있도록 합니다.
///
/// 압축 전략:
/// 1. 도구 결과(tool_result) 축약 — 가장 큰 토큰 소비원
/// 2. 중간 assistant/user 메시지 요약 — LLM 기반
/// 3. 시스템 프롬프트 + 최근 메시지는 보존
/// </summary>
public static class ContextCondenser
{
    /// <summary>도구 결과 축약 시 유지할 최대 문자 수.</summary>
    private const int MaxToolResultChars = 1500;

    /// <summary>최근 메시지 보존 개수 (압축 대상에서 제외).</summary>
    private const int RecentKeepCount = 6;

    /// <summary>모델별 입력 토큰 제한 추정.</summary>
    private static int GetModelInputLimit(string service, string model)
    {
        // The key is "service:model" lower-cased and matched by substring; the first matching arm
        // wins, so narrower names must precede broader ones, and anything unmatched falls back to
        // 16,000.
        string key = (service + ":" + model).ToLowerInvariant();
        return key switch
        {
            var k when k.Contains("claude") => 180_000,  // Claude: 200K, 20K 여유
            var k when k.Contains("gemini-2.5") => 900_000, // Gemini 2.5: 1M 컨텍스트
            var k when k.Contains("gemini-2.0") => 900_000, // Gemini 2.0 Flash: 1M
            var k when k.Contains("gemini") => 900_000,  // Gemini 1.5: 1M
            var k when k.Contains("gpt-4") => 120_000,
            _ => 16_000 // Ollama 등 로컬 모델
        };
    }

    /// <summary>
    /// 메시지 목록을 LLM 호출 전 압축합니다.
    /// 보수적 임계값(모델 제한의 65%)으로 시작하여 여유 공간을 확보합니다.
    /// </summary>
    /// <param name="maxTokens">토큰 예산. 0보다 크면 모델 제한 대신 이 값이 상한이 된다.</param>
    /// <param name="includeRecentToolResults">최근 보존 구간의 도구 결과도 축약할지 여부.</param>
    /// <param name="recentTurns">압축 대상에서 제외할 최근 메시지 수.</param>
    /// <param name="proactiveMemoryEnabled">선제적 압축(한도의 65%에서 시작). 끄면 한도에 닿을 때만 압축.</param>
    public static async Task<bool> CondenseIfNeededAsync(
        List<ChatMessage> messages,
        LlmService llm,
        int maxTokens,
        CancellationToken ct = default,
        bool includeRecentToolResults = false,
        int recentTurns = RecentKeepCount,
        bool proactiveMemoryEnabled = true)
    {
        // With fewer than six messages the method returns false without estimating tokens.
        if (messages.Count < RecentKeepCount) return false;

        // 설정 정보 획득
        var (service, model) = llm.GetCurrentModelInfo();
        int inputLimit = GetModelInputLimit(service, model);
        if (maxTokens > 0) inputLimit = Math.Min(inputLimit, maxTokens);
        // Example: a 180,000 limit gives a threshold of 117,000; the 16,000 fallback gives 10,400.
        int threshold = proactiveMemoryEnabled ? (int)(inputLimit * 0.65) : inputLimit;

        int currentTokens = TokenEstimator.EstimateMessages(messages);
        if (currentTokens < threshold) return false;

        bool didCompress = false;

        // 1단계: 도구 결과 축약
        didCompress |= TruncateToolResults(messages, recentTurns, includeRecentToolResults);
        // If truncation alone brings the estimate under the threshold, the model is never called
        // for a summary.
        currentTokens = TokenEstimator.EstimateMessages(messages);
        if (currentTokens < threshold) return didCompress;

        // 2단계: LLM 기반 중간 메시지 요약 (가장 큰 잔여 비용 제거)
        didCompress |= await SummarizeOldMessagesAsync(messages, llm, ct, recentTurns);

        if (didCompress)
        {
            // The before figure here is the estimate after stage 1, so the logged saving covers
            // the summary step only.
            int afterTokens = TokenEstimator.EstimateMessages(messages);
            LogService.Info($"Context Condenser: {currentTokens} → {afterTokens} 토큰 (절감 {currentTokens - afterTokens})");
        }

        return didCompress;
    }

    /// <summary>
    /// 모델이 컨텍스트 한도 초과로 거절했을 때의 즉시 복구: 최근 것까지 모든 도구 결과를 축약합니다 (LLM 호출 없음).
    /// </summary>
    public static bool ForceTruncateToolResults(List<ChatMessage> messages)
        => TruncateToolResults(messages, RecentKeepCount, includeRecentToolResults: true);

    /// <summary>
    /// 도구 결과(tool_result)가 포함된 메시지를 축약합니다.
    /// 도구 결과는 토큰 소비가 가장 크므로 우선 처리.
    /// </summary>
    private static bool TruncateToolResults(
        List<ChatMessage> messages, int recentKeep = RecentKeepCount, bool includeRecentToolResults = false)
    {
        bool truncated = false;
        // Messages before cutoff are edited; with 10 messages and six kept, cutoff is 4, so indices
        // 0 to 3 qualify. After cutoff only tool results are edited, and only when asked.
        int cutoff = Math.Max(0, messages.Count - recentKeep);

        for (int i = 0; i < messages.Count; i++)
        {
            var msg = messages[i];
            if (msg.Content == null) continue;
            if (i >= cutoff && !(includeRecentToolResults && msg.Content.StartsWith("{\"type\":\"tool_result\"")))
                continue;

            // tool_result 블록 포함 메시지 (JSON)
            if (msg.Content.StartsWith("{\"type\":\"tool_result\""))
            {
                // Tool results of 1,500 characters or fewer are kept as they are.
                if (msg.Content.Length <= MaxToolResultChars) continue;
                // JSON 내 output 필드를 축약
                var truncatedJson = TruncateToolResultJson(msg.Content);
                // The slot receives a new message carrying only Role, Content and Timestamp; the
                // original object is left unmodified.
                messages[i] = new ChatMessage
                {
                    Role = msg.Role,
                    Content = truncatedJson,
                    Timestamp = msg.Timestamp
                };
                truncated = true;
                continue;
            }

            // 어시스턴트의 긴 텍스트 응답도 축약
            if (msg.Role == "assistant" && msg.Content.Length > 3000
                && msg.Content.StartsWith("{\"_tool_use_blocks\""))
            {
                // tool_use 블록은 선별적으로 축약 (텍스트 부분만)
                if (msg.Content.Length > 4500)
                {
                    // Assistant tool-use messages between 3,000 and 4,500 characters stay whole,
                    // and the continue keeps them out of the generic branch; longer ones keep
                    // their first 3,000 characters plus a closing marker.
                    messages[i] = new ChatMessage
                    {
                        Role = msg.Role,
                        Content = msg.Content.Substring(0, 3000) + "...[축약됨]\"]}",
                        Timestamp = msg.Timestamp
                    };
                    truncated = true;
                }
                continue;
            }

            // 일반 긴 user 메시지 (파일 내용 붙여넣기 등)
            if (msg.Content.Length > 4500 && msg.Role != "system")
            {
                // Example: a 10,000-character message becomes its first 1,500 characters followed
                // by a note giving 10,000 as the original length. System messages are never cut
                // here.
                messages[i] = new ChatMessage
                {
                    Role = msg.Role,
                    Content = string.Concat(msg.Content[..MaxToolResultChars], "\n\n...[이전 내용 축약됨 — 원본 ",
                                         $"{msg.Content.Length:N0}", "자 중 ",
                                         $"{MaxToolResultChars:N0}", "자 유지]"),
                    Timestamp = msg.Timestamp
                };
                truncated = true;
            }
        }

        return truncated;
    }

    /// <summary>
    /// 도구 결과 JSON 내부의 output 필드를 축약합니다.
    /// </summary>
    private static string TruncateToolResultJson(string json)
    {
        // output 필드 시작 위치 찾기
        int outputStart = json.IndexOf("\"output\":\"", StringComparison.Ordinal);
        // With no output field, the whole JSON is cut to at most 1,500 characters plus a marker.
        if (outputStart < 0)
            return json.Substring(0, Math.Min(json.Length, MaxToolResultChars)) + "...[축약됨]}";

        int valueStart = outputStart + "\"output\":\"".Length;

        // JSON 종료 따옴표 찾기 (이스케이프된 "\"를 건너뛰며 탐색, O(n))
        int valueEnd = valueStart;
        while (valueEnd < json.Length)
        {
            // A backslash skips the character after it, so an escaped quote does not end the scan;
            // valueEnd stops on the closing quote or at the end of the text.
            if (json[valueEnd] == '\\') { valueEnd += 2; continue; }
            if (json[valueEnd] == '"') break;
            valueEnd++;
        }

        int outputLen = valueEnd - valueStart;
        // An output value of 1,500 characters or fewer is returned unchanged even when the whole
        // JSON is longer.
        if (outputLen <= MaxToolResultChars) return json;

        // 앞부분/뒷부분 MaxToolResult/2개씩을 이스케이프된 상태 그대로 보존
        int keepChars = MaxToolResultChars / 2;

        // Example: a 4,000-character output keeps its first 750 and last 750 escaped characters
        // with a note of 4,000 between them; text before and after the value is kept, preserving
        // the surrounding JSON.
        return string.Concat(
            json.Substring(0, valueStart),
            json.Substring(valueStart, keepChars),
            "\\n...[축약됨: ", $"{outputLen:N0}",
            "자 중 ", $"{MaxToolResultChars:N0}",
            "자 유지]\\n",
            json.Substring(valueEnd - keepChars, keepChars),
            json.Substring(valueEnd)
        );
    }

    /// <summary>
    /// 오래된 대화 메시지를 LLM으로 요약하여 압축합니다.
    /// system 메시지 + 최근 N개는 보존.
    /// </summary>
    private static async Task<bool> SummarizeOldMessagesAsync(
        List<ChatMessage> messages, LlmService llm, CancellationToken ct, int recentKeep = RecentKeepCount)
    {
        // 시스템 메시지 분리
        var systemMsg = messages.FirstOrDefault(m => m.Role == "system");
        int systemCount = systemMsg is not null ? 1 : 0;

        // 시스템 이후 메시지들
        var nonSystemMessages = messages.Where(m => m.Role != "system").ToList();
        int keepCount = Math.Min(recentKeep, nonSystemMessages.Count);

        // 보존할 최근 메시지와 요약 대상
        int splitIndex = nonSystemMessages.Count - keepCount;
        while (splitIndex > 0 && (nonSystemMessages[splitIndex].Role == "assistant"
               || (nonSystemMessages[splitIndex].Content ?? "").StartsWith("{\"type\":\"tool_result\"")))
            splitIndex--;
        var recentMessages = nonSystemMessages.Skip(splitIndex).ToList();
        // Recent holds the last up to six non-system messages in order, extended back so it starts
        // with a plain user message; old holds everything before them.
        var oldMessages = nonSystemMessages.Take(splitIndex).ToList();

        // At least three old messages are needed, so with six kept there must be nine or more
        // non-system messages.
        if (oldMessages.Count < 3) return false; // 요약할 만큼 없으면 스킵

        // 오래된 메시지를 텍스트로 변환
        var sb = new StringBuilder();
        sb.AppendLine("다음 대화 기록을 간결하게 요약하세요.");
        sb.AppendLine("반드시 유지할 정보: 사용자 요청, 핵심 결정 사항, 생성/수정된 파일 경로, 작업 진행 상황, 중요한 결과.");
        sb.AppendLine("제거할 정보: 도구 실행의 상세 출력, 반복되는 내용, 중간 사고 과정.");
        sb.AppendLine("요약은 대화와 동일한 언어로 작성하세요. 글머리 기호(-)로 핵심 사항만 나열하세요.\n---");
        foreach (var m in oldMessages)
        {
            // In the prompt, tool calls and results become placeholders and other texts are cut to
            // 300 characters, keeping the summary request small.
            string content = m.Content ?? "";
            // 도구 결과는 축약해서 전달
            if (content.StartsWith("{\"_tool_use_blocks\"")) content = "[도구 호출]";
            else if (content.StartsWith("{\"type\":\"tool_result\"")) content = "[도구 결과]";
            else if (content.Length > 300) content = content.Substring(0, 300) + "...";
            sb.AppendLine($"[{m.Role}]: {content}");
        }

        try
        {
            var summaryMessages = new List<ChatMessage>
            {
                new ChatMessage { Role = "user", Content = sb.ToString() }
            };

            string summary = await llm.SendAsync(summaryMessages, ct);

            // An empty reply leaves the list untouched, because it is only cleared after a
            // non-empty summary arrives.
            if (string.IsNullOrEmpty(summary)) return false;

            // 메시지 목록 재구성
            messages.Clear();
            // Only the first system message is put back; any later system messages are not
            // re-added.
            if (systemMsg is not null) messages.Add(systemMsg);

            // 요약을 user 메시지로 삽입 (API 호환: user→assistant 교대 유지)
            messages.Add(new ChatMessage
            {
                Role = "user",
                Content = $"[이전 대화 요약 — {oldMessages.Count}개 메시지 압축]\n{summary}",
                Timestamp = DateTime.Now
            });
            // The fixed assistant acknowledgment follows the summary so roles alternate before the
            // restored recent messages.
            messages.Add(new ChatMessage
            {
                Role = "assistant",
                Content = "이전 대화 내용을 확인했습니다. 이어서 작업하겠습니다.",
                Timestamp = DateTime.Now
            });

            // 최근 메시지 복원
            messages.AddRange(recentMessages);

            return true;
        }
        catch (Exception ex)
        {
            // Any exception from the call, cancellation included, is logged and reported as false;
            // the list is only cleared after SendAsync returns, so it stays as it was.
            LogService.Warn("Context Condenser 요약 실패: " + ex.Message);
            return false;
        }
    }
}
