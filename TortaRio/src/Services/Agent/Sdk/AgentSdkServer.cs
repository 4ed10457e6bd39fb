/*
 * Runs the host protocol: each input line holds one JSON request, which is dispatched by type and
 * answered with one JSON output line echoing its id as requestId. Requests are handled in read
 * order; a UserMessage turn runs while later requests are read, and a new turn first waits for the
 * previous one. Initialize is required before UserMessage. While RunAsync runs, the
 * server also subscribes to the agent's event collection and turns each new event into a message
 * with no requestId. All writes, both replies and events, pass through one semaphore so that lines
 * never interleave.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TortaRio.Models;

namespace TortaRio.Services.Agent.Sdk;

/// <summary>
/// AX Agent SDK 서버. stdin/stdout을 통해 호스트 애플리케이션과 JSON 프로토콜로 통신합니다.
///
/// 프로토콜:
///   요청 (stdin):  { "type": "initialize", "id": "abc123", "payload": { ... } }
///   응답 (stdout): { "type": "initialize_result", "requestId": "abc123", "data": { ... } }
///   이벤트 (stdout): { "type": "tool_use_start", "data": { ... } } (request에 종속되지 않는 이벤트)
///
/// Claude Agent SDK의 클라이언트-서버 패턴을 참조하되, stdin/stdout JSON Lines 전송을 사용합니다.
/// </summary>
public class AgentSdkServer : IDisposable
{
    private readonly AgentLoopService _agent;
    private readonly LlmService _llm;
    private readonly ToolRegistry _tools;
    private readonly SettingsService _settings;
    /// <summary>
    /// Filled from the Initialize payload and exposed through AgentRegistry; it lives as long as
    /// the server does.
    /// </summary>
    private readonly AgentTypeRegistry _agentRegistry = new();

    /// <summary>
    /// Non-null only while a UserMessage turn runs. Interrupt, Terminate, Dispose and the end of
    /// the loop all cancel it.
    /// </summary>
    private CancellationTokenSource? _currentTurnCts;
    private Task _currentTurn = Task.CompletedTask;
    private TextReader _input;
    private TextWriter _output;

    /// <summary>
    /// Property names without attributes, such as those of the anonymous Data objects, are written
    /// in camelCase. Enums keep the serializer's default numeric form.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    // 초기화 시 호스트가 등록한 Hook 콜백 ID 목록
    private readonly List<string> _hookCallbacks = new();
    /// <summary>
    /// Set only by a successful Initialize; nothing here resets it, so a second Initialize is
    /// always refused.
    /// </summary>
    private bool _initialized;
    private string? _sessionId;

    // 다중 송신이 가능하므로 출력 쓰기를 lock으로 보호
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public AgentSdkServer(
        AgentLoopService agent,
        LlmService llm,
        ToolRegistry tools,
        SettingsService settings,
        TextReader? input = null,
        TextWriter? output = null)
    {
        _agent = agent;
        _llm = llm;
        _tools = tools;
        _settings = settings;
        // Without explicit streams, the server talks over the process's standard input and output.
        _input = input ?? Console.In;
        _output = output ?? Console.Out;
    }

    /// <summary>
    /// 서버 메인 루프. stdin에서 요청을 읽고 stdout으로 응답합니다.
    /// </summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        // AgentEvents 구독: 에이전트 이벤트를 SDK 메시지로 변환하여 출력
        _agent.Events.CollectionChanged += OnAgentEvent;

        // The handler is detached in finally, so events raised after the loop ends are no longer
        // written.
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // ReadLineAsync is not given ct, so cancellation is only seen after the next line
                // or the end of input arrives.
                var line = await _input.ReadLineAsync();
                if (line is null) break; // EOF — 정상 종료

                SdkControlRequest? request;
                try
                {
                    // A line containing JSON null deserializes to null and is skipped. Malformed
                    // JSON gets a PARSE_ERROR with no requestId, because no id could be read.
                    request = JsonSerializer.Deserialize<SdkControlRequest>(line, _jsonOptions);
                    if (request is null) continue;
                }
                catch (JsonException jex)
                {
                    await SendErrorAsync("PARSE_ERROR", "JSON 파싱 실패: " + jex.Message);
                    continue;
                }

                try
                {
                    await HandleRequestAsync(request, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    // Any handler failure other than cancellation from ct is reported against the
                    // request's id, and the loop keeps reading.
                    await SendErrorAsync("HANDLER_ERROR", ex.Message, request.Id);
                }
            }
            // A turn still running at the end of input is finished before the loop returns.
            await _currentTurn;
        }
        finally
        {
            _agent.Events.CollectionChanged -= OnAgentEvent;
            // Stops any turn still running when the loop ends.
            _currentTurnCts?.Cancel();
        }
    }

    // ──────────────────────────────────────────────────────
    //  요청 핸들러
    // ──────────────────────────────────────────────────────

    private async Task HandleRequestAsync(SdkControlRequest request, CancellationToken ct)
    {
        // Each case is awaited except a UserMessage turn, which runs while later requests such as
        // Interrupt are read; a new turn waits for the previous one to complete.
        switch (request.Type)
        {
            case SdkControlRequestType.Initialize:
                await HandleInitializeAsync(request, ct);
                break;

            case SdkControlRequestType.UserMessage:
                await _currentTurn;
                _currentTurn = RunUserMessageTurnAsync(request, ct);
                break;

            case SdkControlRequestType.SetModel:
                HandleSetModel(request);
                break;

            case SdkControlRequestType.SetPermissionMode:
                HandleSetPermissionMode(request);
                break;

            case SdkControlRequestType.Interrupt:
                HandleInterrupt(request);
                break;

            case SdkControlRequestType.GetContextUsage:
                await HandleGetContextUsageAsync(request);
                break;

            case SdkControlRequestType.Terminate:
                // Cancels any running turn and acknowledges it, but the loop keeps reading; only
                // end of input or ct stops it.
                _currentTurnCts?.Cancel();
                // Notifications carry a data object with a single camelCase "text" field.
                await SendMessageAsync(new SdkMessage
                {
                    Type = SdkMessageType.Notification,
                    RequestId = request.Id,
                    Data = new { Text = "세션 종료됨" }
                });
                break;

            case SdkControlRequestType.CanUseToolResponse:
                break;

            default:
                await SendErrorAsync("UNKNOWN_REQUEST", $"알 수 없는 요청 타입: {request.Type}", request.Id);
                break;
        }
    }

    private async Task HandleInitializeAsync(SdkControlRequest request, CancellationToken ct)
    {
        if (_initialized)
        {
            await SendErrorAsync("ALREADY_INITIALIZED", "세션이 이미 초기화되었습니다.", request.Id);
            return;
        }

        // With no payload, every override below is skipped and only a session id is issued.
        SdkInitializePayload? payload = null;
        if (request.Payload.HasValue)
            payload = JsonSerializer.Deserialize<SdkInitializePayload>(
                request.Payload.Value.GetRawText(), _jsonOptions);

        // Takes the first 12 of the 32 hex characters in the dashless "N" form of a new GUID.
        _sessionId = Guid.NewGuid().ToString("N").Substring(0, 12);

        // LLM 설정 override
        var llmSettings = _settings.Settings.Llm;
        // Each override applies only when present and non-empty. MaxTurns must be positive, so 0
        // or a negative value keeps the current limit.
        if (!string.IsNullOrEmpty(payload?.WorkFolder))
            llmSettings.WorkFolder = payload.WorkFolder;
        if (!string.IsNullOrEmpty(payload?.Model))
            llmSettings.Model = payload.Model;
        if (payload?.MaxTurns is > 0)
            llmSettings.MaxAgentIterations = payload.MaxTurns.Value;
        // An empty list still replaces the disabled set, since only null is skipped.
        if (payload?.DisabledTools is not null)
            llmSettings.DisabledTools = payload.DisabledTools;

        // 커스텀 에이전트 등록
        if (payload?.CustomAgents is not null)
            foreach (var agent in payload.CustomAgents)
                _agentRegistry.Register(agent);

        // Hook 콜백 등록
        if (payload?.HookCallbacks is not null)
            _hookCallbacks.AddRange(payload.HookCallbacks);

        // Reached only if every registration succeeded. If a custom agent has a blank name,
        // Register throws and the loop reports HANDLER_ERROR. Initialize can then be retried, but
        // settings and agents applied before the throw remain.
        _initialized = true;

        // Reports the model as it stands after overrides, falling back to "unknown", along with
        // every tool name and every registered agent name.
        await SendMessageAsync(new SdkMessage
        {
            Type = SdkMessageType.InitializeResult,
            RequestId = request.Id,
            Data = new
            {
                SessionId = _sessionId,
                Model = llmSettings.Model ?? "unknown",
                ToolNames = _tools.All.Select(t => t.Name).ToList(),
                AgentNames = _agentRegistry.ListAll().Select(a => a.Name).ToList(),
            }
        });
    }

    private async Task HandleUserMessageAsync(SdkControlRequest request, CancellationToken ct)
    {
        if (!_initialized)
        {
            await SendErrorAsync("NOT_INITIALIZED", "먼저 Initialize 요청을 보내세요.", request.Id);
            return;
        }

        SdkUserMessagePayload? payload = null;
        if (request.Payload.HasValue)
            payload = JsonSerializer.Deserialize<SdkUserMessagePayload>(
                request.Payload.Value.GetRawText(), _jsonOptions);

        // A missing payload or message field becomes an empty string; that, like whitespace-only
        // text, is rejected with EMPTY_MESSAGE.
        var message = payload?.Message ?? "";
        if (string.IsNullOrWhiteSpace(message))
        {
            await SendErrorAsync("EMPTY_MESSAGE", "메시지가 비어있습니다.", request.Id);
            return;
        }

        // Linked to the server token, so either Interrupt or server cancellation stops the turn.
        _currentTurnCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // The turn is run with this single user message only; no earlier turns are passed in here.
        var messages = new List<ChatMessage>
        {
            new() { Role = "user", Content = message }
        };

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Tool and progress events raised during this call reach the host through OnAgentEvent
            // while the await is pending.
            var response = await _agent.RunAsync(messages, _currentTurnCts.Token);

            sw.Stop();
            // The SessionResult reply echoes the request id and carries the returned text with the
            // elapsed wall-clock milliseconds.
            await SendMessageAsync(new SdkMessage
            {
                Type = SdkMessageType.SessionResult,
                RequestId = request.Id,
                Data = new SdkSessionResultData
                {
                    Response = response,
                    DurationMs = sw.ElapsedMilliseconds,
                }
            });
        }
        catch (OperationCanceledException)
        {
            // Interrupt and server cancellation both end up here and are reported as a
            // notification, not an error.
            await SendMessageAsync(new SdkMessage
            {
                Type = SdkMessageType.Notification,
                RequestId = request.Id,
                Data = new { Text = "턴이 중단되었습니다." }
            });
        }
        catch (Exception ex)
        {
            await SendErrorAsync("AGENT_ERROR", ex.Message, request.Id);
        }
        finally
        {
            // Nulled after disposal, so an Interrupt with no turn running does nothing.
            _currentTurnCts?.Dispose();
            _currentTurnCts = null;
        }
    }

    private async Task RunUserMessageTurnAsync(SdkControlRequest request, CancellationToken ct)
    {
        try
        {
            await HandleUserMessageAsync(request, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            await SendErrorAsync("HANDLER_ERROR", ex.Message, request.Id);
        }
    }

    private void HandleSetModel(SdkControlRequest request)
    {
        if (request.Payload.HasValue && request.Payload.Value.TryGetProperty("model", out var modelElement))
        {
            // A JSON null model keeps the current one. A non-string value throws and surfaces as
            // HANDLER_ERROR. A missing payload or property is ignored, and no reply is sent in any
            // case.
            _settings.Settings.Llm.Model = modelElement.GetString() ?? _settings.Settings.Llm.Model;
        }
    }

    private void HandleSetPermissionMode(SdkControlRequest request)
    {
        if (request.Payload.HasValue && request.Payload.Value.TryGetProperty("mode", out var modeEl))
        {
            // A JSON null mode falls back to "Ask". Any other string is stored as given, and like
            // SetModel no reply is sent.
            _settings.Settings.Llm.FilePermission = modeEl.GetString() ?? "Ask";
        }
    }

    private void HandleInterrupt(SdkControlRequest request)
    {
        // Does nothing when no turn is running.
        _currentTurnCts?.Cancel();
    }

    private async Task HandleGetContextUsageAsync(SdkControlRequest request)
    {
        var llm = _settings.Settings.Llm;
        var usage = _llm.LastTokenUsage;
        var maxTokens = llm.MaxContextTokens;
        // Uses the prompt size of the most recent LLM call, or 0 if there has been none.
        var usedTokens = usage?.PromptTokens ?? 0;

        // The percentage truncates: 30,000 prompt tokens against a 120,000 limit gives 25. A zero
        // limit or missing usage gives 0, which avoids dividing by zero.
        await SendMessageAsync(new SdkMessage
        {
            Type = SdkMessageType.Notification,
            RequestId = request.Id,
            Data = new
            {
                MaxTokens = maxTokens,
                UsedTokens = usedTokens,
                CompletionTokens = usage?.CompletionTokens ?? 0,
                UsagePercent = maxTokens > 0 && usage != null
                    ? (int)(100.0 * usage.PromptTokens / maxTokens) : 0,
            }
        });
    }

    // ──────────────────────────────────────────────────────
    //  AgentEvent → SDK 메시지 변환
    // ──────────────────────────────────────────────────────

    private void OnAgentEvent(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only additions are forwarded; removals and resets carry no NewItems.
        if (e.NewItems is null) return;

        foreach (AgentEvent evt in e.NewItems)
        {
            // Event types with no mapping come back null and are dropped.
            var sdkMessage = ConvertAgentEvent(evt);
            if (sdkMessage is not null)
            {
                // Fire-and-forget (이벤트 스트림)
                _ = SendMessageAsync(sdkMessage);
            }
        }
    }

    private SdkMessage? ConvertAgentEvent(AgentEvent evt)
    {
        // Messages built here leave RequestId null, which marks them as events rather than
        // replies.
        return evt.Type switch
        {
            AgentEventType.ToolCall => new SdkMessage
            {
                Type = SdkMessageType.ToolUseStart,
                Data = new SdkToolUseStartData
                {
                    ToolName = evt.ToolName,
                    Input = evt.ToolInput,
                }
            },

            AgentEventType.ToolResult => new SdkMessage
            {
                Type = SdkMessageType.ToolResult,
                Data = new SdkToolResultData
                {
                    ToolName = evt.ToolName,
                    Success = evt.Success,
                    Output = evt.Summary,
                    FilePath = evt.FilePath,
                    ElapsedMs = evt.ElapsedMs,
                }
            },

            AgentEventType.Thinking => new SdkMessage
            {
                Type = SdkMessageType.Notification,
                Data = new { Text = evt.Summary }
            },

            AgentEventType.Error => new SdkMessage
            {
                Type = SdkMessageType.Error,
                Data = new SdkErrorData
                {
                    Code = "AGENT_ERROR",
                    Message = evt.Summary,
                }
            },

            _ => null, // 그 외 이벤트는 SDK 메시지로 보내지 않음
        };
    }

    // ──────────────────────────────────────────────────────
    //  송신 헬퍼
    // ──────────────────────────────────────────────────────

    private async Task SendMessageAsync(SdkMessage message)
    {
        // Serialized before taking the lock, so senders only wait on each other for the write and
        // flush.
        var json = JsonSerializer.Serialize(message, _jsonOptions);

        await _writeLock.WaitAsync();
        try
        {
            // Flushing after every line lets the host read each message as soon as it is written.
            await _output.WriteLineAsync(json);
            await _output.FlushAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private Task SendErrorAsync(string code, string message, string? requestId = null)
    {
        // Every error uses the same SdkErrorData shape. requestId stays null for errors not tied
        // to a request, such as parse failures.
        return SendMessageAsync(new SdkMessage
        {
            Type = SdkMessageType.Error,
            RequestId = requestId,
            Data = new SdkErrorData { Code = code, Message = message }
        });
    }

    // ──────────────────────────────────────────────────────
    //  Dispose
    // ──────────────────────────────────────────────────────

    /// <summary>에이전트 타입 레지스트리에 접근합니다.</summary>
    public AgentTypeRegistry AgentRegistry => _agentRegistry;

    public void Dispose()
    {
        // Dispose does not unsubscribe from agent events; the finally block in RunAsync does that.
        _currentTurnCts?.Cancel();
        _currentTurnCts?.Dispose();
        _writeLock.Dispose();
    }
}
