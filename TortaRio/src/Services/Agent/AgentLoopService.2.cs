/*
 * Runs an agent loop. Each pass sends the conversation and the active tools to the LLM, runs any
 * tool_use blocks it returns, and appends their results as tool_result messages. The loop ends
 * when a response has no tool calls, the iteration budget is used up, the user cancels, or an
 * error or fallback returns early. RunAsync owns the control flow: an optional plan-first call
 * with approval, a pause gate, context condensing, tool fallbacks, parallel read-only calls,
 * per-call approval, hooks, verification and retry counting. Every progress item goes through
 * EmitEvent. Document requests get extra fallbacks, limited by a flag that is reset for each
 * request.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using TortaRio.Models;

namespace TortaRio.Services.Agent;

/// <summary>에이전트 루프: LLM 호출 → tool_use → 도구 실행 → tool_result → 반복.</summary>
public class AgentLoopService
{
    /// <summary>
    /// LLM client. The loop uses it for tool-enabled calls, for plain-text calls (plans, fallbacks,
    /// scaffold filling) and for context condensing. After each tool runs, the loop reads its
    /// LastTokenUsage to fill the statistics.
    /// </summary>
    private readonly LlmService _llm;
    /// <summary>
    /// Tools are looked up by name for execution. GetActiveTools receives the disabled-tool list
    /// from settings on every iteration and in verification, so each LLM request is built from that
    /// filtered set.
    /// </summary>
    private readonly ToolRegistry _tools;
    /// <summary>
    /// The loop reads settings at run start and re-reads them in EmitEvent for every event, so a
    /// change to AgentLogLevel affects events emitted later in the same run.
    /// </summary>
    private readonly SettingsService _settings;

    /// <summary>
    /// Set at the start of RunAsync and cleared in its finally block, on every exit path.
    /// PauseAsync does nothing while it is false, and a second RunAsync call throws while it is
    /// true.
    /// </summary>
    public bool IsRunning { get; private set; }
    /// <summary>
    /// Grows only through EmitEvent, on the dispatcher when one is set. Nothing in this class
    /// clears it between runs.
    /// </summary>
    public ObservableCollection<AgentEvent> Events { get; } = new();

    /// <summary>현재 활성 탭 ("Cowork" 또는 "Code"). 루프 시작 시 설정.</summary>
    public string ActiveTab { get; set; } = "Chat";

    /// <summary>UI 스레드에서 이벤트를 추가하기 위한 디스패치 콜백. ChatWindow에서 설정.</summary>
    public Action<Action>? Dispatcher { get; set; }

    /// <summary>파일 쓰기 허가 콜백. UI에서 설정.</summary>
    public Func<string, string, Task<bool>>? AskPermissionCallback { get; set; }

    /// <summary>ask_user 도구용 사용자 응답 콜백. UI에서 설정.</summary>
    public Func<string, List<string>, string, Task<string>>? UserAskCallback { get; set; }

    /// <summary>에이전트 일시정지 상태.</summary>
    public bool IsPaused { get; private set; }

    /// <summary>에이전트 이벤트 발생 알림.</summary>
    public event Action<AgentEvent>? EventOccurred;

    /// <summary>Decision 메시지 UI 처리용 콜백. ChatWindow에서 설정.</summary>
    public Func<string, List<string>, Task<string>>? UserDecisionCallback { get; set; }

    /// <summary>현재 대화의 영속 ID (감사 로그용).</summary>
    private string _conversationId = "";

    /// <summary>일시정지/재개 시그널.</summary>
    private readonly SemaphoreSlim _pauseSemaphore = new(1, 1);

    public AgentLoopService(LlmService llm, ToolRegistry tools, SettingsService settings)
    {
        _llm = llm;
        _tools = tools;
        _settings = settings;
    }

    /// <summary>에이전트 실행을 일시정지합니다.</summary>
    public async Task PauseAsync()
    {
        // Pausing is ignored when the agent is not running or is already paused. This keeps the
        // slot from being taken twice by the same caller.
        if (IsPaused || !IsRunning) return;
        // If the loop is between its own wait and release, this await finishes once the loop
        // releases. ConfigureAwait(false) means the event below may be raised off the UI thread,
        // so it goes through Dispatcher.
        await _pauseSemaphore.WaitAsync().ConfigureAwait(false);
        IsPaused = true;
        EmitEvent(AgentEventType.Paused, "", "에이전트가 일시정지되었습니다");
    }

    /// <summary>일시정지된 에이전트를 재개합니다.</summary>
    public void Resume()
    {
        // Clearing the flag first means a later PauseAsync can take the slot again. An extra
        // Release is swallowed, so calling Resume after the finally block has already released
        // does not throw.
        if (!IsPaused) return;
        IsPaused = false;
        try { _pauseSemaphore.Release(); }
        catch (SemaphoreFullException) { }
        EmitEvent(AgentEventType.Resumed, "", "에이전트가 재개되었습니다");
    }

    /// <summary>에이전트 루프 실행. 도구 호출이 없을 때까지 반복.</summary>
    public async Task<string> RunAsync(List<ChatMessage> messages, CancellationToken ct = default)
    {
        // Only one run per instance at a time, because the loop, the pause gate and the document
        // fallback flag are all shared instance state.
        if (IsRunning)
            throw new InvalidOperationException("에이전트가 이미 실행 중입니다.");

        IsRunning = true;
        // This flag limits the direct-generation and auto-save fallbacks to one attempt. Resetting
        // it here lets each new request try again.
        _docFallbackAttempted = false; // 요청마다 초기화
        var llm = _settings.Settings.Llm;
        // A zero or negative setting means "use the default". For example, MaxAgentIterations = 0
        // gives a budget of 25. baseMax is kept unchanged so the later budget extensions can be
        // computed from it.
        var baseMax = llm.MaxAgentIterations > 0 ? llm.MaxAgentIterations : 25;
        var maxIterations = baseMax;
        // Consecutive tool failures up to this count get a self-reflection prompt. Past it, the
        // model is told to stop retrying. It defaults to 3.
        int maxRetry = llm.MaxRetryOnError > 0 ? llm.MaxRetryOnError : 3;
        int iteration = 0;
        // The most recent user message drives keyword detection, fallback titles and fallback file
        // names. It is an empty string when there is no user message.
        string userQuery = messages.LastOrDefault(m => m.Role == "user")?.Content ?? "";
        int consecutiveErrors = 0;
        int totalToolCalls = 0;

        // ─── 통계 추적 변수 ───
        var statsStart = DateTime.Now;
        // These counters feed the session record written in the finally block. That record, and
        // the on-screen summary, are produced only when at least one tool call ran.
        int statsSuccessCount = 0;
        int statsFailCount = 0;
        int statsInputTokens = 0;
        int statsOutputTokens = 0;
        var statsUsedTools = new List<string>();

        // 2-pass 단계 진행 추적
        var planSteps = new List<string>();
        // Zero-based index into planSteps. StepStart events report it plus one, so the first step
        // shows as "1 of N".
        int currentStep = 0;
        // Steps are taken only from the first non-empty text response. In "always" mode it is
        // already true before the loop. In "auto" mode, user feedback resets it so the revised
        // plan is parsed again.
        bool planExtracted = false;
        // For example, with retries at 0 the model gets two extra nudges after answering with plan
        // text only. On the third text-only reply the run finishes with that text.
        int planExecutionRetry = 0; // 계획 텍스트만 생성 후 도구 미호출 시 재시도 횟수

        // DocumentPlanTool 후처리 재시도 추적
        bool documentPlanCalled = false;
        // Caps the "call html_create now" nudges after document_plan at two. After that, the
        // app-side generation fallback takes over.
        int postDocumentPlanRetry = 0;
        // Filled by the regexes that run after a successful document_plan call. The
        // direct-generation fallback uses this path and title, and it runs only when a scaffold
        // was extracted.
        string? documentPlanPath = null;   // document_plan에서 추출한 파일 경로
        string? documentPlanTitle = null;  // document_plan에서 추출한 제목
        string? documentPlanScaffold = null; // document_plan의 body 골격 (HTML)

        // "always" makes a separate tool-free planning call before the loop. "auto" asks for
        // approval only when the first response is text without tool calls. Any other value,
        // including the "off" default, never asks for plan approval.
        string planMode = llm.PlanMode ?? "off";

        // Built once per run, so permissions, blocked paths and callbacks stay fixed for the whole
        // run even if settings change.
        AgentContext context = BuildContext();

        // The finally block below runs on every exit: normal completion, early returns and
        // exceptions that propagate from unguarded calls. It resets IsRunning, releases a held
        // pause and records statistics.
        try
        {
            // Plan-first 모드: 별도 호출로 계획 생성 (도구 없이)
            if (planMode == "always")
            {
                // The planning call counts against the budget. With the default of 25, the tool
                // loop gets at most 24 iterations in "always" mode.
                iteration++;
                EmitEvent(AgentEventType.Thinking, "", "실행 계획 생성 중...");

                // [System] 계획 전용 프롬프트 (도구 호출 방지)
                var planInstruction = new ChatMessage
                {
                    Role = "user",
                    Content = "[System] 도구를 호출하지 마세요. 먼저 실행 계획을 번호 매긴 단계로 작성하세요. 각 단계에 사용할 도구와 대상을 구체적으로 명시하세요. 계획만 제시하고 실행은 하지 마세요."
                };
                // The instruction is appended only for this call. It is removed on both success
                // and failure, so the "do not call tools" text never reaches the tool loop.
                messages.Add(planInstruction);

                string planText;
                try
                {
                    planText = await _llm.SendAsync(messages, ct);
                }
                catch (Exception planErr)
                {
                    messages.Remove(planInstruction);
                    EmitEvent(AgentEventType.Error, "", $"LLM 오류: {planErr.Message}");
                    return $"⚠ LLM 오류: {planErr.Message}";
                }

                // 계획 전용 지시를 messages에서 제거 (도구 루프에는 계획만 포함)
                messages.Remove(planInstruction);

                // When no numbered steps can be extracted, the plan text is still added as an
                // assistant message, but no approval is requested and no forcing prompt is added.
                planSteps = TaskDecomposer.ExtractSteps(planText);
                planExtracted = true;

                if (planSteps.Count > 0)
                {
                    EmitEvent(AgentEventType.Planning, "", $"작업 계획: {planSteps.Count}단계",
                        steps: planSteps);

                    // 계획 승인 대기
                    if (UserDecisionCallback != null)
                    {
                        // Three labels are offered. "취소" ends the run. A null result or "승인"
                        // proceeds. Anything else, including the literal "수정 요청" or free text the
                        // UI may return, is treated as feedback and starts a replanning round.
                        var approval = await UserDecisionCallback.Invoke(
                            planText,
                            new List<string> { "승인", "수정 요청", "취소" });

                        if (approval == "취소")
                        {
                            EmitEvent(AgentEventType.Complete, "", "사용자가 작업을 취소했습니다");
                            return "작업이 취소되었습니다.";
                        }
                        else if (approval is not (null or "승인"))
                        {
                            // 수정 요청 → 피드백을 메시지에 추가하고 재계획
                            messages.Add(new ChatMessage { Role = "assistant", Content = planText });
                            // Each feedback round leaves an assistant/user pair in messages, so
                            // the model sees every rejected plan and comment. At most three
                            // replans run; after the third, the latest plan text is used whatever
                            // the last answer was.
                            messages.Add(new ChatMessage
                            {
                                Role = "user",
                                Content = $"{approval}\n위 피드백을 반영하여 실행 계획을 다시 작성하세요."
                            });

                            // 재계획 루프 (최대 3회)
                            for (int retry = 0; retry < 3; retry++)
                            {
                                try
                                {
                                    // A replanning failure ends the run with an error string. The
                                    // feedback pairs already appended stay in the caller's message
                                    // list.
                                    planText = await _llm.SendAsync(messages, ct);
                                }
                                catch (Exception replanErr)
                                {
                                    EmitEvent(AgentEventType.Error, "", $"LLM 오류: {replanErr.Message}");
                                    return $"⚠ LLM 오류: {replanErr.Message}";
                                }

                                planSteps = TaskDecomposer.ExtractSteps(planText);
                                if (planSteps.Count > 0)
                                    EmitEvent(AgentEventType.Planning, "", $"수정된 계획: {planSteps.Count}단계",
                                        steps: planSteps);

                                // 재승인 요청
                                approval = await UserDecisionCallback.Invoke(
                                    planText,
                                    new List<string> { "승인", "수정 요청", "취소" });

                                // Each replanning round asks for approval again with the same
                                // three choices and handles them the same way as the first answer.
                                if (approval == "취소")
                                {
                                    EmitEvent(AgentEventType.Complete, "", "사용자가 작업을 취소했습니다");
                                    return "작업이 취소되었습니다.";
                                }
                                else if (approval is null or "승인")
                                {
                                    break;
                                }
                                else
                                {
                                    messages.Add(new ChatMessage { Role = "assistant", Content = planText });
                                    messages.Add(new ChatMessage
                                    {
                                        Role = "user",
                                        Content = $"{approval}\n위 피드백을 반영하여 실행 계획을 다시 작성하세요."
                                    });
                                }
                            }
                        }
                    }

                    // 승인 받은 계획을 도구 실행 컨텍스트에 assistant 메시지로 추가
                    // (도구 루프에서는 도구 호출을 강제하고, UI 표시는 Planning 이벤트로 처리)
                    messages.Add(new ChatMessage { Role = "assistant", Content = planText });

                    // 도구 실행을 유도하는 user 메시지 추가
                    // document_plan 도구를 호출할 때 sections_hint 파라미터에 계획 단계를 전달하도록 유도
                    var stepsHint = planSteps.Count > 0
                        ? string.Join(", ", planSteps)
                        : "";
                    // Steps are joined with ", ", so steps ["개요", "시장 분석"] become the hint "개요, 시장
                    // 분석". The hint is quoted in the prompt so the model can copy it into the
                    // sections_hint argument of document_plan.
                    var sectionsHintNote = !string.IsNullOrEmpty(stepsHint)
                        ? $"document_plan 도구를 호출할 때 sections_hint 파라미터에 위 계획의 섹션/단계를 그대로 넣으세요: \"{stepsHint}\""
                        : "";
                    // An approved plan is followed by a user turn that demands tool calls at once.
                    // Without it, the model tends to restate the plan as text, which the loop
                    // would treat as a final answer.
                    messages.Add(new ChatMessage
                    {
                        Role = "user",
                        Content = "계획이 승인되었습니다. 지금 즉시 1단계부터 도구(tool)를 호출하여 실행을 시작하세요. " +
                                  "텍스트로 설명하지 말고 반드시 도구를 호출하세요." +
                                  (string.IsNullOrEmpty(sectionsHintNote) ? "" : "\n" + sectionsHintNote)
                    });
                }
                else if (!string.IsNullOrEmpty(planText))
                {
                    // Plan 섹션을 추출할 수 없으면, 전체 계획을 assistant 메시지로 추가하여
                    // 도구 루프에서 LLM이 이 계획을 참조하고 도구를 호출할 수 있도록 함
                    messages.Add(new ChatMessage { Role = "assistant", Content = planText });
                }
            }

            // Cancellation is checked only here and before each sequential tool call. A cancelled
            // token exits to the "(취소됨)" return, unless the budget was also exhausted, in which
            // case the limit message wins.
            while (iteration < maxIterations && !ct.IsCancellationRequested)
            {
                // The iteration is counted before the pause gate and the LLM call. An iteration
                // that ends with `continue` (feedback or nudges) still uses budget.
                iteration++;

                // 일시정지 체크: 재개될 때까지 대기
                await _pauseSemaphore.WaitAsync(ct).ConfigureAwait(false);
                // Waiting and then releasing at once turns the semaphore into a pass-through gate.
                // It blocks only while PauseAsync holds the slot. The cancellable wait lets
                // cancelling a paused run end it.
                try { _pauseSemaphore.Release(); }
                catch (SemaphoreFullException) { }

                // ── 컨텍스트 압축: 토큰 한도 초과 시 중간 메시지 요약 ──
                if (await ContextCondenser.CondenseIfNeededAsync(
                        messages, _llm, llm.MaxContextTokens, ct))
                {
                    // Condensing is checked before every request, against the configured context
                    // token limit. The event is emitted only when the condenser reports that it
                    // changed the messages.
                    EmitEvent(AgentEventType.Thinking, "", "컨텍스트 압축 완료 — 입력 토큰을 절감했습니다");
                }

                // maxIterations is shown as it currently stands. The self-correction and test_loop
                // rules below can raise it during the run.
                EmitEvent(AgentEventType.Thinking, "", $"LLM에 요청 중... (반복 {iteration}/{maxIterations})");

                // ── 무료 티어 모드: 반복 사이 딜레이 ──
                // iteration 1은 즉시 요청, 2 이상은 딜레이 (첫 요청이 rate limit 카운터를 소비하지 않도록)
                if (llm.FreeTierMode && iteration > 1)
                {
                    // The first iteration is sent at once and later ones are throttled. A zero or
                    // negative setting falls back to 4 seconds, so the third iteration waits 4
                    // seconds before its request. The delay can be cancelled.
                    int delaySec = llm.FreeTierDelaySeconds > 0 ? llm.FreeTierDelaySeconds : 4;
                    EmitEvent(AgentEventType.Thinking, "", $"무료 티어 모드: {delaySec}초 대기 중...");
                    await Task.Delay(delaySec * 1000, ct);
                }

                // LLM 호출 (도구 포함) — 기능에 따라 예외를 잡아 폴백 결정.
                int retry = 0;
                // Here `retry` is a branch selector, not a counter: 0 means normal blocks, 1 means
                // the service does not support tools, 2 means the service refused the tool call.
                // `blocks` is left null only on the two fallback paths, which return before it is
                // read.
                List<LlmService.ContentBlock> blocks;
                Exception? catchedEx = null;
                try
                {
                    // Active tools are re-read on every iteration from the disabled list in
                    // settings.
                    var activeTools = _tools.GetActiveTools(llm.DisabledTools);
                    blocks = await _llm.SendWithToolsAsync(messages, activeTools, ct);
                }
                catch (NotSupportedException nse)
                {
                    // 서비스가 도구 호출을 지원하지 않는 경우
                    catchedEx = nse;
                    retry = 1; // 폴백 분기용 플래그
                    blocks = null!;
                }
                catch (ToolCallNotSupportedException tce)
                {
                    // "unexpected tool call" 등 서비스의 도구 호출 거부 — 도구 없이 재시도
                    catchedEx = tce;
                    retry = 2;
                    blocks = null!;
                }
                catch (Exception ex)
                {
                    // Any other LLM failure ends the run with an error string. The finally block
                    // still records statistics if tools ran earlier.
                    EmitEvent(AgentEventType.Error, "", $"LLM 오류: {ex.Message}");
                    return $"⚠ LLM 오류: {ex.Message}";
                }

                // 재시도 시 도구 없이 다시 호출
                if (retry == 1)
                {
                    // 도구 없이 단순 텍스트 응답으로 폴백
                    var plainResult = await _llm.SendAsync(messages, ct);
                    // The plain response is returned as the final answer. It is not appended to
                    // messages and no Complete event is emitted. If this call throws, the
                    // exception leaves RunAsync after the finally block runs.
                    return plainResult;
                }

                if (retry == 2)
                {
                    // "unexpected tool call" 등 서비스 거부 — 도구 없이 일반 응답으로 폴백
                    var exception = (ToolCallNotSupportedException)catchedEx!;
                    LogService.Warn($"[AgentLoop] 도구 호출 거부됨, 일반 응답으로 폴백: {exception.Message}");
                    EmitEvent(AgentEventType.Thinking, "", "도구 호출이 거부되어 일반 응답으로 전환합니다…");

                    // ── document_plan 이후 도구 호출이 거부된 경우: 직접 파일 생성 ──
                    if (documentPlanCalled && !string.IsNullOrEmpty(documentPlanScaffold) && !_docFallbackAttempted)
                    {
                        _docFallbackAttempted = true; // 1회만 시도하여 무한 루프 방지
                        EmitEvent(AgentEventType.Thinking, "", "앱에서 직접 문서를 생성합니다...");
                        try
                        {
                            // A fresh one-message conversation is sent without tools. The model
                            // only has to fill the scaffold and cannot answer with another refused
                            // tool call.
                            var contentMessages = new List<ChatMessage>
                            {
                                new ChatMessage
                                {
                                    Role = "user",
                                    Content =
                                        $"아래 HTML 골격의 각 h2 섹션에 주석의 핵심 항목을 참고하여 " +
                                        $"풍부한 내용을 채워 완전한 HTML body를 출력하세요. " +
                                        $"도구를 호출하지 말고 HTML 코드만 출력하세요.\n\n" +
                                        $"주제: {documentPlanTitle ?? userQuery}\n\n" +
                                        $"골격:\n{documentPlanScaffold}"
                                }
                            };
                            var generatedBody = await _llm.SendAsync(contentMessages, ct);

                            if (!string.IsNullOrEmpty(generatedBody))
                            {
                                var htmlTool = _tools.Get("html_create");
                                if (htmlTool != null)
                                {
                                    var savePath = documentPlanPath;
                                    if (string.IsNullOrEmpty(savePath))
                                    {
                                        // The fallback file name is the first 40 characters of the
                                        // request, with invalid file-name characters replaced by
                                        // '_' and surrounding spaces trimmed. For example, "분기 매출
                                        // 보고서 작성해줘" becomes "분기 매출 보고서 작성해줘.html". The path is
                                        // then resolved by html_create.
                                        var titlePart = userQuery.Length > 40 ? userQuery[..40] : userQuery;
                                        foreach (var ch in Path.GetInvalidFileNameChars())
                                            titlePart = titlePart.Replace(ch, '_');
                                        savePath = titlePart.Trim() + ".html";
                                    }

                                    // The anonymous object is serialized to a JsonElement so it
                                    // can be passed like model-produced tool input. Property names
                                    // must match html_create's parameter names exactly.
                                    var htmlCreateArgs = JsonSerializer.SerializeToElement(new
                                    {
                                        path = savePath,
                                        title = documentPlanTitle ?? userQuery,
                                        body = generatedBody,
                                        css_builtin = true,
                                        include_toc = true,
                                        css_style = "professional",
                                        metadata = new { title = documentPlanTitle ?? userQuery, author = "TortaRio Agent" }
                                    });

                                    var htmlResult = await htmlTool.ExecuteAsync(htmlCreateArgs, context, ct);

                                    // A failed html_create result is not reported. Control falls
                                    // through to the plain-text fallback call below.
                                    if (htmlResult.Success)
                                    {
                                        EmitEvent(AgentEventType.ToolResult, "html_create",
                                            $"✅ 보고서 파일 생성: {Path.GetFileName(htmlResult.FilePath ?? "")}",
                                            filePath: htmlResult.FilePath);
                                        EmitEvent(AgentEventType.Complete, "", "에이전트 작업 완료");
                                        return htmlResult.Output;
                                    }
                                }
                            }
                        }
                        catch (Exception genEx)
                        {
                            LogService.Warn($"[AgentLoop] document_plan 직접 생성 실패: {genEx.Message}");
                            // 생성 실패 시 아래 일반 폴백으로 진행
                        }
                    }

                    // This fallback resends the full history without tools and returns the text as
                    // the final answer. If it also fails, the error string says both attempts
                    // failed.
                    try
                    {
                        var fallbackResult = await _llm.SendAsync(messages, ct);
                        return fallbackResult;
                    }
                    catch (Exception fallbackEx)
                    {
                        EmitEvent(AgentEventType.Error, "", $"LLM 오류: {fallbackEx.Message}");
                        return $"⚠ LLM 오류 (도구 호출 실패 후 폴백도 실패): {fallbackEx.Message}";
                    }
                }

                // 텍스트와 도구 호출 분리
                var textParts = new List<string>();
                var toolCalls = new List<LlmService.ContentBlock>();

                // Whitespace-only text blocks are dropped. Block types other than text and
                // tool_use are ignored.
                foreach (var block in blocks)
                {
                    if (block.Type == "text" && !string.IsNullOrWhiteSpace(block.Text))
                        textParts.Add(block.Text);
                    else if (block.Type == "tool_use")
                        toolCalls.Add(block);
                }

                // All text from this response, joined by newlines. Despite the name, it is the
                // final answer when there are no tool calls, and it becomes the text block of the
                // assistant message when there are.
                var planText = string.Join("\n", textParts);

                // 2-pass 아키텍처: 첫 번째 LLM 응답에서 단계 추출
                if (!planExtracted && !string.IsNullOrEmpty(planText))
                {
                    // Only the first non-empty text response is parsed, so later explanatory text
                    // is not mistaken for a plan. In "always" mode this is skipped because the
                    // plan was extracted before the loop.
                    planSteps = TaskDecomposer.ExtractSteps(planText);
                    planExtracted = true;
                    if (planSteps.Count > 0)
                    {
                        EmitEvent(AgentEventType.Planning, "", $"작업 계획: {planSteps.Count}단계",
                            steps: planSteps);

                        // plan-first auto 모드: 계획 승인 대기
                        if (planMode == "auto" && toolCalls.Count == 0 && UserDecisionCallback != null)
                        {
                            // In auto mode, approval is asked only when the response is pure text.
                            // A response that already calls tools runs without waiting.
                            var approval = await UserDecisionCallback.Invoke(
                                planText,
                                new List<string> { "승인", "수정 요청", "취소" });

                            if (approval == "취소")
                            {
                                EmitEvent(AgentEventType.Complete, "", "사용자가 작업을 취소했습니다");
                                return "작업이 취소되었습니다.";
                            }
                            else if (approval is not (null or "승인"))
                            {
                                // 수정 요청 → 피드백을 메시지에 추가하고 재계획
                                messages.Add(new ChatMessage { Role = "assistant", Content = planText });
                                messages.Add(new ChatMessage
                                {
                                    Role = "user",
                                    Content = approval
                                });
                                EmitEvent(AgentEventType.Thinking, "", "사용자 피드백 반영 중...");
                                // Clearing the flag lets the revised plan from the next response
                                // be parsed and approved again. The `continue` uses one iteration
                                // of the budget.
                                planExtracted = false; // 재계획 허용
                                continue; // 다음 반복에서 LLM이 수정된 계획 생성
                            }
                        }
                    }
                }


                // 도구 호출과 함께 온 텍스트는 요약하여 Thinking 이벤트로 표시
                if (!string.IsNullOrEmpty(planText) && toolCalls.Count > 0)
                {
                    // Text that comes with tool calls is shown as a 150-character preview. For
                    // example, a 400-character explanation is shown as its first 150 characters
                    // plus "…".
                    var thinkSummary = planText.Length > 150
                        ? planText[..150] + "…"
                        : planText;
                    EmitEvent(AgentEventType.Thinking, "", thinkSummary);
                }

                // 도구 호출이 없으면 → 작업 완료 (단, document_plan 누락 시 강제 재시도)
                if (toolCalls.Count == 0)
                {
                    // ── 계획 텍스트만 생성하고 도구를 호출하지 않은 경우 → 재시도 ──
                    if (planSteps.Count > 0 && totalToolCalls == 0 && planExecutionRetry < 2)
                    {
                        // The nudge applies only when a plan exists and no tool has run in this
                        // request. It is capped at two. The plan text is appended first so the
                        // model's last turn is kept in order before the new instruction.
                        planExecutionRetry++;
                        // 계획 텍스트를 assistant 메시지로 추가 후 강력한 재시도 지시
                        if (!string.IsNullOrEmpty(planText))
                            messages.Add(new ChatMessage { Role = "assistant", Content = planText });
                        messages.Add(new ChatMessage
                        {
                            Role = "user",
                            Content = "도구를 호출하지 않았습니다. 계획 1단계를 지금 즉시 도구(tool call)로 실행하세요. 설명 없이 도구 호출만 하세요."
                        });
                        EmitEvent(AgentEventType.Thinking, "", $"도구 미호출 감지 — 실행 재시도 {planExecutionRetry}/2...");
                        continue;
                    }

                    // ── document_plan 후처리 재시도: LLM이 html_create를 건너뛴 경우 대비 ──
                    if (documentPlanCalled && postDocumentPlanRetry < 2)
                    {
                        // This applies after document_plan has succeeded but the model answers
                        // with text instead of calling html_create. Up to two nudges are added;
                        // each uses one iteration.
                        postDocumentPlanRetry++;
                        // 계획 개요를 assistant 메시지로 추가
                        if (!string.IsNullOrEmpty(planText))
                            messages.Add(new ChatMessage { Role = "assistant", Content = planText });
                        messages.Add(new ChatMessage
                        {
                            Role = "user",
                            Content = "html_create 도구를 호출하지 않았습니다. document_plan 결과의 body 골격을 바탕으로 " +
                                      "각 섹션에 충분한 내용을 채워서 html_create 도구를 지금 즉시 호출하세요. " +
                                      "설명 없이 도구 호출만 하세요."
                        });
                        EmitEvent(AgentEventType.Thinking, "", $"html_create 미호출 재시도 {postDocumentPlanRetry}/2...");
                        continue;
                    }

                    // ── document_plan 이후 LLM이 파일을 생성하지 않았을 때: 앱이 직접 처리 ──
                    // (재시도 2회 후에도 html_create가 호출되지 않은 경우, 앱 레벨에서 강제 생성)
                    if (documentPlanCalled && !string.IsNullOrEmpty(documentPlanScaffold) && !_docFallbackAttempted)
                    {
                        // A success here replaces the answer text with html_create's output. The
                        // run then completes through the normal end-of-iteration path, which
                        // appends that text as the assistant message.
                        _docFallbackAttempted = true; // 1회만 시도
                        EmitEvent(AgentEventType.Thinking, "", "LLM이 html_create를 호출하지 않아 앱에서 직접 문서를 생성합니다...");
                        try
                        {
                            // LLM에게 본문만 생성 요청 (도구 없이)
                            var contentMessages = new List<ChatMessage>
                            {
                                new ChatMessage
                                {
                                    Role = "user",
                                    Content =
                                        $"아래 HTML 골격의 각 h2 섹션에 주석(<!-- -->)의 핵심 항목을 참고하여 " +
                                        $"풍부한 내용을 채워 완전한 HTML body를 출력하세요. " +
                                        $"도구를 호출하지 말고 HTML 코드만 출력하세요.\n\n" +
                                        $"주제: {documentPlanTitle ?? userQuery}\n\n" +
                                        $"골격:\n{documentPlanScaffold}"
                                }
                            };
                            // This is the same tool-free scaffold-filling request used in the
                            // refused-tool branch. The prompt additionally points the model at the
                            // HTML comments in the scaffold.
                            var generatedBody = await _llm.SendAsync(contentMessages, ct);

                            if (!string.IsNullOrEmpty(generatedBody))
                            {
                                // 파일 경로 결정 (document_plan 결과에서 추출하거나 기본값 사용)
                                var htmlTool = _tools.Get("html_create");
                                if (htmlTool != null)
                                {
                                    var savePath = documentPlanPath;
                                    if (string.IsNullOrEmpty(savePath))
                                    {
                                        var titlePart = userQuery.Length > 40 ? userQuery[..40] : userQuery;
                                        foreach (var ch in Path.GetInvalidFileNameChars())
                                            titlePart = titlePart.Replace(ch, '_');
                                        savePath = titlePart.Trim() + ".html";
                                    }

                                    var htmlCreateArgs = JsonSerializer.SerializeToElement(new
                                    {
                                        path = savePath,
                                        title = documentPlanTitle ?? userQuery,
                                        body = generatedBody,
                                        css_builtin = true,
                                        include_toc = true,
                                        css_style = "professional",
                                        metadata = new { title = documentPlanTitle ?? userQuery, author = "TortaRio Agent" }
                                    });

                                    var htmlResult = await htmlTool.ExecuteAsync(htmlCreateArgs, context, ct);

                                    if (htmlResult.Success)
                                    {
                                        EmitEvent(AgentEventType.ToolResult, "html_create",
                                            $"✅ 보고서 파일 생성: {Path.GetFileName(htmlResult.FilePath ?? "")}",
                                            filePath: htmlResult.FilePath);
                                        // The tool's output becomes the final answer. Because the
                                        // fallback flag is already set, the auto-save check below
                                        // does not run again for this request.
                                        planText = htmlResult.Output;
                                        // 파일이 생성되었으므로 아래 AutoSaveAsHtml 폴백을 건너뜀
                                    }
                                }
                            }
                        }
                        catch (Exception autoSaveEx)
                        {
                            // Failures are shown as a Thinking event, not an Error event. The run
                            // still completes with the model's text as its answer.
                            EmitEvent(AgentEventType.Thinking, "", $"직접 생성 실패: {autoSaveEx.Message}");
                            // 아래 기존 AutoSaveAsHtml 폴백으로 이어짐
                        }
                    }

                    // ── 문서 생성 요청인데 html_create/file_write가 호출되지 않은 경우: 자동 저장 폴백 ──
                    if (!_docFallbackAttempted && totalToolCalls == 0 && !string.IsNullOrEmpty(planText)
                        && IsDocumentCreationRequest(userQuery))
                    {
                        // Auto-save runs only when no tool ran in this request, there is text to
                        // save, and the request contains a document keyword. For example, "주간 회의록
                        // 정리" matches "회의록". The text is then converted to HTML and written
                        // without another LLM call.
                        _docFallbackAttempted = true;
                        var savedPath = AutoSaveAsHtml(planText, userQuery, context);
                        if (savedPath != null)
                        {
                            EmitEvent(AgentEventType.ToolResult, "html_create", $"✅ 보고서 파일 자동 생성: {Path.GetFileName(savedPath)}",
                                filePath: savedPath);
                            // The saved path is added to the answer so it shows in the final text
                            // and in the appended assistant message.
                            planText += $"\n\n📄 파일이 저장되었습니다: {savedPath}";
                        }
                    }

                    if (!string.IsNullOrEmpty(planText))
                    {
                        // The final answer is appended to the caller's list, so the next request
                        // sees it in history.
                        messages.Add(new ChatMessage
                        {
                            Role = "assistant",
                            Content = planText,
                        });
                    }
                    EmitEvent(AgentEventType.Complete, "", "에이전트 작업 완료");
                    // This is the only normal completion path in the loop for text answers.
                    // Tool-driven completion returns from the terminal-document branch further
                    // down.
                    return planText;
                }

                // ── 도구 호출이 있으면 messages 배열에 어시스턴트 메시지 추가 (tool_use 블록 포함) ──
                {
                    // tool_use 블록을 Claude API 형식으로 직렬화

                    var contentBlocks = new List<object>();
                    // The assistant turn must contain the tool_use ids before the matching
                    // tool_result messages are added. The text block, if any, comes first, then
                    // tool calls in response order.
                    if (!string.IsNullOrEmpty(planText))
                    {
                        contentBlocks.Add(new { type = "text", text = planText });
                    }
                    foreach (var call in toolCalls)
                    {
                        contentBlocks.Add(new
                        {
                            type = "tool_use",
                            id = call.ToolId,
                            name = call.ToolName,
                            input = call.ToolInput
                        });
                    }

                    // The blocks are stored as JSON text of the form {"content":[...]} in an
                    // ordinary ChatMessage content string, not as structured content.
                    var assistantContent = JsonSerializer.Serialize(new { content = contentBlocks });
                    messages.Add(new ChatMessage
                    {
                        Role    = "assistant",
                        Content = assistantContent
                    });
                }

                // 도구 호출 실행

                // ── 병렬 실행 판별: 읽기 전용 도구가 2개 이상 연속 호출되면 병렬 실행 ──
                if (llm.EnableParallelTools && toolCalls.Count > 1)
                {
                    // Read-only calls run first and together, then the rest run one by one. For
                    // example, [file_read, file_write, grep_tool] runs file_read and grep_tool in
                    // parallel, then file_write.
                    var (parallelCalls, sequentialBatch) = ClassifyToolCalls(toolCalls);

                    if (parallelCalls.Count > 1)
                    {
                        // The parallel helper is async and so cannot take ref parameters. The
                        // loop's counters are copied into this object and copied back after the
                        // call.
                        var pState = new ParallelState
                        {
                            CurrentStep = currentStep,
                            TotalToolCalls = totalToolCalls,
                            MaxIterations = maxIterations,
                            ConsecutiveErrors = consecutiveErrors,
                            StatsSuccessCount = statsSuccessCount,
                            StatsFailCount = statsFailCount,
                            StatsInputTokens = statsInputTokens,
                            StatsOutputTokens = statsOutputTokens
                        };
                        await ExecuteToolsInParallelAsync(parallelCalls, messages, context,
                            planSteps, pState, baseMax, maxRetry, llm, iteration, ct, statsUsedTools);
                        currentStep = pState.CurrentStep;
                        totalToolCalls = pState.TotalToolCalls;
                        maxIterations = pState.MaxIterations;
                        consecutiveErrors = pState.ConsecutiveErrors;
                        statsSuccessCount = pState.StatsSuccessCount;
                        statsFailCount = pState.StatsFailCount;
                        statsInputTokens = pState.StatsInputTokens;
                        statsOutputTokens = pState.StatsOutputTokens;
                    }

                    // Only the non-read-only calls are left for the sequential loop. When every
                    // call was read-only, the iteration ends here and the next LLM request sees
                    // the parallel results.
                    toolCalls = sequentialBatch;
                    if (toolCalls.Count == 0) continue;
                }

                // LastTokenUsage reflects the most recent LLM call, which every tool in this batch
                // shares. Adding it once per iteration avoids counting the same request several
                // times.
                bool usageCounted = false;
                foreach (var call in toolCalls)
                {
                    // Cancellation between tools stops the batch. The while condition then ends
                    // the run with the cancelled result.
                    if (ct.IsCancellationRequested) break;

                    var tool = _tools.Get(call.ToolName);
                    // An unknown tool name is still answered with a tool_result, so every tool_use
                    // id gets a reply. It does not count toward totalToolCalls, statistics or
                    // consecutive errors.
                    if (tool == null)
                    {
                        var error = $"알 수 없는 도구: {call.ToolName}";
                        EmitEvent(AgentEventType.Error, call.ToolName, error);
                        messages.Add(LlmService.CreateToolResultMessage(
                            call.ToolId, call.ToolName, error));
                        continue;
                    }

                    // 단계 진행 추적: 도구 호출 기반으로 현재 단계 추정
                    if (planSteps.Count > 0)
                    {
                        // The step is estimated from the tool name and its short summary. A
                        // StepStart event is emitted only when the estimate moves, so several
                        // calls within one step produce one event.
                        var summaryForStep = FormatToolCallSummary(call);
                        var newStep = TaskDecomposer.EstimateCurrentStep(
                            planSteps, call.ToolName, summaryForStep, currentStep);
                        if (newStep != currentStep)
                        {
                            currentStep = newStep;
                            // 이전 단계 완료 표시 후 새 단계 시작
                            EmitEvent(AgentEventType.StepStart, "",
                                planSteps[currentStep],
                                stepCurrent: currentStep + 1,
                                stepTotal: planSteps.Count);
                        }
                    }

                    // 개발자 모드: 도구 호출 상세 정보 표시
                    if (context.DevMode)
                    {
                        // In developer mode the raw input is shown, cut to 500 characters. For
                        // example, a 1,200-character JSON argument shows its first 500 characters
                        // plus "...".
                        var devInputStr = call.ToolInput?.ToString() ?? "{}";
                        if (devInputStr.Length > 500) devInputStr = devInputStr[..500] + "...";
                        EmitEvent(AgentEventType.Thinking, call.ToolName,
                            $"[DEV] 도구 호출: {call.ToolName}\n파라미터: {devInputStr}");
                    }

                    EmitEvent(AgentEventType.ToolCall, call.ToolName, FormatToolCallSummary(call));

                    // 개발자 모드: 단계별 승인 (UserDecisionCallback 사용)
                    if (context.DevModeStepApproval && UserDecisionCallback != null)
                    {
                        // Step approval happens before the decision-level check. "중단" ends the
                        // whole run. "건너뛰기" answers the tool_use with a skip notice so the
                        // conversation stays well formed.
                        var summary = $"[DEV] 도구 '{call.ToolName}' 실행을 승인하시겠습니까?\n{FormatToolCallSummary(call)}";
                        var devApproval = await UserDecisionCallback.Invoke(summary,
                            new List<string> { "승인", "건너뛰기", "중단" });
                        if (devApproval == "중단")
                        {
                            EmitEvent(AgentEventType.Complete, "", "[DEV] 사용자가 실행을 중단했습니다");
                            return "사용자가 개발자 모드에서 실행을 중단했습니다.";
                        }
                        if (devApproval == "건너뛰기")
                        {
                            messages.Add(LlmService.CreateToolResultMessage(
                                call.ToolId, call.ToolName,
                                "[SKIPPED by developer] 사용자가 이 도구 실행을 건너뛰었습니다."));
                            continue;
                        }
                    }

                    // Decision Level 사전 체크 (중요도별 승인 요청)
                    var decisionMsg = CheckDecisionRequired(call, context);
                    // Without a decision callback, tools that would need approval run without
                    // asking.
                    if (decisionMsg != null && UserDecisionCallback != null)
                    {
                        var options = new List<string> { "승인", "건너뛰기", "취소" };
                        var decision = await UserDecisionCallback.Invoke(decisionMsg, options);
                        if (decision == "취소")
                        {
                            EmitEvent(AgentEventType.Complete, "", "사용자가 작업을 취소했습니다");
                            return "사용자가 작업을 취소했습니다.";
                        }
                        if (decision == "건너뛰기")
                        {
                            messages.Add(LlmService.CreateToolResultMessage(
                                call.ToolId, call.ToolName,
                                "[SKIPPED] 사용자가 이 작업을 건너뛰었습니다."));
                            continue;
                        }
                    }

                    // Tool Hook 실행 (opt-in, 기본 비활성)
                    if (llm.EnableToolHooks && llm.AgentHooks.Count > 0)
                    {
                        // The pre-hook gets the raw input and no output. Hook exceptions are
                        // swallowed and failed hooks are only reported, so a hook never stops the
                        // tool from running.
                        try
                        {
                            var hookResults = await AgentHookRunner.RunAsync(
                                llm.AgentHooks, call.ToolName, "pre",
                                call.ToolInput.ToString(), null, true,
                                context.WorkFolder, llm.ToolHookTimeoutMs, ct);

                            foreach (var hr in hookResults.Where(r => !r.Success))
                                EmitEvent(AgentEventType.Error, call.ToolName,
                                    $"[Hook:{hr.HookName}] {hr.Output}");
                        }
                        catch { }
                    }

                    // 도구 실행
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    ToolResult result;
                    try
                    {
                        // Tools always receive a JSON value; a missing input becomes an empty
                        // object.
                        var args = call.ToolInput ?? JsonDocument.Parse("{}").RootElement;
                        result = await tool.ExecuteAsync(args, context, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        // 사용자 취소 — 오류 표시 없이 조용히 종료
                        EmitEvent(AgentEventType.Complete, "", "사용자가 작업을 취소했습니다.");
                        return "사용자가 작업을 취소했습니다.";
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions become failed results, so they go through the same
                        // self-reflection and retry counting as failures the tool reports itself.
                        result = ToolResult.Fail($"도구 실행 오류: {ex.Message}");
                    }
                    sw.Stop();

                    // Tool Hook 후처리 실행 (opt-in, 기본 비활성)
                    if (llm.EnableToolHooks && llm.AgentHooks.Count > 0)
                    {
                        try
                        {
                            // The post-hook gets the output cut to 2048 characters plus the
                            // success flag. Like the pre-hook, its exceptions are swallowed.
                            var hookResults = await AgentHookRunner.RunAsync(
                                llm.AgentHooks, call.ToolName, "post",
                                call.ToolInput.ToString(), TruncateOutput(result.Output, 2048),
                                result.Success,
                                context.WorkFolder, llm.ToolHookTimeoutMs, ct);

                            foreach (var hr in hookResults.Where(r => !r.Success))
                                EmitEvent(AgentEventType.Error, call.ToolName,
                                    $"[Hook:{hr.HookName}] {hr.Output}");
                        }
                        catch { }
                    }

                    // 개발자 모드: 도구 실행 결과 표시
                    if (context.DevMode)
                    {
                        EmitEvent(AgentEventType.Thinking, call.ToolName,
                            $"[DEV] 결과: {(result.Success ? "성공" : "실패")}\n{TruncateOutput(result.Output, 500)}");
                    }

                    // These token figures belong to the LLM call that produced this batch, not to
                    // the tool. They are attached to the event for display.
                    var usage = _llm.LastTokenUsage;
                    EmitEvent(
                        result.Success ? AgentEventType.ToolResult : AgentEventType.Error,
                        call.ToolName,
                        TruncateOutput(result.Output, 200),
                        filePath: result.FilePath,
                        elapsedMs: sw.ElapsedMilliseconds,
                        inputTokens: usage?.PromptTokens ?? 0,
                        outputTokens: usage?.CompletionTokens ?? 0,
                        toolInput: call.ToolInput?.ToString(),
                        iteration: iteration);

                    // 통계 추적 카운터 업데이트
                    if (result.Success) statsSuccessCount++;
                    else statsFailCount++;
                    // Token usage is added once per iteration, on the first tool that reaches this
                    // point in the batch.
                    if (!usageCounted)
                    {
                        statsInputTokens += usage?.PromptTokens ?? 0;
                        statsOutputTokens += usage?.CompletionTokens ?? 0;
                        usageCounted = true;
                    }
                    // The tool name list keeps first-use order with no duplicates and is joined
                    // into the final statistics line.
                    if (!statsUsedTools.Contains(call.ToolName))
                        statsUsedTools.Add(call.ToolName);

                    // 감사 로그 (opt-in) — 대화 ID를 포함하여 어떤 세션의 호출인지 추적
                    if (_settings.Settings.Llm.EnableAuditLog)
                        AuditLogService.LogToolCall(
                            _conversationId, ActiveTab ?? "", call.ToolName,
                            call.ToolInput?.ToString() ?? "", TruncateOutput(result.Output, 500),
                            result.FilePath, result.Success);

                    // Counts completed executions, including failures. Unknown and skipped tools
                    // are not counted. A non-zero total is what lets the finally block record
                    // statistics.
                    totalToolCalls++;

                    // Self-correction: 많은 도구를 호출해도 완료하지 못하면 반복 횟수 자동 확장
                    if (totalToolCalls > 15 && maxIterations < baseMax * 2)
                    {
                        // The budget grows once more than 15 tools have run, capped at twice the
                        // base and at 50. With base 25, the sixteenth call raises the budget to
                        // 50. With base 30, it becomes 50, because min(60, 50) = 50.
                        maxIterations = Math.Max(maxIterations, Math.Min(baseMax * 2, 50));
                    }

                    // test_loop 자동 수정 감지
                    if (call.ToolName == "test_loop" && result.Output.Contains("[AUTO_FIX:"))
                    {
                        // Room is added for roughly three iterations per file to fix, capped at
                        // 60. With base 25 and the default of 5 files, the budget becomes at least
                        // 40; with 20 files, it would be 60.
                        var maxFilesToFix = llm.MaxTestFixIterations > 0 ? llm.MaxTestFixIterations : 5;
                        var expectedIterations = baseMax + maxFilesToFix * 3; // 파일당 ~3회 반복 예상
                        if (maxIterations < expectedIterations)
                        {
                            maxIterations = Math.Max(maxIterations, Math.Min(expectedIterations, 60));
                        }
                    }

                    // 도구 호출 직후 짧은 딜레이
                    await Task.Delay(80, ct);

                    // consecutiveErrors spans tools and iterations and is reset only by a success.
                    // With maxRetry 3, failures one to three get a reflection prompt, and the
                    // fourth in a row gets the stop instruction.
                    if (!result.Success)
                    {
                        consecutiveErrors++;

                        // Each failure still answers its tool_use id. The reflection text replaces
                        // the plain output so the model is pushed to change its parameters or
                        // approach.
                        if (consecutiveErrors <= maxRetry)
                        {
                            // Self-Reflection: 실패 원인 분석 유도 프롬프트 주입
                            var reflectionMsg = $"[Tool '{call.ToolName}' failed: {TruncateOutput(result.Output, 500)}]\n" +
                                $"Analyze why this failed. Consider: wrong parameters, wrong file path, missing prerequisites. " +
                                $"Try a different approach. (Error {consecutiveErrors}/{maxRetry})";

                            messages.Add(LlmService.CreateToolResultMessage(
                                call.ToolId, call.ToolName, reflectionMsg));

                            EmitEvent(AgentEventType.Thinking, "",
                                $"Self-Reflection: 실패 분석 후 재시도 ({consecutiveErrors}/{maxRetry})");
                        }
                        else
                        {
                            // 최대 재시도 도달 → 사용자에게 에러 보고 유도
                            messages.Add(LlmService.CreateToolResultMessage(
                                call.ToolId, call.ToolName,
                                $"[FAILED after {maxRetry} retries] {TruncateOutput(result.Output, 500)}\n" +
                                $"Stop retrying this tool. Explain the error to the user and suggest alternative approaches."));

                            // 실패 패턴 학습 — MemoryService에 기록
                            try
                            {
                                // The memory service and its enable flag are read from the running
                                // application. Any failure here is ignored, so memory problems
                                // never affect the loop.
                                var memSvc = (Application.Current as App)?.MemoryService;
                                if (memSvc != null && (Application.Current as App)?.SettingsService?.Settings.Llm.EnableAgentMemory == true)
                                {
                                    memSvc.Add("correction",
                                        $"도구 '{call.ToolName}' 반복 실패: {TruncateOutput(result.Output, 200)}",
                                        source: $"conv:{_conversationId}", scope: context.WorkFolder);
                                }
                            }
                            catch { /* 메모리 실패는 무시 */ }
                        }
                    }
                    else
                    {
                        // A success resets the failure streak. The result is truncated to 4000
                        // characters before it enters the conversation, so very large outputs do
                        // not fill the context.
                        consecutiveErrors = 0;
                        messages.Add(LlmService.CreateToolResultMessage(
                            call.ToolId, call.ToolName, TruncateOutput(result.Output, 4000)));

                        // ── DocumentPlanTool 호출 완료 감지 ──
                        if (call.ToolName == "document_plan")
                        {
                            // Later fallbacks depend on this flag and on the values extracted
                            // below. Each regex takes the first match only. For example, an output
                            // line `path: "report.html"` sets documentPlanPath to "report.html".
                            documentPlanCalled = true;
                            // document_plan 결과에서 파일 경로·제목·body 골격 추출
                            var planOutput = result.Output;

                            // path 추출: "path:       \"...\""
                            var pathMatch = System.Text.RegularExpressions.Regex.Match(planOutput, @"path:\s*""([^""]+)""");
                            if (pathMatch.Success)
                                documentPlanPath = pathMatch.Groups[1].Value;

                            // title 추출
                            var titleMatch = System.Text.RegularExpressions.Regex.Match(planOutput, @"title:\s*""([^""]+)""");
                            if (titleMatch.Success)
                                documentPlanTitle = titleMatch.Groups[1].Value;

                            // body 골격 추출: "--- body 시작 ---" ~ "--- body 끝 ---"
                            var bodyStartMarker = "--- body 시작 ---";
                            var bodyEndMarker = "--- body 끝 ---";
                            // The scaffold is the text between the two markers, trimmed. If either
                            // marker is missing, or the end marker comes before the start, the
                            // previous scaffold is kept.
                            int bodyStart = planOutput.IndexOf(bodyStartMarker, StringComparison.Ordinal);
                            int bodyEnd = planOutput.IndexOf(bodyEndMarker, StringComparison.Ordinal);
                            if (bodyStart >= 0 && bodyEnd > bodyStart)
                                documentPlanScaffold = planOutput[(bodyStart + bodyStartMarker.Length)..bodyEnd].Trim();
                        }

                        // ── document_plan 결과의 "즉시 실행:" 안내 감지 → html_create 강제 유도 ──
                        if (call.ToolName == "document_plan" && result.Output.Contains("즉시 실행:"))
                        {
                            // 결과에 구조화된 다음 단계가 포함되어 있으므로 명시적으로 html_create 호출 유도
                            var hintTargetTool = result.Output.Contains("html_create") ? "html_create"
                                               : result.Output.Contains("document_assemble") ? "document_assemble"
                                               : result.Output.Contains("file_write") ? "file_write"
                                               : "html_create";
                            // The target tool is the first name found in the output, checked in
                            // the order html_create, document_assemble, file_write, with
                            // html_create as the default. A user turn is added right after the
                            // tool results to force that call.
                            messages.Add(new ChatMessage
                            {
                                Role = "user",
                                Content = $"document_plan이 완료되었습니다. " +
                                          $"위 결과의 body/sections의 [내용...] 부분을 실제 상세 내용으로 모두 채워서 {hintTargetTool} 도구를 지금 즉시 호출하세요. " +
                                          $"각 섹션마다 반드시 충분한 내용을 작성하고, 설명 없이 도구를 바로 호출하세요."
                            });
                            EmitEvent(AgentEventType.Thinking, "", $"문서 개요 완성 — {hintTargetTool} 호출 중...");
                        }

                        // 탭별 자동 검증 대상 여부 (Code: 코드 검증, 그 외: 문서 검증)
                        var shouldVerify = ActiveTab == "Code"
                            ? llm.Code.EnableCodeVerification && IsCodeVerificationTarget(call.ToolName)
                            : llm.EnableCoworkVerification && IsDocumentCreationTool(call.ToolName);

                        // ── 결과 문서 도구가 단독 호출되어 성공한 경우: (필요 시 검증 후) 즉시 완료 ──
                        if (result.Success && IsTerminalDocumentTool(call.ToolName) && toolCalls.Count == 1)
                        {
                            // A single successful final-document call ends the run with the tool's
                            // own output. Verification may run first, but the run still returns
                            // right after it.
                            if (shouldVerify)
                            {
                                await RunPostToolVerificationAsync(messages, call.ToolName, result, context, ct);
                                // The verification's LLM calls count toward the iteration figure
                                // shown in the final statistics.
                                iteration++;
                            }
                            EmitEvent(AgentEventType.Complete, "", "에이전트 작업 완료");
                            return result.Output;
                        }

                        // ── 생성/수정 완료 후 자동 검증 (Cowork / Code) ──
                        if (shouldVerify && result.Success)
                        {
                            await RunPostToolVerificationAsync(messages, call.ToolName, result, context, ct);
                            // Counting verification here keeps repeated generate-and-verify cycles
                            // within the iteration budget.
                            iteration++; // 검증 LLM 호출을 iteration 카운트에 포함시켜 maxIterations 내 강제 종료 방지
                        }
                    }
                }
            }

            // 반복 횟수 초과(정상 소진) 또는 메시지 있는 경우
            if (iteration >= maxIterations)
            {
                // Reached when the budget, possibly extended, runs out while the model keeps
                // calling tools.
                EmitEvent(AgentEventType.Error, "", $"최대 반복 횟수 도달 ({maxIterations}회)");
                return "⚠ 에이전트가 최대 반복 횟수에 도달했습니다.";
            }

            // 취소된 경우
            return "(취소됨)";
        }
        finally
        {
            // Clears a pause still held when the run ends, so the next run's gate is not blocked.
            // An extra release is swallowed.
            IsRunning = false;
            // IsPaused 상태 초기화 및 세마포어 해제 (이미 해제된 경우 예외 방지)
            if (IsPaused) { IsPaused = false; try { _pauseSemaphore.Release(); } catch (SemaphoreFullException) { } }

            // ─── 전체 합계 통계 기록 & 표시 ───
            if (totalToolCalls > 0)
            {
                // The duration uses local wall-clock time. For example, a run that started at
                // 10:00:00.000 and ended at 10:00:12.500 records 12500 ms.
                long durationMs = (long)(DateTime.Now - statsStart).TotalMilliseconds;

                // AgentStatsService에 세션 기록 (설정 탭 통계 대시보드에 반영)
                AgentStatsService.RecordSession(new AgentStatsService.AgentSessionRecord
                {
                    Timestamp = statsStart,
                    Tab = ActiveTab ?? "",
                    Model = _settings.Settings.Llm.Model ?? "",
                    ToolCalls = totalToolCalls,
                    SuccessCount = statsSuccessCount,
                    FailCount = statsFailCount,
                    InputTokens = statsInputTokens,
                    OutputTokens = statsOutputTokens,
                    DurationMs = durationMs,
                    UsedTools = statsUsedTools
                });

                // 채팅창에 표시 (ShowTotalCallStats가 true일 때만)
                if (llm.ShowTotalCallStats)
                {
                    // The summary is sent as a StepDone event with the tool name "total_stats".
                    // The "LLM calls" figure is the iteration counter, which includes planning and
                    // verification bumps.
                    int totalTokens = statsInputTokens + statsOutputTokens;
                    double durationSec = durationMs / 1000.0;
                    string toolsStr = string.Join(", ", statsUsedTools);
                    string statsSummary =
                        $"📊 전체 통계: LLM {iteration}회 호출 | 도구 {totalToolCalls}회 (성공 {statsSuccessCount}, 실패 {statsFailCount}) | " +
                        $"토큰 {statsInputTokens:N0}→{statsOutputTokens:N0} (합계 {totalTokens:N0}) | " +
                        $"소요 {durationSec:F1}초 | 사용 도구: {toolsStr}";
                    EmitEvent(AgentEventType.StepDone, "total_stats", statsSummary);
                }
            }
        }
    }

    /// <summary>루프 종료 직전 문서 검증 허용 도구 (읽기 전용)</summary>
    private static readonly System.Collections.Generic.HashSet<string> VerificationAllowedTools =
        new() { "file_read", "directory_list" };

    /// <summary>도구가 문서 생성 도구인지 확인</summary>
    private static bool IsDocumentCreationTool(string toolName)
        => toolName is "file_write" or "csv_create" or "docx_create"
                    or "html_create" or "pptx_create" or "excel_create"
                    or "script_create";

    /// <summary>
    /// 코딩 탭에서 검증 대상이 되는 도구 (파일 생성/수정 도구).
    /// </summary>
    private static bool IsCodeVerificationTarget(string toolName)
        => toolName is "file_write" or "file_edit" or "script_create" or "process";

    /// <summary>
    /// 문서 생성 완료 후 LLM이 결과물을 읽어보고 검증합니다.
    /// </summary>
    private async Task RunPostToolVerificationAsync(
        List<ChatMessage> messages,
        string toolName,
        ToolResult result,
        AgentContext context,
        CancellationToken ct)
    {
        // Verification asks the model to read and report without editing. Only file_read and
        // directory_list are offered. Every message it adds is removed again, unless problems are
        // found, in which case only a fix request remains.
        EmitEvent(AgentEventType.Thinking, "", "🔍 생성 결과물 검증 중...");

        var filePath = result.FilePath ?? "";

        // For example, a result with FilePath "out/report.html" gives "파일 'out/report.html'". An
        // empty path falls back to a generic phrase.
        string targetDesc = string.IsNullOrEmpty(filePath) ? "방금 생성한 결과물" : $"파일 '{filePath}'";

        var isCodingTab = ActiveTab == "Code";
        // The Code tab gets code-correctness criteria; every other tab gets content and language
        // criteria.
        var codeVerifyCriteria = isCodingTab
            ? "   - 구문 오류가 없는가?\n   - 참조하는 클래스/메서드/변수가 존재하는가?\n   - 코딩 컨벤션이 일관적인가?\n   - 에지 케이스 처리가 누락되지 않았는가?"
            : "   - 사용자 요청에 맞는 내용이 모두 포함되었는가?\n   - 구조와 형식이 올바른가?\n   - 누락된 섹션이나 불완전한 내용이 없는가?\n   - 한국어 맞춤법/표현이 자연스러운가?";

        var verificationMessage = new ChatMessage
        {
            Role = "user",
            Content = $"[System:Verification] {targetDesc}을 검증하세요.\n" +
                      $"1. file_read 도구로 생성된 파일의 내용을 읽으세요.\n" +
                      $"2. 다음 항목을 확인하세요:\n" +
                      $"{codeVerifyCriteria}\n" +
                      $"3. 결과를 간단히 보고하세요. 문제가 있으면 구체적으로 무엇이 잘못되었는지 설명하세요.\n" +
                      $"⚠️ 중요: 이 단계에서는 파일을 직접 수정하지 마세요. 보고만 하세요."
        };

        // Everything appended during verification is also recorded here, so it can be removed by
        // reference afterwards.
        messages.Add(verificationMessage);
        var addedMessages = new System.Collections.Generic.List<ChatMessage> { verificationMessage };

        try
        {
            var activeTools = _tools.GetActiveTools(_settings.Settings.Llm.DisabledTools);
            // Only active tools whose names are in the verification allow-list are offered.
            var readOnlyTools = activeTools.Where(t => VerificationAllowedTools.Contains(t.Name)).ToList();

            // The model may answer with text only, in which case that text is the report, or with
            // read calls. Read calls trigger one more round.
            var blocks = await _llm.SendWithToolsAsync(messages, readOnlyTools, ct);

            // 블록 분류: 텍스트(결과 보고) + 도구 호출
            var textParts = new System.Collections.Generic.List<string>();
            var toolCalls = new System.Collections.Generic.List<LlmService.ContentBlock>();

            foreach (var block in blocks)
            {
                if (block.Type == "text" && !string.IsNullOrWhiteSpace(block.Text))
                    textParts.Add(block.Text);
                else if (block.Type == "tool_use")
                    toolCalls.Add(block);
            }

            var verifyText = string.Join("\n", textParts);

            // 검증 단계에서 도구 호출이 있으면 (주로 file_read 또는 명세 확인용 읽기)
            if (toolCalls.Count > 0)
            {
                // assistant 메시지에 tool_use 블록 추가
                var contentBlocks = new System.Collections.Generic.List<object>();
                if (!string.IsNullOrEmpty(verifyText))
                    contentBlocks.Add(new { type = "text", text = verifyText });
                foreach (var call in toolCalls)
                    contentBlocks.Add(new { type = "tool_use", id = call.ToolId, name = call.ToolName, input = call.ToolInput });

                var assistantVerifyContent = System.Text.Json.JsonSerializer.Serialize(new { content = contentBlocks });
                var assistantVerifyMsg = new ChatMessage { Role = "assistant", Content = assistantVerifyContent };
                messages.Add(assistantVerifyMsg);
                addedMessages.Add(assistantVerifyMsg);

                // 검증용 도구 실행 (읽기 전용만)
                foreach (var tc in toolCalls)
                {
                    var tool = _tools.Get(tc.ToolName);
                    // The allow-list is checked again at execution time. A call that names another
                    // tool is answered with a refusal, so every tool_use id still gets a
                    // tool_result.
                    if (tool == null || !VerificationAllowedTools.Contains(tc.ToolName))
                    {
                        var errMsg = LlmService.CreateToolResultMessage(tc.ToolId, tc.ToolName, "검증 단계에서는 읽기 도구만 사용 가능합니다.");
                        messages.Add(errMsg); addedMessages.Add(errMsg);
                        continue;
                    }

                    EmitEvent(AgentEventType.ToolCall, tc.ToolName, $"[검증] {FormatToolCallSummary(tc)}");
                    try
                    {
                        var args = tc.ToolInput ?? System.Text.Json.JsonDocument.Parse("{}").RootElement;
                        var toolResult = await tool.ExecuteAsync(args, context, ct);
                        var resultMsg = LlmService.CreateToolResultMessage(tc.ToolId, tc.ToolName, TruncateOutput(toolResult.Output, 4000));
                        messages.Add(resultMsg); addedMessages.Add(resultMsg);
                    }
                    catch (Exception ex)
                    {
                        var errResultMsg = LlmService.CreateToolResultMessage(tc.ToolId, tc.ToolName, $"검증 도구 실행 오류: {ex.Message}");
                        messages.Add(errResultMsg); addedMessages.Add(errResultMsg);
                    }
                }

                // 검증 LLM 요청 2차 (파일을 읽은 직후 결과 판단)
                var blocks2 = await _llm.SendWithToolsAsync(messages, readOnlyTools, ct);
                // After the reads, only text is taken from the second response. Any further tool
                // calls in it are ignored.
                verifyText = string.Join("\n", blocks2.Where(b => b.Type == "text" && !string.IsNullOrWhiteSpace(b.Text)).Select(b => b.Text));
            }

            if (!string.IsNullOrEmpty(verifyText))
            {
                var summary = verifyText.Length > 300 ? verifyText[..300] + "…" : verifyText;
                EmitEvent(AgentEventType.Thinking, "", $"✅ 검증 결과: {summary}");

                // The report counts as a problem report if it contains any of six Korean problem
                // words, matched as plain substrings.
                if (verifyText.Contains("문제") || verifyText.Contains("수정") || verifyText.Contains("누락") || verifyText.Contains("오류") || verifyText.Contains("잘못") || verifyText.Contains("부족"))
                {
                    // 수정이 필요하면 검증 대화를 롤백하고 에이전트 루프에 전달
                    foreach (var m in addedMessages) messages.Remove(m);
                    messages.Add(new ChatMessage
                    {
                        Role = "user",
                        Content = $"[System] 방금 생성한 {targetDesc}에 대한 자동 검증 결과, 다음 문제가 발견되었습니다:\n{verifyText}\n\n" +
                                  $"위 문제를 수정해 주세요."
                    });
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // A verification failure is reported as an error event. The added messages are still
            // rolled back below.
            EmitEvent(AgentEventType.Error, "", $"검증 LLM 호출 실패: {ex.Message}");
        }

        // 검증 완료 후 검증 대화를 롤백 (에이전트 루프 대화에 영향 없이 정리)
        foreach (var msg in addedMessages) messages.Remove(msg);
    }

    /// <summary>
    /// Takes a snapshot of the folder, permission, blocklists, callbacks and developer-mode flags
    /// at run start. A missing ToolPermissions map becomes an empty one, so tools never see null.
    /// </summary>
    private AgentContext BuildContext()
    {
        var llmSettings = _settings.Settings.Llm;
        var workFolder = llmSettings.WorkFolder;
        var permission = llmSettings.FilePermission;

        return new AgentContext
        {
            WorkFolder = workFolder,
            Permission = permission,
            BlockedPaths = llmSettings.BlockedPaths,
            BlockedExtensions = llmSettings.BlockedExtensions,
            AskPermission = AskPermissionCallback,
            UserDecision = UserDecisionCallback,
            UserAskCallback = UserAskCallback,
            ToolPermissions = llmSettings.ToolPermissions ?? new Dictionary<string, string>(),
            ActiveTab = ActiveTab,
            DevMode = llmSettings.DevMode,
            DevModeStepApproval = llmSettings.DevModeStepApproval,
        };
    }

    /// <summary>설정된 AgentLogLevel에 따라 이벤트 필터링 및 요약.</summary>
    private void EmitEvent(AgentEventType type, string toolName, string summary,
        string? filePath = null, int stepCurrent = 0, int stepTotal = 0, List<string>? steps = null,
        long elapsedMs = 0, int inputTokens = 0, int outputTokens = 0, string? toolInput = null, int iteration = 0)
    {
        // "simple" drops Thinking and Planning events and cuts summaries to 200 characters. Only
        // "debug" keeps tool input. Any other value passes everything except tool input.
        var logLevel = _settings.Settings.Llm.AgentLogLevel;

        // "simple": Thinking, Planning 이벤트는 전달하지 않음
        if (logLevel == "simple" && type is (AgentEventType.Thinking or AgentEventType.Planning))
            return;

        // "simple": summary 200자 제한
        if (logLevel == "simple" && summary.Length > 200)
            summary = summary[..200] + "…";

        // "debug"가 아닌 경우 toolInput 제거
        if (logLevel != "debug")
            toolInput = null;

        // Success is derived from the event type alone, so only Error events are marked
        // unsuccessful.
        var evt = new AgentEvent
        {
            Type = type,
            ToolName = toolName,
            Summary = summary,
            FilePath = filePath,
            Success = type != AgentEventType.Error,
            StepCurrent = stepCurrent,
            StepTotal = stepTotal,
            Steps = steps,
            ElapsedMs = elapsedMs,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            ToolInput = toolInput,
            Iteration = iteration,
        };

        // Adding to the collection and raising the event both run inside the dispatched action, so
        // UI bindings and subscribers see each event in the same order.
        if (Dispatcher != null)
            Dispatcher(() => { Events.Add(evt); EventOccurred?.Invoke(evt); });
        else
        {
            Events.Add(evt);
            EventOccurred?.Invoke(evt);
        }
    }

    /// <summary>Decision Level에 따라 사용자 승인이 필요한지 중요도별 확인.</summary>
    private string? CheckDecisionRequired(LlmService.ContentBlock call, AgentContext context)
    {
        // The level comes from the running application's settings and defaults to "normal". A git
        // commit always asks first. "minimal" asks only for process. "normal" and "detailed" also
        // ask for process, new files, document creation and build/test. "detailed" also asks for
        // other file edits. Unknown levels ask only for commits.
        var level = ((Application.Current as App)?.SettingsService?.Settings.Llm.AgentDecisionLevel) ?? "normal";
        var toolName = call.ToolName ?? "";
        var input = call.ToolInput;

        // Git tool commit은 항상 승인 필요
        if (toolName == "git_tool")
        {
            // The action and message are read from the git_tool input. A missing property gives an
            // empty string, so the prompt still shows.
            var gitAction = input.HasValue && input.Value.TryGetProperty("action", out var gitEl)
                ? gitEl.GetString() ?? ""
                : "";
            if (gitAction == "commit")
            {
                var msg = input.HasValue && input.Value.TryGetProperty("args", out var argsEl) ? argsEl.GetString() : "";
                return $"Git 커밋을 실행하시겠습니까?\n\n커밋 메시지: {msg}";
            }
        }

        // minimal: 항상 확인 (process 실행, git commit)
        if (level == "minimal")
        {
            if (toolName == "process")
            {
                var cmd = input.HasValue && input.Value.TryGetProperty("command", out var cmdEl) ? cmdEl.GetString() : "";
                return $"외부 명령을 실행하시겠습니까?\n\n명령: {cmd}";
            }
            return null; // minimal: 그 외 도구는 승인 없이 실행
        }

        // normal / detailed: 중요 도구 감지
        if (level == "normal" || level == "detailed")
        {
            // 외부 명령 실행
            if (toolName == "process")
            {
                var cmd = input.HasValue && input.Value.TryGetProperty("command", out var cmdEl) ? cmdEl.GetString() : "";
                return $"외부 명령을 실행하시겠습니까?\n\n명령: {cmd}";
            }
            // 파일 생성/쓰기 (새 파일만)
            if (toolName == "file_write")
            {
                var path = input.HasValue && (input.Value.TryGetProperty("path", out var pathEl) || input.Value.TryGetProperty("file_path", out pathEl)) ? pathEl.GetString() : "";
                // A relative path is resolved against the work folder before the existence check.
                // Only a file that does not exist yet triggers the new-file prompt.
                if (!string.IsNullOrEmpty(path) && !File.Exists(Path.IsPathRooted(path) ? path : Path.Combine(context.WorkFolder ?? "", path)))
                {
                    return $"새 파일을 생성하시겠습니까?\n\n경로: {path}";
                }
            }
            // 문서 생성 도구
            if (toolName is "excel_create" or "docx_create" or "html_create" or "csv_create" or "script_create")
            {
                var path = input.HasValue && (input.Value.TryGetProperty("path", out var pathEl) || input.Value.TryGetProperty("file_path", out pathEl)) ? pathEl.GetString() : "";
                return $"문서를 생성하시겠습니까?\n\n도구: {toolName}\n경로: {path}";
            }
            // build/test 실행
            if (toolName is "build_run" or "test_loop")
            {
                var action = input.HasValue && input.Value.TryGetProperty("action", out var actEl) ? actEl.GetString() : "";
                return $"빌드/테스트를 실행하시겠습니까?\n\n도구: {toolName}\n액션: {action}";
            }
        }

        // detailed: 추가로 파일 수정도 경고
        if (level == "detailed")
        {
            if (toolName is "file_write" or "file_edit")
            {
                // In this branch only the file_path property is read. Existing-file writes reach
                // here because the new-file branch above did not return.
                var path = input.HasValue && input.Value.TryGetProperty("file_path", out var pathEl) ? pathEl.GetString() : "";
                return $"파일을 수정하시겠습니까?\n\n경로: {path}";
            }
        }

        return null; // 승인 불필요
    }

    /// <summary>
    /// Picks the first of path, command or pattern found in the input. For example,
    /// {"path":"a.txt"} gives "file_read: a.txt". A non-string value throws in GetString and is
    /// caught, giving just the tool name.
    /// </summary>
    private static string FormatToolCallSummary(LlmService.ContentBlock call)
    {
        if (call.ToolInput == null) return call.ToolName;

        try
        {
            var input = call.ToolInput.Value;

            if (input.TryGetProperty("path", out var path))
                return $"{call.ToolName}: {path.GetString()}";
            if (input.TryGetProperty("command", out var cmd))
                return $"{call.ToolName}: {cmd.GetString()}";
            if (input.TryGetProperty("pattern", out var pat))
                return $"{call.ToolName}: {pat.GetString()}";

            return call.ToolName;
        }
        catch
        {
            return call.ToolName;
        }
    }

    /// <summary>
    /// The cut marker is added after the limit, so the result can be slightly longer than
    /// maxLength. A 5000-character output with a 4000 limit becomes 4000 characters plus the
    /// marker.
    /// </summary>
    private static string TruncateOutput(string output, int maxLength) =>
        output.Length <= maxLength ? output : output[..maxLength] + "\n... (출력 잘림)";

    /// <summary>
    /// 읽기 전용 도구 목록. 이 도구들이 2개 이상 연속 호출되면 병렬 실행한다.
    /// </summary>
    private static readonly HashSet<string> ReadOnlyTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "file_read", "glob", "grep_tool", "folder_map", "document_read",
        "search_codebase", "code_search", "env_tool", "datetime_tool",
        "dev_env_detect", "memory", "skill_manager", "json_tool",
        "regex_tool", "base64_tool", "hash_tool", "image_analyze",
    };

    /// <summary>
    /// HTML을 마크다운/일반텍스트에서 직접 변환합니다.
    /// LLM 추가 호출 없이 텍스트 파싱으로 수행합니다 (속도 최적화).
    /// </summary>
    private static string ConvertTextToHtml(string text)
    {
        // A line-by-line Markdown-to-HTML converter. One flag tracks whether a list element is
        // open, and it is closed before any heading, paragraph or blank line. Heading prefixes are
        // checked from the longest down, so "### " is never read as "# ".
        var sb = new System.Text.StringBuilder();
        var lines = text.Split('\n');
        bool inList = false;
        string listTag = "ul";

        foreach (var raw in lines)
        {
            // Only trailing whitespace is removed, so the leading spaces used below to tell nested
            // numbered items apart stay in place.
            var line = raw.TrimEnd();

            // 빈 줄
            if (string.IsNullOrWhiteSpace(line))
            {
                if (inList) { sb.AppendLine($"</{listTag}>"); inList = false; }
                continue;
            }

            // 제목 파싱: ### > ## > # 순서
            if (line.StartsWith("### "))
            {
                if (inList) { sb.AppendLine($"</{listTag}>"); inList = false; }
                sb.AppendLine($"<h3>{EscapeHtml(line[4..])}</h3>");
                continue;
            }
            if (line.StartsWith("## "))
            {
                if (inList) { sb.AppendLine($"</{listTag}>"); inList = false; }
                sb.AppendLine($"<h2>{EscapeHtml(line[3..])}</h2>");
                continue;
            }
            if (line.StartsWith("# "))
            {
                if (inList) { sb.AppendLine($"</{listTag}>"); inList = false; }
                sb.AppendLine($"<h2>{EscapeHtml(line[2..])}</h2>");
                continue;
            }

            // 숫자 목차: "1. 문서 개요" 형태
            if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\d+\.\s+\S"))
            {
                // 들여쓰기 없는 짧은 숫자 항목 = 섹션 헤더로 취급
                var content = System.Text.RegularExpressions.Regex.Replace(line, @"^\d+\.\s+", "");
                // A short numbered line without a period becomes a section heading, with its
                // number kept. "1. 문서 개요" becomes an h2. "2. 매출은 3.2% 증가했다" contains a period and
                // becomes an ordered-list item without its number.
                if (content.Length < 80 && !content.Contains('.') && !line.StartsWith("  "))
                {
                    if (inList) { sb.AppendLine($"</{listTag}>"); inList = false; }
                    sb.AppendLine($"<h2>{EscapeHtml(line)}</h2>");
                    continue;
                }
                // 그 외 숫자 항목 → 순서 있는 목록
                if (!inList) { sb.AppendLine("<ol>"); inList = true; listTag = "ol"; }
                sb.AppendLine($"<li>{EscapeHtml(content)}</li>");
                continue;
            }

            // 순서 없는 목록
            if (line.TrimStart().StartsWith("- ") || line.TrimStart().StartsWith("* ") || line.TrimStart().StartsWith("• "))
            {
                // The bullet character and the space after it are removed. For example, "  - 항목"
                // becomes "항목".
                var content = line.TrimStart();
                content = content[2..].Trim();
                if (!inList) { sb.AppendLine("<ul>"); inList = true; listTag = "ul"; }
                sb.AppendLine($"<li>{EscapeHtml(content)}</li>");
                continue;
            }

            // 일반 단락
            if (inList) { sb.AppendLine($"</{listTag}>"); inList = false; }
            sb.AppendLine($"<p>{EscapeHtml(line)}</p>");
        }

        // Closes a list still open at the end of the text, so the output has no unclosed list
        // element.
        if (inList) sb.AppendLine($"</{listTag}>");
        return sb.ToString();
    }

    /// <summary>HTML 특수문자 이스케이프.</summary>
    private static string EscapeHtml(string text) =>
        text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    // 문서 직접 생성/자동 저장 폴백을 이미 시도했는지 추적 (요청 단위 초기화, 무한 루프 방지)
    private bool _docFallbackAttempted = false;

    /// <summary>
    /// 결과 도구가 호출되어 작업이 완료된 경우 즉시 루프를 종료합니다.
    /// </summary>
    private static bool IsTerminalDocumentTool(string toolName)
        => toolName is "html_create" or "docx_create" or "excel_create" or "pptx_create" or "document_assemble" or "csv_create";

    /// <summary>문서 생성 요청 여부 판별 (문서형 콘텐츠 생성 요청인지)</summary>
    private static bool IsDocumentCreationRequest(string query)
    {
        // The request is lowercased and checked for any keyword as a plain substring. For example,
        // "주간 보고서 만들어줘" matches "보고서". An empty or blank query is never a document request.
        if (string.IsNullOrWhiteSpace(query)) return false;
        // 문서/파일 생성을 암시하는 키워드
        var keywords = new[] { "보고서", "리포트", "report", "문서", "작성해", "써줘", "써 줘", "만들어",
                               "분석서", "제안서", "기획서", "회의록", "매뉴얼", "가이드",
                               "excel", "엑셀", "docx", "word", "html", "pptx", "ppt", "프레젠테이션", "발표자료", "슬라이드" };
        var q = query.ToLowerInvariant();
        return keywords.Any(k => q.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 도구 없이 받은 LLM 텍스트 응답(마크다운 포함)을 HTML로 변환해 파일로 저장합니다.
    /// </summary>
    private string? AutoSaveAsHtml(string textContent, string userQuery, AgentContext context)
    {
        // Builds the title from the first 60 characters of the request, then removes request verbs
        // to make the file name. Longer forms are listed before shorter ones, so "작성해줘" goes away
        // as a whole instead of leaving "줘". For example, "월간 보고서 작성해줘" becomes "월간 보고서.html".
        try
        {
            // 파일명 추출: 사용자 요청에서 파일명 힌트 찾기
            var stem = userQuery.Length > 60 ? userQuery[..60] : userQuery;
            // 불필요한 동사 제거
            var removals = new[] { "작성해줘", "작성해 줘", "만들어줘", "만들어 줘", "써줘", "써 줘",
                                   "생성해줘", "생성해 줘", "작성해", "만들어", "생성해", "해줘", "해 줘", "부탁해" };
            var cleanName = stem;
            foreach (var r in removals)
                cleanName = cleanName.Replace(r, "", StringComparison.OrdinalIgnoreCase);

            // 유효하지 않은 파일명 문자 제거
            foreach (var ch in Path.GetInvalidFileNameChars())
                cleanName = cleanName.Replace(ch, '_');
            // Trailing dots are trimmed as well, because a name like "보고서." would give
            // "보고서..html".
            cleanName = cleanName.Trim().TrimEnd('.').Trim();

            // 작업 폴더 기준 저장 경로
            var outputFile = FileReadTool.ResolvePath(cleanName + ".html", context.WorkFolder);
            // 코워크 모드: 타임스탬프 접두사로 원본 파일 보호
            if (context.ActiveTab == "Cowork")
                outputFile = AgentContext.EnsureTimestampedPath(outputFile);
            // The target folder is created first, because the write below fails if the folder is
            // missing.
            var dir = Path.GetDirectoryName(outputFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // CSS는 TemplateService에서
            var css = TemplateService.GetCss("professional");
            var bodyHtml = ConvertTextToHtml(textContent);

            // In the $$ raw string, single braces in the CSS stay literal and only {{...}} is
            // interpolated. The heading and title use the untouched 60-character stem, not the
            // cleaned file name.
            var html = $$"""
<!DOCTYPE html>
<html lang="ko">
<head>
<meta charset="utf-8">
<title>{{EscapeHtml(stem)}}</title>
<style>
{{css}}
.doc { max-width: 900px; margin: 0 auto; padding: 40px 30px 60px; }
.doc h1 { font-size: 28px; margin-bottom: 8px; border-bottom: 3px solid var(--accent, #4B5EFC); padding-bottom: 10px; }
.doc h2 { font-size: 22px; margin-top: 36px; margin-bottom: 12px; border-bottom: 2px solid var(--accent, #4B5EFC); padding-bottom: 6px; }
.doc h3 { font-size: 18px; margin-top: 24px; margin-bottom: 8px; }
.doc .meta { color: #888; font-size: 13px; margin-bottom: 24px; }
.doc p { line-height: 1.8; margin-bottom: 12px; }
.doc ul, .doc ol { line-height: 1.8; margin-bottom: 16px; }
.doc table { border-collapse: collapse; width: 100%; margin: 16px 0; }
.doc th { background: var(--accent, #4B5EFC); color: #fff; padding: 10px 14px; text-align: left; }
.doc td { padding: 8px 14px; border-bottom: 1px solid #e5e7eb; }
.doc tr:nth-child(even) { background: #f8f9fa; }
</style>
</head>
<body>
<div class="doc">
<h1>{{EscapeHtml(stem)}}</h1>
<div class="meta">작성일: {{DateTime.Now:yyyy-MM-dd}} | TortaRio 자동 생성</div>
{{bodyHtml}}
</div>
</body>
</html>
""";

            // Any existing file at this path is overwritten. In Cowork mode the timestamped path
            // above gives each save its own name.
            File.WriteAllText(outputFile, html, System.Text.Encoding.UTF8);
            LogService.Info($"[AgentLoop] 문서 자동 저장 완료: {outputFile}");
            return outputFile;
        }
        catch (Exception ex)
        {
            // Any failure is logged and returned as null. The caller then emits no event and
            // leaves the answer text unchanged.
            LogService.Warn($"[AgentLoop] 문서 자동 저장 실패: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 도구 호출을 읽기 전용(병렬 가능)과 쓰기(순차)로 분류합니다.
    /// 읽기 전용 도구가 2개 미만이면 모두 순차 처리합니다.
    /// </summary>
    private static (List<LlmService.ContentBlock> parallel, List<LlmService.ContentBlock> sequential)
        ClassifyToolCalls(List<LlmService.ContentBlock> calls)
    {
        // Each list keeps the original call order. When at most one read-only call is present, it
        // is moved to the front of the sequential list. For example, [file_write, file_read]
        // becomes a sequential [file_read, file_write].
        var parallelList = new List<LlmService.ContentBlock>();
        var sequentialList = new List<LlmService.ContentBlock>();

        foreach (var call in calls)
        {
            if (ReadOnlyTools.Contains(call.ToolName ?? ""))
                parallelList.Add(call);
            else
                sequentialList.Add(call);
        }

        // 읽기 전용이 1개 이하면 병렬화 이점 없음 → 모두 순차 처리
        if (parallelList.Count <= 1)
        {
            sequentialList.InsertRange(0, parallelList);
            parallelList.Clear();
        }

        return (parallelList, sequentialList);
    }

    /// <summary>병렬 실행 중 갱신되는 루프 상태.</summary>
    private class ParallelState
    {
        /// <summary>
        /// Mirrors the loop's local counters. ExecuteToolsInParallelAsync updates the call, error
        /// and success/fail counts, and RunAsync copies every field back after the call.
        /// </summary>
        public int CurrentStep;
        public int TotalToolCalls;
        public int MaxIterations;
        public int ConsecutiveErrors;
        public int StatsSuccessCount;
        public int StatsFailCount;
        public int StatsInputTokens;
        public int StatsOutputTokens;
    }

    /// <summary>
    /// 읽기 전용 도구를 Task.WhenAll로 병렬 실행합니다.
    /// 실행 결과를 원래 호출 순서대로 messages에 추가합니다.
    /// </summary>
    private async Task ExecuteToolsInParallelAsync(
        List<LlmService.ContentBlock> calls,
        List<ChatMessage> messages,
        AgentContext context,
        List<string> planSteps,
        ParallelState state,
        int baseMax,
        int maxRetry,
        LlmSettings llm,
        int iteration,
        CancellationToken ct,
        List<string> statsUsedTools)
    {
        // All calls start at once and results are handled after every call has finished.
        // Statistics, messages and audit entries are therefore written in call order, not in
        // completion order.
        EmitEvent(AgentEventType.Thinking, "",
            $"읽기 전용 도구 {calls.Count}개를 병렬 실행 중...");

        // 각 도구 호출을 비동기 태스크로 실행
        var tasks = calls.Select(async call =>
        {
            // Each lambda catches its own exceptions and reports an unknown tool as a failed
            // result, so Task.WhenAll never throws for a single bad call.
            var tool = _tools.Get(call.ToolName);
            if (tool == null)
                return (call, ToolResult.Fail($"알 수 없는 도구: {call.ToolName}"), 0L);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var args = call.ToolInput ?? JsonDocument.Parse("{}").RootElement;
                var result = await tool.ExecuteAsync(args, context, ct);
                sw.Stop();
                return (call, result, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                sw.Stop();
                return (call, ToolResult.Fail($"도구 실행 오류: {ex.Message}"), sw.ElapsedMilliseconds);
            }
        }).ToList();

        // 모든 병렬 작업 완료 대기
        var parallelResults = await Task.WhenAll(tasks);

        // 원래 순서대로 결과 처리
        foreach (var (call, result, elapsedMs) in parallelResults)
        {
            // Task.WhenAll returns results in the same order as the input tasks, so tool_result
            // messages follow the order of the tool_use blocks.
            EmitEvent(
                result.Success ? AgentEventType.ToolResult : AgentEventType.Error,
                call.ToolName,
                TruncateOutput(result.Output, 200),
                filePath: result.FilePath,
                elapsedMs: elapsedMs,
                iteration: iteration);

            // 통계 추적 카운터 업데이트
            if (result.Success) state.StatsSuccessCount++;
            else state.StatsFailCount++;
            if (!statsUsedTools.Contains(call.ToolName))
                statsUsedTools.Add(call.ToolName);

            state.TotalToolCalls++;

            // A failure that keeps the streak within budget is passed back as plain output. Once
            // the streak exceeds maxRetry, only the "[FAILED after retries]" note is added. For
            // example, with maxRetry 3 and three failures already counted, the fourth gets only
            // that note.
            if (result.Success || state.ConsecutiveErrors + 1 <= maxRetry)
                messages.Add(LlmService.CreateToolResultMessage(
                    call.ToolId, call.ToolName, TruncateOutput(result.Output, 4000)));

            if (!result.Success)
            {
                state.ConsecutiveErrors++;
                if (state.ConsecutiveErrors > maxRetry)
                {
                    messages.Add(LlmService.CreateToolResultMessage(
                        call.ToolId, call.ToolName,
                        $"[FAILED after retries] {TruncateOutput(result.Output, 500)}"));
                }
            }
            else
            {
                // A successful read resets the shared failure streak, just as a success does in
                // the sequential path.
                state.ConsecutiveErrors = 0;
            }

            // 감사 로그
            if (llm.EnableAuditLog)
                AuditLogService.LogToolCall(
                    _conversationId, ActiveTab ?? "", call.ToolName,
                    call.ToolInput?.ToString() ?? "", TruncateOutput(result.Output, 500),
                    result.FilePath, result.Success);
        }
    }
}
