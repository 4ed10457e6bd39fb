/*
 * How the loop reads a requested tool name and a skill's runtime policy. A name the model sends is
 * matched against the active tools as written, through a table of common aliases (Read, rg, Bash
 * …) and in normalized form (TaskCreate, grep-tool); a name that still matches nothing gets an
 * unknown-tool recovery prompt. A "[Skill Runtime Policy]" block ("- key: value" lines, written by
 * SkillService.BuildRuntimeDirective) in the conversation sets the model, reasoning effort, allowed
 * tools, hooks and hook filters of the run, and whether the work must be delegated through
 * spawn_agent (execution_context: fork).
 */
using System.Text.RegularExpressions;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

public partial class AgentLoopService
{
    private const string SkillRuntimePolicyHeader = "[Skill Runtime Policy]";
    /// <summary>Tool calls refused for a fork skill before the loop lets other tools run anyway.</summary>
    private const int MaxForkEnforcementAttempts = 2;
    /// <summary>Replies in a row that may ask for the same rejected (unknown or disallowed) tool before the run stops.</summary>
    private const int MaxRejectedToolRepeats = 3;

    /// <summary>One hook_filters entry name@timing@tool; "!" before the name excludes. Specificity counts the fields that are not "*".</summary>
    private sealed record HookFilterRule(string Name, string Timing, string Tool, bool Exclude, int Specificity, int Order);

    /// <summary>Runtime options that a skill policy block gives the run.</summary>
    private sealed record SkillRuntimeOverrides(
        string? Service,
        string? Model,
        string? ReasoningEffort,
        double? Temperature,
        bool RequireForkExecution,
        IReadOnlySet<string> AllowedToolNames,
        IReadOnlySet<string> HookNames,
        IReadOnlyList<HookFilterRule> HookFilters);

    /// <summary>
    /// Names other agents and skills use for a tool (SkillService's tool-name map, pointed at this
    /// registry's names: grep, search_codebase), with the tool names they stand for here.
    /// </summary>
    private static readonly Dictionary<string, string[]> ToolNameAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Read"] = ["file_read"], ["read_file"] = ["file_read"], ["cat"] = ["file_read"],
        ["Write"] = ["file_write"], ["write_file"] = ["file_write"],
        ["Edit"] = ["file_edit"], ["edit_file"] = ["file_edit"],
        ["Glob"] = ["glob"], ["find"] = ["glob"], ["search_files"] = ["glob"],
        ["Grep"] = ["grep"], ["rg"] = ["grep"], ["grep_tool"] = ["grep"], ["search_content"] = ["grep"],
        ["Bash"] = ["process"], ["shell"] = ["process"], ["terminal"] = ["process"], ["execute_command"] = ["process"],
        ["WebFetch"] = ["http_tool"], ["WebSearch"] = ["http_tool"],
        ["list_files"] = ["folder_map"],
        ["git"] = ["git_tool"],
        ["code_search"] = ["search_codebase"],
    };

    /// <summary>
    /// 모델이 요청한 도구 이름을 활성 도구 이름으로 맞춥니다: 그대로 → 별칭 → 정규화(대소문자·CamelCase·'-'/공백 무시).
    /// 맞는 것이 없으면 원래 이름을 돌려줍니다.
    /// </summary>
    private static string ResolveRequestedToolName(string requested, IEnumerable<string> activeToolNames)
    {
        var active = activeToolNames.ToList();
        var exact = active.FirstOrDefault(n => string.Equals(n, requested, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        var alias = FindAliasTarget(requested, active);
        if (alias != null) return alias;
        var normalized = NormalizeToolName(requested);
        return active.FirstOrDefault(n => NormalizeToolName(n) == normalized) ?? requested;
    }

    private static string? FindAliasTarget(string requested, IEnumerable<string> activeToolNames)
        => ToolNameAliases.TryGetValue(requested.Trim(), out var targets)
            ? targets.FirstOrDefault(t => activeToolNames.Contains(t, StringComparer.OrdinalIgnoreCase))
            : null;

    /// <summary>TaskCreate → task_create, grep-tool → grep_tool.</summary>
    private static string NormalizeToolName(string name)
        => Regex.Replace(Regex.Replace(name.Trim(), @"([a-z0-9])([A-Z])", "$1_$2"), @"[\s\-.]+", "_").ToLowerInvariant();

    /// <summary>알 수 없는 도구를 요청한 모델에게 돌려줄 복구 안내.</summary>
    private static string BuildUnknownToolRecoveryPrompt(string requested, IEnumerable<string> activeToolNames)
    {
        var active = activeToolNames.ToList();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"[System:UnknownToolRecovery] '{requested}' 도구는 없습니다. 아래 활성 도구 중 하나를 정확한 이름으로 호출하세요.");
        var alias = FindAliasTarget(requested, active);
        if (alias != null)
            sb.AppendLine($"자동 매핑 후보: {requested} → {alias}");
        sb.AppendLine($"활성 도구: {string.Join(", ", active)}");
        sb.Append("맞는 도구를 모르면 tool_search로 먼저 찾으세요.");
        return sb.ToString();
    }

    /// <summary>스킬 정책이 허용하지 않은 도구를 요청한 모델에게 돌려줄 복구 안내.</summary>
    private static string BuildDisallowedToolRecoveryPrompt(string requested, IEnumerable<string> allowedToolNames, IEnumerable<string> activeToolNames)
    {
        var allowed = allowedToolNames.ToList();
        var usable = activeToolNames.Where(n => allowed.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
        return $"[System:DisallowedToolRecovery] '{requested}' 도구는 현재 스킬 정책에서 허용되지 않은 도구입니다.\n" +
               $"허용 도구: {string.Join(", ", allowed)}\n" +
               (usable.Count > 0 ? $"지금 쓸 수 있는 허용 도구: {string.Join(", ", usable)}\n" : "") +
               "허용 도구 안에서 작업을 이어 가고, 맞는 도구를 모르면 tool_search로 찾으세요.";
    }

    /// <summary>같은 알 수 없는 도구 요청이 반복될 때 실행을 멈추며 돌려주는 응답.</summary>
    private static string BuildUnknownToolLoopAbortResponse(string requested, int repeatCount, IEnumerable<string> activeToolNames)
        => $"⚠ 알 수 없는 도구 '{requested}' 호출이 반복되어 작업을 중단했습니다.\n반복 횟수: {repeatCount}\n" +
           $"활성 도구: {string.Join(", ", activeToolNames)}\n필요한 도구는 tool_search로 찾은 뒤 다시 요청하세요.";

    /// <summary>같은 비허용 도구 요청이 반복될 때 실행을 멈추며 돌려주는 응답.</summary>
    private static string BuildDisallowedToolLoopAbortResponse(string requested, int repeatCount, IEnumerable<string> activeToolNames)
        => $"⚠ 허용되지 않은 도구 '{requested}' 호출이 반복되어 작업을 중단했습니다.\n반복 횟수: {repeatCount}\n" +
           $"활성 도구: {string.Join(", ", activeToolNames)}\n허용 도구는 tool_search로 확인한 뒤 다시 요청하세요.";

    /// <summary>
    /// fork 스킬이면 spawn_agent로 위임하기 전의 다른 도구 호출을 막습니다. 이미 위임했거나,
    /// 시도 한도에 닿았거나, 도구가 spawn_agent면 막지 않습니다.
    /// </summary>
    private static bool ShouldEnforceForkExecution(bool requireFork, bool alreadyDelegated, string toolName, int attempts, int maxAttempts)
        => requireFork && !alreadyDelegated
           && !string.Equals(toolName, "spawn_agent", StringComparison.OrdinalIgnoreCase)
           && attempts < maxAttempts;

    /// <summary>
    /// Reads the latest "[Skill Runtime Policy]" block of the conversation. Returns null when there is
    /// none. preferred_model is looked up among the registered models (alias or model name), whose
    /// service then applies; reasoning_effort high runs with a focused temperature of 0.2.
    /// </summary>
    private SkillRuntimeOverrides? ResolveSkillRuntimeOverrides(List<ChatMessage> messages)
    {
        var block = messages.LastOrDefault(m => (m.Content ?? "").Contains(SkillRuntimePolicyHeader, StringComparison.Ordinal))?.Content;
        if (block == null) return null;

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in block[(block.IndexOf(SkillRuntimePolicyHeader, StringComparison.Ordinal) + SkillRuntimePolicyHeader.Length)..].Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith('-')) { if (line.StartsWith('[')) break; continue; }
            var colon = line.IndexOf(':');
            var key = (colon > 0 ? line[1..colon] : line[1..]).Trim();
            if (key.Length > 0) values[key] = colon > 0 ? line[(colon + 1)..].Trim() : "true";
        }

        static List<string> SplitList(string? v)
            => (v ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

        var registryNames = _tools.All.Select(t => t.Name).ToList();
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in SplitList(values.GetValueOrDefault("allowed_tools")))
            allowed.Add(ToolNameAliases.ContainsKey(name) && !registryNames.Contains(name, StringComparer.OrdinalIgnoreCase)
                ? FindAliasTarget(name, registryNames) ?? ToolNameAliases[name][0]
                : name);

        var filters = new List<HookFilterRule>();
        foreach (var part in SplitList(values.GetValueOrDefault("hook_filters")))
        {
            var seg = part.Split('@', StringSplitOptions.TrimEntries);
            var exclude = seg[0].StartsWith('!');
            var name = exclude ? seg[0][1..].Trim() : seg[0];
            if (name.Length == 0) name = "*";
            var timing = seg.Length > 1 && seg[1].Length > 0 ? seg[1] : "*";
            var tool = seg.Length > 2 && seg[2].Length > 0 ? seg[2] : "*";
            var specificity = (name == "*" ? 0 : 1) + (timing == "*" ? 0 : 1) + (tool == "*" ? 0 : 1);
            filters.Add(new HookFilterRule(name, timing, tool, exclude, specificity, filters.Count));
        }

        string? service = null;
        var model = values.GetValueOrDefault("preferred_model");
        if (!string.IsNullOrWhiteSpace(model))
        {
            var registered = _settings.Settings.Llm.RegisteredModels?.FirstOrDefault(r =>
                string.Equals(r.Alias, model, StringComparison.OrdinalIgnoreCase)
                || string.Equals(r.EncryptedModelName, model, StringComparison.OrdinalIgnoreCase));
            if (registered != null)
            {
                service = string.IsNullOrWhiteSpace(registered.Service) ? null : registered.Service;
                model = registered.EncryptedModelName;
            }
        }
        else model = null;

        var effort = values.GetValueOrDefault("reasoning_effort");
        if (string.IsNullOrWhiteSpace(effort)) effort = null;
        double? temperature = string.Equals(effort, "high", StringComparison.OrdinalIgnoreCase) ? 0.2 : null;

        return new SkillRuntimeOverrides(
            service, model, effort, temperature,
            string.Equals(values.GetValueOrDefault("execution_context"), "fork", StringComparison.OrdinalIgnoreCase),
            allowed,
            new HashSet<string>(SplitList(values.GetValueOrDefault("hook_names")), StringComparer.OrdinalIgnoreCase),
            filters);
    }

    /// <summary>
    /// Matches a tool call to an active tool and checks it against the skill policy. Returns the call
    /// under the resolved name, or a recovery prompt for the model (with an Error event) when the
    /// tool is unknown or not allowed, and an abort response once the same rejected name has been
    /// asked for in <see cref="MaxRejectedToolRepeats"/> replies in a row (several calls of one reply count once).
    /// </summary>
    private (LlmService.ContentBlock call, string? rejection, string? abortResponse) ResolveToolCall(LlmService.ContentBlock call, int iteration)
    {
        var active = _activeToolNames.Count > 0 ? _activeToolNames : _tools.All.Select(t => t.Name).ToList();
        var resolvedName = ResolveRequestedToolName(call.ToolName, active);
        var known = active.Contains(resolvedName, StringComparer.OrdinalIgnoreCase) && _tools.Get(resolvedName) != null;
        var allowed = _runtimeOverrides?.AllowedToolNames;
        var disallowed = known && allowed is { Count: > 0 } && !allowed.Contains(resolvedName);
        if (known && !disallowed)
        {
            _rejectedToolName = null;
            _rejectedToolRepeats = 0;
            return resolvedName == call.ToolName
                ? (call, null, null)
                : (new LlmService.ContentBlock { Type = call.Type, ToolName = resolvedName, ToolId = call.ToolId, ToolInput = call.ToolInput }, null, null);
        }

        _rejectedToolRepeats = !string.Equals(_rejectedToolName, call.ToolName, StringComparison.OrdinalIgnoreCase) ? 1
            : iteration == _rejectedToolIteration ? _rejectedToolRepeats : _rejectedToolRepeats + 1;
        _rejectedToolIteration = iteration;
        _rejectedToolName = call.ToolName;
        EmitEvent(AgentEventType.Error, call.ToolName, disallowed
            ? $"허용되지 않은 도구: {call.ToolName} (스킬 정책)"
            : $"알 수 없는 도구: {call.ToolName}");
        var rejection = disallowed
            ? BuildDisallowedToolRecoveryPrompt(call.ToolName, allowed!, active)
            : BuildUnknownToolRecoveryPrompt(call.ToolName, active);
        string? abort = _rejectedToolRepeats < MaxRejectedToolRepeats ? null
            : disallowed ? BuildDisallowedToolLoopAbortResponse(call.ToolName, _rejectedToolRepeats, active)
            : BuildUnknownToolLoopAbortResponse(call.ToolName, _rejectedToolRepeats, active);
        return (call, rejection, abort);
    }

    /// <summary>
    /// 이 호출(도구·시점)에 실행할 훅. 꺼진 훅과 시점·도구가 다른 훅을 빼고, 스킬 정책이 있으면 hook_names와
    /// hook_filters를 적용합니다: 맞는 규칙 중 가장 구체적인 것(같으면 나중 것)이 포함/제외를 정하고, 포함 규칙이
    /// 있는데 맞는 규칙이 없으면 뺍니다.
    /// </summary>
    private static IReadOnlyList<AgentHookEntry> GetRuntimeHooksForCall(
        IReadOnlyList<AgentHookEntry> hooks, SkillRuntimeOverrides? overrides, string toolName, string timing)
    {
        static bool Matches(string pattern, string value)
            => pattern == "*" || string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase);

        var result = new List<AgentHookEntry>();
        foreach (var hook in hooks)
        {
            if (!hook.Enabled || !string.Equals(hook.Timing, timing, StringComparison.OrdinalIgnoreCase)) continue;
            if (!Matches(hook.ToolName, toolName)) continue;
            if (overrides != null)
            {
                if (overrides.HookNames.Count > 0 && !overrides.HookNames.Contains(hook.Name)) continue;
                if (overrides.HookFilters.Count > 0)
                {
                    var rule = overrides.HookFilters
                        .Where(r => Matches(r.Name, hook.Name) && Matches(r.Timing, timing) && Matches(r.Tool, toolName))
                        .OrderByDescending(r => r.Specificity).ThenByDescending(r => r.Order)
                        .FirstOrDefault();
                    if (rule == null ? overrides.HookFilters.Any(r => !r.Exclude) : rule.Exclude) continue;
                }
            }
            result.Add(hook);
        }
        return result;
    }

    /// <summary>
    /// 일시적인 LLM 오류(429·rate limit·시간 초과·과부하·5xx)인지. 이런 오류는 잠시 뒤 같은 요청을 다시 보냅니다.
    /// </summary>
    private static bool IsTransientLlmError(Exception ex)
    {
        if (ex is TimeoutException or TaskCanceledException) return true;
        var text = ex.Message ?? "";
        return Regex.IsMatch(text, @"\b(429|500|502|503|504|529)\b")
            || new[] { "rate limit", "rate-limit", "too many requests", "timed out", "timeout", "overloaded",
                       "service unavailable", "temporarily unavailable", "bad gateway", "connection reset" }
                .Any(k => text.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 재시도 전 대기 시간. 오류 문구에 retry-after(초)가 있으면 그 값, 없으면 800ms에서 재시도마다 두 배
    /// (최대 10초)에 250ms 미만의 흔들림을 더합니다.
    /// </summary>
    private static int ComputeTransientLlmBackoffDelayMs(int retry, Exception ex)
    {
        var m = Regex.Match(ex.Message ?? "", @"retry[-_ ]after\D{0,5}(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
        if (m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var seconds))
            return (int)Math.Min(seconds * 1000, 60_000);
        var backoff = Math.Min(800 * (1 << Math.Clamp(retry - 1, 0, 4)), 10_000);
        return backoff + Random.Shared.Next(0, 250);
    }

    /// <summary>컨텍스트·출력 토큰 한도를 넘었다는 오류 문구인지.</summary>
    private static bool IsContextOverflowError(string message)
        => new[] { "context length", "context_length", "context window", "maximum context", "prompt is too long", "prompt too long",
                   "too many tokens", "maximum output tokens", "max_output_tokens", "token limit", "input is too long" }
            .Any(k => (message ?? "").Contains(k, StringComparison.OrdinalIgnoreCase));

    /// <summary>Shrinks every tool result at once so an over-long request can be sent again; false when nothing was shortened.</summary>
    private static bool ForceContextRecovery(List<ChatMessage> messages)
        => ContextCondenser.ForceTruncateToolResults(messages);
}
