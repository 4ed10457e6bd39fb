/*
 * Finds AI prompt templates in the user settings by keyword and runs them through the LLM with the
 * user's text filled in. Search filters the template list held by SettingsService. GenerateAsync
 * expands the chosen template's placeholders and reuses a cached answer for an identical expanded
 * prompt. Otherwise it sends a system and a user message to LlmService and caches the reply.
 */
using System.Text.RegularExpressions;
using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// AX Narrator — AI 스니펫 템플릿 서비스.
/// 사전 정의된 프롬프트 템플릿으로 빠른 AI 인라인 결과 생성.
/// keyword 검색 → {args} 치환 → LLM 호출 → 인메모리 캐시.
/// </summary>
public class SnippetTemplateService
{
    private readonly SettingsService _settings;
    private readonly LlmService _llm;
    private readonly Dictionary<string, string> _cache = new(); // key → result (최대 20개)
    private readonly Queue<string> _cacheOrder = new(); // 삽입 순서
    private const int MaxCacheSize = 20;

    public SnippetTemplateService(SettingsService settings, LlmService llm)
    {
        _settings = settings;
        _llm = llm;
    }

    /// <summary>템플릿 목록 반환 (keyword 필터)</summary>
    public IReadOnlyList<AiSnippetTemplate> Search(string keyword)
    {
        // An empty or whitespace keyword matches every template; otherwise the template's keyword
        // or name must contain it, ignoring case.
        var kw = keyword.Trim().ToLowerInvariant();
        return _settings.Settings.AiSnippetTemplates
            .Where(t => string.IsNullOrEmpty(kw) ||
                        t.Keyword.Contains(kw, StringComparison.OrdinalIgnoreCase) ||
                        t.Name.Contains(kw, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>템플릿 프롬프트 생성 (캐시 우선)</summary>
    public async Task<string> GenerateAsync(AiSnippetTemplate template, string argument, CancellationToken ct)
    {
        var prompt = ExpandPrompt(template.Prompt, argument);
        // Keyed on the expanded text, so the same template with a different argument is a separate
        // entry.
        var cacheKey = template.Keyword + "::" + prompt;
        if (_cache.TryGetValue(cacheKey, out var cached)) return cached;

        var messages = new List<ChatMessage>
        {
            new() { Role = "system", Content = "당신은 사용자의 업무를 돕는 AI 어시스턴트입니다. 요청에 맞게 간결하고 정확한 결과를 제공하세요." },
            new() { Role = "user",   Content = prompt },
        };
        // If this call throws or is cancelled, nothing is cached and the exception reaches the
        // caller.
        var result = await _llm.SendAsync(messages, ct);

        // 캐시 삽입 (가득 차면 가장 앞의 항목 제거)
        if (_cache.Count >= MaxCacheSize)
        {
            // Evicting one entry before each insert keeps the cache at MaxCacheSize entries at
            // most.
            var oldest = _cacheOrder.Dequeue();
            _cache.Remove(oldest);
        }
        if (!_cache.ContainsKey(cacheKey)) _cacheOrder.Enqueue(cacheKey);
        _cache[cacheKey] = result;
        return result;
    }

    // ─── 내부 ─────────────────────────────────────────────

    private static string ExpandPrompt(string prompt, string argument)
    {
        // Placeholders are matched case-sensitively, so "Translate {input}" with " hello " becomes
        // "Translate hello".
        var arg = argument.Trim();
        // {0}, {query}, {input} 모두 argument로 치환
        prompt = Regex.Replace(prompt, @"\{0\}",    _ => arg);
        prompt = Regex.Replace(prompt, @"\{query\}", _ => arg);
        prompt = Regex.Replace(prompt, @"\{input\}", _ => arg);
        return prompt;
    }
}
