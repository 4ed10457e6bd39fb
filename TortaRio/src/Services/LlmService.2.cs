using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using TortaRio.Models;
using TortaRio.Services.Agent;

namespace TortaRio.Services;

/// <summary>
/// LLM 호출 서비스. SSE 스트리밍 + 400/429/500 등 에러 구분 처리.
///
/// v1.2.4 개선:
///   - 시스템 프롬프트를 messages 배열 첫 번째 항목으로 삽입
///   - JsonElement 안전 파싱 (예상 필드 없을 때 명확한 에러)
///   - TaskCanceledException / 일반 예외 분리 처리
/// </summary>
public class LlmService : IDisposable
{
    /// <summary>
    /// Owned by this instance and disposed in Dispose. When its ten-minute timeout fires, the
    /// resulting TaskCanceledException is what PostJsonWithRetryAsync and TestConnectionAsync treat
    /// as a timeout.
    /// </summary>
    private readonly HttpClient _http;
    private readonly SettingsService _settings;
    /// <summary>
    /// Stays null when system_prompt.txt is absent. Every body builder checks it with IsNullOrEmpty
    /// and then leaves the system part out rather than sending an empty prompt.
    /// </summary>
    private string _systemPrompt;
    /// <summary>
    /// Counts retries after the first attempt in PostJsonWithRetryAsync, so 2 gives at most three
    /// POSTs, and only 429 replies or client timeouts are retried.
    /// </summary>
    private const int MaxRetries = 2;

    /// <summary>에이전트 루프 등에서 서비스/모델을 일시 오버라이드할 때 사용합니다.</summary>
    private string? _serviceOverride;
    /// <summary>
    /// ResolveService and ResolveModel read both override fields on every request. While they are
    /// set, every send, stream and tool call on this instance is redirected, including endpoint,
    /// key and registered-model lookups. SendAsync also writes them during fallback and restores
    /// the previous values afterwards.
    /// </summary>
    private string? _modelOverride;

    /// <summary>현재 요청의 토큰 사용량 (응답 후 설정됨).</summary>
    public TokenUsage? LastTokenUsage { get; private set; }

    /// <summary>임시로 사용할 서비스/모델 쌍을 설정합니다.</summary>
    public void PushRouteOverride(string service, string model)
    {
        // Replaces any earlier pair outright and keeps no history, so ClearRouteOverride returns
        // to the settings values rather than to an earlier override.
        _serviceOverride = service;
        _modelOverride   = model;
    }

    /// <summary>임시 라우팅 오버라이드를 제거합니다.</summary>
    public void ClearRouteOverride()
    {
        _serviceOverride = null;
        _modelOverride   = null;
    }

    /// <summary>현재 유효한 서비스와 모델을 반환합니다 (오버라이드 포함).</summary>
    public (string service, string model) GetCurrentModelInfo()
        => (ResolveService(), ResolveModel());

    /// <summary>
    /// The override wins whenever it is non-null, even if empty; without one, the configured
    /// service name is used.
    /// </summary>
    private string ResolveService()
        => _serviceOverride ?? _settings.Settings.Llm.Service;

    /// <summary>
    /// An override model is used exactly as given, without decryption; otherwise ResolveModelName
    /// reads the settings value and may decrypt it.
    /// </summary>
    private string ResolveModel()
        => _modelOverride ?? ResolveModelName();

    /// <summary>
    /// 서비스별 API 키를 반환합니다.
    /// gemini를 사용할 때 claude API 키가 섞이지 않도록 서비스별 전용 저장소에서 읽습니다.
    /// </summary>
    private string ResolveApiKeyForService(string service)
    {
        var llm = _settings.Settings.Llm;
        // Gemini and Claude keys are returned as stored, while vLLM and Ollama keys go through
        // DecryptIfEnabled. Any other service yields an empty string, which the Gemini callers
        // here treat as a missing key.
        return service.ToLowerInvariant() switch
        {
            "gemini" => llm.GeminiApiKey,
            "claude" => llm.ClaudeApiKey,
            "vllm"   => CryptoService.DecryptIfEnabled(llm.VllmApiKey,   llm.EncryptionEnabled),
            "ollama" => CryptoService.DecryptIfEnabled(llm.OllamaApiKey, llm.EncryptionEnabled),
            _        => ""
        };
    }

    /// <summary>
    /// 서비스별 엔드포인트를 반환합니다.
    /// </summary>
    private string ResolveEndpointForService(string service)
    {
        // Used by SendOpenAiWithToolsAsync only when ResolveServerInfo yields no endpoint; Gemini,
        // Claude and unknown services get the shared Endpoint setting.
        var llm = _settings.Settings.Llm;
        return service.ToLowerInvariant() switch
        {
            "vllm"   => llm.VllmEndpoint,
            "ollama" => llm.OllamaEndpoint,
            _        => llm.Endpoint      // gemini, claude → 기본 Endpoint
        };
    }

    public LlmService(SettingsService settings)
    {
        _settings = settings;
        // The client is reused for all requests made by this instance. The system prompt is loaded
        // once here, so later edits to the file are not seen until a new instance is built.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        LoadSystemPrompt();
    }

    private void LoadSystemPrompt()
    {
        // The file is looked up next to the application binaries. A missing file is not an error
        // and leaves the prompt null, and the text is trimmed so surrounding blank lines are not
        // sent.
        var promptPath = Path.Combine(AppContext.BaseDirectory, "system_prompt.txt");
        if (File.Exists(promptPath))
            _systemPrompt = File.ReadAllText(promptPath, Encoding.UTF8).Trim();
    }

    /// <summary>system_prompt.txt에서 로드된 시스템 프롬프트. 읽기 전용.</summary>
    public string? SystemPrompt => _systemPrompt;

    // ─── 모델명 추출 ─────────────────────────────────────────────────────────

    /// <summary>
    /// settings.json에서 Model 필드를 읽되, Ollama/vLLM일 때
    /// 암호화 토글 상태에 따라 복호화하여 실제 모델명을 반환합니다.
    /// </summary>
    private string ResolveModelName()
    {
        // Whether to decrypt depends on the service in settings, not on an override. An empty
        // model is returned unchanged, and Gemini and Claude model names are always taken as plain
        // text.
        var llm = _settings.Settings.Llm;
        // 암호화 비활성화 시 plain text 모델명 그대로 사용
        if ((llm.Service == "ollama" || llm.Service == "vllm") &&
            !string.IsNullOrEmpty(llm.Model))
        {
            return CryptoService.DecryptIfEnabled(llm.Model, llm.EncryptionEnabled);
        }
        return llm.Model;
    }

    // ─── 서버 정보 추출 ───────────────────────────────────────────────────────

    /// <summary>
    /// 현재 서비스+모델에 해당하는 엔드포인트·API 키를 반환합니다.
    /// 등록된 모델(RegisteredModels)에서 먼저 찾고, 결과가 없으면 기본 설정을 사용합니다.
    /// </summary>
    private (string endpoint, string apiKey) ResolveServerInfo()
    {
        var llm = _settings.Settings.Llm;
        var service = ResolveService();           // 오버라이드 반영
        var modelName = ResolveModel();           // 오버라이드 반영

        // A registered entry takes priority when its service matches case-insensitively and its
        // decrypted model name or alias matches exactly; every registered name is decrypted on
        // each lookup. With no match, Gemini, Claude and unknown services get two empty strings,
        // and the OpenAI and Ollama senders then substitute the shared Endpoint setting.
        var registered = FindRegisteredModel(llm, service, modelName);
        if (registered != null)
        {
            // A registered model with a blank endpoint inherits the per-service default, which is
            // empty for Gemini and Claude.
            var endpoint = !string.IsNullOrEmpty(registered.Endpoint)
                ? registered.Endpoint
                : GetDefaultEndpoint(llm, service);

            // RegisteredModel.ApiKey가 비어 있으면 서비스별 기본 API 키로 폴백
            // (로컬 LLM 모델은 API 키가 불필요하므로 서비스별 기본 키 사용)
            var apiKey = !string.IsNullOrEmpty(registered.ApiKey)
                ? CryptoService.DecryptIfEnabled(registered.ApiKey, llm.EncryptionEnabled)
                : GetDefaultApiKey(llm, service);

            return (endpoint, apiKey);
        }

        // 폴백: 서비스별 기본 설정
        return service.ToLowerInvariant() switch
        {
            "vllm"   => (llm.VllmEndpoint,   CryptoService.DecryptIfEnabled(llm.VllmApiKey,   llm.EncryptionEnabled)),
            "ollama" => (llm.OllamaEndpoint,  CryptoService.DecryptIfEnabled(llm.OllamaApiKey, llm.EncryptionEnabled)),
            _        => ("", "")
        };
    }

    /// <summary>서비스에 따른 기본 엔드포인트를 반환합니다.</summary>
    private static string GetDefaultEndpoint(LlmSettings llm, string service)
        => service.ToLowerInvariant() switch
        {
            "vllm"   => llm.VllmEndpoint,
            "ollama" => llm.OllamaEndpoint,
            _        => ""
        };

    /// <summary>서비스+모델명으로 등록된 모델을 검색합니다. 모델명 또는 별칭 모두 매칭 가능.</summary>
    private static RegisteredModel? FindRegisteredModel(LlmSettings llm, string service, string modelName)
        => llm.RegisteredModels.FirstOrDefault(m =>
            m.Service.Equals(service, StringComparison.OrdinalIgnoreCase) &&
            (CryptoService.DecryptIfEnabled(m.EncryptedModelName, llm.EncryptionEnabled) == modelName ||
             m.Alias == modelName));

    // ─── 인증 토큰 해석 ────────────────────────────────────────────────────

    /// <summary>
    /// 현재 서비스 기준 인증 Bearer 토큰을 해석합니다.
    /// CP4D 인증 모드이면 CP4D 토큰을 자동 교환하여 반환합니다.
    /// API Key 인증 모드이면 저장된 API 키를 반환합니다.
    /// </summary>
    internal async Task<string?> ResolveAuthTokenAsync(CancellationToken ct = default)
    {
        var llm = _settings.Settings.Llm;
        var service = ResolveService();
        var modelName = ResolveModel();

        // 등록된 모델에서 AuthType 확인
        var registered = FindRegisteredModel(llm, service, modelName);

        // CP4D mode needs both the cp4d auth type, compared in any case, and a non-blank URL. With
        // a blank URL the method falls through to API-key mode.
        if (registered != null && registered.AuthType.Equals("cp4d", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(registered.Cp4dUrl))
        {
            // The stored password is decrypted only when encryption is on; the token request
            // itself is handed to Cp4dTokenService together with the caller's cancellation token.
            var password = CryptoService.DecryptIfEnabled(registered.Cp4dPassword, llm.EncryptionEnabled);
            return await Cp4dTokenService.GetTokenAsync(
                registered.Cp4dUrl, registered.Cp4dUsername, password, ct);
        }

        // API Key 인증 모드
        var (_, apiKey) = ResolveServerInfo();
        // An empty key becomes null, so ApplyAuthHeaderAsync sends no Authorization header instead
        // of an empty Bearer value.
        return string.IsNullOrEmpty(apiKey) ? null : apiKey;
    }

    /// <summary>
    /// HttpRequestMessage에 인증 헤더를 적용합니다 (CP4D 또는 Bearer).
    /// </summary>
    private async Task ApplyAuthHeaderAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // CP4D tokens and plain API keys both go out as Bearer credentials. The Claude and Gemini
        // requests never call this; they carry their keys in a custom header or in the query
        // string.
        var token = await ResolveAuthTokenAsync(ct);
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>서비스별 기본 API 키를 반환합니다 (폴백용).</summary>
    private static string GetDefaultApiKey(LlmSettings llm, string? service = null)
        => (service ?? llm.Service).ToLowerInvariant() switch
        {
            "vllm"   => CryptoService.DecryptIfEnabled(llm.VllmApiKey,   llm.EncryptionEnabled),
            "ollama" => CryptoService.DecryptIfEnabled(llm.OllamaApiKey, llm.EncryptionEnabled),
            _        => ""   // Gemini / Claude는 해당 필드에서 처리
        };

    // ─── 메시지 전송 (폴백 지원) ──────────────────────────────────────────────

    /// <summary>일반 응답 조회 (completion). 폴백 모델이 설정된 경우 실패 시 자동 전환.</summary>
    public async Task<string> SendAsync(List<ChatMessage> messages, CancellationToken ct = default)
    {
        var llm = _settings.Settings.Llm;
        // Resolved before the try, so the fallback log and LastFallbackInfo can name the service
        // that failed.
        var activeService = ResolveService();  // 오버라이드 반영
        try
        {
            // When at least one fallback is configured, any exception from the primary service
            // enters the fallback loop; with none, the exception propagates unchanged.
            return await SendWithServiceAsync(activeService, messages, ct);
        }
        catch (Exception ex) when (llm.FallbackModels.Count > 0)
        {
            // 폴백 시도: "service:model" 형식
            foreach (var fallback in llm.FallbackModels)
            {
                // Entries look like service:model and are split only on the first colon. For
                // example, "vllm:chat:v2" gives service "vllm" and model "chat:v2", while "gemini"
                // alone gives an empty model.
                var parts = fallback.Split(':', 2);
                var fbService = parts[0].Trim();
                var fbModel   = parts.Length > 1 ? parts[1].Trim() : "";
                // The current overrides are saved because the fallback is applied through them,
                // and the finally block must undo them whether this attempt succeeds or fails.
                var prevService = _serviceOverride;
                var prevModel   = _modelOverride;
                try
                {
                    LogService.Warn($"모델 폴백: {activeService} → {fbService} ({ex.Message})");
                    // Set before the attempt, so after a run in which every fallback fails it
                    // still names the last one tried.
                    LastFallbackInfo = $"{activeService} → {fbService}";
                    // Setting the overrides is what redirects the model, endpoint and key.
                    // SendWithServiceAsync picks only the protocol from fbService, and the senders
                    // read everything else through ResolveService and ResolveModel.
                    _serviceOverride = fbService;
                    // An empty model clears the model override, so the fallback service runs with
                    // the model name from settings.
                    _modelOverride   = string.IsNullOrEmpty(fbModel) ? null : fbModel;
                    return await SendWithServiceAsync(fbService, messages, ct);
                }
                catch { /* 다음 폴백 시도 */ }
                finally
                {
                    _serviceOverride = prevService;
                    _modelOverride   = prevModel;
                }
            }
            // Rethrows the primary service's exception, not a fallback's, because each fallback
            // failure is discarded by the empty catch above.
            throw; // 모든 폴백 실패
        }
    }

    /// <summary>마지막 폴백 전환 정보 (UI 표시용).</summary>
    public string? LastFallbackInfo { get; private set; }

    /// <summary>
    /// Any service name other than gemini, claude or vllm, including an empty one, is sent as
    /// Ollama; SendWithToolsAsync throws for unknown names instead.
    /// </summary>
    private Task<string> SendWithServiceAsync(string service, List<ChatMessage> messages, CancellationToken ct)
        => service.ToLowerInvariant() switch
        {
            "gemini" => SendGeminiAsync(messages, ct),
            "claude" => SendClaudeAsync(messages, ct),
            "vllm"   => SendOpenAiCompatibleAsync(messages, ct),
            _        => SendOllamaAsync(messages, ct)
        };

    // ─── 스트리밍 ────────────────────────────────────────────────────────────

    public async IAsyncEnumerable<string> StreamAsync(
        List<ChatMessage> messages,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Cleared when enumeration starts, not when StreamAsync is called, because an async
        // iterator's body runs only on the first MoveNextAsync. The provider stream then sets it
        // as usage data arrives.
        LastTokenUsage = null;
        var service = ResolveService();   // 오버라이드 반영

        // The service is read once per stream, so an override change during enumeration does not
        // switch providers mid-stream.
        IAsyncEnumerable<string> stream = service.ToLowerInvariant() switch
        {
            "gemini" => StreamGeminiAsync(messages, ct),
            "claude" => StreamClaudeAsync(messages, ct),
            "vllm"   => StreamOpenAiCompatibleAsync(messages, ct),
            _        => StreamOllamaAsync(messages, ct)
        };

        // Tokens are forwarded one at a time. The caller's token reaches the inner stream through
        // ct, and the inner loops stop with a break when they see cancellation between lines.
        await foreach (var token in stream)
            yield return token;
    }

    // ─── 연결 테스트 ─────────────────────────────────────────────────────────

    public async Task<(bool ok, string message)> TestConnectionAsync()
    {
        try
        {
            // Probes the service named in settings, ignoring any route override, and does not
            // consult registered models.
            var llm = _settings.Settings.Llm;
            // Ollama: /api/tags 엔드포인트
            switch (llm.Service.ToLowerInvariant())
            {
                case "ollama":
                    // Ollama is probed by listing its models. An empty OllamaEndpoint falls back
                    // to the shared Endpoint, and TrimEnd prevents a doubled slash before the
                    // path.
                    var resp = await _http.GetAsync($"{(string.IsNullOrEmpty(llm.OllamaEndpoint) ? llm.Endpoint : llm.OllamaEndpoint).TrimEnd('/')}/api/tags");
                    return resp.IsSuccessStatusCode
                        ? (true, "Ollama 연결 성공")
                        : (false, ClassifyHttpError(resp));

                case "vllm":
                    // vLLM is probed through its OpenAI-compatible model list; unlike the vLLM
                    // chat calls, this request sends no Authorization header.
                    var vllmResp = await _http.GetAsync($"{(string.IsNullOrEmpty(llm.VllmEndpoint) ? llm.Endpoint : llm.VllmEndpoint).TrimEnd('/')}/v1/models");
                    return vllmResp.IsSuccessStatusCode
                        ? (true, "vLLM 연결 성공")
                        : (false, ClassifyHttpError(vllmResp));

                case "gemini":
                    // Uses the Gemini-specific key, which travels in the query string as it does
                    // for the chat calls.
                    var geminiKey = ResolveApiKeyForService("gemini");
                    if (string.IsNullOrEmpty(geminiKey)) return (false, "API 키가 설정되지 않았습니다");
                    var geminiUrl = $"https://generativelanguage.googleapis.com/v1beta/models?key={geminiKey}";
                    var gResp = await _http.GetAsync(geminiUrl);
                    return gResp.IsSuccessStatusCode
                        ? (true, "Gemini API 연결 성공")
                        : (false, ClassifyHttpError(gResp));

                case "claude":
                    // Reads the shared ApiKey setting, the same field the Claude chat calls use.
                    var claudeKey = llm.ApiKey;
                    if (string.IsNullOrEmpty(claudeKey)) return (false, "API 키가 설정되지 않았습니다");
                    using (var cReq = new HttpRequestMessage(HttpMethod.Get,
                        "https://api.anthropic.com/v1/models"))
                    {
                        // Claude authenticates with the x-api-key header plus an API version
                        // header, not with a Bearer token.
                        cReq.Headers.Add("x-api-key", claudeKey);
                        cReq.Headers.Add("anthropic-version", "2023-06-01");
                        var cResp = await _http.SendAsync(cReq);
                        return cResp.IsSuccessStatusCode
                            ? (true, "Claude API 연결 성공")
                            : (false, ClassifyHttpError(cResp));
                    }

                // Reached for any service name other than the four handled, compared after
                // lower-casing.
                default:
                    return (false, "알 수 없는 서비스");
            }
        }
        catch (TaskCanceledException)
        {
            // No cancellation token is passed to these requests, so a TaskCanceledException here
            // comes from the HttpClient timeout.
            return (false, "연결 시간 초과 — 서버가 응답하지 않습니다");
        }
        catch (HttpRequestException ex)
        {
            // Covers transport failures such as unresolved hosts or refused connections, which
            // occur before any status code exists.
            return (false, $"연결 실패 — {ex.Message}");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    // ─── Ollama ──────────────────────────────────────────────────────────────

    private async Task<string> SendOllamaAsync(List<ChatMessage> messages, CancellationToken ct)
    {
        var llm = _settings.Settings.Llm;
        // Only the endpoint is taken; an empty one falls back to the shared Endpoint setting.
        var (endpoint, _) = ResolveServerInfo();
        var url = string.IsNullOrEmpty(endpoint) ? llm.Endpoint : endpoint;
        var body = BuildOllamaBody(messages, stream: false);
        // The non-streamed call goes through PostJsonWithRetryAsync, so a 429 or a client timeout
        // is retried up to twice before failing.
        var json = await PostJsonWithRetryAsync($"{url.TrimEnd('/')}/api/chat", body, ct);
        return SafeParseJson(json, root =>
        {
            // Usage is recorded before the text is read, so it is kept even when the content path
            // is missing and SafeParseJson turns the KeyNotFoundException into its own error.
            TryParseOllamaUsage(root);
            return root.GetProperty("message").GetProperty("content").GetString() ?? "";
        }, "Ollama 응답");
    }

    private async IAsyncEnumerable<string> StreamOllamaAsync(
        List<ChatMessage> messages, [EnumeratorCancellation] CancellationToken ct)
    {
        var (endpoint, _) = ResolveServerInfo();
        var url = $"{(string.IsNullOrEmpty(endpoint) ? _settings.Settings.Llm.Endpoint : endpoint).TrimEnd('/')}/api/chat";
        var body = BuildOllamaBody(messages, stream: true);
        // The body is built with stream true, and Ollama then answers with one JSON object per
        // line rather than SSE, so no data: prefix is expected below.
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent(body)
        };

        // Headers-only completion lets lines be read as they arrive. A non-success status throws
        // before any token is yielded.
        using var resp = await SendWithErrorClassificationAsync(req, ct);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        while (!reader.EndOfStream)
        {
            // Checked between lines, so a cancelled stream ends enumeration normally instead of
            // throwing.
            if (ct.IsCancellationRequested) break;

            var line = await reader.ReadLineAsync();
            if (string.IsNullOrEmpty(line)) continue;

            string? part = null;
            try
            {
                // Each line is parsed on its own. A malformed line is logged and skipped, and
                // reading continues with the next line.
                using var doc = JsonDocument.Parse(line);
                if (doc.RootElement.TryGetProperty("message", out var msg) &&
                    msg.TryGetProperty("content", out var content))
                    part = content.GetString();
                // Only the object with done set to true is checked for prompt and generation
                // counts, which become LastTokenUsage.
                if (doc.RootElement.TryGetProperty("done", out var done) && done.GetBoolean())
                    TryParseOllamaUsage(doc.RootElement);
            }
            catch (JsonException ex) { LogService.Warn($"Ollama 스트리밍 JSON 파싱 오류: {ex.Message}"); }

            // Empty content fragments are dropped, so callers never receive empty tokens.
            if (!string.IsNullOrEmpty(part)) yield return part;
        }
    }

    private object BuildOllamaBody(List<ChatMessage> messages, bool stream)
    {
        var llm = _settings.Settings.Llm;
        // 시스템 프롬프트를 첫 messages 항목으로 삽입 (role: "system")
        var msgList = BuildMessageList(messages);

        // Ollama takes sampling settings inside options, and no output-token cap is sent, unlike
        // the vLLM, Gemini and Claude bodies. The message list is built without the vision flag,
        // so images go out as a plain images array of Base64 strings next to the text.
        return new
        {
            model = ResolveModel(),
            messages = msgList,
            stream,
            options = new
            {
                temperature = llm.Temperature
            }
        };
    }

    // ─── OpenAI 호환 (vLLM) ──────────────────────────────────────────────────

    private async Task<string> SendOpenAiCompatibleAsync(List<ChatMessage> messages, CancellationToken ct)
    {
        var llm = _settings.Settings.Llm;
        var (endpoint, _) = ResolveServerInfo();
        var url = string.IsNullOrEmpty(endpoint) ? llm.Endpoint : endpoint;
        var body = BuildOpenAiBody(messages, stream: false);

        // This request is sent directly rather than through PostJsonWithRetryAsync. It gets an
        // Authorization header from ApplyAuthHeaderAsync, and 429 replies or timeouts are not
        // retried.
        var jsonInner = JsonSerializer.Serialize(body);
        using var reqInner = new System.Net.Http.HttpRequestMessage(
            HttpMethod.Post,
            $"{url.TrimEnd('/')}/v1/chat/completions")
        {
            Content = new StringContent(jsonInner, Encoding.UTF8, "application/json")
        };
        await ApplyAuthHeaderAsync(reqInner, ct);
        // A failing status surfaces as an HttpRequestException with a classified message before
        // the body reaches SafeParseJson.
        using var respInner = await SendWithErrorClassificationAsync(reqInner, ct);
        return SafeParseJson(await respInner.Content.ReadAsStringAsync(ct), root =>
        {
            TryParseOpenAiUsage(root);
            var choices = root.GetProperty("choices");
            // An empty choices array yields the placeholder text rather than an exception.
            if (choices.GetArrayLength() == 0) return "(빈 응답)";
            return choices[0].GetProperty("message").GetProperty("content").GetString() ?? "";
        }, "vLLM 응답");
    }

    private async IAsyncEnumerable<string> StreamOpenAiCompatibleAsync(
        List<ChatMessage> messages, [EnumeratorCancellation] CancellationToken ct)
    {
        var (endpoint, _) = ResolveServerInfo();
        var url = $"{(string.IsNullOrEmpty(endpoint) ? _settings.Settings.Llm.Endpoint : endpoint).TrimEnd('/')}/v1/chat/completions";
        var body = BuildOpenAiBody(messages, stream: true);
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent(body)
        };

        // The token lookup, CP4D or key, runs once per stream before the request is sent.
        await ApplyAuthHeaderAsync(req, ct);
        using var resp = await SendWithErrorClassificationAsync(req, ct);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        while (!reader.EndOfStream)
        {
            if (ct.IsCancellationRequested) break;

            var line = await reader.ReadLineAsync();
            if (string.IsNullOrEmpty(line)) continue;
            // OpenAI-style SSE lines carry JSON after the data: prefix; all other lines are
            // ignored.
            if (!line.StartsWith("data: ")) continue;

            var json = line["data: ".Length..];
            // The [DONE] sentinel ends the loop before parsing, because it is not JSON.
            if (json == "[DONE]") break;

            string? part = null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Usage is checked on every chunk, so it is picked up from whichever chunk carries
                // it.
                TryParseOpenAiUsage(doc.RootElement);
                var choices = doc.RootElement.GetProperty("choices");
                // Chunks with an empty choices array yield nothing; text comes only from
                // choices[0].delta.content.
                if (choices.GetArrayLength() > 0 &&
                    choices[0].GetProperty("delta").TryGetProperty("content", out var val))
                    part = val.GetString();
            }
            catch (JsonException ex) { LogService.Warn($"vLLM 스트리밍 JSON 파싱 오류: {ex.Message}"); }

            if (!string.IsNullOrEmpty(part)) yield return part;
        }
    }

    private object BuildOpenAiBody(List<ChatMessage> messages, bool stream)
    {
        var llm = _settings.Settings.Llm;
        // The vision flag switches images to the content-array form, where each image is an
        // image_url data URI.
        var msgList = BuildMessageList(messages, openAiVision: true);

        return new
        {
            model = ResolveModel(),
            messages = msgList,
            stream,
            temperature = llm.Temperature,
            // max_tokens: vLLM에서 단일 요청 최대 토큰 상한 (MaxContextTokens 설정값 사용)
            max_tokens = llm.MaxContextTokens
        };
    }

    // ─── Google Gemini ────────────────────────────────────────────────────────

    private async Task<string> SendGeminiAsync(List<ChatMessage> messages, CancellationToken ct)
    {
        var llm = _settings.Settings.Llm;
        // 원격 로드된 config는 ApiKey(레거시 필드)에 저장될 수 있으므로 서비스별 전용 저장소 우선
        var apiKey = ResolveApiKeyForService("gemini");
        // An empty key stops the call before any request, with a message pointing to settings.
        if (string.IsNullOrEmpty(apiKey))
            throw new InvalidOperationException("Gemini API 키가 설정되지 않았습니다. 설정 > AX Agent에서 API 키를 입력하세요.");

        // For Gemini the model name goes into the URL path, not the body, and the key into the
        // query string.
        var model = ResolveModel();  // 오버라이드 반영
        var body = BuildGeminiBody(messages);
        var url = $"https://generativelanguage.googleapis.com/v1beta/models/{model}:generateContent?key={apiKey}";
        // Goes through PostJsonWithRetryAsync, so 429 replies and client timeouts are retried. An
        // error object inside a successful body becomes an HttpRequestException in SafeParseJson.
        return SafeParseJson(await PostJsonWithRetryAsync(url, body, ct), root =>
        {
            TryParseGeminiUsage(root);
            var candidates = root.GetProperty("candidates");
            if (candidates.GetArrayLength() == 0) return "(빈 응답)";
            // Only the first candidate's first part is returned here, while the streaming path
            // joins every text part of each event.
            var parts = candidates[0].GetProperty("content").GetProperty("parts");
            if (parts.GetArrayLength() == 0) return "(빈 응답)";
            return parts[0].GetProperty("text").GetString() ?? "";
        }, "Gemini 응답");
    }

    private async IAsyncEnumerable<string> StreamGeminiAsync(
        List<ChatMessage> messages, [EnumeratorCancellation] CancellationToken ct)
    {
        _ = _settings.Settings.Llm;
        var apiKey = ResolveApiKeyForService("gemini");
        if (string.IsNullOrEmpty(apiKey)) throw new InvalidOperationException("Gemini API 키가 없습니다");

        var model = ResolveModel();  // 오버라이드 반영
        var body = BuildGeminiBody(messages);
        // alt=sse 파라미터로 SSE 형식 스트리밍 활성화
        var url = $"https://generativelanguage.googleapis.com/v1beta/models/{model}:streamGenerateContent?alt=sse&key={apiKey}";
        // Because of the SSE parameter, lines are data:-prefixed JSON events. No sentinel is
        // checked, so the loop ends at end of stream.
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent(body)
        };

        using var resp = await SendWithErrorClassificationAsync(req, ct);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        while (!reader.EndOfStream)
        {
            if (ct.IsCancellationRequested) break;
            var line = await reader.ReadLineAsync();
            if (string.IsNullOrEmpty(line)) continue;
            if (!line.StartsWith("data: ")) continue;

            var json = line["data: ".Length..];
            string? part = null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                TryParseGeminiUsage(doc.RootElement);
                var candidates = doc.RootElement.GetProperty("candidates");
                // continue inside the try skips to the next line, and the using declaration still
                // disposes the document first.
                if (candidates.GetArrayLength() == 0) continue;
                var parts = candidates[0].GetProperty("content").GetProperty("parts");
                if (parts.GetArrayLength() == 0) continue;
                // 모든 parts의 텍스트를 순서대로 이어붙임 (한글 깨짐 방지)
                var sb = new System.Text.StringBuilder();
                // Parts without a text field, such as function calls, are skipped when joining.
                foreach (var p in parts.EnumerateArray())
                    if (p.TryGetProperty("text", out var t))
                    {
                        var txt = t.GetString();
                        if (!string.IsNullOrEmpty(txt)) sb.Append(txt);
                    }
                if (sb.Length > 0) part = sb.ToString();
            }
            catch (JsonException ex) { LogService.Warn($"Gemini 스트리밍 JSON 파싱 오류: {ex.Message}"); }

            // part stays null when no part had text, so nothing is yielded for that event.
            if (part != null) yield return part;
        }
    }

    private object BuildGeminiBody(List<ChatMessage> messages)
    {
        var llm = _settings.Settings.Llm;
        var contents = new List<object>();

        // 시스템 프롬프트: Gemini의 system_instruction으로 전달
        object? systemInstruction = null;
        if (!string.IsNullOrEmpty(_systemPrompt))
            systemInstruction = new { parts = new[] { new { text = _systemPrompt } } };

        foreach (var msg in messages)
        {
            // System messages in the list are dropped, so only the prompt from system_prompt.txt
            // reaches system_instruction; a caller-supplied system message has no effect on plain
            // Gemini calls.
            if (msg.Role == "system") continue;  // Gemini는 system_instruction으로 별도 전달

            // 이미지 첨부 시 parts 배열에 텍스트와 함께 inlineData 추가
            var parts = new List<object> { new { text = msg.Content } };
            // Images follow the text in parts, each carrying its MIME type and raw Base64.
            if (msg.Images?.Count > 0)
            {
                foreach (var image in msg.Images)
                {
                    parts.Add(new
                    {
                        inlineData = new
                        {
                            mimeType = image.MimeType,
                            // Gemini API는 순수 Base64 문자열만 허용 ("data:image/...;base64," 접두사 제외)
                            data     = image.Base64
                        }
                    });
                }
            }

            // Gemini knows only the user and model roles, so assistant maps to model and every
            // other role maps to user.
            contents.Add(new
            {
                role  = msg.Role == "assistant" ? "model" : "user",
                parts
            });
        }

        // Two object shapes are needed because System.Text.Json writes null properties by default.
        // The separate shape leaves system_instruction out entirely when there is no prompt.
        if (systemInstruction != null)
        {
            return new
            {
                system_instruction = systemInstruction,
                contents,
                generationConfig = new { temperature = llm.Temperature, maxOutputTokens = llm.MaxContextTokens }
            };
        }

        // maxOutputTokens reuses MaxContextTokens as the reply cap, as the Claude and vLLM bodies
        // do.
        return new
        {
            contents,
            generationConfig = new { temperature = llm.Temperature, maxOutputTokens = llm.MaxContextTokens }
        };
    }

    // ─── Anthropic Claude ─────────────────────────────────────────────────────

    private async Task<string> SendClaudeAsync(List<ChatMessage> messages, CancellationToken ct)
    {
        var llm = _settings.Settings.Llm;
        // The key is read from the shared ApiKey setting; an empty one throws before any request.
        var apiKey = llm.ApiKey;
        if (string.IsNullOrEmpty(apiKey))
            throw new InvalidOperationException("Claude API 키가 설정되지 않았습니다. 설정 > AX Agent에서 API 키를 입력하세요.");

        var body = BuildClaudeBody(messages, stream: false);
        var json = JsonSerializer.Serialize(body);

        using var req = new HttpRequestMessage(HttpMethod.Post,
            "https://api.anthropic.com/v1/messages");
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        req.Headers.Add("x-api-key", apiKey);
        req.Headers.Add("anthropic-version", "2023-06-01");

        // Sent with the default completion option, so the whole body is buffered. There is no
        // retry here, and a failing status is classified with the body text included.
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var body2 = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(ClassifyHttpError(resp, body2));
        }
        var body3 = await resp.Content.ReadAsStringAsync(ct);
        return SafeParseJson(body3, root =>
        {
            TryParseClaudeUsage(root);
            var content = root.GetProperty("content");
            if (content.GetArrayLength() == 0) return "(빈 응답)";
            // Only the first content block is read. If it is not a text block, GetProperty throws
            // KeyNotFoundException and SafeParseJson reports a missing field.
            return content[0].GetProperty("text").GetString() ?? "";
        }, "Claude 응답");
    }

    private async IAsyncEnumerable<string> StreamClaudeAsync(
        List<ChatMessage> messages, [EnumeratorCancellation] CancellationToken ct)
    {
        // 스트림 내 누적 입력 토큰 (message_start에서만 제공되므로 변수로 보존)
        int claudeInputTokens = 0;

        var llm = _settings.Settings.Llm;
        var apiKey = llm.ApiKey;
        if (string.IsNullOrEmpty(apiKey)) throw new InvalidOperationException("Claude API 키가 없습니다");

        var body = BuildClaudeBody(messages, stream: true);
        var json = JsonSerializer.Serialize(body);

        using var req = new HttpRequestMessage(HttpMethod.Post,
            "https://api.anthropic.com/v1/messages");
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        req.Headers.Add("x-api-key", apiKey);
        req.Headers.Add("anthropic-version", "2023-06-01");

        // Unlike the other streams, lines are read through ReadLineWithTimeoutAsync, so thirty
        // seconds without a line ends the stream early.
        using var resp = await SendWithErrorClassificationAsync(req, ct);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        // The loop has no EndOfStream test. It ends on cancellation, on a null line meaning
        // timeout or end of stream, or when the caller stops enumerating.
        while (true)
        {
            if (ct.IsCancellationRequested) break;
            // 데이터 도착 지연 30초 초과 시 null 반환
            var line = await ReadLineWithTimeoutAsync(reader, ct);
            if (line == null) break;   // 타임아웃 또는 EOF → 스트림 종료
            if (string.IsNullOrEmpty(line)) continue;
            // Only data: lines are parsed; the event kind is read from the JSON type field instead
            // of from separate event lines.
            if (!line.StartsWith("data: ")) continue;

            var json2 = line["data: ".Length..];
            string? part = null;
            try
            {
                using var doc = JsonDocument.Parse(json2);
                var evtType = doc.RootElement.GetProperty("type").GetString();
                // Text arrives only in content_block_delta events whose delta has a text field;
                // deltas of any other kind yield nothing.
                if (evtType == "content_block_delta")
                {
                    var delta = doc.RootElement.GetProperty("delta");
                    if (delta.TryGetProperty("text", out var t))
                        part = t.GetString();
                }
                else if (evtType == "message_start" || evtType == "message_delta")
                {
                    // Claude SSE: message_start.message.usage.input_tokens (입력 토큰)
                    //             message_delta.usage.output_tokens          (출력 토큰)
                    if (doc.RootElement.TryGetProperty("message", out var msgEl) &&
                        msgEl.TryGetProperty("usage", out var usageEl))
                    {
                        // Suppose message_start reports 120 input tokens and a later message_delta
                        // reports 45 output tokens at the top level. LastTokenUsage first pairs
                        // 120 with message_start's output count and then becomes (120, 45). The
                        // local counter carries the input count between events.
                        if (usageEl.TryGetProperty("input_tokens", out var usageIn))
                            claudeInputTokens = usageIn.GetInt32();
                        // message_start에는 output_tokens이 0으로 표시되므로 input_tokens만 저장
                        // message_delta에는 누적 output_tokens이 포함됨
                        if (usageEl.TryGetProperty("output_tokens", out var usageOut))
                            LastTokenUsage = new TokenUsage(claudeInputTokens, usageOut.GetInt32());
                    }
                    else if (doc.RootElement.TryGetProperty("usage", out var topUsage))
                        // Anthropic Streaming에서 usage는 message_start.message 하위에 오지만,
                        // message_delta 이벤트의 경우 최상위 usage 객체가 output_tokens 누적치를 제공함.
                        // claudeInputTokens은 message_start에서 이미 보존됨.
                        if (topUsage.TryGetProperty("output_tokens", out var topOut)) LastTokenUsage = new TokenUsage(claudeInputTokens, topOut.GetInt32());
                }
            }
            catch (JsonException ex) { LogService.Warn($"Claude 스트리밍 JSON 파싱 오류: {ex.Message}"); }

            if (!string.IsNullOrEmpty(part)) yield return part;
        }
    }

    private object BuildClaudeBody(List<ChatMessage> messages, bool stream)
    {
        var llm = _settings.Settings.Llm;
        // Claude는 시스템 프롬프트를 별도 필드(system)로 전달
        var msgList = new List<object>();
        foreach (var m in messages)
        {
            if (m.Role == "system") continue;  // system은 제외 (system 필드 사용)
            // 이미지 첨부 시 content를 배열 형태로 구성
            if (m.Images?.Count > 0)
            {
                // With images, content becomes an array with every image block first and the text
                // block last. Roles are passed through unchanged.
                var parts = new List<object>();
                foreach (var image in m.Images)
                    parts.Add(new { type = "image", source = new { type = "base64", media_type = image.MimeType, data = image.Base64 } });
                parts.Add(new { type = "text", text = m.Content });
                msgList.Add(new { role = m.Role, content = parts });
            }
            else
                msgList.Add(new { role = m.Role, content = m.Content });
        }

        var model = ResolveModel();  // 오버라이드 반영
        // The file prompt goes in the top-level system field, and caller system messages were
        // dropped above. The second shape keeps system out of the JSON entirely when there is no
        // prompt, rather than sending null.
        if (!string.IsNullOrEmpty(_systemPrompt))
        {
            return new
            {
                model,
                max_tokens  = llm.MaxContextTokens,
                temperature = llm.Temperature,
                system      = _systemPrompt,
                messages    = msgList,
                stream
            };
        }

        return new
        {
            model,
            max_tokens  = llm.MaxContextTokens,
            temperature = llm.Temperature,
            messages    = msgList,
            stream
        };
    }

    // ─── 유틸 ────────────────────────────────────────────────────────────────

    /// <summary>
    /// 시스템 프롬프트를 OpenAI/Ollama messages 배열 첫 항목으로 포함한 목록을 만든다.
    /// </summary>
    private List<object> BuildMessageList(List<ChatMessage> messages, bool openAiVision = false)
    {
        var list = new List<object>();

        // 시스템 프롬프트를 첫 번째 항목으로 삽입 (role: "system")
        if (!string.IsNullOrEmpty(_systemPrompt))
            list.Add(new { role = "system", content = _systemPrompt });

        // Caller system messages are skipped, so the file prompt is the only system entry, and
        // without the file the request has none.
        foreach (var m in messages)
        {
            if (m.Role == "system") continue;

            // 이미지 첨부 시 OpenAI 호환 멀티모달 형식으로 변환
            if (m.Images?.Count > 0)
            {
                // vLLM bodies ask for the vision form and get a content array. Ollama bodies take
                // the other branch, which keeps content as text and adds a separate images array
                // of raw Base64.
                if (openAiVision)
                {
                    // OpenAI/Ollama vision 형식: content 배열에 image_url 항목 + text
                    var visionContent = new List<object>();
                    // Text comes first, then one image_url part per image, each a data URI built
                    // as data: plus the MIME type, ;base64, and the raw Base64.
                    visionContent.Add(new { type = "text", text = m.Content });
                    foreach (var image in m.Images)
                    {
                        visionContent.Add(new
                        {
                            type = "image_url",
                            image_url = new { url = $"data:{image.MimeType};base64,{image.Base64}" }
                        });
                    }
                    list.Add(new { role = m.Role, content = visionContent });
                }
                else
                {
                    // 일반 OpenAI 호환 형식으로 이미지를 Base64 데이터 포함 전달
                    list.Add(new
                    {
                        role = m.Role,
                        content = m.Content,
                        images = m.Images.Select(i => i.Base64).ToArray() // OpenAI-compatible format (some models accept raw base64)
                    });
                }
            }
            else
                list.Add(new { role = m.Role, content = m.Content });
        }

        return list;
    }

    /// <summary>
    /// HTTP POST + 429(Too Many Requests) 지수 백오프 재시도 처리.
    /// </summary>
    private async Task<string> PostJsonWithRetryAsync(string url, object body, CancellationToken ct)
    {
        // Serialized once and reused for every attempt. A fresh StringContent is built per attempt
        // because each one is disposed after its send.
        var json = JsonSerializer.Serialize(body);
        Exception? lastEx = null;

        // attempt runs from 0 to MaxRetries, so with MaxRetries 2 there are at most three tries,
        // with waits of 1000 ms and 2000 ms before the second and third.
        for (var attempt = 0; attempt <= MaxRetries; attempt++)
        {
            try
            {
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await _http.PostAsync(url, content, ct);

                if (resp.IsSuccessStatusCode)
                    return await resp.Content.ReadAsStringAsync(ct);

                // A 429 on the last attempt is not retried; it falls through to the error below
                // with the server's body.
                if (resp.StatusCode == HttpStatusCode.TooManyRequests && attempt < MaxRetries)
                {
                    await Task.Delay(1000 * (attempt + 1), ct);
                    continue;
                }

                // Any other non-success status, such as 400, 401 or 500, fails at once. Its
                // HttpRequestException passes through the rethrow clause below, so it is never
                // retried.
                var errBody = await resp.Content.ReadAsStringAsync(ct);
                throw new HttpRequestException(ClassifyHttpError(resp, errBody));
            }
            catch (HttpRequestException) { throw; }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested && attempt < MaxRetries)
            {
                // Reached only when the HttpClient timeout fired rather than the caller's token,
                // and never on the last attempt. On the last attempt the filter is false and the
                // TaskCanceledException propagates.
                lastEx = new TimeoutException("요청 시간 초과");
                // The back-off wait honours the caller's token, so cancelling during the wait
                // throws.
                await Task.Delay(1000 * (attempt + 1), ct);
            }
        }

        throw lastEx ?? new HttpRequestException("요청 실패");
    }

    /// <summary>
    /// HTTP POST + HTTP 에러 분류 + 스트리밍 응답 반환.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithErrorClassificationAsync(
        HttpRequestMessage req, CancellationToken ct)
    {
        // ResponseHeadersRead returns as soon as headers arrive, which lets the streaming readers
        // consume lines as they come. On success the caller owns the response and disposes it.
        var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            // On failure the body is read in full for the error message, and the response is
            // disposed here because the caller never receives it.
            var body = await resp.Content.ReadAsStringAsync(ct);
            var msg = ClassifyHttpError(resp, body);
            resp.Dispose();
            throw new HttpRequestException(msg);
        }
        return resp;
    }

    /// <summary>
    /// SSE 스트리밍 청크 무응답 타임아웃 (초). 이 시간 동안 새 토큰이 없으면 중단.
    /// LLM 첫 번째 토큰 생성이 지연되는 상황을 고려해 30초로 설정.
    /// </summary>
    private static readonly TimeSpan ChunkTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// StreamReader.ReadLineAsync에 청크 타임아웃을 적용합니다.
    /// ChunkTimeout 동안 데이터가 없으면 null을 반환합니다.
    /// </summary>
    private static async Task<string?> ReadLineWithTimeoutAsync(StreamReader reader, CancellationToken ct)
    {
        // A fresh linked source per line makes the thirty-second limit apply to the wait for each
        // line, not to the whole stream, while the caller's token still works.
        using var chunkCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        chunkCts.CancelAfter(ChunkTimeout);
        // The exception filter lets a caller cancellation propagate as OperationCanceledException;
        // only the chunk timeout is turned into a null line.
        try
        {
            // ReadLineAsync returns null at end of stream, which the Claude loop treats the same
            // as a timeout.
            return await reader.ReadLineAsync(chunkCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // 사용자 요청이 아닌 타임아웃 → 스트리밍 조기 종료
            LogService.Warn($"스트리밍 청크 타임아웃 ({ChunkTimeout.TotalSeconds}초 무응답)");
            return null;
        }
    }

    /// <summary>JSON 파싱 + 안전한 에러 처리.</summary>
    private static string SafeParseJson(string json, Func<JsonElement, string> extractor, string context)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);

            // Gemini/OpenAI 에러 응답 체크
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                // A successful status can still carry an error object. Its message, or the raw
                // element text when it has none, becomes an HttpRequestException that the catches
                // below do not intercept.
                var errMsg = err.TryGetProperty("message", out var m) ? m.GetString() : err.ToString();
                throw new HttpRequestException($"[{context}] API 에러: {errMsg}");
            }

            // Extractors use GetProperty, so a missing field throws KeyNotFoundException, which is
            // caught below; other exceptions from the extractor pass through.
            return extractor(doc.RootElement);
        }
        catch (JsonException ex)
        {
            // The preview keeps the first 200 characters and adds an ellipsis, so a 350-character
            // body shows 200 characters plus …, while a 120-character body is shown whole.
            var preview = json.Length > 200 ? json[..200] + "…" : json;
            throw new InvalidOperationException(
                $"[{context}] 응답 형식 오류 — 예상하지 못한 JSON 형식입니다.\n" +
                $"파싱 오류: {ex.Message}\n응답 미리보기: {preview}");
        }
        catch (KeyNotFoundException)
        {
            var preview = json.Length > 200 ? json[..200] + "…" : json;
            throw new InvalidOperationException(
                $"[{context}] 응답에 필요한 필드가 없습니다.\n응답 미리보기: {preview}");
        }
    }

    /// <summary>
    /// HTTP 상태 코드를 한국어 설명 + 서버 상세 메시지 포함해 반환합니다.
    /// 서버가 응답 본문에 반환한 실제 에러 메시지를 추출하여 사용자에게 노출합니다.
    /// </summary>
    private static string ClassifyHttpError(HttpResponseMessage resp, string? body = null)
    {
        var code = (int)resp.StatusCode;

        // 서버 본문에서 실제 에러 메시지 추출 시도
        var serverDetail = "";
        // The body is optional; TestConnectionAsync calls without it, so its messages carry only
        // the status description.
        if (!string.IsNullOrEmpty(body))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // OpenAI/vLLM 형식: { "error": { "message": "..." } }
                // Anthropic 형식:   { "error": { "type": "...", "message": "..." } }
                if (root.TryGetProperty("error", out var errEl))
                {
                    // Handles both an error object with a message and a bare error string; any
                    // other shape leaves the detail empty.
                    if (errEl.ValueKind == JsonValueKind.Object &&
                        errEl.TryGetProperty("message", out var msgEl))
                        serverDetail = msgEl.GetString() ?? "";
                    else if (errEl.ValueKind == JsonValueKind.String)
                        serverDetail = errEl.GetString() ?? "";
                }
            }
            catch { /* JSON 파싱 실패 시 무시 — 본문이 JSON이 아닐 수 있음 */ }
        }

        // For a 429 whose body is {"error":{"message":"quota"}}, the result is the 429
        // description, a newline, then 상세: quota. An unlisted code such as 418 gives HTTP 418 오류.
        var desc = code switch
        {
            400 => "잘못된 요청 — 모델 이름이나 요청 형식을 확인하세요",
            401 => "인증 실패 — API 키가 유효하지 않습니다",
            403 => "접근 거부 — API 키 권한을 확인하세요",
            404 => "모델을 찾을 수 없습니다 — 모델 이름을 확인하세요",
            429 => "요청 한도 초과 — 잠시 후 다시 시도하세요",
            500 => "서버 내부 오류 — LLM 서버 상태를 확인하세요",
            502 or 503 => "서버 일시 장애 — 잠시 후 다시 시도하세요",
            _ => $"HTTP {code} 오류"
        };

        // 서버 상세 메시지가 있으면 다음 줄에 덧붙임
        return string.IsNullOrEmpty(serverDetail)
            ? desc
            : $"{desc}\n상세: {serverDetail}";
    }

    /// <summary>
    /// Serializes with default options, so anonymous-type property names such as max_tokens or
    /// inlineData are sent exactly as written.
    /// </summary>
    private static StringContent JsonContent(object body)
        => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    // ─── 토큰 사용량 파싱 ──────────────────────────────────────────────────────

    /// <summary>Ollama 응답에서 토큰 사용량 추출 (prompt_eval_count + eval_count).</summary>
    private void TryParseOllamaUsage(JsonElement root)
    {
        try
        {
            var promptTokens = root.TryGetProperty("prompt_eval_count", out var p) ? p.GetInt32() : 0;
            var evalTokens   = root.TryGetProperty("eval_count",        out var e) ? e.GetInt32() : 0;
            // Missing counts default to zero, and LastTokenUsage is replaced only if at least one
            // count is positive, so a streamed line without counts cannot wipe an earlier value.
            // GetInt32 throws for non-numbers or values beyond Int32, and the catch absorbs that.
            if (promptTokens > 0 || evalTokens > 0)
                LastTokenUsage = new TokenUsage(promptTokens, evalTokens);
        }
        catch { /* 파싱 실패 시 무시 — 토큰 미터 기능 보조적 */ }
    }

    /// <summary>OpenAI 호환 응답에서 토큰 사용량 추출 (usage.prompt_tokens + usage.completion_tokens).</summary>
    private void TryParseOpenAiUsage(JsonElement root)
    {
        try
        {
            // Chunks without usage return early and leave the last recorded counts in place.
            if (!root.TryGetProperty("usage", out var usage)) return;
            var promptTokens     = usage.TryGetProperty("prompt_tokens",     out var p) ? p.GetInt32() : 0;
            var completionTokens = usage.TryGetProperty("completion_tokens", out var c) ? c.GetInt32() : 0;
            if (promptTokens > 0 || completionTokens > 0)
                LastTokenUsage = new TokenUsage(promptTokens, completionTokens);
        }
        catch { /* 파싱 실패 시 무시 — 토큰 미터 기능 보조적 */ }
    }

    /// <summary>Gemini 응답에서 토큰 사용량 추출 (usageMetadata.promptTokenCount + usageMetadata.candidatesTokenCount).</summary>
    private void TryParseGeminiUsage(JsonElement root)
    {
        try
        {
            // Every event that carries usageMetadata with a positive count overwrites the previous
            // value, so the last such event wins.
            if (!root.TryGetProperty("usageMetadata", out var meta)) return;
            var promptTokens   = meta.TryGetProperty("promptTokenCount",   out var p) ? p.GetInt32() : 0;
            var candidateTokens = meta.TryGetProperty("candidatesTokenCount", out var c) ? c.GetInt32() : 0;
            if (promptTokens > 0 || candidateTokens > 0)
                LastTokenUsage = new TokenUsage(promptTokens, candidateTokens);
        }
        catch { /* 파싱 실패 시 무시 — 토큰 미터 기능 보조적 */ }
    }

    /// <summary>Claude 응답에서 토큰 사용량 추출 (usage.input_tokens + usage.output_tokens).</summary>
    private void TryParseClaudeUsage(JsonElement root)
    {
        try
        {
            if (!root.TryGetProperty("usage", out var usage)) return;
            // Claude's non-streaming reply keeps usage at the top level. The element parser is
            // shared with the tool-calling path, which passes the usage element directly.
            TryParseClaudeUsageFromElement(usage);
        }
        catch { /* 파싱 실패 시 무시 — 토큰 미터 기능 보조적 */ }
    }

    /// <summary>Claude usage 요소(input_tokens, output_tokens)에서 토큰 추출.</summary>
    private void TryParseClaudeUsageFromElement(JsonElement usage)
    {
        try
        {
            var inputTokens  = usage.TryGetProperty("input_tokens",  out var i) ? i.GetInt32() : 0;
            var outputTokens = usage.TryGetProperty("output_tokens", out var o) ? o.GetInt32() : 0;
            if (inputTokens > 0 || outputTokens > 0)
                LastTokenUsage = new TokenUsage(inputTokens, outputTokens);
        }
        catch { /* 파싱 실패 시 무시 — 토큰 미터 기능 보조적 */ }
    }

    /// <summary>
    /// Disposes the client owned by this instance, so later requests through it fail.
    /// </summary>
    public void Dispose() => _http.Dispose();

    // ContentBlock — Claude 응답의 tool_use 블록을 나타냄
    public class ContentBlock
    {
        /// <summary>
        /// Text blocks fill only Text; tool_use blocks fill ToolName, ToolId and ToolInput and
        /// leave Text empty.
        /// </summary>
        public string Type { get; init; } = "text";  // "text" or "tool_use"
        public string Text { get; init; } = "";
        public string ToolName { get; init; } = "";
        public string ToolId { get; init; } = "";
        /// <summary>
        /// Holds a cloned element, so it stays valid after the parsed response document is
        /// disposed. It is null when the model sent no arguments or they could not be parsed.
        /// </summary>
        public JsonElement? ToolInput { get; init; }
    }

    // ─── Function Calling / Tool Use ──────────────────────────────────────────

    /// <summary>
    /// Tool 정의를 포함한 요청을 전송하고 ContentBlock 목록을 반환합니다.
    /// </summary>
    public async Task<List<ContentBlock>> SendWithToolsAsync(
        List<ChatMessage> messages,
        IReadOnlyCollection<IAgentTool> tools,
        CancellationToken ct = default)
    {
        var service = ResolveService();

        List<ContentBlock> blocks;
        // Ollama and vLLM share the OpenAI-style path, which picks the Ollama URL itself. Unlike
        // plain sends, an unrecognised service throws NotSupportedException instead of defaulting
        // to Ollama.
        switch (service.ToLowerInvariant())
        {
            case "claude":
                blocks = await SendClaudeWithToolsAsync(messages, tools, ct);
                break;
            case "gemini":
                blocks = await SendGeminiWithToolsAsync(messages, tools, ct);
                break;
            case "ollama":
            case "vllm":
                blocks = await SendOpenAiWithToolsAsync(messages, tools, ct);
                break;
            default:
                throw new NotSupportedException($"서비스 '{service}'는 아직 Function Calling을 지원하지 않습니다.");
        }
        return blocks;
    }

    /// <summary>Tool 실행 결과를 messages에 추가하는 헬퍼.</summary>
    public static ChatMessage CreateToolResultMessage(string toolId, string toolName, string result)
    {
        // ChatMessage Content에 tool_result 정보를 JSON으로 인코딩
        var payload = JsonSerializer.Serialize(new { type = "tool_result", tool_use_id = toolId, tool_name = toolName, content = result });
        // System.Text.Json writes the anonymous properties in declaration order and without
        // spaces, so the content starts with {"type":"tool_result", the prefix the tool-body
        // builders test. tool_name is kept because the Gemini path answers by function name, while
        // the Claude and OpenAI paths use tool_use_id.
        return new ChatMessage { Role = "user", Content = payload, Timestamp = DateTime.Now };
    }

    // ─── Claude Function Calling ──────────────────────────────────────────────

    private async Task<List<ContentBlock>> SendClaudeWithToolsAsync(
        List<ChatMessage> messages, IReadOnlyCollection<IAgentTool> tools, CancellationToken ct)
    {
        // The key comes from the shared ApiKey setting, as for plain Claude calls.
        var apiKey = _settings.Settings.Llm.ApiKey;
        if (string.IsNullOrEmpty(apiKey)) throw new InvalidOperationException("Claude API 키가 없습니다");

        var body  = BuildClaudeToolBody(messages, tools);
        var json  = JsonSerializer.Serialize(body);

        using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        req.Headers.Add("x-api-key", apiKey);
        req.Headers.Add("anthropic-version", "2023-06-01");

        // There is no retry here; a failing status throws with the classified message and server
        // detail.
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(ClassifyHttpError(resp, err));
        }

        var respJson = await resp.Content.ReadAsStringAsync(ct);
        var blocks   = new List<ContentBlock>();

        // Parsed directly rather than through SafeParseJson, so malformed JSON surfaces as a
        // JsonException.
        using var doc  = JsonDocument.Parse(respJson);
        if (doc.RootElement.TryGetProperty("usage", out var usageEl))
            TryParseClaudeUsageFromElement(usageEl);
        if (doc.RootElement.TryGetProperty("content", out var content))
        {
            // Blocks keep the order the model produced; block types other than text and tool_use
            // are ignored.
            foreach (var item in content.EnumerateArray())
            {
                var type = item.TryGetProperty("type", out var tp) ? tp.GetString() : "";
                if (type == "text")
                {
                    blocks.Add(new ContentBlock
                    {
                        Type = "text",
                        Text = item.TryGetProperty("text", out var txt) ? txt.GetString() ?? "" : ""
                    });
                }
                else if (type == "tool_use")
                {
                    // input is cloned because the document is disposed when the method returns.
                    blocks.Add(new ContentBlock
                    {
                        Type = "tool_use",
                        ToolName  = item.TryGetProperty("name",  out var tn)  ? tn.GetString() ?? "" : "",
                        ToolId    = item.TryGetProperty("id",    out var tid) ? tid.GetString() ?? "" : "",
                        ToolInput = item.TryGetProperty("input", out var inp) ? inp.Clone() : null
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
            // System messages are dropped from the list, but the first one becomes the system
            // field further down.
            if (m.Role == "system") continue;

            // 1) tool 실행 결과 메시지 (JSON-in-content 형식)
            if (m.Role == "user" && m.Content.StartsWith("{\"type\":\"tool_result\""))
            {
                // A user message whose content starts with the tool_result JSON prefix becomes a
                // tool_result content block. If the JSON fails to parse, control falls through and
                // the message is sent as plain text.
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
                                // tool_use_id links this result to the tool_use block with the
                                // same id in the preceding assistant message.
                                type        = "tool_result",
                                tool_use_id = root.TryGetProperty("tool_use_id", out var tid) ? tid.GetString() : "",
                                content     = root.TryGetProperty("content",     out var res) ? res.GetString() : ""
                            }
                        }
                    });
                    continue;
                }
                catch { /* JSON 파싱 실패 시 일반 메시지로 폴백 */ }
            }

            // 2) 이전 응답의 tool_use 블록 재현 (_tool_use_blocks 형식)
            if (m.Role == "assistant" && m.Content.StartsWith("{\"_tool_use_blocks\""))
            {
                // An assistant message starting with the _tool_use_blocks prefix is rebuilt as
                // native text and tool_use blocks. A parse error, or valid JSON without that
                // property, falls through to a plain text message.
                try
                {
                    using var doc = JsonDocument.Parse(m.Content);
                    if (doc.RootElement.TryGetProperty("_tool_use_blocks", out var blocksEl))
                    {
                        var apiBlocks = new List<object>();
                        foreach (var blk in blocksEl.EnumerateArray())
                        {
                            var blkType = blk.TryGetProperty("type", out var bt) ? bt.GetString() : "";
                            if (blkType == "text")
                            {
                                apiBlocks.Add(new
                                {
                                    type = "text",
                                    text = blk.TryGetProperty("text", out var t) ? t.GetString() ?? "" : ""
                                });
                            }
                            else if (blkType == "tool_use")
                            {
                                // A missing input is sent as an empty object.
                                apiBlocks.Add(new
                                {
                                    type  = "tool_use",
                                    id    = blk.TryGetProperty("id",    out var bid)  ? bid.GetString() ?? "" : "",
                                    name  = blk.TryGetProperty("name",  out var bn)   ? bn.GetString() ?? "" : "",
                                    input = blk.TryGetProperty("input", out var binp) ? (object)binp.Clone() : (object)new { }
                                });
                            }
                        }
                        msgList.Add(new { role = "assistant", content = apiBlocks });
                        continue;
                    }
                }
                catch { /* JSON 파싱 실패 시 일반 메시지로 폴백 */ }
            }

            // On this path only user messages carry images, and images come before the text, as in
            // BuildClaudeBody.
            if (m.Images?.Count > 0 && m.Role == "user")
            {
                var parts = new List<object>();
                foreach (var image in m.Images)
                    parts.Add(new { type = "image", source = new { type = "base64", media_type = image.MimeType, data = image.Base64 } });
                parts.Add(new { type = "text", text = m.Content });
                msgList.Add(new { role = m.Role, content = parts });
            }
            else
                msgList.Add(new { role = m.Role, content = m.Content });
        }

        // Each tool becomes a Claude tool with an object input_schema. Property types stay
        // lower-case, and required is passed as the tool declares it.
        var toolDefs = tools.Select(t => new
        {
            name        = t.Name,
            description = t.Description,
            input_schema = new
            {
                type       = "object",
                properties = t.Parameters.Properties.ToDictionary(
                    kv => kv.Key, kv => BuildPropertySchema(kv.Value, upperCaseType: false)),
                required = t.Parameters.Required
            }
        }).ToArray();

        // A system message from the list takes precedence over the file prompt here, unlike
        // BuildClaudeBody, which uses only the file prompt.
        var systemPrompt = messages.FirstOrDefault(m => m.Role == "system")?.Content ?? _systemPrompt;
        var model = ResolveModel();
        // tool_use 성공률을 높이기 위해 max_tokens를 최소 4096 이상으로 보장한다.
        // (MaxContextTokens 설정값이 4096 미만으로 설정된 경우 tool_use 블록이 생성되기 전에 잘려 실패)
        var toolUseMaxTokens = Math.Max(llm.MaxContextTokens, 4096);
        // With the floor above, a MaxContextTokens of 2048 sends 4096, while 8192 is kept as is.
        // The system field is omitted entirely when neither source supplies a prompt.
        if (!string.IsNullOrEmpty(systemPrompt))
        {
            return new
            {
                model,
                max_tokens  = toolUseMaxTokens,
                temperature = llm.Temperature,
                system      = systemPrompt,
                messages    = msgList,
                tools       = toolDefs,
                stream      = false
            };
        }

        return new
        {
            model,
            max_tokens  = toolUseMaxTokens,
            temperature = llm.Temperature,
            messages    = msgList,
            tools       = toolDefs,
            stream      = false
        };
    }

    // ─── Gemini Function Calling ──────────────────────────────────────────────

    private async Task<List<ContentBlock>> SendGeminiWithToolsAsync(
        List<ChatMessage> messages, IReadOnlyCollection<IAgentTool> tools, CancellationToken ct)
    {
        var llm    = _settings.Settings.Llm;
        // Uses the Gemini-specific key; an empty one throws before any request.
        var apiKey = ResolveApiKeyForService("gemini");
        if (string.IsNullOrEmpty(apiKey)) throw new InvalidOperationException("Gemini API 키가 없습니다");

        var body = BuildGeminiToolBody(messages, tools);
        var json = JsonSerializer.Serialize(body);
        var model = ResolveModel();
        // Calls the non-streaming generateContent method, with the model in the path and the key
        // in the query string.
        var url  = $"https://generativelanguage.googleapis.com/v1beta/models/{model}:generateContent?key={apiKey}";

        var content = new StringContent(json, Encoding.UTF8, "application/json");
        // There is no retry here; failures carry the raw status and body rather than the
        // classified description used elsewhere.
        using var resp = await _http.PostAsync(url, content, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Gemini API 오류 ({resp.StatusCode}): {err}");
        }

        var respJson = await resp.Content.ReadAsStringAsync(ct);
        var blocks  = new List<ContentBlock>();

        using var doc  = JsonDocument.Parse(respJson);
        // Usage is recorded before the candidates are read, and only the first candidate is used.
        TryParseGeminiUsage(doc.RootElement);
        if (doc.RootElement.TryGetProperty("candidates", out var cands) &&
            cands.GetArrayLength() > 0)
        {
            var candidate = cands[0];
            if (candidate.TryGetProperty("content", out var ct2) &&
                ct2.TryGetProperty("parts", out var parts))
            {
                foreach (var part in parts.EnumerateArray())
                {
                    // A part with text becomes a text block even if it has other fields; parts
                    // with a functionCall become tool_use blocks.
                    if (part.TryGetProperty("text", out var txt))
                    {
                        blocks.Add(new ContentBlock { Type = "text", Text = txt.GetString() ?? "" });
                    }
                    else if (part.TryGetProperty("functionCall", out var fc))
                    {
                        // Gemini function calls carry no id, so the id is the first 12 hex digits
                        // of a new GUID in N format. Results are later matched by tool name, not
                        // by this id.
                        blocks.Add(new ContentBlock
                        {
                            Type      = "tool_use",
                            ToolName  = fc.TryGetProperty("name", out var fn) ? fn.GetString() ?? "" : "",
                            ToolId    = Guid.NewGuid().ToString("N")[..12],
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
        var llm = _settings.Settings.Llm;
        var contents = new List<object>();
        foreach (var m in messages)
        {
            // System messages are left out of contents; the first one goes to systemInstruction at
            // the end, and the file prompt is not used on this path.
            if (m.Role == "system") continue;

            // "assistant" → "model" 역할 변환 (Gemini API 스펙)
            var geminiRole = m.Role == "assistant" ? "model" : "user";

            // tool 실행 결과 메시지 (JSON-in-content 형식) → functionResponse 파트로 변환
            if (m.Role == "user" && m.Content.StartsWith("{\"type\":\"tool_result\""))
            {
                // A tool result becomes a function-role entry whose functionResponse is named
                // after the tool and wraps the result text as response.content. A parse failure
                // falls through to a plain user message.
                try
                {
                    using var doc = JsonDocument.Parse(m.Content);
                    var root = doc.RootElement;
                    var toolName = root.TryGetProperty("tool_name", out var tn) ? tn.GetString() ?? "" : "";
                    var resultContent = root.TryGetProperty("content", out var rc) ? rc.GetString() ?? "" : "";
                    contents.Add(new
                    {
                        role  = "function",
                        parts = new object[]
                        {
                            new { functionResponse = new { name = toolName, response = new { content = resultContent } } }
                        }
                    });
                    continue;
                }
                catch { /* JSON 파싱 실패 시 일반 메시지로 폴백 */ }
            }

            // 이전 응답의 tool_use 블록 재현 (_tool_use_blocks 형식)
            if (m.Role == "assistant" && m.Content.StartsWith("{\"_tool_use_blocks\""))
            {
                // Replayed assistant tool calls become a model entry with text and functionCall
                // parts, and missing args are sent as an empty object.
                try
                {
                    using var doc = JsonDocument.Parse(m.Content);
                    if (doc.RootElement.TryGetProperty("_tool_use_blocks", out var blocksEl))
                    {
                        var geminiParts = new List<object>();
                        foreach (var blk in blocksEl.EnumerateArray())
                        {
                            var blkType = blk.TryGetProperty("type", out var bt) ? bt.GetString() : "";
                            if (blkType == "text")
                            {
                                geminiParts.Add(new { text = blk.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "" });
                            }
                            else if (blkType == "tool_use")
                            {
                                geminiParts.Add(new
                                {
                                    functionCall = new
                                    {
                                        name = blk.TryGetProperty("name", out var gn) ? gn.GetString() ?? "" : "",
                                        args = blk.TryGetProperty("input", out var ga) ? (object)ga.Clone() : (object)new { }
                                    }
                                });
                            }
                        }
                        contents.Add(new { role = "model", parts = geminiParts });
                        continue;
                    }
                }
                catch { /* JSON 파싱 실패 시 일반 메시지로 폴백 */ }
            }

            // Images follow the text for user messages; every other message becomes a single text
            // part under the mapped role.
            if (m.Images?.Count > 0 && m.Role == "user")
            {
                var parts = new List<object> { new { text = m.Content } };
                foreach (var image in m.Images)
                    parts.Add(new { inlineData = new { mimeType = image.MimeType, data = image.Base64 } });
                contents.Add(new { role = geminiRole, parts });
            }
            else
                contents.Add(new { role = geminiRole, parts = new[] { new { text = m.Content } } });
        }

        // Gemini's schema here uses upper-case type names: the object type is OBJECT, and every
        // property type is upper-cased, so string becomes STRING.
        var funcDefs = tools.Select(t => new
        {
            name        = t.Name,
            description = t.Description,
            parameters  = new
            {
                type       = "OBJECT",
                properties = t.Parameters.Properties.ToDictionary(
                    kv => kv.Key, kv => BuildPropertySchema(kv.Value, upperCaseType: true)),
                required = t.Parameters.Required
            }
        }).ToArray();

        var systemMsg = messages.FirstOrDefault(m => m.Role == "system");

        // Gemini API는 body의 최상위 레벨에 tools를 배치해야 한다 (tool_config 래퍼만으로는 부족)
        var body = new Dictionary<string, object?>();
        // A dictionary lets systemInstruction be added only when a system message exists, without
        // needing a second object shape.
        body["contents"] = contents;
        // All declarations go in one tools entry as function_declarations.
        body["tools"] = new[] { new { function_declarations = funcDefs } };
        body["generationConfig"] = new { temperature = llm.Temperature, maxOutputTokens = llm.MaxContextTokens };

        if (systemMsg != null)
            body["systemInstruction"] = new { parts = new[] { new { text = systemMsg.Content } } };

        return body;
    }

    // ─── OpenAI Compatible Function Calling ──────────────────────────────────

    private async Task<List<ContentBlock>> SendOpenAiWithToolsAsync(
        List<ChatMessage> messages, IReadOnlyCollection<IAgentTool> tools, CancellationToken ct)
    {
        var llm = _settings.Settings.Llm;
        var (endpoint, _) = ResolveServerInfo();
        var service = ResolveService();
        // Uses the registered or default endpoint first, then the service's own endpoint setting;
        // for these two services the shared Endpoint is not consulted.
        var url = string.IsNullOrEmpty(endpoint) ? ResolveEndpointForService(service) : endpoint;

        var body = BuildOpenAiToolBody(messages, tools);
        var json = JsonSerializer.Serialize(body);

        // Ollama gets its native chat route and vLLM the OpenAI-compatible route;
        // BuildOpenAiToolBody produces the matching body shape.
        var apiUrl = service.ToLowerInvariant() == "ollama"
            ? $"{url.TrimEnd('/')}/api/chat"
            : $"{url.TrimEnd('/')}/v1/chat/completions";

        using var req = new HttpRequestMessage(HttpMethod.Post, apiUrl);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // Bearer auth, CP4D or key, is applied as for the plain vLLM calls.
        await ApplyAuthHeaderAsync(req, ct);

        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(ct);
            // The full error body is logged, while the exception carries only the extracted detail
            // or up to 500 characters of the body.
            var detail = ExtractErrorDetail(err);
            LogService.Warn($"[ToolUse] {service} API 오류 ({resp.StatusCode}): {err}");

            // 400 Bad Request → 도구 호출 미지원 모델 가능성 → ToolCallNotSupportedException
            if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                // A 400 is raised as ToolCallNotSupportedException, a type distinct from the
                // HttpRequestException used for every other status.
                throw new ToolCallNotSupportedException(
                    $"{service} API 오류 ({resp.StatusCode}): {detail}");
            }
            throw new HttpRequestException($"{service} API 오류 ({resp.StatusCode}): {detail}");
        }

        var respJson = await resp.Content.ReadAsStringAsync(ct);
        var blocks  = new List<ContentBlock>();

        using var doc  = JsonDocument.Parse(respJson);
        var         root = doc.RootElement;
        TryParseOpenAiUsage(root);

        JsonElement choice;
        // Ollama answers with a top-level message and OpenAI-style servers with choices. A first
        // choice lacking message falls back to the root, and a reply with neither yields an empty
        // list.
        if (root.TryGetProperty("message", out var msgEl))   // Ollama /api/chat
            choice = msgEl;
        else if (root.TryGetProperty("choices", out var chs) && chs.GetArrayLength() > 0)
            choice = chs[0].TryGetProperty("message", out var m) ? m : root;
        else
            return blocks;

        // A null, empty or whitespace content adds no text block; GetString returns null for a
        // JSON null.
        if (choice.TryGetProperty("content", out var contentEl))
        {
            var txt = contentEl.GetString();
            if (!string.IsNullOrWhiteSpace(txt))
                blocks.Add(new ContentBlock { Type = "text", Text = txt });
        }

        if (choice.TryGetProperty("tool_calls", out var toolCalls))
        {
            foreach (var tc in toolCalls.EnumerateArray())
            {
                // Calls without a function object are skipped.
                if (!tc.TryGetProperty("function", out var fn)) continue;

                // arguments는 JSON 문자열 또는 객체 모두 수용
                JsonElement? argsElement = null;
                // A string argument is parsed and cloned before its temporary document is
                // disposed, and an object or array is cloned directly. A string that is not valid
                // JSON leaves ToolInput null.
                if (fn.TryGetProperty("arguments", out var argsEl))
                {
                    if (argsEl.ValueKind == JsonValueKind.String)
                    {
                        try
                        {
                            using var argsDoc = JsonDocument.Parse(argsEl.GetString() ?? "{}");
                            argsElement = argsDoc.RootElement.Clone();
                        }
                        catch { argsElement = null; }
                    }
                    else if (argsEl.ValueKind == JsonValueKind.Object || argsEl.ValueKind == JsonValueKind.Array)
                    {
                        argsElement = argsEl.Clone();
                    }
                }

                // A missing or null id is replaced by 12 hex digits from a new GUID, as on the
                // Gemini path.
                blocks.Add(new ContentBlock
                {
                    Type      = "tool_use",
                    ToolName  = fn.TryGetProperty("name", out var tn)   ? tn.GetString() ?? "" : "",
                    ToolId    = tc.TryGetProperty("id",   out var tid) ? tid.GetString() ?? Guid.NewGuid().ToString("N")[..12] : Guid.NewGuid().ToString("N")[..12],
                    ToolInput = argsElement
                });
            }
        }

        return blocks;
    }

    private object BuildOpenAiToolBody(List<ChatMessage> messages, IReadOnlyCollection<IAgentTool> tools)
    {
        var llm = _settings.Settings.Llm;
        var msgList = new List<object>();
        // System messages are not filtered here, so they are sent in the list with their role, and
        // the file prompt is not added.
        foreach (var m in messages)
        {
            // tool 결과 메시지 (OpenAI 표준: role="tool", tool_call_id 필드)
            if (m.Role == "user" && m.Content.StartsWith("{\"type\":\"tool_result\""))
            {
                // A tool result becomes a tool-role message linked to its call by tool_call_id. A
                // missing field throws inside the try, and the message falls back to plain text.
                try
                {
                    using var doc = JsonDocument.Parse(m.Content);
                    var root = doc.RootElement;
                    msgList.Add(new
                    {
                        role         = "tool",
                        tool_call_id = root.GetProperty("tool_use_id").GetString(),
                        content      = root.GetProperty("content").GetString()
                    });
                    continue;
                }
                catch { /* JSON 파싱 실패 시 일반 메시지로 폴백 */ }
            }

            // 이전 응답의 tool_use 블록 → OpenAI는 content: null + tool_calls: [...] 형식
            if (m.Role == "assistant" && m.Content.StartsWith("{\"_tool_use_blocks\""))
            {
                // Replayed tool calls become one assistant message with tool_calls. If there are
                // several text blocks the last one wins, and arguments are sent as the input's raw
                // JSON text.
                try
                {
                    using var doc = JsonDocument.Parse(m.Content);
                    var blocksEl = doc.RootElement.GetProperty("_tool_use_blocks");
                    string? assistantText = null;
                    var toolCallsList = new List<object>();
                    foreach (var blk in blocksEl.EnumerateArray())
                    {
                        var blkType = blk.GetProperty("type").GetString();
                        if (blkType == "text")
                        {
                            assistantText = blk.GetProperty("text").GetString() ?? "";
                        }
                        else if (blkType == "tool_use")
                        {
                            // arguments는 JSON 문자열로 직렬화해 전달 (OpenAI 표준)
                            var argsJson = blk.TryGetProperty("input", out var inpEl)
                                ? inpEl.GetRawText()
                                : "{}";
                            toolCallsList.Add(new
                            {
                                id       = blk.GetProperty("id").GetString() ?? "",
                                type     = "function",
                                function = new
                                {
                                    name      = blk.GetProperty("name").GetString() ?? "",
                                    arguments = argsJson
                                }
                            });
                        }
                    }
                    // OpenAI 표준: tool_calls가 있으면 텍스트가 없을 때 content는 null
                    msgList.Add(new
                    {
                        role       = "assistant",
                        content    = string.IsNullOrEmpty(assistantText) ? (object?)null : assistantText,
                        tool_calls = toolCallsList
                    });
                    continue;
                }
                catch { /* JSON 파싱 실패 시 일반 메시지로 폴백 */ }
            }

            // Here images come before the text, the opposite order from BuildMessageList; both use
            // data URIs.
            if (m.Images?.Count > 0 && m.Role == "user")
            {
                var visionContent = new List<object>();
                foreach (var image in m.Images)
                    visionContent.Add(new { type = "image_url", image_url = new { url = $"data:{image.MimeType};base64,{image.Base64}" } });
                visionContent.Add(new { type = "text", text = m.Content });
                msgList.Add(new { role = m.Role, content = visionContent });
            }
            else
                msgList.Add(new { role = m.Role, content = m.Content });
        }

        // required is added only when the tool declares at least one parameter, so an empty or
        // null list stays out of the schema.
        var toolDefs = tools.Select(t =>
        {
            var parameters = new Dictionary<string, object>
            {
                ["type"]       = "object",
                ["properties"] = t.Parameters.Properties.ToDictionary(
                    kv => kv.Key, kv => BuildPropertySchema(kv.Value, upperCaseType: false))
            };
            // 필수 파라미터가 있을 때만 required 포함
            if (t.Parameters.Required is { Count: > 0 })
                parameters["required"] = t.Parameters.Required;

            return new
            {
                type     = "function",
                function = new
                {
                    name        = t.Name,
                    description = t.Description,
                    parameters
                }
            };
        }).ToArray();

        // The provider is compared case-insensitively, matching the lower-cased route choice in
        // SendOpenAiWithToolsAsync.
        var provider = ResolveService();
        var model = ResolveModel();

        // Ollama는 /api/chat 엔드포인트 사용 — max_tokens 대신 options 객체 사용
        if (provider.Equals("ollama", StringComparison.OrdinalIgnoreCase))
        {
            // Only temperature is sent for Ollama, inside options; the vLLM shape below adds a
            // top-level temperature and a max_tokens cap.
            return new
            {
                model,
                messages  = msgList,
                tools     = toolDefs,
                stream    = false,
                options   = new { temperature = llm.Temperature }
            };
        }

        return new
        {
            model,
            messages    = msgList,
            tools       = toolDefs,
            stream      = false,
            temperature = llm.Temperature,
            // maxContextTokens: vLLM(OpenAI 호환) 요청당 최대 토큰 상한
            max_tokens  = llm.MaxContextTokens
        };
    }

    /// <summary>
    /// ToolProperty를 OpenAI/Claude/Gemini JSON Schema 형식으로 변환합니다.
    /// type 값에 타입에 맞는 대소문자 변환(Gemini는 대문자 필요)을 적용합니다.
    /// </summary>
    private static object BuildPropertySchema(ToolProperty prop, bool upperCaseType)
    {
        // The flag is passed down to nested items, so for Gemini an array of string becomes ARRAY
        // with items of type STRING.
        var jsonType = upperCaseType ? prop.Type.ToUpperInvariant() : prop.Type;
        // An array with Items takes precedence over an enum. An array without Items falls to the
        // enum or plain form and carries no items schema.
        if (prop.Type.Equals("array", StringComparison.OrdinalIgnoreCase) && prop.Items is not null)
            return new
            {
                type        = jsonType,
                description = prop.Description,
                items       = BuildPropertySchema(prop.Items, upperCaseType)
            };
        if (prop.Enum is { Count: > 0 })
            return new
            {
                type        = jsonType,
                description = prop.Description,
                @enum       = prop.Enum
            };
        // The three shapes keep items and enum out of the JSON when they do not apply.
        return new { type = jsonType, description = prop.Description };
    }

    /// <summary>
    /// 에러 응답 본문에서 실제 에러 메시지를 추출합니다.
    /// OpenAI 형식: { "error": { "message": "..." } }
    /// </summary>
    private static string ExtractErrorDetail(string errBody)
    {
        // A blank body gives a fixed Korean placeholder.
        if (string.IsNullOrWhiteSpace(errBody)) return "응답 없음";
        try
        {
            using var doc = JsonDocument.Parse(errBody);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                // Returns error when it is a string, or error.message when it is an object; text
                // found this way is not truncated.
                if (err.ValueKind == JsonValueKind.String)
                    return err.GetString() ?? errBody;
                if (err.ValueKind == JsonValueKind.Object &&
                    err.TryGetProperty("message", out var msg))
                    return msg.GetString() ?? errBody;
            }
        }
        catch { /* JSON 파싱 실패 시 본문 그대로 반환 */ }
        // Bodies that are not JSON or have no recognisable error and are longer than 500
        // characters are cut to 500 plus an ellipsis.
        return errBody.Length > 500 ? errBody[..500] + "…" : errBody;
    }
}
