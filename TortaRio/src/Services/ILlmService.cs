/*
 * Contract for talking to the language model. It covers single replies and text streams,
 * tool-enabled requests that return content blocks or a stream of tool events, and a connection
 * test. It also has route and inference overrides added by Push and removed by Clear or Pop, and
 * exposes the last token usage, a runtime connection snapshot, the active execution policy and the
 * system prompt.
 */
using TortaRio.Models;
using TortaRio.Services.Agent;

namespace TortaRio.Services;

/// <summary>
/// LLM 서비스 계약.
/// </summary>
public interface ILlmService : IDisposable
{
    /// <summary>현재 프로바이더와 모델 식별자를 반환.</summary>
    (string provider, string model) GetCurrentModelInfo();

    Task<string> SendAsync(
        List<ChatMessage> messages,
        CancellationToken ct = default);

    IAsyncEnumerable<string> StreamAsync(
        List<ChatMessage> messages,
        CancellationToken ct = default);

    Task<(bool ok, string message)> TestConnectionAsync();
    void PushRouteOverride(string service, string model);
    void ClearRouteOverride();
    /// <summary>
    /// All four arguments default to null, so a caller can pass just one, such as a temperature.
    /// </summary>
    void PushInferenceOverride(
        string? service = null,
        string? model = null,
        double? temperature = null,
        string? reasoningEffort = null);
    void PopInferenceOverride();
    TokenUsage? LastTokenUsage { get; }
    RuntimeConnectionSnapshot GetRuntimeConnectionSnapshot();
    /// <summary>
    /// The prefetch callback receives a tool-call content block and returns a ToolPrefetchResult;
    /// StreamWithToolsAsync takes the same options but yields ToolStreamEvent values.
    /// </summary>
    Task<List<ContentBlock>> SendWithToolsAsync(
        List<ChatMessage> messages,
        IReadOnlyCollection<global::TortaRio.Services.Agent.IAgentTool> tools,
        CancellationToken ct = default,
        bool forceToolCall = false,
        Func<ContentBlock, Task<ToolPrefetchResult>>? prefetchToolCallAsync = null);

    IAsyncEnumerable<ToolStreamEvent> StreamWithToolsAsync(
        List<ChatMessage> messages,
        IReadOnlyCollection<global::TortaRio.Services.Agent.IAgentTool> tools,
        bool forceToolCall = false,
        Func<ContentBlock, Task<ToolPrefetchResult>>? prefetchToolCallAsync = null,
        CancellationToken ct = default);

    ModelExecutionProfileCatalog.ExecutionPolicy GetActiveExecutionPolicy();
    string SystemPrompt { get; }
}
