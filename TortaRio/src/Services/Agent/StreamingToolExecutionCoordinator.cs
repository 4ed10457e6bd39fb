/*
 * Sends agent messages to the LLM with tool definitions, retries on recoverable errors, and can
 * run some read-only tools early. All behavior outside the LLM call is injected as delegates: name
 * resolution, tool execution, event emission, error classification, context recovery and backoff.
 * TryPrefetchReadOnlyToolAsync resolves a requested tool name and executes it ahead of time only
 * if it is in a fixed read-only set. SendWithToolsWithRecoveryAsync loops until one attempt
 * succeeds. It allows up to two context-overflow recoveries and up to three transient-error
 * retries. It seeds and writes back both counters through the optional run state, so the limits
 * hold across calls that share that state.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

internal sealed class StreamingToolExecutionCoordinator : IToolExecutionCoordinator
{
    private readonly ILlmService _llm;
    private readonly Func<string, IReadOnlyCollection<string>, string> _resolveRequestedToolName;
    private readonly Func<string, JsonElement, AgentContext, List<ChatMessage>, CancellationToken, Task<ToolResult>> _executeToolAsync;
    private readonly Action<AgentEventType, string, string> _emitEvent;
    private readonly Func<string, bool> _isContextOverflowError;
    private readonly Func<List<ChatMessage>, bool> _forceContextRecovery;
    private readonly Func<Exception, bool> _isTransientLlmError;
    private readonly Func<int, Exception, int> _computeTransientBackoffDelayMs;

    public StreamingToolExecutionCoordinator(
        ILlmService llm,
        Func<string, IReadOnlyCollection<string>, string> resolveRequestedToolName,
        Func<string, JsonElement, AgentContext, List<ChatMessage>, CancellationToken, Task<ToolResult>> executeToolAsync,
        Action<AgentEventType, string, string> emitEvent,
        Func<string, bool> isContextOverflowError,
        Func<List<ChatMessage>, bool> forceContextRecovery,
        Func<Exception, bool> isTransientLlmError,
        Func<int, Exception, int> computeTransientBackoffDelayMs)
    {
        _llm = llm;
        _resolveRequestedToolName = resolveRequestedToolName;
        _executeToolAsync = executeToolAsync;
        _emitEvent = emitEvent;
        _isContextOverflowError = isContextOverflowError;
        _forceContextRecovery = forceContextRecovery;
        _isTransientLlmError = isTransientLlmError;
        _computeTransientBackoffDelayMs = computeTransientBackoffDelayMs;
    }

    public async Task<ToolPrefetchResult?> TryPrefetchReadOnlyToolAsync(
        ContentBlock block,
        IReadOnlyCollection<IAgentTool> tools,
        AgentContext context,
        CancellationToken ct)
    {
        // Duplicate names differing only in case are collapsed before resolution.
        var toolNames = tools.Select(t => t.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var resolvedToolName = _resolveRequestedToolName(block.ToolName, toolNames);
        // The resolved name is written onto the block even when no prefetch happens, so later
        // steps see the same name.
        block.ResolvedToolName = resolvedToolName;

        if (!PrefetchableReadOnlyTools.Contains(resolvedToolName))
            return null;

        _emitEvent(AgentEventType.Thinking, resolvedToolName, $"읽기 도구 조기 실행 준비: {resolvedToolName}");
        var sw = Stopwatch.StartNew();
        try
        {
            // A missing tool input is replaced by an empty JSON object, and no message list is
            // passed to the executor.
            var result = await _executeToolAsync(resolvedToolName, block.ToolInput ?? JsonDocument.Parse("{}").RootElement, context, null, ct);
            sw.Stop();
            return new ToolPrefetchResult(result, sw.ElapsedMilliseconds, resolvedToolName);
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Any exception, cancellation included, becomes a failed result with the elapsed time
            // instead of propagating.
            return new ToolPrefetchResult(ToolResult.Fail($"조기 실행 오류: {ex.Message}"), sw.ElapsedMilliseconds, resolvedToolName);
        }
    }

    public async Task<List<ContentBlock>> SendWithToolsWithRecoveryAsync(
        List<ChatMessage> messages,
        IReadOnlyCollection<IAgentTool> tools,
        CancellationToken ct,
        string phaseLabel,
        AgentLoopService.RunState? runState = null,
        bool forceToolCall = false,
        Func<ContentBlock, Task<ToolPrefetchResult?>>? prefetchToolCallAsync = null,
        Func<ToolStreamEvent, Task>? onStreamEventAsync = null)
    {
        // Counters start from the run state, so retries already used in this run count against the
        // limits.
        var transientRetries = runState?.TransientLlmErrorRetries ?? 0;
        var contextRecoveryRetries = runState?.ContextRecoveryAttempts ?? 0;
        while (true)
        {
            // Reset on every attempt; it records whether the consumer has already seen partial
            // output.
            var streamedAnyPartialState = false;
            try
            {
                if (onStreamEventAsync == null)
                    return await _llm.SendWithToolsAsync(messages, tools, ct, forceToolCall, prefetchToolCallAsync);

                var blocks = new List<ContentBlock>();
                var textBuilder = new StringBuilder();
                await foreach (var evt in _llm.StreamWithToolsAsync(messages, tools, forceToolCall, prefetchToolCallAsync, ct).WithCancellation(ct))
                {
                    // The callback sees each event before it is aggregated.
                    await onStreamEventAsync(evt);
                    if (evt.Kind == ToolStreamEventKind.TextDelta && !string.IsNullOrEmpty(evt.Text))
                    {
                        streamedAnyPartialState = true;
                        textBuilder.Append(evt.Text);
                        continue;
                    }
                    if (evt.Kind == ToolStreamEventKind.ToolCallReady && evt.ToolCall != null)
                    {
                        streamedAnyPartialState = true;
                        blocks.Add(evt.ToolCall);
                    }
                }

                // The result always puts a single text block first, then tool calls in the order
                // they became ready. Example: deltas "Hi " and "there" plus two calls give [text
                // "Hi there", call1, call2].
                var materialized = new List<ContentBlock>();
                var assistantText = textBuilder.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(assistantText))
                    materialized.Add(new ContentBlock { Type = "text", Text = assistantText });
                materialized.AddRange(blocks);
                return materialized;
            }
            catch (Exception ex) when (_isContextOverflowError(ex.Message)
                                       && contextRecoveryRetries < 2
                                       && _forceContextRecovery(messages))
            {
                // RetryReset tells the consumer to discard partial output from the failed attempt;
                // it is sent only if some partial output was streamed.
                if (onStreamEventAsync != null && streamedAnyPartialState)
                    await onStreamEventAsync(new ToolStreamEvent(ToolStreamEventKind.RetryReset, $"{phaseLabel}:retry"));
                contextRecoveryRetries++;
                if (runState != null) runState.ContextRecoveryAttempts = contextRecoveryRetries;
                _emitEvent(AgentEventType.Thinking, "",
                    $"{phaseLabel}: 컨텍스트 한도 초과로 대화를 압축한 후 재시도합니다 ({contextRecoveryRetries}/2)");
            }
            catch (Exception ex) when (ct.IsCancellationRequested == false
                                       && _isTransientLlmError(ex)
                                       && transientRetries < 3)
            {
                if (onStreamEventAsync != null && streamedAnyPartialState)
                    await onStreamEventAsync(new ToolStreamEvent(ToolStreamEventKind.RetryReset, $"{phaseLabel}:retry"));
                transientRetries++;
                if (runState != null) runState.TransientLlmErrorRetries = transientRetries;
                var delayMs = _computeTransientBackoffDelayMs(transientRetries, ex);
                _emitEvent(AgentEventType.Thinking, "",
                    $"{phaseLabel}: 일시적 LLM 오류로 {delayMs}ms 후 재시도합니다 ({transientRetries}/3)");
                // The delay observes ct, so cancelling during backoff throws out of the loop
                // instead of retrying.
                await Task.Delay(delayMs, ct);
            }
        }
    }

    /// <summary>
    /// Membership in this case-insensitive set is the only check that allows a tool to be executed
    /// during prefetch.
    /// </summary>
    private static readonly HashSet<string> PrefetchableReadOnlyTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "file_read",
        "document_read",
        "env_tool",
        "datetime_tool",
        "dev_env_detect",
        "memory",
        "json_tool",
        "regex_tool",
        "base64_tool",
        "hash_tool",
        "image_analyze",
    };
}
