/*
 * Tracks whether the Ollama endpoint, the chat-model endpoint and the first enabled MCP server
 * answer HTTP requests, checking at once on Start and then every 60 seconds. LoadEndpoints copies
 * URLs from settings into private fields. CheckAllAsync pings them in parallel and updates the
 * three online flags, and StatusChanged fires only when at least one flag flips. Refresh reloads
 * the endpoints and runs an extra check without touching the timer.
 */
using System.Net.Http;
using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// Ollama / LLM / MCP 서버의 연결 상태를 60초 간격으로 확인합니다.
/// 상태가 바뀔 때 <see cref="StatusChanged"/> 이벤트를 발생시킵니다.
/// 시작 시 설정(LLM·MCP URL)을 읽은 뒤 <see cref="Start"/>를 호출해야 합니다.
/// </summary>
internal sealed class ServerStatusService
{
    /// <summary>
    /// Single shared instance; the constructor is private.
    /// </summary>
    public static readonly ServerStatusService Instance = new();

    /// <summary>
    /// One client serves all pings; a request slower than 1.5 seconds counts as offline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMilliseconds(1500) };

    private System.Threading.Timer? _timer;

    // ─── 상태 프로퍼티 ────────────────────────────────────────────────────
    public bool OllamaOnline { get; private set; }
    public bool LlmOnline    { get; private set; }
    public bool McpOnline    { get; private set; }
    public string McpName    { get; private set; } = "MCP";

    public event EventHandler? StatusChanged;

    // ─── 엔드포인트 (설정에서 로드) ───────────────────────────────────────
    private string _ollamaEndpoint = "http://localhost:11434";
    private string _llmEndpoint    = "";   // 비어있으면 Ollama와 같은 엔드포인트 사용
    private string _llmService     = "Ollama";
    private string _mcpEndpoint    = "";

    private ServerStatusService() { }

    // ─── 생명주기 ─────────────────────────────────────────────────────────

    /// <summary>서비스를 시작합니다. 이미 시작된 경우 무시합니다.</summary>
    public void Start(AppSettings? settings = null)
    {
        // Endpoints are reloaded on every call, even when the timer is already running.
        LoadEndpoints(settings);
        if (_timer is not null) return;
        _timer = new System.Threading.Timer(async _ => await CheckAllAsync(),
                                            null, 0, 60_000);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>설정 변경 후 즉시 재확인합니다.</summary>
    public void Refresh(AppSettings? settings = null)
    {
        LoadEndpoints(settings);
        _ = CheckAllAsync();
    }

    // ─── 내부 로직 ────────────────────────────────────────────────────────

    private void LoadEndpoints(AppSettings? settings)
    {
        var llm = settings?.Llm;
        // Without settings, the previously loaded endpoints stay in effect.
        if (llm is null) return;

        _ollamaEndpoint = llm.OllamaEndpoint?.TrimEnd('/') ?? "http://localhost:11434";
        _llmService     = llm.Service ?? "Ollama";
        // Only "vLLM", in any letter case, gets its own endpoint; every other service is checked
        // at the Ollama address.
        _llmEndpoint    = _llmService.Equals("vLLM", StringComparison.OrdinalIgnoreCase)
                          ? (llm.VllmEndpoint?.TrimEnd('/') ?? "")
                          : _ollamaEndpoint;

        // Only the first enabled server with a URL is monitored; with none, MCP reports offline.
        var mcp = llm.McpServers?.FirstOrDefault(s => s.Enabled && !string.IsNullOrWhiteSpace(s.Url));
        if (mcp is not null)
        {
            McpName      = mcp.Name;
            _mcpEndpoint = mcp.Url?.TrimEnd('/') ?? "";
        }
        else
        {
            McpName      = "MCP";
            _mcpEndpoint = "";
        }
    }

    private async Task CheckAllAsync()
    {
        var tOllama = PingAsync(_ollamaEndpoint + "/api/version");
        // When the model endpoint is empty or equals Ollama's, the same task is reused, so one
        // request decides both flags.
        var tLlm    = string.IsNullOrEmpty(_llmEndpoint) || _llmEndpoint == _ollamaEndpoint
                      ? tOllama
                      : PingAsync(_llmEndpoint);
        var tMcp    = string.IsNullOrEmpty(_mcpEndpoint) ? Task.FromResult(false) : PingAsync(_mcpEndpoint);

        await Task.WhenAll(tOllama, tLlm, tMcp).ConfigureAwait(false);

        // Compared before assignment, so the event fires only on a real transition.
        bool changed =
            OllamaOnline != tOllama.Result ||
            LlmOnline    != tLlm.Result    ||
            McpOnline    != tMcp.Result;

        OllamaOnline = tOllama.Result;
        LlmOnline    = tLlm.Result;
        McpOnline    = tMcp.Result;

        // Handlers may run on a thread-pool thread because of ConfigureAwait(false).
        if (changed) StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private static async Task<bool> PingAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        try
        {
            // Any response below 500, including 404, counts as online; timeouts and connection
            // errors return false.
            var res = await Http.GetAsync(url).ConfigureAwait(false);
            // 5xx는 서버가 요청을 수락하지 못한 상태 → 오프라인으로 간주
            return res.IsSuccessStatusCode || (int)res.StatusCode < 500;
        }
        catch { return false; }
    }
}
