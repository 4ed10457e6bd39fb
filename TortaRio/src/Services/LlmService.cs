/*
 * Turns a chat history into the request shape of one of four backends and sends it over one shared
 * HttpClient. It returns the full reply text, a stream of text pieces, or a list of text and
 * tool-call blocks for an agent loop. The backend, model, endpoint and key are chosen at call time
 * from settings, a per-model registry and a temporary route override that stays in force until it
 * is cleared; a separate stack of inference overrides (pushed and popped around a skill's run) can
 * also set service, model, temperature and reasoning effort. Self-signed certificates are accepted
 * only for the active endpoint's host, and only when its settings allow it. Plain sends can walk a fallback list, and the non-streaming Ollama and Gemini sends
 * retry on rate limits and timeouts. Replies are parsed defensively, token counts land in
 * LastTokenUsage, and tool results and earlier tool calls travel through the history as JSON
 * strings that each tool builder turns back into its backend's native format.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TortaRio.Models;
using TortaRio.Services.Agent;
using SharedContentBlock = TortaRio.Services.ContentBlock;

namespace TortaRio.Services;

/// <summary>
/// LLM 서비스 (Ollama, vLLM, Gemini, Claude). Function Calling 지원.
/// - Ollama/vLLM: tool_calls API, 400 응답 시 ToolCallNotSupportedException 발생 (호출부에서 fallback 필요)
/// - Gemini/Claude: 각 서비스의 도구 호출 형식 사용
/// </summary>
public class LlmService : ILlmService
{
    /// <summary>
    /// One client serves every request of this instance and has a ten-minute overall timeout. When
    /// that timeout fires, the call fails with TaskCanceledException, which the retry helper and
    /// the connection test treat as a timeout rather than a user cancel.
    /// </summary>
    private readonly HttpClient _http;
    private readonly SettingsService _settings;
    /// <summary>
    /// Holds the trimmed text of the prompt file, or stays null when the file is missing. The plain
    /// request builders send it when the conversation has no system message of its own.
    /// </summary>
    private string _systemPrompt;

    // 스트리밍 청크별 무응답 타임아웃
    private static readonly TimeSpan ChunkTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Counts retries after the first try, so PostJsonWithRetryAsync makes at most three attempts.
    /// Only the non-streaming Ollama and Gemini sends go through that helper.
    /// </summary>
    private const int MaxRetries = 2;

    // ── 라우팅 오버라이드 (PromptRouter) ─────────────────────────────────────
    // 채팅 입력 프리픽스의 qwen3:32b, gptoss 등 사용자가 명시적으로 모델을 지정할 때 일시 적용.
    // ResolveService/ResolveModel에서 settings보다 우선 사용된다.
    // 사용 후 반드시 ClearRouteOverride()를 호출하여 해제해야 한다 (finally 블록 권장).
    private string? _serviceOverride;
    /// <summary>
    /// Both override fields are instance state shared by every caller. One conversation's override
    /// therefore also steers any other call made on this instance until ClearRouteOverride runs.
    /// </summary>
    private string? _modelOverride;

    /// <summary>PromptRouter가 결정한 모델을 일시 적용. 다음 LLM 호출부터 사용된다.</summary>
    public void PushRouteOverride(string service, string model)
    {
        // Nothing is validated here. An unknown service name later falls through to the Ollama
        // branch in the plain send and stream paths, and to NotSupportedException in the tool
        // path.
        _serviceOverride = service;
        _modelOverride = model;
    }

    /// <summary>라우팅 오버라이드를 해제하여 settings의 기본 모델로 복귀한다.</summary>
    public void ClearRouteOverride()
    {
        // Clearing both fields together returns ResolveService and ResolveModel to the settings
        // values. Calling this when no override is set changes nothing.
        _serviceOverride = null;
        _modelOverride = null;
    }

    // ── 추론 오버라이드 (스킬 런타임 정책) ─────────────────────────────────
    // 라우팅 오버라이드와 별개의 층. Push/Pop으로 쌓이며, 위층부터 값이 있는 항목이 우선한다.
    // Pop은 맨 위 한 층만 걷어내므로 라우팅 오버라이드는 그대로 남는다.
    private sealed record InferenceOverride(string? Service, string? Model, double? Temperature, string? ReasoningEffort);
    private readonly List<InferenceOverride> _inferenceOverrides = new();

    /// <summary>스킬 정책 등이 정한 서비스·모델·온도·추론 강도를 일시 적용. null 항목은 아래 층을 따른다.</summary>
    public void PushInferenceOverride(
        string? service = null, string? model = null, double? temperature = null, string? reasoningEffort = null)
        => _inferenceOverrides.Add(new InferenceOverride(service, model, temperature, reasoningEffort));

    /// <summary>마지막으로 쌓은 추론 오버라이드를 해제한다. 쌓인 것이 없으면 아무 일도 하지 않는다.</summary>
    public void PopInferenceOverride()
    {
        if (_inferenceOverrides.Count > 0) _inferenceOverrides.RemoveAt(_inferenceOverrides.Count - 1);
    }

    private T? TopInferenceOverride<T>(Func<InferenceOverride, T?> pick)
        => Enumerable.Reverse(_inferenceOverrides).Select(pick).FirstOrDefault(v => v != null);

    /// <summary>추론 오버라이드의 온도, 없으면 settings 온도.</summary>
    private double ResolveTemperature()
        => TopInferenceOverride(o => o.Temperature) ?? _settings.Settings.Llm.Temperature;

    /// <summary>추론 오버라이드의 추론 강도 (low/medium/high). 설정값이 없으므로 오버라이드가 없으면 null.</summary>
    private string? ResolveReasoningEffort() => TopInferenceOverride(o => o.ReasoningEffort);

    /// <summary>오버라이드를 반영한 현재 서비스와 모델을 반환합니다.</summary>
    /// <returns>현재 실제 사용 중인 서비스와 모델 (로깅용).</returns>
    public (string service, string model) GetCurrentModelInfo()
    {
        // Reports the same pair the next request would use, because it calls the same resolvers
        // the senders call. For a stored local model, the name returned is the decrypted one.
        var service = ResolveService();
        var model   = ResolveModel();
        return (service, model);
    }

    /// <summary>오버라이드가 있으면 우선 적용, 없으면 settings 사용.</summary>
    private string ResolveService()
        => TopInferenceOverride(o => o.Service) ?? _serviceOverride ?? _settings.Settings.Llm.Service;

    /// <summary>모델 오버라이드가 있으면 우선 적용, 없으면 settings 모델 사용.</summary>
    private string ResolveModel()
    {
        // An override model is returned exactly as given and is never decrypted, unlike a stored
        // local model name, so PushRouteOverride must receive a plain model name.
        return TopInferenceOverride(o => o.Model) ?? _modelOverride ?? ResolveModelName();
    }

    /// <summary>특정 서비스의 API 키를 해석 (멀티 엔드포인트 지원).</summary>
    private string ResolveApiKeyForService(string service)
    {
        // Gemini and Claude keys are returned exactly as stored. The vLLM and Ollama keys go
        // through DecryptIfEnabled under the global encryption switch. An unrecognised service
        // yields an empty string, which callers treat as having no key.
        var llm = _settings.Settings.Llm;
        return service.ToLowerInvariant() switch
        {
            "gemini" => llm.GeminiApiKey,
            "claude" => llm.ClaudeApiKey,
            "vllm" => CryptoService.DecryptIfEnabled(llm.VllmApiKey, llm.EncryptionEnabled),
            "ollama" => CryptoService.DecryptIfEnabled(llm.OllamaApiKey, llm.EncryptionEnabled),
            _ => ""
        };
    }

    /// <summary>특정 서비스의 엔드포인트를 해석 (멀티 엔드포인트 지원).</summary>
    private string ResolveEndpointForService(string service)
    {
        // vllm and ollama map to their own endpoint settings; every other name maps to the general
        // Endpoint setting. The tool path uses this only when ResolveServerInfo gives back an
        // empty endpoint.
        var llm = _settings.Settings.Llm;
        return service.ToLowerInvariant() switch
        {
            "vllm" => llm.VllmEndpoint,
            "ollama" => llm.OllamaEndpoint,
            _ => llm.Endpoint
        };
    }

    /// <summary>마지막 요청의 토큰 사용량.</summary>
    public TokenUsage? LastTokenUsage { get; private set; }

    /// <summary>
    /// The prompt file is read once here, so later edits to it take effect only for a new instance.
    /// </summary>
    public LlmService(SettingsService settings)
    {
        _settings = settings;
        // 인증서 오류는 현재 연결 설정이 자체 서명 인증서를 허용하고, 요청 호스트가 그 엔드포인트일 때만 무시한다.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (req, _, _, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None || AllowsInsecureTlsFor(req.RequestUri)
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
        LoadSystemPrompt();
    }

    private bool AllowsInsecureTlsFor(Uri? requestUri)
    {
        var (endpoint, _, allowInsecureTls) = ResolveServerInfo();
        return allowInsecureTls && requestUri != null
            && Uri.TryCreate(endpoint, UriKind.Absolute, out var ep)
            && string.Equals(ep.Host, requestUri.Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>활성 연결 설정의 스냅샷. API 키는 값 대신 있는지 여부만 담는다.</summary>
    public RuntimeConnectionSnapshot GetRuntimeConnectionSnapshot()
    {
        var service = ResolveService();
        var (endpoint, apiKey, allowInsecureTls) = ResolveServerInfo();
        // 송신 경로와 같은 폴백: 등록·전역 설정이 비면 서비스별 엔드포인트와 키
        if (string.IsNullOrEmpty(endpoint)) endpoint = ResolveEndpointForService(service);
        if (string.IsNullOrEmpty(apiKey)) apiKey = ResolveApiKeyForService(service);
        return new RuntimeConnectionSnapshot(service, ResolveModel(), endpoint, allowInsecureTls, !string.IsNullOrEmpty(apiKey));
    }

    /// <summary>
    /// Looks for the file beside the executable rather than in the working directory, reads it as
    /// UTF-8 and trims surrounding whitespace. A file holding only whitespace therefore yields an
    /// empty prompt, which the builders skip just like a missing file.
    /// </summary>
    private void LoadSystemPrompt()
    {
        var exeDir = AppContext.BaseDirectory;
        var path = Path.Combine(exeDir, "system_prompt.txt");
        if (File.Exists(path))
        {
            _systemPrompt = File.ReadAllText(path, Encoding.UTF8).Trim();
        }
    }

    /// <summary>현재 활성 시스템 프롬프트 (외부 UI 표시용)</summary>
    public string? SystemPrompt => _systemPrompt;

    private string ResolveModelName()
    {
        var llm = _settings.Settings.Llm;
        // Chooses by the settings service. For ollama or vllm the stored model name passes through
        // DecryptIfEnabled; for any other service it is returned as stored. An empty local name
        // skips decryption and comes back empty.
        bool isLocal = llm.Service is "ollama" or "vllm";
        if (isLocal && !string.IsNullOrEmpty(llm.Model))
            return CryptoService.DecryptIfEnabled(llm.Model, llm.EncryptionEnabled);
        return llm.Model;
    }

    /// <summary>
    /// 현재 서비스와 모델에 맞는 엔드포인트 + API 키를 결정합니다.
    /// RegisteredModels에서 일치 항목을 먼저 조회하고, 없으면 글로벌 설정으로 폴백합니다.
    /// </summary>
    private (string endpoint, string apiKey, bool allowInsecureTls) ResolveServerInfo()
    {
        var llm = _settings.Settings.Llm;
        // Service and model come from the same resolvers the senders use, so a route override also
        // decides which registry entry applies.
        var service = ResolveService();
        var modelName = ResolveModel();

        // RegisteredModels에서 현재 서비스+모델과 일치하는 항목 찾기
        var registered = FindRegisteredModel(llm, service, modelName);
        // A registry entry wins over the global settings, but its two fields fall back separately.
        // An entry with an endpoint and no key uses its own endpoint with the service's default
        // key, and vice versa. With no entry, vllm and ollama use their global endpoint and
        // decrypted key, while every other service gets two empty strings, which the senders
        // replace with the general Endpoint setting.
        if (registered != null)
        {
            var ep = !string.IsNullOrEmpty(registered.Endpoint)
                ? registered.Endpoint
                : GetDefaultEndpoint(llm, service);
            var key = !string.IsNullOrEmpty(registered.ApiKey)
                ? CryptoService.DecryptIfEnabled(registered.ApiKey, llm.EncryptionEnabled)
                : GetDefaultApiKey(llm, service);
            // 항목의 플래그가 꺼져 있어도 vLLM 전역 허용은 유지된다 (둘 중 하나만 켜져도 허용).
            var insecure = registered.AllowInsecureTls || (service.Equals("vllm", StringComparison.OrdinalIgnoreCase) && llm.VllmAllowInsecureTls);
            return (ep, key, insecure);
        }

        // 폴백: 글로벌 설정
        return service.ToLowerInvariant() switch
        {
            "vllm" => (llm.VllmEndpoint, CryptoService.DecryptIfEnabled(llm.VllmApiKey, llm.EncryptionEnabled), llm.VllmAllowInsecureTls),
            "ollama" => (llm.OllamaEndpoint, CryptoService.DecryptIfEnabled(llm.OllamaApiKey, llm.EncryptionEnabled), false),
            _ => ("", "", false) // gemini, claude는 별도 경로
        };
    }

    /// <summary>서비스별 기본 엔드포인트를 반환합니다.</summary>
    private static string GetDefaultEndpoint(LlmSettings llm, string service)
        => service.ToLowerInvariant() switch
        {
            "vllm" => llm.VllmEndpoint,
            "ollama" => llm.OllamaEndpoint,
            _ => ""
        };

    /// <summary>현재 서비스+모델에 맞는 등록 모델을 RegisteredModels에서 찾습니다.</summary>
    private static RegisteredModel? FindRegisteredModel(LlmSettings llm, string service, string modelName)
    {
        // The service name is compared ignoring case, while the model name must exactly equal,
        // case included, either the decrypted stored name or the alias. The first matching entry
        // wins, so later duplicates are never consulted. Each candidate's stored name is decrypted
        // during the search.
        return llm.RegisteredModels.FirstOrDefault(m =>
            m.Service.Equals(service, StringComparison.OrdinalIgnoreCase) &&
            (CryptoService.DecryptIfEnabled(m.EncryptedModelName, llm.EncryptionEnabled) == modelName ||
             m.Alias == modelName));
    }

    /// <summary>
    /// 현재 서비스·모델에 맞는 Bearer 토큰을 결정합니다.
    /// CP4D 인증 모델은 Cp4dTokenService로 자동 토큰 발급/갱신을 수행합니다.
    /// </summary>
    internal async Task<string?> ResolveAuthTokenAsync(CancellationToken ct = default)
    {
        var llm = _settings.Settings.Llm;
        var activeService = ResolveService();
        var modelName     = ResolveModel();

        // CP4D 자동 토큰 발급 시도
        var registered = FindRegisteredModel(llm, activeService, modelName);
        // Only an entry whose AuthType is cp4d, in any case, and which has a non-blank Cp4dUrl
        // takes the token path. An entry marked cp4d without a URL falls through to its plain key
        // below.
        if (registered != null &&
            registered.AuthType.Equals("cp4d", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(registered.Cp4dUrl))
        {
            // The stored password is decrypted just before use and passed with the URL and user
            // name to Cp4dTokenService. Whatever token comes back is returned as it is, and
            // ApplyAuthHeaderAsync skips the header if that token is empty.
            var password = CryptoService.DecryptIfEnabled(registered.Cp4dPassword, llm.EncryptionEnabled);
            var token = await Cp4dTokenService.GetTokenAsync(
                registered.Cp4dUrl, registered.Cp4dUsername, password, ct);
            return token;
        }

        // 기본 요청 방식 — 설정된 ApiKey 사용
        var (_, apiKey, _) = ResolveServerInfo();
        // An empty key becomes null, so ApplyAuthHeaderAsync sends no Authorization header at all
        // rather than an empty Bearer value.
        return string.IsNullOrEmpty(apiKey) ? null : apiKey;
    }

    /// <summary>
    /// HttpRequestMessage에 Authorization 헤더를 붙입니다.
    /// CP4D 서비스는 토큰 자동 갱신 후 Bearer 방식으로 전송합니다.
    /// </summary>
    private async Task ApplyAuthHeaderAsync(
        System.Net.Http.HttpRequestMessage req,
        System.Threading.CancellationToken ct)
    {
        // Called by the vLLM send and stream and by the tool path for both local services. The
        // plain Ollama requests, Gemini and Claude never add a header through this method.
        var token = await ResolveAuthTokenAsync(ct);
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>서비스별 기본 API 키를 반환합니다.</summary>
    private static string GetDefaultApiKey(LlmSettings llm, string? service = null)
    {
        // service가 지정되지 않은 경우 llm.Service 사용
        var sv = service ?? llm.Service;
        // With no service given, it falls back to the settings service. Cloud and unknown services
        // get an empty key here because their keys are read elsewhere.
        return sv.ToLowerInvariant() switch
        {
            "vllm" => CryptoService.DecryptIfEnabled(llm.VllmApiKey, llm.EncryptionEnabled),
            "ollama" => CryptoService.DecryptIfEnabled(llm.OllamaApiKey, llm.EncryptionEnabled),
            _ => ""
        };
    }

    /// <summary>
    /// LLM 응답을 전송합니다 (폴백 체인 지원).
    /// 기본 서비스 실패 시 FallbackModels 배열을 순서대로 시도합니다.
    /// </summary>
    public async Task<string> SendAsync(
        List<ChatMessage> messages,
        CancellationToken ct = default)
    {
        var llm = _settings.Settings.Llm;
        var activeService = ResolveService(); // PromptRouter 오버라이드 반영

        try
        {
            // If the first send fails and the fallback list is empty, the exception filter is
            // false and the original exception leaves unchanged. With a non-empty list, each entry
            // is tried in order and the first success is returned.
            return await SendWithServiceAsync(activeService, messages, ct);
        }
        catch (Exception ex) when (llm.FallbackModels.Count > 0)
        {
            // 폴백 모델 순차 시도
            foreach (var fallback in llm.FallbackModels)
            {
                // "service:model" 형식 파싱
                var parts = fallback.Split(':', 2);
                // An entry is split at its first colon only, so "vllm:a:b" gives service "vllm"
                // and model "a:b". An entry with no colon is taken as a bare service name with an
                // empty model.
                var fbService = parts[0].Trim();
                var fbModel = parts.Length > 1 ? parts[1].Trim() : "";

                // A failing fallback is swallowed and the loop moves on. Once every entry has
                // failed, the bare throw rethrows the original failure, not the last fallback's
                // error.
                // 모델·엔드포인트·키도 폴백 서비스 기준으로 해석되도록 일시 적용 (finally에서 해제)
                PushInferenceOverride(fbService, string.IsNullOrEmpty(fbModel) ? null : fbModel);
                try
                {
                    LogService.Warn($"모델 폴백: {activeService} → {fbService} ({ex.Message})");
                    // This is set before the attempt, so after the loop it names the last fallback
                    // tried, whether or not that try succeeded. A success by the primary service
                    // leaves the previous value untouched.
                    LastFallbackInfo = $"{activeService} → {fbService}";

                    // 폴백 서비스로 일시 전환
                    return await SendWithServiceAsync(fbService, messages, ct);
                }
                catch
                {
                    // 이 폴백도 실패 → 다음 폴백 시도
                    continue;
                }
                finally
                {
                    PopInferenceOverride();
                }
            }

            // 모든 폴백 실패 → 원래 에러 재발생
            throw;
        }
    }

    /// <summary>사내 모드(OperationModePolicy)에서는 외부 클라우드 LLM(Gemini, Claude) 호출을 막습니다.</summary>
    private void EnsureAllowedInOperationMode(string service)
    {
        var external = service.ToLowerInvariant() switch { "gemini" => "Gemini", "claude" => "Claude", _ => null };
        if (external != null && OperationModePolicy.IsInternal(_settings.Settings))
            throw new InvalidOperationException($"사내 모드에서는 외부 LLM 호출이 차단됩니다 ({external}). 사외 모드로 바꾸거나 사내 서버(Ollama/vLLM)를 사용하세요.");
    }

    /// <summary>마지막 폴백 정보 (UI 알림용).</summary>
    public string LastFallbackInfo { get; private set; }

    private Task<string> SendWithServiceAsync(
        string service,
        List<ChatMessage> messages,
        CancellationToken ct)
    {
        // Matching ignores case. Every name other than gemini, claude or vllm, including an empty
        // one, is sent the Ollama way.
        EnsureAllowedInOperationMode(service);
        return service.ToLowerInvariant() switch
        {
            "gemini" => SendGeminiAsync(messages, ct),
            "claude" => SendClaudeAsync(messages, ct),
            "vllm" => SendOpenAiCompatibleAsync(messages, ct),
            _ => SendOllamaAsync(messages, ct),
        };
    }

    public async IAsyncEnumerable<string> StreamAsync(
        List<ChatMessage> messages,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // PromptRouter 오버라이드를 반영해 서비스 키 결정
        var activeService = ResolveService();
        // Each chosen method is an async iterator, so none of its code runs until the first item
        // is requested. Errors such as a missing API key therefore surface from the await foreach
        // below, not from this switch. Streaming has no fallback chain and no retry.
        EnsureAllowedInOperationMode(activeService);
        IAsyncEnumerable<string> stream = activeService.ToLowerInvariant() switch
        {
            "gemini" => StreamGeminiAsync(messages, ct),
            "claude" => StreamClaudeAsync(messages, ct),
            "vllm" => StreamOpenAiCompatibleAsync(messages, ct),
            _ => StreamOllamaAsync(messages, ct),
        };

        await foreach (var chunk in stream.WithCancellation(ct))
            yield return chunk;
    }

    public async Task<(bool ok, string message)> TestConnectionAsync()
    {
        try
        {
            var llm = _settings.Settings.Llm;
            // The probe reads the settings service, the service's own endpoint as the requests do
            // (the general Endpoint only when that is empty) and the key the requests use: the
            // Gemini key for Gemini, the general ApiKey for Claude. Route overrides and registry
            // entries play no part here.
            switch (llm.Service.ToLowerInvariant())
            {
                case "ollama":
                    // Listing the installed models serves as a cheap reachability check. Any
                    // non-success status becomes a message through ClassifyHttpError, without
                    // reading the response body.
                    var resp = await _http.GetAsync((string.IsNullOrEmpty(llm.OllamaEndpoint) ? llm.Endpoint : llm.OllamaEndpoint).TrimEnd('/') + "/api/tags");
                    return resp.IsSuccessStatusCode
                        ? (true, "Ollama 연결 성공")
                        : (false, ClassifyHttpError(resp));

                case "vllm":
                    var vResp = await _http.GetAsync((string.IsNullOrEmpty(llm.VllmEndpoint) ? llm.Endpoint : llm.VllmEndpoint).TrimEnd('/') + "/v1/models");
                    return vResp.IsSuccessStatusCode
                        ? (true, "vLLM 연결 성공")
                        : (false, ClassifyHttpError(vResp));

                case "gemini":
                    var gKey = ResolveApiKeyForService("gemini");
                    // A missing key is reported before any network call is made.
                    if (string.IsNullOrEmpty(gKey)) return (false, "API 키가 설정되지 않았습니다");
                    var gResp = await _http.GetAsync(
                        $"https://generativelanguage.googleapis.com/v1beta/models?key={gKey}");
                    return gResp.IsSuccessStatusCode
                        ? (true, "Gemini API 연결 성공")
                        : (false, ClassifyHttpError(gResp));

                case "claude":
                    var cKey = llm.ApiKey;
                    if (string.IsNullOrEmpty(cKey)) return (false, "API 키가 설정되지 않았습니다");
                    using (var cReq = new HttpRequestMessage(HttpMethod.Get,
                               "https://api.anthropic.com/v1/models"))
                    {
                        // The Anthropic API takes the key in the x-api-key header together with a
                        // fixed anthropic-version header rather than as a Bearer token. Every
                        // Claude request in this class adds the same pair.
                        cReq.Headers.Add("x-api-key", cKey);
                        cReq.Headers.Add("anthropic-version", "2023-06-01");
                        var cResp = await _http.SendAsync(cReq);
                        return cResp.IsSuccessStatusCode
                            ? (true, "Claude API 연결 성공")
                            : (false, ClassifyHttpError(cResp));
                    }

                default:
                    return (false, "알 수 없는 서비스");
            }
        }
        catch (TaskCanceledException)
        {
            // No cancellation token is passed to these probes, so a TaskCanceledException here can
            // only come from the client's ten-minute timeout.
            return (false, "연결 시간 초과 — 서버가 응답하지 않습니다");
        }
        catch (HttpRequestException ex)
        {
            return (false, $"연결 실패 — {ex.Message}");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    // ─── Ollama ────────────────────────────────────

    private async Task<string> SendOllamaAsync(List<ChatMessage> messages, CancellationToken ct)
    {
        var llm = _settings.Settings.Llm;
        // 레지스트리에서 현재 모델에 맞는 엔드포인트 우선 사용
        var (endpoint, _, _) = ResolveServerInfo();
        // An empty resolved endpoint, as for a non-local active service, falls back to the general
        // Endpoint setting.
        var ep = string.IsNullOrEmpty(endpoint) ? llm.Endpoint : endpoint;
        var body = BuildOllamaBody(messages, stream: false);

        // This is one of the two paths through PostJsonWithRetryAsync, so a 429 or a timeout is
        // retried before the error surfaces.
        var resp = await PostJsonWithRetryAsync(ep.TrimEnd('/') + "/api/chat", body, ct);
        return SafeParseJson(resp, root =>
        {
            // Usage is recorded before the content is read. A reply that has counts but no
            // message.content still updates LastTokenUsage, then fails in SafeParseJson with the
            // missing-field message.
            TryParseOllamaUsage(root);
            return root.GetProperty("message").GetProperty("content").GetString() ?? "";
        }, "Ollama 응답");
    }

    private async IAsyncEnumerable<string> StreamOllamaAsync(
        List<ChatMessage> messages,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var llm = _settings.Settings.Llm;
        var (endpoint, _, _) = ResolveServerInfo();
        var ep = string.IsNullOrEmpty(endpoint) ? llm.Endpoint : endpoint;
        // Ollama streams newline-delimited JSON objects rather than server-sent events, so each
        // line is parsed whole, with no data: prefix to strip.
        var body = BuildOllamaBody(messages, stream: true);

        using var req = new HttpRequestMessage(HttpMethod.Post,
            ep.TrimEnd('/') + "/api/chat")
        { Content = JsonContent(body) };

        // The status is checked as soon as headers arrive, and a failure throws before any line is
        // read. The using declarations dispose the response, stream and reader when enumeration
        // ends or is abandoned.
        using var resp = await SendWithErrorClassificationAsync(req, ct);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        // The loop ends on caller cancellation, or when ReadLineWithTimeoutAsync returns null, which
        // means either thirty seconds of silence or the end of the data.
        while (!ct.IsCancellationRequested)
        {
            // chunk별 타임아웃 — 30초 무응답 시 스트림 중단
            var line = await ReadLineWithTimeoutAsync(reader, ct);
            if (line is null) break; // 타임아웃
            if (string.IsNullOrEmpty(line)) continue;

            // malformed JSON 한 줄이 전체 스트림을 중단하지 않도록 내부 try-catch
            string? chunk = null;
            try
            {
                using var doc = JsonDocument.Parse(line);
                // Ollama 스트리밍 마지막 청크에 prompt_eval_count / eval_count 포함
                if (doc.RootElement.TryGetProperty("prompt_eval_count", out _) ||
                    doc.RootElement.TryGetProperty("eval_count", out _))
                    TryParseOllamaUsage(doc.RootElement);
                // Lines without message.content yield nothing, and empty strings are filtered out
                // below.
                if (doc.RootElement.TryGetProperty("message", out var msg))
                {
                    if (msg.TryGetProperty("content", out var content))
                        chunk = content.GetString();
                }
            }
            catch (JsonException ex)
            {
                // A malformed line is logged and skipped instead of ending the stream.
                LogService.Warn($"Ollama 스트리밍 JSON 파싱 오류: {ex.Message}");
            }

            if (!string.IsNullOrEmpty(chunk))
                yield return chunk;
        }
    }

    /// <summary>
    /// Temperature goes inside options, where the native chat API takes it, and no output-token
    /// limit is sent. BuildMessageList runs without the vision flag, so images travel as bare
    /// base64 strings in an images array.
    /// </summary>
    private object BuildOllamaBody(List<ChatMessage> messages, bool stream)
    {
        var llm = _settings.Settings.Llm;
        var msgList = BuildMessageList(messages);
        return new
        {
            model = ResolveModel(),
            messages = msgList,
            stream,
            options = new { temperature = ResolveTemperature() }
        };
    }

    // ─── vLLM / OpenAI-compatible ──────────────────

    private async Task<string> SendOpenAiCompatibleAsync(List<ChatMessage> messages, CancellationToken ct)
    {
        var llm = _settings.Settings.Llm;
        var (endpoint, _, _) = ResolveServerInfo();
        var ep = string.IsNullOrEmpty(endpoint) ? llm.Endpoint : endpoint;
        var body = BuildOpenAiBody(messages, stream: false);
        // Trailing slashes are trimmed before the path is appended, so an endpoint ending in one
        // or more slashes gives the same URL as one without.
        var url = ep.TrimEnd('/') + "/v1/chat/completions";

        // POST 요청 구성 (Bearer 토큰을 ApplyAuthHeaderAsync로 자동 부여)
        var json = System.Text.Json.JsonSerializer.Serialize(body);
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        await ApplyAuthHeaderAsync(req, ct);
        // Unlike the Ollama and Gemini sends, this path does not retry. A failure status throws at
        // once with the classified message.
        using var resp = await SendWithErrorClassificationAsync(req, ct);
        var respBody = await resp.Content.ReadAsStringAsync(ct);

        return SafeParseJson(respBody, root =>
        {
            TryParseOpenAiUsage(root);
            var choices = root.GetProperty("choices");
            // An empty choices array yields a placeholder reply rather than an error.
            if (choices.GetArrayLength() == 0) return "(빈 응답)";
            return choices[0].GetProperty("message").GetProperty("content").GetString() ?? "";
        }, "vLLM 응답");
    }

    private async IAsyncEnumerable<string> StreamOpenAiCompatibleAsync(
        List<ChatMessage> messages,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var llm = _settings.Settings.Llm;
        var (endpoint, _, _) = ResolveServerInfo();
        var ep = string.IsNullOrEmpty(endpoint) ? llm.Endpoint : endpoint;
        var body = BuildOpenAiBody(messages, stream: true);
        var url = ep.TrimEnd('/') + "/v1/chat/completions";

        // POST 요청 구성 (Bearer 토큰을 ApplyAuthHeaderAsync로 자동 부여)
        var json = System.Text.Json.JsonSerializer.Serialize(body);
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        await ApplyAuthHeaderAsync(req, ct);
        using var resp = await SendWithErrorClassificationAsync(req, ct);

        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        while (!ct.IsCancellationRequested)
        {
            var line = await ReadLineWithTimeoutAsync(reader, ct);
            if (line is null) break;
            // Events are read line by line, and any line that does not begin with "data: " is
            // skipped, including blank separator lines.
            if (string.IsNullOrEmpty(line) || !line.StartsWith("data: ")) continue;

            var data = line["data: ".Length..];
            // The literal [DONE] marks the end of the stream and stops reading even if the
            // connection stays open.
            if (data == "[DONE]") break;

            string? chunk = null;
            try
            {
                using var doc = JsonDocument.Parse(data);
                // Usage is checked on every chunk before the choices, and a chunk with an empty
                // choices array yields no text.
                TryParseOpenAiUsage(doc.RootElement);
                var choices = doc.RootElement.GetProperty("choices");
                if (choices.GetArrayLength() > 0)
                {
                    // Streaming chunks carry text in delta.content rather than message.content. A
                    // delta without content, such as one that only names the role, yields nothing.
                    var delta = choices[0].GetProperty("delta");
                    if (delta.TryGetProperty("content", out var content))
                        chunk = content.GetString();
                }
            }
            catch (JsonException ex)
            {
                LogService.Warn($"vLLM 스트리밍 JSON 파싱 오류: {ex.Message}");
            }

            if (!string.IsNullOrEmpty(chunk))
                yield return chunk;
        }
    }

    /// <summary>
    /// The vision flag turns a message with images into a content array of text plus data-URI
    /// image_url entries. MaxContextTokens is sent as max_tokens.
    /// </summary>
    private object BuildOpenAiBody(List<ChatMessage> messages, bool stream)
    {
        var llm = _settings.Settings.Llm;
        var msgList = BuildMessageList(messages, openAiVision: true);
        var body = new
        {
            model = ResolveModel(),
            messages = msgList,
            stream,
            temperature = ResolveTemperature(),
            max_tokens = llm.MaxContextTokens
        };
        return ResolveReasoningEffort() is { } effort ? WithBodyField(body, "reasoning_effort", effort) : body;
    }

    /// <summary>요청 본문에 선택 항목 하나를 더한다 (값이 있을 때만 보내는 항목용).</summary>
    private static object WithBodyField(object body, string key, object value)
    {
        var node = System.Text.Json.JsonSerializer.SerializeToNode(body)!.AsObject();
        node[key] = System.Text.Json.JsonSerializer.SerializeToNode(value);
        return node;
    }

    // ─── Gemini ────────────────────────────────────

    private async Task<string> SendGeminiAsync(List<ChatMessage> messages, CancellationToken ct)
    {
        var llm = _settings.Settings.Llm;
        // The key check runs before any request is built, so a missing key throws
        // InvalidOperationException without any network traffic.
        var apiKey = ResolveApiKeyForService("gemini");
        if (string.IsNullOrEmpty(apiKey))
            throw new InvalidOperationException("Gemini API 키가 설정되지 않았습니다. 설정 > AX Agent에서 API 키를 입력하세요.");

        var model = ResolveModel(); // PromptRouter 오버라이드 반영
        var body = BuildGeminiBody(messages);
        // The model goes into the path and the key into the query string. ResolveModel is used, so
        // a route override picks the model.
        var url = $"https://generativelanguage.googleapis.com/v1beta/models/{model}:generateContent?key={apiKey}";

        var resp = await PostJsonWithRetryAsync(url, body, ct);
        return SafeParseJson(resp, root =>
        {
            TryParseGeminiUsage(root);
            // Only the first candidate's first part is returned. For parts [{text:"Hi"},{text:"
            // there"}] the result is "Hi". An empty candidates or parts array gives the
            // placeholder reply.
            var candidates = root.GetProperty("candidates");
            if (candidates.GetArrayLength() == 0) return "(빈 응답)";
            var content = candidates[0].GetProperty("content");
            var parts = content.GetProperty("parts");
            if (parts.GetArrayLength() == 0) return "(빈 응답)";
            return parts[0].GetProperty("text").GetString() ?? "";
        }, "Gemini 응답");
    }

    private async IAsyncEnumerable<string> StreamGeminiAsync(
        List<ChatMessage> messages,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var llm = _settings.Settings.Llm;
        var apiKey = ResolveApiKeyForService("gemini");
        if (string.IsNullOrEmpty(apiKey))
            throw new InvalidOperationException("Gemini API 키가 설정되지 않았습니다. 설정 > AX Agent에서 API 키를 입력하세요.");

        var model = ResolveModel(); // PromptRouter 오버라이드 반영
        var body = BuildGeminiBody(messages);
        // alt=sse makes the streaming call return server-sent events, so the same data: line
        // handling as the other streams applies.
        var url = $"https://generativelanguage.googleapis.com/v1beta/models/{model}:streamGenerateContent?alt=sse&key={apiKey}";

        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        { Content = JsonContent(body) };

        using var resp = await SendWithErrorClassificationAsync(req, ct);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        while (!ct.IsCancellationRequested)
        {
            var line = await ReadLineWithTimeoutAsync(reader, ct);
            if (line is null) break;
            if (string.IsNullOrEmpty(line) || !line.StartsWith("data: ")) continue;

            var data = line["data: ".Length..];

            string? chunk = null;
            try
            {
                using var doc = JsonDocument.Parse(data);
                TryParseGeminiUsage(doc.RootElement);
                var candidates = doc.RootElement.GetProperty("candidates");
                // A continue inside the try moves on to the next line, skipping the yield for a
                // chunk that has no candidates.
                if (candidates.GetArrayLength() == 0) continue;
                var sb = new StringBuilder();
                var content = candidates[0].GetProperty("content");
                var parts = content.GetProperty("parts");
                // All text parts of the first candidate are joined, so a chunk with parts "Hel"
                // and "lo" yields "Hello". Parts without text, and empty texts, add nothing.
                foreach (var part in parts.EnumerateArray())
                {
                    if (part.TryGetProperty("text", out var text))
                    {
                        var t = text.GetString();
                        if (!string.IsNullOrEmpty(t)) sb.Append(t);
                    }
                }
                if (sb.Length > 0) chunk = sb.ToString();
            }
            catch (JsonException ex)
            {
                LogService.Warn($"Gemini 스트리밍 JSON 파싱 오류: {ex.Message}");
            }

            // A chunk is set only when some text was gathered, so this null check is enough to
            // skip empty chunks.
            if (chunk is not null)
                yield return chunk;
        }
    }

    private object BuildGeminiBody(List<ChatMessage> messages)
    {
        var llm = _settings.Settings.Llm;
        var contents = new List<object>();
        object? systemInstruction = null;
        // As in the tool builders, the conversation's first system message comes before the
        // prompt file text; it is sent as a separate system_instruction, not as a turn.
        var systemPrompt = messages.FirstOrDefault(m => m.Role == "system")?.Content ?? _systemPrompt;
        if (!string.IsNullOrEmpty(systemPrompt))
        {
            systemInstruction = new { parts = new[] { new { text = systemPrompt } } };
        }

        foreach (var m in messages)
        {
            if (m.Role == "system") continue;
            // Gemini knows only the user and model roles, so assistant maps to model and every
            // other role, tool results included, is sent as user.
            var role = m.Role == "assistant" ? "model" : "user";
            var parts = new List<object>();
            parts.Add(new { text = m.Content });
            // Images follow the text part as inline_data entries carrying the MIME type and the
            // base64 payload.
            if (m.Images?.Count > 0)
            {
                foreach (var img in m.Images)
                    parts.Add(new { inline_data = new { mime_type = img.MimeType, data = img.Base64 } });
            }
            contents.Add(new { role, parts });
        }

        // System.Text.Json writes null properties by default, so leaving system_instruction out
        // entirely when there is no prompt needs a second anonymous shape without that field.
        if (systemInstruction is not null)
            return new
            {
                system_instruction = systemInstruction,
                contents,
                generationConfig = new { temperature = ResolveTemperature(), maxOutputTokens = llm.MaxContextTokens }
            };

        return new
        {
            contents,
            generationConfig = new { temperature = ResolveTemperature(), maxOutputTokens = llm.MaxContextTokens }
        };
    }

    // ─── Claude ────────────────────────────────────

    private async Task<string> SendClaudeAsync(List<ChatMessage> messages, CancellationToken ct)
    {
        var llm = _settings.Settings.Llm;
        // Both Claude paths use the general ApiKey setting as stored, with no decryption, and
        // never consult the registry or ResolveApiKeyForService.
        var apiKey = llm.ApiKey;
        if (string.IsNullOrEmpty(apiKey))
            throw new InvalidOperationException("Claude API 키가 설정되지 않았습니다. 설정 > AX Agent에서 API 키를 입력하세요.");

        var body = BuildClaudeBody(messages, stream: false);
        var json = System.Text.Json.JsonSerializer.Serialize(body);

        using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        req.Headers.Add("x-api-key", apiKey);
        req.Headers.Add("anthropic-version", "2023-06-01");

        // There is no retry. The body is buffered in full, and on a failure status the error body
        // is read so ClassifyHttpError can append the API's own message.
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var errBody = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(ClassifyHttpError(resp, errBody));
        }

        var respJson = await resp.Content.ReadAsStringAsync(ct);
        return SafeParseJson(respJson, root =>
        {
            TryParseClaudeUsage(root);
            var content = root.GetProperty("content");
            // Only the first content block is read, and it must have a text property. If it lacks
            // one, GetProperty throws and SafeParseJson reports the missing field.
            if (content.GetArrayLength() == 0) return "(빈 응답)";
            return content[0].GetProperty("text").GetString() ?? "";
        }, "Claude 응답");
    }

    private async IAsyncEnumerable<string> StreamClaudeAsync(
        List<ChatMessage> messages,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var llm = _settings.Settings.Llm;
        var apiKey = llm.ApiKey;
        if (string.IsNullOrEmpty(apiKey))
            throw new InvalidOperationException("Claude API 키가 설정되지 않았습니다. 설정 > AX Agent에서 API 키를 입력하세요.");

        var body = BuildClaudeBody(messages, stream: true);
        var json = System.Text.Json.JsonSerializer.Serialize(body);

        using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        req.Headers.Add("x-api-key", apiKey);
        req.Headers.Add("anthropic-version", "2023-06-01");

        // ResponseHeadersRead lets reading begin as soon as headers arrive rather than after the
        // whole body has been buffered.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var errBody = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(ClassifyHttpError(resp, errBody));
        }

        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        while (!ct.IsCancellationRequested)
        {
            var line = await ReadLineWithTimeoutAsync(reader, ct);
            if (line is null) break;
            if (string.IsNullOrEmpty(line) || !line.StartsWith("data: ")) continue;

            var data = line["data: ".Length..];

            string? chunk = null;
            try
            {
                using var doc = JsonDocument.Parse(data);
                // Each event names its kind in type, and text arrives only in content_block_delta
                // events; other kinds yield nothing. Usage found in message_start replaces
                // LastTokenUsage whenever it holds a positive count; message_delta updates only the
                // output count and keeps the input count from message_start.
                var type = doc.RootElement.GetProperty("type").GetString();
                if (type == "content_block_delta")
                {
                    var delta = doc.RootElement.GetProperty("delta");
                    if (delta.TryGetProperty("text", out var text))
                        chunk = text.GetString();
                }
                else if (type is "message_start" or "message_delta")
                {
                    // Claude 사용량 정보는 message_start → usage, message_delta → usage.output_tokens
                    if (doc.RootElement.TryGetProperty("message", out var msgEl) &&
                        msgEl.TryGetProperty("usage", out var usageEl))
                        TryParseClaudeUsageFromElement(usageEl);
                    else if (doc.RootElement.TryGetProperty("usage", out var deltaUsage) &&
                             deltaUsage.TryGetProperty("output_tokens", out var deltaOut))
                        LastTokenUsage = new TokenUsage(LastTokenUsage?.PromptTokens ?? 0, deltaOut.GetInt32());
                }
            }
            catch (JsonException ex)
            {
                LogService.Warn($"Claude 스트리밍 JSON 파싱 오류: {ex.Message}");
            }

            if (!string.IsNullOrEmpty(chunk))
                yield return chunk;
        }
    }

    private object BuildClaudeBody(List<ChatMessage> messages, bool stream)
    {
        var llm = _settings.Settings.Llm;
        var msgList = new List<object>();

        foreach (var m in messages)
        {
            if (m.Role == "system") continue;
            // With images, the content becomes a block list with every image first and the text
            // last. Without images, it stays a plain string.
            if (m.Images?.Count > 0)
            {
                var blocks = new List<object>();
                foreach (var img in m.Images)
                    blocks.Add(new { type = "image", source = new { type = "base64", media_type = img.MimeType, data = img.Base64 } });
                blocks.Add(new { type = "text", text = m.Content });
                msgList.Add(new { role = m.Role, content = blocks });
            }
            else
            {
                // Roles are passed through unchanged, so the history must already use the user and
                // assistant roles that the messages endpoint accepts.
                msgList.Add(new { role = m.Role, content = m.Content });
            }
        }

        var model = ResolveModel(); // PromptRouter 오버라이드 반영

        // The system prompt (the conversation's first system message, else the prompt file) goes
        // in the top-level system field, not in the message list. The field is left out when the
        // prompt is empty, because a null property would otherwise be written.
        var systemPrompt = messages.FirstOrDefault(m => m.Role == "system")?.Content ?? _systemPrompt;
        if (!string.IsNullOrEmpty(systemPrompt))
            return new
            {
                model,
                max_tokens = llm.MaxContextTokens,
                temperature = ResolveTemperature(),
                system = systemPrompt,
                messages = msgList,
                stream
            };

        return new
        {
            model,
            max_tokens = llm.MaxContextTokens,
            temperature = ResolveTemperature(),
            messages = msgList,
            stream
        };
    }

    // ─── 공통 유틸 ─────────────────────────────────

    private List<object> BuildMessageList(List<ChatMessage> messages, bool openAiVision = false)
    {
        // Shared by the Ollama and OpenAI-compatible builders. The conversation's first system
        // message, else the prompt file text, comes first, and the conversation's system messages
        // are not repeated below, so at most one system entry is sent.
        var list = new List<object>();
        // 시스템 프롬프트를 메시지 리스트 최상단에 system role로 추가
        var systemPrompt = messages.FirstOrDefault(m => m.Role == "system")?.Content ?? _systemPrompt;
        if (!string.IsNullOrEmpty(systemPrompt))
            list.Add(new { role = "system", content = systemPrompt });

        foreach (var m in messages)
        {
            if (m.Role == "system") continue;

            if (m.Images?.Count > 0)
            {
                if (openAiVision)
                {
                    // OpenAI Vision 형식: content 배열에 text + image_url 항목
                    var contentParts = new List<object>();
                    contentParts.Add(new { type = "text", text = m.Content });
                    // The text entry comes first, then one image_url per image holding a data URI,
                    // built as "data:" plus the MIME type, ";base64," and the payload.
                    foreach (var img in m.Images)
                        contentParts.Add(new
                        {
                            type = "image_url",
                            image_url = new { url = $"data:{img.MimeType};base64,{img.Base64}" }
                        });
                    list.Add(new { role = m.Role, content = contentParts });
                }
                else
                {
                    // Ollama 형식: images 배열에 base64 전달
                    list.Add(new { role = m.Role, content = m.Content, images = m.Images.Select(i => i.Base64).ToArray() });
                }
            }
            else
            {
                list.Add(new { role = m.Role, content = m.Content });
            }
        }
        return list;
    }

    /// <summary>
    /// JSON POST 요청 (재시도 포함).
    /// 429 응답 또는 요청 시간 초과 시 최대 MaxRetries회까지 대기 후 재시도합니다.
    /// </summary>
    private async Task<string> PostJsonWithRetryAsync(string url, object body, CancellationToken ct)
    {
        // The body is serialized once, but a fresh StringContent is built on each attempt, because
        // each one is disposed at the end of its using block.
        var json = System.Text.Json.JsonSerializer.Serialize(body);
        Exception? lastEx = null;

        for (int attempt = 0; attempt <= MaxRetries; attempt++)
        {
            try
            {
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await _http.PostAsync(url, content, ct);

                if (resp.IsSuccessStatusCode)
                    return await resp.Content.ReadAsStringAsync(ct);

                // 요청 한도 초과 → 잠시 대기 후 재시도
                if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests && attempt < MaxRetries)
                {
                    // The wait grows linearly: one second after the first 429, two seconds after
                    // the second. A 429 on the third attempt is not retried and is thrown with the
                    // classified message.
                    await Task.Delay(1000 * (attempt + 1), ct);
                    continue;
                }

                var errBody = await resp.Content.ReadAsStringAsync(ct);
                throw new HttpRequestException(ClassifyHttpError(resp, errBody));
            }
            catch (HttpRequestException)
            {
                // Failure statuses thrown above and network errors leave at once without retry.
                // Only a 429 or a client timeout earns another attempt.
                throw;
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested && attempt < MaxRetries)
            {
                // 호출 취소가 아닌 시간 초과 → 재시도
                lastEx = new TimeoutException("요청 시간 초과");
                // The filter tells a client timeout from a caller cancel. If the caller's token is
                // cancelled, or this was the last attempt, the TaskCanceledException is not caught
                // and propagates as it is. The delay itself honours the caller's token.
                await Task.Delay(1000 * (attempt + 1), ct);
            }
        }

        throw lastEx ?? new HttpRequestException("요청 실패");
    }

    /// <summary>
    /// 요청을 전송하고(헤더까지만 읽음) 실패 상태 코드이면 분류된 메시지로 예외를 발생시킵니다.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithErrorClassificationAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // The returned response is still open and belongs to the caller, who disposes it after
        // reading the stream. On a failure status the body is read in full so its error message
        // can be classified, and the response is disposed here before throwing.
        var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var errBody = await resp.Content.ReadAsStringAsync(ct);
            var errorMsg = ClassifyHttpError(resp, errBody);
            resp.Dispose();
            throw new HttpRequestException(errorMsg);
        }
        return resp;
    }

    /// <summary>
    /// chunk 단위 타임아웃 처리.
    /// linked CancellationTokenSource + CancelAfter로 ChunkTimeout 동안 응답이 없으면 null을 반환합니다.
    /// </summary>
    private static async Task<string?> ReadLineWithTimeoutAsync(StreamReader reader, CancellationToken ct)
    {
        // A new linked source is made for each line, so the thirty seconds restart every line. A
        // slow but steady stream never times out; only a gap of thirty seconds between lines ends
        // it.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ChunkTimeout);
        try
        {
            // ReadLineAsync also returns null at the end of the data, so callers stop in the same
            // way after a timeout and after a normal end.
            return await reader.ReadLineAsync(cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // chunk 타임아웃 — 전체 호출 취소가 아닌 chunk 지연 → null 반환으로 스트림 종료
            LogService.Warn($"스트리밍 청크 타임아웃 ({ChunkTimeout.TotalSeconds}초 무응답)");
            // When the caller's own token is cancelled, the filter is false and the cancellation
            // propagates instead of this null being returned.
            return null;
        }
    }

    // ─── 강화된 JSON 응답 파싱 ──────────────────────────────────────────────

    /// <summary>
    /// 안전한 JSON 파싱 — 필드 누락 시 명확한 오류 메시지 제공.
    /// </summary>
    private static string SafeParseJson(string json, Func<JsonElement, string> extractor, string context)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // API 에러 응답 체크
            if (root.TryGetProperty("error", out var error))
            {
                // A body with an error property is treated as a failure even under a success
                // status. For example, {"error":{"message":"x"}} becomes "[Gemini 응답] API 에러: x".
                // An error without a message uses the error element's raw JSON text.
                var errorMsg = error.TryGetProperty("message", out var msg)
                    ? msg.GetString()
                    : error.ToString();
                // This HttpRequestException is not caught by the handlers below, which take only
                // JsonException and KeyNotFoundException.
                throw new HttpRequestException($"[{context}] API 에러: {errorMsg}");
            }

            // GetProperty inside an extractor throws KeyNotFoundException for a missing field, and
            // the second handler turns that into a readable message.
            return extractor(root);
        }
        catch (JsonException ex)
        {
            // The preview keeps the first 200 characters and adds an ellipsis, so a
            // 1,000-character body shows 200 characters plus "…". Shorter bodies appear whole.
            var preview = json.Length > 200 ? json[..200] + "…" : json;
            throw new InvalidOperationException(
                $"[{context}] 응답 형식 오류 — 예상하지 못한 JSON 형식입니다.\n파싱 오류: {ex.Message}\n응답 미리보기: {preview}");
        }
        catch (KeyNotFoundException)
        {
            var preview = json.Length > 200 ? json[..200] + "…" : json;
            throw new InvalidOperationException(
                $"[{context}] 응답에 필요한 필드가 없습니다.\n응답 미리보기: {preview}");
        }
    }

    /// <summary>
    /// HTTP 상태 코드 + 응답 본문을 분석하여 사용자 친화적 메시지를 생성합니다.
    /// </summary>
    private static string ClassifyHttpError(HttpResponseMessage resp, string? body = null)
    {
        var code = (int)resp.StatusCode;
        var detail = "";

        // 응답 본문에서 에러 상세 추출 시도
        if (!string.IsNullOrEmpty(body))
        {
            // Both {"error":{"message":"m"}} and {"error":"m"} yield the detail m. A body that is
            // not JSON, or has no error field, leaves the detail empty, and any parse failure is
            // swallowed.
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    if (err.ValueKind == JsonValueKind.Object &&
                        err.TryGetProperty("message", out var msg))
                        detail = msg.GetString() ?? "";
                    else if (err.ValueKind == JsonValueKind.String)
                        detail = err.GetString() ?? "";
                }
            }
            catch (Exception) { }
        }

        // Codes not listed get a generic label that carries the number, so a 418 reads "HTTP 418
        // 오류".
        var classification = code switch
        {
            400 => "잘못된 요청 — 모델 이름이나 요청 형식을 확인하세요",
            401 => "인증 실패 — API 키가 유효하지 않습니다",
            403 => "접근 거부 — API 키 권한을 확인하세요",
            404 => "모델을 찾을 수 없습니다 — 모델 이름을 확인하세요",
            429 => "요청 한도 초과 — 잠시 후 다시 시도하세요",
            500 => "서버 내부 오류 — LLM 서버 상태를 확인하세요",
            502 or 503 => "서버 일시 장애 — 잠시 후 다시 시도하세요",
            _ => $"HTTP {code} 오류",
        };

        // For a 404 whose body names the problem, the result is the 404 label, a newline, "상세: "
        // and that message. Without a detail, only the label is returned.
        return string.IsNullOrEmpty(detail) ? classification : $"{classification}\n상세: {detail}";
    }

    /// <summary>
    /// Serializes with default options, so anonymous-type property names are written exactly as
    /// declared, including snake_case names such as inline_data and max_tokens.
    /// </summary>
    private static StringContent JsonContent(object body)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(body);
        return new StringContent(json, Encoding.UTF8, "application/json");
    }

    // ─── 토큰 사용량 파싱 ────────────────────────────────────────────────────

    /// <summary>Ollama 응답에서 토큰 사용량 추출 (prompt_eval_count / eval_count).</summary>
    private void TryParseOllamaUsage(JsonElement root)
    {
        try
        {
            // A missing count is taken as zero, and LastTokenUsage is replaced only when at least
            // one count is positive, so a reply without counts leaves the earlier value in place.
            // A count that is not an integer throws inside the try and is ignored.
            var input = root.TryGetProperty("prompt_eval_count", out var pe) ? pe.GetInt32() : 0;
            var output = root.TryGetProperty("eval_count", out var ec) ? ec.GetInt32() : 0;
            if (input > 0 || output > 0)
                LastTokenUsage = new TokenUsage(input, output);
        }
        catch (Exception) { }
    }

    /// <summary>OpenAI/vLLM 응답에서 토큰 사용량 추출 (usage.prompt_tokens / usage.completion_tokens).</summary>
    private void TryParseOpenAiUsage(JsonElement root)
    {
        try
        {
            // A missing usage object returns early. For usage {prompt_tokens: 12,
            // completion_tokens: 30} the result is TokenUsage(12, 30).
            if (!root.TryGetProperty("usage", out var usage)) return;
            var input = usage.TryGetProperty("prompt_tokens", out var pt) ? pt.GetInt32() : 0;
            var output = usage.TryGetProperty("completion_tokens", out var ct) ? ct.GetInt32() : 0;
            if (input > 0 || output > 0)
                LastTokenUsage = new TokenUsage(input, output);
        }
        catch (Exception) { }
    }

    /// <summary>Gemini 응답에서 토큰 사용량 추출 (usageMetadata.promptTokenCount / candidatesTokenCount).</summary>
    private void TryParseGeminiUsage(JsonElement root)
    {
        try
        {
            if (!root.TryGetProperty("usageMetadata", out var meta)) return;
            var input = meta.TryGetProperty("promptTokenCount", out var pt) ? pt.GetInt32() : 0;
            var output = meta.TryGetProperty("candidatesTokenCount", out var ct) ? ct.GetInt32() : 0;
            if (input > 0 || output > 0)
                LastTokenUsage = new TokenUsage(input, output);
        }
        catch (Exception) { }
    }

    /// <summary>Claude 응답에서 토큰 사용량 추출 (usage.input_tokens / usage.output_tokens).</summary>
    private void TryParseClaudeUsage(JsonElement root)
    {
        try
        {
            if (!root.TryGetProperty("usage", out var usage)) return;
            TryParseClaudeUsageFromElement(usage);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Takes the usage object itself, so the stream reader can pass usage found either at the top
    /// level or inside message. A usage holding only output_tokens gives an input count of zero.
    /// </summary>
    private void TryParseClaudeUsageFromElement(JsonElement usage)
    {
        try
        {
            var input = usage.TryGetProperty("input_tokens", out var it) ? it.GetInt32() : 0;
            var output = usage.TryGetProperty("output_tokens", out var ot) ? ot.GetInt32() : 0;
            if (input > 0 || output > 0)
                LastTokenUsage = new TokenUsage(input, output);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Disposes the shared client, after which any further request on this instance throws.
    /// </summary>
    public void Dispose() => _http.Dispose();

    // ─── ILlmService ───────────────────────────────────────────────

    (string provider, string model) ILlmService.GetCurrentModelInfo() => GetCurrentModelInfo();

    string ILlmService.SystemPrompt => _systemPrompt ?? "";

    /// <summary>실행 프로필을 고르는 설정이 없으므로 기본(balanced) 정책.</summary>
    public ModelExecutionProfileCatalog.ExecutionPolicy GetActiveExecutionPolicy()
        => ModelExecutionProfileCatalog.Get("");

    /// <summary>
    /// 응답 블록을 에이전트 공용 ContentBlock으로 옮긴다. prefetch 콜백이 있으면 도구 호출마다
    /// 실행을 미리 시작해 PrefetchedExecutionTask에 담는다 (콜백이 대상이 아닌 도구에 null을 줄 수 있다).
    /// </summary>
    async Task<List<SharedContentBlock>> ILlmService.SendWithToolsAsync(
        List<ChatMessage> messages,
        IReadOnlyCollection<IAgentTool> tools,
        CancellationToken ct,
        bool forceToolCall,
        Func<SharedContentBlock, Task<ToolPrefetchResult>>? prefetchToolCallAsync)
    {
        var result = new List<SharedContentBlock>();
        foreach (var b in await SendWithToolsAsync(messages, tools, ct, forceToolCall))
        {
            var block = new SharedContentBlock { Type = b.Type, Text = b.Text, ToolName = b.ToolName, ToolId = b.ToolId, ToolInput = b.ToolInput };
            if (block.Type == "tool_use" && prefetchToolCallAsync != null)
                block.PrefetchedExecutionTask = prefetchToolCallAsync(block);
            result.Add(block);
        }
        return result;
    }

    /// <summary>
    /// 도구 호출 응답을 이벤트로 내보낸다. 도구 경로는 한 번에 응답을 받으므로 텍스트, 도구 호출,
    /// 완료 순으로 이어진다.
    /// </summary>
    async IAsyncEnumerable<ToolStreamEvent> ILlmService.StreamWithToolsAsync(
        List<ChatMessage> messages,
        IReadOnlyCollection<IAgentTool> tools,
        bool forceToolCall,
        Func<SharedContentBlock, Task<ToolPrefetchResult>>? prefetchToolCallAsync,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var blocks = await ((ILlmService)this).SendWithToolsAsync(messages, tools, ct, forceToolCall, prefetchToolCallAsync);
        foreach (var block in blocks)
            yield return block.Type == "tool_use"
                ? new ToolStreamEvent(ToolStreamEventKind.ToolCallReady, "", block)
                : new ToolStreamEvent(ToolStreamEventKind.TextDelta, block.Text);
        yield return new ToolStreamEvent(ToolStreamEventKind.Completed);
    }

    // ─── Function Calling ──────────────────────────────────────────

    /// <summary>응답 블록. Text 또는 ToolUse.</summary>
    public class ContentBlock
    {
        public string Type { get; init; } = "text"; // "text" | "tool_use"
        public string Text { get; init; } = "";     // Type == "text"
        public string ToolName { get; init; } = ""; // Type == "tool_use"
        public string ToolId { get; init; } = "";   // Type == "tool_use"
        /// <summary>
        /// ToolInput stays null when the backend sent no arguments or they could not be parsed.
        /// Every non-null value is a clone, detached from the response document it came from.
        /// </summary>
        public JsonElement? ToolInput { get; init; }  // parsed input object
    }

    /// <summary>
    /// Tool이 포함된 LLM 호출. tool_use 블록이 있으면 ContentBlock으로 반환.
    /// 에이전트 루프에서 사용.
    /// </summary>
    public async Task<List<ContentBlock>> SendWithToolsAsync(
        List<ChatMessage> messages,
        IReadOnlyCollection<IAgentTool> tools,
        CancellationToken ct = default,
        bool forceToolCall = false)
    {
        var activeService = ResolveService(); // PromptRouter 오버라이드 반영
        // Unlike the plain send, unknown service names are rejected here instead of being sent the
        // Ollama way, and there is no fallback chain or retry. One OpenAI-shaped path serves both
        // local servers and picks the URL itself.
        EnsureAllowedInOperationMode(activeService);
        return activeService.ToLowerInvariant() switch
        {
            "claude" => await SendClaudeWithToolsAsync(messages, tools, ct, forceToolCall),
            "gemini" => await SendGeminiWithToolsAsync(messages, tools, ct, forceToolCall),
            "ollama" or "vllm" => await SendOpenAiWithToolsAsync(messages, tools, ct, forceToolCall),
            _ => throw new NotSupportedException($"서비스 '{activeService}'는 아직 Function Calling을 지원하지 않습니다.")
        };
    }

    /// <summary>완료된 도구 결과를 대화에 추가해 다음 LLM 호출에서 사용.</summary>
    public static ChatMessage CreateToolResultMessage(string toolId, string toolName, string result)
    {
        // tool_result는 특별 메시지 타입으로 표시 (LLM API 변환에서 처리)
        var content = System.Text.Json.JsonSerializer.Serialize(new
        {
            type = "tool_result",
            tool_use_id = toolId,
            tool_name = toolName,
            content = result
        });
        // The serializer writes properties in declared order with no whitespace, so the content
        // always starts with {"type":"tool_result", the exact prefix each tool builder tests for.
        // Reordering these properties or changing the serializer options would stop the builders
        // from recognising it. The tool name is stored because the Gemini builder sends results by
        // name rather than by id.
        return new ChatMessage { Role = "user", Content = content, Timestamp = DateTime.Now };
    }

    // ── Claude Tool Use ──────────────────────────────────────────────────────

    private async Task<List<ContentBlock>> SendClaudeWithToolsAsync(
        List<ChatMessage> messages,
        IReadOnlyCollection<IAgentTool> tools,
        CancellationToken ct,
        bool forceToolCall = false)
    {
        var llm = _settings.Settings.Llm;
        var apiKey = llm.ApiKey;
        if (string.IsNullOrEmpty(apiKey))
            throw new InvalidOperationException("Claude API 키가 설정되지 않았습니다.");

        var body = BuildClaudeToolBody(messages, tools);
        if (forceToolCall) body = WithBodyField(body, "tool_choice", new { type = "any" });
        var json = System.Text.Json.JsonSerializer.Serialize(body);

        using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        req.Headers.Add("x-api-key", apiKey);
        req.Headers.Add("anthropic-version", "2023-06-01");

        // The call is neither streamed nor retried, and an error status becomes a classified
        // HttpRequestException.
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var errBody = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(ClassifyHttpError(resp, errBody));
        }

        var respJson = await resp.Content.ReadAsStringAsync(ct);
        // The document lives only until the method returns, so every JsonElement kept in a block
        // is cloned before then.
        using var doc = JsonDocument.Parse(respJson);
        var root = doc.RootElement;

        // 토큰 사용량
        if (root.TryGetProperty("usage", out var usage))
            TryParseClaudeUsageFromElement(usage);

        // content 블록 파싱
        var blocks = new List<ContentBlock>();
        if (root.TryGetProperty("content", out var content))
        {
            foreach (var block in content.EnumerateArray())
            {
                // Blocks of other types are skipped, so the list holds only text and tool_use
                // entries in the order the API sent them. A reply with no content property yields
                // an empty list.
                var blockType = block.TryGetProperty("type", out var t) ? t.GetString() : "";

                if (blockType == "text")
                {
                    blocks.Add(new ContentBlock
                    {
                        Type = "text",
                        Text = block.TryGetProperty("text", out var txt) ? txt.GetString() ?? "" : ""
                    });
                }
                else if (blockType == "tool_use")
                {
                    blocks.Add(new ContentBlock
                    {
                        Type = "tool_use",
                        ToolName = block.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                        ToolId = block.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                        ToolInput = block.TryGetProperty("input", out var inp) ? inp.Clone() : null
                    });
                }
            }
        }

        return blocks;
    }

    private object BuildClaudeToolBody(List<ChatMessage> messages, IReadOnlyCollection<IAgentTool> tools)
    {
        var llm = _settings.Settings.Llm;
        var msgList = new List<object>();

        foreach (var m in messages)
        {
            if (m.Role == "system") continue;

            // tool_result JSON 메시지는 Claude 형식으로 변환
            if (m.Role == "user" && m.Content.StartsWith("{\"type\":\"tool_result\""))
            {
                // Content that starts with the tool_result prefix but fails to parse falls through
                // the empty catch and is sent as ordinary user text.
                try
                {
                    using var doc = JsonDocument.Parse(m.Content);
                    var root = doc.RootElement;
                    msgList.Add(new
                    {
                        role = "user",
                        content = new object[]
                        {
                            new
                            {
                                // Only the id and the result text are carried over. Claude ties
                                // the result to the earlier tool_use block by tool_use_id, so this
                                // id must match the one returned in that block.
                                type = "tool_result",
                                tool_use_id = root.TryGetProperty("tool_use_id", out var tid) ? tid.GetString() : "",
                                content = root.TryGetProperty("content", out var tc) ? tc.GetString() : ""
                            }
                        }
                    });
                    continue;
                }
                catch (Exception) { }
            }

            // assistant 메시지 내 tool_use JSON (_tool_use_blocks) → Claude content 배열로 변환
            if (m.Role == "assistant" && m.Content.StartsWith("{\"_tool_use_blocks\""))
            {
                try
                {
                    // Assistant turns that held tool calls are rebuilt as content arrays, keeping
                    // text and tool_use blocks in their original order so each later tool_result
                    // has a matching tool_use before it. A tool_use without input gets an empty
                    // object.
                    using var doc = JsonDocument.Parse(m.Content);
                    if (doc.RootElement.TryGetProperty("_tool_use_blocks", out var blocks))
                    {
                        var contentArr = new List<object>();
                        foreach (var b in blocks.EnumerateArray())
                        {
                            var bType = b.TryGetProperty("type", out var bt) ? bt.GetString() : "";
                            if (bType == "text")
                                contentArr.Add(new { type = "text", text = b.TryGetProperty("text", out var btxt) ? btxt.GetString() ?? "" : "" });
                            else if (bType == "tool_use")
                                contentArr.Add(new
                                {
                                    type = "tool_use",
                                    id = b.TryGetProperty("id", out var bid) ? bid.GetString() ?? "" : "",
                                    name = b.TryGetProperty("name", out var bn) ? bn.GetString() ?? "" : "",
                                    input = b.TryGetProperty("input", out var bi) ? bi.Clone() : (object)new { }
                                });
                        }
                        msgList.Add(new { role = "assistant", content = contentArr });
                        continue;
                    }
                }
                catch (Exception) { }
            }

            // Images are attached only to user messages. An assistant message with images is sent
            // as plain text.
            if (m.Images?.Count > 0 && m.Role == "user")
            {
                var blocks = new List<object>();
                foreach (var img in m.Images)
                    blocks.Add(new { type = "image", source = new { type = "base64", media_type = img.MimeType, data = img.Base64 } });
                blocks.Add(new { type = "text", text = m.Content });
                msgList.Add(new { role = m.Role, content = blocks });
            }
            else
            {
                msgList.Add(new { role = m.Role, content = m.Content });
            }
        }

        // tool 정의 배열
        var toolDefs = tools.Select(t => new
        {
            name = t.Name,
            description = t.Description,
            input_schema = new
            {
                type = "object",
                properties = t.Parameters.Properties.ToDictionary(
                    kv => kv.Key,
                    kv => (object)BuildPropertySchema(kv.Value)),
                required = t.Parameters.Required
            }
        }).ToArray<object>();

        // The first system message in the conversation takes priority over the prompt file here.
        // The tool definitions were built as input_schema objects through BuildPropertySchema with
        // lowercase types.
        var systemPrompt = messages.FirstOrDefault(m => m.Role == "system")?.Content ?? _systemPrompt;
        var model = ResolveModel(); // PromptRouter 오버라이드 반영
        // max_tokens is never below 4096: a MaxContextTokens of 2048 sends 4096, while 8192 sends
        // 8192.
        if (!string.IsNullOrEmpty(systemPrompt))
            return new
            {
                model,
                max_tokens = Math.Max(llm.MaxContextTokens, 4096),
                temperature = ResolveTemperature(),
                system = systemPrompt,
                messages = msgList,
                tools = toolDefs,
                stream = false
            };

        return new
        {
            model,
            max_tokens = Math.Max(llm.MaxContextTokens, 4096),
            temperature = ResolveTemperature(),
            messages = msgList,
            tools = toolDefs,
            stream = false
        };
    }

    // ── Gemini Tool Use ───────────────────────────────────────────────────────

    private async Task<List<ContentBlock>> SendGeminiWithToolsAsync(
        List<ChatMessage> messages,
        IReadOnlyCollection<IAgentTool> tools,
        CancellationToken ct,
        bool forceToolCall = false)
    {
        var llm = _settings.Settings.Llm;
        var apiKey = ResolveApiKeyForService("gemini");
        if (string.IsNullOrEmpty(apiKey))
            throw new InvalidOperationException("Gemini API 키가 설정되지 않았습니다.");

        var model = ResolveModel(); // PromptRouter 오버라이드 반영
        var body = BuildGeminiToolBody(messages, tools);
        if (forceToolCall) body = WithBodyField(body, "toolConfig", new { functionCallingConfig = new { mode = "ANY" } });
        var json = System.Text.Json.JsonSerializer.Serialize(body);
        var url = $"https://generativelanguage.googleapis.com/v1beta/models/{model}:generateContent?key={apiKey}";

        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        // This request bypasses the retry helper and ClassifyHttpError. A failure status throws
        // with the raw status and the error body.
        using var resp = await _http.PostAsync(url, content, ct);

        if (!resp.IsSuccessStatusCode)
        {
            var errBody = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Gemini API 오류 ({resp.StatusCode}): {errBody}");
        }

        var respJson = await resp.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(respJson);
        var root = doc.RootElement;

        TryParseGeminiUsage(root);

        var blocks = new List<ContentBlock>();
        // Only the first candidate is read. A text part becomes a text block and a functionCall
        // part becomes a tool_use block; the text check comes first, and other parts are ignored.
        if (root.TryGetProperty("candidates", out var candidates) && candidates.GetArrayLength() > 0)
        {
            var candidate = candidates[0];
            if (candidate.TryGetProperty("content", out var candidateContent) &&
                candidateContent.TryGetProperty("parts", out var parts))
            {
                foreach (var part in parts.EnumerateArray())
                {
                    if (part.TryGetProperty("text", out var txt))
                    {
                        blocks.Add(new ContentBlock { Type = "text", Text = txt.GetString() ?? "" });
                    }
                    else if (part.TryGetProperty("functionCall", out var fc))
                    {
                        // The id is the first 12 characters of a new GUID in N format, which is 32
                        // hex digits. BuildGeminiToolBody sends results by tool name, so Gemini
                        // never sees this id again.
                        blocks.Add(new ContentBlock
                        {
                            Type = "tool_use",
                            ToolName = fc.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                            ToolId = Guid.NewGuid().ToString("N")[..12], // Gemini는 ID 없음 → 생성
                            ToolInput = fc.TryGetProperty("args", out var args) ? args.Clone() : null
                        });
                    }
                }
            }
        }

        return blocks;
    }

    private object BuildGeminiToolBody(List<ChatMessage> messages, IReadOnlyCollection<IAgentTool> tools)
    {
        var contents = new List<object>();

        foreach (var m in messages)
        {
            if (m.Role == "system") continue;
            // Roles are mapped as in the plain builder, assistant to model and everything else to
            // user, before the tool-specific cases below replace that mapping.
            var role = m.Role == "assistant" ? "model" : "user";

            // tool_result JSON → Gemini functionResponse
            if (m.Role == "user" && m.Content.StartsWith("{\"type\":\"tool_result\""))
            {
                try
                {
                    using var doc = JsonDocument.Parse(m.Content);
                    var root = doc.RootElement;
                    var toolName = root.TryGetProperty("tool_name", out var tn) ? tn.GetString() ?? "" : "";
                    var result = root.TryGetProperty("content", out var tc) ? tc.GetString() ?? "" : "";
                    // A tool result is sent as a function-role turn holding a functionResponse
                    // named after the tool, with the result string wrapped as response.result.
                    contents.Add(new
                    {
                        role = "function",
                        parts = new[]
                        {
                            new { functionResponse = new { name = toolName, response = new { result } } }
                        }
                    });
                    continue;
                }
                catch (Exception) { }
            }

            // assistant 메시지 내 tool_use JSON (_tool_use_blocks) → Gemini functionCall 블록으로 변환
            if (m.Role == "assistant" && m.Content.StartsWith("{\"_tool_use_blocks\""))
            {
                try
                {
                    // Earlier assistant tool calls become a model turn of text and functionCall
                    // parts. The tool_use id is not sent, and a missing input becomes an empty
                    // args object.
                    using var doc = JsonDocument.Parse(m.Content);
                    if (doc.RootElement.TryGetProperty("_tool_use_blocks", out var blocks))
                    {
                        var parts = new List<object>();
                        foreach (var b in blocks.EnumerateArray())
                        {
                            var bType = b.TryGetProperty("type", out var bt) ? bt.GetString() : "";
                            if (bType == "text")
                                parts.Add(new { text = b.TryGetProperty("text", out var btxt) ? btxt.GetString() ?? "" : "" });
                            else if (bType == "tool_use")
                                parts.Add(new
                                {
                                    functionCall = new
                                    {
                                        name = b.TryGetProperty("name", out var bn) ? bn.GetString() ?? "" : "",
                                        args = b.TryGetProperty("input", out var bi) ? bi.Clone() : (object)new { }
                                    }
                                });
                        }
                        contents.Add(new { role = "model", parts });
                        continue;
                    }
                }
                catch (Exception) { }
            }

            // Images are attached only to user messages, after the text part, as inline_data
            // entries.
            if (m.Images?.Count > 0 && m.Role == "user")
            {
                var parts = new List<object> { new { text = m.Content } };
                foreach (var img in m.Images)
                    parts.Add(new { inline_data = new { mime_type = img.MimeType, data = img.Base64 } });
                contents.Add(new { role, parts });
            }
            else
            {
                contents.Add(new { role, parts = new[] { new { text = m.Content } } });
            }
        }

        var functionDeclarations = tools.Select(t => new
        {
            name = t.Name,
            description = t.Description,
            parameters = new
            {
                type = "OBJECT",
                properties = t.Parameters.Properties.ToDictionary(
                    kv => kv.Key,
                    kv => (object)BuildPropertySchema(kv.Value, upperCaseType: true)),
                required = t.Parameters.Required
            }
        }).ToArray<object>();

        // Only a system message from the conversation becomes systemInstruction; the prompt file
        // text is not used on this path. A dictionary is used so that key can be added only when
        // such a message exists.
        var systemMsg = messages.FirstOrDefault(m => m.Role == "system");
        // All declarations sit inside a single tools entry as functionDeclarations, and their
        // schemas use upper-case types, so "string" becomes "STRING". Temperature and the token
        // limit come from settings, as in the plain body.
        var body = new Dictionary<string, object>
        {
            ["contents"] = contents,
            ["tools"] = new[] { new { functionDeclarations } },
            ["generationConfig"] = new { temperature = ResolveTemperature(), maxOutputTokens = _settings.Settings.Llm.MaxContextTokens }
        };

        if (systemMsg != null)
        {
            body["systemInstruction"] = new { parts = new[] { new { text = systemMsg.Content } } };
        }

        return body;
    }

    // ── OpenAI/vLLM Tool Use ──────────────────────────────────────────────────

    private async Task<List<ContentBlock>> SendOpenAiWithToolsAsync(
        List<ChatMessage> messages,
        IReadOnlyCollection<IAgentTool> tools,
        CancellationToken ct,
        bool forceToolCall = false)
    {
        var llm = _settings.Settings.Llm;
        var service = ResolveService(); // PromptRouter 오버라이드 반영
        var body = BuildOpenAiToolBody(messages, tools);
        var (endpoint, _, _) = ResolveServerInfo();
        // The registry endpoint comes first. If it is empty, the per-service endpoint from
        // ResolveEndpointForService is used, not the general Endpoint setting.
        var ep = string.IsNullOrEmpty(endpoint) ? ResolveEndpointForService(service) : endpoint;

        // vLLM: /v1/chat/completions, Ollama: /api/chat (tools 지원 버전)
        var isOllama = service.ToLowerInvariant() == "ollama";
        // vLLM(OpenAI 호환)만 도구 호출 강제와 추론 강도를 받는다
        if (!isOllama && forceToolCall) body = WithBodyField(body, "tool_choice", "required");
        if (!isOllama && ResolveReasoningEffort() is { } effort) body = WithBodyField(body, "reasoning_effort", effort);
        // ollama uses its native chat route and vllm the OpenAI-compatible route, and
        // BuildOpenAiToolBody shapes the body to match.
        var url = isOllama
            ? ep.TrimEnd('/') + "/api/chat"
            : ep.TrimEnd('/') + "/v1/chat/completions";

        var json = System.Text.Json.JsonSerializer.Serialize(body);
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        // A Bearer header is added whenever a cp4d token or a configured key resolves, for either
        // local service.
        await ApplyAuthHeaderAsync(req, ct);
        using var resp = await _http.SendAsync(req, ct);

        if (!resp.IsSuccessStatusCode)
        {
            var errBody = await resp.Content.ReadAsStringAsync(ct);
            var detail = ExtractErrorDetail(errBody);
            // The full error body is logged, while the exception carries only the detail taken
            // from ExtractErrorDetail.
            LogService.Warn($"[ToolUse] {service} API 오류 ({resp.StatusCode}): {errBody}");
            // 400: 모델이 도구 호출을 지원하지 않는 경우 → 호출부에서 fallback
            if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest)
                throw new ToolCallNotSupportedException($"{service} API 오류 ({resp.StatusCode}): {detail}");
            // Every other failure status, 429 included, throws a plain HttpRequestException
            // without any retry.
            throw new HttpRequestException($"{service} API 오류 ({resp.StatusCode}): {detail}");
        }

        var respBody = await resp.Content.ReadAsStringAsync(ct);

        using var doc = JsonDocument.Parse(respBody);
        var root = doc.RootElement;

        TryParseOpenAiUsage(root);

        var blocks = new List<ContentBlock>();

        // Ollama /api/chat 응답: {"message": {"content": "...", "tool_calls": [...]}, "done": true}
        // OpenAI /v1/chat/completions 응답: {"choices": [{"message": {"content": "...", "tool_calls": [...]}}]}
        JsonElement messageObj;
        // A top-level message property marks the native Ollama shape. Otherwise the first choice's
        // message is used, and a reply with neither yields an empty block list.
        if (root.TryGetProperty("message", out var ollamaMsg))
        {
            // Ollama 직접 응답 형식
            messageObj = ollamaMsg;
        }
        else if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
        {
            // OpenAI 호환 형식
            if (!choices[0].TryGetProperty("message", out var oaiMsg)) return blocks;
            messageObj = oaiMsg;
        }
        else
        {
            return blocks;
        }

        // 텍스트 응답
        if (messageObj.TryGetProperty("content", out var contentEl))
        {
            var text = contentEl.GetString();
            // Null, empty or whitespace-only content adds no text block, so a reply that only
            // calls tools yields tool_use blocks alone.
            if (!string.IsNullOrWhiteSpace(text))
                blocks.Add(new ContentBlock { Type = "text", Text = text });
        }

        // 도구 호출 (tool_calls)
        // function.arguments 포맷:
        //   Ollama /api/chat: JSON 객체 인라인 {"path": "..."} → JsonElement 그대로 사용
        //   vLLM OpenAI 호환 서버: JSON 문자열 인라인 "{\"path\": \"...\"}" → JsonDocument.Parse 필요
        if (messageObj.TryGetProperty("tool_calls", out var toolCalls))
        {
            foreach (var tc in toolCalls.EnumerateArray())
            {
                if (!tc.TryGetProperty("function", out var fn)) continue;

                JsonElement? parsedInput = null;
                if (fn.TryGetProperty("arguments", out var rawArgs))
                {
                    if (rawArgs.ValueKind == JsonValueKind.String)
                    {
                        // vLLM/일부 Ollama: JSON 문자열 → 파싱
                        try
                        {
                            using var argDoc = JsonDocument.Parse(rawArgs.GetString() ?? "{}");
                            parsedInput = argDoc.RootElement.Clone();
                        }
                        catch (Exception)
                        {
                            // Arguments that are not valid JSON leave ToolInput null rather than
                            // failing the whole reply.
                            parsedInput = null;
                        }
                    }
                    else if (rawArgs.ValueKind == JsonValueKind.Object ||
                             rawArgs.ValueKind == JsonValueKind.Array)
                    {
                        // Ollama /api/chat: JSON 객체 인라인 — 이중 디코딩 방지
                        parsedInput = rawArgs.Clone();
                    }
                }

                // A missing or null id is replaced with 12 hex characters cut from a new GUID. A
                // missing function name becomes an empty string.
                blocks.Add(new ContentBlock
                {
                    Type = "tool_use",
                    ToolName = fn.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "",
                    ToolId = tc.TryGetProperty("id", out var id) ? id.GetString() ?? Guid.NewGuid().ToString("N")[..12] : Guid.NewGuid().ToString("N")[..12],
                    ToolInput = parsedInput,
                });
            }
        }

        return blocks;
    }

    private object BuildOpenAiToolBody(List<ChatMessage> messages, IReadOnlyCollection<IAgentTool> tools)
    {
        var llm = _settings.Settings.Llm;
        var msgList = new List<object>();

        // Unlike the other builders, this loop keeps conversation system messages as system-role
        // entries, and the prompt file text is not added.
        foreach (var m in messages)
        {
            // tool_result JSON → OpenAI tool role 형식
            if (m.Role == "user" && m.Content.StartsWith("{\"type\":\"tool_result\""))
            {
                try
                {
                    using var doc = JsonDocument.Parse(m.Content);
                    var root = doc.RootElement;
                    // GetProperty is used here, so a tool_result without tool_use_id or content
                    // throws, is caught below, and the message is sent as plain user text.
                    var toolId = root.GetProperty("tool_use_id").GetString() ?? "";
                    var content = root.GetProperty("content").GetString() ?? "";
                    // The result becomes a tool-role message whose tool_call_id ties it to the
                    // assistant tool call with the same id.
                    msgList.Add(new { role = "tool", tool_call_id = toolId, content });
                    continue;
                }
                catch (Exception) { }
            }

            // assistant 메시지 내 tool_use JSON (_tool_use_blocks) → OpenAI tool_calls 형식
            // 이게 없으면 두 번째 에이전트 루프 반복에서 tool_calls 없는 assistant 메시지 + tool 메시지
            // 조합이 만들어져 Ollama/OpenAI API가 400 Bad Request를 반환함
            if (m.Role == "assistant" && m.Content.StartsWith("{\"_tool_use_blocks\""))
            {
                try
                {
                    using var doc = JsonDocument.Parse(m.Content);
                    var blocksEl = doc.RootElement.GetProperty("_tool_use_blocks");
                    var textContent = "";
                    var toolCalls = new List<object>();

                    foreach (var b in blocksEl.EnumerateArray())
                    {
                        // When there are several text blocks, only the last is kept, because each
                        // one overwrites textContent.
                        var bType = b.GetProperty("type").GetString();
                        if (bType == "text")
                            textContent = b.GetProperty("text").GetString() ?? "";
                        else if (bType == "tool_use")
                        {
                            // The input object is re-encoded as its raw JSON text, because this
                            // format carries arguments as a string. An input {"path":"a"} is sent
                            // as that text inside a string, and a missing input as "{}".
                            var inputStr = b.TryGetProperty("input", out var inp) ? inp.GetRawText() : "{}";
                            toolCalls.Add(new
                            {
                                id = b.GetProperty("id").GetString() ?? "",
                                type = "function",
                                function = new
                                {
                                    name = b.GetProperty("name").GetString() ?? "",
                                    arguments = inputStr
                                }
                            });
                        }
                    }

                    // Content is null rather than empty when the turn had only tool calls.
                    msgList.Add(new
                    {
                        role = "assistant",
                        content = string.IsNullOrEmpty(textContent) ? (string?)null : textContent,
                        tool_calls = toolCalls
                    });
                    continue;
                }
                catch (Exception) { }
            }

            // For user images, each image_url entry comes before the text entry.
            if (m.Images?.Count > 0 && m.Role == "user")
            {
                var contentParts = new List<object>();
                foreach (var img in m.Images)
                    contentParts.Add(new { type = "image_url", image_url = new { url = $"data:{img.MimeType};base64,{img.Base64}" } });
                contentParts.Add(new { type = "text", text = m.Content });
                msgList.Add(new { role = m.Role, content = contentParts });
            }
            else
            {
                msgList.Add(new { role = m.Role, content = m.Content });
            }
        }

        // Ollama와 OpenAI/vLLM 양쪽의 tool 포맷 지원 (lowercase type)
        // Gemini는 BuildGeminiToolBody에서 별도 처리
        var toolDefs = tools.Select(t =>
        {
            // Each tool becomes a function entry whose parameters schema uses lowercase types,
            // with each property converted by BuildPropertySchema.
            var parameters = new Dictionary<string, object>
            {
                ["type"] = "object",    // lowercase — Ollama/OpenAI 표준
                ["properties"] = t.Parameters.Properties.ToDictionary(
                    kv => kv.Key,
                    kv => (object)BuildPropertySchema(kv.Value, upperCaseType: false)
                )
            };
            // required가 비어 있으면 생략
            if (t.Parameters.Required is { Count: > 0 })
                parameters["required"] = t.Parameters.Required;

            return new
            {
                type = "function",   // Ollama + OpenAI 공통
                function = new
                {
                    name = t.Name,
                    description = t.Description,
                    parameters
                }
            };
        }).ToArray<object>();

        var service = ResolveService(); // PromptRouter 오버라이드 반영
        var model = ResolveModel();
        // The body shape follows the resolved service. Ollama gets options.temperature and no
        // token limit; every other service gets a top-level temperature and max_tokens taken from
        // MaxContextTokens.
        var isOllamaSvc = service.Equals("ollama", StringComparison.OrdinalIgnoreCase);

        // Ollama /api/chat은 options로 temperature를 전달
        if (isOllamaSvc)
        {
            return new
            {
                model,
                messages = msgList,
                tools = toolDefs,
                stream = false,
                options = new { temperature = ResolveTemperature() }
            };
        }

        // OpenAI / vLLM 포맷 (/v1/chat/completions)
        return new
        {
            model,
            messages = msgList,
            tools = toolDefs,
            stream = false,
            temperature = ResolveTemperature(),
            max_tokens = llm.MaxContextTokens
        };
    }

    /// <summary>
    /// ToolProperty → Ollama/OpenAI 호환 JSON schema 객체 생성.
    /// upperCaseType=true: Gemini functionDeclarations 전용 (uppercase "OBJECT","STRING"...)
    /// </summary>
    private static object BuildPropertySchema(ToolProperty prop, bool upperCaseType = false)
    {
        // Gemini API만 대문자 타입 요구. Ollama/OpenAI는 lowercase("string","object") 사용.
        var type = upperCaseType ? prop.Type.ToUpperInvariant() : prop.Type;

        // 중첩 배열 타입 (items 정의)
        if (prop.Type.Equals("array", StringComparison.OrdinalIgnoreCase) && prop.Items != null)
        {
            // An array with an Items schema recurses, passing the same case flag down, so an array
            // of strings for Gemini becomes type ARRAY with items of type STRING. The array test
            // ignores case, so it works whichever case Type was stored in.
            return new
            {
                type,
                description = prop.Description,
                items = BuildPropertySchema(prop.Items, upperCaseType)
            };
        }

        // enum 값이 정의된 경우
        if (prop.Enum is { Count: > 0 })
        {
            // The allowed values are written under the JSON Schema key enum.
            return new { type, description = prop.Description, @enum = prop.Enum };
        }

        // Every other property, including an array without Items, gets only its type and
        // description.
        return new { type, description = prop.Description };
    }

    /// <summary>에러 응답 본문에서 의미 있는 메시지 추출.</summary>
    private static string ExtractErrorDetail(string errBody)
    {
        // An empty or whitespace-only body gives a fixed no-response text.
        if (string.IsNullOrWhiteSpace(errBody)) return "응답 없음";
        try
        {
            using var doc = JsonDocument.Parse(errBody);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                if (err.ValueKind == JsonValueKind.String)
                    return err.GetString() ?? errBody;
                if (err.ValueKind == JsonValueKind.Object &&
                    err.TryGetProperty("message", out var msg))
                    return msg.GetString() ?? errBody;
            }
        }
        catch (Exception) { }
        // Without a usable error field, the raw body is returned, cut to 500 characters plus an
        // ellipsis, so an 800-character page yields its first 500 characters and "…".
        return errBody.Length > 500 ? errBody[..500] + "…" : errBody;
    }
}
